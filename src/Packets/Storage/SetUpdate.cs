/*
 * Storage-unit packet carrying one block of a numbered update. The fields are get-only, so only
 * the constructor sets them.
 */
using System;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Storage
{
    [PacketQualifiers(Units.Storage, StorageCommands.SetUpdate)]
    public class SetUpdate : Packet
    {
        public const int DataLength = 64;

        [SerializableField(0)]
        public byte UpdateNumber { get; }

        [SerializableField(1)]
        public ushort BlockNumber { get; }

        [SerializableField(2)]
        public byte[] Data { get; }

        /// <summary>
        /// Only blocks of exactly DataLength bytes are accepted; any other length throws
        /// ArgumentException before any field is set.
        /// </summary>
        public SetUpdate(byte updateNumber, ushort blockNumber, byte[] data) {
            if (data.Length != DataLength)
                throw new ArgumentException();

            BlockNumber = blockNumber;
            Data = data;
            UpdateNumber = updateNumber;
        }
    }
}
