/*
 * Connects to a network unit in two steps and then adds a UDP channel. Connect stores the host and
 * ports and calls InternalConnect. That method opens TCP to TcpPort, sends GetConnect with the
 * local UDP port to the main device, and reopens TCP on the port named in the Connect reply. Each
 * TCP link gets a listener task that feeds received bytes to the packet decoder. When the state
 * turns Connected, the state handler opens UDP toward the reply's UDP port and raises
 * UdpDataReceived for each datagram; any other state closes UDP again.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LANTAVEX.Common.Packets;
using LANTAVEX.Packets.Helper;

namespace LANTAVEX.Common.Clients
{
    public class NetworkClient : Client
    {
        private readonly object _syncRoot = new object();

        public string Host { get; private set; }
        public int TcpPort { get; private set; }
        public int LocalUdpPort { get; private set; }
        public int RemoteUdpPort { get; private set; }

        /// <summary>
        /// Milliseconds allowed for each TCP connect and for the GetConnect reply.
        /// </summary>
        private const int ConnectTimeout = 250;

        private TcpClient _tcpClient;
        private UdpClient _udpClient;

        private Task _tcpListenerTask;
        private Task _udpListenerTask;

        public const int DefaultTcpPort = 49040;
        public const int DefaultLocalUdpPort = 49042;

        public delegate void UdpDataReceivedEventHandler(object sender, byte[] data);
        public event UdpDataReceivedEventHandler UdpDataReceived;

        void OnUdpDataReceived(byte[] data) => UdpDataReceived?.Invoke(this, data);

        public NetworkClient(bool autoReconnect)
            : base(autoReconnect, 1000, 8192)
        {
            // Attached in the constructor, so every state change, including those raised during a
            // connect, drives the UDP channel.
            StateChanged += NetworkClient_StateChanged;
        }

        private void NetworkClient_StateChanged(object sender, ClientStates state)
        {
            switch (state)
            {
                case ClientStates.Connected:
                    try
                    {
                        // Opened here rather than in the task, so a Disconnected that follows at
                        // once finds it to close. Binds LocalUdpPort, so a second client on the
                        // same machine needs a different local port, or the session has no UDP.
                        _udpClient = new UdpClient(LocalUdpPort);
                        _udpClient.Connect(Host, RemoteUdpPort);
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine("UDP CONNECT ERROR: " + e.Message);
                        break;
                    }
                    // Receive blocks until a datagram arrives. Closing the client in the default
                    // branch makes it throw, and that is how this loop ends.
                    _udpListenerTask = Task.Factory.StartNew(() =>
                    {
                        IPEndPoint endPoint = null;
                        try
                        {
                            while (true)
                            {
                                var data = _udpClient.Receive(ref endPoint);
                                OnUdpDataReceived(data);
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("UDP RECEIVE ERROR: " + e.Message);
                        }
                    });
                    break;
                default:
                    // Also reached for Connecting, so a new connect attempt closes UDP left from
                    // the previous session before TCP is reopened.
                    if (_udpClient != null)
                    {
                        try
                        {
                            _udpClient.Close();
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine(e.Message);
                        }
                        _udpClient = null;
                    }
                    // Waiting here keeps an old UDP listener from outliving the client it reads.
                    _udpListenerTask?.Wait();
                    break;
            }
        }

        public void Connect(string host, int tcpPort = DefaultTcpPort, int localUdpPort = DefaultLocalUdpPort)
        {
            // Clears an earlier disconnect request so this explicit call can proceed.
            IsDisconnecting = false;
            Host = host;
            TcpPort = tcpPort;
            LocalUdpPort = localUdpPort;
            InternalConnect();
        }

        protected override void InternalConnect()
        {
            lock (_syncRoot)
            {
                // A disconnect requested before this runs takes precedence: no link is opened and
                // only Disconnected is reported.
                if (IsDisconnecting)
                {
                    OnStateChanged(ClientStates.Disconnected);
                    return;
                }

                // Closes any previous TCP link and waits for its listener. The lock is reentrant,
                // so the nested lock in InternalDisconnect does not block.
                InternalDisconnect();
                OnStateChanged(ClientStates.Connecting);

                try
                {
                    Reconnect(Host, TcpPort, ConnectTimeout);

                    // The reply must be a Connect packet within ConnectTimeout. Anything else
                    // leaves response null and reaches the throw below.
                    var response = Send(new Packets.Common.GetConnect { UDPPort = (ushort) LocalUdpPort }, MainDeviceAddress,
                                        ConnectTimeout) as Packets.Common.Connect;

                    if (response != null)
                    {
                        // The first link closes while the state is still Connecting, so its
                        // listener ends without reporting Disconnected.
                        InternalDisconnect();
                        RemoteUdpPort = response.UDPPort;
                        Reconnect(Host, response.TCPPort, ConnectTimeout);
                        OnStateChanged(ClientStates.Connected);
                    }
                    else
                        throw new Exception("Не удалось подключиться к " + Host + ":" + TcpPort);
                }
                catch
                {
                    // Any failure closes what was opened, leaves the state Disconnected and
                    // rethrows to the caller.
                    InternalDisconnect();
                    OnStateChanged(ClientStates.Disconnected);
                    throw;
                }
            }
        }

        /// <summary>
        /// Resetting the decoder keeps leftover bytes from an earlier link from merging with the
        /// new stream. connectTimeout bounds only the connect wait; reads and writes on the link
        /// use DefaultResponseTimeout.
        /// </summary>
        private void Reconnect(string hostname, int port, int connectTimeout = ConnectTimeout)
        {
            _packetDecoder.Reset();

            _tcpClient = new TcpClient { SendTimeout = DefaultResponseTimeout, ReceiveTimeout = DefaultResponseTimeout };

            var connectResult = _tcpClient.BeginConnect(hostname, port, null, null);
            var success = connectResult.AsyncWaitHandle.WaitOne(connectTimeout);
            if (!success)
                throw new Exception("Не удалось подключиться к " + hostname + ":" + port);

            // EndConnect rethrows a failure of the finished attempt, such as a refused connection.
            _tcpClient.EndConnect(connectResult);

            Stream = _tcpClient.GetStream();

            _tcpListenerTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    var inputBuffer = new byte[BufferSize];
                    while (true)
                    {
                        // Read returns 0 when the peer closes, which ends the loop.
                        var inputBytesReaded = Stream.Read(inputBuffer, 0, inputBuffer.Length);
                        if (inputBytesReaded == 0) break;

                        // Raw bytes are reported before decoding, so byte-level observers see
                        // every chunk, including chunks that never decode into a packet.
                        OnBytesReceived(inputBuffer, inputBytesReaded);

                        _packetDecoder.Decode(inputBuffer, 0, inputBytesReaded);
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                }
                finally
                {
                    // Only a link that reached Connected reports losing it. Because ReceiveTimeout
                    // is set, a Read that gets no data within DefaultResponseTimeout also throws
                    // and ends here.
                    if (State == ClientStates.Connected) OnStateChanged(ClientStates.Disconnected);
                }
            });
        }



        /// <summary>
        /// Closing the stream makes a blocked Read in the listener throw or return 0, so the Wait
        /// below returns. Errors while closing are ignored because the link may already be gone.
        /// </summary>
        protected override void InternalDisconnect()
        {
            lock (_syncRoot)
            {
                if (_tcpClient != null)
                {
                    try
                    {
                        _tcpClient.GetStream().Close();
                    }
                    catch { /* ignored */}

                    try
                    {
                        _tcpClient.Close();
                    }
                    catch { /* ignored */}

                    _tcpClient = null;
                }

                _tcpListenerTask?.Wait();
            }
        }
    }
}
