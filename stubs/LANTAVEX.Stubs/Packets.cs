// Replacement of the outside LANTAVEX.Packets namespaces: the packet base, the qualifier
// registry with frame encoding, and the packet attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANTAVEX.CRC;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Packets.Attributes
{
    /// <summary>The values that pick a packet type, in wire order (unit, [device type], command).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PacketQualifiersAttribute : Attribute
    {
        public IList<object> Qualifiers { get; }

        public PacketQualifiersAttribute(params object[] qualifiers)
        {
            Qualifiers = qualifiers;
        }
    }

    /// <summary>Field order of a packet as shown to a reader; the bytes follow SerializableField.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class PacketFieldAttribute : Attribute
    {
        public int Index { get; }
        public Encodings Encoding { get; }

        public PacketFieldAttribute(int index, Encodings encoding = Encodings.ASCII)
        {
            Index = index;
            Encoding = encoding;
        }
    }
}

namespace LANTAVEX.Packets
{
    public abstract class LANTAVEXPacket
    {
        /// <summary>DateTime.Now.Ticks when made; a decoded packet takes the stamp of its frame.</summary>
        public long TimeStamp { get; set; } = DateTime.Now.Ticks;

        public abstract byte Unit { get; set; }
        public abstract byte Command { get; set; }
    }

    /// <summary>
    /// Qualifier registry built from [PacketQualifiers] on the types in the assembly of the units
    /// enum, keyed by the numeric values, plus the byte conversions.
    /// </summary>
    public abstract class LANTAVEXHelper
    {
        private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        private readonly Dictionary<Type, IList<object>> _qualifiers = new Dictionary<Type, IList<object>>();

        protected LANTAVEXHelper(Type unitsType)
        {
            foreach (var type in unitsType.Assembly.GetTypes())
            {
                foreach (PacketQualifiersAttribute attribute in type.GetCustomAttributes(typeof(PacketQualifiersAttribute), false))
                {
                    _types[Key(attribute.Qualifiers)] = type;
                    if (!_qualifiers.ContainsKey(type)) _qualifiers[type] = attribute.Qualifiers;
                }
            }
        }

        private static string Key(IEnumerable<object> qualifiers) => string.Join(",", qualifiers.Select(q => Convert.ToInt64(q)));

        public bool TryGetPacketType(IList<object> qualifiers, out Type type) => _types.TryGetValue(Key(qualifiers), out type);

        public Type GetPacketType(params object[] qualifiers)
        {
            if (!TryGetPacketType(qualifiers, out var type))
                throw new KeyNotFoundException("Тип пакета не найден: " + Key(qualifiers));
            return type;
        }

        public bool TryGetFirstQualifiers(Type type, out IList<object> qualifiers) => _qualifiers.TryGetValue(type, out qualifiers);

        public bool TryGetQualifiers(Type type, out IList<object> qualifiers) => TryGetFirstQualifiers(type, out qualifiers);

        public byte GetPacketUnit(Type type) => Convert.ToByte(_qualifiers[type][0]);

        public byte GetPacketCommand(Type type) => Convert.ToByte(_qualifiers[type].Last());

        /// <summary>Qualifiers of a serialized packet: by default unit and command in its first two bytes.</summary>
        protected virtual List<object> GetQualifiers(byte[] buffer, int offset, int length)
        {
            if (length < 2) throw new Serialization.Exceptions.InvalidLengthException();
            return new List<object> { buffer[offset], buffer[offset + 1] };
        }

        public virtual void SetQualifiers(LANTAVEXPacket packet)
        {
            if (!TryGetFirstQualifiers(packet.GetType(), out var qualifiers))
                throw new Exception("Для типа " + packet.GetType() + " не определен набор спецификаторов.");
            packet.Unit = Convert.ToByte(qualifiers[0]);
            packet.Command = Convert.ToByte(qualifiers.Last());
        }

        /// <summary>Picks the type from the qualifiers of the serialized packet and reads it.</summary>
        public LANTAVEXPacket DecodePacket(byte[] buffer, int offset, int length)
        {
            var qualifiers = GetQualifiers(buffer, offset, length);
            if (!TryGetPacketType(qualifiers, out var type) || !typeof(LANTAVEXPacket).IsAssignableFrom(type))
                throw new NotSupportedException("Неизвестный пакет: " + Key(qualifiers));
            return (LANTAVEXPacket) Serializer.Deserialize(buffer, offset, length, type);
        }

        public static object FromByteArray(byte[] buffer, int offset, int length, Type type, SerializableFieldAttribute attribute = null)
        {
            var end = length < 0 ? buffer.Length : offset + length;
            return Serializer.Read(buffer, ref offset, end, type, attribute ?? Serializer.Whole);
        }

        /// <summary>Reads length bytes of the stream as T; with requireKnownLength they must all be there.</summary>
        public static T FromByteArray<T>(Stream stream, int length, bool requireKnownLength = true)
        {
            if (requireKnownLength && stream.Length - stream.Position < length)
                throw new InvalidDataException("Недостаточно данных в потоке.");
            return (T) FromByteArray(Extensions.StreamExtensions.ReadExact(stream, length), 0, length, typeof(T));
        }

        public static void ToByteArray(object value, Stream stream)
        {
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true))
                Serializer.Write(writer, value, value.GetType(), Serializer.Whole);
        }
    }
}

namespace LANTAVEX.Packets.Helper
{
    /// <summary>
    /// Frames: 0xA5 0x5A, the length of what follows up to the CRC (ushort), the time stamp (8
    /// bytes, where encoded), the serialized packet, then the CRC of everything after the two
    /// start bytes (2 bytes for CCITT, 4 for CRC32), all little-endian.
    /// </summary>
    public abstract class LANTAVEXHelperV2 : LANTAVEXHelper
    {
        public const byte Start0 = 0xA5, Start1 = 0x5A;
        public const int HeaderLength = 4, TimeStampLength = 8;

        public Polynom Polynom { get; }
        public int CrcLength => Polynom == Polynom.CCITT ? 2 : 4;

        protected LANTAVEXHelperV2(Type unitsType, Polynom polynom) : base(unitsType)
        {
            Polynom = polynom;
        }

        public uint CalculateCrc(byte[] buffer, int offset, int length) =>
            Polynom == Polynom.CCITT ? CRC16.Calculate(buffer, offset, length) : CRC32.Calculate(buffer, offset, length);

        public byte[] EncodePacket(LANTAVEXPacket packet, bool encodeTimeStamp = true)
        {
            var payload = Serializer.Serialize(packet);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Start0);
                writer.Write(Start1);
                writer.Write((ushort) (payload.Length + (encodeTimeStamp ? TimeStampLength : 0)));
                if (encodeTimeStamp) writer.Write(packet.TimeStamp);
                writer.Write(payload);
                writer.Flush();
                var frame = stream.ToArray();
                var crc = CalculateCrc(frame, 2, frame.Length - 2);
                if (CrcLength == 2) writer.Write((ushort) crc);
                else writer.Write(crc);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
