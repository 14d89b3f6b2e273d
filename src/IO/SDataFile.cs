/*
 * Appends encoded packets to a new file. A lock keeps writes from several threads, and Close, from
 * interleaving.
 */
using System.IO;
using LANTAVEX.Common.Packets;

namespace LANTAVEX.Common.IO
{
    public class SDataFile
    {
        public const string DefaultExtension = ".sdata";

        private readonly object _syncRoot = new object();
        private FileStream _stream;

        public SDataFile(string path)
        {
            // CreateNew throws if the path already exists, so an existing file is never
            // overwritten.
            _stream = new FileStream(path, FileMode.CreateNew);
        }

        public void Write(Packet packet)
        {
            // Encoding happens outside the lock. After Close, the null stream makes further writes
            // do nothing.
            byte[] bytes = Helper.Instance.EncodePacket(packet);
            lock (_syncRoot)
            {
                _stream?.Write(bytes, 0, bytes.Length);
            }
        }

        public void Close()
        {
            lock(_syncRoot)
            {
                _stream?.Close();
                _stream = null;
            }
        }
    }
}
