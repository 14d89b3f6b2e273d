/*
 * Request for the BPR_2T current-loop readings; it carries no fields, so its qualifiers alone
 * identify it.
 */
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;

namespace LANTAVEX.Common.Packets.Devices.BPR_2T
{
    [PacketQualifiers(Units.Devices, DeviceTypes.BPR_2T, Commands.GetCurrentLoopAmperage)]
    public class GetCurrentLoopAmperage : DevicePacket
    {

    }
}
