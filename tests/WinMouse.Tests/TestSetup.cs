using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using WinMouse.Core.HIDManager;
using WinMouse.Models;
using Xunit;

// The driver stand-in and the singletons are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinMouse.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Points the AppData folder (config.json, logs) at a temporary folder before any test runs.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryAppData()
        {
            var folder = Path.Combine(Path.GetTempPath(), "winmouse-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }

        /// <summary>
        /// The stand-in's default mice: a wireless 0x5408 and a wired 0x5917.
        /// </summary>
        internal static MouseDevice Mouse(ushort pid)
        {
            return DeviceManager.Instance.GetDevices().Single(d => d.PID == pid);
        }

        /// <summary>
        /// Reads back what the mouse itself holds now.
        /// </summary>
        internal static MouseConfig ReadMouse(MouseDevice device)
        {
            NativeDriver.SetDeviceHandle(device.Mouse_Handle);
            return new HIDWrapper().GetCurrentConfig();
        }
    }
}
