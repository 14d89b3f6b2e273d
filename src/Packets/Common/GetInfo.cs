/*
 * Common-unit request with no payload; only its header and qualifiers identify it.
 */
using LANTAVEX.Packets.Attributes;

namespace LANTAVEX.Common.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.GetInfo)]
    public class GetInfo : Packet { }
}
