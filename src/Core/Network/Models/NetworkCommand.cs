/*
 * Models a command message made of a type, a device id and a free-form parameter dictionary. The
 * originating TcpClient can travel with it but is kept out of the JSON by JsonIgnore.
 */
using System.Net.Sockets;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WinMouse.Core.Network.Models
{
    public class NetworkCommand
    {
        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;
        
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }
        
        [JsonProperty("params")]
        public Dictionary<string, object> Parameters { get; set; }

        [JsonIgnore]
        public TcpClient? Client { get; set; }

        public NetworkCommand(string type)
        {
            Type = type ?? string.Empty;
            Parameters = new Dictionary<string, object>();
        }
    }
} 
