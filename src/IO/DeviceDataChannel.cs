/*
 * Turns a stream of multi-channel device data packets into a file of single-channel ADC packets
 * for one destination channel, and keeps a list of packet sections describing contiguous runs.
 * Write first checks each packet against the rates and size fixed by the first packet.
 * AdjustTimestamp then snaps the time stamp to the packet step and opens a new section at each
 * break in the index sequence. Convert cuts out this channel's slice. EndWriting sets the length
 * of the last section, and Delete closes and removes the file.
 */
using System;
using System.IO;
using System.Linq;
using LANTAVEX.Acoustics.Packets.Internal;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Signals;
using LANTAVEX.Streams.ValueStreams;

namespace LANTAVEX.Common.IO
{
    public class DeviceDataChannel : ZafDataChannel
    {
        private string _filePath;
        
        private DeviceData _prevData;

        private PacketSection _currentSection;

        /// <summary>
        /// Fixed header bytes counted into each packet size: five uints, two bytes and a ushort, so
        /// 20 + 2 + 2 = 24.
        /// </summary>
        private const int StaticPartSize = sizeof(uint) * 5 + sizeof(byte) * 2 + sizeof(ushort);

        /// <summary>
        /// Set by the first Write; until then the rate, size and step fields hold no meaningful
        /// values.
        /// </summary>
        private bool _isInitialized;

        private uint _packetRate;
        private uint _sampleRate;
        private int _packetStep;
        private ushort _size;

        public DeviceDataChannel(DataChannelId src, DataChannelId dest, Packet firstPacket) : base(src, dest,
            firstPacket)
        {
            string fileName =
                $"src {src.Unit}_{src.Command}_{src.Channel} dest {dest.Unit}_{dest.Command}_{dest.Channel}.bin";
            this._filePath = Path.Combine(Folder, fileName);

            this.Stream = File.Create(this._filePath);
        }

        public override void Close()
        {
            Stream?.Close();
            Stream = null;
        }

        public void Delete()
        {
            this.Close();
            
            File.Delete(this._filePath);
        }

        public override void Write(Packet packet)
        {
            DeviceData deviceData = (DeviceData) packet;

            if (!_isInitialized)
            {
                _packetRate = (uint) deviceData.PacketRate;
                _sampleRate = (uint) deviceData.SampleRate;
                // Size is the 24-byte static part plus the raw data, e.g. 64 data bytes give 88.
                // This becomes the PacketSize of every section.
                _size = (ushort) (StaticPartSize + deviceData.RowData.Length);
                _packetStep = (int)deviceData.PacketStepTicks;
                _isInitialized = true;
            }
            else
            {
                // Later packets must match the first packet's rates and size, or writing stops
                // with NotSupportedException. The packet step is not compared.
                if(_packetRate != (uint) deviceData.PacketRate || _sampleRate != (uint) deviceData.SampleRate || _size != StaticPartSize + deviceData.RowData.Length)
                    throw new NotSupportedException();
            }

            this.AdjustTimestamp(deviceData);


            var linuxDeviceData = this.Convert(deviceData);

            byte[] bytes = LANTAVEX.Acoustics.Packets.Helper.Instance.EncodePacket(linuxDeviceData);
            Stream.Write(bytes, 0, bytes.Length);
        }

        public override void EndWriting()
        {
            // Only the last section's length is set here; earlier ones get theirs when the next
            // section starts.
            _currentSection.Length = Stream.Length - _currentSection.Offset;
        }

        /// <summary>
        /// A run is a series whose Index rises by one each packet; the ushort cast lets 65535 be
        /// followed by 0. Inside a run, each stamp becomes the previous stamp plus one step, so
        /// spacing is exact. At a run start (the first packet or an index gap), a stamp later than
        /// previous plus step is floored to the step grid; otherwise it is moved to previous plus
        /// step, so time never goes back. The previous section then gets its length, and a new
        /// section starts at the stream's current end.
        /// </summary>
        private void AdjustTimestamp(DeviceData data)
        {
            if (_prevData == null || (ushort)(_prevData.Index + 1) != data.Index)
            {
                if (_prevData == null || data.TimeStamp > _prevData.TimeStamp + _packetStep)
                    data.TimeStamp = TimeStampHelper.FloorTimeStamp(data.TimeStamp, _packetStep);
                else
                {
                    data.TimeStamp = _prevData.TimeStamp + _packetStep;
                }

                if (_currentSection != null)
                    _currentSection.Length = Stream.Length - _currentSection.Offset;
                _currentSection = new PacketSection()
                {
                    BeginTimeStamp = data.TimeStamp,
                    PacketUnit = DestDataChannelId.Unit,
                    PacketCommand = DestDataChannelId.Command,
                    Channel = DestDataChannelId.Channel,
                    PacketRate = _packetRate,
                    SampleRate = _sampleRate,
                    PacketSize = _size,
                    Offset = Stream.Length,
                };
                this.PacketSections.Add(_currentSection);
            }
            else
            {
                data.TimeStamp = _prevData.TimeStamp + _packetStep;
            }

            // Stored after its stamp is changed, so the next packet builds on the adjusted time.
            _prevData = data;
        }

        private ADCData Convert(DeviceData data)
        {
            // Raw data holds equal blocks, one per channel, starting at data.Channel. For example,
            // 64 bytes over 4 channels give 16 bytes per channel, and destination channel 5 with
            // data.Channel 4 copies bytes 16 to 31.
            var channelDataLength =  data.RowData.Length / data.ChannelCount;
            byte[] rowData = new byte[channelDataLength];
            Buffer.BlockCopy(data.RowData, (this.DestDataChannelId.Channel - data.Channel) * channelDataLength, rowData, 0, channelDataLength);

            return new ADCData()
            {
                TimeStamp = data.TimeStamp,
                Channel = DestDataChannelId.Channel,
                Index = data.Index,
                RowData = rowData,
                TypeBits = data.TypeBits
            };
        }
    }
}
