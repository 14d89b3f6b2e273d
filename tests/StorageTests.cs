using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANTAVEX.Common.Clients;
using LANTAVEX.Common.Clients.Devices.Common;
using LANTAVEX.Common.IO.Storage;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.StorageData;
using LANTAVEX.Common.Packets.StorageData.Common;
using LANTAVEX.Common.Packets.StorageData.SKG_1;
using Xunit;
using static LANTAVEX.Common.Tests.StandInFixture;
using Stand = Stubs.DeviceStandIn;

namespace LANTAVEX.Common.Tests
{
    public class StorageTests : IDisposable
    {
        private readonly StandInFixture _standIn = new StandInFixture();
        private readonly SerialPortClient _client;

        public StorageTests()
        {
            _client = _standIn.ConnectTcp();
            // After the scan, _client.Devices is indexed by device address in Storage.
            _client.Scan(1, 2, 1, 500);
        }

        public void Dispose()
        {
            _client.Disconnect();
            _standIn.Dispose();
        }

        private StorageComponent Storage(byte address = Stand.StorageAddress)
        {
            var storage = new StorageComponent(_client.Devices[address]);
            // Initialisation may end either way; the test of the device without storage relies on
            // InitializationFailed ending the wait too.
            WaitFor(() => storage.State != ComponentStates.Initialization, 10000);
            return storage;
        }

