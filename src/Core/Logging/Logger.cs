/*
 * Appends timestamped, level-tagged lines to a per-day text file under the user's roaming
 * application data folder, holding a lock around each file write so concurrent callers don't
 * interleave. Failed writes fall back to a file of the same name in the temp folder, and Log
 * swallows any further failure, so callers get no exception from it. Initialize creates the folder
 * and logs startup, and CleanupOldLogs and OpenLogFolder work on the same folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WinMouse.Core.Logging
{
    public static class Logger
    {
        private static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BelbeLix Driver",
            "Logs"
        );
        /// <summary>
        /// The date is taken at each write, so a process running past midnight starts a new day's file.
        /// </summary>
        private static string LogFile => Path.Combine(LogFolder, $"winmouse_{DateTime.Now:yyyyMMdd}.log");
        /// <summary>
        /// Shared by all WriteToFile calls; the emergency path in Log writes outside it.
        /// </summary>
        private static readonly object LogLock = new object();

        public enum LogLevel
        {
            Debug,
            Info,
            Warning,
            Error
        }

        public static void Initialize()
        {
            try
            {
                // 确保日志目录存在
                Directory.CreateDirectory(LogFolder);
            }
            catch (Exception ex)
            {
                // Reports to the console because the file logger may be unusable at this point.
                // The temp folder created below is the place WriteToFile and Log fall back to.
                Console.WriteLine($"初始化日志系统失败: {ex.Message}");
                // 尝试使用临时目录作为备选
                try
                {
                    var tempFolder = Path.Combine(Path.GetTempPath(), "BelbeLix Driver", "Logs");
                    Directory.CreateDirectory(tempFolder);
                }
                catch
                {
                    // 如果连临时目录都无法创建，则放弃日志功能
                }
            }
            
            // 记录应用程序启动
            Log(LogLevel.Info, $"=== 应用程序启动 === {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
            Log(LogLevel.Info, $"日志文件位置: {LogFile}");
        }

        public static void Log(LogLevel level, string message, Exception exception = null)
        {
            // Example: level Warning with message "x" gives "[yyyy-MM-dd HH:mm:ss] [Warning] x",
            // with the enum name printed as is.
            var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
            
            if (exception != null)
            {
                // Only the message and stack trace are appended; inner exceptions are not
                // included.
                logMessage += $"\n异常信息: {exception.Message}\n堆栈跟踪: {exception.StackTrace}";
            }
            
            try
            {
                // 写入日志文件
                WriteToFile(logMessage + "\n");
            }
            catch (Exception)
            {
                // 如果写入失败，尝试直接追加到文件
                try
                {
                    // Uses the same path and naming as WriteToFile's fallback, but writes without
                    // taking the lock.
                    var emergencyLogFile = Path.Combine(Path.GetTempPath(), "BelbeLix Driver", "Logs", $"winmouse_{DateTime.Now:yyyyMMdd}.log");
                    File.AppendAllText(emergencyLogFile, logMessage + "\n");
                }
                catch
                {
                    // 如果仍然无法写入，则放弃
                }
            }
        }

        private static void WriteToFile(string message)
        {
            lock (LogLock)
            {
                try
                {
                    // 确保目录存在
                    if (!Directory.Exists(LogFolder))
                    {
                        Directory.CreateDirectory(LogFolder);
                    }
                    
                    File.AppendAllText(LogFile, message);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"写入日志失败: {ex.Message}");
                    
                    // 尝试备用日志位置
                    try
                    {
                        var tempFolder = Path.Combine(Path.GetTempPath(), "BelbeLix Driver", "Logs");
                        if (!Directory.Exists(tempFolder))
                        {
                            Directory.CreateDirectory(tempFolder);
                        }
                        // Like LogFile, this date is computed per write, so fallback logs also
                        // roll over daily.
                        var tempLogFile = Path.Combine(tempFolder, $"winmouse_{DateTime.Now:yyyyMMdd}.log");
                        File.AppendAllText(tempLogFile, message);
                    }
                    catch
                    {
                        // 如果备用位置也无法写入，则放弃
                    }
                }
            }
        }

        public static void CleanupOldLogs(int daysToKeep = 30)
        {
            try
            {
                // Example: with the default 30 days, a file created more than 30 days before now
                // is deleted. The file's creation time decides this, not the date in its name.
                var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
                // Throws if the folder does not exist. Any exception, including one from a single
                // Delete, ends the loop, and the outer catch only reports it to the console.
                var files = Directory.GetFiles(LogFolder, "winmouse_*.log");
                
                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.CreationTime < cutoffDate)
                    {
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"清理日志文件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns today's file name, which may not exist yet if nothing has been written today.
        /// </summary>
        public static string GetLogFilePath()
        {
            return LogFile;
        }

        public static void OpenLogFolder()
        {
            try
            {
                // 确保目录存在
                if (!Directory.Exists(LogFolder))
                {
                    Directory.CreateDirectory(LogFolder);
                }
                
                // 使用explorer.exe打开文件夹
                Process.Start("explorer.exe", LogFolder);
            }
            catch (Exception)
            {
            }
        }
    }
} 
