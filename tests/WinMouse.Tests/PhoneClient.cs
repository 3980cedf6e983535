using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WinMouse.Tests
{
    /// <summary>
    /// Plays the phone app: a TCP client on 127.0.0.1:8081 that sends JSON and reads the server's
    /// JSON objects (single-line or indented) one by one.
    /// </summary>
    internal sealed class PhoneClient : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly StreamReader _reader;

        /// <summary>
        /// The message types read past by ReadUntil, in order.
        /// </summary>
        public List<string> Skipped { get; } = new List<string>();

        public PhoneClient()
        {
            _client.Connect("127.0.0.1", 8081);
            _client.ReceiveTimeout = 5000;
            _reader = new StreamReader(_client.GetStream(), Encoding.UTF8);
        }

        public void Send(string json)
        {
            var data = Encoding.UTF8.GetBytes(json);
            _client.GetStream().Write(data, 0, data.Length);
        }

        public JObject ReadUntil(string type)
        {
            // Lines are gathered until they hold a whole object: an indented one spans several.
            var text = new StringBuilder();
            for (var line = _reader.ReadLine(); line != null; line = _reader.ReadLine())
            {
                text.AppendLine(line);
                JObject message;
                try { message = JObject.Parse(text.ToString()); }
                catch (JsonReaderException) { continue; }
                text.Clear();
                if ((string)message["type"] == type)
                {
                    return message;
                }
                Skipped.Add((string)message["type"]);
            }
            throw new EndOfStreamException("connection closed before " + type);
        }

        public JObject Command(string command, object parameters)
        {
            Send(JsonConvert.SerializeObject(new { type = "command", command, @params = parameters }) + "\n");
            return ReadUntil("response");
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
