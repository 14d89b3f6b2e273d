/*
 * Defines the storage-unit packets. A device reports its storage geometry in Info, and the read
 * requests are built from that Info, so each request is checked against the storage size, section
 * size and maximum request size before any field is set. GetData reads one contiguous byte range.
 * GetSectionsData reads the same slice from a run of consecutive sections. Both report their total
 * byte count through StorageDataRequest.Length, and replies arrive as Data chunks placed by
 * Offset.
 */
using System;
using LANTAVEX.DataTypes;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;
using System.Linq;

namespace LANTAVEX.Common.Packets.Storage
{
    [PacketQualifiers(Units.Storage, StorageCommands.GetUpdateInfo)]
    public class GetUpdateInfo : Packet
    {
        [SerializableField(0, dimensional: true)]
        public byte Number { get; }

        public GetUpdateInfo(byte number)
        {
            Number = number;
        }
    }

    [PacketQualifiers(Units.Storage, StorageCommands.Id)]
    public class Id : Packet
    {
        private readonly byte[][] _validIds = new byte[2][]
        {
            new byte[] { 0xC2, 0xDC, 0x90, 0x95, 0x56 },
            new byte[] { 0xEC, 0xD3, 0x51, 0x95, 0x58 },
        };

        [SerializableField(0, 5)]
        public byte[] Value { get; internal set; }

        /// <summary>
        /// True when Value equals any entry of _validIds byte for byte. SequenceEqual also needs
        /// equal lengths, so a Value of any length other than 5 never matches.
        /// </summary>
        public bool IsValid
        {
            get { return _validIds.Any(id => Value.SequenceEqual(id)); }
        }

        public override string ToString()
        {
            return ByteArrayToString(Value, " ");
        }

        /// <summary>
        /// Each byte is written as two uppercase hex digits, and the delimiter follows every byte
        /// including the last, so {0x0A, 0xFF} with " " gives "0A FF ". An offset of -1 means the
        /// start of the array and a length of -1 means its end.
        /// </summary>
        private string ByteArrayToString(byte[] ba, string delimeter = null, int offset = -1, int length = -1)
        {
            if (offset == -1)
                offset = 0;

            if (length == -1)
                length = ba.Length - offset;

            var hex = new System.Text.StringBuilder(ba.Length * 2);
            for (var i = offset; i < offset + length; i++)
            {
                hex.AppendFormat("{0:X2}", ba[i]);

                if (!string.IsNullOrEmpty(delimeter))
                    hex.Append(delimeter);
            }

            return hex.ToString();
        }
    }

    [PacketQualifiers(Units.Storage, StorageCommands.Data)]
    public class Data : Packet
    {
        [SerializableField(0, dimensional: true)]
        [PacketField(0)]
        public uint Offset { get; set; }

        [SerializableField(1)]
        [PacketField(1)]
        public byte[] Bytes { get; set; }

        /// <summary>
        /// Inclusive offset of the last byte in Bytes: Offset 100 with 16 bytes gives 115.
        /// </summary>
        public uint EndOffset => Offset + (uint)Bytes.Length - 1;
    }

    [PacketQualifiers(Units.Storage, StorageCommands.GetData)]
    public class GetData : StorageDataRequest
    {
        public const int MinLength = 1,
                         MaxLength = Int32.MaxValue;

        [SerializableField(0, dimensional: true)]
        [PacketField(0)]
        public uint Offset { get; private set; }

        [SerializableField(1, dimensional: true)]
        [PacketField(1)]
        public uint LengthSpeedRaw { get; private set; }

        public override int Length { get; }

        /// <summary>
        /// First rejects a range that runs past storageInfo.Size or exceeds MaxRequestSize, then
        /// any length below 1. The uint-plus-int sum is evaluated as long, so it cannot wrap.
        /// Example: Size 1000, offset 100 and length 256 pass, Length stays 256 and LengthSpeedRaw
        /// is sent as 255.
        /// </summary>
        public GetData(Info storageInfo, uint offset, int length)
        {
            if (offset + length > storageInfo.Size || length > storageInfo.MaxRequestSize)
                throw new ArgumentException();

            if (GetData.MinLength > length || length > GetData.MaxLength)
                throw new ArgumentException();

            this.Offset = offset;
            this.Length = length;
            // The wire field carries length minus one, so the smallest length, 1, is sent as 0.
            length--;
            this.LengthSpeedRaw = (uint)length;
        }
    }

