/*
 * Re-encodes note packets, keeping their time stamp and data, into the channel's .bin file. At
 * EndWriting it describes the whole file as a single packet section. The constructor creates the
 * file and Close drops the stream, so EndWriting must run before Close.
 */
using System.IO;
using LANTAVEX.Acoustics.Packets.Internal;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Internal;

namespace LANTAVEX.Common.IO
{
    public class NoteDataChannel : ZafDataChannel
    {
        private string _filePath;

        public NoteDataChannel(DataChannelId src, DataChannelId dest, Packet firstPacket) : base(src, dest, firstPacket)
        {
            string fileName = $"src {src.Unit}_{src.Command}_{src.Channel} dest {dest.Unit}_{dest.Command}_{dest.Channel}.bin";
            this._filePath = Path.Combine(Folder, fileName);

            this.Stream = File.Create(this._filePath);
        }

        public override void Write(Packet packet)
        {
            Note note = (Note)packet;

            var linuxNote = new LANTAVEX.Acoustics.Packets.Common.Note(note.TimeStamp, note.Data);

            var buffer = LANTAVEX.Acoustics.Packets.Helper.Instance.EncodePacket(linuxNote);
            Stream.Write(buffer, 0, buffer.Length);
        }

        public override void EndWriting()
        {
            // An empty file gets no section, so a channel that received no notes adds nothing.
            if (this.Stream.Length == 0)
                return;
            this.PacketSections.Add(new PacketSection()
            {
                PacketUnit = this.DestDataChannelId.Unit,
                PacketCommand = this.DestDataChannelId.Command,
                Channel = this.DestDataChannelId.Channel,
                Offset = 0,
                Length = this.Stream.Length
            });
        }

        public override void Close()
        {
            Stream?.Close();
            Stream = null;
        }

    }
}
