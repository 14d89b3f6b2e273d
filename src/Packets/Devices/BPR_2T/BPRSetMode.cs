/*
 * Mode-set command for the BPR_2T device; one mode byte is its only serialized field.
 */
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Devices.BPR_2T
{
    [PacketQualifiers(Units.Devices, DeviceTypes.BPR_2T, Commands.SetMode)]
    public class BPRSetMode : DevicePacket
    {
        [SerializableField(0)]
        public byte Mode { get; set; }
    }
}
