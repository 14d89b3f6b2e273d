/*
 * Common-unit Ping packet with no payload beyond the base header fields.
 */
using LANTAVEX.Packets.Attributes;

namespace LANTAVEX.Common.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.Ping)]
    public class Ping : Packet { }
}
