/*
 * Abstract base for a client that exchanges framed packets with addressed devices over a Stream
 * that a subclass provides through InternalConnect and InternalDisconnect. Outgoing requests get a
 * unique timestamp, are encoded and written under one send lock, and stay registered in a request
 * list while their responses are awaited. Decoded packets go first to those pending requests and
 * only then out as async or unhandled events. State changes drive the statistics and a keep-alive
 * ping timer, and Scan keeps the Devices table in step with the devices that answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Clients.Devices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using LANTAVEX.Common.Decoding;
using Timer = System.Timers.Timer;

namespace LANTAVEX.Common.Clients
{
    public abstract class Client
    {
        public delegate void StateChangedEventHandler(object sender, ClientStates state);
        public event StateChangedEventHandler StateChanged;
        /// <summary>
        /// Repeated states are ignored. A lost link is reported as Disconnected before the
        /// automatic reconnect starts.
        /// </summary>
        protected void OnStateChanged(ClientStates state)
        {
            // Side effects sit inside this check, so reporting Connected twice neither restarts
            // statistics nor restarts the timer; states other than Connected and Disconnected
            // change only State.
            if (state != State)
            {
                switch (state)
                {
                    case ClientStates.Connected:
                        Statistics.StartWriting();
                        _checkConnectionTimer.Start();
                        break;
                    case ClientStates.Disconnected:
                        Statistics.EndWriting();
                        _checkConnectionTimer.Stop();
                        // Disconnect sets IsDisconnecting, so a drop the caller asked for never
                        // schedules a reconnect.
                        if (AutoReconnect && !IsDisconnecting)
                        {
                            this.State = state;
                            StateChanged?.Invoke(this, State);
                            // The reconnect runs on a pool task after ReconnectTimeout
                            // milliseconds; any exception from InternalConnect is swallowed, so a
                            // failed attempt leaves State at Disconnected.
                            Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    Thread.Sleep(ReconnectTimeout);
                                    InternalConnect();
                                }
                                catch { }
                            });
                            // Returning here skips the shared assignment below, which would
                            // otherwise raise StateChanged a second time.
                            return;
                        }
                        break;
                }
                this.State = state;
                StateChanged?.Invoke(this, State);
            }
        }

        public delegate void DeviceConnectedEventHandler(object sender, Device device);
        public event DeviceConnectedEventHandler DeviceConnected;
        protected void OnDeviceConnected(Device device)
        {
            DeviceConnected?.Invoke(this, device);
        }

        private void AddDevice(Device device)
        {

            // A new address is added and announced; an address holding a device that is not Equal
            // to the new one is replaced, raising DeviceDisconnected for the old device and then
            // DeviceConnected; an equal device is ignored, so repeated scans raise no events.
            if (!Devices.TryGetValue(device.Address, out Device dev))
            {
                this.Devices.Add(device.Address, device);
                OnDeviceConnected(device);
            }
            else if (!device.Equals(dev))
            {
                RemoveDevice(dev);
                this.Devices.Add(device.Address, device);
                OnDeviceConnected(device);
            }
        }

        public delegate void DeviceDisconnectedEventHandler(object sender, Device device);
        public event DeviceDisconnectedEventHandler DeviceDisconnected;
        protected void OnDeviceDisconnected(Device device)
        {
            DeviceDisconnected?.Invoke(this, device);
        }
        private void RemoveDevice(Device device)
        {
            // An unknown address is a no-op and raises no event.
            if (!Devices.ContainsKey(device.Address)) return;
            this.Devices.Remove(device.Address);
            OnDeviceDisconnected(device);
        }
        private void RemoveDevice(byte address)
        {
            if (!Devices.ContainsKey(address)) return;
            RemoveDevice(Devices[address]);
        }

        public event EventHandler ScanningStarted;
        private void OnScanningStarted() { ScanningStarted?.Invoke(this, EventArgs.Empty); }
        public event EventHandler ScanningCompleted;
        private void OnScanningCompleted() { ScanningCompleted?.Invoke(this, EventArgs.Empty); }

        /// <summary>
        /// Guards only the range overload of Scan against reentry; the single-address overload does
        /// not check it.
        /// </summary>
        public bool IsScanning { get; private set; } = false;

        public delegate void PacketReceivedEventHandler(object sender, Packet packet);
        public event PacketReceivedEventHandler PacketReceived;
        private void OnPacketReceived(Packet packet) { PacketReceived?.Invoke(this, packet); }

        public event PacketReceivedEventHandler AsyncPacketReceived;
        private void OnAsyncPacketReceived(Packet packet) { AsyncPacketReceived?.Invoke(this, packet); }
        public event PacketReceivedEventHandler UnhandledPacketReceived;
        private void OnUnhandledPacketReceived(Packet packet) { UnhandledPacketReceived?.Invoke(this, packet); }

        public event LANTAVEX.Decoding.LANTAVEXPacketDecoder<Packet, LANTAVEX.Packets.Helper.LANTAVEXHelperV2>.InvalidPacketDecodedEventHandler InvalidPacketDecoded;
        private void OnInvalidPacketDecoded(byte[] buffer, Exception exception) { InvalidPacketDecoded?.Invoke(this, buffer, exception); }

        public delegate void PacketSendedEventHandler(object sender, Packet packet);
        public event PacketSendedEventHandler PacketSended;
        private void OnPacketSended(Packet packet) { PacketSended?.Invoke(this, packet); }

        public delegate void BytesReceivedEventHandler(object sender, byte[] buffer, int length);
        public event BytesReceivedEventHandler BytesReceived;
        protected void OnBytesReceived(byte[] buffer, int length)
        {
            // Bytes are counted before subscribers see the buffer.
            Statistics.HandleBytes(length);
            BytesReceived?.Invoke(this, buffer, length);
        }

        public ClientStates State { get; private set; } = ClientStates.Disconnected;

        private readonly Dictionary<int, object> _requestSyncObjects = new Dictionary<int, object>();
        private readonly object _sendSyncRoot = new object();
        public ClientStatistics Statistics { get; } = new ClientStatistics(1000, 3);

        public SortedDictionary<byte, Device> Devices { get; } = new SortedDictionary<byte, Device>();
        /// <summary>
        /// Timestamps are decoded because InternalSend and the PacketDecoded handler match
        /// responses to requests by them.
        /// </summary>
        protected PacketDecoder _packetDecoder = new PacketDecoder(false, true);
        protected List<Request> _requestList = new List<Request>();

        public int BufferSize { get; }
        public Stream Stream { get; protected set; }
        public bool AutoReconnect { get; }
        public readonly int DefaultResponseTimeout;
        /// <summary>
        /// Milliseconds, since it is passed to Thread.Sleep.
        /// </summary>
        private const int ReconnectTimeout = 100;
        private Timer _checkConnectionTimer;
        protected bool IsDisconnecting;

        /// <summary>
        /// Default destination for sends and the target of the keep-alive ping.
        /// </summary>
        public const byte MainDeviceAddress = 1;
        /// <summary>
        /// Stamped as the source address on every outgoing packet.
        /// </summary>
        protected const byte PCAddress = 0;
        private const int DefaultBufferSize = 8192;

        protected Client(bool autoReconnect, int defaultResponseTimeout, int bufferSize = DefaultBufferSize)
        {
            this.AutoReconnect = autoReconnect;
            this.DefaultResponseTimeout = defaultResponseTimeout;
            this.BufferSize = bufferSize;
            this._packetDecoder.PacketDecoded += _packetDecoder_PacketDecoded;
            this._packetDecoder.InvalidPacketDecoded += _packetDecoder_InvalidPacketDecoded;
            // The ping fires four times per response timeout, e.g. 2000 ms gives a 500 ms
            // interval, so a ping can still be waiting when the next tick fires; the send lock
            // keeps the two frames apart.
            _checkConnectionTimer = new Timer(DefaultResponseTimeout / 4.0);
            _checkConnectionTimer.Elapsed += _checkConnectionTimer_Elapsed;
        }

        private void Statistics_StatisticsUpdated(object sender, EventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"Статистика: {Statistics.ReceivedPacketRate} (п/с), {Statistics.ReceivedByteRate} (Б/с). " +
                $"Невалидные пакеты: {Statistics.InvalidPacketsCount}");
        }
        /// <summary>
        /// One attempt with no delay and the default timeout; a reply of any packet type passes,
        /// while a send that throws or yields no reply returns null.
        /// </summary>
        private void _checkConnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A ping with no response drops the connection.
            if (Send<Ping, Packet>(MainDeviceAddress, 1, 0) == null)
            {
                InternalDisconnect();
            }
        }

        private void _packetDecoder_InvalidPacketDecoded(object sender, byte[] buffer, Exception exception)
        {
            // Every invalid packet is counted, but the event is raised only while Connected.
            Statistics.HandleInvalidPacket();
            if (State == ClientStates.Connected) OnInvalidPacketDecoded(buffer, exception);

        }

        private void _packetDecoder_PacketDecoded(object sender, Packet e)
        {
            // Every decoded packet is counted and raised through PacketReceived, whatever the
            // state.
            Statistics.HandlePacket(e);
            OnPacketReceived(e);
            // Packets with a negative timestamp are offered to each pending request; the first
            // request that claims one consumes it, and the return leaves the lock.
            if (e.TimeStamp < 0)
            {
                lock (_requestList)
                {
                    foreach (var r in _requestList)
                    {
                        if (r.IsResponse(e)) return;
                    }
                }
            }
            if (State == ClientStates.Connected)
            {
                // A zero timestamp marks an async packet; positive stamps and negative stamps that
                // no request claimed are reported as unhandled.
                if (e.TimeStamp == 0) OnAsyncPacketReceived(e);
                else OnUnhandledPacketReceived(e);
            }
        }

        protected abstract void InternalConnect();
        protected abstract void InternalDisconnect();

        /// <summary>
        /// The bounds are inclusive, and the int loop variable lets maxAddress be 255 without
        /// wrapping; if minAddress exceeds maxAddress, only the start and completion events are
        /// raised.
        /// </summary>
        public void Scan(byte minAddress, byte maxAddress, int numberOfAttempts = 3, int? timeout = null)
        {
            if (IsScanning)
                return;
            IsScanning = true;
            OnScanningStarted();
            for (int i = minAddress; i <= maxAddress; i++)
            {
                Scan((byte)i, numberOfAttempts, timeout);
            }
            IsScanning = false;
            OnScanningCompleted();
        }

        /// <summary>
        /// Each attempt ends on an Info reply, which adds the device, or on anything else except a
        /// LineBusy acknowledgement, which removes the address. A busy line with attempts left
        /// waits 500 ms and tries again: with three attempts that all report busy, the method waits
        /// twice and then removes the device. With zero attempts nothing changes.
        /// </summary>
        public void Scan(byte address, int numberOfAttempts = 3, int? timeout = null)
        {
            for (int i = 0; i < numberOfAttempts; i++)
            {
                Packet resp = null;
                try
                {
                    resp = Send<GetInfo>(address, timeout);
                }
                catch
                {
                    ; // Ответ по определённому адресу отсутствует
                }
                if (resp is Info info)
                {
                    AddDevice(new Device(this, info));
                    return;
                }
                if (i != numberOfAttempts - 1 && resp is Acknowledge ack && ack.Result == AcknowledgeResults.LineBusy)
                {
                    System.Threading.Thread.Sleep(500);
                }
                else
                {
                    RemoveDevice(address);
                    return;
                }
            }
        }

        public void Disconnect()
        {
            IsDisconnecting = true;
            // Taking the first element each time avoids changing the dictionary during
            // enumeration; each removal raises DeviceDisconnected before the link is closed.
            while (Devices.Count > 0)
            {
                RemoveDevice(Devices.Values.ElementAt(0));
            }
            InternalDisconnect();
        }
        /// <summary>
        /// A reply of another type counts as a failed attempt and is retried; the delay falls only
        /// between attempts, and null means no attempt got a TResponse.
        /// </summary>
        public TResponse Send<TRequest, TResponse>(byte destDeviceAddress, int numberOfAttempts, int delay, int? timeout = null)
            where TRequest : Packet, new()
            where TResponse : Packet
        {
            for (int i = 0; i < numberOfAttempts; i++)
            {
                try
                {
                    if (Send<TRequest>(destDeviceAddress, timeout) is TResponse packet) return packet;
                }
                catch
                {
                    ; // Попробовать снова
                }
                if (i != numberOfAttempts - 1) Thread.Sleep(delay);
            }
            return null;
        }

        public Packet Send<T>(byte destDeviceAddress = MainDeviceAddress, int? timeout = null)
            where T : Packet, new()
        {
            return Send(new T(), destDeviceAddress, timeout);
        }
        public Packet Send(Packet packet, byte destDeviceAddress = MainDeviceAddress, int? timeout = null)
        {
            // The false predicate keeps only the first response; if none arrives, indexing the
            // empty list throws, which the retrying overload and Scan catch.
            return Send(packet, p => false, destDeviceAddress, timeout).ToList()[0];
        }
        /// <summary>
        /// Being an iterator, this sends nothing until the result is enumerated, and the timeout
        /// and destination are also applied only then.
        /// </summary>
        public IEnumerable<Packet> Send(Packet packet, Func<Packet, bool> continueHandlingPredicate, byte destDeviceAddress = MainDeviceAddress, int? timeout = null)
        {
            // Таймаут
            if (!timeout.HasValue) timeout = DefaultResponseTimeout;
            // Источник и приёмник
            packet.DestinationAddress = destDeviceAddress;

            // Ответы
            foreach (var p in InternalSend(packet, continueHandlingPredicate, timeout.Value))
            {
                yield return p;
            }
        }

        /// <summary>
        /// No request is registered, so any reply goes through the async or unhandled path.
        /// </summary>
        public void SendOneWay<T>(byte destDeviceAddress = MainDeviceAddress)
            where T : Packet, new()
        {
            SendOneWay(new T(), destDeviceAddress);
        }
        public void SendOneWay(Packet packet, byte destDeviceAddress = MainDeviceAddress)
        {
            // Источник и приёмник
            packet.DestinationAddress = destDeviceAddress;
            InternalSendOneWay(packet);
        }
        protected void InternalSendOneWay(Packet packet)
        {
            // Shares the lock with InternalSend so one-way and request frames never interleave on
            // the stream; the timestamp is not made unique here.
            lock (_sendSyncRoot)
            {
                packet.SourceAddress = PCAddress;
                var data = Packets.Helper.Instance.EncodePacket(packet, true);
                Stream.Write(data, 0, data.Length);
                Stream.Flush();
            }
            OnPacketSended(packet);
        }

        /// <summary>
        /// Timestamp of the last request written, read and written only under the send lock.
        /// </summary>
        private long _lastOutgoingPacketTimeStamp;
        protected IEnumerable<Packet> InternalSend(Packet packet, Func<Packet, bool> continueHandlingPredicate, int timeout)
        {
            var request = new Request(packet, continueHandlingPredicate);
            try
            {
                // Stamp and frame are taken one sender at a time, so the keep-alive timer and a
                // caller's thread neither share a stamp nor mix their bytes.
                lock (_sendSyncRoot)
                {
                    // Пакетам присваивается уникальное значение временной метки.
                    // Это даёт возможность сопоставлять их с ответами.
                    if (packet.TimeStamp == _lastOutgoingPacketTimeStamp) packet.TimeStamp++;
                    // A stamp is compared only with the previous request's stamp: two packets both
                    // stamped 500 go out as 500 and 501.
                    _lastOutgoingPacketTimeStamp = packet.TimeStamp;
                    // Передача данных
                    packet.SourceAddress = PCAddress;
                    var data = Packets.Helper.Instance.EncodePacket(packet, true);
                    lock (_requestList)
                    {
                        // Registered before writing so a fast reply cannot arrive before it can be
                        // matched; a write that fails still unregisters it below.
                        _requestList.Add(request);
                    }
                    Stream.Write(data, 0, data.Length);
                    Stream.Flush();
                }
                // Raised outside the lock so slow handlers do not hold up other senders.
                OnPacketSended(packet);
                // Responses are yielded as the request produces them within the timeout; if the
                // caller stops enumerating early, disposing the iterator still runs the finally
                // block.
                foreach (var p in request.GetResponse(timeout))
                {
                    yield return p;
                }
            }
            finally
            {
                lock (_requestList)
                {
                    // Unregistering leaves later packets with this stamp to fall through to the
                    // unhandled path.
                    _requestList.Remove(request);
                }
            }
        }
    }
}
