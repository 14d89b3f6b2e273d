// Replacement of the small outside namespaces that src/ imports: CRC, data types, stream
// extensions, the DynamicInt decompressor and the Helpers enum and quantity attributes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using LANTAVEX.Serialization;

namespace LANTAVEX.CRC
{
    public enum Polynom
    {
        CCITT,
        CRC32,
    }

    public static class CRC32
    {
        private static readonly uint[] Table = new uint[256];

        static CRC32()
        {
            for (uint i = 0; i < 256; i++)
            {
                var c = i;
                for (var k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                Table[i] = c;
            }
        }

        public static uint Calculate(byte[] buffer, int offset, int length)
        {
            var crc = 0xFFFFFFFF;
            for (var i = offset; i < offset + length; i++)
                crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }
    }

    /// <summary>CRC-16/CCITT-FALSE: polynomial 0x1021, start value 0xFFFF.</summary>
    public static class CRC16
    {
        public static ushort Calculate(byte[] buffer, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (var i = offset; i < offset + length; i++)
            {
                crc ^= (ushort) (buffer[i] << 8);
                for (var k = 0; k < 8; k++)
                    crc = (crc & 0x8000) != 0 ? (ushort) ((crc << 1) ^ 0x1021) : (ushort) (crc << 1);
            }
            return crc;
        }
    }
}

namespace LANTAVEX.DataTypes
{
    /// <summary>Four bytes: seconds since 2000-01-01 00:00 UTC.</summary>
    public struct ShortDateTime : ISerializable
    {
        public static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [SerializableField(0)]
        public uint SecondsCount { get; private set; }

        public ShortDateTime(uint secondsCount)
        {
            SecondsCount = secondsCount;
        }

        public ShortDateTime(DateTime utcTime) : this((uint) (utcTime.ToUniversalTime() - Epoch).TotalSeconds) { }

        public DateTime DateTime => Epoch.AddSeconds(SecondsCount);
    }
}

namespace LANTAVEX.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>Reads exactly length bytes or throws EndOfStreamException.</summary>
        public static byte[] ReadExact(this Stream stream, int length)
        {
            var buffer = new byte[length];
            stream.ReadExactly(buffer, 0, length);
            return buffer;
        }
    }
}

namespace LANTAVEX.Processing.Compressing
{
    public enum DeviceDataCompressionTypes : byte
    {
        None = 0,
        DynamicInt = 1,
        DynamicIntWithSimpleVector = 2,
    }

    /// <summary>
    /// Variable-length integers: the first byte holds the sign in bit 6 and the low 6 bits, each
    /// further byte 7 bits; bit 7 marks that another byte follows.
    /// </summary>
    public static class DynamicIntCompressor
    {
        public static int Decompress(byte[] buffer, ref int offset)
        {
            var first = buffer[offset++];
            var value = first & 0x3F;
            var shift = 6;
            for (var b = first; (b & 0x80) != 0; shift += 7)
            {
                b = buffer[offset++];
                value += (b & 0x7F) << shift;
            }
            return (first & 0x40) != 0 ? -value : value;
        }

        /// <summary>Channel after channel, length values each: the first absolute, then deltas.</summary>
        public static Dictionary<int, Array> DecompressChannels(byte[] buffer, ref int offset, Type elementType, byte channelStartIdx, byte channelCount, ushort length)
        {
            var result = Channels(elementType, channelStartIdx, channelCount, length);
            for (var c = 0; c < channelCount; c++)
            {
                long value = 0;
                for (var i = 0; i < length; i++)
                    result[channelStartIdx + c].SetValue(Convert.ChangeType(value += Decompress(buffer, ref offset), elementType), i);
            }
            return result;
        }

        /// <summary>One vector of all channels per sample: the first absolute, then deltas from the previous one.</summary>
        public static Dictionary<int, Array> DecompressChannelsVector(byte[] buffer, ref int offset, Type elementType, byte channelStartIdx, byte channelCount, ushort length)
        {
            var result = Channels(elementType, channelStartIdx, channelCount, length);
            var vector = new long[channelCount];
            for (var i = 0; i < length; i++)
                for (var c = 0; c < channelCount; c++)
                    result[channelStartIdx + c].SetValue(Convert.ChangeType(vector[c] += Decompress(buffer, ref offset), elementType), i);
            return result;
        }

        /// <summary>Channel after channel, length raw little-endian values each.</summary>
        public static Dictionary<int, Array> DecompressChannelsNone(byte[] buffer, ref int offset, Type elementType, byte channelStartIdx, byte channelCount, ushort length)
        {
            var result = new Dictionary<int, Array>();
            var byteLength = Serializer.GetTypeByteLength(elementType.MakeArrayType(), length);
            for (var c = 0; c < channelCount; c++, offset += byteLength)
                result[channelStartIdx + c] = (Array) Packets.LANTAVEXHelper.FromByteArray(buffer, offset, byteLength, elementType.MakeArrayType());
            return result;
        }

        private static Dictionary<int, Array> Channels(Type elementType, byte channelStartIdx, byte channelCount, ushort length)
        {
            var result = new Dictionary<int, Array>();
            for (var c = 0; c < channelCount; c++)
                result[channelStartIdx + c] = Array.CreateInstance(elementType, length);
            return result;
        }
    }
}

namespace Helpers.Enums
{
    [AttributeUsage(AttributeTargets.Field)]
    public class FullDescriptionAttribute : Attribute
    {
        public string FullDescription { get; }

        public FullDescriptionAttribute(string fullDescription)
        {
            FullDescription = fullDescription;
        }
    }

    public static class EnumExtensions
    {
        /// <summary>The Description of the member, or its name where it has none.</summary>
        public static string GetDescription(this Enum value) =>
            Field(value)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();

        /// <summary>The FullDescription of the member, falling back to its description.</summary>
        public static string GetFullDescription(this Enum value) =>
            Field(value)?.GetCustomAttribute<FullDescriptionAttribute>()?.FullDescription ?? value.GetDescription();

        private static FieldInfo Field(Enum value) => value.GetType().GetField(value.ToString());
    }
}

namespace Helpers.PhysicalQuantities
{
    public enum MeasurementUnits
    {
        Amper,
    }

    /// <summary>The unit of a raw value and its decimal power, e.g. Amper and -6 for microamperes.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class PhysicalQuantityDescriptionAttribute : Attribute
    {
        public MeasurementUnits Unit { get; }
        public int Power { get; }

        public PhysicalQuantityDescriptionAttribute(MeasurementUnits unit, int power)
        {
            Unit = unit;
            Power = power;
        }
    }
}
