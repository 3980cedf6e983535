/*
 * Swaps a WPF window for a Windows Forms tray icon and back again. The icon stays hidden until
 * MinimizeToTray, and a double-click on it shows, restores and focuses the window.
 */
using System;
using System.Drawing;
using System.Windows;
using WinForm = System.Windows.Forms;

namespace WinMouse.Core.UI
{
    /// <summary>
    /// 最小化到系统托盘：隐藏窗口并显示托盘图标，双击图标恢复窗口
    /// </summary>
    public class TrayIconManager : IDisposable
    {
        private readonly Window _window;
        private readonly WinForm.NotifyIcon _notifyIcon;

        public TrayIconManager(Window window)
        {
            _window = window;
            // The icon is read from the application's Resources/logo.ico through a pack URI. The
            // tooltip copies the window title once, here.
            var iconStream = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Resources/logo.ico", UriKind.Absolute)).Stream;
            _notifyIcon = new WinForm.NotifyIcon
            {
                Icon = new Icon(iconStream),
                Text = window.Title,
                Visible = false
            };
            _notifyIcon.DoubleClick += (s, e) => RestoreFromTray();
        }

        public void MinimizeToTray()
        {
            _window.Hide();
            _notifyIcon.Visible = true;
        }

        private void RestoreFromTray()
        {
            _window.Show();
            // Setting Normal after Show undoes any minimized state the window had when it was
            // hidden.
            _window.WindowState = WindowState.Normal;
            _window.Activate();
            _notifyIcon.Visible = false;
        }

        public void Dispose()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }
}
