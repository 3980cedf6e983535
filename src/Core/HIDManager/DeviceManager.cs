/*
 * Keeps one process-wide manager for HID mice. The first read of Instance blocks until
 * InitializeAsync has scanned for devices and tried to connect each one it found, scanning a
 * second time after three seconds if the first scan found nothing. ConnectDevice opens the HID
 * link through the wrapper and initializes the device. It then hooks the device's status and
 * config-change events so changes are broadcast through NetworkManager, caches the config by PID
 * and adds the device to the connected list. Callers then read or replace that list, change DPI
 * and performance settings on a worker thread, read battery state through the native driver, and
 * disconnect devices one at a time or all together. Two collections are involved: the private
 * connected list, guarded by the shared _lock, and the static MouseDevice.Devices list, guarded by
 * locking on itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.ComponentModel;
using WinMouse.Core.HIDManager.Device;
using WinMouse.Core.Logging;
using WinMouse.Core.Network;
using WinMouse.Core.Exceptions;
using WinMouse.Core.HIDManager.Interfaces;
using static WinMouse.Core.HIDManager.Device.HidDevice;
using WinMouse.Models;

namespace WinMouse.Core.HIDManager
{
    /// <summary>
    /// 设备管理类
    /// </summary>
    public class DeviceManager : IDisposable
    {
        #region 单例实现
        /// <summary>
        /// Created lazily by Instance. The constructor runs the whole initial scan and connect, so
        /// the first Instance call waits for it, which takes at least three seconds when the first
        /// scan finds nothing.
        /// </summary>
        private static DeviceManager _instance;
        /// <summary>
        /// Guards singleton creation. It also guards _connectedDevices in DisconnectDevice,
        /// UpdateDeviceList, GetConnectedDevices and DisconnectAllDevices.
        /// </summary>
        private static readonly object _lock = new object();
        
        public static DeviceManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists.
                // The inner test stops a thread that was waiting on the lock from building a
                // second manager.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DeviceManager();
                        }
                    }
                }
                return _instance;
            }
        }
        #endregion

        #region 私有字段
        /// <summary>
        /// Used for scanning, connecting, initializing and configuring devices. Cleaned up and
        /// disposed in Dispose(true).
        /// </summary>
        private readonly IHIDWrapper _hidWrapper;
        /// <summary>
        /// Filled lazily by the NetworkManager property; read through that property, not this field
        /// directly.
        /// </summary>
        private NetworkManager _networkManager;
        /// <summary>
        /// Set in InitializeAsync's finally block, so it becomes true even when scanning or
        /// connecting failed.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Config cache keyed by PID only. Two devices with the same PID share one entry, and the
        /// most recently saved config replaces the earlier one.
        /// </summary>
        private readonly Dictionary<uint, MouseConfig> _deviceConfigs = new Dictionary<uint, MouseConfig>();
        /// <summary>
        /// Devices that got through ConnectDevice, in connection order. OpenDevice and CloseDevice
        /// act only on its first entry.
        /// </summary>
        private readonly List<MouseDevice> _connectedDevices = new List<MouseDevice>();
        /// <summary>
        /// Tracks only the OpenDevice/CloseDevice pair and is separate from each device's
        /// IsConnected flag.
        /// </summary>
        private bool _isDeviceOpened;
        private bool _disposed;

        /// <summary>
        /// Product names keyed by product ID; several IDs map to the same name.
        /// </summary>
        internal static readonly Dictionary<ushort, string> DeviceNames = new Dictionary<ushort, string>
        {
            { 0x7204, "HSK Plus Lite Mouse" },
            { 0x7203, "HSK Plus Lite Mouse" },
            { 0x5908, "HSK Plus Mouse" },
            { 0x5907, "HSK Plus 4k Mouse" },
            { 0x5917, "HSK Plus 8K Mouse" },
            { 0x5408, "HTS Plus Mouse" },
            { 0x5407, "HTS Plus 4K Mouse" },
            { 0x5404, "HTS Plus ACE Mouse" },
            { 0x5403, "HTS Plus ACE Mouse" },
            { 0x5417, "HTS Plus 8K Mouse" },
            { 0x5808, "HSK Pro 4K/8K Mouse" },
            { 0x5804, "HSK Pro ACE Mouse" },
            { 0x5803, "HSK Pro ACE Mouse" },
            { 0x5817, "HSK Pro 8K Mouse" },
            { 0x5708, "HTX Mouse" },
            { 0x5704, "HTX ACE Mouse" },
            { 0x5703, "HTS ACE Mouse" },
            { 0x5717, "HTX 8K Mouse" },
            { 0x2708, "HTX Mini Mouse" },
            { 0x2717, "HTX Mini 8K Mouse" },
            { 0x5308, "HTS Ultra Mouse" },
            { 0x5317, "HTS Ultra 8K Mouse" },
            { 0x7704, "HTR Mouse" },
            { 0x7713, "HTR 8K Mouse" },
            { 0x7708, "HTR Pro Mouse" },
            { 0x7717, "HTR Pro 8K Mouse" },
            { 0x7904, "HT-S2 Mouse" },
            { 0x7913, "HT-S2 8K Mouse" },
            { 0x7908, "HT-S2 Pro Mouse" },
            { 0x7917, "HT-S2 Pro 8K Mouse" }
        };
        #endregion

        #region 公共属性
        /// <summary>
        /// Changed only by OpenDevice and CloseDevice.
        /// </summary>
        public bool IsDeviceOpened
        {
            get { return _isDeviceOpened; }
            private set { _isDeviceOpened = value; }
        }
        #endregion

        #region 初始化
        /// <summary>
        /// Runs InitializeAsync on a thread-pool thread and waits for it, so the caller of Instance
        /// is blocked until the initial scan and connect attempts are over.
        /// </summary>
        private DeviceManager()
        {
            _hidWrapper = new HIDWrapper();
            
            // 等待异步初始化完成
            Task.Run(async () => 
            {
                await InitializeAsync();
            }).Wait();
        }

        /// <summary>
        /// Scans once. If the result is null or empty, it waits 3000 ms and scans one more time.
        /// Every device from the final scan gets its own ConnectDevice attempt, and a failure on
        /// one device is logged without stopping the rest. Exceptions from scanning, including
        /// timeouts turned into MouseException, are logged here and not rethrown, so the
        /// constructor always completes.
        /// </summary>
        private async Task InitializeAsync()
        {
            // Any call after the finally block below has set the flag returns here without
            // scanning.
            if (_isInitialized) 
            {
                Logger.Log(Logger.LogLevel.Info, "设备管理器已初始化，跳过初始化过程");
                return;
            }

            try
            {
                Logger.Log(Logger.LogLevel.Info, "开始初始化设备管理器...");

                // 第一次扫描设备
                Logger.Log(Logger.LogLevel.Info, "执行第一次设备扫描");
                var scannedDevices = await ScanDevices();
                
                // 如果没有扫描到设备，等待一段时间后再次尝试
                if (scannedDevices == null || !scannedDevices.Any())
                {
                    Logger.Log(Logger.LogLevel.Info, "初始化时未找到设备，将在3秒后重试...");
                    // Example: if the first scan returns 0 devices and the second returns 2, both
                    // devices get connection attempts. If the second scan is also empty, the
                    // warning branch below runs.
                    await Task.Delay(3000);
                    
                    Logger.Log(Logger.LogLevel.Info, "执行第二次设备扫描");
                    scannedDevices = await ScanDevices();
                    Logger.Log(Logger.LogLevel.Info, $"重试扫描结果: 找到 {scannedDevices?.Count ?? 0} 个设备");
                }
                
                if (scannedDevices != null && scannedDevices.Any())
                {
                    Logger.Log(Logger.LogLevel.Info, $"找到 {scannedDevices.Count} 个设备，开始连接...");
                    
                    foreach (var device in scannedDevices)
                    {
                        try
                        {
                            Logger.Log(Logger.LogLevel.Info, $"尝试连接设备 - PID: 0x{device.PID:X4}, Path: {device.DevicePath}");
                            bool connected = await ConnectDevice(device);
                            Logger.Log(Logger.LogLevel.Info, $"设备连接结果 - PID: 0x{device.PID:X4}, 连接状态: {connected}");
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.LogLevel.Error, $"初始化时连接设备失败 - PID: 0x{device.PID:X4}", ex);
                        }
                    }
                    
                    Logger.Log(Logger.LogLevel.Info, "所有设备连接尝试完成");
                }
                else
                {
                    Logger.Log(Logger.LogLevel.Warning, "初始化完成，但未找到任何设备");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogLevel.Error, "初始化设备管理器时发生错误", ex);
            }
            finally
            {
                // In finally so that a failed initialization is still marked as done and is not
                // repeated.
                _isInitialized = true;
                Logger.Log(Logger.LogLevel.Info, "设备管理器初始化完成");
            }
        }        
        #endregion

        #region 设备管理
        // 获取或创建网络管理器实例
        private NetworkManager NetworkManager
        {
            get
            {
                if (_networkManager == null)
                {
                    // 使用原子操作确保线程安全
                    var networkManager = WinMouse.Core.Network.NetworkManager.Instance;
                    // Takes NetworkManager.Instance on first use rather than in the constructor.
                    // CompareExchange stores it only if the field is still null, so concurrent
                    // first reads all return the same stored reference.
                    Interlocked.CompareExchange(ref _networkManager, networkManager, null);
                }
                return _networkManager;
            }
        }

        /// <summary>
        /// Finds an entry in the static MouseDevice.Devices list by the (RFID, PID) pair. If none
        /// matches, a new device with a fresh config is appended. Otherwise only the connection
        /// time and path are refreshed, and the existing name and config are kept. Neither case
        /// touches the connected list or opens a HID connection.
        /// </summary>
        public MouseDevice AddOrUpdateDevice(uint rfid, ushort pid, string name, string path)
        {
            Logger.Log(Logger.LogLevel.Info, $"[DeviceManager] 添加/更新设备 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}");
            
            // Lookup and add happen under one lock on the list, so two callers with the same pair
            // cannot both add an entry.
            lock (MouseDevice.Devices)
            {
                var existingDevice = MouseDevice.Devices.FirstOrDefault(d => d.RFID == rfid && d.PID == pid);
                if (existingDevice == null)
                {
                    var device = new MouseDevice
                    {
                        RFID = rfid,
                        PID = pid,
                        Name = name,
                        DevicePath = path,
                        Config = new MouseConfig(),
                        LastConnected = DateTime.Now // 记录连接时间
                    };
                    MouseDevice.Devices.Add(device);
                    Logger.Log(Logger.LogLevel.Info, $"[DeviceManager] 新设备已添加 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}");
                    return device;
                }
                else
                {
                    existingDevice.LastConnected = DateTime.Now; // 更新连接时间
                    existingDevice.DevicePath = path; // 更新设备路径
                    Logger.Log(Logger.LogLevel.Info, $"[DeviceManager] 设备已更新 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}");
                    return existingDevice;
                }
            }
        }

        /// <summary>
        /// 扫描并连接设备
        /// </summary>
        public async Task<List<WinMouse.Models.MouseDevice>> ScanDevices()
        {
            // Builds a new MouseDevice for each entry the wrapper reports, each with an empty
            // config and no RFID set. Nothing is connected or added to any manager list here;
            // callers pass the result to ConnectDevice or ConnectAllDevices.
            var connectedDevices = new List<WinMouse.Models.MouseDevice>();
            var sw = Stopwatch.StartNew();
            
            // 检查调用堆栈，诊断重复调用问题
            var stackTrace = new StackTrace();
            // The stack walk only chooses which log line is written. A frame named InitializeAsync
            // anywhere on the stack marks the call as coming from initialization.
            bool fromInitialize = false;
            
            // 检查调用堆栈中是否有InitializeAsync方法
            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                var method = stackTrace.GetFrame(i)?.GetMethod();
                if (method?.Name == "InitializeAsync")
                {
                    fromInitialize = true;
                    break;
                }
            }
            
            if (fromInitialize)
            {
                Logger.Log(Logger.LogLevel.Info, "开始扫描设备... 调用来源: 初始化过程");
            }
            else
            {
                Logger.Log(Logger.LogLevel.Info, "开始扫描设备... 调用来源: 设备变更/手动调用");
            }
            
            try
            {
                Logger.Log(Logger.LogLevel.Info, "创建CancellationTokenSource，超时时间10秒");
                
                // 添加超时控制
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                
                // 使用 HIDWrapper 扫描设备
                Logger.Log(Logger.LogLevel.Info, $"调用HIDWrapper.ScanDevices开始扫描设备");
                // The 10-second token goes both to Task.Run and to WithCancellation. A
                // cancellation that surfaces as OperationCanceledException is reported as a
                // timeout below.
                var scannedDevices = await Task.Run(() => _hidWrapper.ScanDevices(), cts.Token).WithCancellation(cts.Token);
                Logger.Log(Logger.LogLevel.Info, $"HIDWrapper.ScanDevices耗时: {sw.ElapsedMilliseconds}ms, 返回设备数: {scannedDevices.Count}");

                // On success, restarting the stopwatch means the total logged in finally covers
                // only the conversion loop, since the wrapper scan time was already logged above.
                sw.Restart();

                // 处理扫描到的设备
                Logger.Log(Logger.LogLevel.Info, "开始处理扫描到的设备...");
                foreach (var dev in scannedDevices)
                {
                    Logger.Log(Logger.LogLevel.Info, $"处理设备 - PID: 0x{dev.PID:X4}, Name: {dev.Name}, Path: {dev.Path}");
                    
                    var device = new MouseDevice
                    {
                        PID = dev.PID,
                        Name = dev.Name,
                        DevicePath = dev.Path,
                        LastConnected = DateTime.Now,
                        Config = new MouseConfig()
                    };

                    connectedDevices.Add(device);
                    Logger.Log(Logger.LogLevel.Info, $"添加设备到列表 - PID: 0x{device.PID:X4}, Name: {device.Name}, Path: {device.DevicePath}");
                }

                Logger.Log(Logger.LogLevel.Info, $"设备处理完成，共添加 {connectedDevices.Count} 个设备");
                return connectedDevices;
            }
            catch (OperationCanceledException)
            {
                Logger.Log(Logger.LogLevel.Warning, "设备扫描超时");
                // Both failure paths throw MouseException with ScanFailed, so callers see one
                // exception type. Only the timeout case has no inner exception.
                throw new WinMouse.Core.Exceptions.MouseException(WinMouse.Core.Exceptions.MouseException.ErrorType.ScanFailed, "设备扫描超时", null);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogLevel.Error, "扫描设备时发生错误", ex);
                throw new WinMouse.Core.Exceptions.MouseException(WinMouse.Core.Exceptions.MouseException.ErrorType.ScanFailed, "扫描设备失败", ex);
            }
            finally
            {
                sw.Stop();
                Logger.Log(Logger.LogLevel.Info, $"设备扫描总耗时: {sw.ElapsedMilliseconds}ms, 找到设备数: {connectedDevices.Count}");
            }
        }

        private void LoadDeviceConfig(MouseDevice device)
        {
            // 从内存缓存加载设备配置
            var storedConfig = GetDeviceConfig(device.PID);
            if (storedConfig != null)
            {
                device.Config = storedConfig;
                Logger.Log(Logger.LogLevel.Info, $"已加载设备配置 - PID: {device.PID:X4}");
            }
        }

        /// <summary>
        /// Order matters here. The HID link is opened first, and the sleep state is read only for
        /// wireless devices. Initialization must succeed before the device is marked connected,
        /// subscribed to events, cached and listed. Returns false when the wrapper cannot connect
        /// or initialize. Exceptions are logged and rethrown, so InitializeAsync and
        /// ConnectAllDevices catch them per device.
        /// </summary>
        public async Task<bool> ConnectDevice(MouseDevice device)
        {
            try
            {
                Logger.Log(Logger.LogLevel.Info, $"开始连接设备 - VID: 0x{device.VID:X4}, PID: 0x{device.PID:X4}");

                // 先建立HID连接

                if (_hidWrapper.ConnectDevice(device))
                {
                    // 对于无线设备，先检查连接状态
                    if (device.IsWireless)
                    {
                        // 检查设备是否在休眠状态
                        if (_hidWrapper.GetConnectState(device, out int state))
                        {
                            // A connect state of 0 means sleeping. If the query fails, IsSleeping
                            // keeps its previous value.
                            device.IsSleeping = state == 0;
                        }
                    }

                    // 然后进行软件初始化
                    if (!_hidWrapper.InitializeDevice(device))
                    {
                        Logger.Log(Logger.LogLevel.Error, $"设备初始化失败 - PID: 0x{device.PID:X4}");
                        // 关闭已经打开的HID连接
                        new HIDWrapper().DisconnectDevice(device);
                        // Returned before any event subscription, so a device that failed
                        // initialization is neither cached nor listed.
                        return false;
                    }
                    
                    // 只有在成功连接后才更新设备状态
                    device.IsConnected = true;
                    device.LastConnected = DateTime.Now;
                    
                    // 添加设备状态改变的事件处理
                    device.DeviceStatusChanged += Device_StatusChanged;
                    // Calling ConnectDevice twice on the same object without DisconnectDevice in
                    // between subscribes these handlers twice and lists the device twice.
                    device.Config.PropertyChanged += Device_ConfigChanged;
                    
                    // 如果设备在休眠状态，也进行初始化但跳过通信
                    if (device.IsSleeping)
                    {
                        Logger.Log(
                            Logger.LogLevel.Warning, 
                            $"设备已连接但处于休眠状态 - PID: 0x{device.PID:X4}, RFID: 0x{device.RFID:X8}"
                        );
                    }
                    else
                    {
                        Logger.Log(
                            Logger.LogLevel.Info, 
                            $"设备初始化成功 - PID: 0x{device.PID:X4}, RFID: 0x{device.RFID:X8}"
                        );
                    }
                    
                    // Caches the config under the device's PID. SaveDeviceConfig finishes
                    // synchronously, so this await does not yield.
                    await SaveDeviceConfig(device);
                    Logger.Log(Logger.LogLevel.Info, "设备配置已保存到本地");
                    
                    // 触发一次设备状态改变事件
                    device.OnDeviceStatusChanged();
                    
                    // 添加到已连接设备列表
                    _connectedDevices.Add(device);

                    return true;
                }
                
                // Reached when the wrapper could not open the HID link; the device is left
                // untouched.
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogLevel.Error, "连接设备时发生错误", ex);
                throw;
            }
        }

        private async Task UpdateDeviceInfo(MouseDevice device)
        {
            await Task.Run(() =>
            {
                // 更新版本号
                var version = _hidWrapper.GetVersion();
                if (version != null)
                {
                    device.Version = version;
                }
                 
                // 读取配置信息
                var config = _hidWrapper.GetCurrentConfig();
                if (config != null)
                {
                    device.Config = config;
                }
            });
        }

        public List<MouseDevice> GetDevices()
        {
            // Returns a copy of the connected list. GetConnectedDevices returns the same contents
            // but makes the copy under the shared lock.
            return _connectedDevices.ToList();
        }

        public MouseDevice GetDevice(uint rfid, ushort pid)
        {
            // Searches only devices that got through ConnectDevice and returns null when none
            // matches the (RFID, PID) pair.
            return _connectedDevices.FirstOrDefault(d => d.RFID == rfid && d.PID == pid);
        }

        public MouseDevice GetDevice(uint rfid, int index)
        {
            // 按RFID查找
            lock (MouseDevice.Devices)
            {
                // Searches the static MouseDevice.Devices list, not the connected list. The index
                // picks among entries with that RFID in list order: index 1 is the second such
                // device, and an out-of-range index gives null.
                return MouseDevice.Devices.Where(d => d.RFID == rfid).ElementAtOrDefault(index);
            }
        }

        /// <summary>
        /// Removes only from the static MouseDevice.Devices list. A device on the connected list
        /// stays there and keeps its event subscriptions.
        /// </summary>
        public void RemoveDevice(uint rfid, ushort pid)
        {
            lock (MouseDevice.Devices)
            {
                var device = MouseDevice.Devices.FirstOrDefault(d => d.RFID == rfid && d.PID == pid);
                if (device != null)
                {
                    MouseDevice.Devices.Remove(device);
                }
            }
        }

        /// <summary>
        /// Subscribed in ConnectDevice. Each status change of a connected device is broadcast
        /// through the lazily created NetworkManager.
        /// </summary>
        private void Device_StatusChanged(object sender, EventArgs e)
        {
            if (sender is MouseDevice device)
            {
// 设备状态已改变，广播设备状态
NetworkManager.BroadcastDeviceStatus(device);
            }
        }

        /// <summary>
        /// The sender is matched by reference against each connected device's Config. A config that
        /// belongs to no listed device is ignored. For a match, the config is re-cached under the
        /// device's PID and the device status is broadcast.
        /// </summary>
        private void Device_ConfigChanged(object sender, PropertyChangedEventArgs e)
        {
            // 事件的发送者是设备的配置对象，按配置找到所属设备
            if (GetDevices().FirstOrDefault(d => d.Config == sender) is MouseDevice device)
            {
                // 保存设备配置
                SaveDeviceConfig(device);
// 配置已更改，广播设备状态
NetworkManager.BroadcastDeviceStatus(device);
            }
        }

        /// <summary>
        /// Undoes ConnectDevice: clears IsConnected, removes the device from the list under the
        /// shared lock, drops both event handlers, closes the HID link and raises one last status
        /// event. Device_StatusChanged has already been removed, so this manager does not broadcast
        /// that last event. A null device is ignored.
        /// </summary>
        public void DisconnectDevice(MouseDevice device)
        {
            if (device != null)
            {
                device.IsConnected = false;

                // 从已连接设备列表中移除
                lock (_lock)
                {
                    _connectedDevices.Remove(device);
                }
                
                // 取消事件订阅
                device.DeviceStatusChanged -= Device_StatusChanged;
                device.Config.PropertyChanged -= Device_ConfigChanged;

                var wrapper = new HIDWrapper();
                wrapper.DisconnectDevice(device);
                
                // 最后触发一次状态更改
                device.OnDeviceStatusChanged();
            }
        }

        private void OnDeviceStatusChanged(MouseDevice device)
        {
            if (!device.IsConnected)
            {
                Logger.Log(Logger.LogLevel.Info, $"设备已断开连接: {device.Name}");
// 设备断开连接，广播设备状态
NetworkManager.BroadcastDeviceStatus(device);
            }
        }

        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// Dispose(true) disconnects every listed device and disposes the wrapper. The _disposed
        /// flag makes any later call do nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Devices are removed from the list and the wrapper's Cleanup runs inside
                // DisconnectAllDevices before the wrapper itself is disposed.
                if (disposing)
                {
                    // 断开所有设备连接
                    DisconnectAllDevices();
                    
                    // 清理资源
                    _hidWrapper.Dispose();
                                 }
                
                _disposed = true;
            }
        }
        #endregion

        #region 设备配置管理
        /// <summary>
        /// Stores the device's current config under its PID, replacing any earlier entry for that
        /// PID. A null config leaves the cache as it was, and a null device throws. Returns an
        /// already-completed task.
        /// </summary>
        public Task SaveDeviceConfig(MouseDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            // 保存配置到内存
            if (device.Config != null)
            {
                _deviceConfigs[device.PID] = device.Config;
                Logger.Log(Logger.LogLevel.Info, $"设备配置已保存 - PID: {device.PID:X4}");
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// A ushort PID widens to the uint key. Returns null when no config has been saved for that
        /// PID.
        /// </summary>
        public MouseConfig GetDeviceConfig(uint pid)
        {
            if (_deviceConfigs.TryGetValue(pid, out var config))
            {
                Logger.Log(Logger.LogLevel.Info, $"已获取设备配置 - PID: {pid:X4}");
                return config;
            }
            return null;
        }
        #endregion

        #region 产品信息
public (int X, int Y)? GetCurrentDPI(MouseDevice device)
{
// Calls the wrapper directly on the caller's thread; null is passed through when the wrapper has
// no reading.
return _hidWrapper.GetCurrentDPI(device);
}

public async Task<bool> SetDPI(MouseDevice device, int x, int y)
{
// Runs the wrapper call on a thread-pool thread so the awaiting caller is not blocked. The bool is
// the wrapper's result unchanged.
return await Task.Run(() => _hidWrapper.SetDPI(device, x, y));
}
#endregion

#region 性能设置
public async Task<bool> SetDebounce(MouseDevice device, HtsDebounce debounce)
{
// Same pattern as SetDPI: the wrapper call runs on the thread pool and its result is returned
// unchanged.
return await Task.Run(() => _hidWrapper.SetDebounce(device, debounce));
}

public async Task<bool> SetLiftOff(MouseDevice device, int height)
{
// Height is handed to the wrapper as given; any range checking happens there.
return await Task.Run(() => _hidWrapper.SetLiftOff(device, height));
}

public async Task<bool> SetAngle(MouseDevice device, int angle)
{
// Angle is handed to the wrapper as given, through the same thread-pool pattern as the other
// setters.
return await Task.Run(() => _hidWrapper.SetAngle(device, angle));
}
#endregion

#region 批量操作
/// <summary>
/// Returns true if at least one device connected. It returns false for an empty list, or when every
/// attempt failed or threw, because exceptions are logged per device and not rethrown. Example:
/// with three devices where the second throws and the third connects, the result is true.
/// </summary>
public async Task<bool> ConnectAllDevices(List<MouseDevice> devices)
{
bool success = false;
foreach (var device in devices)
{
try
{
if (await ConnectDevice(device))
{
success = true;
}
}
catch (Exception ex)
{
Logger.Log(Logger.LogLevel.Error, $"连接设备失败 - PID: 0x{device.PID:X4}", ex);
}
}
return success;
}
#endregion

#region 设备列表管理
/// <summary>
/// Replaces the connected list with the given devices without connecting them or subscribing to
/// their events, then broadcasts the new list in the background. The background task is not
/// awaited, so the method returns before the mobile side is notified, and a failure there is only
/// logged.
/// </summary>
public void UpdateDeviceList(List<MouseDevice> devices)
{
lock (_lock)
{
// 更新设备列表
_connectedDevices.Clear();
_connectedDevices.AddRange(devices);

// 记录日志
Logger.Log(Logger.LogLevel.Info, $"设备列表已更新 - 当前设备数: {devices.Count}, " +
$"设备: {string.Join(", ", devices.Select(d => $"{d.Name}(PID: {d.PID:X4})"))}");

// 异步通知手机端设备列表已更新
Task.Run(async () => 
{
    try
    {
        NetworkManager.BroadcastDeviceList();
        Logger.Log(Logger.LogLevel.Info, "已通知手机端设备列表更新");
    }
    catch (Exception ex)
    {
        Logger.Log(Logger.LogLevel.Error, "通知手机端设备列表更新失败", ex);
    }
});
}
}

public List<MouseDevice> GetConnectedDevices()
{
// The copy is taken under the shared lock, so later changes to the manager's list do not show up
// in the returned list.
lock (_lock)
{
return new List<MouseDevice>(_connectedDevices);
}
}
#endregion

#region 设备状态管理
/// <summary>
/// Process-wide counters incremented only by OpenDevice and CloseDevice; nothing here resets them.
/// </summary>
public static class DeviceStatistics
{
public static int OpenCount { get; set; }
public static int CloseCount { get; set; }

public static void DisplayStats()
{
// Writes to the console, not to the Logger.
Console.WriteLine($"设备统计 - 打开次数: {OpenCount}, 关闭次数: {CloseCount}");
}
}

/// <summary>
/// Opens the HID link of the first connected device and sets IsDeviceOpened. Returns false if
/// already opened, if no device is listed, if the wrapper fails, or on any exception. The counters
/// are printed before each attempt, so the printed OpenCount does not include the current call.
/// </summary>
public bool OpenDevice()
{
DeviceStatistics.DisplayStats();
if (IsDeviceOpened)
return false;

try
{
var device = _connectedDevices.FirstOrDefault();
if (device != null && _hidWrapper.ConnectDevice(device))
{
IsDeviceOpened = true;
DeviceStatistics.OpenCount++;
return true;
}
return false;
}
catch (Exception ex)
{
Logger.Log(Logger.LogLevel.Error, "打开设备失败", ex);
return false;
}
}

/// <summary>
/// Counterpart to OpenDevice, closing the first listed device. If the list has become empty,
/// IsDeviceOpened stays true, so both OpenDevice and this method return false until a device is
/// listed again.
/// </summary>
public bool CloseDevice()
{
if (!IsDeviceOpened)
return false;

try
{
var device = _connectedDevices.FirstOrDefault();
if (device != null)
{
var wrapper = new HIDWrapper();
wrapper.DisconnectDevice(device);
IsDeviceOpened = false;
DeviceStatistics.CloseCount++;
return true;
}
return false;
}
catch (Exception ex)
{
Logger.Log(Logger.LogLevel.Error, "关闭设备失败", ex);
return false;
}
}

/// <summary>
/// 断开所有设备连接
/// </summary>
public void DisconnectAllDevices()
{
    // Runs under the shared lock, so DisconnectDevice, UpdateDeviceList and GetConnectedDevices
    // wait for it to finish. Unlike DisconnectDevice, it leaves event handlers attached, raises no
    // status events, and closes links through the wrapper's Cleanup rather than one device at a
    // time.
    lock (_lock)
    {
        try
        {
            Logger.Log(Logger.LogLevel.Info, "开始断开所有设备连接...");
            
            // 创建设备列表的副本进行遍历，因为在断开连接过程中可能会修改列表
            var devicesCopy = new List<MouseDevice>(_connectedDevices);
            
            foreach (var device in devicesCopy)
            {
                // A failure on one device is logged and the loop moves on to the next.
                try
                {
                    Logger.Log(Logger.LogLevel.Debug, $"正在断开设备: {device.Name}");
                    
                    // 标记设备为未连接状态
                    device.IsConnected = false;
                    
                    // 从已连接设备列表中移除
                    _connectedDevices.Remove(device);                       
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogLevel.Error, $"断开设备 {device.Name} 时出错", ex);
                }
            }
            
            // 调用HID包装器的清理方法
            _hidWrapper.Cleanup();
            
            Logger.Log(Logger.LogLevel.Info, "所有设备已断开连接");
        }
        catch (Exception ex)
        {
            // Errors, including one from Cleanup, are logged and swallowed, so Dispose continues
            // on to dispose the wrapper.
            Logger.Log(Logger.LogLevel.Error, "断开所有设备时发生错误", ex);
        }
     }
}

/// <summary>
/// Returns (0, false) for a null or disconnected device, a failed driver read, or an exception. On
/// success, the driver's percent and charging flag are written to the device and also returned. The
/// wireless and wired branches make the same driver call. Example: percent 80 with charging 1 gives
/// (80, true). Any nonzero charging value counts as charging, but the log line reports charging
/// only when the value is exactly 1.
/// </summary>
public (int BatteryLevel, bool IsCharging) GetBatteryInfo(MouseDevice device)
{
    if (device == null)
    {
        Logger.Log(Logger.LogLevel.Error, "获取电池信息失败: 设备对象为空");
        return (0, false);
    }
    
    try
    {
        if (!device.IsConnected)
        {
            Logger.Log(Logger.LogLevel.Warning, $"设备未连接，无法获取电池信息: {device.Name}");
            return (0, false);
        }
        
        // Passed by ref so the driver can fill in percent and charging.
        HtsBattery battery = new HtsBattery();
        // The driver reads the mouse whose handle it was given last.
        NativeDriver.SetDeviceHandle(device.Mouse_Handle);
        
        if (device.IsWireless)
        {
            // 无线设备使用的处理方法
            if (NativeDriver.hts_get_battery(ref battery))
            {
                device.BatteryLevel = battery.percent;
                device.IsCharging = battery.charging != 0;
                
                Logger.Log(Logger.LogLevel.Info, 
                    $"电池状态: {(battery.charging == 1 ? "充电中" : "未充电")}, " +
                    $"电量: {battery.percent}%");
            }
            else
            {
                Logger.Log(Logger.LogLevel.Warning, "获取电池信息失败");
                return (0, false);
            }
        }
        else
        {
            // 有线设备使用的处理方法
            if (NativeDriver.hts_get_battery(ref battery))
            {
                device.BatteryLevel = battery.percent;
                device.IsCharging = battery.charging != 0;
                
                Logger.Log(Logger.LogLevel.Info, 
                    $"电池状态: {(battery.charging == 1 ? "充电中" : "未充电")}, " +
                    $"电量: {battery.percent}%");
            }
            else
            {
                Logger.Log(Logger.LogLevel.Warning, "获取电池信息失败");
                return (0, false);
            }
        }
        
        // Read from the filled battery value rather than the device, so this matches what the
        // driver reported on this call.
        return (battery.percent, battery.charging != 0);
    }
    catch (Exception ex)
    {
        Logger.Log(Logger.LogLevel.Error, $"获取电池信息时发生错误: {ex.Message}", ex);
        return (0, false);
    }
}
#endregion
    }
}
