using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANTAVEX.Common.Clients.Devices.Common;
using LANTAVEX.Common.IO;
using LANTAVEX.Common.IO.Converters;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.StorageData.Common;
using LANTAVEX.Common.Packets.StorageData.SKG_1;
using LANTAVEX.CRC;
using LANTAVEX.DataTypes;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.IO.Files.Proj.Markers;
using LANTAVEX.IO.Hierarchy;
using LANTAVEX.IO.Streams;
using LANTAVEX.Serialization;
using Xunit;
using Old = LANTAVEX.Common.IO.StorageOld;

namespace LANTAVEX.Common.Tests
{
    public class ConverterTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance; converters write their project folders into it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ConverterTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// Opens each produced project read-only, keyed by file name without extension. Two outputs
        /// with the same name would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, ProjFile> Open(IEnumerable<string> paths) =>
            paths.Select(p => ProjFile.Open(p, OpenMode.Read)).ToDictionary(p => Path.GetFileNameWithoutExtension(p.Path));

        private static List<Point<decimal, object>> Markers(ProjFile proj, string name) => proj.Entries[name].Points.Where(p => !p.IsEmpty).ToList();

        private static IList<Point<decimal, object>> Filter(IList<Point<decimal, object>> markers) => ((IFilterableMarker) markers[0].Y).Filter(markers);

        /// <summary>The stand-in's flash read into a .stor, with one byte of section 3 broken.</summary>
        private string Stor()
        {
            using (var standIn = new StandInFixture())
            {
                var client = standIn.ConnectTcp();
                client.Scan(2, 2, 1, 500);
                var storage = new StorageComponent(client.Devices[2]);
                // Reading before the component is Initialized would fail, so the test waits for
                // it.
                StandInFixture.WaitFor(() => storage.State == ComponentStates.Initialized);
                var path = StorageTests.ReadToFile(storage, Enumerable.Range(0, Stubs.DeviceStandIn.SectionsCount));
                client.Disconnect();
                var file = LANTAVEX.Common.IO.Storage.StorageFile.Open(path);
                // The offset is taken from the file's own section table, 100 bytes into section 3.
                // The file is closed before its raw bytes are read and rewritten.
                var offset = file.Metadata.Metadata[3].Offset + 100;
                file.Close();
                var bytes = File.ReadAllBytes(path);
                // Flipping the low bit of one byte breaks that section's checksum. The statistics
                // then count it as invalid for serial 4003.
                bytes[offset] ^= 1;
                var stor = Path.Combine(_folder, "flash.stor");
                File.WriteAllBytes(stor, bytes);
                File.Delete(path);
                return stor;
            }
        }

