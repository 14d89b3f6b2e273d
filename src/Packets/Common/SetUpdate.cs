/*
 * Common-unit packet carrying one numbered block of update data.
 */
using System;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.SetUpdate)]
    public class SetUpdate : Packet
    {
        /// <summary>
        /// Largest accepted block length; the constructor also accepts blocks of 16, 32 and 48
        /// bytes.
        /// </summary>
        public const int DefaultBlockLength = 64;

        [PacketField(0)]
        [SerializableField(0)]
        public ushort BlockNumber { get; internal set;  }

        [PacketField(1)]
        [SerializableField(1)]
        public byte[] Block { get; internal set;  }

        /// <summary>
        /// Checks the block length before storing anything, so an instance never holds a block of
        /// another length; a 20-byte block, for example, throws ArgumentException.
        /// </summary>
        public SetUpdate(ushort blockNumber, byte[] block) {
            if (block.Length != 16 
                && block.Length != 32
                && block.Length != 48
                && block.Length != DefaultBlockLength)
                throw new ArgumentException( "Блок данных может иметь длину 16, 32, 48 или 64." );

            BlockNumber = blockNumber;
            Block = block;
        }
    }
}
