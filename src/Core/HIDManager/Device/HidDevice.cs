/*
 * Holds the product id, display name and path of one enumerated interface.
 */
namespace WinMouse.Core.HIDManager.Device
{
    /// <summary>
    /// 驱动枚举到的一个HID接口
    /// </summary>
    public class HidDevice
    {
        public ushort PID { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