        [Fact]
        public void StorGivesAProjectPerDeviceAndSectionClass()
        {
            var stor = Stor();
            var converter = Converter.GetConverter(stor);
            var projects = Open(converter.Convert(stor, _folder));

            // One project per device serial and section class, named after the source file. A
            // device with two section classes, such as serial 5001, gets two projects.
            Assert.Equal(new[] { "flash ДПС-9А (4-20 мА) №4001 DataSection", "flash МДПС-3 (4-20 мА) №4002 DataSection", "flash СКГ-1 (4-20 мА) №5001 SKGDataSection", "flash СКГ-1 (4-20 мА) №5001 SKGDataSectionV1" },
                projects.Keys.OrderBy(k => k));
            // Each project gets its own folder inside _folder, so there are 4 folders for 4
            // projects.
            Assert.Equal(4, Directory.GetDirectories(_folder).Length);
            var statistics = converter.GetStatistics();
            Assert.Contains("№4003 DataSection\n  Валидных секций: 0 из 1\n  Неверная контрольная сумма: 1", statistics);
            // Sections reported with serial 4294967295 (uint.MaxValue) and type NULL are all
            // counted as unknown data, not as checksum failures.
            Assert.Contains("№4294967295 NULL\n  Валидных секций: 0 из 8\n  Неверная контрольная сумма: 0\n  Неизвестный тип данных: 8", statistics);

            var dps = projects["flash ДПС-9А (4-20 мА) №4001 DataSection"];
            Assert.Equal(new[] { "Канал 1", "Канал 2", "Маркеры 1", "Маркеры 2", "Маркеры 3", "Маркеры 4" }, dps.Entries.Keys.OrderBy(k => k));
            // From point 16 on, channel 1 holds 200 + 3i: 200, 203, …, 221.
            Assert.Equal(Enumerable.Range(0, 8).Select(i => (object) (short) (200 + i * 3)), dps.Entries["Канал 1"].Points.Skip(16).Select(p => p.Y));
            Assert.Equal("Устройство", dps.DetailedInfo.Keys.ElementAt(1));
            Assert.Equal(100, ((LANTAVEX.Common.Packets.StorageData.ExtraInfo) Assert.Single(Markers(dps, "Маркеры 1")).Y).WorkTime.TotalSeconds);
            // Block markers stand 8 indices apart, one per block of 8 samples, across the 24
            // points of the channel.
            Assert.Equal(new uint[] { 100, 108, 116 }, Markers(dps, "Маркеры 2").Select(p => ((BlockExtraInfo) p.Y).Index));
            // Both channels of a block start at its work time (100 s) and rise by the step of 8 Hz.
            var start = (decimal) TimeSpan.FromSeconds(100).Ticks;
            foreach (var channel in new[] { "Канал 1", "Канал 2" })
                Assert.Equal(Enumerable.Range(0, 24).Select(i => start + i * 1_250_000m), dps.Entries[channel].Points.Select(p => p.X));
            Assert.Equal(Markers(dps, "Маркеры 2").Select(p => (decimal) ((BlockExtraInfo) p.Y).WorkTimeTicks), Markers(dps, "Маркеры 2").Select(p => p.X));

            var skg = projects["flash СКГ-1 (4-20 мА) №5001 SKGDataSection"];
            // Three SKG sections of 32 noise samples each.
            Assert.Equal(3 * 32, skg.Entries["Канал 1 - шум"].Points.Count);
            Assert.Equal((sbyte) 25, skg.Entries["Температура МК (°C)"].Points.First(p => !p.IsEmpty).Y);
            Assert.Equal(2, Markers(skg, "Срабатывание алгоритма").Count);
            // The section's scalars and marker stand at its work time, where both regular streams
            // start, and the scalars again at the end of the first one.
            var marker = Markers(skg, "Маркеры")[0];
            var noise = skg.Entries["Канал 1 - шум"].Points;
            Assert.Equal((decimal) ((LANTAVEX.Common.Packets.StorageData.ExtraInfo) marker.Y).WorkTime.Ticks, marker.X);
            Assert.Equal((marker.X, marker.X), (noise[0].X, skg.Entries["Канал 1 - сигнал"].Points[0].X));
            // The temperature scalar is placed at the section start and again at the X of the 32nd
            // noise point, which ends the first stream.
            Assert.Equal(new[] { marker.X, noise[31].X }, Markers(skg, "Температура МК (°C)").Take(2).Select(p => p.X));
            // The sixteen parallel streams of a section start together.
            var v1 = projects["flash СКГ-1 (4-20 мА) №5001 SKGDataSectionV1"].Entries.Where(e => e.Key.StartsWith("Канал 1 (")).ToList();
            Assert.Equal(16, v1.Count);
            Assert.Single(v1.Select(e => e.Value.Points[0].X).Distinct());
        }

        [Fact]
        public void MarkersAreFilteredAndTabledAsAViewerShowsThem()
        {
            var stor = Stor();
            var projects = Open(Converter.GetConverter(stor).Convert(stor, _folder)).Values.ToList();
            var skg = Markers(projects.Single(p => p.Path.EndsWith("SKGDataSection.proj")), "Маркеры");
            var v1 = Markers(projects.Single(p => p.Path.EndsWith("SKGDataSectionV1.proj")), "Маркеры");

            // Sections 4, 5 and 9: no leak, then the same leak twice.
            Assert.Equal(new[] { skg[0], skg[1] }, Filter(skg));
            // With the no-leak marker absent and an empty point between them, both leak markers
            // are kept.
            Assert.Equal(new[] { skg[1], skg[2] }, Filter(new[] { skg[1], new Point<decimal, object>(0, null), skg[2] }));
            Assert.Equal(new[] { v1[0], v1[1] }, Filter(v1));
            // An empty list yields no markers rather than throwing.
            Assert.Empty(((IFilterableMarker) skg[0].Y).Filter(new List<Point<decimal, object>>()));

            var marker = (ITableMarker) skg[1].Y;
            Assert.Equal(new[] { "Дата", "Алгоритм К1", "Алгоритм К2" }, marker.GetTableHeader());
            Assert.Equal("[К+КА]", marker.GetTableValues()[1].ToString());
            Assert.Equal(new DateTime(2024, 1, 10, 8, 0, 4), (DateTime) marker.GetTableValues()[0]);
            Assert.Equal("[К]", ((ITableMarker) v1[1].Y).GetTableValues()[1].ToString());
            Assert.True(((ExtraInfoV1) v1[1].Y).IsLeak);
        }

