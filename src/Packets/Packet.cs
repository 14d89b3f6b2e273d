/*
 * Base for every packet in this protocol. It adds source and destination addresses and seals the
 * unit and command bytes so subclasses cannot redefine them.
 */
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Packets.Helper;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets
{
    public abstract class Packet : LANTAVEXPacket
    {
        [PacketField(0)]
        [SerializableField(0)]
        public byte SourceAddress { get; set; }

        [PacketField(1)]
        [SerializableField(1)]
        public byte DestinationAddress { get; set; }

        [PacketField(2)]
        [SerializableField(2)]
        public sealed override byte Unit { get; set; }

        [PacketField(3)]
        [SerializableField(3)]
        public sealed override byte Command { get; set; }

        protected Packet()
        {
            // Runs for every derived instance, so unit and command are set from the class's
            // qualifiers before the derived constructor body runs.
            Helper.Instance.SetQualifiers(this);
        }
    }
}
