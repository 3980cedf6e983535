using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WinMouse.Core.HIDManager;
using WinMouse.Core.Network;
using Xunit;
using static WinMouse.Tests.TestSetup;

namespace WinMouse.Tests
{
    public class PhoneProtocolTests
    {
        /// <summary>
        /// PID of the wireless test mouse, written as "0x5408" in messages.
        /// </summary>
        private const ushort Wireless = 0x5408;

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one and StartServer
        /// must return true every time.
        /// </summary>
        public PhoneProtocolTests()
        {
            // As App.OnStartup does; a second call finds the server running.
            Assert.True(NetworkManager.Instance.StartServer());
        }

        /// <summary>
        /// Formats the RFID as eight uppercase hex digits with leading zeros, so 0x1A2B gives
        /// "00001A2B".
        /// </summary>
        private static string Rfid(ushort pid) => Mouse(pid).RFID.ToString("X8");

        private static object Target(ushort pid, object settings)
        {
            // The settings object's properties become the params, with rfid and the PID string,
            // such as "0x5408", added beside them.
            var target = JObject.FromObject(settings);
            target["rfid"] = Rfid(pid);
            target["pid"] = $"0x{pid:X4}";
            return target;
        }

        [Fact]
        public void Connect_SendsServerStatus_AndReportsConnectThenDisconnect()
        {
            var changes = new List<bool>();
            // The list is locked because the handler and the wait below may run on different
            // threads.
            EventHandler<bool> handler = (s, connected) => { lock (changes) changes.Add(connected); };
            NetworkManager.Instance.ConnectionStatusChanged += handler;
            try
            {
                using (var phone = new TcpClient("127.0.0.1", 8081) { ReceiveTimeout = 5000 })
                {
                    // No byte order mark: the first byte is '{'.
                    var line = new StreamReader(phone.GetStream(), new UTF8Encoding(false), false).ReadLine();
                    Assert.StartsWith("{", line);
                    var status = JObject.Parse(line);
                    Assert.Equal(("server_status", "connected"), ((string)status["type"], (string)status["status"]));
                }
                // SkipWhile drops events up to the first connect, so only a disconnect after it
                // counts. [false, true] keeps waiting, while [false, true, false] passes. The wait
                // gives up after 5000 ms.
                Assert.True(SpinWait.SpinUntil(() => { lock (changes) return changes.SkipWhile(c => !c).Contains(false); }, 5000));
                Assert.Equal(8081, NetworkManager.Instance.CurrentPort);
            }
            finally
            {
                // Unsubscribing in finally keeps later tests from adding to this list.
                NetworkManager.Instance.ConnectionStatusChanged -= handler;
            }
        }

        [Fact]
        public void SecondPhone_IsServed_WhileTheFirstStaysConnected()
        {
            using var first = new PhoneClient();
            first.Send("{\"type\":\"heartbeat\"}\n");
            // A full heartbeat round trip shows the first connection is active before the second
            // one opens.
            first.ReadUntil("heartbeat_response");

            // Another host: a second loopback address.
            using var second = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)) { ReceiveTimeout = 5000 };
            // This client reads raw lines, so each server message here has to arrive on a single
            // line.
            second.Connect("127.0.0.1", 8081);
            var reader = new StreamReader(second.GetStream());
            Assert.Equal("server_status", (string)JObject.Parse(reader.ReadLine())["type"]);
            second.GetStream().Write(Encoding.UTF8.GetBytes("{\"type\":\"heartbeat\"}\n"));
            Assert.Equal("heartbeat_response", (string)JObject.Parse(reader.ReadLine())["type"]);

