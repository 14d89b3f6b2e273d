/*
 * Decodes an SKG storage section at a fixed 8 Hz and writes it into a project file. DataRaw holds
 * Count compressed integers interleaved four at a time; Data decompresses them once, and GetData
 * picks one of the four positions and turns its deltas into absolute values. WriteToProjFile first
 * makes sure every entry exists, appends the four regular streams from the section's work time,
 * then stamps the scalar readings, a marker and the leak state as single points. The scalar
 * readings are written twice: at the start time and at the last X of the first regular stream.
 */
using System;
using System.Collections.Generic;
using LANTAVEX;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.IO.Files.Proj.Entries;
using LANTAVEX.IO.Streams;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Processing.Compressing;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.StorageData.SKG_1 {
    [PacketQualifiers(Units.StorageData, DeviceTypes.SKG_1_CurrentLoop, Commands.DataSection)]
    public class SKGDataSection : Section {
        /// <summary>
        /// Samples per second for the regular streams; InitializeEntries turns this into a step of
        /// 1,250,000 ticks.
        /// </summary>
        public const int SampleRate = 8;

        /// <summary>
        /// The order matches the interleave position: name i receives GetData(i).
        /// </summary>
        private static readonly string[] RegularPointCollectionNames = {
            "Канал 1 - шум",
            "Канал 1 - сигнал",
            "Канал 2 - шум",
            "Канал 2 - сигнал"
        };

        /// <summary>
        /// Indexes into this array are hard-coded in InitializeEntries and WriteToProjFile, so
        /// reordering it changes which value and which type each entry gets.
        /// </summary>
        private static readonly string[] PointCollectionNames = {
            "Температура МК (°C)",
            "Питание МК (В)",
            "Питание",
            "Самоконтроль сигнал",
            "Самоконтроль шум",
            "Самоконтроль счетчик ошибок",
            "Маркеры",
            "Срабатывание алгоритма"
        };

        [SerializableField(5)]
        public sbyte MCUTemperature { get; internal set; }
        [SerializableField(6)]
        public byte MCUSupplyVoltageRaw { get; internal set; }
        [SerializableField(7)]
        public byte SupplyVoltageRaw { get; internal set; }
        [SerializableField(8)]
        public ushort SignalSelfControl { get; internal set; }
        [SerializableField(9)]
        public ushort NoiseSelfControl { get; internal set; }
        [SerializableField(10)]
        public byte ErrorCount { get; internal set; }

        /// <summary>
        /// Raw units are 1/40, e.g. 132 gives 3.3.
        /// </summary>
        public double MCUSupplyVoltage {
            get { return MCUSupplyVoltageRaw / 40.0; }
        }

        /// <summary>
        /// Raw units are 1/10, e.g. 120 gives 12.0.
        /// </summary>
        public double SupplyVoltage {
            get { return SupplyVoltageRaw / 10.0;}
        }

        /// <summary>
        /// IsLeak reads elements 0 and 1, so the array needs at least two.
        /// </summary>
        [SerializableField(11, 2)]
        public SKGAlgorithmState[] AlgorithmStates {get; internal set; }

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
        /// False when decoding throws or when Count is not a multiple of four, since GetData needs
        /// whole groups of four.
        /// </summary>
        public override bool IsDataValid {
            get {
                try {
                    return (Data.Length == Count) && ((Data.Length%4) == 0);
                }
                catch {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reports a leak if either algorithm state has any leak bit set.
        /// </summary>
        public bool IsLeak => AlgorithmStates[0].IsLeak || AlgorithmStates[1].IsLeak;

        /// <summary>
        /// Takes every fourth value starting at idx and adds them up as deltas; e.g. with Data =
        /// 5,1,2,3, 2,0,0,0, -1,0,0,0, GetData(0) returns 5, 7, 6. Throws when IsDataValid is
        /// false, and idx must be 0–3.
        /// </summary>
        public int[] GetData(int idx) {
            if (!IsDataValid) throw new Exception("Секция записана неверно");

            var result = new int[Data.Length/4];
            for (var i = 0; i < Data.Length/4; ++i)
                result[i] = Data[(i*4) + idx] + (i == 0 ? 0 : result[i - 1]);
            return result;
        }

        /// <summary>
        /// Creates the entries that WriteToProjFile casts and writes to; each type here matches the
        /// value written at the same index there.
        /// </summary>
        private void InitializeEntries(ProjFile proj) {
            var step = TimeSpan.FromSeconds(1).Ticks / (double)SampleRate;

            foreach (var name in RegularPointCollectionNames)
                proj.AddPointStreamIfNotExists(name, typeof (int), step);

            proj.AddPointStreamIfNotExists(PointCollectionNames[0], typeof (sbyte));
            proj.AddPointStreamIfNotExists(PointCollectionNames[1], typeof (double));
            proj.AddPointStreamIfNotExists(PointCollectionNames[2], typeof (double));
            proj.AddPointStreamIfNotExists(PointCollectionNames[3], typeof (ushort));
            proj.AddPointStreamIfNotExists(PointCollectionNames[4], typeof (ushort));
            proj.AddPointStreamIfNotExists(PointCollectionNames[5], typeof (byte));
            proj.AddPointStreamIfNotExists(PointCollectionNames[6], typeof (ExtraInfo));
            proj.AddPointStreamIfNotExists(PointCollectionNames[7], typeof (ExtraInfo));
        }


        /// <summary>
        /// Regular streams are written from workTime, the scalar values are stamped there, then
        /// stamped again at the end of the first regular stream.
        /// </summary>
        public override void WriteToProjFile(ProjFile proj, Dictionary<string, List<Point<decimal, object>>> markerCollections) {
            InitializeEntries(proj);

            // The same workTime variable is passed by ref to every regular Write, so a change made
            // by one Write carries into the next stream and into the first set of scalar stamps.
            var workTime = (decimal)WorkTime.Ticks;
            var isInterruption = false;
            for (var i = 0; i < RegularPointCollectionNames.Length; ++i) {
                var name = RegularPointCollectionNames[i];
                var pointsStream = (IRegularPointStream) proj.Entries[name];
                pointsStream.Write(ref workTime, GetData(i), ref isInterruption);
            }

            // If any Write reported an interruption, every scalar and marker stream first gets a
            // point at zero with a null value, the same form used below for a section without a
            // leak.
            if (isInterruption) {
                foreach (var n in PointCollectionNames)
                    ((IPointStream) proj.Entries[n]).Write(decimal.Zero, null);
            }

            ((IPointStream) proj.Entries[PointCollectionNames[0]]).Write(workTime, MCUTemperature);
            ((IPointStream) proj.Entries[PointCollectionNames[1]]).Write(workTime, MCUSupplyVoltage);
            ((IPointStream) proj.Entries[PointCollectionNames[2]]).Write(workTime, SupplyVoltage);
            ((IPointStream) proj.Entries[PointCollectionNames[3]]).Write(workTime, SignalSelfControl);
            ((IPointStream) proj.Entries[PointCollectionNames[4]]).Write(workTime, NoiseSelfControl);
            ((IPointStream) proj.Entries[PointCollectionNames[5]]).Write(workTime, ErrorCount);
            ((IPointStream) proj.Entries[PointCollectionNames[6]]).Write(workTime, new ExtraInfo(this));
            // The leak stream gets the section info at workTime only when IsLeak is true;
            // otherwise it gets a zero/null point.
            if (IsLeak)
                ((IPointStream) proj.Entries[PointCollectionNames[7]]).Write(workTime, new ExtraInfo(this));
            else
                ((IPointStream) proj.Entries[PointCollectionNames[7]]).Write(decimal.Zero, null);


            // The second stamp goes at the last X of the first regular collection; the marker and
            // leak streams are not stamped again.
            workTime = (proj.Entries[RegularPointCollectionNames[0]] as RegularPointCollection<int>).XMax;
            ((IPointStream) proj.Entries[PointCollectionNames[0]]).Write(workTime, MCUTemperature);
            ((IPointStream) proj.Entries[PointCollectionNames[1]]).Write(workTime, MCUSupplyVoltage);
            ((IPointStream) proj.Entries[PointCollectionNames[2]]).Write(workTime, SupplyVoltage);
            ((IPointStream) proj.Entries[PointCollectionNames[3]]).Write(workTime, SignalSelfControl);
            ((IPointStream) proj.Entries[PointCollectionNames[4]]).Write(workTime, NoiseSelfControl);
            ((IPointStream) proj.Entries[PointCollectionNames[5]]).Write(workTime, ErrorCount);
        }

        /// <summary>
        /// Binds the first two regular entry names to GetData(0) and GetData(1).
        /// </summary>
        private static PointStreamConvertor<SKGDataSection>[] _convertors = new[] {
            new PointStreamConvertor<SKGDataSection>("Канал 1 - шум", s => s.GetData(0)),
            new PointStreamConvertor<SKGDataSection>("Канал 1 - сигнал", s => s.GetData(1)) };
    }
}
