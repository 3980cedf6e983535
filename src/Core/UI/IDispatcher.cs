/*
 * Runs work on the UI thread through an interface; WPFDispatcher forwards both methods to a WPF
 * Dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace WinMouse.Core.UI
{
    /// <summary>
    /// 把操作封送到UI线程
    /// </summary>
    public interface IDispatcher
    {
        void Invoke(Action action);

        /// <summary>
        /// 返回的Task在传入函数的Task完成时才完成
        /// </summary>
        Task InvokeAsync(Func<Task> function);
    }

    public class WPFDispatcher : IDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public WPFDispatcher(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public void Invoke(Action action)
        {
            _dispatcher.Invoke(action);
        }

        public Task InvokeAsync(Func<Task> function)
        {
            // Dispatcher.InvokeAsync yields an operation whose Task is a Task of Task. Unwrap
            // turns it into one task that ends when the inner task does.
            return _dispatcher.InvokeAsync(function).Task.Unwrap();
        }
    }
}
