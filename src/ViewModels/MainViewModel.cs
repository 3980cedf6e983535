/*
 * Drives a WPF window for configuring HID mice. It lists devices, connects to the first one,
 * mirrors its DPI, debounce, lift-off and angle settings into bindable properties, and starts a
 * network server whose host and port can be shown as a QR code. Device lists come from the shared
 * DeviceManager in one of two ways: explicit scans, or WM_DEVICECHANGE messages caught by a hook
 * on the main window, which rescan after a short debounce and diff the list by PID. Setting a
 * device property sends that value to the connected device on a background task, except while
 * _isInitializing is set during loading from the device's Config. Every change to Devices goes
 * through the injected IDispatcher, and a lock-guarded flag keeps device refreshes from
 * overlapping. Selecting the same list entry twice within 400 ms opens a web page through the
 * shell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using WinMouse.Core.HIDManager;
using WinMouse.Core.HIDManager.Interfaces;
using WinMouse.Core.Network;
using WinMouse.Core.QRCode;
using WinMouse.Core.Logging;
using WinMouse.Core.Localization;
using WinMouse.Models;
using WinMouse.Core.UI;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Timers;
using MouseDevice = WinMouse.Models.MouseDevice;

namespace WinMouse.ViewModels
{
    /// <summary>
    /// The setters act on SetProperty's bool result, so side effects such as device writes or extra
    /// notifications happen only when it returns true.
    /// </summary>
    public class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// DeviceManager and NetworkManager are taken from their Instance properties rather than
        /// created here, so state such as scanned devices and the server is shared with any other
        /// code using them.
        /// </summary>
        private readonly DeviceManager _deviceManager;
        private readonly NetworkManager _networkManager;
        /// <summary>
        /// A private HID wrapper. It holds the directly opened handle used by the read-debounce
        /// command, and RefreshDevicesAsync uses it to connect and initialize newly added devices.
        /// </summary>
        private readonly IHIDWrapper _hidWrapper;
        /// <summary>
        /// Assigning through SelectedDevice instead of this field also runs the double-click
        /// detection in its setter.
        /// </summary>
        private MouseDevice? _selectedDevice;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// X and Y are separate properties, but both are loaded from the single Config.CurrentDPI
        /// value, and only X is written back to it.
        /// </summary>
        private int _currentDPIX;
        private int _currentDPIY;
        private BitmapImage? _qrCodeImage;
        private string _pairingCode = string.Empty;
        private ICommand? _generateQRCodeCommand;
        private ICommand? _refreshDevicesCommand;
        private ICommand? _saveConfigCommand;
        private ICommand? _connectMouseCommand;
        private ICommand? _readDebounceCommand;
        /// <summary>
        /// Replaced again in the constructor, so the collection instance bound by the view is the
        /// one created there.
        /// </summary>
        private ObservableCollection<MouseDevice> _devices = new ObservableCollection<MouseDevice>();
        /// <summary>
        /// Handle from OpenDeviceDirectly. IntPtr.Zero means no handle is open.
        /// ConnectMouseDirectly, Cleanup and Dispose close it and reset it to zero.
        /// </summary>
        private IntPtr _mouseHandle = IntPtr.Zero;
        private string _debounceInfo = string.Empty;
        /// <summary>
        /// Raw debounce bytes. UpdateDebounce and SaveConfig copy all four together into an
        /// HtsDebounce.
        /// </summary>
        private byte _DC_Bef;
        private byte _DC_Aft;
        private byte _Up_Bef;
        private byte _Up_Aft;
        private int _liftOffHeight;
        private int _angle;
        /// <summary>
        /// Every change to Devices goes through this dispatcher, along with most UI-bound status
        /// updates made from background tasks.
        /// </summary>
        private readonly IDispatcher _dispatcher;
        /// <summary>
        /// Both handlers are kept in fields so that the same delegate instances can be removed
        /// again; a fresh lambda would not unsubscribe them.
        /// </summary>
        private readonly EventHandler<bool> _connectionStatusChangedHandler;
        private readonly PropertyChangedEventHandler _languageChangedHandler;
        /// <summary>
        /// Holds the raw status constants, not display text. The getters translate them when read.
        /// </summary>
        private string _networkStatus = STATUS_NOT_STARTED;
        private string _localIP = "";
        private string _connectionStatus = STATUS_NOT_CONNECTED;
        /// <summary>
        /// True only inside UpdateAdvancedSettings. While it is set, the settings setters store and
        /// notify but do not send values to the device.
        /// </summary>
        private bool _isInitializing = false;
        private const int DOUBLE_CLICK_INTERVAL = 400; // 双击间隔时间（毫秒）
        /// <summary>
        /// Double-click state. It holds the last selected device and the time of that selection.
        /// The timer clears both once DOUBLE_CLICK_INTERVAL has passed with no second selection.
        /// </summary>
        private MouseDevice? _lastClickedDevice = null;
        private DateTime _lastClickTime = DateTime.MinValue;
        private System.Timers.Timer? _clickTimer = null;
        // 设备变更通知
        private const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// wParam codes carried by WM_DEVICECHANGE. WndProc starts a rescan only for arrival,
        /// remove-complete and DBT_DEVNODES_CHANGED; every other code is ignored.
        /// </summary>
        private const int DBT_DEVICEARRIVAL = 0x8000;     // 设备插入
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;  // 设备移除
        private const int DBT_CONFIGCHANGECANCELED = 0x0019;
        private const int DBT_CONFIGCHANGED = 0x0018;
        private const int DBT_CUSTOMEVENT = 0x8006;
        private const int DBT_DEVICEQUERYREMOVE = 0x8001;
        private const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
        private const int DBT_DEVICEREMOVEPENDING = 0x8003;
        private const int DBT_DEVICETYPESPECIFIC = 0x8005;
        private const int DBT_DEVNODES_CHANGED = 0x0007;

        /// <summary>
        /// Set once the main window has loaded. Dispose removes the WndProc hook from it before
        /// disposing it.
        /// </summary>
        private HwndSource? _hwndSource;
        /// <summary>
        /// WndProc treats a scan as containing the target mouse only when a device has this VID and
        /// a path containing mi_02. RefreshDevicesAsync filters by path alone.
        /// </summary>
        private const ushort TARGET_VID = 0x33E4;  // 目标设备的VID
        private string _lastFoundDevicePath = string.Empty;  // 最后一次找到的目标设备路径
        private ushort _lastFoundPID = 0;  // 最后找到的PID
        private bool _isInterface2Found = false;  // 是否立即找到了接口2设备

        // 设备变更防抖变量
        private DateTime _lastDeviceChangeTime = DateTime.MinValue;
        /// <summary>
        /// Window in milliseconds during which further WM_DEVICECHANGE messages are dropped after
        /// one is accepted.
        /// </summary>
        private const int DEVICE_CHANGE_DEBOUNCE = 500;
        /// <summary>
        /// Shared by RefreshDevicesAsync and RefreshDevicesNode. The lock covers only the
        /// check-and-set at entry; WndProc also reads the flag without the lock.
        /// </summary>
        private bool _isProcessingDeviceChange = false;
        private readonly object _deviceChangeLock = new object();

        // P/Invoke声明
        [DllImport("user32.dll")]
        private static extern int GetDoubleClickTime();

        // 状态常量
        private const string STATUS_STARTED = "Started";
        /// <summary>
        /// NetworkStatus maps "Started" to a language key of the same text, and anything else to
        /// the key "NotStarted". ConnectionStatus does the same with "Connected" and
        /// "NotConnected".
        /// </summary>
        private const string STATUS_NOT_STARTED = "Not Started";
        private const string STATUS_CONNECTED = "Connected";
        private const string STATUS_NOT_CONNECTED = "Not Connected";

        /// <summary>
        /// Makes Dispose(bool) run its release steps once; repeated calls do nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Builds the commands, subscribes to language and connection events, and arms the click
        /// timer. It defers the device-change hook until the main window has loaded, because the
        /// window handle is needed for HwndSource.
        /// </summary>
        public MainViewModel(IDispatcher dispatcher)
        {
            _hidWrapper = new HIDWrapper();
            _deviceManager = DeviceManager.Instance;
            _networkManager = NetworkManager.Instance;
            _dispatcher = dispatcher;
            // Replaces the collection created by the field initializer.
            _devices = new ObservableCollection<MouseDevice>();

            // 语言切换时刷新本地化的状态文本（保存处理程序，以便在 Cleanup 中取消订阅）
            _languageChangedHandler = (s, e) =>
            {
                // The status getters translate on every read, so raising PropertyChanged for them
                // is enough to make bindings pick up the new language.
                if (e.PropertyName == "CurrentLanguage")
                {
                    OnPropertyChanged(nameof(ConnectionStatus));
                    OnPropertyChanged(nameof(NetworkStatus));
                }
            };
            // Removed again in Cleanup and Dispose through the stored delegate.
            LanguageManager.Instance.PropertyChanged += _languageChangedHandler;

            // A null CanExecute predicate here means the command is always enabled.
            _generateQRCodeCommand = new RelayCommand(_ => GenerateQRCode(null), null);
            _refreshDevicesCommand = new RelayCommand(_ =>
            {
                // The refresh runs on the thread pool and is not awaited, so the command returns
                // at once. RefreshDevicesAsync catches its own exceptions.
                Task.Run(async () => await RefreshDevicesAsync(null));
            }, null);
            _saveConfigCommand = new RelayCommand(_ =>
            {
                Task.Run(async () => await SaveConfigAsync());
            }, _ => CanSaveConfig(null));
            _connectMouseCommand = new RelayCommand(_ => ConnectMouseDirectly(), null);
            // Reading is enabled only while a direct handle is open. ConnectMouseDirectly raises
            // CanExecuteChanged after opening one.
            _readDebounceCommand = new RelayCommand(_ => ReadDebounceDirectly(), _ => _mouseHandle != IntPtr.Zero);
            ScanCommand = new RelayCommand(_ =>
            {
                Task.Run(async () => await ScanDevicesAsync());
            }, null);

            // The connection event's bool is turned into a raw status constant. The change goes
            // through the dispatcher, so the bound property and its color notification change on
            // the UI thread.
            _connectionStatusChangedHandler = (s, isConnected) =>
            {
                _dispatcher.Invoke(() =>
                {
                    ConnectionStatus = isConnected ? STATUS_CONNECTED : STATUS_NOT_CONNECTED;
                    Logger.Log(Logger.LogLevel.Info, $"UI连接状态更新: {ConnectionStatus}");
                });
            };
            _networkManager.ConnectionStatusChanged += _connectionStatusChangedHandler;

            // 双击检测定时器
            _clickTimer = new System.Timers.Timer(DOUBLE_CLICK_INTERVAL);
            // With AutoReset off the timer fires once per Start. The selection setter restarts it
            // on each new first click.
            _clickTimer.AutoReset = false;
            // System.Timers.Timer raises Elapsed on a thread-pool thread. Resetting to
            // DateTime.MinValue makes the next selection count as a first click.
            _clickTimer.Elapsed += (s, e) =>
            {
                _lastClickTime = DateTime.MinValue;
                _lastClickedDevice = null;
            };

            // 主窗口加载后注册设备变更消息监听
            if (Application.Current != null)
            {
                // Skipped entirely when there is no Application.Current, so no device-change hook
                // is registered in that case.
                Application.Current.MainWindow.Loaded += (s, e) =>
                {
                    Window mainWindow = Application.Current.MainWindow;
                    if (mainWindow != null)
                    {
                        // The interop handle is read after Loaded, when the window's native handle
                        // exists.
                        IntPtr handle = new WindowInteropHelper(mainWindow).Handle;
                        _hwndSource = HwndSource.FromHwnd(handle);
                        if (_hwndSource != null)
                        {
                            // After this, every message of the main window passes through WndProc.
                            _hwndSource.AddHook(WndProc);
                            Logger.Log(Logger.LogLevel.Info, "已注册设备变更消息监听");
                        }
                        else
                        {
                            Logger.Log(Logger.LogLevel.Error, "创建 HwndSource 失败");
                        }
                    }
                    else
                    {
                        Logger.Log(Logger.LogLevel.Error, "主窗口为空");
                    }
                };
            }
        }

        /// <summary>
        /// The view binds to this collection. Every Clear, Add and Remove in this class runs inside
        /// a dispatcher call.
        /// </summary>
        public ObservableCollection<MouseDevice> Devices
        {
            get => _devices;
            set => SetProperty(ref _devices, value);
        }

        /// <summary>
        /// The getter returns translated text, not the stored constant. Any value other than
        /// STATUS_STARTED shows the "NotStarted" text.
        /// </summary>
        public string NetworkStatus
        {
            get => _networkStatus == STATUS_STARTED 
                ? LanguageManager.Instance.GetString(STATUS_STARTED)
                : LanguageManager.Instance.GetString("NotStarted");
            // Setting this does not raise NetworkStatusColor; StartNetworkService raises it itself
            // after each assignment.
            set => SetProperty(ref _networkStatus, value);
        }

        // 网络状态颜色属性
        public string NetworkStatusColor => _networkStatus == STATUS_STARTED ? "Green" : "Red";

        /// <summary>
        /// Filled by StartNetworkService from QRCodeGenerator.GetLocalIPAddress. GenerateQRCode
        /// asks NetworkManager for its address separately.
        /// </summary>
        public string LocalIP
        {
            get => _localIP;
            set => SetProperty(ref _localIP, value);
        }

        /// <summary>
        /// Compares the stored constant, so the colour and the text stay correct after a language
        /// change.
        /// </summary>
        public string ConnectionStatus
        {
            get => _connectionStatus == STATUS_CONNECTED 
                ? LanguageManager.Instance.GetString(STATUS_CONNECTED)
                : LanguageManager.Instance.GetString("NotConnected");
            set
            {
                if (SetProperty(ref _connectionStatus, value))
                {
                    // 当连接状态改变时，通知颜色属性也发生了改变
                    OnPropertyChanged(nameof(ConnectionStatusColor));
                }
            }
        }

        // 连接状态颜色属性
        public string ConnectionStatusColor => _connectionStatus == STATUS_CONNECTED ? "Green" : "Red";

        /// <summary>
        /// Computed on each read and never notified by itself; the scan, connect and status methods
        /// raise PropertyChanged for it by name.
        /// </summary>
        public string DeviceStatusText
        {
            get
            {
                if (!HasSelectedDevice)
                {
                    return "未检测到BelbeLix鼠标";
                }
                if (!IsDeviceConnected)
                {
                    return "设备未连接";
                }
                return "Connected " + SelectedDevice?.Name;
            }
        }

        /// <summary>
        /// Besides storing the device, the setter does double-click detection. Each non-null
        /// assignment counts as a click, including assignments made by code such as the scan and
        /// refresh methods.
        /// </summary>
        public MouseDevice? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // The SetProperty result is ignored, so the click logic below runs even when the
                // same device is assigned again.
                SetProperty(ref _selectedDevice, value);
                
                if (value != null)
                {
                    DateTime currentTime = DateTime.Now;
                    Logger.Log(Logger.LogLevel.Debug, $"鼠标列表点击 - 设备: {value.Name}, PID: {value.PID:X4}");

                    // Example: a first click on device A at t=0 records A and starts the 400 ms
                    // timer. If A is selected again at t=250, the 250 ms gap is at most 400, so
                    // the page opens. If it comes at t=450, the timer has already cleared the
                    // state at 400, so it counts as a first click.
                    if (_lastClickedDevice == value)
                    {
                        // 计算与上次点击的时间间隔
                        double timeDiff = (currentTime - _lastClickTime).TotalMilliseconds;
                        Logger.Log(Logger.LogLevel.Debug, $"检测到连续点击 - 间隔: {timeDiff}ms, 阈值: {DOUBLE_CLICK_INTERVAL}ms");
                        
                        // 检查是否为双击
                        if (timeDiff <= DOUBLE_CLICK_INTERVAL)
                        {
                            Logger.Log(Logger.LogLevel.Debug, "检测到双击，准备打开网站");
                            
                            // 确保定时器已停止
                            _clickTimer?.Stop();
                            
                            // 在UI线程中执行网站打开操作
                            _dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    string url = "http://www.vendor-site.example";
                                    // UseShellExecute lets the shell open the address with the
                                    // system's default handler instead of treating it as an
                                    // executable.
                                    Process.Start(new ProcessStartInfo
                                    {
                                        FileName = url,
                                        UseShellExecute = true
                                    });
                                    StatusMessage = "正在打开网站...";
                                    Logger.Log(Logger.LogLevel.Debug, "网站打开成功");
                                }
                                catch (Exception ex)
                                {
                                    StatusMessage = $"打开网站失败: {ex.Message}";
                                    Logger.Log(Logger.LogLevel.Error, "打开网站失败", ex);
                                }
                            });
                            
                            // 重置所有状态
                            _lastClickTime = DateTime.MinValue;
                            // Clearing the state here makes a third click count as a new first
                            // click, not another double click.
                            _lastClickedDevice = null;
                            Logger.Log(Logger.LogLevel.Debug, "双击状态已重置");
                            return;
                        }
                        else
                        {
                            // 如果时间间隔太长，视为新的第一次点击
                            Logger.Log(Logger.LogLevel.Debug, $"点击间隔过长 ({timeDiff}ms)，视为新的第一次点击");
                            // This branch returns before the timer restart below, so the fresh
                            // first click is cleared only by a later Elapsed.
                            _lastClickTime = currentTime;
                            _lastClickedDevice = value;
                            return;
                        }
                    }

                    // 更新点击状态（这会成为新的第一次点击，或者是第二次点击的基准点）
                    _lastClickTime = currentTime;
                    _lastClickedDevice = value;
                    Logger.Log(Logger.LogLevel.Debug, $"记录第一次点击 - 设备: {value.Name}, 时间: {currentTime:HH:mm:ss.fff}");
                    
                    // 重启定时器
                    _clickTimer?.Stop();
                    // Stop followed by Start restarts the full 400 ms wait from this click.
                    _clickTimer?.Start();
                    Logger.Log(Logger.LogLevel.Debug, "定时器已重启");
                }
            }
        }

        /// <summary>
        /// Written from both the UI thread and background tasks by the methods below.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Each real change starts UpdateDeviceDPI on the thread pool. It sends both X and Y, so
        /// changing X alone also resends the current Y.
        /// </summary>
        public int CurrentDPIX
        {
            get => _currentDPIX;
            set
            {
                if (SetProperty(ref _currentDPIX, value))
                {
                    // Not awaited; the setter returns before the device has been written.
                    Task.Run(async () => await UpdateDeviceDPI());
                }
            }
        }

        public int CurrentDPIY
        {
            get => _currentDPIY;
            set
            {
                if (SetProperty(ref _currentDPIY, value))
                {
                    Task.Run(async () => await UpdateDeviceDPI());
                }
            }
        }

        public BitmapImage? QRCodeImage
        {
            get => _qrCodeImage;
            set => SetProperty(ref _qrCodeImage, value);
        }

        public string PairingCode
        {
            get => _pairingCode;
            set => SetProperty(ref _pairingCode, value);
        }

        public ICommand ScanCommand { get; }

        public ICommand ConnectCommand => _connectMouseCommand!;

        public ICommand GenerateQRCodeCommand => _generateQRCodeCommand!;

        public bool HasSelectedDevice => SelectedDevice != null;

        public bool IsDeviceConnected => SelectedDevice?.IsConnected ?? false;

        /// <summary>
        /// The four debounce setters behave the same way: a change sends all four current values
        /// through UpdateDebounce, unless values are being loaded from the device.
        /// </summary>
        public byte DC_Bef
        {
            get => _DC_Bef;
            set
            {
                if (SetProperty(ref _DC_Bef, value))
                {
                    if (!_isInitializing)
                    {
                        UpdateDebounce();
                    }
                }
            }
        }

        public byte DC_Aft
        {
            get => _DC_Aft;
            set
            {
                if (SetProperty(ref _DC_Aft, value))
                {
                    if (!_isInitializing)
                    {
                        UpdateDebounce();
                    }
                }
            }
        }

        public byte Up_Bef
        {
            get => _Up_Bef;
            set
            {
                if (SetProperty(ref _Up_Bef, value))
                {
                    if (!_isInitializing)
                    {
                        UpdateDebounce();
                    }
                }
            }
        }

        public byte Up_Aft
        {
            get => _Up_Aft;
            set
            {
                if (SetProperty(ref _Up_Aft, value))
                {
                    if (!_isInitializing)
                    {
                        UpdateDebounce();
                    }
                }
            }
        }

        /// <summary>
        /// A change is sent to the device through UpdateLiftOffHeight, except during
        /// UpdateAdvancedSettings.
        /// </summary>
        public int LiftOffHeight
        {
            get => _liftOffHeight;
            set
            {
                if (SetProperty(ref _liftOffHeight, value))
                {
                    if (!_isInitializing)
                    {
                        UpdateLiftOffHeight();
                    }
                }
            }
        }

        /// <summary>
        /// A change is sent to the device through UpdateAngle, except during
        /// UpdateAdvancedSettings.
        /// </summary>
        public int Angle
        {
            get => _angle;
            set
            {
                if (SetProperty(ref _angle, value))
                {
                    if (!_isInitializing)
                    {
                        UpdateAngle();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the same command instance as ConnectCommand.
        /// </summary>
        public ICommand ConnectMouseCommand => _connectMouseCommand!;

        public ICommand ReadDebounceCommand => _readDebounceCommand!;

        public string DebounceInfo
        {
            get => _debounceInfo;
            set => SetProperty(ref _debounceInfo, value);
        }

        // 在应用程序启动时启动网络服务
        public async Task StartNetworkService()
        {
            // The IP is shown before the server starts, so LocalIP stays filled even when
            // StartServerAsync throws.
            try
            {
                // 获取并显示本机IP地址
                LocalIP = QRCodeGenerator.GetLocalIPAddress();
                
                await _networkManager.StartServerAsync();
                NetworkStatus = STATUS_STARTED;
                // Raised by hand because the NetworkStatus setter does not notify the colour
                // property.
                OnPropertyChanged(nameof(NetworkStatusColor));
                StatusMessage = "网络服务已启动";
            }
            catch (Exception ex)
            {
                NetworkStatus = STATUS_NOT_STARTED;
                OnPropertyChanged(nameof(NetworkStatusColor));
                StatusMessage = $"网络服务启动失败: {ex.Message}";
                Logger.Log(Logger.LogLevel.Error, "网络服务启动失败", ex);
            }
        }

        /// <summary>
        /// Full reload: clears Devices, adds every scanned device without the mi_02 filter the
        /// refresh methods use, selects the first device and starts connecting to it.
        /// </summary>
        public async Task ScanDevicesAsync()
        {
            // Set on the calling thread before the scan, which is a thread-pool thread when
            // started from ScanCommand.
            StatusMessage = "正在扫描设备...";
            try
            {
                // The result is used with Count and an index below, so it must be a list-like
                // collection.
                var devices = await _deviceManager.ScanDevices();
                _dispatcher.Invoke(() =>
                {
                    // The list is rebuilt from scratch instead of being diffed by PID as in
                    // RefreshDevicesAsync.
                    Devices.Clear();
                    foreach (var device in devices)
                    {
                        Devices.Add(device);
                        Logger.Log(Logger.LogLevel.Debug, $"添加设备到UI列表 - PID: {device.PID:X4}, Name: {device.Name}");
                    }
                    StatusMessage = $"扫描完成，发现 {devices.Count} 个设备";

                    // 自动选择第一个设备并连接
                    if (devices.Count > 0)
                    {
                        // Assigning through the property also records a first click in the
                        // double-click state.
                        SelectedDevice = devices[0];
                        OnPropertyChanged(nameof(HasSelectedDevice));
                        OnPropertyChanged(nameof(DeviceStatusText));
                        
                        // 触发CanExecuteChanged以更新连接按钮状态
                        (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        
                        // ConnectDeviceAsync is then started on the thread pool without awaiting,
                        // so the dispatcher callback finishes before the connection attempt does.
                        Logger.Log(Logger.LogLevel.Debug, "已选择第一个设备，准备连接");
                        
                        // 启动异步连接操作
                        _ = Task.Run(async () => await ConnectDeviceAsync());
                    }
                    else
                    {
                        StatusMessage = "未检测到鼠标";
                        OnPropertyChanged(nameof(DeviceStatusText));
                        Logger.Log(Logger.LogLevel.Warning, "未发现任何设备");
                    }
                });
            }
            catch (Exception ex)
            {
                _dispatcher.Invoke(() =>
                {
                    StatusMessage = $"扫描设备失败: {ex.Message}";
                    Logger.Log(Logger.LogLevel.Error, "扫描设备时发生错误", ex);
                });
            }
        }

        /// <summary>
        /// Connects the selected device through DeviceManager. On success it refreshes the
        /// dependent properties and loads the device's Config into the DPI and advanced-setting
        /// properties.
        /// </summary>
        private async Task ConnectDeviceAsync()
        {
            if (SelectedDevice == null) return;

            // Set before the first await and outside the dispatcher, on whatever thread called
            // this method.
            StatusMessage = "正在连接设备...";
            try
            {
                // SelectedDevice is read again here and later inside the dispatcher, so a
                // selection change in between applies to those later reads.
                if (await _deviceManager.ConnectDevice(SelectedDevice))
                {
                    _dispatcher.Invoke(() =>
                    {
                        StatusMessage = "设备连接成功";
                        OnPropertyChanged(nameof(IsDeviceConnected));
                        OnPropertyChanged(nameof(HasSelectedDevice));
                        OnPropertyChanged(nameof(DeviceStatusText));
                        
                        // 更新设备配置显示
                        if (SelectedDevice.Config != null)
                        {
                            // Both loaders write without sending values back to the device: the
                            // DPI loader writes backing fields, and the settings loader sets
                            // _isInitializing.
                            UpdateDPIValues();
                            UpdateAdvancedSettings();
                        }
                    });
                }
                else
                {
                    _dispatcher.Invoke(() =>
                    {
                        StatusMessage = "设备连接失败";
                        Logger.Log(Logger.LogLevel.Error, "设备连接失败");
                    });
                }
            }
            catch (Exception ex)
            {
                _dispatcher.Invoke(() =>
                {
                    StatusMessage = $"连接设备失败: {ex.Message}";
                    Logger.Log(Logger.LogLevel.Error, "连接设备时发生错误", ex);
                });
            }
            finally
            {
                // Runs after success, failure and exceptions alike, so bound controls always query
                // the connect command again.
                _dispatcher.Invoke(() =>
                {
                    // 触发CanExecuteChanged以更新连接按钮状态
                    (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
                });
            }
        }

        /// <summary>
        /// Writing the backing fields skips the setters, so no SetDPI call goes back to the device;
        /// only change notifications are raised.
        /// </summary>
        private void UpdateDPIValues()
        {
            if (SelectedDevice?.Config == null) return;
            
            // Example: with Config.CurrentDPI = 1600, both X and Y become 1600.
            _currentDPIX = SelectedDevice.Config.CurrentDPI;
            _currentDPIY = SelectedDevice.Config.CurrentDPI; // 用同一个值更新Y
            
            OnPropertyChanged(nameof(CurrentDPIX));
            OnPropertyChanged(nameof(CurrentDPIY));
        }

        /// <summary>
        /// Sends the current X and Y to the device. When SetDPI returns true, it also stores X in
        /// the device's Config; a false result or an exception only changes StatusMessage.
        /// </summary>
        private async Task UpdateDeviceDPI()
        {
            if (SelectedDevice?.IsConnected != true) return;

            try
            {
                // Reads CurrentDPIX and CurrentDPIY at send time, not the values that started this
                // task.
                if (await _deviceManager.SetDPI(SelectedDevice, CurrentDPIX, CurrentDPIY))
                {
                    StatusMessage = $"DPI已更新: X={CurrentDPIX}, Y={CurrentDPIY}";
                    // 更新设备配置
                    if (SelectedDevice.Config != null)
                    {
                        // Only X is stored because Config has a single DPI field.
                        SelectedDevice.Config.CurrentDPI = CurrentDPIX;
                        // 通知配置已经改变
                        OnPropertyChanged(nameof(SelectedDevice));
                    }
                }
                else
                {
                    StatusMessage = "DPI更新失败";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"更新DPI失败: {ex.Message}";
            }
        }

        /// <summary>
        /// Reacts only to disconnections; a device that reports connected causes no UI change.
        /// </summary>
        private void OnDeviceStatusChanged(MouseDevice device)
        {
            _dispatcher.Invoke(() =>
            {
                if (!device.IsConnected)
                {
                    StatusMessage = $"设备已断开连接: {device.Name}";
                    OnPropertyChanged(nameof(IsDeviceConnected));
                    OnPropertyChanged(nameof(HasSelectedDevice));
                    OnPropertyChanged(nameof(DeviceStatusText));
                    (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            });
        }

        /// <summary>
        /// Both managers are shared singletons, so disposing them here affects every other user.
        /// The handlers are unsubscribed after the managers are disposed.
        /// </summary>
        public void Cleanup()
        {
            _networkManager.Dispose();
            _deviceManager.Dispose();
            _networkManager.ConnectionStatusChanged -= _connectionStatusChangedHandler;
            LanguageManager.Instance.PropertyChanged -= _languageChangedHandler;
            // 关闭直接打开的设备句柄
            if (_mouseHandle != IntPtr.Zero) { _hidWrapper.CloseDevice(_mouseHandle); _mouseHandle = IntPtr.Zero; }
            // Stop and Dispose run before the field is nulled, so later `?.` calls on the timer do
            // nothing.
            _clickTimer?.Stop();
            _clickTimer?.Dispose();
            _clickTimer = null;
        }

        // 命令方法实现
        public void GenerateQRCode(object? parameter = null)
        {
            try
            {
                string localIP = _networkManager.GetLocalIPAddress();
                int port = _networkManager.CurrentPort;
                string connectionInfo = $"{localIP}:{port}";

                // Any failure in reading the address, the port or building the image is caught
                // below and reported only in StatusMessage and the log.
                QRCodeImage = QRCodeGenerator.GenerateQRCode(connectionInfo);
                StatusMessage = $"二维码已生成 - {connectionInfo}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"生成二维码失败: {ex.Message}";
                Logger.Log(Logger.LogLevel.Error, "生成二维码失败", ex);
            }
        }

        private void RefreshDevices(object? parameter = null)
        {
        }

        /// <summary>
        /// Runs SaveConfig on the thread pool. The success message is set again through the
        /// dispatcher, while failure keeps the text SaveConfig wrote.
        /// </summary>
        private async Task SaveConfigAsync()
        {
            await Task.Run(() =>
            {
                // 保存失败时保留 SaveConfig 给出的失败信息
                if (!SaveConfig()) return;
                _dispatcher?.Invoke(() =>
                {
                    StatusMessage = "配置已保存";
                });
            });
        }

        private bool SaveConfig()
        {
            // Writes into Config and assumes it is non-null once the device is connected. A null
            // Config ends up in the catch, and false is returned.
            if (SelectedDevice?.IsConnected != true) return false;

            // Only the selected device's Config object is updated in memory; no DeviceManager call
            // is made here.
            try
            {
                // 获取当前DPI值直接赋值
                SelectedDevice.Config.CurrentDPI = CurrentDPIX;
                
                // 构建防抖参数
                SelectedDevice.Config.Debounce = new HtsDebounce
                {
                    DC_Bef = DC_Bef,
                    DC_Aft = DC_Aft,
                    Up_Bef = Up_Bef,
                    Up_Aft = Up_Aft
                };

                // 直接设置高级配置
                SelectedDevice.Config.LiftOffHeight = LiftOffHeight;
                SelectedDevice.Config.Angle = Angle;

                // The same text is set again by SaveConfigAsync after a true result.
                StatusMessage = "配置已保存";
                return true;
            }
            catch (Exception ex)
            {
                StatusMessage = $"保存配置失败: {ex.Message}";
                Logger.Log(Logger.LogLevel.Error, "保存配置失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Predicate of the save command; a null selection counts as not connected.
        /// </summary>
        private bool CanSaveConfig(object? parameter = null)
        {
            return SelectedDevice?.IsConnected ?? false;
        }

        /// <summary>
        /// async void because it is called from property setters. The values are copied into the
        /// HtsDebounce before the background task starts, so the device gets the values from the
        /// moment of the change.
        /// </summary>
        private async void UpdateDebounce()
        {
            // Without a connected device the change stays only in the view model; SaveConfig can
            // still copy it into Config later.
            if (SelectedDevice?.IsConnected != true) return;

            try
            {
                // 构建防抖参数
                var debounce = new HtsDebounce
                {
                    DC_Bef = DC_Bef,
                    DC_Aft = DC_Aft,
                    Up_Bef = Up_Bef,
                    Up_Aft = Up_Aft
                };

                // 异步发送防抖参数到设备
                await Task.Run(async () =>
                {
                    // A false result and an exception are reported differently: false sets the
                    // failure text through the dispatcher, and an exception is rethrown by the
                    // await and caught below.
                    if (await _deviceManager.SetDebounce(SelectedDevice, debounce))
                    {
                        _dispatcher.Invoke(() =>
                        {
                            StatusMessage = "防抖设置已更新";
                        });
                    }
                    else
                    {
                        _dispatcher.Invoke(() =>
                        {
                            StatusMessage = "防抖设置更新失败";
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"更新防抖设置失败: {ex.Message}";
            }
        }

        /// <summary>
        /// Unlike UpdateDebounce, LiftOffHeight is read inside the task, so the value sent is the
        /// one current when the task runs.
        /// </summary>
        private async void UpdateLiftOffHeight()
        {
            if (SelectedDevice?.IsConnected != true) return;

            try
            {
                // 异步发送抬升高度到设备
                await Task.Run(async () =>
                {
                    // On success the status text reads LiftOffHeight again inside the dispatcher
                    // callback, so it shows the value current at that moment.
                    if (await _deviceManager.SetLiftOff(SelectedDevice, LiftOffHeight))
                    {
                        _dispatcher.Invoke(() =>
                        {
                            StatusMessage = $"抬升高度已更新: {LiftOffHeight}";
                        });
                    }
                    else
                    {
                        _dispatcher.Invoke(() =>
                        {
                            StatusMessage = "抬升高度更新失败";
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"更新抬升高度失败: {ex.Message}";
            }
        }

        /// <summary>
        /// Same pattern as UpdateLiftOffHeight: Angle is read inside the task and again for the
        /// status text.
        /// </summary>
        private async void UpdateAngle()
        {
            if (SelectedDevice?.IsConnected != true) return;

            try
            {
                // 异步发送角度到设备
                await Task.Run(async () =>
                {
                    if (await _deviceManager.SetAngle(SelectedDevice, Angle))
                    {
                        _dispatcher.Invoke(() =>
                        {
                            StatusMessage = $"角度已更新: {Angle}";
                        });
                    }
                    else
                    {
                        _dispatcher.Invoke(() =>
                        {
                            StatusMessage = "角度更新失败";
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"更新角度失败: {ex.Message}";
            }
        }

        /// <summary>
        /// Loads the device's Config into the settings properties so that the bindings update,
        /// without sending anything back to the device.
        /// </summary>
        private void UpdateAdvancedSettings()
        {
            if (SelectedDevice?.Config == null) return;
            
            try
            {
                // With the flag set, each setter below still raises PropertyChanged, but it skips
                // UpdateDebounce, UpdateLiftOffHeight and UpdateAngle.
                _isInitializing = true;
                
                DC_Bef = SelectedDevice.Config.Debounce.DC_Bef;
                DC_Aft = SelectedDevice.Config.Debounce.DC_Aft;
                Up_Bef = SelectedDevice.Config.Debounce.Up_Bef;
                Up_Aft = SelectedDevice.Config.Debounce.Up_Aft;
                LiftOffHeight = SelectedDevice.Config.LiftOffHeight;
                Angle = SelectedDevice.Config.Angle;
            }
            finally
            {
                // Reset in finally, so an exception while reading Config cannot leave the setters
                // silenced.
                _isInitializing = false;
            }
        }

        // 更新命令状态
        private void UpdateCommandStates()
        {
            // canConnect is only logged. Raising CanExecuteChanged makes bound controls query the
            // connect command again.
            Logger.Log(Logger.LogLevel.Debug, "开始更新命令状态");
            
            // 更新连接命令状态
            var canConnect = CanConnect();
            Logger.Log(Logger.LogLevel.Debug, $"ConnectCommand可执行状态: {canConnect}");
            (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
            
            Logger.Log(Logger.LogLevel.Debug, "命令状态更新完成");
        }

        // 确保 CanConnect 方法正确反映设备状态
        private bool CanConnect()
        {
            // True only when a device is selected and not yet connected.
            bool canConnect = SelectedDevice != null && !SelectedDevice.IsConnected;
            Logger.Log(Logger.LogLevel.Debug, 
                $"连接按钮状态检查 - SelectedDevice: {SelectedDevice != null}, " +
                $"IsConnected: {SelectedDevice?.IsConnected ?? false}, " +
                $"CanConnect: {canConnect}");
            return canConnect;
        }

        private async Task RefreshDevicesAsync(IEnumerable<MouseDevice>? devices = null)
        {
            // A bool guards against overlapping refreshes. It is checked and set under a lock, so
            // only one caller passes. WndProc also reads it to skip messages while a refresh is
            // running.
            lock (_deviceChangeLock)
            {
                if (_isProcessingDeviceChange) return;
                _isProcessingDeviceChange = true;
            }

            try
            {
                // Null means scan now. A non-null empty list, as WndProc passes when no target
                // mouse is found, skips the scan and makes every listed device count as removed.
                var deviceList = devices ?? await _deviceManager.ScanDevices();
                // Diffing, disconnecting, adding and selecting all run in one dispatcher callback,
                // so Devices is changed only on the dispatcher's side.
                await _dispatcher.InvokeAsync(async () =>
                {
                    // Only devices whose path contains mi_02 are kept, one per PID; the first seen
                    // wins, and the result is sorted by PID.
                    var newInterface2Devices = deviceList
                        .Where(d => d.DevicePath.Contains("mi_02"))
                        .GroupBy(d => d.PID)
                        .Select(g => g.First())
                        .OrderBy(d => d.PID)
                        .ToList();

                    // A separate list copy, so removing from Devices inside the loop below does
                    // not change the sequence being enumerated.
                    var currentDevices = Devices.GroupBy(d => d.PID)
                        .Select(g => g.First())
                        .ToList();

                    // Get the device being disconnected first
                    var devicesToRemove = currentDevices
                        .Where(d => !newInterface2Devices.Any(nd => nd.PID == d.PID));
                    
                    // Example: listed PIDs {A, B} and scanned PIDs {B, C} remove A and add C. B
                    // keeps its existing object, and the newly scanned B object is discarded.
                    var addedDevices = newInterface2Devices
                        .Where(d => !currentDevices.Any(cd => cd.PID == d.PID));

                    // Handle disconnections first
                    foreach (var device in devicesToRemove)
                    {
                        try
                        {
                            device.IsConnected = false;
                            await Task.Run(() => _deviceManager.DisconnectDevice(device));
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.LogLevel.Error, $"断开设备连接失败: {device.Name}", ex);
                        }

                        if (SelectedDevice?.PID == device.PID)
                        {
                            SelectedDevice = null;
                        }
                        // Removal happens even when DisconnectDevice failed; the selection is
                        // cleared first if it pointed at this PID.
                        Devices.Remove(device);
                    }

                    // Then handle connections
                    foreach (var device in addedDevices)
                    {
                        // Devices are marked connected and listed before the HID connect is tried.
                        // A failed connect or initialization leaves the entry listed but not
                        // connected, and only the initialization failure is logged.
                        device.IsConnected = true;
                        Devices.Add(device);
                        // ConnectDevice and InitializeDevice are called synchronously inside the
                        // dispatcher callback, one device after another.
                        if (_hidWrapper.ConnectDevice(device))
                        {
                            if (!_hidWrapper.InitializeDevice(device))
                            {
                                Logger.Log(Logger.LogLevel.Error, $"设备初始化失败 - PID: 0x{device.PID:X4}");
                                device.IsConnected = false;
                            }
                        }
                        else
                        {
                            device.IsConnected = false;
                        }
                    }

                    // Connect to the first device if none is selected
                    if (SelectedDevice == null && Devices.Any())
                    {
                        // Runs when the selected device was just removed or nothing was selected.
                        // The assignment also counts as a click in the double-click state.
                        SelectedDevice = Devices.First();
                        Logger.Log(Logger.LogLevel.Info, 
                            $"[设备变更] 自动选择设备: {SelectedDevice.Name}(PID: {SelectedDevice.PID:X4})");
                        
                        // 在UI线程外执行设备连接
                        try
                        {
                            await Task.Run(async () =>
                            {
                                try
                                {
                                    // IsConnected follows the result of ConnectDevice, and no
                                    // PropertyChanged is raised for IsDeviceConnected or
                                    // DeviceStatusText here.
                                    SelectedDevice.IsConnected = await _deviceManager.ConnectDevice(SelectedDevice);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(Logger.LogLevel.Error, $"连接设备失败: {ex.Message}");
                                    SelectedDevice.IsConnected = false;
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.LogLevel.Error, 
                                $"[设备变更] 启动连接任务失败: {ex.Message}");
                            SelectedDevice.IsConnected = false;
                        }
                    }

                    // Passes a copy of the final list, so DeviceManager's list matches what the
                    // view shows after this refresh.
                    _deviceManager.UpdateDeviceList(Devices.ToList());

                    if (Devices.Any())
                    {
                        Logger.Log(Logger.LogLevel.Info, 
                            $"[设备变更] 当前接口2设备列表: {string.Join(" -> ", Devices.Select(d => $"{d.Name}(PID: {d.PID:X4}, Connected: {d.IsConnected})"))}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogLevel.Error, $"[设备变更] 刷新设备列表失败: {ex.Message}");
            }
            finally
            {
                // Cleared in finally, so a failed scan or diff does not block later refreshes or
                // device-change messages.
                _isProcessingDeviceChange = false;
            }
        }

        /// <summary>
        /// This works the same way as RefreshDevicesAsync but does not open or initialize new
        /// devices through the HID wrapper. It shares the same re-entry flag, so the two never run
        /// at the same time.
        /// </summary>
        private async Task RefreshDevicesNode(IEnumerable<MouseDevice>? devices = null)
        {
            lock (_deviceChangeLock)
            {
                if (_isProcessingDeviceChange) return;
                _isProcessingDeviceChange = true;
            }

            try
            {
                var deviceList = devices ?? await _deviceManager.ScanDevices();

                await _dispatcher.InvokeAsync(async () => 
                {
                    // 获取新的接口2设备列表
                    var newInterface2Devices = deviceList
                        .Where(d => d.DevicePath.Contains("mi_02"))
                        .GroupBy(d => d.PID)
                        .Select(g => g.First())
                        .OrderBy(d => d.PID)
                        .ToList();

                    // 获取当前接口2设备列表的副本
                    var currentDevices = Devices.GroupBy(d => d.PID)
                        .Select(g => g.First())
                        .ToList();

                    // 先处理需要移除的设备，而不是直接清空列表
                    var devicesToRemove = currentDevices
                        .Where(d => !newInterface2Devices.Any(nd => nd.PID == d.PID));
                    
                    // 处理新增的设备
                    var addedDevices = newInterface2Devices
                        .Where(d => !currentDevices.Any(cd => cd.PID == d.PID));

                    // 先处理断开连接
                    foreach (var device in devicesToRemove)
                    {
                        try
                        {
                            device.IsConnected = false;
                            await Task.Run(() => _deviceManager.DisconnectDevice(device));
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.LogLevel.Error, $"断开设备连接失败: {device.Name}", ex);
                        }

                        if (SelectedDevice?.PID == device.PID)
                        {
                            SelectedDevice = null;
                        }
                        Devices.Remove(device);
                    }

                    // 再处理新的连接
                    foreach (var device in addedDevices)
                    {
                        // New entries are only marked connected and listed here; only the
                        // auto-selected device below gets a DeviceManager connect.
                        device.IsConnected = true;
                        Devices.Add(device);
                    }

                    // 根据规则选择第一个设备
                    if (SelectedDevice == null && Devices.Any())
                    {
                        SelectedDevice = Devices.First();
                        Logger.Log(Logger.LogLevel.Info, 
                            $"[设备变更] 自动选择设备: {SelectedDevice.Name}(PID: {SelectedDevice.PID:X4})");
                        
                        // 在UI线程外执行设备连接
                        try
                        {
                            await Task.Run(async () =>
                            {
                                try
                                {
                                    SelectedDevice.IsConnected = await _deviceManager.ConnectDevice(SelectedDevice);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(Logger.LogLevel.Error, $"连接设备失败: {ex.Message}");
                                    SelectedDevice.IsConnected = false;
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.LogLevel.Error, 
                                $"[设备变更] 启动连接任务失败: {ex.Message}");
                            SelectedDevice.IsConnected = false;
                        }
                    }

                    // 更新设备管理器中的设备列表
                    _deviceManager.UpdateDeviceList(Devices.ToList());

                    // 输出最终的接口2设备列表
                    if (Devices.Any())
                    {
                        Logger.Log(Logger.LogLevel.Info, 
                            $"[设备变更] 当前接口2设备列表: {string.Join(" -> ", Devices.Select(d => $"{d.Name}(PID: {d.PID:X4}, Connected: {d.IsConnected})"))}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogLevel.Error, $"[设备变更] 刷新设备列表失败: {ex.Message}");
            }
            finally
            {
                _isProcessingDeviceChange = false;
            }
        }

        /// <summary>
        /// Opens a separate raw HID handle on the selected device's path for direct reads; it is
        /// independent of DeviceManager's connection.
        /// </summary>
        private void ConnectMouseDirectly()
        {
            try
            {
                // 如果已经有句柄打开，先关闭
                if (_mouseHandle != IntPtr.Zero)
                {
                    // Any previous handle is closed first, so at most one direct handle is held;
                    // with no selection, the method returns with no handle open.
                    _hidWrapper.CloseDevice(_mouseHandle);
                    _mouseHandle = IntPtr.Zero;
                }

                if (SelectedDevice == null)
                {
                    StatusMessage = "请先选择设备";
                    return;
                }

                // 使用设备管理器打开设备
                _mouseHandle = _hidWrapper.OpenDeviceDirectly(SelectedDevice.DevicePath);
                // A zero handle means the open failed. The read command then stays disabled,
                // because its predicate checks for a non-zero handle.
                if (_mouseHandle != IntPtr.Zero)
                {
                    StatusMessage = "设备已打开，可以读取参数";
                    (_readDebounceCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
                else
                {
                    StatusMessage = "打开设备失败";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"连接设备时发生错误: {ex.Message}";
                Logger.Log(Logger.LogLevel.Error, "直接连接设备失败", ex);
            }
        }

        /// <summary>
        /// Reads the four debounce bytes through the direct handle and formats them one per line.
        /// Unlike UpdateAdvancedSettings, the values are only displayed, not loaded into the
        /// editable properties.
        /// </summary>
        private void ReadDebounceDirectly()
        {
            try
            {
                // A null result means the read failed and leaves the previous DebounceInfo
                // unchanged.
                var debounce = _hidWrapper.GetDebounceDirectly(_mouseHandle);
                if (debounce != null)
                {
                    var d = debounce.Value;
                    DebounceInfo = $"防抖参数:\nDC_Bef: {d.DC_Bef}\nDC_Aft: {d.DC_Aft}\nUp_Bef: {d.Up_Bef}\nUp_Aft: {d.Up_Aft}";
                    StatusMessage = "防抖参数读取成功";
                }
                else
                {
                    StatusMessage = "读取防抖参数失败";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"读取防抖参数时发生错误: {ex.Message}";
                Logger.Log(Logger.LogLevel.Error, "直接读取防抖参数失败", ex);
            }
        }

        /// <summary>
        /// Rebuilds Devices from DeviceManager's connected list without scanning hardware, then
        /// selects the first entry if there is one.
        /// </summary>
        public void RefreshDeviceListFromCache()
        {
            try
            {
                // Fetched on the calling thread; only the collection changes run through the
                // dispatcher.
                var connectedDevices = _deviceManager.GetConnectedDevices();
                
                // 在UI线程上更新设备列表
                _dispatcher.Invoke(() =>
                {
                    Devices.Clear();
                    foreach (var device in connectedDevices)
                    {
                        Devices.Add(device);
                        Logger.Log(Logger.LogLevel.Debug, 
                            $"从缓存添加设备到UI列表 - PID: {device.PID:X4}, Name: {device.Name}, RFID: {device.RFID:X8}");
                    }

                    // 如果有设备，选择第一个
                    if (connectedDevices.Any())
                    {
                        // The first device from the cache is assigned to the selection. Unlike
                        // ScanDevicesAsync, no connection attempt follows.
                        SelectedDevice = connectedDevices[0];
                        OnPropertyChanged(nameof(HasSelectedDevice));
                        OnPropertyChanged(nameof(DeviceStatusText));
                    }
                });
            }
            catch (Exception ex)
            {
                _dispatcher.Invoke(() =>
                {
                    StatusMessage = $"刷新设备列表失败: {ex.Message}";
                    Logger.Log(Logger.LogLevel.Error, "刷新设备列表时发生错误", ex);
                });
            }
        }

        /// <summary>
        /// Hook on the main window's message loop. It reacts only to WM_DEVICECHANGE and hands the
        /// work to a background rescan, so the message loop is not blocked by the scan.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                // 检查是否需要防抖
                var now = DateTime.Now;
                // Example: a message accepted at t=0 sets the stamp; one at t=300 is dropped; one
                // at t=520 is accepted. Dropped messages do not move the stamp, and none are
                // accepted while a refresh is running.
                if ((now - _lastDeviceChangeTime).TotalMilliseconds < DEVICE_CHANGE_DEBOUNCE || 
                    _isProcessingDeviceChange)
                {
                    return IntPtr.Zero;
                }
                // The stamp is taken before the event code is checked, so an ignored event type
                // still opens a new 500 ms window.
                _lastDeviceChangeTime = now;

                int deviceChangeEvent = wParam.ToInt32();
                // Arrival, remove-complete and devnodes-changed start a rescan; all other event
                // codes fall through to the return below.
                if (deviceChangeEvent == DBT_DEVICEARRIVAL || 
                    deviceChangeEvent == DBT_DEVICEREMOVECOMPLETE ||
                    deviceChangeEvent == DBT_DEVNODES_CHANGED)
                {
                    try
                    {
                        // Fire-and-forget; errors inside the task are caught and logged there. The
                        // outer catch covers only the start of the task.
                        _ = Task.Run(async () => 
                        {
                            try 
                            {
                                // The 100 ms wait comes before scanning; the handler does not
                                // check whether the device is ready.
                                await Task.Delay(100);
                                var devices = await _deviceManager.ScanDevices();
                                // Used only to decide which list to pass on and for logging.
                                // RefreshDevicesAsync receives the full scan and applies its own
                                // mi_02 filter, without a VID check.
                                var targetDevices = devices.Where(d => 
                                    d.VID == TARGET_VID && 
                                    d.DevicePath.Contains("mi_02")).ToList();
                                
                                if (targetDevices.Any())
                                {
                                    foreach (var device in targetDevices)
                                    {
                                        Logger.Log(Logger.LogLevel.Info,
                                            $"[设备变更] 找到目标鼠标设备: VID=0x{device.VID:X4}, " +
                                            $"PID=0x{device.PID:X4}, Name={device.Name}, " +
                                            $"Path={device.DevicePath}");
                                    }
                                    // Passing the scan result avoids a second scan inside
                                    // RefreshDevicesAsync.
                                    await RefreshDevicesAsync(devices);
                                }
                                else
                                {
                                    Logger.Log(Logger.LogLevel.Info, "[设备变更] 未找到目标鼠标设备");
                                    // An empty list removes every listed device, so unplugging the
                                    // last target mouse clears the view.
                                    await RefreshDevicesAsync(new List<MouseDevice>());
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(Logger.LogLevel.Error, $"[设备变更] 处理设备变更消息时发生错误: {ex.Message}");
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.LogLevel.Error, $"[设备变更] 启动设备扫描任务失败: {ex.Message}");
                    }
                }
            }
            // handled is never set, so WPF keeps passing every message, including WM_DEVICECHANGE,
            // to its other handlers.
            return IntPtr.Zero;
        }

        /// <summary>
        /// SuppressFinalize skips the finalizer, since Dispose(true) has already run the release
        /// steps.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything; the finalizer path just sets the flag,
        /// because the managed objects may already be finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // 释放托管资源
                    _hwndSource?.RemoveHook(WndProc);
                    // Runs after RemoveHook, so WndProc is detached before the source goes away.
                    _hwndSource?.Dispose();
                    _clickTimer?.Dispose();
                    _networkManager?.Dispose();
                    _deviceManager?.Dispose();
                    LanguageManager.Instance.PropertyChanged -= _languageChangedHandler;
                    if (_mouseHandle != IntPtr.Zero) { _hidWrapper.CloseDevice(_mouseHandle); _mouseHandle = IntPtr.Zero; }
                }

                // Set on both paths, so a later Dispose or finalizer call does nothing.
                _disposed = true;
            }
        }

        /// <summary>
        /// Reached only when Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~MainViewModel()
        {
            Dispose(false);
        }
    }
}
