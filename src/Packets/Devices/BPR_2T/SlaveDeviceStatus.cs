/*
 * Packs a slave device's state into one 32-bit value. Bits 0 to 3 are four LED flags, and bits 4
 * to 11 hold a current-loop reading in steps of 0.0625 above 4. The getters decode the value and
 * the public constructor encodes it. The LED map is cached on first read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LANTAVEX.Common.Packets.Statuses;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Devices.BPR_2T
{
    public class SlaveDeviceStatus : ISerializable
    {
        public const int MinCurrentLoopAmperage = 4;
        public const int MaxCurrentLoopAmperage = 40;
        public const int CurrentLoopAmperageStep = 2;
        [SerializableField(0)] private uint _value;
        private Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> _leds;

        /// <summary>
        /// The value is raw * 0.0625 + 4: raw 32 gives (20 + 40) / 10 = 6.0, and the 8-bit mask
        /// caps it at raw 255, which is 19.9375.
        /// </summary>
        public double CurrentLoopAmperage => (((_value >> 4) & 0xff) * 0.625 + MinCurrentLoopAmperage * 10)/10.0;

        private readonly Bpr2TLeds[] _ledsToDeserialize = {
            Bpr2TLeds.Detection,
            Bpr2TLeds.Detection2,
            Bpr2TLeds.Led22Hz,
            Bpr2TLeds.Crash
        };
        
        public Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> Leds
        {
            get
            {
                if (_leds == null)
                {
                    _leds = new Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses>();
                    BitArray bits = new BitArray(_value.ToByteArray());

                    // A set bit reads as SwitchedOff and a clear bit as SwitchedOn, with bit i
                    // belonging to the i-th LED in _ledsToDeserialize.
                    for (int i = 0; i < _ledsToDeserialize.Length; i++)
                    {
                        _leds[_ledsToDeserialize[i]] = bits[i] ? BPR_2T_LedGlowStatuses.SwitchedOff : BPR_2T_LedGlowStatuses.SwitchedOn;
                    }
                }

                return _leds;
            }
        }

        internal SlaveDeviceStatus()
        {
        }

        public SlaveDeviceStatus(double currentLoopAmperage, params Bpr2TLeds[] activeLeds)
        {
            // Inverse of the getter, with truncation: 6.0 gives (60 - 40) / 0.625 = 32. The result
            // is not masked, so only readings from 4 to 19.9375 read back unchanged.
            uint currentLoopAmperageRaw = (uint)((currentLoopAmperage * 10 - MinCurrentLoopAmperage * 10) / 0.625);
            
            _value = currentLoopAmperageRaw << 4;

            foreach (Bpr2TLeds led in activeLeds)
            {
                // A LED outside the four listed throws; repeating one only sets its bit again.
                if(!_ledsToDeserialize.Contains(led))
                    throw new ArgumentException("activeLeds");
                if(led == _ledsToDeserialize[0])
                    _value |= 1;
                if(led == _ledsToDeserialize[1])
                    _value |= 1 << 1;
                if(led == _ledsToDeserialize[2])
                    _value |= 1 << 2;
                if(led == _ledsToDeserialize[3])
                    _value |= 1 << 3;
            }
        }
    }
}
