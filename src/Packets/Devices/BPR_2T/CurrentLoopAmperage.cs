/*
 * Reply carrying two BPR_2T current-loop readings as signed integers, serialized in field order in
 * the unit and scale their attributes give.
 */
using Helpers.PhysicalQuantities;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Devices.BPR_2T
{
    [PacketQualifiers(Units.Devices, DeviceTypes.BPR_2T, Commands.CurrentLoopAmperage)]
    public  class CurrentLoopAmperage : DevicePacket
    {
        [PhysicalQuantityDescription(MeasurementUnits.Amper, -6)]//измерение в микроамперах
        [SerializableField(0)]
        public int Current6Ma { get; set; }

        [PhysicalQuantityDescription(MeasurementUnits.Amper, -6)]//измерение в микроамперах
        [SerializableField(1)]
        public int Current18Ma { get; set; }
    }
}
