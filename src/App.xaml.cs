/*
 * Runs the WPF application's startup and shutdown. It lets only one process run at a time through
 * a named mutex and writes early diagnostics straight to an error log file. It then initializes
 * the Logger, hooks the unhandled-exception handlers and starts the NetworkManager server. A
 * second process brings the first one's window forward and shuts down before any of that setup.
 * Exceptions from the dispatcher and the AppDomain funnel into HandleException, and OnExit
 * releases the mutex only when this process created it.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinMouse.Core.Logging;
using WinMouse.Core.Network;
using WinMouse.Core.Exceptions;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace WinMouse
{
    public partial class App : Application
    {
        /// <summary>
        /// Static and held for the process lifetime; while held, the named mutex marks this process
        /// as the running instance, and OnExit releases it.
        /// </summary>
        private static Mutex _singleInstanceMutex;
        private const string MutexName = "WinMouse_SingleInstanceMutex";
        /// <summary>
        /// True only when this process created the mutex, so OnExit never releases a mutex it does
        /// not own.
        /// </summary>
        private bool _ownsMutex;

        /// <summary>
        /// Runs before OnStartup, so these writes go straight to the error log file rather than
        /// through Logger, which is not initialized yet. Any failure here, including one from the
        /// directory listing, lands in the catch, which makes one more attempt to write and then
        /// gives up silently.
        /// </summary>
        public App()
        {
            // 在应用程序启动前就初始化日志
            try
            {
                string errorLog = GetErrorLogPath();
                File.AppendAllText(errorLog, $"[{DateTime.Now}] 程序启动\n");
                File.AppendAllText(errorLog, $"[{DateTime.Now}] 当前目录: {AppDomain.CurrentDomain.BaseDirectory}\n");
                File.AppendAllText(errorLog, $"[{DateTime.Now}] 检查文件:\n");
                // Writes one line per file in the application's base directory, recording what
                // sits alongside the executable.
                foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                {
                    File.AppendAllText(errorLog, $"[{DateTime.Now}] - {Path.GetFileName(file)}\n");
                }
                
                // 绑定异常处理
                this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            }
            catch (Exception ex)
            {
                // 如果连基本的日志都无法写入，尝试写入一个错误通知
                try 
                {
                    File.AppendAllText(GetErrorLogPath(), $"[{DateTime.Now}] 初始化错误: {ex}\n");
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns a path under the user's roaming application data folder and creates the folder
        /// on first use. If resolving or creating it throws, it falls back to error.log next to the
        /// executable. Callers still wrap the write itself in try/catch.
        /// </summary>
        private string GetErrorLogPath()
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BelbeLix Driver"
                );
                
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                return Path.Combine(logDir, "error.log");
            }
            catch
            {
                // 如果无法获取应用数据目录，使用当前目录
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // 检查是否已经有实例在运行
            _singleInstanceMutex = new Mutex(true, MutexName, out bool createdNew);
            // Passing true requests initial ownership, which is granted only when createdNew is
            // true; a second process gets a handle to the existing mutex without owning it.
            _ownsMutex = createdNew;

            // Returns before base.OnStartup, so a second process never raises the Startup event or
            // initializes Logger.
            if (!createdNew)
            {
                // 已有实例在运行，激活它
                ActivateExistingInstance();
                
                try
                {
                    File.AppendAllText(GetErrorLogPath(), $"[{DateTime.Now}] 检测到已有实例在运行，当前实例将退出\n");
                }
                catch { }
                // Only the handle is closed here; this process never owned the mutex, so it must
                // not call ReleaseMutex.
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
                Shutdown();
                return;
            }

            base.OnStartup(e);
            
            try
            {
                string errorLog = GetErrorLogPath();
                File.AppendAllText(errorLog, $"[{DateTime.Now}] OnStartup 开始\n");
                if (e.Args?.Length > 0)
                {
                    File.AppendAllText(errorLog, $"[{DateTime.Now}] 命令行参数: {string.Join(", ", e.Args)}\n");
                }
                
                // Must come before the Logger.Log calls below and before the handlers that log
                // through Logger are attached.
                Logger.Initialize();
                
                // 绑定异常处理（构造函数中可能已经绑定，先解绑，避免同一异常处理两次）
                this.DispatcherUnhandledException -= App_DispatcherUnhandledException;
                this.DispatcherUnhandledException += App_DispatcherUnhandledException;
                // For exceptions on other threads this handler can only report them; unlike the
                // dispatcher handler it cannot mark them handled, so the runtime still ends the
                // process.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                // 记录系统信息
                Logger.Log(Logger.LogLevel.Info, "=== 应用程序启动 === " + System.DateTime.Now + " ===");
                Logger.Log(Logger.LogLevel.Info, $"操作系统: {Environment.OSVersion}");
                Logger.Log(Logger.LogLevel.Info, $"64位操作系统: {Environment.Is64BitOperatingSystem}");
                Logger.Log(Logger.LogLevel.Info, $"64位进程: {Environment.Is64BitProcess}");
                Logger.Log(Logger.LogLevel.Info, "当前用户: " + Environment.UserName);
                Logger.Log(Logger.LogLevel.Info, "应用程序路径: " + Assembly.GetExecutingAssembly().Location);
                Logger.Log(Logger.LogLevel.Info, "工作目录: " + Environment.CurrentDirectory);
                if (e.Args?.Length > 0)
                {
                    Logger.Log(Logger.LogLevel.Info, "启动参数: " + string.Join(", ", e.Args));
                }

                // 启动网络服务
                Logger.Log(Logger.LogLevel.Info, "准备启动网络服务...");
                var networkManager = NetworkManager.Instance;
                Logger.Log(Logger.LogLevel.Info, "获取NetworkManager实例成功");
                
                // A failed server start is reported but not fatal, and the app keeps running
                // without the network service.
                if (!networkManager.StartServer())
                {
                    Logger.Log(Logger.LogLevel.Error, "启动网络服务失败");
                    MessageBox.Show("启动网络服务失败，请检查日志获取详细信息", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    Logger.Log(Logger.LogLevel.Info, "网络服务启动成功");
                }

                // 尝试直接从应用程序资源中加载图标
                // Startup has already been raised by base.OnStartup and the window is created after
                // OnStartup returns, so the icon is set when the window is activated.
                this.Activated += (s, args) =>
                {
                    // Activated fires each time the app gains focus, so this handler reloads the
                    // icon on every activation; MainWindow can be null if no window exists yet.
                    if (this.MainWindow != null)
                    {
                        try
                        {
                            // 尝试直接从应用程序资源中加载图标
                            var pack = new Uri("pack://application:,,,/Resources/logo.ico", UriKind.Absolute);
                            this.MainWindow.Icon = BitmapFrame.Create(pack);
                            Logger.Log(Logger.LogLevel.Info, "成功设置应用程序图标");
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.LogLevel.Error, "设置应用程序图标失败", ex);
                            // 如果图标加载失败，记录错误但不使用任何备选方案
                            // 这样可以避免使用错误的图标
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                try 
                {
                    File.AppendAllText(GetErrorLogPath(), $"[{DateTime.Now}] OnStartup 错误: {ex}\n");
                }
                catch { }
                // Rethrows after logging so that a startup failure still propagates out of
                // OnStartup.
                throw;
            }
        }

        /// <summary>
        /// Finds another process with the same name and restores and foregrounds the first one that
        /// has a main window. Processes whose main window handle is zero are skipped.
        /// </summary>
        private void ActivateExistingInstance()
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                var processes = Process.GetProcessesByName(currentProcess.ProcessName);
                
                foreach (var process in processes)
                {
                    if (process.Id != currentProcess.Id)
                    {
                        IntPtr windowHandle = process.MainWindowHandle;
                        if (windowHandle != IntPtr.Zero)
                        {
                            NativeMethods.ShowWindow(windowHandle, 9); // SW_RESTORE
                            NativeMethods.SetForegroundWindow(windowHandle);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    File.AppendAllText(GetErrorLogPath(), $"[{DateTime.Now}] 激活现有实例失败: {ex}\n");
                }
                catch { }
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Written before HandleException so the raw exception reaches the file even if
                // Logger or the message box fails.
                File.AppendAllText(GetErrorLogPath(), e.Exception.ToString());
            }
            catch { }

            HandleException(e.Exception);
            // Marking it handled stops WPF from terminating, so the app keeps running after the
            // error is shown.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so a thrown non-Exception is logged through a
            // wrapper Exception that names its type.
            if (e.ExceptionObject is Exception ex)
            {
                HandleException(ex);
            }
            else
            {
                Logger.Log(Logger.LogLevel.Error, "发生未知类型的未处理异常", 
                    new Exception($"未知异常类型: {e.ExceptionObject?.GetType().Name ?? "null"}"));
                MessageBox.Show("发生未知错误，请查看日志获取详细信息", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared by both unhandled-exception handlers. A MouseException gets a message chosen from
        /// its Type and anything else gets a generic message. Each case logs the exception first
        /// and then shows a blocking message box.
        /// </summary>
        private void HandleException(Exception ex)
        {
            if (ex == null)
            {
                Logger.Log(Logger.LogLevel.Error, "收到空异常对象");
                MessageBox.Show("发生未知错误", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (ex is MouseException mouseEx)
            {
                // Any ErrorType value not listed falls to the default message.
                string errorMessage = mouseEx.Type switch
                {
                    MouseException.ErrorType.DeviceNotFound => "找不到设备",
                    MouseException.ErrorType.ConnectionFailed => "连接设备失败",
                    MouseException.ErrorType.CommunicationError => "与设备通信失败",
                    MouseException.ErrorType.ConfigurationError => "配置错误",
                    MouseException.ErrorType.NetworkError => "网络错误",
                    _ => "未知错误",
                };

                Logger.Log(Logger.LogLevel.Error, errorMessage, mouseEx);
                MessageBox.Show(errorMessage, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Logger.Log(Logger.LogLevel.Error, "发生未处理的异常", ex);
            MessageBox.Show("发生未知错误，请查看日志获取详细信息", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // A second process reaches this with _ownsMutex false and a null field, so it skips
            // this block.
            if (_ownsMutex && _singleInstanceMutex != null)
            {
                try
                {
                    _singleInstanceMutex.ReleaseMutex();
                }
                catch (Exception ex)
                {
                    try
                    {
                        File.AppendAllText(GetErrorLogPath(), $"[{DateTime.Now}] 释放互斥锁时出错: {ex}\n");
                    }
                    catch { }
                }
                // Disposed even if ReleaseMutex threw, since that exception is caught above.
                _singleInstanceMutex.Dispose();
            }
            
            Logger.Log(Logger.LogLevel.Info, "应用程序退出");
            base.OnExit(e);
        }
    }
}
