/*
 * Checks that ZafFile turns two-channel device data, channel descriptions and a note into a file
 * whose trailing sections let each kind of content be decoded on its own. The test writes packets
 * to a temporary file and reads every packet back through a decoder callback. It then decodes just
 * the byte range each section gives by offset and length. A skipped packet index splits each
 * channel's data into two runs, and a repeated description checks which name is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANTAVEX.Acoustics.Packets.Internal;
using LANTAVEX.Common.IO;
using LANTAVEX.Common.Packets.Internal;
using LANTAVEX.Common.Packets.Signals;
using LANTAVEX.Decoding;
using LANTAVEX.Packets;
using Xunit;
using AcousticsHelper = LANTAVEX.Acoustics.Packets.Helper;
using AcousticsNote = LANTAVEX.Acoustics.Packets.Common.Note;

namespace LANTAVEX.Common.Tests
{
    public class ZafTests
    {
        /// <summary>
        /// Collects every packet the decoder raises through PacketDecoded while it walks the given
        /// range; offset and length are narrowed to int, so ranges must fit that type.
        /// </summary>
        private static List<LANTAVEXPacket> Decode(byte[] bytes, long offset, long length)
        {
            var packets = new List<LANTAVEXPacket>();
            var decoder = new LANTAVEXPacketDecoderV2<LANTAVEXPacket>(AcousticsHelper.Instance, false, true, 16384);
            decoder.PacketDecoded += (s, p) => packets.Add(p);
            decoder.Decode(bytes, (int) offset, (int) length);
            return packets;
        }

        /// <summary>Channels 1 and 2 at 1000 Hz, ten samples each, one block per channel.</summary>
        private static DeviceData Data(ushort index, long timeStamp)
        {
            // Samples 0–9 form channel 1's block (index*10 + i, so index 11 starts at 110) and
            // samples 10–19 form channel 2's (1010 to 1019), which the last check in the loop
            // reads back.
            var samples = Enumerable.Range(0, 20).Select(i => (ushort) (i < 10 ? index * 10 + i : 1000 + i)).ToArray();
            var data = new DeviceData { Channel = 1, ChannelCount = 2, TypeBits = 0x10, Index = index, RowData = samples.SelectMany(BitConverter.GetBytes).ToArray(), TimeStamp = timeStamp };
            PacketTests.SetSampleRate(data, 1000);
            return data;
        }

        [Fact]
        public void ZafHoldsEachChannelsRunsDescriptionsAndNote()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zaf");
            var zaf = new ZafFile(path);
            const long step = 200000; // 20 samples per packet at 1000 Hz: 50 packets a second
            var start = 10 * step + 1234;
            // Index 12 is skipped, so each channel should end in two runs; the small offsets added
            // to the times are expected to vanish, with each packet decoding to its index times
            // step.
            foreach (var (index, time) in new[] { (10, start), (11, start + step + 7), (13, start + 3 * step + 99), (14, start + 4 * step) })
                zaf.Write(Data((ushort) index, time));
            // Channel 1 is described twice and its first name carries a trailing null, yet only
            // "U1" and "U2" are expected back.
            zaf.Write(new ChannelDescription { Channel = 1, Name = "U1\0" });
            zaf.Write(new ChannelDescription { Channel = 1, Name = "again" });
            zaf.Write(new ChannelDescription { Channel = 2, Name = "U2" });
            zaf.Write(new Note { Data = "note", TimeStamp = 42 });
            // The Ping adds no section: four data runs, one description section and one note
            // section make the six counted below.
            zaf.Write(new LANTAVEX.Common.Packets.Common.Ping());
            zaf.Close();

            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            var all = Decode(bytes, 0, bytes.Length);
            var sections = all.OfType<PacketSection>().ToList();
            Assert.Equal(6, sections.Count);
            // The six sections must be the last packets in the file, after all written content.
            Assert.Equal(all.Count - 6, all.FindIndex(p => p is PacketSection));

            foreach (var channel in new byte[] { 1, 2 })
            {
                var runs = sections.Where(s => s.PacketCommand == AcousticsHelper.Instance.GetPacketCommand(typeof(ADCData)) && s.Channel == channel).ToList();
                Assert.Equal(2, runs.Count);
                Assert.Equal((50u, 1000u), (runs[0].PacketRate, runs[0].SampleRate));
                // Decoding only a section's byte range must yield whole packets, so Offset and
                // Length must bound complete packets.
                var first = Decode(bytes, runs[0].Offset, runs[0].Length).Cast<ADCData>().ToList();
                var second = Decode(bytes, runs[1].Offset, runs[1].Length).Cast<ADCData>().ToList();
                Assert.Equal(new ushort[] { 10, 11 }, first.Select(d => d.Index));
                Assert.Equal(new ushort[] { 13, 14 }, second.Select(d => d.Index));
                Assert.Equal(new[] { 10 * step, 11 * step, 13 * step, 14 * step }, first.Concat(second).Select(d => d.TimeStamp));
                Assert.Equal(new[] { runs[0].BeginTimeStamp, runs[1].BeginTimeStamp }, new[] { first[0].TimeStamp, second[0].TimeStamp });
                // Each two-channel DeviceData comes back as one ADCData per channel.
                Assert.All(first.Concat(second), d => Assert.Equal(channel, d.Channel));
                Assert.Equal(channel == 1 ? 110 : 1010, BitConverter.ToUInt16(first[1].RowData, 0));
            }

            var descriptions = sections.Single(s => s.PacketCommand == AcousticsHelper.Instance.GetPacketCommand(typeof(ADCChannelDescription)));
            Assert.Equal(new[] { "U1", "U2" }, Decode(bytes, descriptions.Offset, descriptions.Length).Cast<ADCChannelDescription>().Select(d => d.Name));
            // The note is written as the common Note but is found by the acoustics Note's packet
            // unit and read back as that type.
            var notes = sections.Single(s => s.PacketUnit == AcousticsHelper.Instance.GetPacketUnit(typeof(AcousticsNote)));
            var note = Assert.IsType<AcousticsNote>(Assert.Single(Decode(bytes, notes.Offset, notes.Length)));
            Assert.Equal(("note", 42L), (note.Data, note.TimeStamp));
        }
    }
}
