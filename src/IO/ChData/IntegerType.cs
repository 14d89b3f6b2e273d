/*
 * Maps a serialized signed bit count to the integer type that channel values are stored as:
 * negative counts give signed types and positive counts unsigned ones, for 8, 16 and 32 bits; any
 * other count yields null.
 */
using LANTAVEX.Serialization;
using System;

namespace LANTAVEX.Common.IO.ChData
{
    public class IntegerType : ISerializable
    {
        [SerializableField(0, 0, true)]
        private sbyte _typeBits;

        public Type Value
        {
            get
            {
                switch (_typeBits)
                {
                    case -8: return typeof(sbyte);
                    case -32: return typeof(int);
                    case -16: return typeof(short);
                    case 8: return typeof(byte);
                    case 16: return typeof(ushort);
                    case 32: return typeof(uint);
                }
                return null;
            }
        }

    }
}
