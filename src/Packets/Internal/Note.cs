/*
 * In-process note packet holding a tag and free text, which default to Initial and empty. ToString
 * prints the packet's TimeStamp ticks as a 12-hour hh:mm:ss time without AM or PM, followed by the
 * text.
 */
using System;
using LANTAVEX.Packets.Attributes;

namespace LANTAVEX.Common.Packets.Internal
{
    /// <summary>
    /// In-process annotation. It has no serializable fields.
    /// </summary>
    [PacketQualifiers(Units.Internal, InternalCommands.Note)]
    public class Note : Packet
    {
        [PacketField(0)]
        public NoteTags Tag { get; set; } = NoteTags.Initial;

        [PacketField(1, Encodings.ASCII)]
        public string Data { get; set; } = String.Empty;

        public override string ToString()
        {
            return new System.DateTime(TimeStamp).ToString("hh:mm:ss - ") + Data;
        }
    }
}
