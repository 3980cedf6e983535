/*
 * Runs a TCP server that lets network clients read and change settings on connected mice.
 * StartServer queues an accept loop, and HandleClientAsync takes each client in turn: it replaces
 * an earlier connection from the same IP address, sends a status line, starts a heartbeat watcher
 * and then reads brace-delimited JSON objects. ProcessClientMessage routes those objects to
 * heartbeat, device-list, device-info or command handlers. Command handlers open the device
 * through HIDWrapper and NativeDriver and reply through BroadcastMessage, which writes to every
 * listed client. The client list and the two heartbeat dictionaries, keyed by the remote endpoint
 * string, are shared across these paths under locks on _clients and _lastHeartbeatTimes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinMouse.Core.HIDManager;
using WinMouse.Models;
using WinMouse.ViewModels;
using WinMouse.Core.Logging;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace WinMouse.Core.Network
{
    /// <summary>
    /// Get the configured object through Instance. The private constructor registers the command
    /// table and starts the 15-second heartbeat timer, while the public constructor only stores the
    /// view model.
    /// </summary>
    public class NetworkManager : IDisposable
    {
        /// <summary>
        /// StartServer binds this port on every interface and publishes it through CurrentPort and
        /// PortChanged; no other port is tried.
        /// </summary>
        public const int DEFAULT_PORT = 8081;
        private const int SOCKET_TIMEOUT = 15000;
        private const int HEART_INTERVAL = 10000;
        /// <summary>
        /// Milliseconds of silence after which a client counts as overdue. The same value serves as
        /// the timer period, the per-read wait in ProcessClientMessages and the socket send and
        /// receive timeouts.
        /// </summary>
        private const int HEART_TIMEOUT = 15000;
        /// <summary>
        /// StartHeartbeatTask closes a client once this many consecutive checks find it overdue; a
        /// heartbeat in between resets the count to zero.
        /// </summary>
        private const int MAX_HEART_LOSS = 2;
        private const int RECONNECT_MAX_ATTEMPTS = 10;
        /// <summary>
        /// Pause in milliseconds that RestartServer inserts between StopServer and StartServer.
        /// </summary>
        private const int RECONNECT_INTERVAL = 1500;
        private const int PORT_INCREMENT = 1;

        private MainViewModel? _mainViewModel;
        /// <summary>
        /// Switched between Connected and Disconnected by the connection paths.
        /// UpdateConnectionStatus leaves a Connecting value in place while no client is connected.
        /// </summary>
        private ConnectionState _connectionState = ConnectionState.Disconnected;
        private DeviceState _deviceState = DeviceState.Offline;
        /// <summary>
        /// Re-entry guard for UpdateConnectionStatus: a call made while another is still running
        /// returns at once without recomputing.
        /// </summary>
        private bool _isUpdatingStatus = false;
        /// <summary>
        /// The connected flag last reported through ConnectionStatusChanged by
        /// UpdateConnectionStatus; the event is raised only when a newly computed value differs
        /// from it.
        /// </summary>
        private bool _lastConnectionStatus = false;
        /// <summary>
        /// Created in the private constructor; it fires CheckHeartbeatTimeout on a thread-pool
        /// thread every HEART_TIMEOUT milliseconds, and Dispose stops it.
        /// </summary>
        private Timer? _heartbeatCheckTimer;
        private static NetworkManager _instance;
        /// <summary>
        /// Guarded by _listenerLock. A null value means no server is running, and StartServer
        /// relies on that to refuse a second start.
        /// </summary>
        private TcpListener? _listener;
        private DeviceManager? _deviceManager;
        private Task? _connectionMonitorTask;
        private readonly HIDWrapper _hidWrapper;
        /// <summary>
        /// Static, so the singleton check in Instance is serialized across all callers.
        /// </summary>
        private readonly static object _lock = new object();
        /// <summary>
        /// Static, so log writes from every NetworkManager object pass through one lock.
        /// </summary>
        private readonly static object _logLock = new object();
        /// <summary>
        /// Read only by ParseCommand, which copies it into NetworkCommand.Client.
        /// </summary>
        private TcpClient? _currentClient;
        /// <summary>
        /// The device last targeted by the debounce and polling-rate handlers; those handlers set
        /// it together with _currentRFID and _currentPID.
        /// </summary>
        private MouseDevice? _currentDevice;
        private uint _currentRFID;
        private UInt16 _currentPID;
        /// <summary>
        /// Time of each client's last heartbeat, keyed by RemoteEndPoint.ToString() (address and
        /// port). It is updated together with _heartbeatLossCount under a lock on this dictionary,
        /// so the two values stay in step even though each dictionary is concurrent on its own.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _lastHeartbeatTimes = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Consecutive overdue checks per client key; HandleHeartbeat resets the count to zero and
        /// StartHeartbeatTask raises it.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _heartbeatLossCount = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Connected clients. Most accesses lock the list itself, and the broadcast and timer code
        /// iterate over a ToList snapshot rather than the live list.
        /// </summary>
        private readonly List<TcpClient> _clients = new();
        /// <summary>
        /// Server-wide cancellation source. StopServer cancels and disposes it, then installs a
        /// fresh one for the next StartServer.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Pairing codes keyed by their creation time in yyyyMMddHHmmss form;
        /// CleanupExpiredPairingCodes parses each key back into a time to find entries older than
        /// five minutes.
        /// </summary>
        private readonly Dictionary<string, string> _pairingCodes = new();
        /// <summary>
        /// Maps a command name to its handler and is filled by InitializeCommandHandlers.
        /// HandleCommand consults it only for names its own switch does not match.
        /// </summary>
        private readonly Dictionary<string, Action<NetworkCommand>> _commandHandlers = new();
        /// <summary>
        /// Serializes StartServer and StopServer around creating, stopping and nulling _listener.
        /// </summary>
        private readonly object _listenerLock = new object();

        /// <summary>
        /// Stores the view model only. Unlike the private constructor used by Instance, it neither
        /// fills _commandHandlers nor starts the heartbeat timer, so HandleCommand on such an
        /// object reaches only the names in its switch.
        /// </summary>
        public NetworkManager(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
        }

        /// <summary>
        /// Raised with the new connected flag. UpdateConnectionStatus raises it only on a change,
        /// while HandleHeartbeat raises it with true on every heartbeat.
        /// </summary>
        public event EventHandler<bool>? ConnectionStatusChanged;
        public event EventHandler<int>? PortChanged;

        /// <summary>
        /// Invokes subscribers synchronously on the caller's thread and logs instead of rethrowing,
        /// so a failing subscriber does not break the network path that triggered the event.
        /// </summary>
        private void OnConnectionStatusChanged(bool isConnected)
        {
            try
            {
                WriteLog($"[事件触发] UI连接状态更新: {(isConnected ? "已连接" : "未连接")}");
                if (ConnectionStatusChanged != null)
                {
                    try
                    {
                        ConnectionStatusChanged.Invoke(this, isConnected);
                    }
                    catch (TaskCanceledException)
                    {
                        WriteLog("连接状态更新事件执行被取消");
                    }
                    catch (Exception ex)
                    {
                        WriteLog("触发连接状态变更事件时发生错误", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("触发连接状态变更过程中发生未预期错误", ex);
            }
        }

        /// <summary>
        /// Raised from StartServer with the port just bound.
        /// </summary>
        private void OnPortChanged(int newPort)
        {
            PortChanged?.Invoke(this, newPort);
        }

        /// <summary>
        /// Writes through Logger at Info level, even when an exception is attached. An IOException
        /// is retried up to three times with a 100 ms pause between tries; any other logger
        /// exception falls back to a single console line and stops.
        /// </summary>
        private void WriteLog(string message, Exception? ex = null)
        {
            const int maxRetries = 3;

            for (int retry = 0; retry < maxRetries; retry++)
            {
                try
                {
                    lock (_logLock)
                    {
                        Logger.Log(Logger.LogLevel.Info, message, ex);
                        return;
                    }
                }
                catch (IOException)
                {
                    // On the third IOException the condition fails, the loop ends, and the console
                    // line after the loop reports that the retries were used up.
                    if (retry < maxRetries - 1)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                }
                catch (Exception logEx)
                {
                    Console.WriteLine($"日志写入失败: {message}\n异常: {logEx.Message}");
                    return;
                }
            }

            Console.WriteLine($"日志写入失败(重试{maxRetries}次): {message}");
        }

        /// <summary>
        /// Called by Instance. Handlers are registered before the timer starts. A failure is logged
        /// and rethrown, so Instance does not store a half-built object and the next access tries
        /// again.
        /// </summary>
        private NetworkManager()
        {
            WriteLog("NetworkManager构造函数开始");

            try
            {
                InitializeCommandHandlers();

                WriteLog("NetworkManager构造函数完成");

                // The first tick comes after 15 s and later ticks follow every 15 s, each on a
                // thread-pool thread.
                _heartbeatCheckTimer = new Timer(
                    state => CheckHeartbeatTimeout(),
                    null,
                    HEART_TIMEOUT,
                    HEART_TIMEOUT);
            }
            catch (Exception ex)
            {
                WriteLog("NetworkManager构造函数失败", ex);
                throw;
            }
        }

        /// <summary>
        /// Caches DeviceManager.Instance on first use; most handlers below call
        /// DeviceManager.Instance directly instead.
        /// </summary>
        private DeviceManager DeviceManager => _deviceManager ??= DeviceManager.Instance;

        /// <summary>
        /// Clears the table first, so repeated calls replace entries rather than duplicate them.
        /// set_polling_rate and set_advanced are not in the table and reach their handlers only
        /// through the switch in HandleCommand.
        /// </summary>
        private void InitializeCommandHandlers()
        {
            WriteLog("开始初始化命令处理程序");
            try
            {
                _commandHandlers.Clear();

                _commandHandlers["set_dpi"] = HandleSetDPICommand;
                _commandHandlers["set_debounce"] = HandleSetDebounceCommand;
                _commandHandlers["set_lift_off"] = HandleSetLiftOffCommand;
                _commandHandlers["set_angle"] = HandleSetAngleCommand;
                _commandHandlers["get_status"] = HandleGetStatusCommand;
                _commandHandlers["dev_list_req"] = HandleDeviceListRequest;
                _commandHandlers["dev_info_req"] = HandleDeviceInfoRequest;
                _commandHandlers["factory_reset"] = HandleFactoryReset;

                WriteLog("命令处理程序初始化完成");
            }
            catch (Exception ex)
            {
                WriteLog("初始化命令处理程序失败", ex);
                throw;
            }
        }

        /// <summary>
        /// Picks an IPv4 address to show for the server. It looks only at interfaces that are up
        /// and of Ethernet or Wi-Fi type, skips loopback, and keeps only private-range addresses.
        /// If nothing qualifies, or the enumeration throws, it returns the loopback text.
        /// </summary>
        public string GetLocalIPAddress()
        {
            try
            {
                foreach (var net in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (net.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        if (net.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ||
                            net.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                        {
                            foreach (var ip in net.GetIPProperties().UnicastAddresses)
                            {
                                if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                    !IPAddress.IsLoopback(ip.Address))
                                {
                                    var bytes = ip.Address.GetAddressBytes();
                                    // Private IPv4 ranges: 192.168.x.x, 10.x.x.x, and 172.x.x.x
                                    // with a second byte from 16 to 31. For example, 172 followed
                                    // by 20 passes and 172 followed by 32 does not.
                                    if ((bytes[0] == 192 && bytes[1] == 168) ||
                                        bytes[0] == 10 ||
                                        (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31))
                                    {
                                        // Returns the first match in the order the OS lists
                                        // interfaces, so when several private adapters exist the
                                        // choice follows that order.
                                        return ip.Address.ToString();
                                    }
                                }
                            }
                        }
                    }
                }

                WriteLog("未找到有效的局域网IP地址，使用本地回环地址");
                return "127.0.0.1";
            }
            catch (Exception ex)
            {
                WriteLog("获取本地IP地址失败", ex);
                return "127.0.0.1";
            }
        }

        /// <summary>
        /// Idempotent under _listenerLock: a second call while a listener exists returns true
        /// without opening another socket or starting another accept loop. The result reports only
        /// whether the listener started; the accept loop runs afterwards on the thread pool, and
        /// errors there are handled by RestartServer rather than by this return value.
        /// </summary>
        public bool StartServer()
        {
            try
            {
                lock (_listenerLock)
                {
                    if (_listener != null)
                    {
                        WriteLog("服务器已在运行中，不需要重复启动");
                        return true;
                    }

                    // IPAddress.Any listens on every local interface, so both LAN and loopback
                    // clients can connect.
                    _listener = new TcpListener(IPAddress.Any, DEFAULT_PORT);
                    // ReuseAddress is set before Start so the port can be bound again soon after
                    // StopServer closes the previous listener.
                    _listener.Server.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.ReuseAddress,
                        true);
                    _listener.Start();
                    WriteLog($"服务器已启动，监听端口: {DEFAULT_PORT}");

                    // Only StartServer sets CurrentPort, and here it always gets DEFAULT_PORT.
                    CurrentPort = DEFAULT_PORT;
                    OnPortChanged(DEFAULT_PORT);
                }

                // The accept loop blocks a pool thread through Wait(). An exception escaping the
                // loop triggers RestartServer on that same thread, which stops the server and
                // queues a fresh loop.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        AcceptClientsAsync().Wait();
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"接受客户端任务失败: {ex.Message}");
                        RestartServer().Wait();
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                WriteLog("启动服务器时发生错误", ex);
                return false;
            }
        }

        /// <summary>
        /// Accepts connections until the captured token is cancelled. Each client goes to
        /// HandleClientAsync without being awaited, so the next accept starts at once and clients
        /// run concurrently. After StopServer the pending accept fails because the listener has
        /// stopped. The catch then awaits Task.Delay with the cancelled token, which throws
        /// OperationCanceledException into the outer catch and ends the loop.
        /// </summary>
        private async Task AcceptClientsAsync()
        {
            // StopServer 取消后会替换 _cts，循环使用启动时的令牌，才能在停止时退出
            var token = _cts.Token;
            if (_listener == null || token.IsCancellationRequested)
            {
                WriteLog("监听器未初始化或已被取消，退出接受客户端循环");
                return;
            }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // StopServer sets _listener to null; the one-second wait lets the token check
                    // at the top of the loop end it.
                    if (_listener == null)
                    {
                        WriteLog("监听器为null，跳过本次接受");
                        await Task.Delay(1000, token);
                        continue;
                    }

                    // Declared outside the inner try so that a failed accept can still pass
                    // whatever was assigned to SafeCloseClient, which ignores null.
                    TcpClient client = null;
                    try
                    {
                        client = await _listener.AcceptTcpClientAsync();

                        if (client != null)
                        {
                            try
                            {
                                var ep = client.Client?.RemoteEndPoint as System.Net.IPEndPoint;
                                WriteLog($"新客户端连接: {ep?.ToString() ?? "未知"}");
                                // The task is discarded; HandleClientAsync catches and logs its
                                // own failures.
                                _ = HandleClientAsync(client);
                            }
                            catch (Exception ex)
                            {
                                WriteLog("处理客户端连接时发生错误", ex);
                                SafeCloseClient(client);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed accept waits one second before the next try, so a persistent
                        // error does not spin the loop.
                        WriteLog("接受客户端连接时发生错误", ex);
                        SafeCloseClient(client);
                        await Task.Delay(1000, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    WriteLog("接受客户端任务被正常取消");
                    break;
                }
                catch (Exception ex)
                {
                    WriteLog("接受客户端任务发生未预期错误", ex);
                    // Cancellation during this wait is not caught here. It leaves the method, and
                    // the Wait() in StartServer then sees it as a failure.
                    await Task.Delay(1000, token);
                }
            }
        }

        /// <summary>
        /// Best-effort close: the stream and the client are closed in separate empty catches, so a
        /// failure on one does not skip the other. A null client is ignored.
        /// </summary>
        private void SafeCloseClient(TcpClient? client)
        {
            if (client == null) return;
            try
            {
                // GetStream throws when the socket is no longer connected; the empty catch lets
                // Close still run.
                try { if (client.GetStream() != null) client.GetStream().Close(); }
                catch { }
                try { client.Close(); } catch { }
            }
            catch (Exception ex)
            {
                WriteLog($"安全关闭客户端时发生未处理的错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs one client from connection to cleanup. It sets up the socket, replaces an earlier
        /// client from the same IP, registers the client in _clients and the heartbeat maps, sends
        /// the server_status line, starts the heartbeat watcher and then awaits the read loop. When
        /// the read loop returns for any reason, the finally block cancels the watcher, drops the
        /// heartbeat entries, closes the client and, if no clients remain, marks the state
        /// Disconnected and Offline. An exception from socket setup lands in the outer catch, which
        /// sets DeviceState.Error before the same cleanup.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client)
        {
            if (client == null) return;

            System.Net.IPEndPoint? clientEndPoint = client.Client?.RemoteEndPoint as System.Net.IPEndPoint;
            // The key is the endpoint's address and port, and it indexes the heartbeat maps. Other
            // methods match it against RemoteEndPoint.ToString(), so it must be built the same
            // way. A client whose endpoint cannot be read gets the shared fallback text.
            string clientKey = clientEndPoint?.ToString() ?? "未知";
            CancellationTokenSource? heartbeatCts = null;

            try
            {
                WriteLog($"新客户端连接: {clientKey}");
                ConfigureClientSocket(client);

                TcpClient? oldClient = null;
                lock (_clients)
                {
                    // Matching is by IP address only, so a new connection from a host that already
                    // has one, on any port, replaces the older socket. FirstOrDefault picks at
                    // most one earlier client.
                    oldClient = _clients.FirstOrDefault(c =>
                        c != client &&
                        c.Client?.RemoteEndPoint is System.Net.IPEndPoint oldEp &&
                        oldEp.Address.Equals(clientEndPoint?.Address ?? System.Net.IPAddress.None));
                }

                if (oldClient != null)
                {
                    var oldEp = oldClient.Client?.RemoteEndPoint?.ToString();
                    WriteLog($"检测到重复连接: {clientKey}，正在移除旧连接");

                    if (oldEp != null)
                    {
                        // The old client's heartbeat entries are removed under its own key, so its
                        // heartbeat watcher finds no timestamp and stops counting losses for it.
                        lock (_lastHeartbeatTimes)
                        {
                            _lastHeartbeatTimes.TryRemove(oldEp, out _);
                            _heartbeatLossCount.TryRemove(oldEp, out _);
                        }
                    }

                    lock (_clients)
                    {
                        _clients.Remove(oldClient);
                    }

                    try
                    {
                        // Closing the old socket makes the old client's read loop fail and run its
                        // own cleanup. The close is awaited before the new client is added.
                        await Task.Run(() =>
                        {
                            try
                            {
                                SafeCloseClient(oldClient);
                                WriteLog($"旧连接 {clientKey} 已清理完成");
                            }
                            catch (Exception ex)
                            {
                                WriteLog($"清理旧连接时发生错误: {ex.Message}");
                            }
                        });
                    }
                    catch (TaskCanceledException)
                    {
                        WriteLog("清理旧连接的操作被取消");
                    }
                    catch (ObjectDisposedException)
                    {
                        WriteLog("清理旧连接时对象已释放");
                    }
                }

                lock (_clients)
                {
                    // Adds the client only when it is not already present, so the list holds each
                    // TcpClient once.
                    if (!_clients.Contains(client))
                    {
                        _clients.Add(client);
                        WriteLog($"客户端已添加到列表，当前连接数: {_clients.Count}");
                    }
                }

                lock (_lastHeartbeatTimes)
                {
                    // TryAdd keeps an existing entry for the same key. A new entry starts the
                    // clock at connect time, so the client has HEART_TIMEOUT to send its first
                    // heartbeat.
                    _lastHeartbeatTimes.TryAdd(clientKey, DateTime.Now);
                    _heartbeatLossCount.TryAdd(clientKey, 0);
                }

                // The state is set and the client is listed before UpdateConnectionStatus runs, so
                // the status check sees this client and raises ConnectionStatusChanged(true) if
                // nothing was connected before.
                _connectionState = ConnectionState.Connected;
                _deviceState = DeviceState.Online;
                UpdateConnectionStatus();

                // A fresh source for each client. It is handed to both the heartbeat watcher and
                // the read loop and disposed in the finally block.
                heartbeatCts = new CancellationTokenSource();

                try
                {
                    // A failed status send is logged and not fatal; the heartbeat watcher and read
                    // loop still start.
                    await SendInitialStatus(client);
                }
                catch (TaskCanceledException)
                {
                    WriteLog($"发送初始状态到客户端 {clientKey} 被取消");
                }
                catch (ObjectDisposedException)
                {
                    WriteLog($"发送初始状态到客户端 {clientKey} 时对象已释放");
                }
                catch (Exception ex)
                {
                    WriteLog($"发送初始状态到客户端 {clientKey} 失败: {ex.Message}");
                }

                try
                {
                    WriteLog($"启动心跳检查任务: {clientKey}");
                    // Not awaited: the watcher runs beside the read loop and is stopped by
                    // cancelling heartbeatCts in the finally block.
                    _ = StartHeartbeatTask(client, clientKey, heartbeatCts.Token);
                }
                catch (TaskCanceledException)
                {
                    WriteLog("启动心跳任务被取消");
                }
                catch (ObjectDisposedException)
                {
                    WriteLog("启动心跳任务时对象已释放");
                    return;
                }

                try
                {
                    // The connection lasts as long as this call, and its return drives the cleanup
                    // in the finally block.
                    await ProcessClientMessages(client, clientKey, heartbeatCts.Token);
                    return;
                }
                catch (TaskCanceledException)
                {
                    WriteLog($"处理客户端 {clientKey} 消息的任务被取消");
                    return;
                }
                catch (ObjectDisposedException)
                {
                    WriteLog($"处理客户端 {clientKey} 消息时对象已释放");
                    return;
                }
            }
            catch (Exception ex)
            {
                WriteLog($"处理客户端连接时发生错误: {ex.Message}");
                _deviceState = DeviceState.Error;
                return;
            }
            finally
            {
                try
                {
                    // Cancelling first makes the watcher's finally skip its own CleanupConnection,
                    // because that finally checks this token.
                    if (heartbeatCts != null && !heartbeatCts.IsCancellationRequested)
                    {
                        try { heartbeatCts.Cancel(); }
                        catch (ObjectDisposedException) { WriteLog("取消心跳任务时对象已释放"); }
                        catch (Exception cex) { WriteLog($"取消心跳任务时发生错误: {cex.Message}"); }
                    }

                    lock (_lastHeartbeatTimes)
                    {
                        _lastHeartbeatTimes.TryRemove(clientKey, out _);
                        _heartbeatLossCount.TryRemove(clientKey, out _);
                    }

                    try
                    {
                        // ProcessClientMessages has already run SafeCleanupConnection in its own
                        // finally. This second call finds the client gone from the list, and its
                        // closes fail silently in empty catches.
                        SafeCleanupConnection(client, clientKey);
                    }
                    catch (Exception cex)
                    {
                        WriteLog($"清理客户端 {clientKey} 连接时发生错误: {cex.Message}");
                    }

                    try
                    {
                        lock (_clients)
                        {
                            // Only the last client to leave resets the shared state to
                            // Disconnected and Offline.
                            if (_clients.Count == 0)
                            {
                                _connectionState = ConnectionState.Disconnected;
                                _deviceState = DeviceState.Offline;
                                UpdateConnectionStatus();
                            }
                        }
                    }
                    catch (Exception sex)
                    {
                        WriteLog($"更新连接状态时发生错误: {sex.Message}");
                    }

                    if (heartbeatCts != null)
                    {
                        try
                        {
                            heartbeatCts.Dispose();
                        }
                        catch (Exception cex)
                        {
                            WriteLog($"释放心跳取消令牌时发生错误: {cex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog($"清理资源时发生未预期错误: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Checks this client's heartbeat entry about every five seconds. Each check that finds the
        /// heartbeat older than HEART_TIMEOUT raises the loss count, and reaching MAX_HEART_LOSS
        /// closes the client, which makes the read loop fail so that HandleClientAsync cleans up.
        /// Example: if the last heartbeat is 16 s old at one check and 21 s old at the next, the
        /// counts become 1 and 2, and the second check closes the connection.
        /// </summary>
        private async Task StartHeartbeatTask(TcpClient client, string clientKey, CancellationToken token)
        {
            try
            {
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Completed by the cancellation callback or on a timeout disconnect. It is awaited
                // only when the outer token was cancelled, and by then the callback has already
                // completed it.
                var taskCompletionSource = new TaskCompletionSource<bool>();

                // The using disposes the registration when the method ends, so the callback cannot
                // run after the linked source is disposed.
                using var registration = token.Register(() =>
                {
                    taskCompletionSource.TrySetResult(true);
                    try { if (!linkedCts.IsCancellationRequested) linkedCts.Cancel(); }
                    catch (Exception cex) { WriteLog($"心跳任务取消回调发生错误: {cex.Message}"); }
                });

                WriteLog($"启动心跳检查任务: {clientKey}");

                // The loop also stops once client.Connected turns false, for example after another
                // path closed the socket.
                while (!linkedCts.Token.IsCancellationRequested && client.Connected)
                {
                    try
                    {
                        var now = DateTime.Now;
                        DateTime? lastHeartbeatTime = null;
                        int lossCount = 0;

                        // Both values are read under the same lock that HandleHeartbeat uses to
                        // write them, so a reset is seen as a pair.
                        lock (_lastHeartbeatTimes)
                        {
                            if (_lastHeartbeatTimes.TryGetValue(clientKey, out var t)) lastHeartbeatTime = t;
                            _heartbeatLossCount.TryGetValue(clientKey, out lossCount);
                        }

                        // With no entry (removed by cleanup or by replacement) there is nothing to
                        // count; the loop keeps going until the client disconnects or the token is
                        // cancelled.
                        if (lastHeartbeatTime != null)
                        {
                            if ((now - lastHeartbeatTime.Value).TotalMilliseconds > HEART_TIMEOUT)
                            {
                                lossCount++;
                                lock (_lastHeartbeatTimes)
                                {
                                    _heartbeatLossCount[clientKey] = lossCount;
                                }

                                // When CleanupConnection throws, the catch only logs and the loop
                                // continues, so the next overdue check tries again.
                                if (lossCount >= MAX_HEART_LOSS)
                                {
                                    WriteLog($"客户端 {clientKey} 心跳超时 ({lossCount}/{MAX_HEART_LOSS})，准备断开连接");
                                    try
                                    {
                                        CleanupConnection(client);
                                        taskCompletionSource.TrySetResult(true);
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteLog($"心跳超时断开连接时出错: {ex.Message}");
                                    }
                                }
                                else
                                {
                                    WriteLog($"客户端 {clientKey} 心跳丢失 ({lossCount}/{MAX_HEART_LOSS})");
                                }
                            }
                        }

                        try
                        {
                            if (linkedCts.Token.IsCancellationRequested)
                            {
                                WriteLog("心跳任务取消标记已设置，退出循环");
                                break;
                            }

                            bool delaySuccess = true;
                            // Five one-second waits make up the roughly five-second interval
                            // between checks; a cancelled token ends the wait and then the loop.
                            for (int i = 0; i < 5 && !linkedCts.Token.IsCancellationRequested; i++)
                            {
                                try { await Task.Delay(1000, linkedCts.Token); }
                                catch (OperationCanceledException ex) { WriteLog($"心跳检查延迟被取消: {ex.Message}"); delaySuccess = false; break; }
                            }

                            if (!delaySuccess) { WriteLog("心跳检查等待被取消"); break; }
                        }
                        catch (Exception ex)
                        {
                            WriteLog($"心跳检查等待时发生未预期的错误: {ex.Message}");
                            if (linkedCts.Token.IsCancellationRequested) break;
                        }
                    }
                    catch (OperationCanceledException) { WriteLog("心跳检查被取消"); break; }
                    catch (Exception ex)
                    {
                        WriteLog($"心跳检查发生错误: {ex.Message}");
                        if (!client.Connected) { WriteLog("客户端连接已断开，停止心跳检查"); break; }
                        try { await Task.Delay(1000, linkedCts.Token); }
                        catch (OperationCanceledException ocex) { WriteLog($"错误恢复延迟被取消: {ocex.Message}"); WriteLog("错误恢复延迟被取消"); break; }
                    }
                }

                if (token.IsCancellationRequested)
                {
                    WriteLog("心跳任务被外部取消");
                    try { await taskCompletionSource.Task; } catch (OperationCanceledException ex) { WriteLog($"等待完成源时发生错误: {ex.Message}"); }
                }

                WriteLog($"心跳检查任务正常结束: {clientKey}");
            }
            catch (OperationCanceledException) { WriteLog($"客户端 {clientKey} 的心跳任务被取消"); }
            catch (Exception ex) { WriteLog($"心跳任务发生错误: {ex.Message}"); }
            finally
            {
                WriteLog("心跳任务结束");
                // If the token was not cancelled, the loop ended on its own (a timeout disconnect
                // or client.Connected turning false), so the client is closed here. If it was
                // cancelled, HandleClientAsync owns the cleanup.
                try { if (!token.IsCancellationRequested) { try { CleanupConnection(client); } catch (Exception cex) { WriteLog($"心跳任务清理连接时发生错误: {cex.Message}"); } } }
                catch (Exception cex) { WriteLog($"心跳任务清理资源时发生错误: {cex.Message}"); }
            }
        }

        /// <summary>
        /// Refreshes the sender's timestamp and clears its loss count, then answers only that
        /// client with a heartbeat_response line. Any failure closes that client.
        /// </summary>
        private void HandleHeartbeat(string clientKey)
        {
            try
            {
                WriteLog($"收到心跳消息 - 客户端: {clientKey}, 时间: {DateTime.Now:HH:mm:ss.fff}");
                // Unlike UpdateConnectionStatus, this raises the event on every heartbeat, not
                // only on a change.
                OnConnectionStatusChanged(true);

                lock (_lastHeartbeatTimes)
                {
                    // The index setters add the key when it is missing, so a heartbeat also
                    // recreates entries that were removed.
                    _lastHeartbeatTimes[clientKey] = DateTime.Now;
                    _heartbeatLossCount[clientKey] = 0;
                }

                // The timestamp is Unix seconds plus the current millisecond as a fraction: S
                // seconds and 250 ms give S + 0.25. The two UtcNow reads are separate calls.
                var response = JsonConvert.SerializeObject(new
                {
                    type = "heartbeat_response",
                    timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + DateTimeOffset.UtcNow.Millisecond / 1000.0,
                    status = "success"
                });
                WriteLog("[发送心跳响应] 数据: " + response);

                TcpClient? client;
                // The client is found by matching RemoteEndPoint.ToString() against the key, the
                // same format HandleClientAsync used to build it.
                lock (_clients) { client = _clients.FirstOrDefault(c => c.Client?.RemoteEndPoint?.ToString() == clientKey); }
                if (client != null)
                {
                    var stream = client.GetStream();
                    // leaveOpen is true, so disposing the writer does not close the shared
                    // NetworkStream; UTF8Encoding(false) writes no byte-order mark.
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true)
                    { AutoFlush = true };
                    writer.WriteLine(response);
                    stream.Flush();
                    WriteLog($"已发送心跳响应到客户端: {clientKey}");
                }
            }
            catch (Exception ex)
            {
                WriteLog($"处理心跳消息时发生错误: {ex.Message}");
                TcpClient? client;
                lock (_clients) { client = _clients.FirstOrDefault(c => c.Client?.RemoteEndPoint?.ToString() == clientKey); }
                // CleanupConnection only closes and unlists the client. Its heartbeat entries are
                // removed by the HandleClientAsync finally block once the read fails.
                if (client != null) CleanupConnection(client);
            }
        }

        /// <summary>
        /// Reads the client's byte stream, decodes it as UTF-8 and cuts complete top-level JSON
        /// objects out of a growing text buffer, passing each to ProcessClientMessage in arrival
        /// order. A read that gets no data within HEART_TIMEOUT ends the method, so a client must
        /// send something, such as a heartbeat, at least every 15 seconds. The method returns on
        /// end of stream, on I/O or socket errors, on disposal or on a dropped connection. The
        /// finally block unlists and closes the client and refreshes the connection status.
        /// </summary>
        private async Task ProcessClientMessages(TcpClient client, string clientKey, CancellationToken token)
        {
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);

            try
            {
                NetworkStream? stream = null;
                try { stream = client.GetStream(); }
                catch (ObjectDisposedException) { WriteLog($"获取客户端 {clientKey} 流时发现对象已释放，退出消息处理"); return; }
                catch (InvalidOperationException) { WriteLog($"客户端 {clientKey} 连接未打开，退出消息处理"); return; }

                if (stream == null) { WriteLog($"客户端 {clientKey} 流为空，退出消息处理"); return; }

                var messageBuffer = new StringBuilder();
                var buffer = new byte[8192];
                // The decoder keeps state, so a multi-byte character split across two reads is
                // held back and emitted whole on the next read.
                var decoder = Encoding.UTF8.GetDecoder();
                // Sized with GetMaxCharCount for a full buffer, so GetChars has room for any
                // 8192-byte chunk.
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

                while (!linkedCts.Token.IsCancellationRequested)
                {
                    bool connected = false;
                    // Connected reflects the last socket operation, so a dropped peer may only
                    // show up through the read below.
                    try { connected = client.Client != null && client.Connected; }
                    catch (ObjectDisposedException) { WriteLog($"检查客户端 {clientKey} 连接状态时发现对象已释放"); return; }

                    if (!connected) { WriteLog($"客户端 {clientKey} 已断开连接"); return; }

                    try
                    {
                        WriteLog($"等待读取客户端 {clientKey} 的数据...");
                        int bytesRead = 0;

                        try
                        {
                            // Linked to the outer token, so outside cancellation also cancels the
                            // timeout race.
                            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token);
                            readCts.CancelAfter(HEART_TIMEOUT);

                            Task<int> readTask;
                            try
                            {
                                // The older Begin/End read is wrapped in a Task so it can be raced
                                // against a timeout; the read itself takes no cancellation token.
                                readTask = Task.Factory.FromAsync(
                                    stream.BeginRead,
                                    stream.EndRead,
                                    buffer,
                                    0,
                                    buffer.Length,
                                    null);
                            }
                            catch (ObjectDisposedException) { WriteLog($"开始读取客户端 {clientKey} 数据时发现对象已释放"); return; }
                            catch (InvalidOperationException) { WriteLog($"客户端 {clientKey} 连接无效"); return; }

                            if (readTask == null) { WriteLog($"创建读取任务失败，客户端 {clientKey}"); return; }

                            try
                            {
                                // readCts also cancels after HEART_TIMEOUT, so by 15 s the timeout
                                // task has either completed or been cancelled. WhenAny treats both
                                // as finished, and the check below treats any winner other than
                                // the read as a timeout unless the outer token was cancelled.
                                var timeoutTask = Task.Delay(HEART_TIMEOUT, readCts.Token);
                                var whenAnyCompleted = false;
                                Task winningTask = null;

                                try { winningTask = await Task.WhenAny(readTask, timeoutTask); whenAnyCompleted = true; }
                                catch (OperationCanceledException oex) { WriteLog($"等待读取或超时任务被取消: {oex.Message}"); }
                                catch (ObjectDisposedException) { WriteLog("等待读取或超时任务时发现对象已释放"); return; }

                                // If WhenAny did not finish, an outer cancellation becomes
                                // OperationCanceledException; otherwise the connection simply
                                // ends.
                                if (!whenAnyCompleted) { WriteLog("读取等待任务被取消"); if (linkedCts.Token.IsCancellationRequested) throw new OperationCanceledException(linkedCts.Token); return; }

                                if (winningTask == readTask)
                                {
                                    bool readSuccess = false;
                                    try { bytesRead = await readTask; readSuccess = true; }
                                    catch (OperationCanceledException oex) { WriteLog($"获取读取结果时操作被取消: {oex.Message}"); }
                                    catch (ObjectDisposedException) { WriteLog("获取读取结果时发现对象已释放"); return; }
                                    catch (IOException) { WriteLog("获取读取结果时发生IO错误，连接可能已断开"); return; }

                                    if (!readSuccess) { WriteLog("读取结果获取失败，可能任务被取消"); return; }
                                }
                                else
                                {
                                    if (linkedCts.Token.IsCancellationRequested) { WriteLog($"读取客户端 {clientKey} 数据操作被外部取消"); throw new OperationCanceledException(linkedCts.Token); }
                                    // A timeout ends the connection instead of retrying the read.
                                    // The pending read is left behind, and the stream is closed in
                                    // the finally block.
                                    WriteLog($"读取客户端 {clientKey} 数据超时"); return;
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                if (linkedCts.Token.IsCancellationRequested) { WriteLog($"读取客户端 {clientKey} 数据操作被外部取消"); throw; }
                                WriteLog($"读取客户端 {clientKey} 数据超时"); return;
                            }
                        }
                        catch (OperationCanceledException) { WriteLog($"读取客户端 {clientKey} 数据操作被取消"); return; }
                        catch (ObjectDisposedException) { WriteLog($"客户端 {clientKey} 连接已释放"); return; }
                        catch (IOException) { WriteLog($"客户端 {clientKey} 连接已中断"); return; }
                        catch (SocketException) { WriteLog($"客户端 {clientKey} 网络连接异常"); return; }

                        // Zero bytes means the peer closed its side of the connection.
                        if (bytesRead == 0) { WriteLog($"客户端 {clientKey} 已关闭连接"); return; }

                        try
                        {
                            // GetChars can return fewer characters than bytes read when a
                            // character is incomplete; the rest arrives with the next chunk.
                            var receivedDataString = new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                            WriteLog("[接收数据] 从客户端 " + clientKey + " 接收到: " + receivedDataString);
                            messageBuffer.Append(receivedDataString);

                            var message = messageBuffer.ToString();
                            var index = 0;
                            // Example: the buffer holds {"type":"heartbeat"}, a newline and
                            // {"type":"com. The first object is dispatched and index moves past
                            // its closing brace. FindJsonEnd returns -1 for the second object, so
                            // the scan stops, and Remove keeps the newline and the partial object
                            // for the next read.
                            while (index < message.Length && !linkedCts.Token.IsCancellationRequested)
                            {
                                var jsonStart = message.IndexOf('{', index);
                                // Text with no '{' after index stays in the buffer; IndexOf skips
                                // over it on later scans.
                                if (jsonStart == -1) break;
                                var jsonEnd = FindJsonEnd(message, jsonStart);
                                if (jsonEnd == -1) break;

                                var jsonMessage = message.Substring(jsonStart, jsonEnd - jsonStart + 1);
                                WriteLog("[解析JSON] 提取的JSON消息: " + jsonMessage);

                                try
                                {
                                    // The text is parsed here first, so malformed text moves the
                                    // index forward by one character below instead of losing the
                                    // whole chunk.
                                    var jsonObj = JObject.Parse(jsonMessage);
                                    try
                                    {
                                        // Awaited, so one object is fully handled before the next
                                        // is extracted.
                                        await ProcessClientMessage(jsonMessage, clientKey, jsonObj);
                                    }
                                    catch (OperationCanceledException oex)
                                    {
                                        WriteLog($"处理JSON消息时任务被取消: {oex.Message}");
                                        if (linkedCts.Token.IsCancellationRequested) { WriteLog("处理JSON消息被取消"); throw; }
                                    }
                                    catch (ObjectDisposedException)
                                    {
                                        WriteLog("处理JSON消息时发现对象已释放");
                                    }

                                    // An object whose handling threw a caught exception still
                                    // counts as consumed and is not processed again.
                                    index = jsonEnd + 1;
                                }
                                catch (JsonException jex)
                                {
                                    WriteLog($"[JSON错误] 解析失败: {jex.Message}");
                                    // The search resumes just after this '{', so a later valid
                                    // object in the same buffer can still be found.
                                    index = jsonStart + 1;
                                }
                            }

                            // Consumed text is dropped from the front; anything after index waits
                            // for more bytes.
                            if (index > 0) messageBuffer.Remove(0, index);
                        }
                        catch (OperationCanceledException) { WriteLog($"处理客户端 {clientKey} 消息的任务被取消"); return; }
                        catch (ObjectDisposedException) { WriteLog($"处理客户端 {clientKey} 消息时，连接已释放"); return; }
                        catch (Exception ex)
                        {
                            WriteLog($"处理客户端 {clientKey} 消息时发生错误: {ex.Message}");
                            bool stillConnected = false;
                            try { stillConnected = client.Client != null && client.Connected; }
                            catch (ObjectDisposedException) { WriteLog($"检查客户端 {clientKey} 连接状态时发现对象已释放"); return; }

                            if (!stillConnected) { WriteLog($"客户端 {clientKey} 连接已断开，停止消息处理"); return; }
                            // A handling error that leaves the socket connected pauses one second
                            // and goes back to reading.
                            try { await Task.Delay(1000, linkedCts.Token); }
                            catch (OperationCanceledException oex) { WriteLog($"错误恢复延迟被取消: {oex.Message}"); WriteLog("错误恢复延迟被取消"); return; }
                            catch (ObjectDisposedException) { WriteLog("错误恢复延迟时发现对象已释放"); return; }
                        }
                    }
                    catch (OperationCanceledException) { WriteLog($"处理客户端 {clientKey} 消息的任务被取消"); return; }
                    catch (ObjectDisposedException) { WriteLog($"处理客户端 {clientKey} 消息时，连接已释放"); return; }
                    catch (Exception ex) { WriteLog($"处理客户端 {clientKey} 消息循环时发生未处理的错误: {ex.Message}"); return; }
                }
            }
            catch (OperationCanceledException) { WriteLog($"客户端 {clientKey} 的消息处理被取消"); }
            catch (ObjectDisposedException) { WriteLog($"客户端 {clientKey} 的消息处理对象已释放"); }
            catch (Exception ex) { WriteLog($"消息处理循环发生错误: {ex.Message}"); }
            finally
            {
                WriteLog($"结束处理客户端 {clientKey} 的消息");
                try { SafeCleanupConnection(client, clientKey); UpdateConnectionStatus(); }
                catch (Exception cex) { WriteLog($"清理客户端 {clientKey} 连接时发生错误: {cex.Message}"); }
            }
        }

        /// <summary>
        /// Unlists the client, removes its heartbeat entries and closes and disposes it, each close
        /// inside an empty catch. A second call for the same client finds nothing to remove and its
        /// closes fail silently.
        /// </summary>
        private void SafeCleanupConnection(TcpClient client, string clientKey)
        {
            try
            {
                lock (_clients) { _clients.Remove(client); }

                lock (_lastHeartbeatTimes)
                {
                    _lastHeartbeatTimes.TryRemove(clientKey, out _);
                    _heartbeatLossCount.TryRemove(clientKey, out _);
                }

                try { if (client.GetStream() != null) client.GetStream().Dispose(); } catch { }
                try { client.Close(); client.Dispose(); } catch { }

                WriteLog($"客户端 {clientKey} 连接已安全清理");
            }
            catch (Exception ex)
            {
                WriteLog($"安全清理连接 {clientKey} 时发生未处理的错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the index of the '}' that closes the object opened at startIndex, or -1 if the
        /// text ends first. Braces inside string literals are skipped, and inside a string a
        /// backslash escapes the next character. Example: for {"a":"}","b":{}} the quoted '}' is
        /// ignored, the inner {} moves the count from 2 to 1, and the final '}' brings it to 0, so
        /// that index is returned.
        /// </summary>
        private int FindJsonEnd(string message, int startIndex)
        {
            int braceCount = 0;
            bool inString = false;
            bool escaped = false;

            for (int i = startIndex; i < message.Length; i++)
            {
                char c = message[i];

                if (inString)
                {
                    // Inside a string only escapes and the closing quote matter, so an escaped
                    // quote such as \" does not end the string.
                    if (escaped) { escaped = false; }
                    else if (c == '\\') { escaped = true; }
                    else if (c == '"') { inString = false; }
                    continue;
                }

                switch (c)
                {
                    case '"':
                        inString = true;
                        break;
                    case '{':
                        braceCount++;
                        break;
                    case '}':
                        braceCount--;
                        // The first return to zero marks the end. startIndex must point at '{' so
                        // that the count starts at one.
                        if (braceCount == 0) return i;
                        break;
                }
            }

            return -1;
        }

        /// <summary>
        /// Any failure is logged and rethrown, and HandleClientAsync treats it as fatal for this
        /// connection. A client without a socket is left unchanged.
        /// </summary>
        private void ConfigureClientSocket(TcpClient client)
        {
            if (client?.Client == null)
                return;

            try
            {
                // KeepAlive makes the OS probe idle connections, so a peer that vanished
                // eventually surfaces as a socket error.
                client.Client.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.KeepAlive,
                    true);

                client.Client.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.Debug,
                    true);

                // The socket buffers match the 8192-byte read buffer in ProcessClientMessages.
                client.Client.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.ReceiveBuffer,
                    8192);

                client.Client.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.SendBuffer,
                    8192);

                // These timeouts apply only to synchronous calls, such as the stream writes in
                // BroadcastMessage and HandleHeartbeat. The asynchronous read in
                // ProcessClientMessages is bounded by its own 15-second race instead.
                client.ReceiveTimeout = HEART_TIMEOUT;
                client.SendTimeout = HEART_TIMEOUT;

                WriteLog("Socket配置完成");
            }
            catch (Exception ex)
            {
                WriteLog($"配置Socket时发生错误", ex);
                throw;
            }
        }

        /// <summary>
        /// Writes one server_status line with a Unix millisecond timestamp. Every failure, from a
        /// null client to a write error, is logged and swallowed, so the caller sees no exception.
        /// </summary>
        private async Task SendInitialStatus(TcpClient client)
        {
            try
            {
                if (client == null) { WriteLog("客户端对象为null，无法发送初始状态"); return; }
                if (!client.Connected) { WriteLog("客户端未连接，无法发送初始状态"); return; }

                NetworkStream stream;
                try { stream = client.GetStream(); }
                catch (Exception ex) { WriteLog($"获取客户端流失败: {ex.Message}", ex); return; }

                if (stream == null) { WriteLog("客户端流为null，无法发送初始状态"); return; }

                string clientEndPoint = "未知";
                try { if (client.Client != null && client.Client.RemoteEndPoint != null) clientEndPoint = client.Client.RemoteEndPoint.ToString(); }
                catch (ObjectDisposedException) { WriteLog("客户端Socket已释放，无法获取RemoteEndPoint"); return; }
                catch (Exception genEx) { WriteLog($"获取客户端地址时发生错误: {genEx.Message}", genEx); }

                try
                {
                    // The five-second token is passed only to FlushAsync; WriteLineAsync runs
                    // without it.
                    using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(5));

                    using var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true)
                    { AutoFlush = true };

                    var statusMessage = JsonConvert.SerializeObject(new
                    {
                        type = "server_status",
                        status = "connected",
                        timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    });

                    await writer.WriteLineAsync(statusMessage);
                    await stream.FlushAsync(cancellationTokenSource.Token);

                    WriteLog($"向客户端 {clientEndPoint} 发送初始状态成功");
                    return;
                }
                catch (OperationCanceledException) { WriteLog($"向客户端 {clientEndPoint} 发送初始状态超时"); return; }
                catch (ObjectDisposedException odEx) { WriteLog($"客户端连接已释放，发送初始状态失败: {odEx.Message}"); return; }
                catch (Exception writeEx) { WriteLog($"向客户端 {clientEndPoint} 发送初始状态失败: {writeEx.Message}", writeEx); return; }
            }
            catch (Exception ex)
            {
                WriteLog($"发送初始状态时发生未预期的错误", ex);
            }
        }

        /// <summary>
        /// Routes one parsed JSON object by its lower-cased type. Messages without a type are
        /// ignored, as are messages whose sender is no longer in _clients. The params object is
        /// flattened into a dictionary: strings, integers and booleans become .NET values, arrays
        /// stay as JToken, other scalars become their text, and nested objects become one more
        /// dictionary level. Errors, including an integer too large for int, are logged and the
        /// message is dropped.
        /// </summary>
        private async Task ProcessClientMessage(string line, string clientKey, JObject jsonMessage)
        {
            try
            {
                var messageType = jsonMessage["type"];
                if (messageType == null) return;

                var type = messageType.ToString().ToLower();
                WriteLog("[消息处理] 收到消息类型: " + type);

                TcpClient? client = null;
                lock (_clients)
                {
                    client = _clients.FirstOrDefault(c => c.Client?.RemoteEndPoint?.ToString() == clientKey);
                }

                // The sender can disappear between reading and dispatch if another path closed it;
                // the message is then skipped.
                if (client == null) { WriteLog("[警告] 未找到客户端 " + clientKey + " 的连接对象"); return; }

                var parameters = new Dictionary<string, object>();
                var jsonParams = jsonMessage["params"] as JObject;
                if (jsonParams != null)
                {
                    foreach (var prop in jsonParams.Properties())
                    {
                        if (prop.Value.Type == JTokenType.Object)
                        {
                            var obj = new Dictionary<string, object>();
                            foreach (var subProp in ((JObject)prop.Value).Properties())
                            {
                                // Example: params {"click_debounce":{"mode":"B","time":8}} becomes
                                // an entry whose value is a Dictionary with "mode" mapped to "B"
                                // and "time" to 8, the shape HandleSetDebounceCommand casts to. A
                                // third level of nesting falls to the default arm and is kept as
                                // its JSON text.
                                obj[subProp.Name] = subProp.Value.Type switch
                                {
                                    JTokenType.String => subProp.Value.ToString(),
                                    JTokenType.Integer => (int)subProp.Value,
                                    JTokenType.Boolean => (bool)subProp.Value,
                                    JTokenType.Array => subProp.Value,
                                    _ => subProp.Value.ToString()
                                };
                            }
                            parameters[prop.Name] = obj;
                        }
                        else
                        {
                            // Floating-point values fall to the default arm and arrive as text, so
                            // handlers convert them with Convert or TryParse.
                            parameters[prop.Name] = prop.Value.Type switch
                            {
                                JTokenType.String => prop.Value.ToString(),
                                JTokenType.Integer => (int)prop.Value,
                                JTokenType.Boolean => (bool)prop.Value,
                                JTokenType.Array => prop.Value,
                                _ => prop.Value.ToString()
                            };
                        }
                    }
                }

                switch (type)
                {
                    case "command":
                        // The command name comes from the top-level command field and, unlike
                        // type, is not lower-cased.
                        string cmdKey = jsonMessage["command"]?.ToString() ?? "";
                        if (string.IsNullOrEmpty(cmdKey)) { WriteLog("命令消息格式错误: " + line); return; }
                        // The command carries the sending client, but the handlers reply through
                        // BroadcastMessage to every client.
                        var command = new NetworkCommand(cmdKey) { Parameters = parameters, Client = client };
                        WriteLog("[命令处理] 准备处理命令: " + cmdKey);
                        HandleCommand(command);
                        break;

                    case "heartbeat":
                        WriteLog("[心跳] 收到心跳消息");
                        HandleHeartbeat(clientKey);
                        break;

                    case "dev_list_req":
                        WriteLog("[设备列表] 收到设备列表请求");
                        // A top-level dev_list_req bypasses HandleCommand; the same handler also
                        // runs when the request arrives as a command.
                        HandleDeviceListRequest(new NetworkCommand("dev_list_req") { Client = client });
                        break;

                    case "dev_info_req":
                        WriteLog("[设备信息] 收到设备信息请求");
                        // For this message type rfid and pid are read from the top level of the
                        // message, not from params.
                        var infoCommand = new NetworkCommand("dev_info_req")
                        {
                            Parameters = new Dictionary<string, object>
                            {
                                { "rfid", jsonMessage["rfid"]?.ToString() ?? "" },
                                { "pid", jsonMessage["pid"]?.ToString() ?? "" }
                            },
                            Client = client
                        };
                        HandleDeviceInfoRequest(infoCommand);
                        break;

                    default:
                        WriteLog("[未知消息] 收到未知类型消息: " + type);
                        break;
                }
            }
            catch (Exception ex)
            {
                WriteLog("[错误] 处理消息时发生错误: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes one newline-terminated UTF-8 message directly on this client's stream. It does
        /// nothing when the client is null or disconnected, and it logs and rethrows write errors.
        /// </summary>
        private void SendToClient(TcpClient client, string message)
        {
            if (client == null || !client.Connected) return;
            try
            {
                var data = Encoding.UTF8.GetBytes(message + "\n");
                var stream = client.GetStream();
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
            catch (Exception ex)
            {
                var clientEp = client.Client?.RemoteEndPoint?.ToString() ?? "未知";
                WriteLog($"发送消息到客户端 {clientEp} 失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Closes the client before unlisting it. Heartbeat entries are left for the client's own
        /// HandleClientAsync cleanup, which follows once its read fails.
        /// </summary>
        private void CleanupConnection(TcpClient client)
        {
            try
            {
                client.Close();
                lock (_clients) { _clients.Remove(client); }
            }
            catch (Exception ex)
            {
                WriteLog($"清理连接时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Counts the state as connected when at least one listed client has a live socket, updates
        /// _connectionState, and raises ConnectionStatusChanged only when that value differs from
        /// the last one reported. Example: the first client to arrive turns false into true and
        /// raises the event, a second client changes nothing, and the event fires with false only
        /// after the last client leaves.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            if (_isUpdatingStatus) return;

            try
            {
                _isUpdatingStatus = true;

                bool isConnected = false;
                lock (_clients)
                {
                    isConnected = _clients.Count > 0 && _clients.Any(client => client != null && client.Connected && client.Client != null);
                }

                if (isConnected) _connectionState = ConnectionState.Connected;
                else
                {
                    // A Connecting value set elsewhere is kept while nobody is connected.
                    if (_connectionState != ConnectionState.Connecting) _connectionState = ConnectionState.Disconnected;
                }

                if (_lastConnectionStatus != isConnected)
                {
                    _lastConnectionStatus = isConnected;
                    try { OnConnectionStatusChanged(isConnected); }
                    catch (TaskCanceledException) { WriteLog("通知UI连接状态变更时，任务被取消"); }
                    catch (Exception ex) { WriteLog($"通知UI连接状态变更失败: {ex.Message}"); }

                    WriteLog($"连接状态已更新: {(isConnected ? "已连接" : "未连接")}");
                }
            }
            catch (Exception ex)
            {
                WriteLog($"更新连接状态时发生错误: {ex.Message}");
            }
            finally { _isUpdatingStatus = false; }
        }

        /// <summary>
        /// Five names are routed by the switch first. Any other name goes to _commandHandlers, and
        /// a name found in neither gets an unknown-command error broadcast.
        /// HandlePollingRateCommand and HandleAdvancedSettingsCommand return tasks that are not
        /// awaited here; they catch and report their own errors. Exceptions from the synchronous
        /// handlers are caught and broadcast as error responses.
        /// </summary>
        private void HandleCommand(NetworkCommand command)
        {
            try
            {
                switch (command.Type)
                {
                    case "set_dpi": HandleSetDPICommand(command); break;
                    case "set_debounce": HandleSetDebounceCommand(command); break;
                    case "set_polling_rate": HandlePollingRateCommand(command); break;
                    case "set_advanced": HandleAdvancedSettingsCommand(command); break;
                    case "factory_reset": HandleFactoryReset(command); break;
                    default:
                        if (_commandHandlers.TryGetValue(command.Type, out var handler)) handler(command);
                        else HandleUnknownCommand(command);
                        break;
                }
            }
            catch (Exception ex)
            {
                WriteLog($"处理命令时发生错误: {ex.Message}");
                HandleErrorResponse(command, ex.Message);
            }
        }

        /// <summary>
        /// Returns the endpoint text, or Unknown, Disposed or Error to say why it could not, so
        /// logging callers always get a string.
        /// </summary>
        private string GetClientEndPoint(TcpClient client)
        {
            try
            {
                WriteLog("[客户端地址] 开始获取客户端EndPoint");
                if (client == null) { WriteLog("[客户端地址] client 为 null"); return "Unknown"; }
                if (client.Client == null) { WriteLog("[客户端地址] client.Client 为 null"); return "Unknown"; }
                var ep = client.Client.RemoteEndPoint;
                if (ep == null) { WriteLog("[客户端地址] RemoteEndPoint 为 null"); return "Unknown"; }
                var s = ep.ToString();
                if (string.IsNullOrEmpty(s)) { WriteLog("[客户端地址] EndPoint 字符串为空"); return "Unknown"; }
                WriteLog($"[客户端地址] 成功获取 EndPoint: {s}");
                return s;
            }
            catch (ObjectDisposedException odEx) { WriteLog($"[客户端地址] 客户端已释放: {odEx.Message}"); return "Disposed"; }
            catch (Exception ex) { WriteLog($"[客户端地址] 获取 EndPoint 时发生异常: {ex.Message}"); return "Error"; }
        }

        /// <summary>
        /// Unlike HandleClientAsync, which replaces at most one earlier client, this closes every
        /// listed client with the same IP address before adding the new one. It does not touch the
        /// heartbeat maps.
        /// </summary>
        private void HandleNewClient(TcpClient client)
        {
            if (client?.Client?.RemoteEndPoint == null)
            {
                Logger.Log(Logger.LogLevel.Warning, "客户端连接信息为空");
                return;
            }

            if (string.IsNullOrEmpty(client.Client?.RemoteEndPoint?.ToString())) return;

            // The cast holds because the remote endpoint of a TCP socket is an IPEndPoint.
            var clientIP = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            List<TcpClient> oldClients;
            lock (_clients) { oldClients = _clients.Where(c => c.Client?.RemoteEndPoint is System.Net.IPEndPoint ep && ep.Address.ToString() == clientIP).ToList(); }

            foreach (var oldClient in oldClients)
            {
                WriteLog($"移除同IP的旧连接: {oldClient.Client?.RemoteEndPoint}");
                CleanupConnection(oldClient);
            }

            lock (_clients) { _clients.Add(client); }
        }

        /// <summary>
        /// Requires x, y, rfid, pid and current_level in params; a missing key throws
        /// KeyNotFoundException and ends in the error response at the bottom. rfid and pid are
        /// hexadecimal text. The device must match both identifiers and report IsConnected, and its
        /// handle stays open only for this call. Optional levels update the stored stages before
        /// the hardware write. On success, the selected stage and the current DPI take the values
        /// of x and y.
        /// </summary>
        private void HandleSetDPICommand(NetworkCommand command)
        {
            try
            {
                int x = Convert.ToInt32(command.Parameters["x"]);
                int y = Convert.ToInt32(command.Parameters["y"]);
                string rfidStr = command.Parameters["rfid"]?.ToString() ?? "";
                uint rfid = Convert.ToUInt32(rfidStr, 16);
                string pidStr = command.Parameters["pid"]?.ToString() ?? "";
                // Example: pid "0x1A2B" becomes "1A2B" and parses as 0x1A2B, or 6699. Only the
                // lower-case prefix is stripped.
                ushort pid = Convert.ToUInt16(pidStr.Replace("0x", ""), 16);
                // current_level is 1-based and is turned into a zero-based array index below.
                int currentLevel = Convert.ToInt32(command.Parameters["current_level"]);

                WriteLog($"设置DPI - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}, X: {x}, Y: {y}, Level: {currentLevel}");

                var device = DeviceManager.Instance.GetDevices().FirstOrDefault(d => d.RFID == rfid && d.PID == pid);
                if (device != null && device.IsConnected)
                {
                    var hid = new HIDWrapper();
                    // A new HIDWrapper opens the device's own path for this command, and the
                    // finally block closes the handle.
                    var handle = hid.OpenDeviceDirectly(device.DevicePath);
                    if (handle != IntPtr.Zero)
                    {
                        // The wired or wireless mode is set on NativeDriver before the handle is
                        // registered and before the HID calls.
                        NativeDriver.SetWirelessState(device.IsWireless);
                        try
                        {
                            hid.DirectHandle = handle;
                            NativeDriver.SetDeviceHandle(handle);
                            if (command.Parameters.ContainsKey("levels"))
                            {
                                var levels = command.Parameters["levels"] as JToken;
                                if (levels != null)
                                {
                                    foreach (var level in levels)
                                    {
                                        var lvl = level["level"].ToObject<int>();
                                        var lx = level["x"].ToObject<int>();
                                        var ly = level["y"].ToObject<int>();
                                        // Levels outside 1 to DPIStages.Length are skipped.
                                        // Example: {level:2,x:800,y:800} writes index 1 of both
                                        // stage arrays.
                                        if (lvl > 0 && lvl <= device.Config.DPIStages.Length)
                                        {
                                            device.Config.DPIStages[lvl - 1] = lx;
                                            device.Config.DPIStagesY[lvl - 1] = ly;
                                        }
                                    }
                                }
                            }

                            // The stored index changes before SetDPI runs, so it holds the
                            // requested level even if the device write fails. A current_level
                            // outside the stage arrays makes the index writes after a successful
                            // SetDPI throw, and the catch reports that as an error.
                            device.Config.CurrentDPIIndex = currentLevel - 1;
                            if (hid.SetDPI(device, x, y))
                            {
                                device.Config.DPIStages[currentLevel - 1] = x;
                                device.Config.DPIStagesY[currentLevel - 1] = y;
                                device.Config.CurrentDPIX = x;
                                device.Config.CurrentDPIY = y;
                                // CurrentDPI takes the larger axis: x of 1600 and y of 800 give
                                // 1600.
                                device.Config.CurrentDPI = Math.Max(x, y);
                                device.NotifyConfigChanged();
                                HandleSuccessResponse(command, "DPI设置成功");
                            }
                            else
                            {
                                HandleErrorResponse(command, "DPI设置失败");
                            }
                        }
                        finally
                        {
                            // The handle is closed even when a levels entry lacks a field and
                            // ToObject throws.
                            hid.CloseDevice(handle);
                        }
                    }
                    else
                    {
                        HandleErrorResponse(command, "打开设备失败");
                    }
                }
                else
                {
                    HandleErrorResponse(command, $"设备未连接 (RFID: 0x{rfid:X8}, PID: 0x{pid:X4})");
                }
            }
            catch (Exception ex)
            {
                HandleErrorResponse(command, "DPI设置异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Expects click_debounce and scroll_debounce as nested objects, which ProcessClientMessage
        /// turns into dictionaries; anything else fails the cast and produces an error response.
        /// Mode letters pick preset timing bytes, while the time values are written directly. The
        /// requested modes and times are stored in the device config before the device is opened,
        /// so they remain even if the hardware write fails. The target is also recorded in
        /// _currentRFID, _currentPID and _currentDevice.
        /// </summary>
        private void HandleSetDebounceCommand(NetworkCommand command)
        {
            WriteLog("[防抖设置] 开始处理防抖设置命令");
            try
            {
                WriteLog("[防抖设置] 命令参数: " + JsonConvert.SerializeObject(command.Parameters));

                string rfidStr = command.Parameters["rfid"]?.ToString() ?? "";
                string pidStr = command.Parameters["pid"]?.ToString() ?? "";

                var clickDebounce = command.Parameters["click_debounce"] as Dictionary<string, object>;
                var scrollDebounce = command.Parameters["scroll_debounce"] as Dictionary<string, object>;
                if (clickDebounce == null || scrollDebounce == null) { WriteLog("[防抖设置] 防抖参数为空"); throw new Exception("防抖参数无效"); }

                // A null mode falls back to A. A missing mode or time key throws from the
                // dictionary indexer.
                var clickMode = clickDebounce["mode"]?.ToString() ?? "A";
                var clickTime = Convert.ToInt32(clickDebounce["time"]);
                var scrollMode = scrollDebounce["mode"]?.ToString() ?? "A";
                var scrollTime = Convert.ToInt32(scrollDebounce["time"]);

                WriteLog($"[防抖设置] 解析结果 - 点击防抖: Mode={clickMode}, Time={clickTime}");
                WriteLog($"[防抖设置] 解析结果 - 滚轮防抖: Mode={scrollMode}, Time={scrollTime}");

                uint rfid = Convert.ToUInt32(rfidStr, 16);
                UInt16 pid = Convert.ToUInt16(pidStr.Replace("0x", ""), 16);
                WriteLog($"[防抖设置] 设备标识 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}");

                _currentRFID = rfid;
                _currentPID = pid;

                _currentDevice = GetOrUpdateCurrentDevice(rfid, pid);
                if (_currentDevice == null || !_currentDevice.IsConnected) { WriteLog("[防抖设置] 设备未找到或未连接"); HandleErrorResponse(command, "设备未连接"); return; }

                _currentDevice.Config.ClickDebounceMode = clickMode;
                _currentDevice.Config.ClickDebounceTime = clickTime;
                _currentDevice.Config.ScrollDebounceMode = scrollMode;
                _currentDevice.Config.ScrollDebounceTime = scrollTime;

                NativeDriver.SetWirelessState(_currentDevice.IsWireless);

                var debounce = new HtsDebounce();
                // Click mode letters map to preset DC_Aft, Up_Bef and Up_Aft values.
                // GetClickDebounceMode reverses this table, so the two must change together. Case
                // is ignored: 'c' selects the C row (40, 15, 20). Any other letter throws and is
                // reported as an error.
                switch (clickMode.ToUpper())
                {
                    case "A": debounce.DC_Aft = 35; debounce.Up_Bef = 5; debounce.Up_Aft = 10; break;
                    case "B": debounce.DC_Aft = 35; debounce.Up_Bef = 10; debounce.Up_Aft = 20; break;
                    case "C": debounce.DC_Aft = 40; debounce.Up_Bef = 15; debounce.Up_Aft = 20; break;
                    case "D": debounce.DC_Aft = 40; debounce.Up_Bef = 20; debounce.Up_Aft = 30; break;
                    case "E": debounce.DC_Aft = 40; debounce.Up_Bef = 25; debounce.Up_Aft = 30; break;
                    case "F": debounce.DC_Aft = 45; debounce.Up_Bef = 25; debounce.Up_Aft = 30; break;
                    default: throw new Exception("无效的防抖模式");
                }
                // The click time goes into DC_Bef as a byte; in the default unchecked context 300
                // wraps to 44.
                debounce.DC_Bef = (byte)clickTime;

                // Scroll letters outside A to D are not rejected; the scroll fields then keep the
                // values the new HtsDebounce started with.
                switch (scrollMode.ToUpper())
                {
                    case "A": debounce.scrollRate = 0; debounce.scrollMode = 0x41; break;
                    case "B": debounce.scrollRate = 1; debounce.scrollMode = 0x42; break;
                    case "C": debounce.scrollRate = 2; debounce.scrollMode = 0x43; break;
                    case "D": debounce.scrollRate = 3; debounce.scrollMode = 0x44; break;
                }
                // The scroll time is narrowed to a byte in the same way as the click time.
                debounce.scrollDebounce = (byte)scrollTime;

                var hid = new HIDWrapper();
                var handle = hid.OpenDeviceDirectly(_currentDevice.DevicePath);
                if (handle == IntPtr.Zero) { HandleErrorResponse(command, "打开设备失败"); return; }

                try
                {
                    hid.DirectHandle = handle;
                    NativeDriver.SetDeviceHandle(handle);

                    // Success needs both the click write and the wheel write. Either failure gives
                    // the error response, and Config.Debounce is replaced only when both succeed.
                    bool success = true;
                    if (!hid.SetDebounce(_currentDevice, debounce)) { WriteLog("[按键防抖设置] 点击防抖设置失败"); success = false; }
                    if (!hid.SetWheelDebounce(_currentDevice, debounce)) { WriteLog("[滚轮防抖设置] 滚轮防抖设置失败"); success = false; }

                    if (success) { _currentDevice.Config.Debounce = debounce; _currentDevice.NotifyConfigChanged(); HandleSuccessResponse(command, "防抖设置成功"); }
                    else HandleErrorResponse(command, "防抖设置失败");
                }
                finally { hid.CloseDevice(handle); }
            }
            catch (Exception ex)
            {
                WriteLog($"[防抖设置] 处理异常: {ex.Message}", ex);
                HandleErrorResponse(command, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// An empty rfid falls back to 1 and a missing height to 2, but an absent rfid key throws.
        /// A PID of 0 makes GetOrUpdateCurrentDevice match on the RFID alone. Unlike the DPI
        /// handler, no handle is opened here, and the height goes to HIDWrapper.SetLiftOff as
        /// given, without the LodToMouseParam mapping used by HandlePollingRateCommand.
        /// </summary>
        private void HandleSetLiftOffCommand(NetworkCommand command)
        {
            try
            {
                string rfidStr = command.Parameters["rfid"]?.ToString() ?? "";
                uint rfid = !string.IsNullOrEmpty(rfidStr) ? Convert.ToUInt32(rfidStr, 16) : 1;

                int height = command.Parameters.TryGetValue("height", out var heightVal) ? Convert.ToInt32(heightVal) : 2;
                var device = GetOrUpdateCurrentDevice(rfid, 0);
                if (device != null && device.IsConnected)
                {
                    NativeDriver.SetWirelessState(device.IsWireless);
                    var hid = new HIDWrapper();
                    if (hid.SetLiftOff(device, height))
                    {
                        device.Config.LiftOffHeight = height;
                        device.NotifyConfigChanged();
                        HandleSuccessResponse(command, "抬升高度设置成功");
                    }
                    else HandleErrorResponse(command, "抬升高度设置失败");
                }
                else HandleErrorResponse(command, "设备未连接");
            }
            catch (Exception ex)
            {
                HandleErrorResponse(command, "抬升高度设置异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same lookup as the lift-off handler: an empty rfid becomes 1, a missing
        /// angle becomes 0, and the match uses the RFID alone. The config is updated only after the
        /// device accepts the value.
        /// </summary>
        private void HandleSetAngleCommand(NetworkCommand command)
        {
            try
            {
                string rfidStr = command.Parameters["rfid"]?.ToString() ?? "";
                uint rfid = !string.IsNullOrEmpty(rfidStr) ? Convert.ToUInt32(rfidStr, 16) : 1;
                int angle = command.Parameters.TryGetValue("angle", out var angleVal) ? Convert.ToInt32(angleVal) : 0;

                var device = GetOrUpdateCurrentDevice(rfid, 0);
                if (device != null && device.IsConnected)
                {
                    NativeDriver.SetWirelessState(device.IsWireless);
                    var hid = new HIDWrapper();
                    if (hid.SetAngle(device, angle)) { device.Config.Angle = angle; device.NotifyConfigChanged(); HandleSuccessResponse(command, "角度设置成功"); }
                    else HandleErrorResponse(command, "角度设置失败");
                }
                else HandleErrorResponse(command, "设备未连接");
            }
            catch (Exception ex) { HandleErrorResponse(command, "角度设置异常: " + ex.Message); }
        }

        /// <summary>
        /// Only confirms that a device with this RFID exists and sets the NativeDriver wired or
        /// wireless mode; the success response carries no device data.
        /// </summary>
        private void HandleGetStatusCommand(NetworkCommand command)
        {
            try
            {
                uint rfid = Convert.ToUInt32(command.Parameters["rfid"]?.ToString(), 16);
                var device = GetOrUpdateCurrentDevice(rfid, 0);
                if (device != null) { NativeDriver.SetWirelessState(device.IsWireless); HandleSuccessResponse(command, "状态获取成功"); }
                else HandleErrorResponse(command, "设备不存在");
            }
            catch (Exception ex) { HandleErrorResponse(command, "获取状态异常: " + ex.Message); }
        }

        /// <summary>
        /// The list goes to every client, not just the requester. Example: a PID of 0x1A is
        /// formatted as "0x001A", while an RFID of 0xAB becomes "000000AB" with no prefix. crc32 is
        /// the literal text crc32.
        /// </summary>
        private void HandleDeviceListRequest(NetworkCommand command)
        {
            try
            {
                var devices = DeviceManager.Instance.GetDevices();
                WriteLog($"[设备列表] 找到 {devices.Count} 个设备");
                var response = new
                {
                    type = "dev_list_resp",
                    status = "success",
                    crc32 = "crc32",
                    devices = devices.Select(d => new
                    {
                        vid = $"0x{d.VID:X4}",
                        pid = $"0x{d.PID:X4}",
                        rfid = $"{d.RFID:X8}",
                        name = d.Name,
                        status = d.IsConnected ? "online" : "offline",
                        connection = d.IsWireless ? "wireless" : "wired"
                    }).ToList()
                };

                BroadcastMessage(JsonConvert.SerializeObject(response));
            }
            catch (Exception ex)
            {
                WriteLog($"[错误] 处理设备列表请求失败: {ex.Message}");
                HandleErrorResponse(command, "获取设备列表失败");
            }
        }

        /// <summary>
        /// Requires rfid and pid, matches both, and answers only for a connected device. The
        /// battery is read live through GetBatteryInfo, which falls back to cached values; every
        /// other field comes from the stored config. The reply goes to every client.
        /// </summary>
        private void HandleDeviceInfoRequest(NetworkCommand command)
        {
            try
            {
                var rfidStr = command.Parameters["rfid"]?.ToString() ?? "";
                var pidStr = command.Parameters["pid"]?.ToString() ?? "";

                uint rfid = Convert.ToUInt32(rfidStr, 16);
                UInt16 pid = Convert.ToUInt16(pidStr.Replace("0x", ""), 16);

                WriteLog($"[设备信息] 尝试获取设备 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}");

                var device = DeviceManager.Instance.GetDevices().FirstOrDefault(d => d.RFID == rfid && d.PID == pid);
                if (device == null || !device.IsConnected) { HandleErrorResponse(command, "设备未连接"); return; }

                NativeDriver.SetWirelessState(device.IsWireless);
                var (batteryLevel, isCharging) = GetBatteryInfo(rfid, pid);

                var response = new
                {
                    type = "dev_info_resp",
                    status = "success",
                    data = new
                    {
                        vid = $"0x{device.VID:X4}",
                        pid = $"0x{device.PID:X4}",
                        rfid = $"{device.RFID:X8}",
                        name = device.Name,
                        version = device.Version,
                        connection = device.ConnectionMode.ToString().ToLower(),
                        sensor = device.SensorInfo,
                        battery = new { level = batteryLevel, charging = isCharging },
                        dpi = new
                        {
                            level = device.Config.CurrentDPIIndex + 1,
                            current_x = device.Config.CurrentDPIX,
                            current_y = device.Config.CurrentDPIY,
                            total_levels = device.Config.ValidDPILevels,
                            levels = device.Config.DPIStages.Take(7).Select((x, i) => new
                            {
                                level = i + 1,
                                x = device.Config.DPIStages[i],
                                y = device.Config.DPIStagesY[i]
                            }).ToArray()
                        },
                        rate = device.Config.PollingRate,
                        lod = device.Config.LiftOffHeight,
                        sleep = device.Config.SleepTime,
                        angle = device.Config.Angle,
                        ms = device.Config.MotionSync,
                        debounce = new
                        {
                            click = new
                            {
                                mode = GetClickDebounceMode(device.Config.Debounce),
                                time = device.Config.Debounce.DC_Bef
                            },
                            scroll = new
                            {
                                mode = device.Config.ScrollDebounceMode,
                                time = device.Config.ScrollDebounceTime
                            }
                        },
                        debounce_ex = device.Config.SensorAngle
                    }
                };

                var jsonResponse = JsonConvert.SerializeObject(response);
                WriteLog("[设备信息] 已发送响应: " + jsonResponse);
                BroadcastMessage(jsonResponse);
            }
            catch (Exception ex)
            {
                WriteLog("[错误] 获取设备信息失败: " + ex.Message);
                HandleErrorResponse(command, "获取设备信息失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Inverse of the preset table in HandleSetDebounceCommand; a combination matching no row
        /// is reported as A.
        /// </summary>
        private string GetClickDebounceMode(HtsDebounce debounce)
        {
            if (debounce.DC_Aft == 35 && debounce.Up_Bef == 5 && debounce.Up_Aft == 10) return "A";
            if (debounce.DC_Aft == 35 && debounce.Up_Bef == 10 && debounce.Up_Aft == 20) return "B";
            if (debounce.DC_Aft == 40 && debounce.Up_Bef == 15 && debounce.Up_Aft == 20) return "C";
            if (debounce.DC_Aft == 40 && debounce.Up_Bef == 20 && debounce.Up_Aft == 30) return "D";
            if (debounce.DC_Aft == 40 && debounce.Up_Bef == 25 && debounce.Up_Aft == 30) return "E";
            if (debounce.DC_Aft == 45 && debounce.Up_Bef == 25 && debounce.Up_Aft == 30) return "F";
            return "A";
        }

        private void HandleUnknownCommand(NetworkCommand command)
        {
            HandleErrorResponse(command, "未知命令");
        }

        /// <summary>
        /// Broadcasts a response object with success set to true and the command's Type to every
        /// client. Indented formatting spreads it over several lines, unlike the single-line JSON
        /// of the other messages. Send errors are logged, not thrown.
        /// </summary>
        private void HandleSuccessResponse(NetworkCommand command, string message)
        {
            try
            {
                var response = new
                {
                    type = "response",
                    success = true,
                    message = message,
                    command = command.Type
                };
                var jsonSettings = new JsonSerializerSettings { Formatting = Newtonsoft.Json.Formatting.Indented };
                var jsonString = JsonConvert.SerializeObject(response, jsonSettings);
                BroadcastMessage(jsonString);
                WriteLog($"发送成功响应: {message}, 命令: {command.Type}");
            }
            catch (Exception ex)
            {
                WriteLog($"发送成功响应时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Error counterpart of HandleSuccessResponse: it has the same indented layout and
        /// broadcast, but success is false and the message explains the failure.
        /// </summary>
        private void HandleErrorResponse(NetworkCommand command, string message)
        {
            try
            {
                var response = new { type = "response", success = false, message = message, command = command.Type };
                var jsonSettings = new JsonSerializerSettings { Formatting = Newtonsoft.Json.Formatting.Indented };
                var jsonString = JsonConvert.SerializeObject(response, jsonSettings);
                BroadcastMessage(jsonString);
                WriteLog($"发送错误响应: {message}, 命令: {command.Type}");
            }
            catch (Exception ex)
            {
                WriteLog($"发送错误响应时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Pushes one device's full state to every client as device_status. rfid is sent as a
        /// number here, not as hex text as in the list and info replies. The DPI, debounce and
        /// other fields follow the dev_info_resp layout, but the battery values come from the
        /// device object rather than a live query.
        /// </summary>
        public void BroadcastDeviceStatus(MouseDevice device)
        {
            try
            {
                var response = new
                {
                    type = "device_status",
                    data = new
                    {
                        rfid = device.RFID,
                        name = device.Name,
                        connected = device.IsConnected,
                        sleeping = device.IsSleeping,
                        battery = new
                        {
                            level = device.BatteryLevel,
                            charging = device.IsCharging
                        },
                        dpi = new
                        {
                            level = device.Config.CurrentDPIIndex + 1,
                            current_x = device.Config.CurrentDPIX,
                            current_y = device.Config.CurrentDPIY,
                            total_levels = device.Config.ValidDPILevels,
                            levels = device.Config.DPIStages.Take(7).Select((x, i) => new
                            {
                                level = i + 1,
                                x = device.Config.DPIStages[i],
                                y = device.Config.DPIStagesY[i]
                            }).ToArray()
                        },
                        rate = device.Config.PollingRate,
                        lod = device.Config.LiftOffHeight,
                        sleep = device.Config.SleepTime,
                        angle = device.Config.Angle,
                        ms = device.Config.MotionSync,
                        debounce = new
                        {
                            click = new
                            {
                                mode = GetClickDebounceMode(device.Config.Debounce),
                                time = device.Config.Debounce.DC_Bef
                            },
                            scroll = new
                            {
                                mode = device.Config.ScrollDebounceMode,
                                time = device.Config.ScrollDebounceTime
                            }
                        },
                        debounce_ex = device.Config.SensorAngle
                    }
                };
                BroadcastMessage(JsonConvert.SerializeObject(response));
            }
            catch (Exception ex)
            {
                WriteLog($"广播设备状态时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the client list under the lock and writes outside it, so a slow client does not
        /// hold the lock. Each listed client gets the message as one UTF-8 line. Clients that are
        /// already disconnected, or whose write throws, are closed and unlisted after the loop.
        /// Example: with three clients and one failing write, the log shows two successes and one
        /// failure, and that client is closed.
        /// </summary>
        private void BroadcastMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            WriteLog("准备广播消息: " + message);

            int successCount = 0;
            int failCount = 0;
            var clientsToRemove = new List<TcpClient>();

            List<TcpClient> clients;
            lock (_clients) { clients = _clients.ToList(); }
            foreach (var client in clients)
            {
                // Clients found disconnected before writing are removed but not counted as
                // failures.
                if (client?.Client == null || !client.Connected) { clientsToRemove.Add(client); continue; }

                var clientEndPoint = client.Client?.RemoteEndPoint?.ToString() ?? "未知";
                try
                {
                    var clientStream = client.GetStream();
                    using var clientWriter = new StreamWriter(clientStream, new UTF8Encoding(false), 1024, true)
                    { AutoFlush = true };
                    clientWriter.WriteLine(message);
                    clientStream.Flush();
                    successCount++;
                    WriteLog("消息成功发送到客户端: " + clientEndPoint);
                }
                catch (Exception ex)
                {
                    failCount++;
                    WriteLog("向客户端 " + clientEndPoint + " 发送消息失败: " + ex.Message);
                    clientsToRemove.Add(client);
                }
            }

            // Clients are removed only after the loop, so the snapshot being iterated does not
            // change.
            foreach (var c in clientsToRemove) CleanupConnection(c);

            WriteLog($"消息广播完成 - 成功: {successCount}, 失败: {failCount}");
        }

        /// <summary>
        /// Cancels the server token first, then closes and clears every listed client, stops the
        /// listener and sets it to null so StartServer can run again, reports the disconnected
        /// state, and swaps in a fresh CancellationTokenSource. Each client's own HandleClientAsync
        /// then sees its socket closed and runs its own cleanup.
        /// </summary>
        public void StopServer()
        {
            try
            {
                // Cancelling before the listener stops means the accept loop, when its pending
                // accept fails, finds the token cancelled and exits instead of retrying.
                _cts.Cancel();
                lock (_clients)
                {
                    foreach (var client in _clients.ToList())
                    {
                        try
                        {
                            if (client != null)
                            {
                                try { if (client.GetStream() != null) client.GetStream().Close(); } catch { }
                                client.Close();
                                client.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog($"清理客户端连接时发生错误: {ex.Message}");
                        }
                    }
                    // The list is cleared here, so later SafeCleanupConnection calls from the
                    // client tasks find nothing to remove.
                    _clients.Clear();
                }

                lock (_listenerLock)
                {
                    if (_listener != null)
                    {
                        try { _listener.Stop(); } catch (Exception ex) { WriteLog($"停止监听器时发生错误: {ex.Message}"); } finally { _listener = null; }
                    }
                }

                _connectionState = ConnectionState.Disconnected;
                _deviceState = DeviceState.Offline;
                UpdateConnectionStatus();

                // The replacement happens in finally, so a new source is installed even if Dispose
                // throws.
                try { _cts.Dispose(); } catch (Exception ex) { WriteLog($"清理CancellationTokenSource时发生错误: {ex.Message}"); }
                finally { _cts = new CancellationTokenSource(); }
            }
            catch (Exception ex)
            {
                WriteLog("停止服务器时发生错误", ex);
            }
        }

        /// <summary>
        /// Stops the timer before StopServer so no heartbeat check runs during teardown. It then
        /// clears the heartbeat maps, pairing codes and command table, after which HandleCommand
        /// reaches only the names in its switch.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_heartbeatCheckTimer != null)
                {
                    _heartbeatCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _heartbeatCheckTimer.Dispose();
                }

                StopServer();

                _lastHeartbeatTimes.Clear();
                _heartbeatLossCount.Clear();
                _pairingCodes.Clear();
                _commandHandlers.Clear();
            }
            catch (Exception ex)
            {
                WriteLog("清理资源时发生错误", ex);
            }
        }

        /// <summary>
        /// Takes the first 8 of the 32 hex digits of a new GUID and upper-cases them. Codes are
        /// keyed by their creation second, so two codes made in the same second leave only the
        /// later one. Each call also drops codes older than five minutes.
        /// </summary>
        public string GeneratePairingCode()
        {
            var code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            _pairingCodes[DateTime.Now.ToString("yyyyMMddHHmmss")] = code;
            CleanupExpiredPairingCodes();
            return code;
        }

        private void CleanupExpiredPairingCodes()
        {
            // Keys are parsed with the same format they were written in; a key older than five
            // minutes is expired.
            var expired = _pairingCodes.Keys.Where(k => DateTime.ParseExact(k, "yyyyMMddHHmmss", null) < DateTime.Now.AddMinutes(-5)).ToList();
            foreach (var k in expired) _pairingCodes.Remove(k);
        }

        /// <summary>
        /// Server-wide version of the loss counting in StartHeartbeatTask. Every five seconds it
        /// walks a snapshot of all clients, counts overdue checks per key and closes a client that
        /// reaches MAX_HEART_LOSS. It stops when _cts is cancelled.
        /// </summary>
        private async Task StartHeartbeatCheck()
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.Now;
                    foreach (var client in _clients.ToList())
                    {
                        var clientId = client.Client?.RemoteEndPoint?.ToString();
                        if (string.IsNullOrEmpty(clientId)) continue;

                        if (_lastHeartbeatTimes.TryGetValue(clientId, out var lastHeartbeat))
                        {
                            if ((now - lastHeartbeat).TotalMilliseconds > HEART_TIMEOUT)
                            {
                                // A missing count starts from zero, so the first overdue check
                                // stores 1.
                                if (!_heartbeatLossCount.TryGetValue(clientId, out var lossCount)) lossCount = 0;
                                _heartbeatLossCount[clientId] = ++lossCount;
                                if (lossCount >= MAX_HEART_LOSS)
                                {
                                    WriteLog($"客户端 {clientId} 心跳超时，准备断开连接");
                                    CleanupConnection(client);
                                }
                            }
                        }
                    }

                    await Task.Delay(5000, _cts.Token);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    WriteLog("心跳检查时发生错误", ex);
                    // A failed pass waits one second. Cancellation during this wait is not caught
                    // here and ends the task with OperationCanceledException.
                    await Task.Delay(1000, _cts.Token);
                }
            }
        }

        /// <summary>
        /// Broadcasts a NetworkCommand named error whose parameters carry the command type, the
        /// exception message and the full exception text including its stack trace.
        /// </summary>
        private async Task HandleCommandError(NetworkCommand command, Exception ex)
        {
            WriteLog($"处理命令 {command.Type} 时发生错误", ex);
            var errorResponse = new NetworkCommand("error") { Parameters = new Dictionary<string, object> { { "command", command.Type }, { "message", ex.Message }, { "details", ex.ToString() } } };
            BroadcastMessage(JsonConvert.SerializeObject(errorResponse));
        }

        /// <summary>
        /// Broadcasts a command_response with status set to success or error, echoing the given
        /// command and parameters.
        /// </summary>
        private async Task HandleCommandResponse(string command, Dictionary<string, object> parameters, bool success = true)
        {
            var response = new { type = "command_response", status = success ? "success" : "error", command, parameters };
            BroadcastMessage(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Set by StartServer when the listener starts.
        /// </summary>
        public int CurrentPort { get; private set; }

        /// <summary>
        /// Runs StartServer on the thread pool; its true or false result is discarded.
        /// </summary>
        public async Task StartServerAsync()
        {
            await Task.Run(() => StartServer());
        }

        /// <summary>
        /// Stops the server, waits RECONNECT_INTERVAL (1.5 s) and starts again. It is called from
        /// the pool thread whose accept loop failed, and the StartServer call queues a fresh loop.
        /// Failures are logged and the state is reported as disconnected.
        /// </summary>
        private async Task RestartServer()
        {
            try
            {
                WriteLog("正在重启服务器...");
                try { StopServer(); } catch (Exception ex) { WriteLog($"停止服务器时发生错误: {ex.Message}", ex); }
                try { await Task.Delay(RECONNECT_INTERVAL); } catch (TaskCanceledException) { WriteLog("重启延迟被取消"); }
                try { StartServer(); WriteLog("服务器重启成功"); }
                catch (Exception ex) { WriteLog($"重启服务器失败: {ex.Message}", ex); _connectionState = ConnectionState.Disconnected; UpdateConnectionStatus(); }
            }
            catch (Exception ex)
            {
                WriteLog($"重启服务器过程中发生未预期的错误: {ex.Message}", ex);
                _connectionState = ConnectionState.Disconnected;
                UpdateConnectionStatus();
            }
        }

        /// <summary>
        /// Sends one compact device_status message per known device, with only the identity,
        /// connection, battery and version fields.
        /// </summary>
        private async Task BroadcastDeviceStatus()
        {
            try
            {
                foreach (var device in DeviceManager.GetDevices())
                {
                    var status = new { type = "device_status", rfid = device.RFID, pid = device.PID, name = device.Name, connected = device.IsConnected, battery = device.BatteryLevel, charging = device.IsCharging, version = device.Version };
                    BroadcastMessage(JsonConvert.SerializeObject(status));
                }
            }
            catch (Exception ex)
            {
                WriteLog($"广播设备状态时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the object with a double-checked lock on _lock. The private constructor runs
        /// once unless it throws; in that case _instance stays null and the next access tries
        /// again.
        /// </summary>
        public static NetworkManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new NetworkManager();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Removes and disposes listed clients that fail CheckConnection. It walks the list
        /// backwards under the lock, so RemoveAt does not shift entries not yet visited. It runs
        /// until _cts is cancelled.
        /// </summary>
        private async Task StartConnectionMonitor()
        {
            try
            {
                while (!_cts.Token.IsCancellationRequested)
                {
                    try
                    {
                        lock (_clients)
                        {
                            for (int i = _clients.Count - 1; i >= 0; i--)
                            {
                                var client = _clients[i];
                                if (client == null) continue;

                                var clientKey = client.Client?.RemoteEndPoint?.ToString();
                                if (string.IsNullOrEmpty(clientKey)) continue;

                                if (!CheckConnection(client))
                                {
                                    WriteLog($"检测到客户端 {clientKey} 连接断开");
                                    _clients.RemoveAt(i);
                                    client.Dispose();
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { WriteLog("连接监视器已停止"); break; }
                    catch (Exception ex) { WriteLog($"连接监视器发生错误: {ex.Message}"); }
                }
            }
            catch (Exception ex) { WriteLog($"启动连接监视器时发生错误: {ex.Message}"); throw; }
        }

        /// <summary>
        /// True only when a heartbeat entry exists and is younger than HEART_TIMEOUT; a client
        /// never heard from counts as unhealthy.
        /// </summary>
        private bool IsConnectionHealthy(string clientKey)
        {
            if (!_lastHeartbeatTimes.TryGetValue(clientKey, out var lastHeartbeat)) return false;
            return (DateTime.Now - lastHeartbeat).TotalMilliseconds < HEART_TIMEOUT;
        }

        /// <summary>
        /// True for loopback or for any address held by a local interface that is up. Any error
        /// while listing interfaces gives false.
        /// </summary>
        private bool IsLocalConnection(System.Net.IPEndPoint? endpoint)
        {
            if (endpoint == null) return false;
            if (IPAddress.IsLoopback(endpoint.Address)) return true;
            try
            {
                var localIPs = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .ToList();

                return localIPs.Contains(endpoint.Address);
            }
            catch { return false; }
        }

        /// <summary>
        /// Another per-client path. It adds the new client in the same lock that finds an earlier
        /// one from the same IP address, removes and closes that earlier client, sends the initial
        /// state and reads messages with the server-wide token, so StopServer's cancellation
        /// reaches this read loop. Unlike HandleClientAsync, it creates no heartbeat entry and
        /// starts no heartbeat watcher. A failed initial send closes the new client.
        /// </summary>
        private async Task HandleNewConnection(TcpClient newClient)
        {
            var clientEndPoint = newClient.Client?.RemoteEndPoint as System.Net.IPEndPoint;
            if (clientEndPoint == null) { SafeCloseClient(newClient); return; }
            var clientKey = clientEndPoint.ToString();

            WriteLog($"新客户端连接: {clientEndPoint}");

            try
            {
                ConfigureClientSocket(newClient);
                TcpClient? oldClient = null;
                lock (_clients) { oldClient = _clients.FirstOrDefault(c => c != newClient && c.Client?.RemoteEndPoint is System.Net.IPEndPoint existingEndPoint && existingEndPoint.Address.Equals(clientEndPoint.Address)); _clients.Add(newClient); }

                if (oldClient != null)
                {
                    var oldEndPoint = oldClient.Client?.RemoteEndPoint?.ToString() ?? "未知";
                    WriteLog($"检测到重复连接: {clientEndPoint}，正在移除旧连接");

                    try
                    {
                        lock (_lastHeartbeatTimes)
                        {
                            _lastHeartbeatTimes.TryRemove(oldEndPoint, out _);
                            _heartbeatLossCount.TryRemove(oldEndPoint, out _);
                        }

                        lock (_clients) { _clients.Remove(oldClient); }

                        SafeCloseClient(oldClient);

                        WriteLog($"旧连接 {oldEndPoint} 已清理完成");
                    }
                    catch (ObjectDisposedException) { WriteLog("清理旧连接时对象已释放"); }
                    catch (Exception ex) { WriteLog($"清理旧连接时发生错误: {ex.Message}"); }
                }

                try { await SendInitialState(newClient); }
                catch (ObjectDisposedException) { WriteLog("发送初始状态时对象已释放"); SafeCloseClient(newClient); return; }
                catch (Exception ex) { WriteLog($"发送初始状态时发生错误: {ex.Message}"); SafeCloseClient(newClient); return; }

                await ProcessClientMessages(newClient, clientKey, _cts.Token);
            }
            catch (Exception ex)
            {
                WriteLog($"处理新连接时发生错误: {ex.Message}", ex);
                SafeCloseClient(newClient);
            }
        }

        /// <summary>
        /// Rethrows send errors so HandleNewConnection can close the client. It returns without
        /// sending when the endpoint text is unavailable.
        /// </summary>
        private async Task SendInitialState(TcpClient client)
        {
            try
            {
                string? clientEndPoint = client.Client?.RemoteEndPoint?.ToString();
                if (string.IsNullOrEmpty(clientEndPoint)) return;

                WriteLog($"准备向客户端 {clientEndPoint} 发送初始状态");
                var initialState = new { type = "server_status", status = "connected", timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };

                var stream = client.GetStream();
                using var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                await writer.WriteLineAsync(JsonConvert.SerializeObject(initialState));
                WriteLog($"向客户端 {clientEndPoint} 发送初始状态成功");
            }
            catch (Exception ex) { WriteLog("发送初始状态时发生错误", ex); throw; }
        }

        /// <summary>
        /// Sends one heartbeat_request line with a Unix millisecond timestamp; errors are logged
        /// and rethrown.
        /// </summary>
        private async Task SendHeartbeatRequest(TcpClient client)
        {
            try
            {
                var heartbeatRequest = new { type = "heartbeat_request", timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                var stream = client.GetStream();
                using var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                await writer.WriteLineAsync(JsonConvert.SerializeObject(heartbeatRequest));
                await stream.FlushAsync();
            }
            catch (Exception ex) { var clientEndPoint = client.Client?.RemoteEndPoint?.ToString() ?? "未知"; WriteLog($"发送心跳请求到客户端 {clientEndPoint} 失败: {ex.Message}"); throw; }
        }

        private bool IsConnectionActive(TcpClient client) => CheckConnection(client);

        /// <summary>
        /// A client passes only if it is connected, has an endpoint, has a heartbeat entry younger
        /// than HEART_TIMEOUT, and its socket reports writable within a 1000-microsecond Poll. Any
        /// exception counts as a failed check.
        /// </summary>
        private bool CheckConnection(TcpClient client)
        {
            try
            {
                if (client?.Client == null || !client.Connected) return false;

                var clientKey = client.Client.RemoteEndPoint?.ToString();
                if (string.IsNullOrEmpty(clientKey)) return false;

                if (_lastHeartbeatTimes.TryGetValue(clientKey, out var lastHeartbeat))
                {
                    if ((DateTime.Now - lastHeartbeat).TotalMilliseconds > HEART_TIMEOUT) return false;
                }
                else return false;

                try { if (client.Client.Poll(1000, SelectMode.SelectWrite)) return true; } catch { return false; }

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Looks the device up and logs the outcome. It stores nothing, so callers assign
        /// _currentDevice themselves.
        /// </summary>
        private MouseDevice? GetOrUpdateCurrentDevice(uint rfid, UInt16 pid)
        {
            // A PID of 0 (set_lift_off, set_angle and get_status carry only the rfid) matches on the RFID alone.
            var device = DeviceManager.Instance.GetDevices().FirstOrDefault(d => d.RFID == rfid && (pid == 0 || d.PID == pid));
            if (device != null) WriteLog($"[设备信息] 找到匹配设备 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}");
            else WriteLog($"[设备信息] 未找到匹配设备 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}");
            return device;
        }

        /// <summary>
        /// Builds a NetworkCommand from a raw JSON string, using the type field as its name rather
        /// than the command field, and attaches _currentClient. Arrays stay as JToken, and other
        /// values follow the conversion in ProcessClientMessage, except that nested objects become
        /// their text. Parse errors are logged and rethrown.
        /// </summary>
        private NetworkCommand ParseCommand(string jsonMessage)
        {
            try
            {
                var jsonObj = JObject.Parse(jsonMessage);
                var type = jsonObj["type"]?.ToString() ?? "";
                var commandType = jsonObj["command"]?.ToString();
                var parameters = new Dictionary<string, object>();
                var jsonParams = jsonObj["params"] as JObject;
                if (jsonParams != null)
                {
                    foreach (var prop in jsonParams.Properties())
                    {
                        if (prop.Name == "levels" && prop.Value.Type == JTokenType.Array) parameters[prop.Name] = prop.Value;
                        else parameters[prop.Name] = prop.Value.Type switch { JTokenType.String => prop.Value.ToString(), JTokenType.Integer => (int)prop.Value, JTokenType.Boolean => (bool)prop.Value, JTokenType.Array => prop.Value, _ => prop.Value.ToString() };
                    }
                }

                var command = new NetworkCommand(type) { Parameters = parameters, Client = _currentClient };
                var jsonSettings = new JsonSerializerSettings { Formatting = Newtonsoft.Json.Formatting.Indented };
                WriteLog($"收到客户端 {GetClientEndPoint(command.Client)} 命令: {command.Type}, 参数: {JsonConvert.SerializeObject(parameters, jsonSettings)}");
                return command;
            }
            catch (Exception ex) { WriteLog($"[错误] 解析命令失败: {ex.Message}"); throw; }
        }

        /// <summary>
        /// Requires rfid, pid, rate and lod. The device must exist and be connected, and its handle
        /// is opened and then closed in the finally block, including on the early return for an
        /// unsupported lod. The rate is written before the lift-off value. Each successful write
        /// updates its config field even if the other write fails, in which case the reply is the
        /// error text.
        /// </summary>
        private async Task HandlePollingRateCommand(NetworkCommand command)
        {
            try
            {
                string rfidStr = command.Parameters["rfid"]?.ToString() ?? "";
                string pidStr = command.Parameters["pid"]?.ToString() ?? "";
                int rate = Convert.ToInt32(command.Parameters["rate"]);
                int lod = Convert.ToInt32(command.Parameters["lod"]);
                uint rfid = Convert.ToUInt32(rfidStr, 16);
                UInt16 pid = Convert.ToUInt16(pidStr.Replace("0x", ""), 16);
                WriteLog($"设置回报率和LOD - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}, Rate: {rate}Hz, LOD: {lod}");

                _currentRFID = rfid;
                _currentPID = pid;
                _currentDevice = GetOrUpdateCurrentDevice(rfid, pid);

                if (_currentDevice == null) { WriteLog($"[设备信息] 未找到匹配设备 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}"); HandleErrorResponse(command, $"未找到设备 (RFID: 0x{rfid:X8}, PID: 0x{pid:X4})"); return; }
                if (!_currentDevice.IsConnected) { WriteLog($"[设备信息] 设备未连接 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}"); HandleErrorResponse(command, $"设备未连接 (RFID: 0x{rfid:X8}, PID: 0x{pid:X4})"); return; }

                var hid = new HIDWrapper();
                var handle = hid.OpenDeviceDirectly(_currentDevice.DevicePath);
                if (handle == IntPtr.Zero) { HandleErrorResponse(command, "打开设备失败"); return; }

                try
                {
                    hid.DirectHandle = handle;
                    NativeDriver.SetDeviceHandle(handle);
                    NativeDriver.SetWirelessState(_currentDevice.IsWireless);

                    // lod values 1 and 2 map to the same device values, 0 maps to 7, and anything
                    // else gives 0, which is rejected before any write.
                    byte lodParam = LodToMouseParam(lod);
                    if (lodParam == 0) { WriteLog($"无效的LOD值: {lod}mm"); HandleErrorResponse(command, "polling_LOD Failed"); return; }

                    bool success = true;
                    if (!hid.SetPollingRate(_currentDevice, rate)) { WriteLog($"设置回报率失败 - Rate: {rate}Hz"); success = false; } else { _currentDevice.Config.PollingRate = rate; WriteLog($"设置回报率成功 - Rate: {rate}Hz"); }
                    // The config keeps the client's lod value (0, 1 or 2), not the mapped device
                    // byte.
                    if (!hid.SetLiftOff(_currentDevice, lodParam)) { WriteLog($"设置LOD失败 - LOD: {lod}mm (参数: 0x{lodParam:X2})"); success = false; } else { _currentDevice.Config.LiftOffHeight = lod; WriteLog($"设置LOD成功 - LOD: {lod}mm (参数: 0x{lodParam:X2})"); }

                    if (success) HandleSuccessResponse(command, "polling_LOD OK"); else HandleErrorResponse(command, "polling_LOD Failed");
                }
                finally { hid.CloseDevice(handle); }
            }
            catch (Exception ex) { WriteLog($"设置回报率和LOD异常: {ex.Message}", ex); HandleErrorResponse(command, "polling_LOD Failed"); }
        }

        /// <summary>
        /// Turns a client lod value into the byte sent to the device; 0 marks an unsupported value
        /// for the caller.
        /// </summary>
        private byte LodToMouseParam(int lod)
        {
            switch (lod)
            {
                case 1: return 1;
                case 2: return 2;
                case 0: return 7;
                default: return 0;
            }
        }

        /// <summary>
        /// Maps device values to numbers: 1 becomes 1.0, 2 becomes 2.0, 7 becomes 0.7 and anything
        /// else becomes 0.
        /// </summary>
        private double MouseParamToLod(int param)
        {
            switch (param)
            {
                case 1: return 1.0;
                case 2: return 2.0;
                case 7: return 0.7;
                default: return 0;
            }
        }

        /// <summary>
        /// Needs ms_enabled, sleep_time, sensor_angle and line_correction. Each is read as text and
        /// parsed, so a JSON true arrives as the bool true with text "True", which bool.TryParse
        /// accepts, and an integer 30 becomes "30". A value that does not parse returns a specific
        /// error, and a missing key throws into the catch. The four writes run in order on one
        /// opened handle, and each successful write updates its config field.
        /// </summary>
        private async Task HandleAdvancedSettingsCommand(NetworkCommand command)
        {
            try
            {
                string rfidStr = command.Parameters["rfid"]?.ToString() ?? "";
                string pidStr = command.Parameters["pid"]?.ToString() ?? "";

                if (!bool.TryParse(command.Parameters["ms_enabled"]?.ToString(), out bool msEnabled)) { WriteLog("[高级设置] Motion Sync 参数无效"); HandleErrorResponse(command, "Motion Sync 参数无效"); return; }
                if (!int.TryParse(command.Parameters["sleep_time"]?.ToString(), out int sleepTime)) { WriteLog("[高级设置] 休眠时间参数无效"); HandleErrorResponse(command, "休眠时间参数无效"); return; }
                if (!int.TryParse(command.Parameters["sensor_angle"]?.ToString(), out int sensorAngle)) { WriteLog("[高级设置] 传感器角度参数无效"); HandleErrorResponse(command, "传感器角度参数无效"); return; }
                if (!bool.TryParse(command.Parameters["line_correction"]?.ToString() , out bool lineCorrection)) { WriteLog("[高级设置] 直线校准参数无效"); HandleErrorResponse(command, "直线校准参数无效"); return; }

                uint rfid;
                UInt16 pid;
                // rfid and pid are checked here, after the four settings, so a bad identifier is
                // reported only when every setting parsed.
                try { rfid = Convert.ToUInt32(rfidStr, 16); pid = Convert.ToUInt16(pidStr.Replace("0x", ""), 16); }
                catch (Exception ex) { WriteLog($"[高级设置] 设备标识转换失败: {ex.Message}"); HandleErrorResponse(command, "设备标识无效"); return; }

                WriteLog($"设置高级参数 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}, " + $"MotionSync: {msEnabled}, SleepTime: {sleepTime}, LineCorrection: {lineCorrection}");

                var device = GetOrUpdateCurrentDevice(rfid, pid);
                if (device == null || !device.IsConnected) { HandleErrorResponse(command, "设备未连接"); return; }

                var hid = new HIDWrapper();
                var handle = hid.OpenDeviceDirectly(device.DevicePath);
                if (handle == IntPtr.Zero) { HandleErrorResponse(command, "打开设备失败"); return; }

                try
                {
                    NativeDriver.SetWirelessState(device.IsWireless);
                    hid.DirectHandle = handle;
                    NativeDriver.SetDeviceHandle(handle);
                    bool success = true;

                    if (!hid.SetMotionSync(device, msEnabled)) { WriteLog($"设置 MotionSync 失败: {msEnabled}"); success = false; } else { device.Config.MotionSync = msEnabled; }

                    // sleep_time is narrowed to ushort, so 70000 wraps to 4464 in the default
                    // unchecked context. The write goes through NativeDriver with no device
                    // argument, after SetDeviceHandle registered the handle above.
                    var sleepData = new NativeDriver.HtsSleep { sleep_time = (ushort)sleepTime };
                    if (!NativeDriver.hts_set_get_sleep(false, ref sleepData)) { WriteLog($"设置休眠时间失败: {sleepTime}"); success = false; } else { device.Config.SleepTime = sleepTime; }

                    // line_correction is sent through SetAngle as 1 or 0 and stored in
                    // Config.Angle.
                    if (!hid.SetAngle(device, lineCorrection ? 1 : 0)) { WriteLog($"设置直线校准失败: {lineCorrection}"); success = false; } else { device.Config.Angle = lineCorrection ? 1 : 0; }
                    // A sensor-angle failure does not change the reply; it stores 0 instead of the
                    // requested value.
                    if (!hid.SetSensorAngle(device, sensorAngle)) { sensorAngle = 0; device.Config.SensorAngle = sensorAngle; } else { device.Config.SensorAngle = sensorAngle; }

                    if (success) { device.NotifyConfigChanged(); HandleSuccessResponse(command, "高级设置更新成功"); }
                    else { HandleErrorResponse(command, "部分设置更新失败"); }
                }
                finally { hid.CloseDevice(handle); }
            }
            catch (Exception ex) { WriteLog($"设置高级参数时发生错误: {ex.Message}", ex); HandleErrorResponse(command, $"设置失败: {ex.Message}"); }
        }

        /// <summary>
        /// Public push of the same dev_list_resp payload that HandleDeviceListRequest sends; errors
        /// are only logged.
        /// </summary>
        public void BroadcastDeviceList()
        {
            try
            {
                var devices = DeviceManager.Instance.GetDevices();
                WriteLog($"[设备列表] 找到 {devices.Count} 个设备");
                var response = new { type = "dev_list_resp", status = "success", crc32 = "crc32", devices = devices.Select(d => new { vid = $"0x{d.VID:X4}", pid = $"0x{d.PID:X4}", rfid = $"{d.RFID:X8}", name = d.Name, status = d.IsConnected ? "online" : "offline", connection = d.IsWireless ? "wireless" : "wired" }).ToList() };
                BroadcastMessage(JsonConvert.SerializeObject(response)); WriteLog("[设备列表] 已广播设备列表更新");
            }
            catch (Exception ex) { WriteLog($"[错误] 广播设备列表失败: {ex.Message}"); }
        }

        /// <summary>
        /// Requires rfid and pid, opens the device, registers its handle with NativeDriver and
        /// calls hts_set_default on a new NativeDriver object. The finally block calls
        /// HIDWrapper.DisconnectDevice for the device instead of CloseDevice(handle) as the other
        /// handlers do. The stored config is not changed here.
        /// </summary>
        private void HandleFactoryReset(NetworkCommand command)
        {
            try
            {
                string rfidStr = command.Parameters["rfid"]?.ToString() ?? "";
                string pidStr = command.Parameters["pid"]?.ToString() ?? "";
                uint rfid = Convert.ToUInt32(rfidStr, 16);
                UInt16 pid = Convert.ToUInt16(pidStr.Replace("0x", ""), 16);
                WriteLog($"[恢复出厂] 开始处理 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}");

                var device = GetOrUpdateCurrentDevice(rfid, pid);
                if (device == null || !device.IsConnected) { HandleErrorResponse(command, "设备未连接"); return; }

                var hid = new HIDWrapper();
                var handle = hid.OpenDeviceDirectly(device.DevicePath);
                if (handle == IntPtr.Zero) { HandleErrorResponse(command, "打开设备失败"); return; }

                try
                {
                    hid.DirectHandle = handle;
                    NativeDriver.SetDeviceHandle(handle);
                    var nativeDriver = new NativeDriver();
                    if (nativeDriver.hts_set_default()) { WriteLog($"[恢复出厂] 设备重置成功 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}"); HandleSuccessResponse(command, "恢复出厂设置成功"); }
                    else { WriteLog($"[恢复出厂] 设备重置失败 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}"); HandleErrorResponse(command, "恢复出厂设置失败"); }
                }
                finally { hid.DisconnectDevice(device); }
            }
            catch (Exception ex)
            {
                WriteLog($"[恢复出厂] 处理异常: {ex.Message}", ex);
                HandleErrorResponse(command, "恢复出厂设置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Marks the device disconnected before passing it to the _hidWrapper field; failures are
        /// logged at Error level.
        /// </summary>
        private void DisconnectDevice(MouseDevice device)
        {
            try { device.IsConnected = false; _hidWrapper.DisconnectDevice(device); }
            catch (Exception ex) { Logger.Log(Logger.LogLevel.Error, "断开设备连接失败", ex); }
        }

        /// <summary>
        /// Timer callback, run every 15 s. Any listed client whose last heartbeat is older than
        /// HEART_TIMEOUT is disconnected at once, without the loss counting of StartHeartbeatTask.
        /// Example: a heartbeat at 0 s and a tick at 16 s close the client on that tick. Clients
        /// with no heartbeat entry are skipped, and each client is handled in its own try, so one
        /// failure does not stop the pass.
        /// </summary>
        private void CheckHeartbeatTimeout()
        {
            try
            {
                List<TcpClient> clients;
                lock (_clients) { clients = _clients.ToList(); }
                foreach (var client in clients)
                {
                    try
                    {
                        if (client == null) continue;
                        var clientKey = client.Client?.RemoteEndPoint?.ToString();
                        if (string.IsNullOrEmpty(clientKey)) continue;

                        if (_lastHeartbeatTimes.TryGetValue(clientKey, out var lastHeartbeat))
                        {
                            if ((DateTime.Now - lastHeartbeat).TotalMilliseconds > HEART_TIMEOUT)
                            {
                                WriteLog($"客户端 {clientKey} 心跳超时，断开连接");
                                // Status is recomputed after each removal, so the event with false
                                // fires on the tick that removes the last client.
                                try { DisconnectClient(client); UpdateConnectionStatus(); }
                                catch (SocketException) { WriteLog($"客户端 {clientKey} 断开连接时发生Socket异常，可能已断开"); }
                                catch (IOException) { WriteLog($"客户端 {clientKey} 断开连接时发生IO异常，可能已断开"); }
                                catch (Exception ex) { WriteLog($"断开客户端 {clientKey} 连接时发生错误: {ex.Message}"); }
                            }
                        }
                    }
                    catch (Exception ex) { WriteLog($"检查客户端心跳时发生错误: {ex.Message}"); }
                }
            }
            catch (Exception ex) { WriteLog($"心跳超时检查时发生未预期的错误: {ex.Message}"); }
        }

        /// <summary>
        /// Sets the state directly from the argument and raises the event on a change, without the
        /// list scan or the re-entry guard of the parameterless version.
        /// </summary>
        private void UpdateConnectionStatus(bool isConnected)
        {
            if (_lastConnectionStatus != isConnected)
            {
                _lastConnectionStatus = isConnected;
                _connectionState = isConnected ? ConnectionState.Connected : ConnectionState.Disconnected;
                OnConnectionStatusChanged(isConnected);
                WriteLog($"连接状态更新: {_connectionState}");
            }
        }

        /// <summary>
        /// Closes the stream if the client is still connected, then closes the client and unlists
        /// it in nested finally blocks, so removal from _clients happens even when a close throws.
        /// Heartbeat entries are left for HandleClientAsync to remove.
        /// </summary>
        private void DisconnectClient(TcpClient client)
        {
            if (client == null) return;
            string clientKey = "未知";
            try
            {
                clientKey = client.Client?.RemoteEndPoint?.ToString() ?? "未知";
                WriteLog($"准备断开客户端 {clientKey} 连接");
                try { if (client.Connected && client.GetStream() != null) { try { client.GetStream().Close(); } catch (SocketException) { } catch (IOException) { } catch (ObjectDisposedException) { } catch (Exception gex) { WriteLog($"关闭客户端 {clientKey} 流时发生错误: {gex.Message}"); } } }
                finally { try { try { client.Close(); } catch (Exception fex) { WriteLog($"关闭客户端 {clientKey} 连接时发生错误: {fex.Message}"); } } finally { lock (_clients) { _clients.Remove(client); WriteLog($"客户端 {clientKey} 已从列表中移除，当前连接数: {_clients.Count}"); } } }
            }
            catch (Exception ex) { WriteLog($"清理客户端连接时发生错误: {ex.Message}"); }
        }

        /// <summary>
        /// Reads the battery from the device through a new HIDWrapper. If that read throws,
        /// including an SEHException from native code, the cached BatteryLevel and IsCharging of
        /// the device object are returned. An unknown device gives (0, false).
        /// </summary>
        public (int batteryLevel, bool isCharging) GetBatteryInfo(uint rfid, ushort pid)
        {
            try
            {
                WriteLog($"获取设备电池信息 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}");
                var device = DeviceManager.Instance.GetDevice(rfid, pid);
                if (device == null) { WriteLog($"获取电池信息失败：找不到设备 - RFID: 0x{rfid:X8}, PID: 0x{pid:X4}"); return (0, false); }

                try { var hidWrapper = new HIDWrapper(); var batteryInfo = hidWrapper.GetBatteryInfo(device); WriteLog($"电池状态: {(batteryInfo.isCharging ? "充电中" : "未充电")}, 电量: {batteryInfo.batteryLevel}%"); return batteryInfo; }
                catch (SEHException sehEx) { WriteLog($"获取电池信息时发生SEH异常: {sehEx.Message}, 将返回缓存的电池信息", sehEx); }
                catch (Exception ex) { WriteLog($"获取电池信息时发生错误: {ex.Message}", ex); }

                WriteLog($"返回设备缓存的电池信息 - 电量: {device.BatteryLevel}%, 充电状态: {(device.IsCharging ? "充电中" : "未充电")}");
                return (device.BatteryLevel, device.IsCharging);
            }
            catch (Exception ex) { WriteLog($"获取电池信息的整个过程发生严重错误: {ex.Message}", ex); return (0, false); }
        }

        /// <summary>
        /// Task-returning handler shape; _commandHandlers holds Action&lt;NetworkCommand&gt;
        /// entries instead.
        /// </summary>
        public delegate Task CommandHandler(NetworkCommand command);

        private enum CommandType
        {
            SetDPI = 0,
            GetDeviceInfo = 1,
            GetBattery = 2,
            GetVersion = 3,
            SetConfig = 4
        }

        /// <summary>
        /// Values for _connectionState; UpdateConnectionStatus keeps Connecting while no client is
        /// connected.
        /// </summary>
        public enum ConnectionState
        {
            Disconnected = 0,
            Connecting = 1,
            Connected = 2,
            Reconnecting = 3
        }

        /// <summary>
        /// Values for _deviceState: Online while clients are attached, Offline after the last one
        /// leaves or after StopServer, and Error when HandleClientAsync catches an unexpected
        /// exception.
        /// </summary>
        public enum DeviceState
        {
            Offline = 0,
            Online = 1,
            Busy = 2,
            Error = 3
        }
    }
}
