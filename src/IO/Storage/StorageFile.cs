using System;
using System.IO;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Packets.Storage;
using LANTAVEX.Common.Packets.StorageData;
using LANTAVEX.Extensions;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.IO.Storage
{
	/// <summary>
	/// Обёртка для записанного массива данных. Данные будут доступны только для чтения.
	/// </summary>
	public class StorageFile
	{
		private FileStream _stream;

		public StorageFileMetadata Metadata { get; set; }

		public static StorageFile Open(string path)
		{
			return new StorageFile(File.OpenRead(path));
		}

		public StorageFile(FileStream s)
		{
			_stream = s;
			try
			{
				Metadata = StorageFileMetadata.Deserialize(s);
			}
			catch
			{
				// A file that does not open is closed again, since no object is left to close it.
				Close();
				throw;
			}
		}

		public Section ReadSection(SectionMetadata meta)
		{
			byte[] buf = ReadSectionBytes(meta);
            return Section.Deserialize(meta, buf);
		}

        public byte[] ReadSectionBytes(SectionMetadata meta)
		{
			// Reads the whole section, SectionSize bytes from its offset.
			return ReadSectionBytes(meta, 0, Metadata.StorageInfo.SectionSize);
		}

		public byte[] ReadSectionBytes(SectionMetadata meta, int offset, int length)
		{
			if (!meta.IsRecordedInFile)
				throw new Exception("Секция отсутствует в файле.");
			// The long sum avoids int overflow, so an offset past the file end is rejected rather
			// than wrapping.
			if (offset < 0 || length < 0 || (long)meta.Offset + offset + length > _stream.Length)
				throw new InvalidDataException("Секция выходит за пределы файла.");
			_stream.Position = meta.Offset + offset;
			return _stream.ReadExact(length);
		}

		public void Close()
		{
			_stream?.Close();
			_stream = null;
		}
	}
}
