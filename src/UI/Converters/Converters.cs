/*
 * Two one-way WPF value converters that turn a bool into fixed Chinese connection text or into
 * Visible/Collapsed.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using WinMouse.Core.Localization;

namespace WinMouse.UI.Converters
{
    public class ConnectedStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed bool; null or any other type throws from the cast.
            bool isConnected = (bool)value;
            return isConnected ? "已连接" : "未连接";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throwing here means these converters only work in one-way bindings.
            throw new NotSupportedException();
        }
    }

    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed, unlike Hidden, removes the element from layout, so it takes no space.
            return (bool)value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