        /// <summary>Reads the flash's sections into a .stor, as a caller of ReadToFile does.</summary>
        internal static string ReadToFile(StorageComponent storage, IEnumerable<int> indices)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".stor");
            storage.ReadToFile(indices.ToList(), 2, () => false, path);
            return path;
        }

        [Fact]
        public async System.Threading.Tasks.Task InitialisingGetsTheStorageInfoAndId()
        {
            var storage = Storage();
            var states = new List<ComponentStates>();
            storage.StateChanged += (s, state) => states.Add(state);

            await storage.InitializeAsync();

            // An explicit InitializeAsync raises StateChanged twice, first for Initialization and
            // then for Initialized.
            Assert.Equal(new[] { ComponentStates.Initialization, ComponentStates.Initialized }, states);
            Assert.Equal((Stand.SectionSize, (uint) Stand.SectionSize * Stand.SectionsCount), (storage.StorageInfo.SectionSize, storage.StorageInfo.Size));
            var id = _client.Devices[Stand.StorageAddress].Send<LANTAVEX.Common.Packets.Storage.GetId, LANTAVEX.Common.Packets.Storage.Id>(1, 0);
            Assert.True(id.IsValid);
            // Id is the identifier's bytes in hex, each followed by a space.
            Assert.Equal("C2 DC 90 95 56 ", storage.Id);
            Assert.True(storage.UpdateStorageInfo());
        }

        [Fact]
        public void ADeviceWithoutStorageFailsToInitialise()
        {
            // The BPR device has no storage, so initialisation fails, StorageInfo stays null and
            // UpdateStorageInfo returns false.
            var storage = Storage(Stand.BprAddress);

            Assert.Equal(ComponentStates.InitializationFailed, storage.State);
            Assert.Null(storage.StorageInfo);
            Assert.False(storage.UpdateStorageInfo());
        }

        [Fact]
        public void ReadsGiveTheFlashBytesSectionsAndMetadata()
        {
            var storage = Storage();
            var progress = new List<double>();
            storage.ProgressChanged += (s, p) => progress.Add(p);

            var metadata = storage.ReadAllMetadata(2, () => false).ToList();
            // Metadata covers every section index in order, empty ones included; 1 and 6 are empty
            // and have no content type.
            Assert.Equal(Enumerable.Range(0, Stand.SectionsCount), metadata.Select(m => m.Index));
            Assert.Equal(new[] { 0, 2, 3, 4, 5, 7, 8, 9 }, metadata.Where(m => !m.IsEmpty).Select(m => m.Index));
            Assert.Equal((DeviceTypes.MDPS_3_CurrentLoop, 4002u, typeof(DataSection)), (metadata[2].DeviceType, metadata[2].SerialNumber, metadata[2].ContentType));
            Assert.Equal(typeof(SKGDataSectionV1), metadata[7].ContentType);
            Assert.Null(metadata[1].ContentType);
            Assert.Equal(100, progress.Last());

            // Read yields the range in chunks, which are flattened to compare with
            // Flash[100..800).
            var bytes = storage.Read(100, 700, 2, () => false).SelectMany(b => b).ToArray();
            Assert.Equal(_standIn.Devices.Flash.Skip(100).Take(700), bytes);

            var sections = storage.ReadSections(new List<int> { 5, 1, 2 }, 2, () => false).ToList();
            Assert.Equal(3, sections.Count);
            // Sections come back in ascending index order, not in the order requested: 1, 2, then
            // 5.
            Assert.Equal(_standIn.Devices.Flash.Skip(5 * Stand.SectionSize).Take(Stand.SectionSize), sections[2]);
            Assert.Equal(_standIn.Devices.Flash.Skip(1 * Stand.SectionSize).Take(Stand.SectionSize), sections[0]);
        }

        [Fact]
        public void CancelStopsARead()
        {
            var storage = Storage();
            var chunks = 0;
            foreach (var chunk in storage.Read(0, (uint) _standIn.Devices.Flash.Length, 2, () => false))
            {
                chunks++;
                storage.Cancel();
            }
            // Cancel inside the loop ends the enumeration after the first chunk.
            Assert.Equal(1, chunks);

            // Sections 2 and 3 make one run, 5 another: the cancel holds across them.
            var sections = new List<byte[]>();
            foreach (var section in storage.ReadSections(new List<int> { 2, 3, 5 }, 2, () => false))
            {
                sections.Add(section);
                storage.Cancel();
            }
            Assert.Equal(_standIn.Devices.Flash.Skip(2 * Stand.SectionSize).Take(Stand.SectionSize), Assert.Single(sections));
        }

        [Fact]
        public void ReadToFileWritesAStorThatStorageFileOpens()
        {
            var storage = Storage();
            // The indices are given out of order; the file's sections are then checked in
            // ascending order, 0 to 8 without 6.
            var path = ReadToFile(storage, new[] { 8, 0, 1, 4, 5, 7, 2, 3 });

            var file = StorageFile.Open(path);
            try
            {
                Assert.Equal((DeviceTypes.Storage, 2001u), (file.Metadata.DeviceInfo.DeviceType, file.Metadata.DeviceInfo.SerialNumber));
                Assert.Equal(Stand.SectionSize, file.Metadata.StorageInfo.SectionSize);
                Assert.Equal(8, file.Metadata.SectionsCount);
                var sections = file.Metadata.Metadata.Select(file.ReadSection).ToList();
                // Empty section 1 is read as a DummySection, whose type is not valid.
                Assert.Equal(new[] { typeof(DataSection), typeof(DummySection), typeof(DataSection), typeof(DataSection), typeof(SKGDataSection), typeof(SKGDataSection), typeof(SKGDataSectionV1), typeof(SKGDataSectionV1) },
                    sections.Select(s => s.GetType()));
                Assert.False(sections[1].IsTypeValid);
                Assert.All(sections.Where(s => !(s is DummySection)), s => Assert.True(s.IsValid));
                var dataSection = (DataSection) sections[3];
                Assert.Equal((2, 3), (dataSection.ChannelCount, dataSection.Blocks.Count));
                // In block 2, channel 3 rises by 3 from 1200 to 1221.
                Assert.Equal(new short[] { 1200, 1203, 1206, 1209, 1212, 1215, 1218, 1221 }, dataSection.Blocks[2].Channels[3]);
                Assert.Equal(new[] { 20, 21, 22, 23 }, ((SKGDataSection) sections[4]).GetData(2).Take(4));
            }
            finally
            {
                // The file is closed and deleted even when an assertion fails.
                file.Close();
                File.Delete(path);
            }
        }

        [Fact]
        public void UpdatesAreUploadedAndListed()
        {
            var storage = Storage();
            var progress = new List<double>();
            storage.ProgressChanged += (s, p) => progress.Add(p);
            // The image is an update header for BPR_2T followed by 600 counting bytes.
            var image = Stand.UpdateImage(DeviceTypes.BPR_2T, 2, new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Concat(Enumerable.Range(0, 600).Select(i => (byte) i)).ToArray();
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);

            storage.UploadUpdate(path, 1, 2, () => false);

            Assert.Equal(100, progress.Last());
            // The stored image is padded with zeros to two sections.
            Assert.Equal(image.Concat(new byte[2 * Stand.SectionSize - image.Length]), _standIn.Devices.Updates[1]);
            var infos = storage.GetAllUpdateInfos().ToList();
            // GetAllUpdateInfos lists the slots 0 and 1.
            Assert.Equal(new byte[] { 0, 1 }, infos.Select(i => i.Number));
            Assert.Equal(("БПР-2Т R2.21", 2), (infos[1].DeviceRevisionString, (int) infos[1].TotalCount));

            // With one attempt a block, a block that got no answer is sent again when the caller
            // goes on.
            _standIn.Devices.Silent = true;
            // The callback turns Silent off and returns true to go on, so the unanswered block is
            // sent again.
            storage.UploadUpdate(path, 2, 1, () => { _standIn.Devices.Silent = false; return true; });
            Assert.Equal(_standIn.Devices.Updates[1], _standIn.Devices.Updates[2]);

            // Slot 5 is refused with an Error acknowledgement, whose text appears in the exception
            // message.
            var error = Assert.ThrowsAny<Exception>(() => storage.UploadUpdate(path, 5, 2, () => false));
            Assert.Contains("Result: Error", error.Message);
            File.Delete(path);
        }
    }
}
