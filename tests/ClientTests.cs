using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LANTAVEX.Common.Clients;
using LANTAVEX.Common.Clients.Devices;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Packets.DateTime;
using LANTAVEX.Common.Packets.Devices.BPR_2T;
using LANTAVEX.Common.Packets.Signals;
using LANTAVEX.Common.Packets.Statuses;
using Xunit;
using static LANTAVEX.Common.Tests.StandInFixture;

namespace LANTAVEX.Common.Tests
{
    public class ClientTests : IDisposable
    {
        private readonly StandInFixture _standIn = new StandInFixture();

        public void Dispose() => _standIn.Dispose();

        /// <summary>
        /// Subscribe before connecting, or the first transitions are lost. The handler locks the
        /// list so a test can read it under the same lock while the client is still adding states.
        /// </summary>
        private static List<ClientStates> States(Client client)
        {
            var states = new List<ClientStates>();
            client.StateChanged += (s, state) => { lock (states) states.Add(state); };
            return states;
        }

        /// <summary>
        /// Scans only address 1, which the scan test shows is the BPR_2T device, and returns it
        /// from Devices.
        /// </summary>
        private Device ScanBpr(Client client)
        {
            client.Scan(1, 1);
            return client.Devices[1];
        }

        [Fact]
        public void SerialPortClientConnectsOverTcpAndDisconnects()
        {
            var client = new SerialPortClient(false, 1000);
            var states = States(client);

            client.ConnectTcp("127.0.0.1", _standIn.TcpPort);
            client.Disconnect();

            // The exact sequence matters: a successful TCP connect passes through Connecting, and
            // Disconnect adds exactly one Disconnected.
            Assert.Equal(new[] { ClientStates.Connecting, ClientStates.Connected, ClientStates.Disconnected }, states);
        }

        [Fact]
        public void SerialPortClientWithNothingListeningEndsDisconnected()
        {
            var client = new SerialPortClient(false, 1000);
            var states = States(client);

            // FreePort returns a port with no listener, so the connect fails. The client still
            // reports Connecting, then falls back to Disconnected without ever reaching Connected.
            Assert.ThrowsAny<Exception>(() => client.ConnectTcp("127.0.0.1", FreePort(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)));
            Assert.Equal(new[] { ClientStates.Connecting, ClientStates.Disconnected }, states);
        }

