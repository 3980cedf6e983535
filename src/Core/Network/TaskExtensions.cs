/*
 * Adds await helpers for tasks. One makes a wait abandonable through a cancellation token. The
 * others turn a cancellation into a false result, and log and rethrow any other failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WinMouse.Core.Network
{
    public static class TaskExtensions
    {
        /// <summary>
        /// 为Task添加取消支持的扩展方法
        /// </summary>
        /// <typeparam name="T">任务返回类型</typeparam>
        /// <param name="task">要等待的任务</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>任务结果</returns>
        /// <exception cref="OperationCanceledException">操作被取消时抛出</exception>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            // A placeholder completion source stands in for the token: the registration completes
            // it on cancellation, and WhenAny races it against the real task.
            var tcs = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                // When cancellation wins, the call throws while the awaited task keeps running,
                // and its later result or fault is not observed here. With an already cancelled
                // token, the callback runs inside Register, so this throws at once.
                if (task != await Task.WhenAny(task, tcs.Task))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
            // The task has already finished, so this returns its result or rethrows its own
            // exception.
            return await task;
        }

        /// <summary>
        /// 安全地等待Task完成，捕获可能的异常
        /// </summary>
        /// <param name="task">要等待的任务</param>
        /// <param name="logAction">可选的日志记录操作</param>
        /// <returns>如果任务成功完成返回true，否则返回false</returns>
        public static async Task<bool> SafeWaitAsync(this Task task, Action<Exception>? logAction = null)
        {
            try
            {
                // In both overloads, every cancellation returns false after logging. Other
                // exceptions are logged and rethrown, so true means the task completed normally.
                await task;
                return true;
            }
            catch (TaskCanceledException ex)
            {
                logAction?.Invoke(ex);
                return false;
            }
            catch (OperationCanceledException ex)
            {
                logAction?.Invoke(ex);
                return false;
            }
            catch (Exception ex)
            {
                logAction?.Invoke(ex);
                throw;
            }
        }

        /// <summary>
        /// 安全地等待Task完成并返回结果，捕获可能的异常
        /// </summary>
        /// <typeparam name="T">任务返回类型</typeparam>
        /// <param name="task">要等待的任务</param>
        /// <param name="logAction">可选的日志记录操作</param>
        /// <returns>如果任务成功完成返回true，否则返回false</returns>
        public static async Task<bool> SafeWaitAsync<T>(this Task<T> task, Action<Exception>? logAction = null)
        {
            try
            {
                await task;
                return true;
            }
            catch (TaskCanceledException ex)
            {
                logAction?.Invoke(ex);
                return false;
            }
            catch (OperationCanceledException ex)
            {
                logAction?.Invoke(ex);
                return false;
            }
            catch (Exception ex)
            {
                logAction?.Invoke(ex);
                throw;
            }
        }
    }
} 
