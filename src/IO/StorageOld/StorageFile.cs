/*
 * Opens a storage file read-only, reads its header on construction, then reads single sections by
 * seeking to the offsets the header computed. ReadSection decodes the bytes as an SKG data section
 * and returns a DummySection instead when the command byte or the CRC32 check fails.
 */
using LANTAVEX.CRC;
using System;
using System.IO;
using LANTAVEX.Extensions;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.IO.StorageOld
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
            SKGDataSection section = Serializer.Deserialize<SKGDataSection>(buf, 0, buf.Length);
            if (section.Metadata.Command != 6) return new DummySection(false);
            int offset = 4;
            // The checksum covers everything after the first 4 bytes and must equal Metadata.Hash;
            // a mismatch keeps the type flag and clears the CRC flag.
            if (section.Metadata.Hash != CRC32.Calculate(buf, offset, buf.Length - offset)) return new DummySection(true, false);
            // The index is copied from the header, since Index is not among the serialized fields.
            section.Metadata.Index = meta.Index;
            return section;
        }

		public byte[] ReadSectionBytes(SectionMetadata meta)
        {
            return ReadSectionBytes(meta, 0, Metadata.StorageInfo.SectionSize);
        }

        public byte[] ReadSectionBytes(SectionMetadata meta, int offset, int length)
        {
			if (!meta.IsRecordedInFile) throw new Exception("Секция отсутствует в файле.");
			// The sum is taken in long so a large offset cannot wrap past the check.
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