        [Fact]
        public void SerialPortClientConnectsOverASerialPort()
        {
            // A unique temp path, so parallel runs do not share the symlink that socat creates.
            var path = Path.Combine(Path.GetTempPath(), "tty-" + Guid.NewGuid().ToString("N"));
            using (var socat = Process.Start("socat", $"pty,link={path},raw,echo=0 tcp:127.0.0.1:{_standIn.TcpPort}"))
            {
                try
                {
                    // socat creates the link asynchronously, so opening the path before it exists
                    // would fail.
                    WaitFor(() => File.Exists(path));
                    var client = new SerialPortClient(false, 1000);
                    client.Connect(path);
                    Assert.Equal(ClientStates.Connected, client.State);
                    Assert.IsType<Info>(client.Send<GetInfo>());
                    client.Disconnect();
                    Assert.Equal(ClientStates.Disconnected, client.State);

                    // Moving the client to the bridge closes the port, so another client can open it.
                    client.Connect(path);
                    client.ConnectTcp("127.0.0.1", _standIn.TcpPort);
                    var next = new SerialPortClient(false, 1000);
                    next.Connect(path);
                    next.Disconnect();
                    client.Disconnect();
                }
                finally
                {
                    // Killed in finally, so the pseudo-terminal does not outlive a failed
                    // assertion.
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void NetworkClientOpensTheSessionAndReceivesUdpData()
        {
            var client = new NetworkClient(false);
            var datagrams = new BlockingCollection<byte[]>();
            client.UdpDataReceived += (s, data) => datagrams.Add(data);

            // A free local UDP port for the client to receive datagrams on; the same port is
            // reused later in the test.
            var udpPort = FreePort(System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            client.Connect("localhost", _standIn.TcpPort, udpPort);

            Assert.Equal(ClientStates.Connected, client.State);
            // The device's UDP port is learned while the session is opened, not passed in by the
            // test.
            Assert.Equal(_standIn.UdpPort, client.RemoteUdpPort);
            Assert.True(datagrams.TryTake(out var datagram, 3000));
            // Each datagram decodes to exactly one DeviceData packet.
            Assert.IsType<DeviceData>(Assert.Single(PacketTests.RoundTrip(datagram)));
            Assert.IsType<Info>(client.Send<GetInfo>());

            // The device closing the link is reported.
            _standIn.Dispose();
            WaitFor(() => client.State == ClientStates.Disconnected);

            // A local UDP port already taken leaves the session without UDP data, and does not
            // stop the next connect or disconnect.
            _standIn.Start();
            // The client lets its UDP port go in its own Disconnected handler, just after State changes.
            System.Net.Sockets.UdpClient taken = null;
            // Retries until the client's port can be bound, which proves the client has released
            // it. The socket is then held so the next connects find the port taken.
            WaitFor(() => { try { taken = new System.Net.Sockets.UdpClient(udpPort); return true; } catch (System.Net.Sockets.SocketException) { return false; } });
            // While the port is held, the client must connect, disconnect and connect again
            // without failing. After the port is released, the last session stays Connected.
            using (taken)
            {
                client.Connect("127.0.0.1", _standIn.TcpPort, udpPort);
                client.Disconnect();
                client.Connect("127.0.0.1", _standIn.TcpPort, udpPort);
            }
            Assert.Equal(ClientStates.Connected, client.State);
            client.Disconnect();
            Assert.Equal(ClientStates.Disconnected, client.State);
        }

        [Fact]
        public void ScanFindsTheDevicesOnceAndDisconnectLosesThem()
        {
            var client = _standIn.ConnectTcp();
            var events = new List<string>();
            client.ScanningStarted += (s, e) => events.Add("started");
            client.ScanningCompleted += (s, e) => events.Add("completed");
            client.DeviceConnected += (s, d) => events.Add("+" + d.Address + " " + d.DeviceType);
            client.DeviceDisconnected += (s, d) => events.Add("-" + d.Address);

            // Of the addresses scanned, only 1 and 2 answer. Each found device raises
            // DeviceConnected once, between the started and completed events.
            client.Scan(1, 4, 1, 300);
            Assert.Equal(new[] { "started", "+1 BPR_2T", "+2 Storage", "completed" }, events);
            Assert.Equal(new byte[] { 1, 2 }, client.Devices.Keys);
            Assert.Equal(2001u, client.Devices[2].Info.SerialNumber);
            Assert.Equal("Память R1.0", client.Devices[2].DeviceRevisionString);

            events.Clear();
            // Devices already known from the previous scan raise no new DeviceConnected.
            client.Scan(1, 4, 1, 300);
            Assert.Equal(new[] { "started", "completed" }, events);

            events.Clear();
            client.Disconnect();
            // Disconnect raises DeviceDisconnected for each known device, in address order, and
            // empties Devices.
            Assert.Equal(new[] { "-1", "-2" }, events);
            Assert.Empty(client.Devices);
        }

        [Fact]
        public void RequestsGetTheirRepliesAndDevicePacketsArriveOnTheirOwn()
        {
            var client = _standIn.ConnectTcp();
            var device = ScanBpr(client);
            var async = new BlockingCollection<Packet>();
            var unhandled = new BlockingCollection<Packet>();
            device.AsyncPacketReceived += (s, p) => async.Add(p);
            device.UnhandledPacketReceived += (s, p) => unhandled.Add(p);

            // Replies are matched to requests. When the expected reply type differs, Send returns
            // null rather than the wrong packet. A storage command sent to the BPR is answered
            // with UnitUnknow. Address 9 has no device, so the send times out with
            // TimeoutException.
            Assert.Equal(DeviceTypes.BPR_2T, Assert.IsType<Info>(device.Send<GetInfo>()).DeviceType);
            Assert.Equal(AcknowledgeResults.Ok, device.Send<Ping, Acknowledge>(2, 10).Result);
            Assert.Null(device.Send<Ping, Info>(2, 10));
            var ack = Assert.IsType<Acknowledge>(device.Send(new LANTAVEX.Common.Packets.Storage.GetId()));
            Assert.Equal(AcknowledgeResults.UnitUnknow, ack.Result);
            Assert.Throws<TimeoutException>(() => client.Send<Ping>(9, 300));

            // The reply to a one-way request has no waiting caller, so it surfaces through
            // UnhandledPacketReceived instead.
            device.SendOneWay<GetInfo>();
            Assert.True(unhandled.TryTake(out var reply, 2000));
            Assert.IsType<Info>(reply);

            var received = new HashSet<Type>();
            // Collects packet types until both have been seen or no packet arrives for 2 s. Every
            // device-initiated packet carries a TimeStamp of 0.
            while (received.Count < 2 && async.TryTake(out var packet, 2000))
            {
                Assert.Equal(0, packet.TimeStamp);
                received.Add(packet.GetType());
            }
            // Ordered by name so the comparison does not depend on which type arrived first.
            Assert.Equal(new[] { typeof(DeviceData), typeof(Status) }, received.OrderBy(t => t.Name));
            client.Disconnect();
        }

        [Fact]
        public void DisconnectReleasesAWaitingRequestAtOnce()
        {
            var client = new SerialPortClient(false, 10000);
            client.ConnectTcp("127.0.0.1", _standIn.TcpPort);
            var watch = Stopwatch.StartNew();
            // The send runs on a pool thread; the sleep lets it become a pending request before
            // Disconnect.
            var waiting = Task.Run(() => client.Send<Ping>(9));
            System.Threading.Thread.Sleep(300);

            client.Disconnect();

            // The pending send must fail, and the elapsed-time bound shows it ended because of
            // Disconnect rather than after a long wait.
            Assert.ThrowsAny<Exception>(() => waiting.GetAwaiter().GetResult());
            Assert.True(watch.ElapsedMilliseconds < 5000, watch.ElapsedMilliseconds.ToString());
        }

        [Fact]
        public void TheClockKeepsTheTimeSet()
        {
            var client = _standIn.ConnectTcp();
            var device = ScanBpr(client);
            var set = new DateTime(2023, 7, 14, 10, 0, 0, DateTimeKind.Utc);

            Assert.Equal(AcknowledgeResults.Ok, Assert.IsType<Acknowledge>(device.Send(new SetTime(set))).Result);
            // Sleeping 1.1 s forces the device clock to advance at least one second. The 3 s upper
            // bound allows for scheduling delays.
            System.Threading.Thread.Sleep(1100);
            var time = Assert.IsType<Time>(device.Send<GetTime>());

            Assert.InRange(time.DeviceUTCDateTime, set.AddSeconds(1), set.AddSeconds(3));
            Assert.True(time.WorkTime > time.Uptime);
            client.Disconnect();
        }

        [Fact]
        public void BprControlShowsInItsStatus()
        {
            var client = _standIn.ConnectTcp();
            var device = ScanBpr(client);

            Assert.Equal(AcknowledgeResults.Ok, ((Acknowledge) device.Send(new BPRSetMode { Mode = 2 })).Result);
            Assert.Equal(AcknowledgeResults.Ok, ((Acknowledge) device.Send(new SetConfig(0b11_1111_1010))).Result);
            Assert.Equal(AcknowledgeResults.Ok, ((Acknowledge) device.Send(new SetCurrentLoopAmperage(7500, 19000))).Result);
            // A 6 mA value above the 18 mA value is rejected with ParameterError. The later read
            // shows the accepted pair 7500/19000 is still in place.
            Assert.Equal(AcknowledgeResults.ParameterError, ((Acknowledge) device.Send(new SetCurrentLoopAmperage(9000, 8000))).Result);

            var amperage = Assert.IsType<CurrentLoopAmperage>(device.Send<GetCurrentLoopAmperage>());
            Assert.Equal((7500, 19000), (amperage.Current6Ma, amperage.Current18Ma));

            var statuses = new BlockingCollection<Status>();
            device.AsyncPacketReceived += (s, p) => { if (p is Status st) statuses.Add(st); };
            // Waits for the next Status the device sends on its own; it must already reflect the
            // mode, config and loop settings sent above.
            Assert.True(statuses.TryTake(out var status, 2000));
            Assert.Equal(2, status.LineAndSensor.Mode);
            Assert.Equal("Отладка 2", BPR_2T_Status.GetModeDefaultString(status.LineAndSensor.Mode));
            Assert.Equal(7.5, status.LineAndSensor.CurrentLoopAmperage);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOn, status.Config.Leds[Bpr2TLeds.Mode3]);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOff, status.Config.Leds[Bpr2TLeds.Mode2]);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOn, status.Led.LedsDictionary[Bpr2TLeds.Mode3]);
            client.Disconnect();
        }

        [Fact]
        public void AutoReconnectComesBackWhenTheDeviceDoesAndDisconnectEndsIt()
        {
            var client = _standIn.ConnectTcp(autoReconnect: true);
            var states = States(client);

            _standIn.Dispose();
            // A refused attempt is Connecting for a moment only, so the recorded states are watched.
            WaitFor(() => { lock (states) return states.Contains(ClientStates.Connecting); });
            // The pause lets some reconnect attempts fail while the device is away before it
            // returns.
            System.Threading.Thread.Sleep(500);
            _standIn.Start();
            WaitFor(() => client.State == ClientStates.Connected);
            Assert.IsType<Info>(client.Send<GetInfo>());

            client.Disconnect();
            // The pause shows that no further reconnect follows an explicit Disconnect.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(ClientStates.Disconnected, client.State);
            // The loss is reported, and so is every attempt that fails while the device is away.
            var attempts = Enumerable.Repeat(new[] { ClientStates.Disconnected, ClientStates.Connecting }, (states.Count - 2) / 2);
            Assert.Equal(attempts.SelectMany(a => a).Append(ClientStates.Connected).Append(ClientStates.Disconnected), states);
        }

        [Fact]
        public void KeepAliveDropsALinkWhoseDeviceStopsAnswering()
        {
            var client = _standIn.ConnectTcp();
            var states = States(client);

            _standIn.Devices.Silent = true;

            WaitFor(() => client.State == ClientStates.Disconnected);
            // Only one Disconnected is recorded, with no Connecting after it: the link is dropped
            // and not retried.
            Assert.Equal(new[] { ClientStates.Disconnected }, states);
        }

        [Fact]
        public void StatisticsCountRatesAndBadFrames()
        {
            var client = _standIn.ConnectTcp();
            var invalid = 0;
            client.InvalidPacketDecoded += (s, frame, e) => invalid++;
            // Flipping bits in one byte of an encoded Ping yields a frame that no longer decodes.
            var bad = Helper.Instance.EncodePacket(new Ping(), true);
            bad[6] ^= 0x55;

            // Two bad frames back to back must both be counted, showing that decoding resumes
            // after an invalid frame.
            _standIn.Devices.Broadcast(bad.Concat(bad).ToArray());
            WaitFor(() => client.Statistics.ReceivedPacketRate > 0 && client.Statistics.InvalidPacketsCount == 2, 4000);

            Assert.True(client.Statistics.ReceivedByteRate > 0);
            Assert.Equal(2, invalid);
            client.Disconnect();
        }
    }
}
