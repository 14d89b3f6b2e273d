/*
 * Holds the BPR_2T configuration as two raw bytes and reads them as on/off states of the ten mode
 * LEDs. Bit i belongs to the i-th entry of _ledsToDeserialize. The bits and the LED map are built
 * lazily on first read and then cached.
 */
using System.Collections;
using System.Collections.Generic;
using LANTAVEX.Common.Packets.Statuses;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Devices.BPR_2T
{

    public class Config : ISerializable
    {
        #region Private Fields

        private Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> _leds;
        private BitArray _bits;

        /// <summary>
        /// Bit 0 is the lowest bit of the first byte, as BitArray reads bytes.
        /// </summary>
        [SerializableField(0, 2)] private byte[] _rawData;

        /// <summary>
        /// Position in this array gives the bit index: Mode1 is bit 0 and Mode10 is bit 9.
        /// </summary>
        private readonly Bpr2TLeds[] _ledsToDeserialize = {
                    Bpr2TLeds.Mode1,
                    Bpr2TLeds.Mode2,
                    Bpr2TLeds.Mode3,
                    Bpr2TLeds.Mode4,
                    Bpr2TLeds.Mode5,
                    Bpr2TLeds.Mode6,
                    Bpr2TLeds.Mode7,
                    Bpr2TLeds.Mode8,
                    Bpr2TLeds.Mode9,
                    Bpr2TLeds.Mode10
                };

        #endregion

        #region Public Properties

        public BitArray Bits => _bits ?? (_bits = new BitArray(_rawData));
        public Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> Leds
        {
            get
            {
                if (_leds == null)
                {
                    _leds = new Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses>();

                    // A set bit means SwitchedOff and a clear bit means SwitchedOn.
                    for(int i=0; i < _ledsToDeserialize.Length; i++)
                        _leds[_ledsToDeserialize[i]] = Bits[i] ? BPR_2T_LedGlowStatuses.SwitchedOff : BPR_2T_LedGlowStatuses.SwitchedOn;
                }

                return _leds;
            }
        }
        #endregion

        #region Constructors

        private Config() { /* Only for serializing */ }

        /// <summary>
        /// The bit is active-low, as Leds reads it: only modes given as SwitchedOn leave their bit
        /// clear; missing or other values set it. Bits 10 to 15 stay zero.
        /// </summary>
        public Config(Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> leds)
        {
            BitArray bits = new BitArray(16);

            for(int i=0; i < _ledsToDeserialize.Length; i++)
            {
                Bpr2TLeds led = _ledsToDeserialize[i];
                if(!leds.TryGetValue(led, out BPR_2T_LedGlowStatuses value) || value != BPR_2T_LedGlowStatuses.SwitchedOn)
                    bits[i] = true;
            }
            // For example, only Mode1 SwitchedOn leaves bit 0 clear and sets bits 1 to 9, giving
            // bytes 0xFE and 0x03.
            _rawData = new byte[2];
            bits.CopyTo(_rawData, 0);
        }
        #endregion

        /// <summary>
        /// Compares only the ten LEDs. A LED present in the argument must match; a missing one must
        /// be SwitchedOff here. Extra keys in the argument are ignored.
        /// </summary>
        public bool IsEquals(Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> leds)
        {
            foreach (var pair in Leds)
            {
                Bpr2TLeds key = pair.Key;

                if (leds.ContainsKey(key) && leds[key] != Leds[key])
                    return false;

                if (!leds.ContainsKey(key) && Leds[key] != BPR_2T_LedGlowStatuses.SwitchedOff)
                    return false;
            }

            return true;
        }
    }
}
