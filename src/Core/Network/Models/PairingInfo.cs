/*
 * Serializes a pairing target as "ip" and "code". The code may be null, and Newtonsoft binds both
 * values through the constructor.
 */
using Newtonsoft.Json;

namespace WinMouse.Core.Network.Models
{
    public class PairingInfo
    {
        [JsonProperty("ip")]
        public string IP { get; set; } = string.Empty;
        
        [JsonProperty("code")]
        public string? Code { get; set; }

        public PairingInfo(string ip, string? code)
        {
            IP = ip;
            Code = code;
        }
    }
} 
