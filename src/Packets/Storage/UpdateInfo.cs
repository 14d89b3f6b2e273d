/*
 * Storage-unit packet describing one stored update: its Number among TotalCount, the target device
 * type and revision, and a packed build time.
 */
using System;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.DataTypes;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Storage
{
    [PacketQualifiers(Units.Storage, StorageCommands.UpdateInfo)]
    public class UpdateInfo : Packet
    {
        [SerializableField(0)]
        public byte TotalCount { get; set; }

        [SerializableField(1)]
        public byte Number { get; set; }

        [SerializableField(2)]
        public DeviceTypes DeviceType { get; set; }

        [SerializableField(3)]
        public ushort DeviceRevision { get; internal set; }

        [SerializableField(4)]
        public uint BuildShortDateTime { get; set; }

        /// <summary>
        /// Local time of the packed build timestamp, decoded through ShortDateTime.
        /// </summary>
        public System.DateTime BuildDateTime => new ShortDateTime(BuildShortDateTime).DateTime.ToLocalTime();

        /// <summary>
        /// Uses Info's shared lookup, so the labels match those of Info packets.
        /// </summary>
        public string DeviceRevisionString => Common.Info.GetRevisionString( DeviceType, DeviceRevision );
    }
}
