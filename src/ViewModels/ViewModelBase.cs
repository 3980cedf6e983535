/*
 * Base class for view models. SetProperty stores a value and raises PropertyChanged only when the
 * value differs, and CallerMemberName supplies the property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WinMouse.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals treats two nulls as equal. The false result tells callers that nothing
            // changed, so no follow-up work is needed.
            if (Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
