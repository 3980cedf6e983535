/*
 * Exercises DeviceManager and HIDWrapper against the two mice the tests expect: PID 0x5408,
 * wireless, and 0x5917, wired. Both are fetched with the statically imported Mouse helper. The
 * tests check naming, wireless detection and settings reads. They also check that each operation
 * reaches the mouse it names, even though the driver keeps a single current handle.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WinMouse.Core.HIDManager;
using WinMouse.Models;
using Xunit;
using static WinMouse.Tests.TestSetup;

namespace WinMouse.Tests
{
    public class DeviceLayerTests
    {
        [Fact]
        public void ScanAndConnect_FindsEachMouseWithItsNameModeAndSettings()
        {
            var devices = DeviceManager.Instance.GetDevices();

            Assert.Equal(2, devices.Count);
            var wireless = Mouse(0x5408);
            var wired = Mouse(0x5917);
            Assert.Equal("HTS Plus Mouse", wireless.Name);
            Assert.Equal("HSK Plus 8K Mouse", wired.Name);
            Assert.True(wireless.IsWireless);
            Assert.False(wired.IsWireless);
            Assert.All(devices, d =>
            {
                Assert.True(d.IsConnected);
                Assert.Contains("mi_02", d.DevicePath);
                Assert.NotEqual(0u, d.RFID);
                // The expected version ends with the PID's low byte, so 0x5408 gives "1.0.8" and
                // 0x5917 gives "1.0.23".
                Assert.Equal("1.0." + (d.PID & 0xFF), d.Version);
                Assert.Equal(7, d.Config.DPIStages.Length);
                Assert.Equal(5, d.Config.ValidDPILevels);
            });
            Assert.NotEqual(wireless.RFID, wired.RFID);

            // A fresh read, as the hot-plug path does, gives the mouse's own scroll debounce.
            var hid = new HIDWrapper();
            // With DirectHandle unset, this wrapper uses the wired mouse's own Mouse_Handle. Mode
            // 0x43 should read back as "C".
            Assert.True(hid.SetWheelDebounce(wired, new HtsDebounce { scrollDebounce = 20, scrollMode = 0x43 }));
            Assert.True(hid.InitializeDevice(wired));
            Assert.Equal(("C", 20), (wired.Config.ScrollDebounceMode, wired.Config.ScrollDebounceTime));
        }

        [Fact]
        public async Task SetDPI_ChangesOnlyThatMouse()
        {
            var mouse = Mouse(0x5408);
            var other = Mouse(0x5917);
            var otherBefore = DeviceManager.Instance.GetCurrentDPI(other);

            Assert.True(await DeviceManager.Instance.SetDPI(mouse, 1234, 2345));

            Assert.Equal((1234, 2345), DeviceManager.Instance.GetCurrentDPI(mouse));
            // The other mouse's DPI must be unchanged, which shows the write reached only the
            // mouse it named.
            Assert.Equal(otherBefore, DeviceManager.Instance.GetCurrentDPI(other));
        }

        [Fact]
        public async Task SetDebounce_IsReadBackDirectly_AndKeepsTheScrollFields()
        {
            var mouse = Mouse(0x5917);
            var hid = new HIDWrapper();
            // This handle is opened apart from the device's own, so the read-back does not depend
            // on which mouse is selected.
            var handle = hid.OpenDeviceDirectly(mouse.DevicePath);
            var before = hid.GetDebounceDirectly(handle).Value;

            var debounce = new HtsDebounce { DC_Bef = 9, DC_Aft = 40, Up_Bef = 20, Up_Aft = 30, scrollDebounce = 99 };
            Assert.True(await DeviceManager.Instance.SetDebounce(mouse, debounce));

            var read = hid.GetDebounceDirectly(handle).Value;
            // Closed before the assertions, so a failing check cannot leave it open.
            hid.CloseDevice(handle);
            Assert.Equal((9, 40, 20, 30), (read.DC_Bef, read.DC_Aft, read.Up_Bef, read.Up_Aft));
            // The scrollDebounce of 99 passed in must not reach the mouse.
            Assert.Equal(before.scrollDebounce, read.scrollDebounce);
        }

        [Fact]
        public async Task Disconnect_DropsTheMouseFromTheList_UntilItConnectsAgain()
        {
            var mouse = Mouse(0x5917);

            DeviceManager.Instance.DisconnectDevice(mouse);
            Assert.DoesNotContain(mouse, DeviceManager.Instance.GetDevices());

            // Reconnecting is awaited and must put the same object back in the list.
            Assert.True(await DeviceManager.Instance.ConnectDevice(mouse));
            Assert.Contains(mouse, DeviceManager.Instance.GetDevices());
        }

        [Fact]
        public void BadPath_GivesNoHandle_AndNoDebounce()
        {
            var hid = new HIDWrapper();

            // A path for PID 0000 should open nothing, and a read with a zero handle should give
            // null.
            Assert.Equal(IntPtr.Zero, hid.OpenDeviceDirectly(@"\\?\hid#vid_33e4&pid_0000&mi_02#missing"));
            Assert.Null(hid.GetDebounceDirectly(IntPtr.Zero));
        }

        [Fact]
        public void GetBatteryInfo_ReadsTheMouseAsked_NotTheLastOneUsed()
        {
            var wireless = Mouse(0x5408);
            var wired = Mouse(0x5917);

            // Each DPI read leaves the other mouse selected in the driver. The battery values, 90
            // unplugged and 80 charging, therefore show that GetBatteryInfo reselects the mouse it
            // is given.
            DeviceManager.Instance.GetCurrentDPI(wired);
            Assert.Equal((90, false), DeviceManager.Instance.GetBatteryInfo(wireless));
            DeviceManager.Instance.GetCurrentDPI(wireless);
            Assert.Equal((80, true), DeviceManager.Instance.GetBatteryInfo(wired));
        }
    }
}
