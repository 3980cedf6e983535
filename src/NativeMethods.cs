/*
 * Declares two user32 calls, one to show a window and one to bring it to the foreground.
 */
using System;
using System.Runtime.InteropServices;

namespace WinMouse
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
