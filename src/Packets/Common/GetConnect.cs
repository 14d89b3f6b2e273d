/*
 * Common-unit GetConnect packet whose only payload is a settable UDP port, serialized after the
 * base header fields.
 */
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.GetConnect)]
    public class GetConnect : Packet
    {
        [PacketField(0)]
        [SerializableField(0)]
        public ushort UDPPort { get; set; }
    }
}
