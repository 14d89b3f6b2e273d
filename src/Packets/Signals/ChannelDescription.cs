/*
 * Signals-unit packet describing one channel: its number, its value limits and its ASCII name.
 */
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Signals
{
    [PacketQualifiers(Units.Signals, SignalsCommands.ChannelDescription)]
    public class ChannelDescription : Packet
    {
        [PacketField(0)]
        [SerializableField(0)]
        public byte Channel { get; set; }

        [PacketField(1)]
        [SerializableField(1)]
        public int MaxValue { get; set; }

        [PacketField(2)]
        [SerializableField(2)]
        public int MinValue { get; set; }

        /// <summary>
        /// Span between the limits, recomputed on each read; MaxValue 1000 and MinValue -200 give
        /// 1200.
        /// </summary>
        public int Range => MaxValue - MinValue;

        [PacketField(3, Encodings.ASCII)]
        [SerializableField(3, Encodings.ASCII)]
        public string Name { get; set; }
    }
}
