/*
 * Base for channels that write one destination's packets to a stream and list the sections of that
 * stream. Derived classes create Stream, fill PacketSections in Write or EndWriting, and release
 * the stream in Close.
 */
using System.Collections.Generic;
using System.IO;
using LANTAVEX.Acoustics.Packets.Internal;
using LANTAVEX.Common.Packets;

namespace LANTAVEX.Common.IO
{
    public abstract class ZafDataChannel
    {
        protected string Folder;

        protected ZafDataChannel(DataChannelId sourceDataChannelId, DataChannelId destDataChannelId, Packet firstPacket)
        {
            // The temp folder sits under the current working directory, not the application
            // directory, and is created if missing.
            Folder = Path.Combine(Directory.GetCurrentDirectory(), "temp");
            Directory.CreateDirectory(Folder);

            SourceDataChannelId = sourceDataChannelId;
            DestDataChannelId = destDataChannelId;
        }

        public abstract void Write(Packet packet);
        public abstract void EndWriting();
        public abstract void Close();
        public Stream Stream { get; protected set; }
        public DataChannelId SourceDataChannelId { get; }
        public DataChannelId DestDataChannelId { get; }
        public List<PacketSection> PacketSections { get; } = new List<PacketSection>();
    }
}