        /// <summary>An old-format section: two algorithm states and eight samples on four channels.</summary>
        private static byte[] OldSection(uint workTime, byte answerLeak, byte command = 6)
        {
            // A fixed-length data array. Coder writes the values 0 to 7 into it, advancing offset
            // after each.
            var raw = new byte[Old.SKGDataSection.DataArrayLength];
            var offset = 0;
            foreach (var value in Enumerable.Range(0, 8))
                Old.SKGDataSection.Coder(value, raw, ref offset);
            var section = new Old.SKGDataSection
            {
                Metadata = new Old.SectionMetadata { SerialNumber = 77, DeviceType = DeviceTypes.SKG_1_CurrentLoop, Unit = 5, Command = command, ShortDateTime = new ShortDateTime(100 + workTime) },
                WorkTimeRaw = workTime, MCUTemperature = -5, MCUSupplyVoltageRaw = 132, SupplyVoltageRaw = 120, SelfControl = 3,
                AlgorithmStates = new[] { new SKGAlgorithmState { AnswerLeak = answerLeak }, new SKGAlgorithmState() },
                Count = 8, DataRaw = raw,
            };
            var bytes = Serializer.Serialize(section);
            // The CRC32 covers everything after the first 4 bytes and is written into those bytes,
            // so it must be computed after serialization.
            BitConverter.GetBytes(CRC32.Calculate(bytes, 4, bytes.Length - 4)).CopyTo(bytes, 0);
            return bytes;
        }

        [Fact]
        public void StorOldGivesAProjectPerDeviceWithFilterableMarkers()
        {
            // Answer-leak values of 0, 2 and 2 give no leak and then the same leak twice. The
            // section with command 7 is the one the statistics count as unknown.
            var sections = new[] { OldSection(0, 0), OldSection(1, 2), OldSection(2, 2), OldSection(3, 0, command: 7) };
            var path = Path.Combine(_folder, "old.storold");
            using (var stream = File.Create(path))
            {
                // The first 16 bytes of each section are its metadata, copied into the file
                // header.
                var metadata = sections.Select(s => Serializer.Deserialize<Old.SectionMetadata>(s, 0, 16)).ToArray();
                // Eight 2048-byte sections of storage; only four are written after the header.
                var storageInfo = new LANTAVEX.Common.Packets.Storage.Info { Size = 8 * 2048, SectionSize = 2048 };
                new Old.StorageFileMetadata(new LANTAVEX.Common.Packets.Common.Info(9, DeviceTypes.Storage, 1, 0), storageInfo, metadata).Serialize(stream);
                foreach (var section in sections) stream.Write(section, 0, section.Length);
            }

            var converter = Converter.GetConverter(path);
            var proj = Open(converter.Convert(path, _folder)).Single().Value;

            Assert.Contains("Валидных секций: 3 из 4\n  Неверная контрольная сумма: 0\n  Неизвестный тип данных: 1", converter.GetStatistics());
            // The first four noise values come from the 0–7 values written by Coder, decoded back
            // into channel samples.
            Assert.Equal(new object[] { 0, 4, 0, 4 }, proj.Entries["Канал 1 - шум"].Points.Take(4).Select(p => p.Y));
            Assert.Equal((sbyte) -5, proj.Entries["Температура МК (°C)"].Points[0].Y);
            var markers = Markers(proj, "Маркеры");
            Assert.Equal(new[] { markers[0], markers[1] }, Filter(markers));
            Assert.Equal("[К+ДА]", ((ITableMarker) markers[1].Y).GetTableValues()[1].ToString());
            Assert.Equal(2, Markers(proj, "Срабатывание алгоритма").Count);
        }

        [Fact]
        public void ASectionWhoseValuesRunPastItsBytesStaysInvalid()
        {
            // Each Count asks for more values than its data bytes can hold.
            var old = new Old.SKGDataSection { Count = 4 * 600, DataRaw = new byte[Old.SKGDataSection.DataArrayLength] };
            var section = new SKGDataSection { Count = 8, DataRaw = new byte[4] };
            var v1 = new SKGDataSectionV1 { Count = 16, DataRaw = new byte[4] };
            // Asked twice: the values decoded before the end of the bytes are not kept.
            Assert.Equal(new bool[6], new[] { old.IsDataValid, old.IsDataValid, section.IsDataValid, section.IsDataValid, v1.IsDataValid, v1.IsDataValid });
        }

