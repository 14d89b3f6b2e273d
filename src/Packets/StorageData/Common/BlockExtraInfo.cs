/*
 * Holds a serializable snapshot of one data block's position and timing: the section index, block
 * index, per-channel point count and work time in ticks, all copied from a DataSection and a
 * DataBlock in the constructor. WorkTime converts the stored ticks to a TimeSpan on first read.
 */
using System;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.StorageData.Common {
    public class BlockExtraInfo : ISerializable {
        [SerializableField(0)]
        public uint Index { get; internal set; }

        [SerializableField(1)]
        public ushort ChDataLength { get; internal set; }

        [SerializableField(2)]
        public long WorkTimeTicks { get; internal set; }

        [SerializableField(3)]
        public int SectionIndex { get; internal set; }

        /// <summary>
        /// The TimeSpan is cached on first read, so a later change to WorkTimeTicks is not
        /// reflected here.
        /// </summary>
        public TimeSpan WorkTime => _workTime ?? (_workTime = TimeSpan.FromTicks(WorkTimeTicks)).Value;

        private BlockExtraInfo() { }

        private TimeSpan? _workTime = null;

        public BlockExtraInfo(DataSection s, DataBlock b) {
            SectionIndex = s.Metadata.Index;
            Index = b.Index;
            ChDataLength = b.ChDataLength;
            WorkTimeTicks = b.WorkTime.Ticks;
        }

        public override string ToString() {
            return $"Индекс секции: {SectionIndex}\n" +
                   $"Индекс блока: {Index}\n" +
                   $"Кол-во точек (на каждый канал): {ChDataLength}\n" +
                   $"Время работы: {WorkTime}\n";
        }
    }
}
