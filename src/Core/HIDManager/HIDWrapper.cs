/*
 * Drives the mice through the native hts library, whose calls all act on one current handle. Every
 * per-device method first runs SelectDevice, which gives the driver either DirectHandle or the
 * device's Mouse_Handle, together with the device's wireless flag. ConnectDevice opens the path,
 * stores the handle on the MouseDevice and records the device so Cleanup can close it. Reads use
 * hts_set_get_X(true, ...) and writes use (false, ...). The DPI and debounce setters read the
 * current struct, change only some fields and write it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WinMouse.Core.Exceptions;
using WinMouse.Core.HIDManager.Device;
using WinMouse.Core.HIDManager.Interfaces;
using WinMouse.Core.Logging;
using WinMouse.Models;

namespace WinMouse.Core.HIDManager
{
    /// <summary>
    /// 通过鼠标驱动DLL访问鼠标。鼠标的句柄保存在 MouseDevice.Mouse_Handle 上，
    /// 所以多个实例可以操作同一只鼠标。
    /// </summary>
    public class HIDWrapper : IHIDWrapper
    {
        /// <summary>
        /// Vendor id passed to every enumeration call, so only this vendor's interfaces are listed.
        /// </summary>
        private const ushort VID = 0x33E4;

        /// <summary>
        /// 调用方设置后，操作使用这个句柄，而不是设备自己的句柄
        /// </summary>
        public IntPtr DirectHandle = IntPtr.Zero;

        // 本实例连接的设备，Cleanup 时关闭它们的句柄
        private readonly List<MouseDevice> _connectedDevices = new List<MouseDevice>();

        /// <summary>
        /// Asks the driver for index 0, 1, 2 and so on until it returns false, so a failure at
        /// index 0 gives an empty list. A PID missing from DeviceNames is named by its hex form, so
        /// 0x1234 becomes "0x1234".
        /// </summary>
        public List<HidDevice> ScanDevices()
        {
            var devices = new List<HidDevice>();
            var path = new StringBuilder(512);
            for (int i = 0; NativeDriver.hts_enum_device(i, VID, out ushort pid, path, path.Capacity); i++)
            {
                devices.Add(new HidDevice
                {
                    PID = pid,
                    Name = DeviceManager.DeviceNames.TryGetValue(pid, out var name) ? name : $"0x{pid:X4}",
                    Path = path.ToString()
                });
            }
            Logger.Log(Logger.LogLevel.Info, $"[HID] 枚举到 {devices.Count} 个接口");
            return devices;
        }

        /// <summary>
        /// Returns false without touching the device if opening fails. Otherwise the old handle is
        /// closed only after the new one is open, and the device is added to the list again on each
        /// reconnect. Still returns true when the init read fails, and IsWireless then keeps its
        /// earlier value.
        /// </summary>
        public bool ConnectDevice(MouseDevice device)
        {
            var handle = OpenDeviceDirectly(device.DevicePath);
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            // 重新连接时先关闭旧句柄
            if (device.Mouse_Handle != IntPtr.Zero)
            {
                CloseDevice(device.Mouse_Handle);
            }
            device.Mouse_Handle = handle;
            lock (_connectedDevices)
            {
                _connectedDevices.Add(device);
            }

            // hts_get_init reads from the driver's current handle, so the new handle has to be
            // selected first.
            NativeDriver.SetDeviceHandle(handle);
            var init = new HtsInit();
            if (NativeDriver.hts_get_init(ref init))
            {
                device.IsWireless = init.WL_pid == device.PID;
            }
            return true;
        }

        /// <summary>
        /// 把本次操作要用的句柄交给驱动：DirectHandle 优先，否则用设备自己的句柄
        /// </summary>
        private bool SelectDevice(MouseDevice device)
        {
            // The driver keeps one handle across calls, so this has to run before every operation.
            // Without it, the call would go to whichever mouse was selected last.
            var handle = DirectHandle != IntPtr.Zero ? DirectHandle : device.Mouse_Handle;
            if (handle == IntPtr.Zero)
            {
                Logger.Log(Logger.LogLevel.Warning, $"[HID] 设备未打开 - PID: 0x{device.PID:X4}");
                return false;
            }
            NativeDriver.SetDeviceHandle(handle);
            NativeDriver.SetWirelessState(device.IsWireless);
            return true;
        }

        public bool GetConnectState(MouseDevice device, out int state)
        {
            // The out value is set to 1 before anything can fail, so a false return still leaves 1
            // in state.
            state = 1;
            var connectState = new HtsConnectState();
            if (!SelectDevice(device) || !NativeDriver.hts_get_connect_state(ref connectState))
            {
                return false;
            }
            state = connectState.state;
            return true;
        }

        /// <summary>
        /// Runs the RFID, version and settings reads on the handle SelectDevice chose;
        /// GetCurrentConfig relies on that selection. A failed version read does not stop it:
        /// Version becomes null and SensorInfo becomes "0". A failed RFID or settings read returns
        /// false, and fields set before that point stay changed.
        /// </summary>
        public bool InitializeDevice(MouseDevice device)
        {
            var rfid = new HtsRfId();
            if (!SelectDevice(device) || !NativeDriver.hts_get_rfid(ref rfid))
            {
                return false;
            }
            device.RFID = rfid.rf_id;

            device.Version = ReadVersion(out int sensorType);
            device.SensorInfo = sensorType.ToString();

            var config = GetCurrentConfig();
            if (config == null)
            {
                return false;
            }
            device.Config = config;
            return true;
        }

        /// <summary>
        /// 读取当前句柄所指鼠标的固件版本
        /// </summary>
        public string GetVersion()
        {
            // Uses whatever handle the driver holds, so the mouse must be selected beforehand.
            return ReadVersion(out _);
        }

        /// <summary>
        /// Joins the three version parts with dots, so 1, 0 and 8 give "1.0.8". On failure it
        /// returns null and leaves sensorType at 0.
        /// </summary>
        private string ReadVersion(out int sensorType)
        {
            var version = new HtsVersion();
            sensorType = 0;
            if (!NativeDriver.hts_get_version(ref version))
            {
                return null;
            }
            sensorType = version.sensor_type;
            return $"{version.version1}.{version.version2}.{version.version3}";
        }

        /// <summary>
        /// 读取当前句柄所指鼠标的全部设置，任何一项读取失败都返回null
        /// </summary>
        public MouseConfig GetCurrentConfig()
        {
            var dpi = new HtsDpiColor();
            var debounce = new HtsDebounce();
            var angle = new HtsAngle();
            var sleep = new NativeDriver.HtsSleep();
            int lod = 0, rate = 0, motionSync = 0, sensorAngle = 0;
            // The eight reads run in this order on the current handle, and the || chain stops at
            // the first failure, so no later read is attempted.
            if (!NativeDriver.hts_set_get_dpi(true, ref dpi) ||
                !NativeDriver.hts_set_get_debounce(true, ref debounce) ||
                !NativeDriver.hts_set_get_lod(true, ref lod) ||
                !NativeDriver.hts_set_get_angle(true, ref angle) ||
                !NativeDriver.hts_set_get_rate(true, ref rate) ||
                !NativeDriver.hts_set_get_sleep(true, ref sleep) ||
                !NativeDriver.hts_set_get_motion_sync(true, ref motionSync) ||
                !NativeDriver.hts_set_get_sensor_angle(true, ref sensorAngle))
            {
                Logger.Log(Logger.LogLevel.Error, "[HID] 读取设备配置失败");
                return null;
            }

            // dpi_cur is a 1-based stage number, so a reported stage 3 gives CurrentDPIIndex 2 and
            // reads index 2 of both stage arrays.
            int current = dpi.dpi_cur - 1;
            // The ushort stage arrays are copied into new int arrays, and CurrentDPI and
            // CurrentDPIX get the same X value. The scroll mode code becomes a one-character
            // string, so 0x43 gives "C". Any nonzero motion sync counts as enabled.
            return new MouseConfig
            {
                DPIStages = dpi.dpis.Select(d => (int)d).ToArray(),
                DPIStagesY = dpi.dpisY.Select(d => (int)d).ToArray(),
                DPIColors = dpi.colors,
                ValidDPILevels = dpi.dpi_level,
                CurrentDPIIndex = current,
                CurrentDPI = dpi.dpis[current],
                CurrentDPIX = dpi.dpis[current],
                CurrentDPIY = dpi.dpisY[current],
                Debounce = debounce,
                ScrollDebounceMode = ((char)debounce.scrollMode).ToString(),
                ScrollDebounceTime = debounce.scrollDebounce,
                LiftOffHeight = lod,
                Angle = angle.angle,
                PollingRate = rate,
                SleepTime = sleep.sleep_time,
                MotionSync = motionSync != 0,
                SensorAngle = sensorAngle
            };
        }

        public (int X, int Y)? GetCurrentDPI(MouseDevice device)
        {
            var dpi = new HtsDpiColor();
            if (!SelectDevice(device) || !NativeDriver.hts_set_get_dpi(true, ref dpi))
            {
                return null;
            }
            return (dpi.dpis[dpi.dpi_cur - 1], dpi.dpisY[dpi.dpi_cur - 1]);
        }

        /// <summary>
        /// 写入 device.Config 的挡位表，X和Y写入其当前挡位，并设为鼠标的当前挡位
        /// </summary>
        public bool SetDPI(MouseDevice device, int x, int y)
        {
            var dpi = new HtsDpiColor();
            // The current struct is read first, so the fields this method does not set, such as
            // the colors and the level count, go back to the mouse unchanged.
            if (!SelectDevice(device) || !NativeDriver.hts_set_get_dpi(true, ref dpi))
            {
                return false;
            }
            var config = device.Config;
            // Copies only as many stages as both arrays hold, so stages past the shorter one keep
            // the mouse's values. The ushort cast keeps only the low 16 bits, so 70000 would
            // become 4464.
            for (int i = 0; i < dpi.dpis.Length && i < config.DPIStages.Length; i++)
            {
                dpi.dpis[i] = (ushort)config.DPIStages[i];
                dpi.dpisY[i] = (ushort)config.DPIStagesY[i];
            }
            // Converts back to 1-based, so CurrentDPIIndex 2 selects stage 3. x and y then
            // overwrite index 2 after the copy, so they win over the table's entry for that stage.
            dpi.dpi_cur = config.CurrentDPIIndex + 1;
            dpi.dpis[dpi.dpi_cur - 1] = (ushort)x;
            dpi.dpisY[dpi.dpi_cur - 1] = (ushort)y;
            return NativeDriver.hts_set_get_dpi(false, ref dpi);
        }

        /// <summary>
        /// 只写入按键防抖的四个字段，滚轮字段保持鼠标上的值
        /// </summary>
        public bool SetDebounce(MouseDevice device, HtsDebounce debounce)
        {
            var current = new HtsDebounce();
            if (!SelectDevice(device) || !NativeDriver.hts_set_get_debounce(true, ref current))
            {
                return false;
            }
            // Only the four click fields come from the argument; scroll fields in it, such as
            // scrollDebounce, are ignored.
            current.DC_Bef = debounce.DC_Bef;
            current.DC_Aft = debounce.DC_Aft;
            current.Up_Bef = debounce.Up_Bef;
            current.Up_Aft = debounce.Up_Aft;
            return NativeDriver.hts_set_get_debounce(false, ref current);
        }

        /// <summary>
        /// 只写入滚轮防抖的字段，按键字段保持鼠标上的值
        /// </summary>
        public bool SetWheelDebounce(MouseDevice device, HtsDebounce debounce)
        {
            var current = new HtsDebounce();
            if (!SelectDevice(device) || !NativeDriver.hts_set_get_debounce(true, ref current))
            {
                return false;
            }
            // Only scroll time, rate and mode are copied; the click fields sent back are the ones
            // just read from the mouse.
            current.scrollDebounce = debounce.scrollDebounce;
            current.scrollRate = debounce.scrollRate;
            current.scrollMode = debounce.scrollMode;
            return NativeDriver.hts_set_get_debounce(false, ref current);
        }

        /// <summary>
        /// 按原值写入驱动，例如 7 表示 0.7mm
        /// </summary>
        public bool SetLiftOff(MouseDevice device, int height)
        {
            // Because of the &&, the driver is not called when no handle is selected. The height
            // is passed by reference as the raw driver value.
            return SelectDevice(device) && NativeDriver.hts_set_get_lod(false, ref height);
        }

        public bool SetAngle(MouseDevice device, int angle)
        {
            var value = new HtsAngle { angle = angle };
            return SelectDevice(device) && NativeDriver.hts_set_get_angle(false, ref value);
        }

        public bool SetPollingRate(MouseDevice device, int rate)
        {
            return SelectDevice(device) && NativeDriver.hts_set_get_rate(false, ref rate);
        }

        public bool SetMotionSync(MouseDevice device, bool enabled)
        {
            int value = enabled ? 1 : 0;
            return SelectDevice(device) && NativeDriver.hts_set_get_motion_sync(false, ref value);
        }

        public bool SetSensorAngle(MouseDevice device, int angle)
        {
            return SelectDevice(device) && NativeDriver.hts_set_get_sensor_angle(false, ref angle);
        }

        /// <summary>
        /// 读取失败时抛出异常，调用方改用设备缓存的电池信息
        /// </summary>
        public (int batteryLevel, bool isCharging) GetBatteryInfo(MouseDevice device)
        {
            // Success also refreshes BatteryLevel and IsCharging on the device, which is the cache
            // callers fall back to after a throw.
            var battery = new HtsBattery();
            if (!SelectDevice(device) || !NativeDriver.hts_get_battery(ref battery))
            {
                throw new MouseException(MouseException.ErrorType.CommunicationError, "读取电池信息失败", null);
            }
            device.BatteryLevel = battery.percent;
            device.IsCharging = battery.charging != 0;
            return (battery.percent, battery.charging != 0);
        }

        public IntPtr OpenDeviceDirectly(string devicePath)
        {
            // The handle is recorded nowhere, so the caller owns it and must close it with
            // CloseDevice; Cleanup does not know about it.
            var handle = NativeDriver.hts_open(devicePath);
            if (handle == IntPtr.Zero)
            {
                Logger.Log(Logger.LogLevel.Error, $"[HID] 打开设备失败: {devicePath}");
            }
            return handle;
        }

        public void CloseDevice(IntPtr handle)
        {
            NativeDriver.hts_close(handle);
        }

        /// <summary>
        /// 关闭本次会使用的句柄：DirectHandle 优先，否则关闭并清除设备自己的句柄
        /// </summary>
        public void DisconnectDevice(MouseDevice device)
        {
            // When DirectHandle is set, the device's own handle stays open and stays in the
            // connected list, so Cleanup can still close it later.
            if (DirectHandle != IntPtr.Zero)
            {
                CloseDevice(DirectHandle);
                DirectHandle = IntPtr.Zero;
            }
            else if (device.Mouse_Handle != IntPtr.Zero)
            {
                CloseDevice(device.Mouse_Handle);
                device.Mouse_Handle = IntPtr.Zero;
            }
        }

        public HtsDebounce? GetDebounceDirectly(IntPtr handle)
        {
            // Sets the driver's handle without updating the wireless flag and without restoring
            // the previous handle. Later calls that skip SelectDevice, such as GetVersion, then
            // act on this handle.
            var debounce = new HtsDebounce();
            NativeDriver.SetDeviceHandle(handle);
            return NativeDriver.hts_set_get_debounce(true, ref debounce) ? debounce : null;
        }

        public void Cleanup()
        {
            // Where is evaluated lazily, so once a device's handle is closed and zeroed, a second
            // entry for it from a reconnect is skipped instead of being closed twice.
            lock (_connectedDevices)
            {
                foreach (var device in _connectedDevices.Where(d => d.Mouse_Handle != IntPtr.Zero))
                {
                    CloseDevice(device.Mouse_Handle);
                    device.Mouse_Handle = IntPtr.Zero;
                }
                _connectedDevices.Clear();
            }
        }

        public void Dispose()
        {
            // Closes only the handles of devices connected through this instance.
            Cleanup();
        }
    }
}
