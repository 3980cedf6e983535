/*
 * Holds the same JSON status shape as the DeviceStatus classes in the parent namespace. Here the
 * nested DPI, config and debounce objects come from property initializers instead of constructors,
 * so a fresh DeviceInfo serializes with zeroed sub-objects. Name starts empty, but the constructor
 * overwrites it with its argument, null included.
 */
using Newtonsoft.Json;

namespace WinMouse.Core.Network.Models
{
    public class DeviceStatus
    {
        [JsonProperty("type")]
        public string Type { get; } = "device_status";
        
        [JsonProperty("device")]
        public DeviceInfo Device { get; set; }

        public DeviceStatus(DeviceInfo device)
        {
            Device = device;
        }
    }

    public class DeviceInfo
    {
        [JsonProperty("rfid")]
        public uint RFID { get; set; }
        
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;
        
        [JsonProperty("connected")]
        public bool Connected { get; set; }
        
        [JsonProperty("battery")]
        public int Battery { get; set; }
        
        [JsonProperty("dpi")]
        public DPIInfo DPI { get; set; } = new DPIInfo();
        
        [JsonProperty("config")]
        public ConfigInfo Config { get; set; } = new ConfigInfo();

        /// <summary>
        /// As the only constructor, it lets Newtonsoft bind the JSON "name" value to its parameter
        /// when deserializing, and the remaining properties are set afterwards.
        /// </summary>
        public DeviceInfo(string name)
        {
            Name = name;
        }
    }

    public class DPIInfo
    {
        [JsonProperty("x")]
        public int X { get; set; }
        
        [JsonProperty("y")]
        public int Y { get; set; }
    }

    public class ConfigInfo
    {
        [JsonProperty("debounce")]
        public DebounceInfo Debounce { get; set; } = new DebounceInfo();
        
        [JsonProperty("lift_off")]
        public int LiftOffHeight { get; set; }
        
        [JsonProperty("angle")]
        public int Angle { get; set; }
    }

    public class DebounceInfo
    {
        [JsonProperty("response")]
        public byte Response { get; set; }
        
        [JsonProperty("debounce")]
        public byte Debounce { get; set; }
        
        [JsonProperty("interval")]
        public byte Interval { get; set; }
        
        [JsonProperty("release")]
        public byte Release { get; set; }
    }
} 
