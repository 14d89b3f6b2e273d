/*
 * Command setting the two BPR_2T current-loop values, serialized in constructor argument order.
 */
using Helpers.PhysicalQuantities;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Devices.BPR_2T
{
    [PacketQualifiers(Units.Devices, DeviceTypes.BPR_2T, Commands.SetCurrentLoopAmperage)]
    public class SetCurrentLoopAmperage : DevicePacket
    {
        /// <summary>
        /// Unsigned 16-bit, so each value runs from 0 to 65535 in the attribute's unit, a narrower
        /// range than the int fields of the reply.
        /// </summary>
        [PhysicalQuantityDescription(MeasurementUnits.Amper, -6)]//измерение в микроамперах
        [SerializableField(0)]
        public ushort Current6Ma { get; set; }

        [PhysicalQuantityDescription(MeasurementUnits.Amper, -6)]//измерение в микроамперах
        [SerializableField(1)]
        public ushort Current18Ma { get; set; }

        public SetCurrentLoopAmperage(ushort current6Ma, ushort current18Ma)
        {
            Current6Ma = current6Ma;
            Current18Ma = current18Ma;
        }

    }
}
