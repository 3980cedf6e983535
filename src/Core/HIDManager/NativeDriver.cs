/*
 * Declares the entry points of the native hts library. The library keeps one current device
 * handle, set with SetDeviceHandle, and each later query or setting acts on it. SetDeviceHandle,
 * and for per-device work SetWirelessState, must therefore come before the other calls.
 * Enumeration and open pass ANSI strings, and the other calls report success as a bool.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using WinMouse.Models;

namespace WinMouse.Core.HIDManager
{
    /// <summary>
    /// 鼠标驱动DLL(hts)的P/Invoke声明。hts_set_get_X(false, ref v) 写入，(true, ref v) 读取，
    /// 都作用于最后一次交给 SetDeviceHandle 的句柄。
    /// </summary>
    public class NativeDriver
    {
        /// <summary>
        /// Resolved by the platform loader, which on Windows looks for hts.dll next to the program
        /// or on the search path.
        /// </summary>
        private const string DllName = "hts";

        /// <summary>
        /// As a struct it gets sequential layout and is passed to the driver by reference.
        /// </summary>
        public struct HtsSleep
        {
            public ushort sleep_time;
        }

        // 按索引枚举指定VID的HID接口，超出范围时返回false
        [DllImport(DllName, CharSet = CharSet.Ansi)]
        public static extern bool hts_enum_device(int index, ushort vid, out ushort pid, StringBuilder path, int pathSize);

        // 打开失败时返回IntPtr.Zero
        [DllImport(DllName, CharSet = CharSet.Ansi)]
        public static extern IntPtr hts_open(string path);

        [DllImport(DllName)]
        public static extern void hts_close(IntPtr handle);

        [DllImport(DllName)]
        public static extern void SetDeviceHandle(IntPtr handle);

        /// <summary>
        /// Tells the driver whether the selected device is wireless; HIDWrapper sends it on every
        /// SelectDevice.
        /// </summary>
        [DllImport(DllName)]
        public static extern void SetWirelessState(bool isWireless);

        [DllImport(DllName)]
        public static extern bool hts_get_init(ref HtsInit init);

        [DllImport(DllName)]
        public static extern bool hts_get_rfid(ref HtsRfId rfid);

        [DllImport(DllName)]
        public static extern bool hts_get_version(ref HtsVersion version);

        [DllImport(DllName)]
        public static extern bool hts_get_battery(ref HtsBattery battery);

        [DllImport(DllName)]
        public static extern bool hts_get_connect_state(ref HtsConnectState state);

        [DllImport(DllName)]
        public static extern bool hts_set_get_dpi(bool get, ref HtsDpiColor dpi);

        [DllImport(DllName)]
        public static extern bool hts_set_get_debounce(bool get, ref HtsDebounce debounce);

        [DllImport(DllName)]
        public static extern bool hts_set_get_lod(bool get, ref int lod);

        [DllImport(DllName)]
        public static extern bool hts_set_get_angle(bool get, ref HtsAngle angle);

        [DllImport(DllName)]
        public static extern bool hts_set_get_rate(bool get, ref int rate);

        [DllImport(DllName)]
        public static extern bool hts_set_get_sleep(bool get, ref HtsSleep sleep);

        [DllImport(DllName)]
        public static extern bool hts_set_get_motion_sync(bool get, ref int enabled);

        [DllImport(DllName)]
        public static extern bool hts_set_get_sensor_angle(bool get, ref int angle);

        /// <summary>
        /// Bound under another name so that the public wrapper below can keep the driver's name.
        /// </summary>
        [DllImport(DllName, EntryPoint = "hts_set_default")]
        private static extern bool HtsSetDefault();

        /// <summary>
        /// 恢复当前句柄所指鼠标的出厂设置
        /// </summary>
        public bool hts_set_default()
        {
            // Unlike the other entry points, this is an instance method, so callers need a
            // NativeDriver object to use it.
            return HtsSetDefault();
        }
    }
}
