/*
 * Acknowledge packet reporting which unit, command and device type it answers, plus a result code
 * and an ASCII message. ToString turns the echoed unit and command bytes back into names through
 * Helper for logging.
 */
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.Acknowledge)]
    public class Acknowledge : Packet {
        [PacketField(0)]
        [SerializableField(0)]
        public byte PacketUnit { get; internal set;  }

        [PacketField(1)]
        [SerializableField(1)]
        public byte PacketCommand { get; internal set;  }

        [PacketField(2)]
        [SerializableField(2)]
        public DeviceTypes PacketDeviceType { get; internal set;  }

        [PacketField(3)]
        [SerializableField(3)]
        public AcknowledgeResults Result { get; internal set;  }

        [PacketField(4, Encodings.ASCII)]
        [SerializableField(4, Encodings.ASCII)]
        public string Message { get; internal set;  }

        /// <summary>
        /// Builds a one-line log text. The names stay null when the lookup fails, so the raw byte
        /// values in brackets are still printed.
        /// </summary>
        public override string ToString() {
            object packetUnit = null;
            object packetCommand = null;
            try {
                // Any failure while resolving the packet type or its qualifiers is swallowed by
                // the catch below, so ToString does not throw on an unknown unit and command pair.
                var packetType = Helper.Instance.GetPacketType( PacketUnit, PacketCommand );
                Helper.Instance.TryGetQualifiers( packetType, out var qualifiers );
                packetUnit = qualifiers[0];
                packetCommand = qualifiers[1];
            } catch {
                /* ignore */
            }

            var result = string.Format( "Ack Src: {0}; Dest: {1}; Unit: {2} [{3}]; Command: {4} [{5}]; Device: {6}; Result: {7}",
                SourceAddress, DestinationAddress,
                packetUnit, PacketUnit, packetCommand, PacketCommand,
                PacketDeviceType, Result );
            // A message that is empty after trimming NUL padding is left out. When it is not
            // empty, the trimmed text is appended.
            string message = Message.Trim( '\0' );
            if (!string.IsNullOrEmpty( message ))
                result += " Message: " + message;
            return result;
        }
    }
}
