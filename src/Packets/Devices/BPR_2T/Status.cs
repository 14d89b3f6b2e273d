/*
 * BPR_2T status reply made of line and sensor state, LED state, configuration and ADC state,
 * deserialized in that order. For a slave on a current loop, it also turns the configuration LEDs
 * into text describing each mode setting.
 */
using System.Collections.Generic;
using LANTAVEX.Common.Packets.Statuses;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Devices.BPR_2T
{
    [PacketQualifiers(Units.Devices, DeviceTypes.BPR_2T, Commands.Status)]
    public class Status : DevicePacket
    {
        private Dictionary<Bpr2TLeds, string> _ledDescriptions;

        [SerializableField(0)]
        public BPR_2T_Status LineAndSensor { get; set; }

        [SerializableField(1)]
        public BPR_2T_LedStatus Led { get; set; }

        [SerializableField(2)]
        public Config Config { get; set; }

        [SerializableField(3)]
        public BPR_2T_ADCStatus Adc { get; set; }

        /// <summary>
        /// Slave device details count as present only when the line link is Data.
        /// </summary>
        public bool IsSlaveDeviceInfoEnabled => LineAndSensor.Link == Links.Data;

        public Dictionary<Bpr2TLeds, string> LedDescriptions
        {
            get
            {
                // Built once and cached. Without slave info of type SKG_1_CurrentLoop it stays
                // empty, even if the fields change later.
                if (_ledDescriptions == null)
                {
                    _ledDescriptions = new Dictionary<Bpr2TLeds, string>();
                    if (this.LineAndSensor.SlaveDeviceInfo != null && this.LineAndSensor.SlaveDeviceInfo.DeviceType == DeviceTypes.SKG_1_CurrentLoop)
                    {
                        var leds = this.Config.Leds;
                        BPR_2T_LedGlowStatuses switchedOff = BPR_2T_LedGlowStatuses.SwitchedOff;
                        // Each text is chosen by the LED state from Config.Leds, with the first
                        // text used for SwitchedOff. Mode4 and Mode8 to Mode10 get no text.
                        _ledDescriptions[Bpr2TLeds.Mode1] = leds[Bpr2TLeds.Mode1] == switchedOff ? "Вывод сигнала ОУ на ОУ2 - выкл." : "Вывод сигнала ОУ на ОУ2 - вкл.";
                        _ledDescriptions[Bpr2TLeds.Mode2] = leds[Bpr2TLeds.Mode2] == switchedOff ? "Время индикации ОУ - 90 сек." : "Время индикации ОУ - контроль";
                        _ledDescriptions[Bpr2TLeds.Mode3] = leds[Bpr2TLeds.Mode3] == switchedOff ? "Вывод самоконтроля на ОУ - выкл." : "Вывод самоконтроля на ОУ - вкл.";
                        _ledDescriptions[Bpr2TLeds.Mode5] = leds[Bpr2TLeds.Mode5] == switchedOff ? "Звуковая индикация - выкл." : "Звуковая индикация - вкл.";
                        _ledDescriptions[Bpr2TLeds.Mode6] = leds[Bpr2TLeds.Mode6] == switchedOff ? "Длительность - короткая" : "Длительность - большая";
                        _ledDescriptions[Bpr2TLeds.Mode7] = leds[Bpr2TLeds.Mode7] == switchedOff ? "Уровень утечки - низкий" : "Уровень утечки - высокий";
                    }
                }

                return _ledDescriptions;
            }
        }
    }
}
