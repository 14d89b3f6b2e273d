/*
 * Keeps a sliding window of packet and byte counts, one bucket per timer tick, and publishes
 * averaged rates from it. HandlePacket and HandleBytes add to the newest bucket. Each tick of the
 * timer that StartWriting starts averages all buckets, drops the oldest one, opens a new empty one
 * and raises StatisticsUpdated. Counts that arrive before StartWriting are dropped, and _syncRoot
 * guards the buckets shared between callers and the timer thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using LANTAVEX.Common.Packets;

namespace LANTAVEX.Common.Clients
{
    public class ClientStatistics
    {
        private readonly object _syncRoot = new object();
        /// <summary>
        /// One bucket per tick, oldest first; the last entry is the one being filled.
        /// </summary>
        private readonly List<int> _packetsCount = new List<int>();
        private readonly List<int> _bytesCount     = new List<int>();

        public double   ReceivedPacketRate { get; private set; }
        public double   ReceivedByteRate   { get; private set; }
        public int      InvalidPacketsCount { get; private set; }

        private readonly int _refreshRate;
        private readonly int _interval;
        private int _invalidPacketsCount;

        /// <summary>
        /// Example: a byte rate of 150000 is 1200000 bits, which is over the 1000000 bound, so it
        /// shows as 1.2 megabits; 50000 bytes gives 400 kilobits. The decimal separator follows the
        /// current culture.
        /// </summary>
        public string ReceivedBitRate
        {
            get
            {
                var bitRate = ReceivedByteRate * 8;
                if (bitRate > 1000000)
                    return Math.Round(bitRate / 1000000, 1) + " Мбит/с";
                else
                    return Math.Round(bitRate / 1000, 1) + " кбит/с";
            }
        }

        private Timer _timer;

        /// <summary>
        /// refreshRate is the tick length in milliseconds and interval is the number of buckets
        /// averaged. interval must be at least 1, since each tick divides by the bucket count and
        /// removes the first bucket.
        /// </summary>
        public ClientStatistics(int refreshRate = 1000, int interval = 3)
        {
            _refreshRate = refreshRate;
            _interval = interval;
        }

        public void HandlePacket(Packet p)
        {
            if (_packetsCount.Count <= 0)
                return;

            lock (_syncRoot)
            {
                _packetsCount[_packetsCount.Count - 1]++;
            }
        }

        public void HandleInvalidPacket()
        {
            lock (_syncRoot)
            {
                _invalidPacketsCount++;
            }
        }

        public void HandleBytes(int bytesCount)
        {
            if (_bytesCount.Count <= 0)
                return;

            lock (_syncRoot)
            {
                _bytesCount[_bytesCount.Count - 1] += bytesCount;
            }
        }

        /// <summary>
        /// Any running timer is stopped first, so a repeat call restarts counting instead of adding
        /// a second timer.
        /// </summary>
        public void StartWriting()
        {
            EndWriting();

            _timer = new Timer(_refreshRate);
            _timer.Elapsed += Timer_Elapsed;
            _timer.Start();

            lock (_syncRoot)
            {
                _packetsCount.Clear();
                _bytesCount.Clear();
                _invalidPacketsCount = 0;
                for (var i = 0; i < _interval; i++)
                {
                    _packetsCount.Add(0);
                    _bytesCount.Add(0);
                }
            }
        }

        public void EndWriting()
        {
            // The last published rates stay readable after the timer stops.
            if (_timer == null) return;

            _timer.Stop();
            _timer.Close();
            _timer = null;
        }

        /// <summary>
        /// Runs on a thread-pool thread of the timer, so StatisticsUpdated handlers run there too.
        /// </summary>
        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_syncRoot)
            {
                // Rates are per tick, so they are per second only with the default 1000 ms
                // refresh. Example with three buckets [10, 20, 30]: the rate is 20, and then the
                // window becomes [20, 30, 0].
                ReceivedPacketRate = _packetsCount.Sum(i => i) / (double)_packetsCount.Count;
                ReceivedByteRate = _bytesCount.Sum(i => i) / (double)_bytesCount.Count;
                _packetsCount.RemoveAt(0);
                _packetsCount.Add(0);
                _bytesCount.RemoveAt(0);
                _bytesCount.Add(0);
                // The invalid count is a running total since StartWriting and is published only at
                // ticks.
                InvalidPacketsCount = _invalidPacketsCount;
            }

            OnStatisticsUpdated();
        }

        public event EventHandler StatisticsUpdated;
        private void OnStatisticsUpdated() => StatisticsUpdated?.Invoke(this, null);
    }
}
