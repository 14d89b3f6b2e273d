/*
 * Storage-unit packet naming an update by number and one of its blocks, both settable by any
 * caller.
 */
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Storage
{
    [PacketQualifiers(Units.Storage, StorageCommands.Update)]
    public class Update : Packet
    {
        [SerializableField(0)]
        public byte UpdateNumber { get; set; }

        [SerializableField(1)]
        public ushort BlockNumber { get; set; }
    }
}
