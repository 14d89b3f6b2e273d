// Device stand-in: plays the devices on the line for the library's clients, since no device can be
// had here. Address 1 is a БПР-2Т, address 2 the flash memory; other addresses give no answer. It
// speaks the library's own frames through its Helper and PacketDecoder and computes every answer
// from the request and its own state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using LANTAVEX.Common.Decoding;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Packets.DateTime;
using LANTAVEX.Common.Packets.Devices.BPR_2T;
using LANTAVEX.Common.Packets.Signals;
using LANTAVEX.Common.Packets.Statuses;
using LANTAVEX.Common.Packets.Storage;
using LANTAVEX.Common.Packets.StorageData.Common;
using LANTAVEX.Common.Packets.StorageData.SKG_1;
using LANTAVEX.CRC;
using LANTAVEX.DataTypes;
using LANTAVEX.Processing.Compressing;
using LANTAVEX.Serialization;
using Info = LANTAVEX.Common.Packets.Common.Info;
using GetInfo = LANTAVEX.Common.Packets.Common.GetInfo;
using StorageInfo = LANTAVEX.Common.Packets.Storage.Info;
using SetUpdate = LANTAVEX.Common.Packets.Storage.SetUpdate;
using Update = LANTAVEX.Common.Packets.Storage.Update;
using Section = LANTAVEX.Common.Packets.StorageData.Section;
using SectionMetadata = LANTAVEX.Common.Packets.StorageData.SectionMetadata;
using SKGDataSection = LANTAVEX.Common.Packets.StorageData.SKG_1.SKGDataSection;

namespace Stubs
{
    public class DeviceStandIn : IDisposable
    {
        public const byte BprAddress = 1, StorageAddress = 2;
        public const ushort SectionSize = 512, SectionsCount = 16, MaxRequestSize = 200, DataBlockLength = 64;
        public static readonly byte[] StorageId = { 0xC2, 0xDC, 0x90, 0x95, 0x56 };
        private const int AsyncPeriod = 200;

        public int TcpPort { get; }
        public int SessionPort { get; }
        public int UdpPort { get; }
        /// <summary>The flash image, built at start.</summary>
        public byte[] Flash { get; }
        /// <summary>The updates held; number 0 is the factory one and cannot be written.</summary>
        public List<byte[]> Updates { get; } = new List<byte[]>();
        /// <summary>While set, no device answers, as on a line whose devices have stopped.</summary>
        public bool Silent { get; set; }

        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly List<IPEndPoint> _udpTargets = new List<IPEndPoint>();
        private readonly UdpClient _udp;
        private readonly Timer _timer;
        private readonly Stopwatch _uptime = Stopwatch.StartNew();
        private readonly object _syncRoot = new object();

        private byte _mode;
        private ushort _config = 0x03FF;
        private ushort _current6Ma = 6000, _current18Ma = 18000;
        private DateTime _clock = DateTime.UtcNow;
        private TimeSpan _clockSetAt;
        private ushort _dataIndex;

        public DeviceStandIn(int tcpPort, int sessionPort, int udpPort)
        {
            TcpPort = tcpPort;
            SessionPort = sessionPort;
            UdpPort = udpPort;
            Flash = BuildFlash();
            Updates.Add(UpdateImage(DeviceTypes.BPR_2T, 3, new DateTime(2020, 5, 1, 0, 0, 0, DateTimeKind.Utc)));
            foreach (var port in new[] { tcpPort, sessionPort }.Distinct())
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                _listeners.Add(listener);
                new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            }
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            _timer = new Timer(_ => SendAsyncPackets(), null, AsyncPeriod, AsyncPeriod);
        }

        /// <summary>An update image starts with the device type, its revision and its build stamp.</summary>
        public static byte[] UpdateImage(DeviceTypes deviceType, ushort revision, DateTime buildTime) =>
            BitConverter.GetBytes((ushort) deviceType).Concat(BitConverter.GetBytes(revision))
                .Concat(BitConverter.GetBytes(new ShortDateTime(buildTime).SecondsCount)).ToArray();

