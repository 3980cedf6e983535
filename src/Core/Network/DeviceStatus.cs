/*
 * Defines JSON shapes with Newtonsoft attributes for commands and device status messages, mapping
 * properties to snake_case keys such as "device_id" and "lift_off". DeviceStatus writes "type" as
 * "device_status" alongside the nested device, DPI and config objects. The DeviceInfo and
 * ConfigInfo constructors create the nested objects, so a new status serializes with zeros instead
 * of nulls. The Models namespace declares classes with the same names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WinMouse.Core.Network
{
    /// <summary>
    /// Has no JSON attributes, so it serializes under its C# property names "Mode" and "Time".
    /// </summary>
    public class DebounceSettings
    {
        public string Mode { get; set; }
        public int Time { get; set; }
    }

    public class NetworkCommand
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }
        
        [JsonProperty("params")]
        public Dictionary<string, object> Parameters { get; set; }
        
        public System.Net.Sockets.TcpClient? Client { get; set; }

        public NetworkCommand(string type)
        {
            Type = type;
            Parameters = new Dictionary<string, object>();
        }
    }

    public class DeviceStatus
    {
        /// <summary>
        /// Getter-only with an initializer, so it is written on output but not set from input JSON.
        /// It stays "device_status".
        /// </summary>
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
        public string Name { get; set; }
        
        [JsonProperty("connected")]
        public bool Connected { get; set; }
        
        [JsonProperty("battery")]
        public int Battery { get; set; }
        
        [JsonProperty("dpi")]
        public DPIInfo DPI { get; set; }
        
        [JsonProperty("config")]
        public ConfigInfo Config { get; set; }

        public DeviceInfo(string name)
        {
            Name = name;
            DPI = new DPIInfo();
            Config = new ConfigInfo();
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
        public DebounceInfo Debounce { get; set; }
        
        [JsonProperty("lift_off")]
        public int LiftOffHeight { get; set; }
        
        [JsonProperty("angle")]
        public int Angle { get; set; }

        public ConfigInfo()
        {
            Debounce = new DebounceInfo();
        }
    }

    /// <summary>
    /// Each timing value is a byte, limited to 0–255, and larger JSON numbers fail to deserialize.
    /// </summary>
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
