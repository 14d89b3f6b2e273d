/*
 * Wraps an ordered list of channel sections as one channel. Index, value type and tick step come
 * from the first section only, and ReadAll streams every section's (long, Array) tuples one
 * section after another in list order.
 */
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANTAVEX.Common.IO.ChData
{
    /// <summary>
    /// Данные одного канала, представленные в виде набора секций
    /// типа ChannelData, хранящихся в хранилище stor
    /// </summary>
    public class Channel
    {
        List<ChannelSection> _sections;

        public Channel(IEnumerable<ChannelSection> sections)
        {
            // The sequence is copied into a list, so later changes to the caller's collection do
            // not affect this channel.
            _sections = sections.ToList();
        }

        /// <summary>
        /// First() throws if the channel was built from an empty sequence; values of later sections
        /// are not consulted.
        /// </summary>
        public byte Index => _sections.First().ChannelIndex;
        public Type ValueType => _sections.First().ValueType.Value;
        public int ValueTicksStep => _sections.First().ValueTicksStep;

        /// <summary>
        /// Lazy iterator: no section is read until enumeration starts, and nothing is buffered
        /// between sections.
        /// </summary>
        public IEnumerable<Tuple<long, Array>> ReadAll()
        {
            foreach (var section in _sections)
            {
                foreach (var data in section.ReadAll())
                {
                    yield return data;
                }
            }
        }
    }
}
