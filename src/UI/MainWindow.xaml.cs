/*
 * Hosts the main window. It creates a MainViewModel as DataContext, listens to NetworkManager for
 * connection and port changes, and shows a QR code whose text is the local IP and port. The
 * constructor wires handlers and applies the saved language and theme colors. Loaded then starts
 * the network service, generates the view model's QR code and refreshes the device list.
 * Minimizing hands the window to TrayIconManager, and closing cleans up the view model and
 * disposes the tray. Theme and language choices are written to ConfigManager and saved at once,
 * and unhandled UI-thread exceptions are shown and marked handled.
 */
using System;
using System.Windows;
using WinForm = System.Windows.Forms;
using WinMouse.ViewModels;
using WinMouse.Core.Network;
using WinMouse.Core.UI;
using WinMouse.Core.Logging;
using WinMouse.Models;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using WinMouse.Core.Localization;
using System.Windows.Input;
using WinMouse.UI.Converters;
using WinMouse.Core.Configuration;
using MouseDevice = WinMouse.Models.MouseDevice;

namespace WinMouse.UI
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly NetworkManager _networkManager;
        private TrayIconManager _trayIconManager;

        public MainWindow()
        {
            // Every setup step shares this single try. If one step throws, the later steps are
            // skipped and the error is logged and shown, but the window still opens with whatever
            // was set before the failure.
            try
            {
                InitializeComponent();
                Logger.Log(Logger.LogLevel.Info, "窗口组件初始化成功");

                // 初始化视图模型
                var dispatcher = new WPFDispatcher(System.Windows.Application.Current.Dispatcher);
                _viewModel = new MainViewModel(dispatcher);
                DataContext = _viewModel;

                // 网络服务
                _networkManager = NetworkManager.Instance;
                // When the singleton is null no events are wired, so status and port changes never
                // reach this window.
                if (_networkManager != null)
                {
                    _networkManager.ConnectionStatusChanged += NetworkManager_ConnectionStatusChanged;
                    _networkManager.PortChanged += OnPortChanged;
                }
                else
                {
                    Logger.Log(Logger.LogLevel.Warning, "网络管理器未初始化");
                }

                // This runs before Loaded and before the network service starts, with no port. The
                // text therefore shows NetworkManager.DEFAULT_PORT until PortChanged reports
                // another port.
                UpdateQRCode();
                Loaded += MainWindow_Loaded;
                Closing += MainWindow_Closing;
                // Any minimize, including MinimizeButton_Click, passes through this handler on its
                // way to the tray.
                StateChanged += MainWindow_StateChanged; // 添加状态变化监听

                // 初始化托盘
                _trayIconManager = new TrayIconManager(this);

                // This subscribes to the application-wide event, so it covers exceptions from any
                // handler on the UI thread, not just this window's.
                System.Windows.Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
                // 获取配置实例
                var config = ConfigManager.Instance.Config;

                // The language is set before UpdateStatusTexts at the end, so the status text
                // comes out in the saved language.
                LanguageManager.Instance.CurrentLanguage = config.Language;

                // 设置主题颜色
                Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(config.ThemeBackground));
                // Both theme strings go through ColorConverter. A string it cannot parse throws
                // into the catch below, which also skips UpdateStatusTexts.
                Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(config.ThemeForeground));
            
                // load lang
                UpdateStatusTexts();

            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogLevel.Error, "窗口构造函数初始化失败", ex);
                System.Windows.MessageBox.Show(
                    $"程序初始化失败: {ex.Message}\n\n详细错误: {ex.StackTrace}",
                    "错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            // Only the Minimized state goes to the tray; changes to Normal or Maximized are
            // ignored.
            if (WindowState == WindowState.Minimized)
            {
                _trayIconManager.MinimizeToTray();
            }
        }

        private void NetworkManager_ConnectionStatusChanged(object sender, bool isConnected)
        {
            // Dispatcher.Invoke runs the update synchronously on the window's thread, so this
            // handler works whichever thread raises the event. The text comes from
            // LanguageManager, so it follows the current language.
            Dispatcher.Invoke(() =>
            {
                var connectionStatusKey = isConnected ? "Connected" : "NotConnected";
                ConnectionStatus.Text = LanguageManager.Instance.GetString(connectionStatusKey);
                ConnectionStatus.Foreground = isConnected ? Brushes.Green : Brushes.Red;
            });
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so this try is where a failed service start is caught.
            // Such a failure skips QR generation, the device list refresh and the status refresh.
            try
            {
                // 在加载窗口时添加日志
                Logger.Log(Logger.LogLevel.Info, "开始初始化窗口...");
                
                // 启动网络服务
                await _viewModel.StartNetworkService();
                Logger.Log(Logger.LogLevel.Info, "网络服务启动成功");

                // 生成二维码
                _viewModel.GenerateQRCode(null);
                Logger.Log(Logger.LogLevel.Info, "二维码生成成功");
                _viewModel.RefreshDeviceListFromCache();
                Logger.Log(Logger.LogLevel.Info, "设备列表刷新成功");
                
                // The status is refreshed again here because the constructor's call ran before the
                // network service was started.
                UpdateStatusTexts();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogLevel.Error, "窗口加载失败", ex);
                System.Windows.MessageBox.Show(
                    $"初始化失败: {ex.Message}\n\n详细错误: {ex.StackTrace}",
                    "错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // 清理ViewModel资源
            _viewModel.Cleanup();
            // Closing is never cancelled here. The view model is cleaned up first, then the tray
            // icon is disposed if it exists.
            _trayIconManager?.Dispose();
        }

        /// <summary>
        /// 打开日志文件夹按钮点击事件
        /// </summary>
        private void ViewLog_Click(object sender, RoutedEventArgs e)
        {
            Logger.OpenLogFolder();
        }

        private void OnPortChanged(object sender, int newPort)
        {
            // The update is marshalled to the UI thread because UpdateQRCode writes to QRCodeImage
            // and ConnectionInfoText.
            Dispatcher.Invoke(() =>
            {
                UpdateQRCode(newPort);
            });
        }

        /// <summary>
        /// Builds the text localIP:port, renders it into QRCodeImage and repeats it in
        /// ConnectionInfoText. For example, port 9000 gives the IP followed by ":9000", and a null
        /// port falls back to DEFAULT_PORT.
        /// </summary>
        private void UpdateQRCode(int? port = null)
        {
            try
            {
                // 生成二维码
                Logger.Log(Logger.LogLevel.Debug, "开始更新二维码...");
                string localIP = _networkManager.GetLocalIPAddress();
                // With no IP address, an error box is shown and the previous image and text stay
                // as they were.
                if (string.IsNullOrEmpty(localIP))
                {
                    string error = "无法获取本机IP地址";
                    Logger.Log(Logger.LogLevel.Error, error);
                    System.Windows.MessageBox.Show(error, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                int currentPort = port ?? NetworkManager.DEFAULT_PORT;
                string qrContent = $"{localIP}:{currentPort}";
                Logger.Log(Logger.LogLevel.Debug, $"生成二维码信息: {qrContent}");

                var bitmapSource = Core.QRCode.QRCodeGenerator.GenerateQRCode(qrContent);
                if (bitmapSource != null)
                {
                    QRCodeImage.Source = bitmapSource;

                    // 更新连接信息
                    ConnectionInfoText.Text = $"IP: {localIP}\n端口: {currentPort}";
                    Logger.Log(Logger.LogLevel.Info, $"二维码更新成功 - IP: {localIP}, 端口: {currentPort}");
                }
                else
                {
                    // A null image is turned into an exception so it takes the same
                    // log-and-message path as any other failure.
                    throw new Exception("二维码生成返回为空");
                }
            }
            catch (Exception ex)
            {
                string error = $"生成二维码时出错: {ex.Message}";
                Logger.Log(Logger.LogLevel.Error, error, ex);
                System.Windows.MessageBox.Show(
                    $"{error}\n\n详细错误: {ex.StackTrace}",
                    "错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListView)
            {
                // FindVisualParent yields the ListViewItem around the clicked element. A click
                // outside any item gives null and is ignored.
                var item = ((DependencyObject)e.OriginalSource).FindVisualParent<ListViewItem>();
                if (item != null)
                {
                    var deviceItem = item.DataContext as MouseDevice;
                    // Clearing the selection first makes the next assignment a real change, even
                    // when the device that is already selected is clicked again.
                    if (deviceItem != null && _viewModel != null)
                    {
                        // 强制重新设置SelectedItem以确保事件触发
                        _viewModel.SelectedDevice = null;
                        _viewModel.SelectedDevice = deviceItem;
                    }
                }
            }
        }

        private void ThemeButton_Click(object sender, RoutedEventArgs e)
        {
            ColorPanel.IsOpen = !ColorPanel.IsOpen;
        }

        private void Theme_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The Tag is expected as "background|foreground"; for example, "#FF000000|#FFFFFFFF"
            // splits into exactly two parts. Any other number of parts, such as a single color,
            // only logs a warning.
            if (button != null && button.Tag is string theme)
            {
                try
                {
                    // 分割主题字符串
                    var colors = theme.Split('|');
                    if (colors.Length == 2)
                    {
                        string backgroundHex = colors[0];
                        string foregroundHex = colors[1];

                        // 创建并设置背景色和前景色
                        var bgColor = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(backgroundHex));
                        // Both colors are parsed before anything is applied, so an invalid value
                        // throws into the catch and leaves the window and the config unchanged.
                        var fgColor = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(foregroundHex));

                        // 应用背景色到窗口
                        Background = bgColor;

                        // 应用前景色
                        Foreground = fgColor;

                        // 更新配置中的主题颜色
                        var config = ConfigManager.Instance.Config;
                        config.ThemeBackground = backgroundHex;
                        config.ThemeForeground = foregroundHex;
                        // The colors are saved immediately, so the constructor reapplies them on
                        // the next start.
                        ConfigManager.Instance.SaveConfig();

                        // 关闭颜色面板
                        ColorPanel.IsOpen = false;

                        Logger.Log(Logger.LogLevel.Info, $"主题已切换为: {backgroundHex}");
                    }
                    else
                    {
                        Logger.Log(Logger.LogLevel.Warning, "主题格式无效");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogLevel.Error, "切换主题时发生错误", ex);
                }
            }
        }


        // 标题栏按钮事件处理
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // This fires StateChanged, which sends the window to the tray.
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var position = e.GetPosition(this);
            // The base handler always runs first. DragMove starts only for points that
            // IsInDraggableArea accepts; other clicks are left alone.
            if (IsInDraggableArea(position))
            {
                DragMove();
            }
        }

        /// <summary>
        /// The position is in window coordinates. Any point less than 80 pixels from the top
        /// counts. Otherwise the point must fall inside the bounds of QRCodeImage or
        /// ConnectionStatus, edges included, where each element's top-left is mapped into the
        /// window and extended by its ActualWidth and ActualHeight. For example, a QR image at
        /// (40,120) sized 200x200 accepts (100,300) but not (100,330).
        /// </summary>
        private bool IsInDraggableArea(System.Windows.Point position)
        {
            if (position.Y < 80) // 增大到80像素，确保整个标题区域都可拖拽
                return true;

            // 获取二维码区域的实际位置
            var qrCodeRect = QRCodeImage.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0));

            // 如果鼠标在二维码上，允许拖拽
            if (position.Y >= qrCodeRect.Y && position.Y <= qrCodeRect.Y + QRCodeImage.ActualHeight &&
                position.X >= qrCodeRect.X && position.X <= qrCodeRect.X + QRCodeImage.ActualWidth)
                return true;

            // 获取连接状态区域的实际位置
            var statusRect = ConnectionStatus.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0));

            // 如果鼠标在连接状态文字上，也允许拖拽
            if (position.Y >= statusRect.Y && position.Y <= statusRect.Y + ConnectionStatus.ActualHeight &&
                position.X >= statusRect.X && position.X <= statusRect.X + ConnectionStatus.ActualWidth)
                return true;

            // 其他区域不允许拖拽
            return false;
        }

        /// <summary>
        /// Setting Handled keeps the application running after the message box instead of letting
        /// the exception end it.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // 记录详细错误到日志
            Logger.Log(Logger.LogLevel.Error, "UI线程未处理异常", e.Exception);

            // 显示错误消息
            System.Windows.MessageBox.Show(
                $"发生未知错误: {e.Exception.Message}\n\n详细错误: {e.Exception.StackTrace}",
                "错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // 标记为已处理，避免应用程序崩溃
            e.Handled = true;
        }


        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click toggles the popup between open and closed.
            LanguagePanel.IsOpen = !LanguagePanel.IsOpen;
        }

        /// <summary>
        /// Tag is bound to the item string, either "zh" or "en".
        /// </summary>
        private void Language_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null && button.Tag is string language)
            {
                // 设置语言
                LanguageManager.Instance.CurrentLanguage = language;
               
                // The language is stored in the config and saved, so the constructor restores it
                // on the next start. ConnectionStatus text is assigned in code, so it is fetched
                // again below in the new language.
                ConfigManager.Instance.Config.Language = language;
                ConfigManager.Instance.SaveConfig();
                // 更新UI中的状态文本
                UpdateStatusTexts();
            }
        }


        /// <summary>
        /// Returns the disconnected text and red color whenever _networkManager or _viewModel is
        /// null.
        /// </summary>
        private void UpdateStatusTexts()
        {
            // 手动确保连接状态的值是由LanguageManager管理的应基于NetworkManager的实际状态来更新
            bool isConnected = _networkManager != null && _viewModel?.ConnectionStatusColor == "Green";
            // ConnectionStatus is already translated, so the untranslated state is read from
            // ConnectionStatusColor, which is "Green" only while connected.
            var connectionStatusKey = isConnected ? "Connected" : "NotConnected";
            ConnectionStatus.Text = LanguageManager.Instance.GetString(connectionStatusKey);
            ConnectionStatus.Foreground = isConnected ? Brushes.Green : Brushes.Red;
        }

        /// <summary>
        /// 将窗口最小化到系统托盘
        /// </summary>
        public void MinimizeToTray()
        {
            // This lets other code send the window to the tray; it does nothing when the tray
            // manager is missing.
            _trayIconManager?.MinimizeToTray();
        }

        private void ShowError(string error)
        {
            // This overload only shows the message; it writes nothing to the log.
            System.Windows.MessageBox.Show(
                error,
                "错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        // Overload method that accepts both error message and exception
        private void ShowError(string error, Exception ex)
        {
            // This overload logs the exception and adds its stack trace to the message box.
            Logger.Log(Logger.LogLevel.Error, error, ex);
            System.Windows.MessageBox.Show(
                $"{error}\n\n详细错误: {ex.StackTrace}",
                "错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }


        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            // 获取发送事件的Control
            Control control = sender as Control;
            // Only a sender that is a Control gets the style. FindResource throws if
            // DraggableAreaStyle cannot be found through the resource lookup.
            if (control != null)
            {
                // 设置Control的拖动效果
                control.Style = (Style)FindResource("DraggableAreaStyle");
            }
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            // 当鼠标离开时，还原Control的默认效果
            Control control = sender as Control;
            if (control != null)
            {
                // Setting Style to null clears the local style, so the control falls back to its
                // default style rather than to any style it had before MouseEnter.
                control.Style = null;
            }
        }

        private void StackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            // 获取发送事件的Control
            Control control = sender as Control;
            // This behaves the same as Grid_MouseEnter, using the same resource key.
            if (control != null)
            {
                // 设置Control的拖动效果
                control.Style = (Style)FindResource("DraggableAreaStyle");
            }
        }

        private void StackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            // 当鼠标离开时，还原Control的默认效果
            Control control = sender as Control;
            // This behaves the same as Grid_MouseLeave.
            if (control != null)
            {
                control.Style = null;
            }
        }
    }
}
