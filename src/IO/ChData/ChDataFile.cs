using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.IO.ChData
{
    /// <summary>
    /// The section table sits at the end of the stream, followed by its 4-byte count; channel data
    /// starts at offset 0 in table order.
    /// </summary>
    public class ChDataFile
    {
        public List<Channel> Channels { get; }

        public static ChDataFile Open(string path)
        {
            return new ChDataFile(File.OpenRead(path));
        }

        private Stream _stream;

        public ChDataFile(Stream stream)
        {
            _stream = stream;

            // Смещение к количеству секций в конце
            _stream.Seek(-4, SeekOrigin.End);

            // Считывание таблицы размеров секций
            var length = (int)LANTAVEXHelper.FromByteArray<uint>(_stream, 4);
            // The count is cast from uint to int, so values above int.MaxValue become negative and
            // are rejected here.
            if (length < 0 || length > _stream.Length)
                throw new InvalidDataException("Неверное количество секций");

            var sectionsByteLength = Serializer.GetTypeByteLength(typeof(ChannelSection[]), length);
            if (sectionsByteLength < 0 || sectionsByteLength > _stream.Length)
                throw new InvalidDataException("Неверный размер таблицы секций");

            _stream.Seek(-4 - sectionsByteLength, SeekOrigin.End);
            var sections = LANTAVEXHelper.FromByteArray<ChannelSection[]>(_stream, sectionsByteLength);

            var offset = 0L;

            // Offsets accumulate in table order, so sections must be stored contiguously in the
            // same order as the table.
            foreach (var section in sections)
            {
                section.Initialize(_stream, offset);
                offset += section.ByteLength;
            }

            // Sorting before grouping keeps each channel's sections in time order, since GroupBy
            // preserves source order.
            Channels = sections.OrderBy(s => s.TimeStamp).GroupBy(s => s.ChannelIndex).Select(grouping => new Channel(grouping)).ToList();
        }
    }
}
