/*
 * Wraps an action and an optional predicate as a bindable ICommand. Execute calls the action with
 * the parameter, and CanExecute asks the predicate, or returns true when there is none.
 */
using System;
using System.Windows.Input;

namespace WinMouse.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            // A null action is rejected at construction, so Execute never needs a null check.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// Nothing in this class raises the event automatically. Callers invoke this method after
        /// the state the predicate reads has changed, so bound controls re-query CanExecute.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
