// Replacement of the outside LANTAVEX.Acoustics.Packets namespaces and of
// LANTAVEX.Streams.ValueStreams: the packets of the .zaf format, with their own helper and units.
using LANTAVEX.Acoustics.Packets.Internal;
using LANTAVEX.CRC;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Packets.Helper;
using LANTAVEX.Serialization;

namespace LANTAVEX.Acoustics.Packets
{
    public enum Units : byte
    {
        Common = 0x00,
        Internal = 0x01,
    }

    public enum CommonCommands : byte
    {
        Note = 0x00,
    }

    public enum InternalCommands : byte
    {
        ADCData = 0x00,
        ADCChannelDescription = 0x01,
        PacketSection = 0x02,
    }

    /// <summary>Frames checked with CRC32; a packet starts with its unit and command.</summary>
    public class Helper : LANTAVEXHelperV2
    {
        public static Helper Instance { get; } = new Helper();

        private Helper() : base(typeof(Units), Polynom.CRC32) { }
    }

    public abstract class Packet : LANTAVEXPacket
    {
        [SerializableField(0)]
        public sealed override byte Unit { get; set; }

        [SerializableField(1)]
        public sealed override byte Command { get; set; }

        protected Packet()
        {
            Helper.Instance.SetQualifiers(this);
        }
    }
}

namespace LANTAVEX.Acoustics.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.Note)]
    public class Note : Packet
    {
        [SerializableField(0, Encodings.ASCII)]
        public string Data { get; set; }

        private Note() { }

        public Note(long timeStamp, string data)
        {
            TimeStamp = timeStamp;
            Data = data;
        }
    }
}

namespace LANTAVEX.Acoustics.Packets.Internal
{
    /// <summary>The samples of one channel; TypeBits as in DeviceData.</summary>
    [PacketQualifiers(Units.Internal, InternalCommands.ADCData)]
    public class ADCData : Packet
    {
        [SerializableField(0)]
        public byte Channel { get; set; }

        [SerializableField(1)]
        public ushort Index { get; set; }

        [SerializableField(2)]
        public byte TypeBits { get; set; }

        [SerializableField(3)]
        public byte[] RowData { get; set; }
    }

    [PacketQualifiers(Units.Internal, InternalCommands.ADCChannelDescription)]
    public class ADCChannelDescription : Packet
    {
        [SerializableField(0)]
        public byte Channel { get; set; }

        [SerializableField(1)]
        public bool IsEnabled { get; set; }

        [SerializableField(2)]
        public int MaxValue { get; set; }

        [SerializableField(3)]
        public int Scale { get; set; }

        [SerializableField(4)]
        public int Offset { get; set; }

        [SerializableField(5, Encodings.ASCII)]
        public string Name { get; set; }

        private ADCChannelDescription() { }

        public ADCChannelDescription(byte channel, bool isEnabled, int maxValue, int scale, int offset, string name)
        {
            Channel = channel;
            IsEnabled = isEnabled;
            MaxValue = maxValue;
            Scale = scale;
            Offset = offset;
            Name = name;
        }
    }

    /// <summary>A run of packets of one unit, command and channel: where it lies in the file and its rates.</summary>
    [PacketQualifiers(Units.Internal, InternalCommands.PacketSection)]
    public class PacketSection : Packet
    {
        [SerializableField(0)]
        public byte PacketUnit { get; set; }

        [SerializableField(1)]
        public byte PacketCommand { get; set; }

        [SerializableField(2)]
        public byte Channel { get; set; }

        [SerializableField(3)]
        public long Offset { get; set; }

        [SerializableField(4)]
        public long Length { get; set; }

        [SerializableField(5)]
        public long BeginTimeStamp { get; set; }

        [SerializableField(6)]
        public uint PacketRate { get; set; }

        [SerializableField(7)]
        public uint SampleRate { get; set; }

        [SerializableField(8)]
        public ushort PacketSize { get; set; }
    }
}

namespace LANTAVEX.Streams.ValueStreams
{
    public static class TimeStampHelper
    {
        /// <summary>The time stamp rounded down to a whole number of steps.</summary>
        public static long FloorTimeStamp(long timeStamp, int step) => step > 0 ? timeStamp - timeStamp % step : timeStamp;
    }
}
