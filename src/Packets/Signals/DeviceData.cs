/*
 * Signals-unit packet carrying sampled values for one or more interleaved channels. The raw
 * payload in RowData is decoded lazily on first access to Data or FirstValueIndex. It is read
 * either as a plain array of the element type given by TypeBits or as DynamicInt-compressed ints
 * with per-channel deltas. DoubleData converts the decoded values to doubles, and GetChannel picks
 * out one channel.
 */
using System;
using System.Collections.Generic;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Processing.Compressing;
using LANTAVEX.Serialization;
using LANTAVEX.Serialization.Exceptions;

namespace LANTAVEX.Common.Packets.Signals
{
    [PacketQualifiers(Units.Signals, SignalsCommands.DeviceData)]
    public class DeviceData : Packet
    {
        private Array _data;
        private double[] _doubleData;
        private int _firstValueIndex;
        private const int RowPacketRateDivider = 1000;

        [SerializableField(0)]
        public byte Channel { get; set; }

        [SerializableField(1)]
        public byte ChannelCount { get; set; }

        [SerializableField(2)]
        public DeviceDataTypes DataType { get; set; }

        [SerializableField(3)]
        public DeviceDataCompressionTypes CompressionType { get; set; }

        [SerializableField(4)]
        public byte TypeBits { get; set; }

        [SerializableField(5)]
        public ushort Index { get; set; }

        [SerializableField(6)]
        protected int SampleRateRaw;

        /// <summary>
        /// Packets per second for uncompressed data: 1000 Hz with 100 values per packet gives 10.
        /// Any compressed type throws NotSupportedException.
        /// </summary>
        public double PacketRate
        {
            get {
                if (CompressionType == DeviceDataCompressionTypes.None)
                    return SampleRate / Data.Length;
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A non-negative raw value is whole hertz. A negative one is the rate in millionths of a
        /// hertz, so -500000 gives 0.5 Hz.
        /// </summary>
        public double SampleRate => SampleRateRaw >= 0 ? SampleRateRaw : Math.Abs(SampleRateRaw) / 1000000.0;

        public double ValueStep => 1 / SampleRate;

        /// <summary>
        /// Packet period in DateTime ticks: 10 packets per second gives 10,000,000 / 10 = 1,000,000
        /// ticks.
        /// </summary>
        public double PacketStepTicks => TimeSpan.TicksPerSecond / PacketRate;

        [SerializableField(7, 0, false)]
        public byte[] RowData { get; set; }

        public Array Data
        {
            get {
                InitializeData();
                return _data;
            }
            set => _data = value;
        }

        /// <summary>
        /// Re-converts Data on each read when it is not null, overwriting any value assigned
        /// through the setter.
        /// </summary>
        public double[] DoubleData
        {
            get
            {
                if (Data != null)
                {
                    _doubleData = ToDoubleArray( Data );
                }

                return _doubleData;
            }
            set => _doubleData = value;
        }

        /// <summary>
        /// Values are interleaved by channel, so with ChannelCount 3, channel 1 takes indices 1, 4,
        /// 7 and so on.
        /// </summary>
        public double[] GetChannel(byte channel)
        {
            if (channel >= ChannelCount)
                throw new ArgumentException( nameof(channel) );

            List<double> result = new List<double>();
            for (int index = channel; index < DoubleData.Length; index += ChannelCount)
                result.Add( DoubleData[index] );
            return result.ToArray();
        }

        public Type ValueType => GetAdcDataType(TypeBits);

        public byte ByteSize => GetByteSize(TypeBits);

        /// <summary>
        /// Bit 0x80 marks a signed type and the low seven bits give the width in bits; any other
        /// code throws NotSupportedException.
        /// </summary>
        private static Type GetAdcDataType(byte b) {
            switch (b) {
                case 0x08: return typeof(byte);
                case 0x10: return typeof(ushort);
                case 0x20: return typeof(uint);
                case 0x88: return typeof(sbyte);
                case 0x90: return typeof(short);
                case 0xA0: return typeof(int);
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Drops the sign bit and converts bits to bytes: 0x90 gives 16 / 8 = 2.
        /// </summary>
        private static byte GetByteSize(byte b) {
            return (byte) ((b & 0x7F) / 8);
        }

        public int FirstValueIndex
        {
            get
            {
                InitializeData();
                return _firstValueIndex;
            }
        }

        private void InitializeData()
        {
            // Decodes at most once; a value assigned through the Data setter is kept.
            if (_data != null || RowData == null)
                return;
            switch (CompressionType) {
                case DeviceDataCompressionTypes.None:
                    // Element count is the raw length divided by the element size, so 10 bytes of
                    // ushort give 5 values and a leftover byte is dropped.
                    _data = Array.CreateInstance( ValueType, RowData.Length/System.Runtime.InteropServices.Marshal.SizeOf(ValueType));
                    Buffer.BlockCopy( RowData, 0, _data, 0, Buffer.ByteLength( _data ) );
                    break;
                case DeviceDataCompressionTypes.DynamicInt:
                    int offset = 0;
                    // The first compressed number is the first value index, not a sample.
                    _firstValueIndex = DynamicIntCompressor.Decompress( RowData, ref offset );
                    List<int> values = new List<int>();
                    while (offset < RowData.Length) {
                        int value = DynamicIntCompressor.Decompress( RowData, ref offset );
                        // The first ChannelCount values are absolute, and each later one is a
                        // delta from the same channel one frame earlier. With two channels, 10,
                        // 20, 1, -2 decode to 10, 20, 11, 18.
                        if (values.Count < ChannelCount)
                            values.Add(value);
                        else
                            values.Add(values[values.Count - ChannelCount] + value);
                    }

                    _data = values.ToArray();
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Only ushort, short, uint and int arrays are converted; byte and sbyte arrays, from
        /// TypeBits 0x08 and 0x88, throw NotImplementedException.
        /// </summary>
        private double[] ToDoubleArray(Array values) {
            Type simpleType = values.GetType();
            double[] result = new double[values.Length];
            if (simpleType == typeof(ushort[])) {
                var shortArray = (ushort[])values;
                for (var index = 0; index < shortArray.Length; index++)
                    result[index] = shortArray[index];
            } else if (simpleType == typeof(short[])) {
                var shortArray = (short[])values;
                for (var index = 0; index < shortArray.Length; index++)
                    result[index] = shortArray[index];
            } else if (simpleType == typeof(uint[])) {
                var intArray = (uint[])values;
                for (var index = 0; index < intArray.Length; index++)
                    result[index] = intArray[index];
            } else if (simpleType == typeof(int[])) {
                var intArray = (int[])values;
                for (var index = 0; index < intArray.Length; index++)
                    result[index] = intArray[index];
            } else {
                throw new NotImplementedException();
            }

            return result;
        }
    }
}
