/*
 * Reads and writes a storage file header: a section count, device and storage descriptions, then
 * one metadata record per section. Deserialize checks the count against the bytes left, then
 * numbers the sections. It gives each section recorded in the file an offset, placing the sections
 * back to back after the header, each StorageInfo.SectionSize bytes long. StorageFile seeks to
 * those offsets.
 */
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Packets.StorageData;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;
using System.IO;

namespace LANTAVEX.Common.IO.Storage
{
	public class StorageFileMetadata
	{
		public int SectionsCount { get; set; }

		public Info DeviceInfo { get; set; }

		public Common.Packets.Storage.Info StorageInfo { get; set; }

		public SectionMetadata[] Metadata { get; set; }

		public StorageFileMetadata(Info deviceInfo, Common.Packets.Storage.Info storageInfo, SectionMetadata[] metadata)
		{
			// The count is taken from the array, so Serialize writes a count that matches the
			// records after it.
			SectionsCount = metadata.Length;
			DeviceInfo = deviceInfo;
			StorageInfo = storageInfo;
			Metadata = metadata;
		}

		public void Serialize(Stream outputStream)
		{
			LANTAVEXHelper.ToByteArray(SectionsCount, outputStream);
			Serializer.Serialize(DeviceInfo, outputStream);
			Serializer.Serialize(StorageInfo, outputStream);
			LANTAVEXHelper.ToByteArray(Metadata, outputStream);
		}

		public static StorageFileMetadata Deserialize(Stream inputStream)
		{
			int count = LANTAVEXHelper.FromByteArray<int>(inputStream, 4, requireKnownLength: false);
			Info deviceInfo = Serializer.Deserialize<Info>(inputStream);
			Common.Packets.Storage.Info storageInfo = Serializer.Deserialize<Common.Packets.Storage.Info>(inputStream);
			SerializableObjectInfo info = Serializer.GetInfo<SectionMetadata>();
			long remaining = inputStream.Length - inputStream.Position;
			// The product is taken as long so a huge count cannot overflow int, and a negative
			// count is refused too.
			if (count < 0 || (long)info.MinByteLength * count > remaining)
				throw new InvalidDataException("Неверное количество секций в файле.");
			int byteLength = info.MinByteLength * count;
			SectionMetadata[] metadata = LANTAVEXHelper.FromByteArray<SectionMetadata[]>(inputStream, byteLength, requireKnownLength: false);
			uint offset = (uint)inputStream.Position;
			for (int i = 0; i < metadata.Length; i++)
			{
				metadata[i].Index = i;
				if (metadata[i].IsRecordedInFile)
				{
					metadata[i].Offset = offset;
					offset += storageInfo.SectionSize;
				}
			}

			return new StorageFileMetadata(deviceInfo, storageInfo, metadata);
		}
	}
}
