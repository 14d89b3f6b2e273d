/*
 * Per-section header record: hash, time, serial number, device type, unit and command are
 * serialized, while Index and Offset are set later by StorageFileMetadata.Deserialize.
 */
using LANTAVEX.Common.Packets;
using LANTAVEX.DataTypes;
using LANTAVEX.Serialization;
using System;

namespace LANTAVEX.Common.IO.StorageOld
{
	public class SectionMetadata : ISerializable
	{
		[SerializableField(0, CanBeSkiped = false)] public UInt32 Hash { get; internal set; }

		[SerializableField(1, CanBeSkiped = false)] public ShortDateTime ShortDateTime { get; internal set; }

		[SerializableField(2, CanBeSkiped = false)] public UInt32 SerialNumber { get; internal set; }

		[SerializableField(3, CanBeSkiped = false)] public DeviceTypes DeviceType { get; internal set; }

		[SerializableField(4, CanBeSkiped = false)] public byte Unit { get; internal set; }

		[SerializableField(5, CanBeSkiped = false)] public byte Command { get; internal set; }

		/// <summary>
		/// Any Unit other than 5 marks the section empty.
		/// </summary>
		public bool IsEmpty => Unit != 5;

		public int Index { get; internal set; }

        /// <summary>
        /// Always true, so every section in the file gets an offset.
        /// </summary>
        public bool IsRecordedInFile => true;
		public uint Offset { get; internal set; }
	}
}
