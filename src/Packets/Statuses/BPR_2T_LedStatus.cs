/*
 * LED state of a BPR-2T decoded from four rows of bitmaps. Row 0 says whether each LED is lit, and
 * rows 1 to 3 say how it glows. Leds wraps the rows in BitArrays, and LedsDictionary maps every
 * Bpr2TLeds value to a glow status. Both are built on first read and cached, so later changes to
 * the row arrays are not seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LANTAVEX.Serialization;
using LANTAVEX.Serialization.Exceptions;

namespace LANTAVEX.Common.Packets.Statuses
{
    public class BPR_2T_LedStatus : ISerializable
    {
        private BitArray[] _leds;

        [SerializableField(0, 4)]
        public byte[] LedsRow0 { get; set; }

        [SerializableField(0, 4)]
        public byte[] LedsRow1 { get; set; }

        [SerializableField(0, 4)]
        public byte[] LedsRow2 { get; set; }

        [SerializableField(0, 4)]
        public byte[] LedsRow3 { get; set; }

        /// <summary>
        /// BitArray numbers bits from the least significant bit of byte 0, so an LED whose enum
        /// value is 9 uses bit 1 of the second byte in each row.
        /// </summary>
        public BitArray[] Leds => _leds ?? 
            (_leds = new[]
            {
                new BitArray(LedsRow0),
                new BitArray(LedsRow1),
                new BitArray(LedsRow2),
                new BitArray(LedsRow3)
            });

        private Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> _ledsDictionary;

        public Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses> LedsDictionary
        {
            get
            {
                if (_ledsDictionary == null)
                {
                    _ledsDictionary = new Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses>();
                    foreach (Bpr2TLeds led in Enum.GetValues(typeof(Bpr2TLeds)))
                    {
                        _ledsDictionary.Add(led, GetLedGlowStatus(led));
                    }
                }

                return _ledsDictionary;
            }
        }

        private BPR_2T_LedGlowStatuses GetLedGlowStatus(Bpr2TLeds led)
        {
            // Power is reported as on without reading any bit.
            if (led == Bpr2TLeds.Power)
                return BPR_2T_LedGlowStatuses.SwitchedOn;
            return GetLedGlowStatus((int) led);
        }

        private BPR_2T_LedGlowStatuses GetLedGlowStatus(int index)
        {
            if (Leds[0][index])
            {
                // The first of rows 1 to 3 with the LED's bit set gives the status, cast from the
                // row number, so bits set in rows 2 and 3 give status 2. A lit LED with no such
                // bit is SwitchedOn.
                for (int ledRow = 1; ledRow < Leds.Length; ledRow++)
                {
                    if (Leds[ledRow][index])
                        return (BPR_2T_LedGlowStatuses) ledRow;
                }

                return BPR_2T_LedGlowStatuses.SwitchedOn;
            }
            else
                return BPR_2T_LedGlowStatuses.SwitchedOff;
        }
    }
}
