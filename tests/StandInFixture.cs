using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LANTAVEX.Common.Clients;
using Xunit;

// The clients' connect time-outs are short; tests on two cores keep to them when run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANTAVEX.Common.Tests
{
    /// <summary>The device stand-in on free loopback ports, and waits on what the clients report.</summary>
    public sealed class StandInFixture : IDisposable
    {
        public int TcpPort { get; } = FreePort(SocketType.Stream, ProtocolType.Tcp);
        public int SessionPort { get; } = FreePort(SocketType.Stream, ProtocolType.Tcp);
        public int UdpPort { get; } = FreePort(SocketType.Dgram, ProtocolType.Udp);
        public Stubs.DeviceStandIn Devices { get; private set; }

        /// <summary>
        /// The clients' listeners block pool threads for as long as they are connected; on two
        /// cores the pool would add the threads that the stand-in and the UDP listener need only
        /// slowly.
        /// </summary>
        static StandInFixture()
        {
            System.Threading.ThreadPool.SetMinThreads(32, 32);
        }

        public StandInFixture()
        {
            Start();
            // The clients allow 250 ms for a TCP connect, which the first connect of a process can take.
            using (var warmUp = new TcpClient())
                warmUp.BeginConnect("127.0.0.1", TcpPort, null, null).AsyncWaitHandle.WaitOne(5000);
        }

        public void Start() => Devices = new Stubs.DeviceStandIn(TcpPort, SessionPort, UdpPort);

        public void Dispose() => Devices.Dispose();

        public static int FreePort(SocketType socketType, ProtocolType protocol)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, socketType, protocol))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint) socket.LocalEndPoint).Port;
            }
        }

        public SerialPortClient ConnectTcp(bool autoReconnect = false)
        {
            var client = new SerialPortClient(autoReconnect, 1000);
            client.ConnectTcp("127.0.0.1", TcpPort);
            return client;
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Условие не выполнено.");
                Thread.Sleep(20);
            }
        }
    }
}
