/*
 * Tracks bytes read and turns them into a percentage: with a total of 400 bytes each byte weighs
 * 0.25, so 100 bytes read gives a Progress of 25.
 */
namespace LANTAVEX.Common.Clients.Devices.Common
{
    public class ReadState
    {
        public int BytesReaded { get; set; }

        private readonly double _byteProgressWeight;
        public double Progress => BytesReaded * _byteProgressWeight;


        public ReadState(double byteProgressWeight)
        {
            _byteProgressWeight = byteProgressWeight;
        }

        public ReadState(long totalBytesToRead)
        {
            _byteProgressWeight = 100.0 / totalBytesToRead;
        }
    }
}
