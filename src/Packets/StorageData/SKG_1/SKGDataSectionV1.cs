/*
 * Decodes version-1 SKG storage sections and writes them into a project file; each carries sixteen
 * regular streams at 8 Hz plus per-channel self-control and error values. The file also defines
 * SKGAlgorithmState, the leak-detection record read from sections. DataRaw holds Count compressed
 * integers interleaved sixteen at a time; Data decompresses them once, and GetData takes out one
 * position and adds up its deltas into absolute values. WriteToProjFile makes sure all entries
 * exist, appends the regular streams from the section's work time, then stamps the scalar readings
 * at that time and again at the last X of the first regular stream, plus a marker and the leak
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LANTAVEX;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.IO.Files.Proj.Entries;
using LANTAVEX.IO.Streams;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Processing.Compressing;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.StorageData.SKG_1 {
    [PacketQualifiers(Units.StorageData, DeviceTypes.SKG_1_CurrentLoop, Commands.DataSectionV1)]
    public class SKGDataSectionV1 : Section {
        /// <summary>
        /// Samples per second; InitializeEntries turns this into a step of 1,250,000 ticks.
        /// </summary>
        public const int SampleRate = 8;

        /// <summary>
        /// The order is the interleave position: name i receives GetData(i), and the array length
        /// sets the stride through Data.
        /// </summary>
        private static readonly string[] RegularPointCollectionNames =
        {
            "Канал 1 (0-10)",
            "Канал 1 (10-20)",
            "Канал 1 (20-30)",
            "Канал 1 (30-40)",
            "Канал 1 (40-50)",
            "Канал 1 (50-60)",
            "Канал 1 (60-70)",
            "Канал 1 (70-80)",
            "Канал 1 (80-95)",
            "Канал 1 (95-110)",
            "Канал 1 (110-125)",
            "Канал 1 (125-140)",
            "Канал 1 (140-156)",
            "Канал 1 (156-172)",
            "Канал 1 (172-187)",
            "Канал 1 (187-203)"
        };

        /// <summary>
        /// Indexes into this array are hard-coded in InitializeEntries and WriteToProjFile.
        /// Positions 4–7 hold the two channels' signal and error values, taken from elements 0 and
        /// 1 of the matching arrays.
        /// </summary>
        private static readonly string[] PointCollectionNames = {
            "Температура МК (°C)",
            "Питание МК (В)",
            "Питание",
            "Самоконтроль шум",
            "Канал 1 - самоконтроль сигнал",
            "Канал 2 - самоконтроль сигнал",
            "Канал 1 - самоконтроль счетчик ошибок",
            "Канал 2 - самоконтроль счетчик ошибок",
            "Маркеры",
            "Срабатывание алгоритма"
        };


        /// <summary>
        /// Sixteen, the number of regular names; used as the interleave stride and in the
        /// divisibility check.
        /// </summary>
        private static int ChannelsCount => RegularPointCollectionNames.Length;

        [SerializableField(5)]
        public sbyte MCUTemperature { get; internal set; }

        [SerializableField(6)]
        public byte MCUSupplyVoltageRaw { get; internal set; }

        [SerializableField(7)]
        public byte SupplyVoltageRaw { get; internal set; }

        [SerializableField(8)]
        public byte NoiseSelfControl { get; internal set; }

        /// <summary>
        /// Raw bytes for two channels; WriteToProjFile reads elements 0 and 1 through
        /// SignalSelfControl.
        /// </summary>
        [SerializableField(9, 2)]
        public byte[] SignalSelfControlRaw { get; internal set; }

        private ushort[] _signalSelfControl;

        /// <summary>
        /// Each raw byte is multiplied by 16 into a ushort, e.g. 200 gives 3200. The result is
        /// cached, so a later change to SignalSelfControlRaw is not seen.
        /// </summary>
        public ushort[] SignalSelfControl {
            get { return _signalSelfControl ?? (_signalSelfControl = SignalSelfControlRaw.Select(b => (ushort) (b * 16))
                    .ToArray()); }
        }

        /// <summary>
        /// One error count per channel, read at elements 0 and 1.
        /// </summary>
        [SerializableField(10, 2)]
        public byte[] ErrorCount { get; internal set; }

        /// <summary>
        /// E.g. raw 132 gives 3.3 here, and supply raw 120 gives 12.0 below.
        /// </summary>
        public double MCUSupplyVoltage => MCUSupplyVoltageRaw / 40.0;

        public double SupplyVoltage => SupplyVoltageRaw / 10.0;

        [SerializableField(11)]
        public SKGAlgorithmState AlgorithmState { get; internal set; }

        [SerializableField(12)]
        public ushort Count { get; internal set; }

        [SerializableField(13, 1, false)]
        public byte[] DataRaw { get; internal set; }

        private int[] _data;

        public const int DataArrayLength = 1992;

        /// <summary>
        /// Reads Count values one after another from DataRaw; each Decompress call moves offset
        /// past the value it consumed.
        /// </summary>
        private int[] Data {
            get {
                if (_data == null) {
                    // Kept only once every value is decoded, so a failure is met again next time.
                    var data = new int[Count];
                    var offset = 0;
                    for (var i = 0; i < Count; ++i)
                        data[i] = DynamicIntCompressor.Decompress(DataRaw, ref offset);
                    _data = data;
                }
                return _data;
            }
        }

        /// <summary>
        /// False when decoding throws or when Count is not a multiple of 16, since GetData needs
        /// whole groups of sixteen.
        /// </summary>
        public override bool IsDataValid {
            get {
                try {
                    return (Data.Length == Count) && ((Data.Length % ChannelsCount) == 0);
                }
                catch {
                    return false;
                }
            }
        }

        /// <summary>
        /// This version has a single algorithm state, unlike the two-element array in
        /// SKGDataSection.
        /// </summary>
        public bool IsLeak => AlgorithmState.IsLeak;

        /// <summary>
        /// Stride-16 de-interleave plus a running sum; e.g. with 32 values, GetData(3) returns
        /// Data[3] and Data[3] + Data[19]. Throws when IsDataValid is false, and idx must be below
        /// 16.
        /// </summary>
        public int[] GetData(int idx) {
            if (!IsDataValid) throw new Exception("Секция записана неверно");

            var result = new int[Data.Length/ChannelsCount];
            for (var i = 0; i < Data.Length/ChannelsCount; ++i)
                result[i] = Data[(i*ChannelsCount) + idx] + (i == 0 ? 0 : result[i - 1]);
            return result;
        }

        /// <summary>
        /// Creates the entries that WriteToProjFile casts and writes to; each type here matches the
        /// value written at the same index there.
        /// </summary>
        private void InitializeEntries(ProjFile proj) {
            var step = TimeSpan.FromSeconds(1).Ticks / (double)SampleRate;

            foreach (var name in RegularPointCollectionNames)
                proj.AddPointStreamIfNotExists(name, typeof(int), step);

            proj.AddPointStreamIfNotExists(PointCollectionNames[0], typeof(sbyte));
            proj.AddPointStreamIfNotExists(PointCollectionNames[1], typeof(double));
            proj.AddPointStreamIfNotExists(PointCollectionNames[2], typeof(double));
            proj.AddPointStreamIfNotExists(PointCollectionNames[3], typeof(byte));
            proj.AddPointStreamIfNotExists(PointCollectionNames[4], typeof(ushort));
            proj.AddPointStreamIfNotExists(PointCollectionNames[5], typeof(ushort));
            proj.AddPointStreamIfNotExists(PointCollectionNames[6], typeof(byte));
            proj.AddPointStreamIfNotExists(PointCollectionNames[7], typeof(byte));
            proj.AddPointStreamIfNotExists(PointCollectionNames[8], typeof(ExtraInfoV1));
            proj.AddPointStreamIfNotExists(PointCollectionNames[9], typeof(ExtraInfoV1));
        }


        /// <summary>
        /// Every regular stream is written from the section's work time; the scalar values are
        /// stamped at that time and again at the last X of the first regular stream.
        /// </summary>
        public override void WriteToProjFile(ProjFile proj, Dictionary<string, List<Point<decimal, object>>> markerCollections) {
            InitializeEntries(proj);

            // The same workTime variable is passed by ref to every regular Write, so a change made
            // by one Write carries into the next stream and into the first set of scalar stamps.
            var workTime = (decimal) WorkTime.Ticks;
            var isInterruption = false;
            for (var i = 0; i < RegularPointCollectionNames.Length; ++i) {
                var name = RegularPointCollectionNames[i];
                var pointsStream = (IRegularPointStream) proj.Entries[name];
                pointsStream.Write(ref workTime, GetData(i), ref isInterruption);
            }

            // If any Write reported an interruption, every scalar and marker stream first gets a
            // point at zero with a null value, the same form used below when there is no leak.
            if (isInterruption) {
                foreach (var n in PointCollectionNames)
                    ((IPointStream) proj.Entries[n]).Write(decimal.Zero, null);
            }

            ((IPointStream) proj.Entries[PointCollectionNames[0]]).Write(workTime, MCUTemperature);
            ((IPointStream) proj.Entries[PointCollectionNames[1]]).Write(workTime, MCUSupplyVoltage);
            ((IPointStream) proj.Entries[PointCollectionNames[2]]).Write(workTime, SupplyVoltage);
            ((IPointStream) proj.Entries[PointCollectionNames[3]]).Write(workTime, NoiseSelfControl);
            ((IPointStream) proj.Entries[PointCollectionNames[4]]).Write(workTime, SignalSelfControl[0]);
            ((IPointStream) proj.Entries[PointCollectionNames[5]]).Write(workTime, SignalSelfControl[1]);
            ((IPointStream) proj.Entries[PointCollectionNames[6]]).Write(workTime, ErrorCount[0]);
            ((IPointStream) proj.Entries[PointCollectionNames[7]]).Write(workTime, ErrorCount[1]);
            ((IPointStream) proj.Entries[PointCollectionNames[8]]).Write(workTime, new ExtraInfoV1(this));
            // The leak stream gets an ExtraInfoV1 at workTime only when the algorithm state has a
            // leak bit set; otherwise it gets a zero/null point.
            if (IsLeak)
                ((IPointStream) proj.Entries[PointCollectionNames[9]]).Write(workTime, new ExtraInfoV1(this));
            else
                ((IPointStream) proj.Entries[PointCollectionNames[9]]).Write(decimal.Zero, null);


            // The second stamp goes at the last X of the first regular collection; the marker and
            // leak streams are stamped only once.
            workTime = (proj.Entries[RegularPointCollectionNames[0]] as RegularPointCollection<int>).XMax;
            ((IPointStream) proj.Entries[PointCollectionNames[0]]).Write(workTime, MCUTemperature);
            ((IPointStream) proj.Entries[PointCollectionNames[1]]).Write(workTime, MCUSupplyVoltage);
            ((IPointStream) proj.Entries[PointCollectionNames[2]]).Write(workTime, SupplyVoltage);
            ((IPointStream) proj.Entries[PointCollectionNames[3]]).Write(workTime, NoiseSelfControl);
            ((IPointStream) proj.Entries[PointCollectionNames[4]]).Write(workTime, SignalSelfControl[0]);
            ((IPointStream) proj.Entries[PointCollectionNames[5]]).Write(workTime, SignalSelfControl[1]);
            ((IPointStream) proj.Entries[PointCollectionNames[6]]).Write(workTime, ErrorCount[0]);
            ((IPointStream) proj.Entries[PointCollectionNames[7]]).Write(workTime, ErrorCount[1]);
        }

        /// <summary>
        /// Binds the names "Канал 1 - шум" and "Канал 1 - сигнал" to GetData(0) and GetData(1) of
        /// an SKGDataSection.
        /// </summary>
        private static PointStreamConvertor<SKGDataSection>[] _convertors = new [] {
            new PointStreamConvertor<SKGDataSection>("Канал 1 - шум", s => s.GetData(0)),
            new PointStreamConvertor<SKGDataSection>("Канал 1 - сигнал", s => s.GetData(1)) };
    }

    /// <summary>
    /// Holds the leak-detection state read from a section; the low six bits of AnswerLeak are
    /// flags, and each one adds a label in ToString.
    /// </summary>
    public class SKGAlgorithmState : ISerializable {
        [SerializableField(0)]
        public short CurrentPartsForQuotientLeak;

        [SerializableField(1)]
        public short CountPartsLongQuotientLeak;

        [SerializableField(2)]
        public byte CurrentBlocksForAverageLeak;

        [SerializableField(3)]
        public byte CountPartsLongAverageLeak;

        [SerializableField(4)]
        public byte AnswerLeak;

        private BitArray _answerLeakArray;

        /// <summary>
        /// A BitArray built from one byte puts the least significant bit at index 0, e.g.
        /// AnswerLeak 5 sets indexes 0 and 2. The array is cached on first read.
        /// </summary>
        public BitArray AnswerLeakArray => _answerLeakArray ?? (_answerLeakArray = new BitArray(new[] { AnswerLeak }));

        /// <summary>
        /// True when any of bits 0–5 is set; bits 6 and 7 add no label and so never count.
        /// </summary>
        public bool IsLeak => !String.IsNullOrEmpty(ToString());

        /// <summary>
        /// Each label is appended with a leading space and the result is trimmed at the end, e.g.
        /// AnswerLeak 5 gives "[К+КА] [К]"; with no flags set the result is an empty string.
        /// </summary>
        public override string ToString() {
            var res = "";
            if (AnswerLeakArray[0]) res += " [К+КА]";
            if (AnswerLeakArray[1]) res += " [К+ДА]";
            if (AnswerLeakArray[2]) res += " [К]";
            if (AnswerLeakArray[3]) res += " [Д]";
            if (AnswerLeakArray[4]) res += " [Д+КА]";
            if (AnswerLeakArray[5]) res += " [Д+ДА]";

            return res.Trim(' ');
        }
    }
}
