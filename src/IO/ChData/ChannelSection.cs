using LANTAVEX.Packets;
using LANTAVEX.Serialization;
using System;
using System.Collections.Generic;
using System.IO;

namespace LANTAVEX.Common.IO.ChData
{
    public class ChannelSection : ISerializable
    {
        /// <summary>
        /// Номер канала
        /// </summary>
        [SerializableField(0, 0, true)]
        public byte ChannelIndex { get; private set; }

        /// <summary>
        /// Размер значения (см. таблицу размера значений)
        /// </summary>
        [SerializableField(2, 0, true)]
        public IntegerType ValueType { get; internal set; }

        /// <summary>
        /// Количество записанных значений
        /// </summary>
        [SerializableField(3, 0, true)]
        public ulong Length { get; private set; }

        /// <summary>
        /// Время создания
        /// </summary>
        [SerializableField(4, 0, true)]
        public long TimeStamp { get; private set; }

        /// <summary>
        /// Частота оцифровки
        /// 
        /// Если число больше 0, то частота равна этому числу
        /// Если число меньше 0, то частота равна модулю этого числа, поделённому на 1 000 000
        /// Этот способ сделан для соответствия с исходным форматом, где вместо double было применено целочисленное число с учётом того, что мегагерцы 
        /// вносят минимальный вклад, и в такой точности не нуждаются
        /// </summary>
        [SerializableField(1, 0, true)]
        private int _sampleRateRaw;

        /// <summary>
        /// A negative raw value encodes a fractional rate: -500000 gives 0.5 samples per second;
        /// zero gives 0.
        /// </summary>
        public double SampleRate => _sampleRateRaw >= 0 ? _sampleRateRaw : Math.Abs(_sampleRateRaw) / 1000000.0;

        /// <summary>
        /// Вычисляет шаг по времени.
        /// </summary>
        public int ValueTicksStep => (int)(TimeSpan.FromSeconds(1).Ticks / SampleRate);

        /// <summary>
        /// Length is widened to long before multiplying so large sample counts times the value size
        /// are computed in 64 bits.
        /// </summary>
        public long ByteLength => (long)Length * valueByteSize;

        /// <summary>
        /// Throws or fails when ValueType maps to no known type, since Value is then null.
        /// </summary>
        public int valueByteSize => LANTAVEX.Serialization.Serializer.GetTypeByteLength(ValueType.Value);

        private Stream _stream;
        private long _offset;

        /// <summary>
        /// Must be called before ReadAll; the offset is the absolute byte position of this
        /// section's data in the stream.
        /// </summary>
        public void Initialize(Stream stream, long offset)
        {
            _stream = stream;
            _offset = offset;
        }

        /// <summary>
        /// Yields blocks of up to 1000 samples, each paired with the timestamp of its first sample.
        /// </summary>
        public IEnumerable<Tuple<long, Array>> ReadAll()
        {
            const int partLength = 1000;
            var buffer = new byte[partLength * valueByteSize];
            // Seeks once; every block is then read sequentially, so the shared stream must not be
            // moved by others while this enumerates.
            _stream.Seek(_offset, SeekOrigin.Begin);
            for (long i = 0; i < (long)Length; i += partLength)
            {
                var l = partLength;
                // The last block is shortened to the remaining samples, e.g. Length 2500 gives
                // blocks of 1000, 1000 and 500.
                if ((long)Length - i < partLength) l = (int)((long)Length - i);

                var count = l * valueByteSize;
                // A short read, as in a truncated file, throws rather than leave stale bytes from
                // the previous block in the buffer.
                _stream.ReadExactly(buffer, 0, count);

                var array = (Array)LANTAVEXHelper.FromByteArray(buffer, 0, count, ValueType.Value.MakeArrayType());
                // Block start time: block i begins i samples after TimeStamp, e.g. i = 2000 at 10
                // 000 ticks per sample adds 20 000 000 ticks.
                yield return new Tuple<long, Array>(TimeStamp + i * ValueTicksStep, array);
            }
        }
    }
}
