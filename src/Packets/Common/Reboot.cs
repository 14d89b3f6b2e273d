/*
 * Common-unit Reboot packet with no payload beyond the base header fields.
 */
using LANTAVEX.Packets.Attributes;

namespace LANTAVEX.Common.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.Reboot)]
    public class Reboot : Packet { }
}
