/*
 * Writes each channel's description once into its own .bin file, re-encoded as an ADC channel
 * description. On EndWriting it records one packet section covering the whole file. The
 * constructor creates the file, and Write may then be called any number of times. EndWriting reads
 * the stream length, so it must run before Close, which drops the stream.
 */
using System.Collections.Generic;
using System.IO;
using LANTAVEX.Acoustics.Packets.Internal;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Signals;

namespace LANTAVEX.Common.IO
{
    public class ChannelDescriptionChannel : ZafDataChannel
    {
        private string _filePath;

        /// <summary>
        /// Keyed by the incoming description's channel byte. Only the first description for a
        /// channel is kept and written; later ones for the same channel are ignored.
        /// </summary>
        private Dictionary<byte, ChannelDescription> _descriptions = new Dictionary<byte, ChannelDescription>();


        public ChannelDescriptionChannel(DataChannelId src, DataChannelId dest, Packet firstPacket) : base(src, dest,
            firstPacket)
        {
            // Source and destination ids in the name keep each channel pair in a separate file,
            // e.g. "src 1_2_3 dest 4_5_6.bin". File.Create overwrites a file of the same name.
            string fileName = $"src {src.Unit}_{src.Command}_{src.Channel} dest {dest.Unit}_{dest.Command}_{dest.Channel}.bin";
            this._filePath = Path.Combine(Folder, fileName);

            this.Stream = File.Create(this._filePath);
        }

        public override void Write(Packet packet)
        {
            var description = (ChannelDescription) packet;
            if (!_descriptions.ContainsKey(description.Channel))
            {
                _descriptions.Add(description.Channel, description);

                // Trim('\0') removes NUL padding from both ends of the name before encoding.
                ADCChannelDescription dest = new ADCChannelDescription(
                    description.Channel,
                    true,
                    int.MaxValue,
                    1, 0,
                    description.Name.Trim('\0'));
                var bytes = LANTAVEX.Acoustics.Packets.Helper.Instance.EncodePacket(dest);
                this.Stream.Write(bytes, 0, bytes.Length);
            }
        }

        public override void EndWriting()
        {
            // With no descriptions written, no section is added, so an empty file leaves no
            // section behind.
            if (this._descriptions.Count == 0)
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