            // The first client must still get answers after the second has been served.
            first.Send("{\"type\":\"heartbeat\"}\n");
            first.ReadUntil("heartbeat_response");
        }

        [Fact]
        public void Heartbeat_IsAnswered()
        {
            using var phone = new PhoneClient();
            phone.Send("{\"type\":\"heartbeat\"}\n");

            Assert.Equal("success", (string)phone.ReadUntil("heartbeat_response")["status"]);
        }

        [Fact]
        public void DeviceList_ListsEachMouse()
        {
            using var phone = new PhoneClient();
            phone.Send("{\"type\":\"dev_list_req\"}\n");

            // Keyed by the pid string, so a repeated pid would make ToDictionary throw.
            var devices = phone.ReadUntil("dev_list_resp")["devices"].ToDictionary(d => (string)d["pid"]);
            Assert.Equal(2, devices.Count);
            Assert.Equal(Rfid(Wireless), (string)devices["0x5408"]["rfid"]);
            Assert.Equal(("HTS Plus Mouse", "online", "wireless"),
                ((string)devices["0x5408"]["name"], (string)devices["0x5408"]["status"], (string)devices["0x5408"]["connection"]));
            Assert.Equal("wired", (string)devices["0x5917"]["connection"]);
        }

        [Fact]
        public void DeviceInfo_DescribesTheMouse_AndRefusesAnUnknownOne()
        {
            using var phone = new PhoneClient();
            // Doubled braces in the interpolated string produce the literal braces of the JSON.
            phone.Send($"{{\"type\":\"dev_info_req\",\"rfid\":\"{Rfid(Wireless)}\",\"pid\":\"0x5408\"}}\n");
            var data = phone.ReadUntil("dev_info_resp")["data"];
            phone.Send("{\"type\":\"dev_info_req\",\"rfid\":\"00000001\",\"pid\":\"0x5408\"}\n");
            // An RFID that matches no mouse gets a generic "response" with success false instead
            // of dev_info_resp.
            var unknown = phone.ReadUntil("response");

            Assert.Equal(("0x5408", 90, 7), ((string)data["pid"], (int)data["battery"]["level"], data["dpi"]["levels"].Count()));
            // "1.0.8" follows from the low byte 0x08 of PID 0x5408.
            Assert.Equal("1.0.8", (string)data["version"]);
            Assert.False((bool)unknown["success"]);
        }

        [Fact]
        public void SetDpi_ChangesTheMouseStage()
        {
            using var phone = new PhoneClient();
            // Only levels 1 and 3 are sent. current_level 3 is 1-based and must become
            // CurrentDPIIndex 2, with level 1 landing at index 0.
            var response = phone.Command("set_dpi", Target(Wireless, new
            {
                x = 1234, y = 1500, current_level = 3,
                levels = new[] { new { level = 1, x = 500, y = 500 }, new { level = 3, x = 1234, y = 1500 } }
            }));

            Assert.True((bool)response["success"]);
            // The server pushed a device_status before the response, and ReadUntil read past it.
            Assert.Contains("device_status", phone.Skipped);
            var mouse = ReadMouse(Mouse(Wireless));
            Assert.Equal(2, mouse.CurrentDPIIndex);
            Assert.Equal((500, 500, 1234, 1500), (mouse.DPIStages[0], mouse.DPIStagesY[0], mouse.DPIStages[2], mouse.DPIStagesY[2]));
        }

        [Fact]
        public void SetDebounce_WritesClickAndScroll_AndRefusesABadMode()
        {
            using var phone = new PhoneClient();
            // Click mode C with time 6, and scroll mode B with time 12; the expected scrollMode
            // 0x42 is the character code of B.
            var ok = phone.Command("set_debounce", Target(Wireless, new
            {
                click_debounce = new { mode = "C", time = 6 },
                scroll_debounce = new { mode = "B", time = 12 }
            }));
            // An unknown click mode Z must make the command fail.
            var bad = phone.Command("set_debounce", Target(Wireless, new
            {
                click_debounce = new { mode = "Z", time = 6 },
                scroll_debounce = new { mode = "A", time = 8 }
            }));

            Assert.True((bool)ok["success"]);
            var mouse = ReadMouse(Mouse(Wireless)).Debounce;
            Assert.Equal((6, 40, 15, 20), (mouse.DC_Bef, mouse.DC_Aft, mouse.Up_Bef, mouse.Up_Aft));
            Assert.Equal((12, 1, 0x42), (mouse.scrollDebounce, mouse.scrollRate, mouse.scrollMode));
            Assert.False((bool)bad["success"]);
        }

        [Fact]
        public void SetPollingRate_SetsRateAndLiftOff_AndRefusesAnotherLod()
        {
            using var phone = new PhoneClient();
            var ok = phone.Command("set_polling_rate", Target(Wireless, new { rate = 2000, lod = 0 }));
            var bad = phone.Command("set_polling_rate", Target(Wireless, new { rate = 500, lod = 3 }));

            Assert.True((bool)ok["success"]);
            // The config's changes reach the phone as device_status.
            Assert.Contains("device_status", phone.Skipped);
            var mouse = ReadMouse(Mouse(Wireless));
            Assert.Equal((2000, 7), (mouse.PollingRate, mouse.LiftOffHeight));
            Assert.False((bool)bad["success"]);
        }

        [Fact]
        public void SetAdvanced_SetsEachValue_AndNamesABadOne()
        {
            using var phone = new PhoneClient();
            // The test expects ms_enabled to reach MotionSync, sleep_time SleepTime and
            // sensor_angle SensorAngle, and line_correction true to show as Angle 1.
            var ok = phone.Command("set_advanced", Target(Wireless, new
            {
                ms_enabled = true, sleep_time = 30, sensor_angle = 5, line_correction = true
            }));
            // A non-numeric sleep_time fails the command, and the message must name the sleep-time
            // field.
            var bad = phone.Command("set_advanced", Target(Wireless, new
            {
                ms_enabled = true, sleep_time = "soon", sensor_angle = 5, line_correction = true
            }));

            Assert.True((bool)ok["success"]);
            var mouse = ReadMouse(Mouse(Wireless));
            Assert.Equal((true, 30, 5, 1), (mouse.MotionSync, mouse.SleepTime, mouse.SensorAngle, mouse.Angle));
            Assert.False((bool)bad["success"]);
            Assert.Contains("休眠时间", (string)bad["message"]);
        }

        [Fact]
        public async Task FactoryReset_RestoresTheDefaults()
        {
            var mouse = Mouse(0x5917);
            // Moving the wired mouse to 5000 first makes the 800 by 800 expected after the reset a
            // visible change.
            await DeviceManager.Instance.SetDPI(mouse, 5000, 5000);

            using var phone = new PhoneClient();
            var response = phone.Command("factory_reset", Target(0x5917, new { }));

            Assert.True((bool)response["success"]);
            Assert.Equal((800, 800), DeviceManager.Instance.GetCurrentDPI(mouse));
        }

        [Fact]
        public async Task TableCommands_ByRfidAlone_ReachTheMouse()
        {
            var mouse = Mouse(Wireless);
            // Lift-off starts at 1, so reading 2 afterwards proves the command applied. These
            // commands carry rfid without pid.
            await DeviceManager.Instance.SetLiftOff(mouse, 1);

            using var phone = new PhoneClient();
            var liftOff = phone.Command("set_lift_off", new { rfid = Rfid(Wireless), height = 2 });
            var status = phone.Command("get_status", new { rfid = Rfid(Wireless) });

            Assert.True((bool)liftOff["success"]);
            Assert.Equal(2, ReadMouse(mouse).LiftOffHeight);
            Assert.True((bool)status["success"]);
        }

        [Fact]
        public void UnknownCommand_GetsAnError()
        {
            using var phone = new PhoneClient();
            var response = phone.Command("launch_rocket", new { });

            Assert.False((bool)response["success"]);
            // The error echoes the unknown command name back.
            Assert.Equal("launch_rocket", (string)response["command"]);
        }

        [Fact]
        public async Task Framing_TwoObjectsInOnePacket_AndOneSplitInTwo()
        {
            using var phone = new PhoneClient();
            // Two objects back to back in one write, with no newline between them, must each be
            // answered.
            phone.Send("{\"type\":\"heartbeat\"}{\"type\":\"dev_list_req\"}\n");
            phone.ReadUntil("heartbeat_response");
            phone.ReadUntil("dev_list_resp");
            phone.Send("{\"type\":\"dev_li");
            // The pause makes the two halves likely to arrive as separate reads, so the server
            // must keep the partial object until the rest comes.
            await Task.Delay(200);
            phone.Send("st_req\"}\n{\"type\":\"heartbeat\"}\n");
            phone.ReadUntil("dev_list_resp");
            phone.ReadUntil("heartbeat_response");

            // Neither response type was read past, so no earlier or duplicate response of either
            // type came before the ones awaited.
            Assert.DoesNotContain("dev_list_resp", phone.Skipped);
            Assert.DoesNotContain("heartbeat_response", phone.Skipped);
        }
    }
}
