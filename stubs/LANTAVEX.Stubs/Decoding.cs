// Replacement of the outside LANTAVEX.Decoding namespace: finds frames in a byte stream cut
// anywhere, checks their CRC and hands on the packets they carry.
using System;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Helper;

namespace LANTAVEX.Decoding
{
    public class LANTAVEXPacketDecoder<TPacket, THelper>
        where TPacket : LANTAVEXPacket
        where THelper : LANTAVEXHelperV2
    {
        public delegate void PacketDecodedEventHandler(object sender, TPacket packet);
        public delegate void InvalidPacketDecodedEventHandler(object sender, byte[] buffer, Exception exception);

        public event PacketDecodedEventHandler PacketDecoded;
        /// <summary>A frame with a bad CRC or of an unknown type, with the frame bytes.</summary>
        public event InvalidPacketDecodedEventHandler InvalidPacketDecoded;

        private readonly THelper _helper;
        private readonly bool _decodeTimeStamp;
        private readonly byte[] _buffer;
        private int _length;
        private readonly object _syncRoot = new object();

        /// <summary>reverseMode is accepted for the callers' sake; frames are read in one order only.</summary>
        public LANTAVEXPacketDecoder(THelper helper, bool reverseMode, bool decodeTimeStamp, int bufferSize)
        {
            _helper = helper;
            _decodeTimeStamp = decodeTimeStamp;
            _buffer = new byte[bufferSize];
        }

        public void Reset()
        {
            lock (_syncRoot) _length = 0;
        }

        public void Decode(byte[] buffer, int offset, int count)
        {
            lock (_syncRoot)
            {
                while (count > 0)
                {
                    // A full buffer that holds no frame is dropped.
                    if (_length == _buffer.Length) _length = 0;
                    var part = Math.Min(count, _buffer.Length - _length);
                    Buffer.BlockCopy(buffer, offset, _buffer, _length, part);
                    _length += part;
                    offset += part;
                    count -= part;
                    Parse();
                }
            }
        }

        private void Parse()
        {
            var position = 0;
            while (true)
            {
                while (position < _length && !(_buffer[position] == LANTAVEXHelperV2.Start0 && (position + 1 == _length || _buffer[position + 1] == LANTAVEXHelperV2.Start1)))
                    position++;
                if (_length - position < LANTAVEXHelperV2.HeaderLength) break;

                var bodyLength = BitConverter.ToUInt16(_buffer, position + 2);
                var frameLength = LANTAVEXHelperV2.HeaderLength + bodyLength + _helper.CrcLength;
                if (frameLength > _buffer.Length || (_decodeTimeStamp && bodyLength < LANTAVEXHelperV2.TimeStampLength))
                {
                    position++;
                    continue;
                }
                if (_length - position < frameLength) break;

                var frame = new byte[frameLength];
                Buffer.BlockCopy(_buffer, position, frame, 0, frameLength);
                var crcOffset = frameLength - _helper.CrcLength;
                var crc = _helper.CrcLength == 2 ? BitConverter.ToUInt16(frame, crcOffset) : BitConverter.ToUInt32(frame, crcOffset);
                if (crc != _helper.CalculateCrc(frame, 2, crcOffset - 2))
                {
                    // Resynchronises on the next start bytes, which may lie inside this frame.
                    position++;
                    InvalidPacketDecoded?.Invoke(this, frame, new Exception("Неверная контрольная сумма."));
                    continue;
                }
                position += frameLength;

                var payloadOffset = LANTAVEXHelperV2.HeaderLength + (_decodeTimeStamp ? LANTAVEXHelperV2.TimeStampLength : 0);
                TPacket packet;
                try
                {
                    packet = (TPacket) _helper.DecodePacket(frame, payloadOffset, crcOffset - payloadOffset);
                    packet.TimeStamp = _decodeTimeStamp ? BitConverter.ToInt64(frame, LANTAVEXHelperV2.HeaderLength) : 0;
                }
                catch (Exception e)
                {
                    InvalidPacketDecoded?.Invoke(this, frame, e);
                    continue;
                }
                PacketDecoded?.Invoke(this, packet);
            }
            Buffer.BlockCopy(_buffer, position, _buffer, 0, _length - position);
            _length -= position;
        }
    }

    public class LANTAVEXPacketDecoderV2<TPacket> : LANTAVEXPacketDecoder<TPacket, LANTAVEXHelperV2>
        where TPacket : LANTAVEXPacket
    {
        public LANTAVEXPacketDecoderV2(LANTAVEXHelperV2 helper, bool reverseMode, bool decodeTimeStamp, int bufferSize)
            : base(helper, reverseMode, decodeTimeStamp, bufferSize)
        {
        }
    }
}
