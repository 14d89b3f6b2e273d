/*
 * Fixes the base decoder to the shared packet helper and a 16384-byte buffer, leaving reverse mode
 * and timestamp decoding to callers.
 */
using LANTAVEX.Common.Packets;
using LANTAVEX.Decoding;

namespace LANTAVEX.Common.Decoding
{
    public class PacketDecoder : LANTAVEXPacketDecoderV2<Packet>
    {
        const int BufferSize = 16384;

        #region Ctor
        public PacketDecoder(bool reverseMode, bool decodeTimeStamp)
            : base(Packets.Helper.Instance, reverseMode, decodeTimeStamp, BufferSize)
        {

        }
        #endregion
    }
}
