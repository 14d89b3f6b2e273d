/*
 * Serializable BPR-2T status holding the operating mode, the link and amperage settings, the
 * identity fields of a slave device and that device's status. SlaveDeviceInfo packs the identity
 * fields into an Info. The current loop amperage and the LED map are read through
 * SlaveDeviceStatus.
 */
using System.Collections.Generic;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Packets.Devices.BPR_2T;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Statuses
{
    public class BPR_2T_Status : ISerializable
    {
        public const byte DefaultSlaveDeviceAddress = 0x02;

        [SerializableField(0)]
        public byte Mode { get; set; }

        [SerializableField(1)]
        public Links Link { get; set; }

        [SerializableField(2)]
        public Amperages Amperage { get; set; }

        [SerializableField(3)]
        public uint SerialNumber { get; internal set; }

        [SerializableField(4)]
        public DeviceTypes DeviceType { get; set; }

        [SerializableField(5)]
        public ushort DeviceRevision { get; internal set; }

        [SerializableField(6)]
        public uint BuildTimeStampRaw { get; internal set; }

        [SerializableField(7)]
        public SlaveDeviceStatus SlaveDeviceStatus { get; internal set; }

        private Info _slaveDeviceInfo;
        /// <summary>
        /// Built on first read and cached, so later changes to the identity fields are not
        /// reflected in it.
        /// </summary>
        public Info SlaveDeviceInfo => _slaveDeviceInfo ?? (_slaveDeviceInfo = 
            new Info(SerialNumber, DeviceType, DeviceRevision, BuildTimeStampRaw));

        private Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> _leds;

        public double CurrentLoopAmperage => SlaveDeviceStatus.CurrentLoopAmperage;

        public Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> Leds => SlaveDeviceStatus.Leds;

        /// <summary>
        /// Modes 0 and 1 have fixed names; any other mode gets the debug label followed by its
        /// number, as in mode 3.
        /// </summary>
        public static string GetModeDefaultString(byte mode)
        {
            switch (mode)
            {
                case 0:
                    return "Работа";
                case 1:
                    return "Управление";
                default:
                    return "Отладка " + mode;
            }
        }

        private readonly Bpr2TLeds[] _ledsToDeserialize =
        {
            Bpr2TLeds.Detection,
            Bpr2TLeds.Detection2,
            Bpr2TLeds.Led22Hz,
            Bpr2TLeds.Crash
        };
    }
}
