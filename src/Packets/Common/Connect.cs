/*
 * Common-unit Connect packet carrying a TCP port and a UDP port, placed after the base header
 * fields as fields 0 and 1.
 */
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.Connect)]
    public class Connect : Packet
    {
        [PacketField(0)]
        [SerializableField(0)]
        public ushort TCPPort { get; internal set; }

        [PacketField(1)]
        [SerializableField(1)]
        public ushort UDPPort { get; internal set; }
    }
}