        /// <summary>Sends raw bytes to every client, as a line would carry them.</summary>
        public void Broadcast(byte[] bytes)
        {
            lock (_syncRoot)
                foreach (var connection in _connections.ToList())
                    connection.Send(bytes);
        }

        public void Dispose()
        {
            _timer.Dispose();
            lock (_syncRoot)
            {
                foreach (var listener in _listeners) listener.Stop();
                foreach (var connection in _connections) connection.Close();
                _connections.Clear();
                _udp.Close();
            }
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    var connection = new Connection(this, client);
                    lock (_syncRoot) _connections.Add(connection);
                    new Thread(connection.Run) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void SendAsyncPackets()
        {
            Packet status, data;
            lock (_syncRoot)
            {
                status = BprStatus();
                data = Signal(_dataIndex++);
            }
            status.TimeStamp = data.TimeStamp = 0;
            var statusFrame = Helper.Instance.EncodePacket(status, true);
            var dataFrame = Helper.Instance.EncodePacket(data, true);
            Broadcast(statusFrame.Concat(dataFrame).ToArray());
            lock (_syncRoot)
            {
                foreach (var target in _udpTargets)
                {
                    try { _udp.Send(dataFrame, dataFrame.Length, target); }
                    catch (Exception) { }
                }
            }
        }

        private sealed class Connection
        {
            private readonly DeviceStandIn _owner;
            private readonly TcpClient _client;
            private readonly NetworkStream _stream;
            private readonly PacketDecoder _decoder = new PacketDecoder(false, true);

            public Connection(DeviceStandIn owner, TcpClient client)
            {
                _owner = owner;
                _client = client;
                _stream = client.GetStream();
                _decoder.PacketDecoded += (s, p) =>
                {
                    foreach (var reply in _owner.Answer(p, (IPEndPoint) _client.Client.RemoteEndPoint))
                    {
                        reply.SourceAddress = p.DestinationAddress;
                        reply.DestinationAddress = p.SourceAddress;
                        reply.TimeStamp = -p.TimeStamp;
                        Send(Helper.Instance.EncodePacket(reply, true));
                    }
                };
            }

            public void Run()
            {
                var buffer = new byte[4096];
                try
                {
                    int count;
                    while ((count = _stream.Read(buffer, 0, buffer.Length)) > 0)
                        _decoder.Decode(buffer, 0, count);
                }
                catch (Exception) { }
                Close();
                lock (_owner._syncRoot) _owner._connections.Remove(this);
            }

            public void Send(byte[] bytes)
            {
                lock (this)
                {
                    try { _stream.Write(bytes, 0, bytes.Length); }
                    catch (Exception) { }
                }
            }

            public void Close() => _client.Close();
        }

        /// <summary>The replies of the device at the request's destination address.</summary>
        private IEnumerable<Packet> Answer(Packet request, IPEndPoint peer)
        {
            lock (_syncRoot)
            {
                if (Silent) return new Packet[0];
                switch (request.DestinationAddress)
                {
                    case BprAddress: return AnswerBpr(request, peer);
                    case StorageAddress: return AnswerStorage(request);
                    default: return new Packet[0];
                }
            }
        }

        private IEnumerable<Packet> AnswerBpr(Packet request, IPEndPoint peer)
        {
            switch (request)
            {
                case Ping _:
                    return new[] { Ack(request, AcknowledgeResults.Ok) };
                case GetInfo _:
                    return new[] { new Info(1001, DeviceTypes.BPR_2T, 3, new ShortDateTime(new DateTime(2020, 5, 1, 0, 0, 0, DateTimeKind.Utc)).SecondsCount) };
                case GetConnect getConnect:
                    var target = new IPEndPoint(peer.Address, getConnect.UDPPort);
                    if (!_udpTargets.Contains(target)) _udpTargets.Add(target);
                    return new[] { new Connect { TCPPort = (ushort) SessionPort, UDPPort = (ushort) UdpPort } };
                case SetTime setTime:
                    _clock = new DateTime(2000 + setTime.YearRaw, setTime.Month, setTime.Day, setTime.Hour, setTime.Minute, setTime.Second, DateTimeKind.Utc);
                    _clockSetAt = _uptime.Elapsed;
                    return new[] { Ack(request, AcknowledgeResults.Ok) };
                case GetTime _:
                    var uptime = (uint) _uptime.Elapsed.TotalSeconds;
                    return new[] { new Time { DeviceShortDateTime = new ShortDateTime(_clock + (_uptime.Elapsed - _clockSetAt)).SecondsCount, WorkTimeRaw = 3600 + uptime, UptimeRaw = uptime } };
                case BPRSetMode setMode:
                    _mode = setMode.Mode;
                    return new[] { Ack(request, AcknowledgeResults.Ok) };
                case SetConfig setConfig:
                    _config = setConfig.Config;
                    return new[] { Ack(request, AcknowledgeResults.Ok) };
                case SetCurrentLoopAmperage setAmperage:
                    if (setAmperage.Current6Ma >= setAmperage.Current18Ma)
                        return new[] { Ack(request, AcknowledgeResults.ParameterError) };
                    _current6Ma = setAmperage.Current6Ma;
                    _current18Ma = setAmperage.Current18Ma;
                    return new[] { Ack(request, AcknowledgeResults.Ok) };
                case GetCurrentLoopAmperage _:
                    return new[] { new CurrentLoopAmperage { Current6Ma = _current6Ma, Current18Ma = _current18Ma } };
                default:
                    return new[] { Unknown(request, Units.Common, Units.DateTime, Units.Devices) };
            }
        }

        private IEnumerable<Packet> AnswerStorage(Packet request)
        {
            switch (request)
            {
                case Ping _:
                    return new[] { Ack(request, AcknowledgeResults.Ok) };
                case GetInfo _:
                    return new[] { new Info(2001, DeviceTypes.Storage, 1, new ShortDateTime(new DateTime(2021, 3, 1, 0, 0, 0, DateTimeKind.Utc)).SecondsCount) };
                case LANTAVEX.Common.Packets.Storage.GetInfo _:
                    return new[] { new StorageInfo { Size = (uint) Flash.Length, SectionSize = SectionSize, MaxRequestSize = MaxRequestSize, CurrentSectionIndex = 6 } };
                case GetId _:
                    return new[] { new Id { Value = StorageId } };
                case GetData getData:
                    return Blocks(Flash.Skip((int) getData.Offset).Take((int) getData.LengthSpeedRaw + 1).ToArray());
                case GetSectionsData sections:
                    var length = sections.LengthSpeedRaw + 1;
                    var bytes = Enumerable.Range(0, sections.SectionsCount + 1)
                        .SelectMany(i => Flash.Skip((int) sections.Offset + i * SectionSize).Take(length)).ToArray();
                    return Blocks(bytes);
                case GetUpdateInfo getUpdateInfo:
                    if (getUpdateInfo.Number >= Updates.Count)
                        return new[] { Ack(request, AcknowledgeResults.ParameterError) };
                    var image = Updates[getUpdateInfo.Number];
                    return new[] { new UpdateInfo
                    {
                        TotalCount = (byte) Updates.Count, Number = getUpdateInfo.Number,
                        DeviceType = (DeviceTypes) BitConverter.ToUInt16(image, 0), DeviceRevision = BitConverter.ToUInt16(image, 2),
                        BuildShortDateTime = BitConverter.ToUInt32(image, 4),
                    } };
                case SetUpdate setUpdate:
                    if (setUpdate.UpdateNumber == 0 || setUpdate.UpdateNumber > Updates.Count)
                        return new[] { Ack(request, AcknowledgeResults.Error, "Нет места для обновления " + setUpdate.UpdateNumber) };
                    if (setUpdate.UpdateNumber == Updates.Count) Updates.Add(new byte[0]);
                    var update = Updates[setUpdate.UpdateNumber];
                    var end = (setUpdate.BlockNumber + 1) * SetUpdate.DataLength;
                    if (update.Length < end) Array.Resize(ref update, end);
                    Buffer.BlockCopy(setUpdate.Data, 0, update, end - SetUpdate.DataLength, SetUpdate.DataLength);
                    Updates[setUpdate.UpdateNumber] = update;
                    return new[] { new Update { UpdateNumber = setUpdate.UpdateNumber, BlockNumber = setUpdate.BlockNumber } };
                default:
                    return new[] { Unknown(request, Units.Common, Units.Storage) };
            }
        }

        /// <summary>Data packets that cover the bytes, offsets counted from the request's start.</summary>
        private static IEnumerable<Packet> Blocks(byte[] bytes)
        {
            for (var offset = 0; offset < bytes.Length; offset += DataBlockLength)
                yield return new Data { Offset = (uint) offset, Bytes = bytes.Skip(offset).Take(DataBlockLength).ToArray() };
        }

        private static Acknowledge Ack(Packet request, AcknowledgeResults result, string message = "") => new Acknowledge
        {
            PacketUnit = request.Unit, PacketCommand = request.Command, Result = result, Message = message,
            PacketDeviceType = (request as DevicePacket)?.DeviceType ?? DeviceTypes.Unknown,
        };

        private static Acknowledge Unknown(Packet request, params Units[] served) =>
            Ack(request, served.Contains((Units) request.Unit) ? AcknowledgeResults.CommandUnknow : AcknowledgeResults.UnitUnknow);

        /// <summary>The БПР-2Т status: its mode, its config, the slave's current and the LEDs they light.</summary>
        private Status BprStatus()
        {
            var config = Serializer.Deserialize<Config>(BitConverter.GetBytes(_config), 0, 2);
            var rows = new byte[4][];
            for (var i = 0; i < 4; i++) rows[i] = new byte[4];
            foreach (var led in config.Leds.Where(l => l.Value == BPR_2T_LedGlowStatuses.SwitchedOn).Select(l => (int) l.Key).Append((int) Bpr2TLeds.Sensor))
                rows[0][led / 8] |= (byte) (1 << (led % 8));
            var lineAndSensor = new BPR_2T_Status
            {
                Mode = _mode, Link = Links.Data, Amperage = Amperages.Line20MA, SerialNumber = 3001,
                DeviceType = DeviceTypes.SKG_1_CurrentLoop, DeviceRevision = 2, BuildTimeStampRaw = 600000000,
                SlaveDeviceStatus = new SlaveDeviceStatus(_current6Ma / 1000.0, Bpr2TLeds.Crash),
            };
            var adc = new BPR_2T_ADCStatus
            {
                _SupplyVoltage15v = 15000, _SensorLine = 2534, _CurrentLoopVoltage = 12000, _CurrentLoopCurrent = (short) _current6Ma,
                _MCUTemperature = (short) (2500 + (_uptime.ElapsedMilliseconds / 1000 % 10) * 10), _MCUReferenceVoltage = 1200, _MCUSupplyVoltage = 3300,
            };
            return new Status
            {
                DeviceType = DeviceTypes.BPR_2T, LineAndSensor = lineAndSensor, Config = config, Adc = adc,
                Led = new BPR_2T_LedStatus { LedsRow0 = rows[0], LedsRow1 = rows[1], LedsRow2 = rows[2], LedsRow3 = rows[3] },
                SourceAddress = BprAddress,
            };
        }

        /// <summary>Two interleaved 16-bit channels at 1000 Hz, 50 samples each.</summary>
        private static DeviceData Signal(ushort index)
        {
            var samples = new ushort[100];
            for (var i = 0; i < samples.Length; i++)
                samples[i] = (ushort) (i % 2 == 0 ? 2048 + 1000 * Math.Sin((index * 50 + i / 2) / 10.0) : index);
            var data = new DeviceData
            {
                Channel = 0, ChannelCount = 2, DataType = DeviceDataTypes.Sequential, CompressionType = DeviceDataCompressionTypes.None,
                TypeBits = 0x10, Index = index, RowData = samples.SelectMany(BitConverter.GetBytes).ToArray(), SourceAddress = BprAddress,
            };
            SetSampleRate(data, 1000);
            return data;
        }

        internal static void SetSampleRate(object target, int sampleRateRaw) =>
            target.GetType().GetField("SampleRateRaw", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, sampleRateRaw);

        /// <summary>
        /// Sections of every kind that the library reads, each with its metadata and CRC32, and
        /// empty (erased) ones between them.
        /// </summary>
        private static byte[] BuildFlash()
        {
            var flash = Enumerable.Repeat((byte) 0xFF, SectionSize * SectionsCount).ToArray();
            var start = new DateTime(2024, 1, 10, 8, 0, 0, DateTimeKind.Utc);
            var sections = new Dictionary<int, Section>
            {
                [0] = CurrentLoopSection(DeviceTypes.DPS_9A_CurrentLoop, 4001, DeviceDataCompressionTypes.DynamicInt, 0, 100),
                [2] = CurrentLoopSection(DeviceTypes.MDPS_3_CurrentLoop, 4002, DeviceDataCompressionTypes.None, 0, 100),
                [3] = CurrentLoopSection(DeviceTypes.DPS_7V_CurrentLoop, 4003, DeviceDataCompressionTypes.DynamicInt, 2, 200),
                [4] = SkgSection(0, 0),
                [5] = SkgSection(4, 0x01),
                [7] = SkgSectionV1(8, 0),
                [8] = SkgSectionV1(9, 0x04),
                [9] = SkgSection(8, 0x01),
            };
            foreach (var pair in sections)
            {
                var section = pair.Value;
                var metadata = section.Metadata;
                metadata.ShortDateTime = new ShortDateTime(start.AddSeconds(section.WorkTimeRaw));
                var bytes = Serializer.Serialize(section);
                Array.Resize(ref bytes, SectionSize);
                BitConverter.GetBytes(CRC32.Calculate(bytes, 4, bytes.Length - 4)).CopyTo(bytes, 0);
                bytes.CopyTo(flash, pair.Key * SectionSize);
            }
            return flash;
        }

        private static T Header<T>(T section, DeviceTypes deviceType, uint serialNumber, byte command, uint workTime) where T : Section
        {
            section.Metadata = new SectionMetadata { SerialNumber = serialNumber, Unit = (byte) Units.StorageData, Command = command, DeviceType = deviceType };
            section.WorkTimeRaw = workTime;
            section.BuildShortDateTime = new ShortDateTime(500000000);
            section.DeviceRevision = 1;
            section.Configuration = 0x0005;
            section.Status = 0;
            return section;
        }

        /// <summary>Three blocks of 8 samples on two channels; the channels are numbered from channel.</summary>
        private static DataSection CurrentLoopSection(DeviceTypes deviceType, uint serialNumber, DeviceDataCompressionTypes compression, byte channel, uint workTime)
        {
            var section = Header(new DataSection(), deviceType, serialNumber, 0, workTime);
            section.Channel = channel;
            section.ChannelCount = 2;
            section.CompressionType = compression;
            section.ValueType = Serializer.Deserialize<LANTAVEX.Common.IO.ChData.IntegerType>(new byte[] { unchecked((byte) -16) }, 0, 1);
            SetSampleRate(section, 8);
            var raw = new List<byte>();
            for (uint block = 0; block < 3; block++)
            {
                raw.AddRange(BitConverter.GetBytes(100 + block * 8));
                raw.AddRange(BitConverter.GetBytes((ushort) 8));
                for (var c = 0; c < 2; c++)
                {
                    var values = Enumerable.Range(0, 8).Select(i => (short) (c * 1000 + block * 100 + i * 3)).ToArray();
                    if (compression == DeviceDataCompressionTypes.None)
                        raw.AddRange(values.SelectMany(BitConverter.GetBytes));
                    else
                        raw.AddRange(Coded(values.Select((v, i) => i == 0 ? v : v - values[i - 1])));
                }
            }
            section.DataRaw = raw.ToArray();
            return section;
        }

        private static SKGAlgorithmState Algorithm(byte answerLeak) => new SKGAlgorithmState { CountPartsLongQuotientLeak = 3, AnswerLeak = answerLeak };

        /// <summary>4 s at 8 Hz on four channels, stored as deltas per channel.</summary>
        private static SKGDataSection SkgSection(uint workTime, byte answerLeak)
        {
            var section = Header(new SKGDataSection(), DeviceTypes.SKG_1_CurrentLoop, 5001, (byte) LANTAVEX.Common.Packets.StorageData.SKG_1.Commands.DataSection, workTime);
            section.MCUTemperature = 25;
            section.MCUSupplyVoltageRaw = 132;
            section.SupplyVoltageRaw = 120;
            section.SignalSelfControl = 1000;
            section.NoiseSelfControl = 20;
            section.ErrorCount = 1;
            section.AlgorithmStates = new[] { Algorithm(answerLeak), Algorithm(0) };
            section.Count = 4 * 32;
            section.DataRaw = Coded(Enumerable.Range(0, section.Count).Select(i => i < 4 ? 10 * i : i % 4 - 1));
            return section;
        }

        /// <summary>1 s at 8 Hz on sixteen channels.</summary>
        private static SKGDataSectionV1 SkgSectionV1(uint workTime, byte answerLeak)
        {
            var section = Header(new SKGDataSectionV1(), DeviceTypes.SKG_1_CurrentLoop, 5001, (byte) LANTAVEX.Common.Packets.StorageData.SKG_1.Commands.DataSectionV1, workTime);
            section.MCUTemperature = 24;
            section.MCUSupplyVoltageRaw = 132;
            section.SupplyVoltageRaw = 121;
            section.NoiseSelfControl = 7;
            section.SignalSelfControlRaw = new byte[] { 10, 20 };
            section.ErrorCount = new byte[] { 0, 2 };
            section.AlgorithmState = Algorithm(answerLeak);
            section.Count = 16 * 8;
            section.DataRaw = Coded(Enumerable.Range(0, section.Count).Select(i => i < 16 ? i : 1));
            return section;
        }

        private static byte[] Coded(IEnumerable<int> values)
        {
            var buffer = new byte[4096];
            var offset = 0;
            foreach (var value in values)
                LANTAVEX.Common.IO.StorageOld.SKGDataSection.Coder(value, buffer, ref offset);
            return buffer.Take(offset).ToArray();
        }

        private static IEnumerable<byte> Coded(IEnumerable<short> values) => Coded(values.Select(v => (int) v));

        public static void Main(string[] args)
        {
            if (args.Length != 3 || !args.All(a => int.TryParse(a, out _)))
            {
                Console.Error.WriteLine("Запуск: DeviceStandIn <порт TCP> <порт сеанса TCP> <порт UDP>");
                Environment.Exit(2);
            }
            var ports = args.Select(int.Parse).ToArray();
            using (new DeviceStandIn(ports[0], ports[1], ports[2]))
            {
                Console.WriteLine($"Устройства на 127.0.0.1:{ports[0]} (сеанс {ports[1]}, UDP {ports[2]}); адрес 1 — БПР-2Т, адрес 2 — флеш-память.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
