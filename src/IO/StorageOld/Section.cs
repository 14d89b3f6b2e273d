/*
 * Base of stored sections, serializing its metadata first; IsValid holds only when the type,
 * checksum and data checks all pass, with subclasses setting the first two and possibly overriding
 * the third.
 */
using LANTAVEX.Common.Packets.StorageData;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.IO.StorageOld
{
	public abstract class Section:ISerializable
	{
		[SerializableField(0, CanBeSkiped = false)] public SectionMetadata Metadata { get; set; }

        public bool IsValid => IsTypeValid && IsCrcValid && IsDataValid;

        public bool IsTypeValid { get; protected set; } = true;
        public bool IsCrcValid { get; protected set; } = true;
		public virtual bool IsDataValid { get; } = true;

		public abstract void WriteToProjFile(ProjFile proj);
	}
}
