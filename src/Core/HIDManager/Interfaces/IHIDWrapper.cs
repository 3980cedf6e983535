/*
 * Lists the HID operations the rest of the program uses: scanning, connecting, reading and writing
 * some settings, and raw handle access. GetVersion and GetCurrentConfig take no device and act on
 * whichever mouse the driver last selected.
 */
using System;
using System.Collections.Generic;
using WinMouse.Core.HIDManager.Device;
using WinMouse.Models;

namespace WinMouse.Core.HIDManager.Interfaces
{
    public interface IHIDWrapper : IDisposable
    {
        List<HidDevice> ScanDevices();
        bool ConnectDevice(MouseDevice device);
        bool GetConnectState(MouseDevice device, out int state);
        bool InitializeDevice(MouseDevice device);
        string GetVersion();
        MouseConfig GetCurrentConfig();
        (int X, int Y)? GetCurrentDPI(MouseDevice device);
        bool SetDPI(MouseDevice device, int x, int y);
        bool SetDebounce(MouseDevice device, HtsDebounce debounce);
        bool SetLiftOff(MouseDevice device, int height);
        bool SetAngle(MouseDevice device, int angle);
        IntPtr OpenDeviceDirectly(string devicePath);
        void CloseDevice(IntPtr handle);
        HtsDebounce? GetDebounceDirectly(IntPtr handle);
        void Cleanup();
    }
}
