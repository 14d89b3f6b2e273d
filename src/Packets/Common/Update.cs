/*
 * Common-unit Update packet whose only payload is a block number, settable only inside the
 * assembly.
 */
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.Update)]
    public class Update : Packet
    {
        [PacketField(0)]
        [SerializableField(0)]
        public ushort BlockNumber { get; internal set;  }
    }
}
