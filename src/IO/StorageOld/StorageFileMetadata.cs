/*
 * Reads and writes the storage file header: a section count, device and storage descriptions, then
 * one metadata record per section. Deserialize refuses a count that is negative or whose records
 * would not fit in the bytes left. It then numbers the sections and, since every record here is
 * recorded in the file, gives them consecutive offsets right after the header.
 */
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;
using System.IO;

namespace LANTAVEX.Common.IO.StorageOld
{
	public class StorageFileMetadata
	{
		public int SectionsCount { get; set; }

		public Info DeviceInfo { get; set; }

		public Packets.Storage.Info StorageInfo { get; set; }

		public SectionMetadata[] Metadata { get; set; }

		public StorageFileMetadata(Info deviceInfo, Packets.Storage.Info storageInfo, SectionMetadata[] metadata)
		{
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
			int count = LANTAVEXHelper.FromByteArray<int>(inputStream, 4, false);
			var deviceInfo = Serializer.Deserialize<Info>(inputStream);
		    var storageInfo = Serializer.Deserialize<Packets.Storage.Info>(inputStream);
		    var info = Serializer.GetInfo<SectionMetadata>();
			long remaining = inputStream.Length - inputStream.Position;
			// The product is taken as long so a huge count cannot overflow int.
			if (count < 0 || (long)info.MinByteLength * count > remaining)
				throw new InvalidDataException("Неверное количество секций в файле.");
			int byteLength =info.MinByteLength * count;
			var metadata = LANTAVEXHelper.FromByteArray<SectionMetadata[]>(inputStream, byteLength, false);
            
			// With the records ending at 200 and a SectionSize of 512, sections get offsets 200,
			// 712, 1224 and so on.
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
