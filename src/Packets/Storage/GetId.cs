/*
 * Storage-unit request with no payload beyond the base header fields.
 */
using LANTAVEX.Packets.Attributes;

namespace LANTAVEX.Common.Packets.Storage
{
    [PacketQualifiers(Units.Storage, StorageCommands.GetId)]
    public class GetId : Packet { }
}
