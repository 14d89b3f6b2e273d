/*
 * Base for device-addressed packets; Helper.SetQualifiers fills DeviceType from the type's second
 * qualifier.
 */
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets
{
    public abstract class DevicePacket : Packet
    {
        [SerializableField(0)]
        public DeviceTypes DeviceType { get; internal set; }
    }
}
