/*
 * End-to-end tests that drive the built program through `Bridge`, covering argument errors and the
 * action 0 link status. They also cover forwarding between node frames and device bytes, and how
 * the program ends. The last test instead runs `BtClassConnection` inside the test process against
 * a bare listener. For that it sets `BT_DEVICE_PORT` in this process's own environment.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace norsaBex.Tests
{
    public class BridgeTests
    {
        private const string Address = "00:11:22:33:44:55";

        [Fact]
        public void WithoutBothArgumentsItPrintsUsageAndExits()
        {
            using var bridge = new Bridge();
            // Only the address is passed, with no node port, and no device listens.
            bridge.StartWith(null, Address);
            Assert.Contains("请输入设备地址和socket服务端口", bridge.WaitForExit());
        }

        [Fact]
        public void WithNothingListeningOnPortItPrintsTheConnectErrorAndExits()
        {
            // Starting and then stopping a listener yields a port that nothing listens on.
            var closed = Bridge.Listen();
            closed.Stop();
            using var bridge = new Bridge();
            bridge.StartWith(null, Address, Bridge.Port(closed).ToString());
            Assert.Contains("连接到node发生错误", bridge.WaitForExit());
        }

        /// <summary>
        /// The cases are a matching announce (flag 1), a different announced address, no device at
        /// all, and a five-pair address. The status body is the flag byte followed by the address
        /// exactly as given, in UTF-8.
        /// </summary>
        [Theory]
        [InlineData(Address, Address, 1)]
        [InlineData(Address, "66:77:88:99:AA:BB", 0)]
        [InlineData(Address, null, 0)]
        [InlineData("00:11:22:33:44", Address, 0)]
        public void StatusReportsTheLinkAndAFailedLinkEndsTheProgram(string address, string announce, byte flag)
        {
            using var bridge = new Bridge();
            bridge.Start(address, announce);
            Assert.Equal(0, bridge.ReadFrame(out var body));
            Assert.Equal(new[] { flag }.Concat(Encoding.UTF8.GetBytes(address)), body);
            // After a failed link the program must exit within `Timeout`.
            if (flag == 0)
            {
                bridge.WaitForExit();
            }
        }

        [Fact]
        public void DeviceDataReachesNodeAsAction2()
        {
            using var bridge = Bridge.Connected(Address);
            bridge.Device.Send(Encoding.ASCII.GetBytes("abc"));
            Assert.Equal(2, bridge.ReadFrame(out var body));
            Assert.Equal("abc", Encoding.UTF8.GetString(body));
            // Two zero bytes arrive unchanged, so device data is passed through as raw bytes.
            bridge.Device.Send(new byte[2]);
            Assert.Equal(2, bridge.ReadFrame(out body));
            Assert.Equal(new byte[2], body);
        }

        [Fact]
        public void Action3ReachesTheDeviceAndIsAnsweredWithAction1()
        {
            using var bridge = Bridge.Connected(Address);
            bridge.Node.Send(Bridge.Frame(3, "hello"));
            // The device receives the bare body without a frame header; the node then gets action
            // 1 with the single body byte 1.
            Assert.Equal("hello", Encoding.ASCII.GetString(Bridge.Read(bridge.Device, 5)));
            Assert.Equal(1, bridge.ReadFrame(out var body));
            Assert.Equal(new byte[] { 1 }, body);
        }

        [Fact]
        public void Action4EndsTheProgramAndClosesTheDeviceLink()
        {
            using var bridge = Bridge.Connected(Address);
            bridge.Node.Send(Bridge.Frame(4, ""));
            bridge.WaitForExit();
            // A zero-length receive shows the program closed its device link on exit.
            Assert.Equal(0, bridge.Device.Receive(new byte[1]));
        }

        [Fact]
        public void ADroppedDeviceLinkEndsTheProgram()
        {
            using var bridge = Bridge.Connected(Address);
            bridge.Device.Close();
            Assert.Contains("蓝牙连接断开", bridge.WaitForExit());
        }

        [Fact]
        public void FramesAreTakenWholeAndInOrderAndAnUnknownActionIsSkipped()
        {
            using var bridge = Bridge.Connected(Address);
            // Without delay, the partial frame is sent at once, so the program really sees a frame
            // split across reads.
            bridge.Node.NoDelay = true;
            var split = Bridge.Frame(3, "cd");
            // `Frame(3, "cd")` is 10 bytes. `Take(9)` sends the length, the action and `'c'`, and
            // holds back `'d'` until after the pause.
            bridge.Node.Send(Bridge.Frame(9, "").Concat(Bridge.Frame(3, "ab")).Concat(split.Take(9)).ToArray());
            Thread.Sleep(200);
            bridge.Node.Send(split.Skip(9).ToArray());
            // The 8-byte action 9 frame produces nothing for the device, so only "ab" and "cd"
            // arrive, in order.
            Assert.Equal("abcd", Encoding.ASCII.GetString(Bridge.Read(bridge.Device, 4)));
            // There is one acknowledgement per action 3 frame and none for the skipped action 9.
            for (var i = 0; i < 2; i++)
            {
                Assert.Equal(1, bridge.ReadFrame(out var body));
                Assert.Equal(new byte[] { 1 }, body);
            }
            bridge.Node.Send(Bridge.Frame(4, ""));
            Assert.Contains("未知命令: 9", bridge.WaitForExit());
        }

        [Fact]
        public void BtClassConnectionWritesKeepsUnconsumedBytesAndReconnects()
        {
            var device = Bridge.Listen();
            // This test's process environment is changed because `BtClassConnection` runs inside
            // this process, not as a child.
            Environment.SetEnvironmentVariable("BT_DEVICE_PORT", Bridge.Port(device).ToString());
            var received = new BlockingCollection<string>();
            var connection = new BtClassConnection(Address);
            connection.OnDataReceived += data =>
            {
                received.Add(Encoding.ASCII.GetString(data));
                // Returning 1 makes the connection keep the unconsumed bytes. "abc" is seen, then
                // after "d" arrives the handler sees "bcd", the kept "bc" plus the new byte.
                return 1;
            };
            try
            {
                // The accept and announce are set up before `Init` so the pairing line is ready
                // when it connects.
                var first = Bridge.Announce(device, Address);
                Assert.True(connection.Init());
                connection.Write("hi");
                var socket = Bridge.Wait(first);
                Assert.Equal("hi", Encoding.ASCII.GetString(Bridge.Read(socket, 2)));
                foreach (var (sent, seen) in new[] { ("abc", "abc"), ("d", "bcd") })
                {
                    socket.Send(Encoding.ASCII.GetBytes(sent));
                    Assert.True(received.TryTake(out var data, Bridge.Timeout));
                    Assert.Equal(seen, data);
                }

                connection.DisConnect();
                Assert.False(connection.IsReady);
                // `ReConnect` opens a fresh connection, so a new accept and pairing line are
                // needed.
                var second = Bridge.Announce(device, Address);
                Assert.True(connection.ReConnect());
                Assert.True(connection.IsReady);
                socket.Close();
                Bridge.Wait(second).Close();
            }
            finally
            {
                connection.Dispose();
                device.Stop();
            }
        }
    }
}
