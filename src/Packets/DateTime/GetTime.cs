/*
 * Time request packet with no payload; its unit and command qualifiers alone identify it.
 */
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;

namespace LANTAVEX.Common.Packets.DateTime
{
    [PacketQualifiers(Units.DateTime, DateTimeCommands.GetTime)]
    public class GetTime : Packet
    {
    }
}
