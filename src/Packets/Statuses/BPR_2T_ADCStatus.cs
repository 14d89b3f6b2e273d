/*
 * ADC readings of a BPR-2T, kept as raw fixed-point shorts with scaled double views. Sensor line
 * and MCU temperature are stored in hundredths and the rest in thousandths, so a raw supply value
 * of 15000 reads as 15.0.
 */
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Statuses
{
    public class BPR_2T_ADCStatus : ISerializable
    {
        [SerializableField(1)]
        public short _SupplyVoltage15v { get; set; }

        [SerializableField(2)]
        public short _SensorLine { get; set; }

        [SerializableField(3)]
        public short _CurrentLoopVoltage { get; set; }

        [SerializableField(4)]
        public short _CurrentLoopCurrent { get; set; }

        [SerializableField(5)]
        public short _MCUTemperature { get; set; }

        [SerializableField(6)]
        public short _MCUReferenceVoltage { get; set; }

        [SerializableField(7)]
        public short _MCUSupplyVoltage { get; set; }

        /// <summary>
        /// Each scaled value is recomputed on every read from its raw property.
        /// </summary>
        public double SupplyVoltage15v => _SupplyVoltage15v/1000d;

        public double SensorLine => _SensorLine/100d;

        public double CurrentLoopVoltage => _CurrentLoopVoltage / 1000d;

        public double CurrentLoopCurrent => _CurrentLoopCurrent / 1000d;

        public double MCUTemperature => _MCUTemperature / 100d;

        public double MCUReferenceVoltage => _MCUReferenceVoltage / 1000d;

        public double MCUSupplyVoltage => _MCUSupplyVoltage / 1000d;
    }
}
