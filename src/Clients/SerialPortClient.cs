/*
 * Talks to units over a serial port at 115200 baud, 8N1, or over a TCP link to a bridge, with the
 * same packet handling for both. Connect or ConnectTcp records which link to use and calls
 * InternalConnect. That method opens the link, starts a listener task that feeds bytes to the
 * packet decoder, and pings the main device; only an answered Ping moves the state to Connected.
 * InternalDisconnect closes whichever link is open, cancels pending requests and waits for the
 * listener.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading.Tasks;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Packets.Helper;

namespace LANTAVEX.Common.Clients
{
    public class SerialPortClient : Client
    {
        public string SerialPortName { get; private set; }

        private const int BaudRate = 115200;
        /// <summary>
        /// TcpConnectTimeout bounds the TCP connect wait, and ConnectTimeout is how long the Ping
        /// reply may take; both are in milliseconds.
        /// </summary>
        private const int TcpConnectTimeout = 250;
        private const int ConnectTimeout = 500;

        private SerialPort _serialPort;
        private TcpClient _tcpClient;

        /// <summary>
        /// Chooses the link InternalConnect opens: false uses SerialPortName, true uses _hostname
        /// and _port.
        /// </summary>
        private bool _isTcpConnection;
        private string _hostname;
        private int _port;

        private readonly object _syncRoot = new object();
        private Task _listenerTask;

        public SerialPortClient(bool autoReconnect, int defaultResponseTimeout = 2000,
            int bufferSize = 8192)
            : base(autoReconnect, defaultResponseTimeout, bufferSize)
        {
        }

        public void Connect(string serialPortName)
        {
            IsDisconnecting = false;
            _isTcpConnection = false;
            SerialPortName = serialPortName;
            InternalConnect();
        }

        public void ConnectTcp(string hostname, int port)
        {
            IsDisconnecting = false;
            _isTcpConnection = true;
            _hostname = hostname;
            _port = port;
            InternalConnect();
        }

        protected override void InternalConnect()
        {
            lock (_syncRoot)
            {
                // A disconnect requested earlier takes precedence: nothing is opened and only
                // Disconnected is reported.
                if (IsDisconnecting)
                {
                    OnStateChanged(ClientStates.Disconnected);
                    return;
                }

                InternalDisconnect();
                OnStateChanged(ClientStates.Connecting);

                try
                {
                    // Cleared so bytes left from a previous link are not joined to the new stream.
                    _packetDecoder.Reset();

                    if (!_isTcpConnection)
                    {
                        // Reads and writes on the port time out after DefaultResponseTimeout. A
                        // port that does not exist or is in use makes Open throw into the catch
                        // below.
                        _serialPort = new SerialPort(SerialPortName, BaudRate, Parity.None, 8, StopBits.One)
                        {
                            ReadTimeout = DefaultResponseTimeout,
                            WriteTimeout = DefaultResponseTimeout
                        };

                        _serialPort.Open();
                        Stream = _serialPort.BaseStream;
                    }
                    else
                    {
                        _tcpClient = new TcpClient {SendTimeout = DefaultResponseTimeout, ReceiveTimeout = DefaultResponseTimeout };

                        var connectResult = _tcpClient.BeginConnect(_hostname, _port, null, null);
                        var success = connectResult.AsyncWaitHandle.WaitOne(TcpConnectTimeout);
                        if (!success)
                            throw new Exception("Не удалось подключиться к " + _hostname + ":" + _port);

                        // EndConnect rethrows a refused or failed connect.
                        _tcpClient.EndConnect(connectResult);

                        Stream = _tcpClient.GetStream();
                    }

                    _listenerTask = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            var inputBuffer = new byte[BufferSize];
                            while (true)
                            {
                                // With a read timeout set, Read also throws after
                                // DefaultResponseTimeout with no data, which ends the loop the
                                // same way a closed link does.
                                var inputBytesReaded = Stream.Read(inputBuffer, 0, inputBuffer.Length);
                                if (inputBytesReaded == 0) break;

                                OnBytesReceived(inputBuffer, inputBytesReaded);

                                _packetDecoder.Decode(inputBuffer, 0, inputBytesReaded);
                            }
                        }
                        catch { /* ignored */ }
                        finally
                        {
                            // The Ping runs while the state is still Connecting, so a listener
                            // that stops during the check does not report Disconnected.
                            if (State == ClientStates.Connected) OnStateChanged(ClientStates.Disconnected);
                        }
                    });

                    // проверяем соединение
                    var response = Send<Ping>(MainDeviceAddress, ConnectTimeout);
                    // The reply comes back through the listener started above. A null reply counts
                    // as a failed connection.
                    if (response == null)
                    {
                        InternalDisconnect();
                        throw new TimeoutException();
                    }
                }
                catch
                {
                    // Whatever was opened is closed again.
                    InternalDisconnect();
                    OnStateChanged(ClientStates.Disconnected);
                    // Every failure is rethrown as one general exception naming the serial port or
                    // the bridge, and the original exception is lost.
                    throw new Exception("Не удалось подключиться к " + (_isTcpConnection ? _hostname + ":" + _port : SerialPortName));
                }

                // Reached only after the Ping reply. It sits outside the try, so exceptions from
                // state handlers are not turned into a connect failure.
                OnStateChanged(ClientStates.Connected);
            }
        }

        protected override void InternalDisconnect()
        {
            lock (_syncRoot)
            {
                // закрываем порт; both links are looked at, since Connect and ConnectTcp set the
                // kind of the new link before the old one is closed
                if (_serialPort != null)
                {
                    try
                    {
                        _serialPort.BaseStream.Close();
                    }
                    catch { /* ignored */ }

                    try
                    {
                        _serialPort.Close();
                    }
                    catch { /* ignored */ }

                    _serialPort = null;
                }
                if (_tcpClient != null)
                {
                    try
                    {
                        _tcpClient.GetStream().Close();
                    }
                    catch { /* ignored */ }

                    try
                    {
                        _tcpClient.Close();
                    }
                    catch { /* ignored */ }

                    _tcpClient = null;
                }

                // очищаем базу запросов
                lock (_requestList)
                {
                    foreach (var request in _requestList)
                    {
                        // Cancel makes a waiting GetResponse give up at once with a
                        // TimeoutException instead of waiting out its timeout.
                        request.Cancel();
                    }
                    _requestList.Clear();
                }

                // Closing the link above unblocks the listener's Read, so this wait ends. It runs
                // after the cancel, so senders are not left waiting in the meantime.
                _listenerTask?.Wait();
            }
        }
    }
}
