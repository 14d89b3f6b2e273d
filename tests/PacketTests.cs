/*
 * Round-trip tests of the packet layer: packets are encoded with Helper.Instance.EncodePacket, and
 * the bytes go to a PacketDecoder three at a time through RoundTrip. The decoded packets are then
 * checked for their fields, time stamps, derived properties and text. Frames the decoder rejects
 * are collected through its InvalidPacketDecoded event so tests can count and compare them. Other
 * tests check packets built directly, such as Info's revision strings, Config's bytes and the
 * range checks of the storage requests. The last test records packets with SDataFile and decodes
 * the file's bytes with the same RoundTrip helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LANTAVEX.Common.Decoding;
using LANTAVEX.Common.IO;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Packets.DateTime;
using LANTAVEX.Common.Packets.Devices.BPR_2T;
using LANTAVEX.Common.Packets.Internal;
using LANTAVEX.Common.Packets.Signals;
using LANTAVEX.Common.Packets.Statuses;
using LANTAVEX.Common.Packets.Storage;
using LANTAVEX.DataTypes;
using LANTAVEX.Processing.Compressing;
using Xunit;
using Info = LANTAVEX.Common.Packets.Common.Info;
using StorageInfo = LANTAVEX.Common.Packets.Storage.Info;

namespace LANTAVEX.Common.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test; the class holds no state, and its helpers are
    /// static so the storage tests can reuse them.
    /// </summary>
    public class PacketTests
    {
        /// <summary>Encodes the packets and feeds the frames to a decoder in pieces of three bytes.</summary>
        internal static List<Packet> RoundTrip(IEnumerable<byte> bytes, List<byte[]> invalid = null)
        {
            // Packets are appended in the order the decoder raises them, which is the order the
            // assertions index them by.
            var decoded = new List<Packet>();
            var decoder = new PacketDecoder(false, true);
            decoder.PacketDecoded += (s, p) => decoded.Add(p);
            // Without a caller's list, rejected frames are dropped; with one, each rejected
            // frame's bytes are added as the decoder reports them.
            decoder.InvalidPacketDecoded += (s, frame, e) => invalid?.Add(frame);
            // The bytes are materialised once so that the loop can slice a fixed array.
            var all = bytes.ToArray();
            // Three-byte pieces split every frame across several Decode calls, so the decoder has
            // to carry a partial frame between calls. For 10 bytes the calls start at 0, 3 and 6
            // with length 3, then at 9 with Math.Min(3, 10 - 9) = 1.
            for (var i = 0; i < all.Length; i += 3)
                decoder.Decode(all, i, Math.Min(3, all.Length - i));
            return decoded;
        }

        /// <summary>
        /// Assert.Single fails unless exactly one packet comes back, and Assert.IsType fails unless
        /// it is exactly T; the packet is returned typed.
        /// </summary>
        internal static T RoundTrip<T>(Packet packet) where T : Packet =>
            Assert.IsType<T>(Assert.Single(RoundTrip(Helper.Instance.EncodePacket(packet, true))));

        /// <summary>
        /// Sets the non-public SampleRateRaw field by reflection, so a test can give a DeviceData a
        /// raw rate before encoding it.
        /// </summary>
        internal static void SetSampleRate(object target, int raw) =>
            target.GetType().GetField("SampleRateRaw", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, raw);

        [Fact]
        public void PacketsComeBackFromTheWireWithTheirFieldsAndTimeStamps()
        {
            var info = new Info(77, DeviceTypes.BPR_2T, 2, 1000) { SourceAddress = 1, DestinationAddress = 0 };
            var data = new Data { Offset = 300, Bytes = new byte[] { 1, 2, 3, 250 }, SourceAddress = 2 };
            var amperage = new SetCurrentLoopAmperage(6000, 18000) { DestinationAddress = 1 };
            // The three frames go into one stream, so the decoder has to find each frame's end;
            // the cast gives the array the element type Packet.
            var bytes = new[] { info, data, (Packet) amperage }.SelectMany(p => Helper.Instance.EncodePacket(p, true));

            var decoded = RoundTrip(bytes);

            Assert.Equal(3, decoded.Count);
            var info2 = Assert.IsType<Info>(decoded[0]);
            Assert.True(info.Equals(info2));
            // Addresses and time stamps are compared explicitly, in addition to Equals, so the
            // round trip is shown to carry them.
            Assert.Equal((1, 0, info.TimeStamp), (info2.SourceAddress, info2.DestinationAddress, info2.TimeStamp));
            var data2 = Assert.IsType<Data>(decoded[1]);
            // EndOffset is the offset of the last byte: 300 + 4 - 1 = 303.
            Assert.Equal((300u, 303u), (data2.Offset, data2.EndOffset));
            Assert.Equal(new byte[] { 1, 2, 3, 250 }, data2.Bytes);
            var amperage2 = Assert.IsType<SetCurrentLoopAmperage>(decoded[2]);
            // The amperage packet was built without a device type, yet it comes back as BPR_2T.
            Assert.Equal((DeviceTypes.BPR_2T, (ushort) 6000, (ushort) 18000, amperage.TimeStamp),
                (amperage2.DeviceType, amperage2.Current6Ma, amperage2.Current18Ma, amperage2.TimeStamp));
        }

        [Fact]
        public void ABrokenFrameIsReportedAndTheNextOneStillDecodes()
        {
            var bad = Helper.Instance.EncodePacket(new Ping(), true);
            // Inverting every bit of the last byte corrupts the frame's tail so that the decoder
            // rejects it.
            bad[bad.Length - 1] ^= 0xFF;
            var good = Helper.Instance.EncodePacket(new GetTime(), true);
            var invalid = new List<byte[]>();

            // Two stray bytes come before the broken frame, so the decoder has to skip noise ahead
            // of a frame as well as recover after a bad one.
            var decoded = RoundTrip(new byte[] { 7, 0xA5 }.Concat(bad).Concat(good), invalid);

            // The reported frame is exactly the corrupted frame, without the stray bytes before
            // it.
            Assert.Equal(bad, Assert.Single(invalid));
            Assert.IsType<GetTime>(Assert.Single(decoded));
        }

        [Fact]
        public void AFrameOfAnUnknownTypeIsReported()
        {
            // A Ping whose command number matches no packet type encodes to a well-formed frame
            // that the decoder cannot map to a packet.
            var ping = new Ping { Command = 0x77 };
            var invalid = new List<byte[]>();

            Assert.Empty(RoundTrip(Helper.Instance.EncodePacket(ping, true), invalid));
            Assert.Single(invalid);
        }

        [Fact]
        public void IdentityPacketsNameTheirDevicesAndDates()
        {
            var build = new DateTime(2019, 6, 1, 12, 30, 0, DateTimeKind.Utc);
            // ShortDateTime turns the build time into the seconds count that Info stores, and
            // BuildUTCDateTime turns it back.
            var info = new Info(5, DeviceTypes.SKG_1_CurrentLoop, 2, new ShortDateTime(build).SecondsCount);
            Assert.Equal("СКГ-1-01 R1.0 2018", info.DeviceRevisionString);
            Assert.Equal(build, info.BuildUTCDateTime);
            // BuildDateTime is the same instant in local time.
            Assert.Equal(build.ToLocalTime(), info.BuildDateTime);
            // A revision with no entry for a known device gives a text ending in the revision
            // number; a device type with no revisions at all gives UNKNOWN.
            Assert.Equal("Неизвестная ревизия №9", Info.GetRevisionString(DeviceTypes.BPR_2T, 9));
            Assert.Equal("UNKNOWN", Info.GetRevisionString(DeviceTypes.Storage, 0));

            var update = new UpdateInfo { DeviceType = DeviceTypes.BPR_2T, DeviceRevision = 3, BuildShortDateTime = 3600 };
            Assert.Equal("БПР-2T R2.3", update.DeviceRevisionString);
            // BuildShortDateTime counts seconds from 2000-01-01 UTC, so 3600 is 01:00 on that day.
            Assert.Equal(new DateTime(2000, 1, 1, 1, 0, 0, DateTimeKind.Utc).ToLocalTime(), update.BuildDateTime);

            Assert.Equal("ДПС-9А", DeviceTypes.DPS_9A_CurrentLoop.GetName());
            // The full name adds the signal type to the short name.
            Assert.Equal("ДПС-9А (4-20 мА)", DeviceTypes.DPS_9A_CurrentLoop.GetFullName());
            Assert.Equal("БПР-Тест", DeviceTypes.BPR_2T_Debug.GetFullName());
            // A value outside the enum gives the same text from both methods, ending in the
            // number.
            Assert.Equal("Неизвестное устройство 512", ((DeviceTypes) 512).GetName());
            Assert.Equal("Неизвестное устройство 512", ((DeviceTypes) 512).GetFullName());
        }

        [Fact]
        public void AcknowledgeNamesTheCommandItAnswers()
        {
            // The message ends in zero characters, which do not appear in the text below.
            var ack = new Acknowledge { PacketUnit = 5, PacketCommand = 2, PacketDeviceType = DeviceTypes.Storage, Result = AcknowledgeResults.Error, Message = "fault\0\0", SourceAddress = 2 };
            var text = RoundTrip<Acknowledge>(ack).ToString();
            // Unit and command are shown by name, each followed by its number in brackets.
            Assert.Equal("Ack Src: 2; Dest: 0; Unit: Storage [5]; Command: GetData [2]; Device: Storage; Result: Error Message: fault", text);

            var silent = RoundTrip<Acknowledge>(new Acknowledge { PacketUnit = 0x80, PacketCommand = 9, Result = AcknowledgeResults.UnitUnknow, Message = "" });
            // For unit 0x80 (128) both names are empty, leaving only the numbers; the unset device
            // type shows as Unknown, and an empty message drops the Message part.
            Assert.Equal("Ack Src: 0; Dest: 0; Unit:  [128]; Command:  [9]; Device: Unknown; Result: UnitUnknow", silent.ToString());
        }

        /// <summary>
        /// Builds a BPR_2T Status in which config is the two raw bytes of the mode settings, and
        /// current and activeLeds go to the slave status; the LED rows and ADC values are fixed.
        /// </summary>
        internal static Status Status(ushort config, double current, params Bpr2TLeds[] activeLeds)
        {
            // Four rows of four bytes each, all zero until the two lines below set bits.
            var rows = Enumerable.Range(0, 4).Select(_ => new byte[4]).ToArray();
            rows[0][0] = 0b0000_0011; // Detection, Led22Hz lit
            rows[2][0] = 0b0000_0010; // Led22Hz blinks twice a second
            return new Status
            {
                LineAndSensor = new BPR_2T_Status
                {
                    Mode = 1, Link = Links.Data, DeviceType = DeviceTypes.SKG_1_CurrentLoop, SerialNumber = 12,
                    SlaveDeviceStatus = new SlaveDeviceStatus(current, activeLeds),
                },
                Led = new BPR_2T_LedStatus { LedsRow0 = rows[0], LedsRow1 = rows[1], LedsRow2 = rows[2], LedsRow3 = rows[3] },
                Config = LANTAVEX.Serialization.Serializer.Deserialize<Config>(BitConverter.GetBytes(config), 0, 2),
                Adc = new BPR_2T_ADCStatus { _SupplyVoltage15v = 15000, _SensorLine = 2534, _MCUTemperature = -150 },
            };
        }

        [Fact]
        public void StatusGivesLedsModesAdcAndSlaveCurrent()
        {
            // 0b11_1111_1110 clears bit 0 and sets bits 1 to 9; Mode1 then reads on and Mode2 off.
            var status = RoundTrip<Status>(Status(0b11_1111_1110, 6.5, Bpr2TLeds.Crash));

            // The status reports BPR_2T although no device type was set on it.
            Assert.Equal(DeviceTypes.BPR_2T, status.DeviceType);
            Assert.True(status.IsSlaveDeviceInfoEnabled);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOn, status.Led.LedsDictionary[Bpr2TLeds.Detection]);
            Assert.Equal(BPR_2T_LedGlowStatuses.FlashingLogic0, status.Led.LedsDictionary[Bpr2TLeds.Led22Hz]);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOff, status.Led.LedsDictionary[Bpr2TLeds.Sensor]);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOn, status.Led.LedsDictionary[Bpr2TLeds.Power]);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOn, status.Config.Leds[Bpr2TLeds.Mode1]);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOff, status.Config.Leds[Bpr2TLeds.Mode2]);
            // The raw ADC values scale as 15000 to 15.0, 2534 to 25.34 and -150 to -1.5.
            Assert.Equal((15.0, 25.34, -1.5), (status.Adc.SupplyVoltage15v, status.Adc.SensorLine, status.Adc.MCUTemperature));
            Assert.Equal(6.5, status.LineAndSensor.CurrentLoopAmperage);
            // An LED passed to SlaveDeviceStatus reads back SwitchedOff, and one not passed reads
            // SwitchedOn.
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOff, status.LineAndSensor.Leds[Bpr2TLeds.Crash]);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOn, status.LineAndSensor.Leds[Bpr2TLeds.Detection]);
            Assert.Equal(12u, status.LineAndSensor.SlaveDeviceInfo.SerialNumber);
            Assert.Equal("Вывод сигнала ОУ на ОУ2 - вкл.", status.LedDescriptions[Bpr2TLeds.Mode1]);
            Assert.Equal("Время индикации ОУ - 90 сек.", status.LedDescriptions[Bpr2TLeds.Mode2]);
            // Only six LEDs have a description, and the Mode entries follow the config bits.
            Assert.Equal(6, status.LedDescriptions.Count);
        }

        [Fact]
        public void ConfigAndSlaveStatusKeepWhatTheyAreBuiltFrom()
        {
            var leds = new Dictionary<Bpr2TLeds, BPR_2T_LedGlowStatuses>
            {
                [Bpr2TLeds.Mode2] = BPR_2T_LedGlowStatuses.SwitchedOn,
                [Bpr2TLeds.Mode9] = BPR_2T_LedGlowStatuses.SwitchedOn,
            };
            var bytes = LANTAVEX.Serialization.Serializer.Serialize(new Config(leds));
            var config = LANTAVEX.Serialization.Serializer.Deserialize<Config>(bytes, 0, bytes.Length);
            // The two LEDs switched on give the bytes 0xFD and 0x02.
            Assert.Equal(new byte[] { 0b1111_1101, 0b10 }, bytes);
            Assert.Equal(new[] { Bpr2TLeds.Mode2, Bpr2TLeds.Mode9 }, config.Leds.Where(l => l.Value == BPR_2T_LedGlowStatuses.SwitchedOn).Select(l => l.Key));
            // The ten LEDs of the config are the two switched on and eight off.
            Assert.Equal(8, config.Leds.Count(l => l.Value == BPR_2T_LedGlowStatuses.SwitchedOff));
            Assert.True(config.IsEquals(leds));

            var slave = new SlaveDeviceStatus(4, Bpr2TLeds.Detection2);
            Assert.Equal(4.0, slave.CurrentLoopAmperage);
            Assert.Equal(BPR_2T_LedGlowStatuses.SwitchedOff, slave.Leds[Bpr2TLeds.Detection2]);
            // Mode1 is not a LED that SlaveDeviceStatus accepts, so the constructor throws.
            Assert.Throws<ArgumentException>(() => new SlaveDeviceStatus(6, Bpr2TLeds.Mode1));
        }

        [Fact]
        public void ClockPacketsCarryTheTime()
        {
            var set = RoundTrip<SetTime>(new SetTime(new DateTime(2024, 2, 29, 23, 59, 58, DateTimeKind.Utc)));
            // The leap day checks the date split into bytes: YearRaw is 24 for 2024, and the
            // Thursday comes out as weekday 4.
            Assert.Equal(new byte[] { 24, 2, 4, 29, 23, 59, 58 }, new[] { set.YearRaw, set.Month, set.Weekday, set.Day, set.Hour, set.Minute, set.Second });

            // 86400 + 61 seconds after 2000-01-01 UTC is 2000-01-02 00:01:01, and 90061 = 86400 +
            // 3600 + 60 + 1 is one day, hour, minute and second of work time.
            var time = RoundTrip<Time>(new Time { DeviceShortDateTime = 86400 + 61, WorkTimeRaw = 90061, UptimeRaw = 30 });
            Assert.Equal(new DateTime(2000, 1, 2, 0, 1, 1, DateTimeKind.Utc), time.DeviceUTCDateTime);
            Assert.Equal(new TimeSpan(1, 1, 1, 1), time.WorkTime);
            Assert.Equal(TimeSpan.FromSeconds(30), time.Uptime);
        }

        [Fact]
        public void DeviceDataGivesRawAndCompressedSamples()
        {
            // Samples are interleaved by channel, so channel 1 holds the second of each pair: -2,
            // -4, -6.
            var raw = new DeviceData { ChannelCount = 2, TypeBits = 0x90, RowData = new short[] { 1, -2, 3, -4, 5, -6 }.SelectMany(BitConverter.GetBytes).ToArray() };
            SetSampleRate(raw, 600);
            raw = RoundTrip<DeviceData>(raw);
            Assert.Equal(typeof(short), raw.ValueType);
            Assert.Equal(2, raw.ByteSize);
            Assert.Equal(new double[] { -2, -4, -6 }, raw.GetChannel(1));
            // The raw rate of 600 gives 100 for this packet of three samples in each of two
            // channels.
            Assert.Equal(100, raw.PacketRate);
            // Channels are numbered from zero, so 2 is out of range for two channels.
            Assert.Throws<ArgumentException>(() => raw.GetChannel(2));
            var trailing = new DeviceData { TypeBits = 0x10, RowData = new byte[] { 1, 0, 2, 0, 3, 0, 0xEE } };
            // Seven bytes make three little-endian 16-bit values, and the odd trailing byte is
            // dropped.
            Assert.Equal(new ushort[] { 1, 2, 3 }, (ushort[]) trailing.Data);

            // First the index of the first sample, then two absolute values and per-channel deltas.
            var coded = new byte[16];
            var offset = 0;
            foreach (var value in new[] { 40, 10, 20, 1, -2, 100, 0 })
                LANTAVEX.Common.IO.StorageOld.SKGDataSection.Coder(value, coded, ref offset);
            var compressed = new DeviceData { ChannelCount = 2, TypeBits = 0xA0, CompressionType = DeviceDataCompressionTypes.DynamicInt, RowData = coded.Take(offset).ToArray() };
            SetSampleRate(compressed, -500000);
            compressed = RoundTrip<DeviceData>(compressed);
            Assert.Equal(40, compressed.FirstValueIndex);
            // The first sample index 40 is not among the samples; 10 and 20 start the two
            // channels, and the deltas alternate between them: 10 + 1 = 11, 20 - 2 = 18, 11 + 100
            // = 111, 18 + 0 = 18.
            Assert.Equal(new[] { 10, 20, 11, 18, 111, 18 }, (int[]) compressed.Data);
            // The negative raw rate gives a rate of 0.5.
            Assert.Equal(0.5, compressed.SampleRate);
            Assert.Equal(2, compressed.ValueStep);
        }

        [Fact]
        public void ChannelDescriptionAndNoteRoundTrip()
        {
            var description = RoundTrip<ChannelDescription>(new ChannelDescription { Channel = 3, MaxValue = 100, MinValue = -20, Name = "ch5" });
            // Range is MaxValue - MinValue = 100 - (-20) = 120.
            Assert.Equal((3, 120, "ch5"), (description.Channel, description.Range, description.Name));

            var note = new Note { Data = "старт" };
            // A Note sets its own unit and command without them being given.
            Assert.Equal(((byte) Units.Internal, (byte) InternalCommands.Note), (note.Unit, note.Command));
            Assert.EndsWith(" - старт", note.ToString());
        }

        [Fact]
        public void StorageRequestsCheckTheirRangesAndSendLengthsLessOne()
        {
            var info = new StorageInfo { Size = 1024, SectionSize = 256, MaxRequestSize = 300 };

            var data = new GetData(info, 1000, 24);
            // LengthSpeedRaw holds the length less one (23), and 1000 + 24 = 1024 ends exactly at
            // Size.
            Assert.Equal((1000u, 23u, 24), (data.Offset, data.LengthSpeedRaw, data.Length));
            // One more byte would run past Size; 301 exceeds MaxRequestSize, and a zero length is
            // refused.
            Assert.Throws<ArgumentException>(() => new GetData(info, 1000, 25));
            Assert.Throws<ArgumentException>(() => new GetData(info, 0, 301));
            Assert.Throws<ArgumentException>(() => new GetData(info, 0, 0));

            var sections = new GetSectionsData(info, 1, 3, 16, 100);
            // Section 1 at 256 plus 16 gives offset 272; the count of three is sent as 2 and the
            // length of 100 as 99, and Length is 3 × 100 = 300.
            Assert.Equal((272u, (ushort) 99, (ushort) 2, 300), (sections.Offset, sections.LengthSpeedRaw, sections.SectionsCount, sections.Length));
            // The storage holds 1024 / 256 = 4 sections, so sections 2 to 4 run past the end, and
            // a negative index is refused.
            Assert.Throws<ArgumentException>(() => new GetSectionsData(info, 2, 3, 0, 16));
            Assert.Throws<ArgumentException>(() => new GetSectionsData(info, -1, 1, 0, 16));
            // 250 + 10 runs past the 256-byte section, and 4 × 76 = 304 exceeds the 300-byte
            // request limit.
            Assert.Throws<ArgumentException>(() => new GetSectionsData(info, 0, 1, 250, 10));
            Assert.Throws<ArgumentException>(() => new GetSectionsData(info, 0, 4, 0, 76));
        }

        [Fact]
        public void RecordedSDataIsReadBackByTheDecoder()
        {
            // A unique file name in the temp folder, with the extension SDataFile uses.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + SDataFile.DefaultExtension);
            var file = new SDataFile(path);
            var packets = new Packet[] { new Note { Data = "запись" }, new ChannelDescription { Channel = 1, Name = "U" }, new Ping() };
            foreach (var packet in packets) file.Write(packet);
            file.Close();
            // The packet written after Close does not appear among the decoded ones.
            file.Write(new GetTime());

            // A recording is read back through the same decoder as the wire frames.
            var decoded = RoundTrip(File.ReadAllBytes(path));
            // The file is deleted before the asserts, so a failed assert leaves no file behind.
            File.Delete(path);

            Assert.Equal(packets.Select(p => (p.GetType(), p.TimeStamp)), decoded.Select(p => (p.GetType(), p.TimeStamp)));
            Assert.Equal("U", ((ChannelDescription) decoded[1]).Name);
        }
    }
}
