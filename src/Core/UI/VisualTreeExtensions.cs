/*
 * Adds an ancestor search for WPF elements; the start element itself is returned if it is already
 * a T.
 */
using System.Windows;
using System.Windows.Media;

namespace WinMouse.Core.UI
{
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// 沿可视树向上查找第一个T类型的父元素，找不到返回null
        /// </summary>
        public static T FindVisualParent<T>(this DependencyObject child) where T : DependencyObject
        {
            var current = child;
            while (current != null && current is not T)
            {
                // Non-visual elements such as content elements have no visual parent, so their
                // logical parent is used instead.
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return current as T;
        }
    }
}