    [PacketQualifiers(Units.Storage, StorageCommands.GetInfo)]
    public class GetInfo : Packet
    { }

    [PacketQualifiers(Units.Storage, StorageCommands.GetSectionsData)]
    public class GetSectionsData : StorageDataRequest
    {
        /// <summary>
        /// MaxLength and MaxSectionsCount are one above the ushort maximum because both are sent
        /// minus one, so 32767 and 65535 still fit.
        /// </summary>
        public const int MinLength = 1,
                         MaxLength = 32768,
                         MinSectionsCount = 1,
                         MaxSectionsCount = 65535 + 1;

        [SerializableField(0, dimensional: true)]
        [PacketField(0)]
        public uint Offset { get; private set; }

        [SerializableField(1, dimensional: true)]
        [PacketField(1)]
        public ushort LengthSpeedRaw { get; private set; }

        [SerializableField(2, dimensional: true)]
        [PacketField(2)]
        public ushort SectionsCount { get; private set; }

        public override int Length { get; }

        public GetSectionsData(Info info, int startSection, int sectionsCount, int offset, int length)
        {
            var lastSection = startSection + sectionsCount - 1;
            var endOffset   = offset       + length        - 1;

            // Every section from startSection through lastSection must exist, and the slice from
            // offset through endOffset must lie inside a single section.
            if (!(0 <= startSection && startSection < info.SectionsCount && 0 <= lastSection && lastSection < info.SectionsCount) ||
                GetSectionsData.MinSectionsCount > sectionsCount || sectionsCount > GetSectionsData.MaxSectionsCount)
                throw new ArgumentException();

            if (!(0 <= offset && offset < info.SectionSize && 0 <= endOffset && endOffset < info.SectionSize) ||
                GetSectionsData.MinLength > length || length > GetSectionsData.MaxLength)
                throw new ArgumentException();

            if (length * sectionsCount > info.MaxRequestSize)
                throw new ArgumentException();

            // Offset becomes absolute. With SectionSize 512, startSection 3, sectionsCount 4,
            // offset 16 and length 32, it is 3*512+16 = 1552, Length is 128, and the raw fields
            // are sent as 31 and 3.
            this.Offset     = (uint)(startSection * info.SectionSize + offset);
            this.Length     = length * sectionsCount;
            length--;
            sectionsCount--;
            this.LengthSpeedRaw = (ushort)length;
            this.SectionsCount  = (ushort)sectionsCount;
        }
    }

    [PacketQualifiers(Units.Storage, StorageCommands.Info)]
    public class Info : Packet
    {
        [SerializableField(0, dimensional: true)]
        [PacketField(0)]
        public uint Size { get; set; }

        [SerializableField(1, dimensional: true)]
        [PacketField(1)]
        public ushort SectionSize { get; set; }

        [SerializableField(2, dimensional: true)]
        [PacketField(2)]
        public uint MaxRequestSize { get; set; }

        [SerializableField(3, dimensional: true)]
        [PacketField(3)]
        public uint CurrentSectionIndex { get; set; }

        /// <summary>
        /// Integer division drops a trailing partial section, so Size 1000000 with SectionSize 512
        /// gives 1953. A SectionSize of 0 throws DivideByZeroException.
        /// </summary>
        public int SectionsCount => (int)(Size / SectionSize);

        public override string ToString()
        {
            return $"Размер хранилища: {Size}; размер секции: {SectionSize}; максимальный размер запроса данных: {MaxRequestSize}; текущая секция: {CurrentSectionIndex}";
        }
    }

    /// <summary>
    /// Length is the number of bytes a request returns. For GetSectionsData that is the slice
    /// length times the section count.
    /// </summary>
    public abstract class StorageDataRequest : Packet
    {
        public abstract int Length { get; }
    }
}