        /// <summary>Channel data, then its section table and the table's count.</summary>
        internal static string ChData(string folder)
        {
            var path = Path.Combine(folder, "signal.chdata");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Each tuple is a channel, a bit width, a sample count and a start time. Channel 0
                // has two sections, the second starting at 30000.
                var sections = new[] { (channel: (byte) 0, bits: (sbyte) -16, length: 3, time: 0L), (channel: (byte) 1, bits: (sbyte) 16, length: 2, time: 0L), (channel: (byte) 0, bits: (sbyte) -16, length: 2, time: 30000L) };
                foreach (var section in sections)
                    for (var i = 0; i < section.length; i++)
                        writer.Write((short) (section.channel * 100 + section.time / 1000 + i));
                // The section table follows all the samples, in the same order as the data.
                foreach (var section in sections)
                {
                    writer.Write(section.channel);
                    writer.Write(1000); // Hz
                    writer.Write(section.bits);
                    writer.Write((ulong) section.length);
                    writer.Write(section.time);
                }
                // The count is the last 4 bytes, so a reader can find the table from the end of
                // the file.
                writer.Write((uint) sections.Length);
            }
            return path;
        }

        [Fact]
        public void ChDataGivesARegularStreamPerChannel()
        {
            Assert.True(Converter.IsExtensionConvertible(".chdata"));
            var path = ChData(_folder);

            var proj = Open(Converter.GetConverter(path).Convert(path, _folder)).Single().Value;

            var channel1 = proj.Entries["Канал 1"].Points;
            Assert.Equal(new object[] { (short) 0, (short) 1, (short) 2, (short) 30, (short) 31 }, channel1.Select(p => p.Y));
            // At 1000 Hz each sample is 10,000 ticks apart. The second section of channel 1 starts
            // at its stored time of 30000.
            Assert.Equal(new decimal[] { 0, 10000, 20000, 30000, 40000 }, channel1.Select(p => p.X));
            // Channel 2, written with 16 bits, comes back as ushort; the −16 sections of channel 1
            // come back as short.
            Assert.Equal(new object[] { (ushort) 100, (ushort) 101 }, proj.Entries["Канал 2"].Points.Select(p => p.Y));

            // A table that does not fit the file: nothing is left behind.
            var bytes = File.ReadAllBytes(path);
            // Overwriting the count with 4 claims one more table entry than the file holds. The
            // converter then throws InvalidDataException and leaves no output folder.
            BitConverter.GetBytes(4u).CopyTo(bytes, bytes.Length - 4);
            var bad = Path.Combine(_folder, "bad.chdata");
            File.WriteAllBytes(bad, bytes);
            Assert.Throws<InvalidDataException>(() => Converter.GetConverter(bad).Convert(bad, _folder));
            Assert.False(Directory.Exists(Path.Combine(_folder, "bad")));
        }

        [Fact]
        public void ProjFileHelperConvertsByExtensionAndOpens()
        {
            var progress = new List<double>();
            ProgressChangedEventHandler handler = (s, p) => progress.Add(p);
            ProjFileHelper.ConverterProgressChanged += handler;
            var path = ChData(_folder);

            var opened = ProjFileHelper.ConvertAndOpen(path, _folder, out var statistics);
            // The temporary-folder variant writes elsewhere than _folder, as the directory
            // comparison below checks.
            var temporary = ProjFileHelper.ConvertAndOpenInTemporaryFolder(path, out _);
            ProjFileHelper.ConverterProgressChanged -= handler;

            Assert.Equal("Канал 1: 5 точек\nКанал 2: 2 точек\n", statistics);
            Assert.Equal(OpenMode.Read, Assert.Single(opened).Mode);
            Assert.Equal(5, temporary.Single().Entries["Канал 1"].Points.Count);
            Assert.NotEqual(Path.GetDirectoryName(opened[0].Path), Path.GetDirectoryName(temporary[0].Path));
            Assert.Equal(100, progress.Last());
            // An extension with no converter throws NotSupportedException; the file does not even
            // need to exist.
            Assert.Throws<NotSupportedException>(() => ProjFileHelper.ConvertAndOpen(Path.Combine(_folder, "a.txt"), _folder, out _));
        }
    }
}
