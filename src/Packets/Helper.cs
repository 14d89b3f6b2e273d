/*
 * Singleton packet helper built on LANTAVEXHelperV2 with the Units enum and the CCITT CRC
 * polynomial. GetQualifiers reads the identifying values from a raw packet header, and
 * SetQualifiers writes a class's declared qualifiers into a new instance. Both use the same order:
 * unit, then the device type for device units, then command.
 */
using System;
using System.Collections.Generic;
using LANTAVEX.CRC;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Helper;
using LANTAVEX.Serialization;
using LANTAVEX.Serialization.Exceptions;

namespace LANTAVEX.Common.Packets {
    public class Helper : LANTAVEXHelperV2 {
        public static Helper Instance { get; } = new Helper();

        /// <summary>
        /// Header byte positions matching Packet's field order: source and destination addresses,
        /// then unit and command, with the device type after them.
        /// </summary>
        private const int UnitOffset = 2;
        private const int CommandOffset = 3;
        private const int DeviceTypeOffset = 4;

        private Helper() : base(typeof(Units), Polynom.CCITT) {}

        protected override List<object> GetQualifiers(byte[] buffer, int offset, int length) {
            var qualifiers = new List<object>();

            var unit = GetQualifier<byte>( buffer, offset, length, UnitOffset );
            qualifiers.Add( unit );

            // Units at or above Devices carry a ushort device type at offset 4, which gives three
            // qualifiers instead of two.
            if (unit >= (byte) Units.Devices) {
                var deviceType = GetQualifier<ushort>( buffer, offset, length, DeviceTypeOffset );
                qualifiers.Add( deviceType );
            }

            var command = GetQualifier<byte>( buffer, offset, length, CommandOffset );
            qualifiers.Add( command );

            return qualifiers;
        }

        private T GetQualifier<T>(byte[] buffer, int offset, int length, int qualifierOffset) {
            int valueLength = Serializer.GetTypeByteLength( typeof(T), 0 );
            // The check runs against the given length, not the whole buffer; a ushort at offset 4
            // needs at least 6 bytes.
            if (qualifierOffset + valueLength > length)
                throw new InvalidLengthException();

            return (T) FromByteArray( buffer, offset + qualifierOffset, -1, typeof(T), null );
        }

        public override void SetQualifiers(LANTAVEXPacket packet) {
            try {
                IList<object> qualifiers;
                if (!TryGetFirstQualifiers( packet.GetType(), out qualifiers ))
                    throw new Exception("Для типа " + packet.GetType() + " не определен набор спецификаторов.");
                // Device packets take three qualifiers and other packets two, in GetQualifiers
                // order.
                if (packet is DevicePacket devicePacket) {
                    devicePacket.Unit = (byte) qualifiers[0];
                    devicePacket.DeviceType = (DeviceTypes) qualifiers[1];
                    devicePacket.Command = (byte) qualifiers[2];
                } else {
                    packet.Unit = (byte) qualifiers[0];
                    packet.Command = (byte) qualifiers[1];
                }
            } catch (Exception e) {
                Console.WriteLine(e);
                throw;
            }
        }
    }
}
