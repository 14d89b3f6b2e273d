/*
 * Decodes device storage packets into time-stamped multichannel blocks and writes them into a
 * project file. DataSection treats DataRaw as blocks laid back to back; each DataBlock reads its
 * index and per-channel length, then decompresses its channels, advancing a shared offset. Blocks
 * are decoded once, on first access, and each is timed relative to the first block's index using
 * the section's start time and sample step. WriteToProjFile creates missing channel and marker
 * entries, then for each block appends every channel's samples to its regular stream and records
 * section and block info in marker collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LANTAVEX.Common.IO.ChData;
using LANTAVEX.DataTypes;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.IO.Files.Proj.Entries;
using LANTAVEX.IO.Streams;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Processing.Compressing;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.StorageData.Common {
    /// <summary>
    /// Time and WorkTime keep their default values until InitializeTime runs.
    /// </summary>
    public class DataBlock {
        public Dictionary<int, Array> Channels { get; }

        public uint Index { get; }
        public ushort ChDataLength { get; }

        public System.DateTime Time { get; private set; }
        public TimeSpan WorkTime { get; private set; }

        /// <summary>
        /// Reads a 4-byte index and a 2-byte per-channel sample count at offset, then the
        /// compressed channel data; offset is moved past everything read, so the caller can parse
        /// the next block from the same buffer. An unknown compression type throws
        /// NotImplementedException.
        /// </summary>
        public DataBlock(
            byte[] buffer,
            ref int offset,
            Type elementType,
            byte channelStartIdx,
            byte channelCount,
            DeviceDataCompressionTypes compressionType) {
            Channels = new Dictionary<int, Array>();

            Index = (uint) LANTAVEXHelper.FromByteArray(buffer, offset, 4, typeof (uint));
            offset += 4;
            ChDataLength = (ushort) LANTAVEXHelper.FromByteArray(buffer, offset, 2, typeof (ushort));
            offset += 2;

            switch (compressionType) {
                case DeviceDataCompressionTypes.DynamicInt:
                    Channels = DynamicIntCompressor.DecompressChannels(buffer, ref offset, elementType,
                        channelStartIdx, channelCount, ChDataLength);
                    break;
                case DeviceDataCompressionTypes.DynamicIntWithSimpleVector:
                    Channels = DynamicIntCompressor.DecompressChannelsVector(buffer, ref offset, elementType,
                        channelStartIdx, channelCount, ChDataLength);
                    break;
                case DeviceDataCompressionTypes.None:
                    Channels = DynamicIntCompressor.DecompressChannelsNone(buffer, ref offset, elementType,
                        channelStartIdx, channelCount, ChDataLength);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        public void InitializeTime(uint startIndex, System.DateTime startDateTime, TimeSpan startTimeSpan, double valueStep) {

            // The offset is (Index − startIndex) × valueStep seconds and is added to both start
            // times; e.g. index 13 after a first block at 10 with a 0.125 s step adds 0.375 s. An
            // index below startIndex throws.
            var del = Index >= startIndex ? Index - startIndex : throw new NotImplementedException();
            var span = TimeSpan.FromSeconds(del*valueStep);
            Time = startDateTime.Add(span);
            WorkTime = startTimeSpan.Add(span);
        }
    }

    [PacketQualifiers(Units.StorageData, DeviceTypes.DPS_9A_CurrentLoop, Commands.DataSection)]
    [PacketQualifiers(Units.StorageData, DeviceTypes.MDPS_3_CurrentLoop, Commands.DataSection)]
    [PacketQualifiers(Units.StorageData, DeviceTypes.DPS_7V_CurrentLoop, Commands.DataSection)]
    public class DataSection : Section {
        /// <summary>
        /// Zero or positive is the rate itself; a negative value is read through its magnitude, see
        /// SampleRate.
        /// </summary>
        [SerializableField(6)]
        protected int SampleRateRaw;

        ReadOnlyCollection<DataBlock> _blocks;

        [SerializableField(0)]
        public byte Channel { get; set; }

        [SerializableField(1)]
        public byte ChannelCount { get; set; }

        [SerializableField(3)]
        public DeviceDataCompressionTypes CompressionType { get; set; }

        [SerializableField(4)]
        public IntegerType ValueType { get; internal set; }

        /// <summary>
        /// E.g. raw 8 gives 8 and raw -500000 gives 0.5; ValueStep is the reciprocal, 0.125 s and 2
        /// s.
        /// </summary>
        public double SampleRate => (SampleRateRaw >= 0) ? SampleRateRaw : Math.Abs(SampleRateRaw)/1e6;

        public double ValueStep => 1/ SampleRate;

        [SerializableField(7, 0, false)]
        public byte[] DataRaw { get; set; }

        /// <summary>
        /// The list is decoded on first access and then cached; if decoding throws, nothing is
        /// cached and the next access tries again.
        /// </summary>
        public ReadOnlyCollection<DataBlock> Blocks => _blocks ?? (_blocks = InitializeDataBlocks().ToList().AsReadOnly());

        IEnumerable<DataBlock> InitializeDataBlocks() {
            if (!IsDataValid) throw new Exception("Данные невалидны.");

            var result = new List<DataBlock>();

            var offset = 0;
            try {
                // The loop has no exit of its own: it ends when the DataBlock constructor or the
                // timing step throws, and the catch below stops parsing quietly, returning every
                // block collected so far.
                while (true) {
                    var p = new DataBlock(DataRaw, ref offset, ValueType.Value, Channel, ChannelCount, CompressionType);

                    // Empty blocks are dropped, but offset has already moved past them.
                    if (p.ChDataLength <= 0) continue;
                    result.Add(p);
                    // Each kept block is timed against the first kept block's index, so the first
                    // block sits exactly at the section's start time and WorkTime.
                    result.Last().InitializeTime(result.First().Index, Metadata.ShortDateTime.DateTime, WorkTime,
                        ValueStep);
                }
            }
            catch {
                // ignored
            }

            return result;
        }


        /// <summary>
        /// Blocks can be decoded only when ValueType resolves to an element type.
        /// </summary>
        public override bool IsDataValid => ValueType.Value != null;

        /// <summary>
        /// Relies on InitializeEntries to create every channel and marker entry used below. Reading
        /// Blocks here decodes it on first use, so this throws when IsDataValid is false.
        /// </summary>
        public override void WriteToProjFile(ProjFile file, Dictionary<string, List<Point<decimal, object>>> markerCollections) {
            InitializeEntries(file);

            // The four marker lists are added together whenever the first one is missing from
            // markerCollections, so the dictionary must hold all four or none.
            for (var i = 0; i < Blocks.Count; ++i) {
                var block = Blocks[i];
                // workTime is passed by ref to each channel's Write, so a change made by one Write
                // carries into the next channel and into this block's marker points.
                var workTime = (decimal) block.WorkTime.Ticks;
                for (int ch = Channel; ch < Channel + ChannelCount; ++ch) {
                    var entryName = GetEntryName(ch);
                    var entry = file.Entries[entryName] as IRegularPointStream;

                    var interruption = false;
                    entry.Write(ref workTime, block.Channels[ch], ref interruption);
                }

                //создание маркерных коллекций
                if (!markerCollections.ContainsKey(GetMarkerName(0)))
                    for (var idx = 0; idx < 4; ++idx)
                        markerCollections.Add(GetMarkerName(idx), new List<Point<decimal, object>>());

                // A section starting at channel 0 records into markers 1 and 2, and any other
                // start channel into 3 and 4. The first block adds a section-level ExtraInfo, and
                // every block adds its BlockExtraInfo, at that block's work time.
                if (Channel == 0) {
                    if (i == 0)
                        markerCollections[GetMarkerName(0)].Add(new Point<decimal, object>(workTime, new ExtraInfo(this)));
                    markerCollections[GetMarkerName(1)].Add(new Point<decimal, object>(workTime, new BlockExtraInfo(this, block)));
                }
                else {
                    if (i == 0)
                        markerCollections[GetMarkerName(2)].Add(new Point<decimal, object>(workTime, new ExtraInfo(this)));
                    markerCollections[GetMarkerName(3)].Add(new Point<decimal, object>(workTime, new BlockExtraInfo(this, block)));
                }
            }
        }

        void InitializeEntries(ProjFile proj) {
            for (int ch = Channel; ch < Channel + ChannelCount; ++ch) {
                if (!proj.Entries.ContainsKey(GetEntryName(ch))) {
                    // Ticks per sample, e.g. 10,000,000 / 8 Hz = 1,250,000.
                    var step = TimeSpan.FromSeconds(1).Ticks/SampleRate;
                    proj.Add(ProjectEntry.CreatePointCollection(proj.Hierarchy.Root, GetEntryName(ch), step, ValueType.Value));
                }
            }

            // The four marker collections are created together and guarded only by the first one,
            // matching the check in WriteToProjFile.
            if (!proj.Entries.ContainsKey(GetMarkerName(0))) {
                proj.Add(new PointCollection<ExtraInfo>(proj.Hierarchy.Root, GetMarkerName(0)));
                proj.Add(new PointCollection<BlockExtraInfo>(proj.Hierarchy.Root, GetMarkerName(1)));

                proj.Add(new PointCollection<ExtraInfo>(proj.Hierarchy.Root, GetMarkerName(2)));
                proj.Add(new PointCollection<BlockExtraInfo>(proj.Hierarchy.Root, GetMarkerName(3)));
            }
        }

        /// <summary>
        /// Names are 1-based: index 0 gives "Маркеры 1". WriteToProjFile and InitializeEntries must
        /// build names the same way.
        /// </summary>
        string GetMarkerName(int index) { return $"Маркеры {index + 1}"; }

        /// <summary>
        /// Channel 0 maps to entry "Канал 1".
        /// </summary>
        string GetEntryName(int channel) { return $"Канал {channel + 1}"; }
    }
}
