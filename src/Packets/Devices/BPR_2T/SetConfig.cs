/*
 * Command that sends a BPR_2T configuration as one 16-bit value, set in the constructor and
 * serialized as the only field.
 */
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Devices.BPR_2T
{
    [PacketQualifiers(Units.Devices, DeviceTypes.BPR_2T, Commands.SetConfig)]
    public class SetConfig : DevicePacket
    {
        [SerializableField(0)]
        public ushort Config { get; set; }

        public SetConfig(ushort config)
        {
            Config = config;
        }
    }
}
