/*
 * Device time reply: a packed device date and time, plus work time and uptime in seconds, with
 * decoded views built on demand.
 */
using System;
using LANTAVEX.DataTypes;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.DateTime
{
    [PacketQualifiers(Units.DateTime, DateTimeCommands.Time)]
    public class Time : Packet
    {
        #region Private Fields
        private TimeSpan? _workTime;
        private TimeSpan? _uptime;
        #endregion

        #region Public Properties

        [SerializableField(0)]
        [PacketField(0)]
        public uint DeviceShortDateTime { get; internal set; }

        [SerializableField(1)]
        [PacketField(1)]
        public uint WorkTimeRaw { get; internal set; }

        [SerializableField(2)]
        [PacketField(2)]
        public uint UptimeRaw { get; internal set; }

        /// <summary>
        /// Decoded anew from the packed value by ShortDateTime on every read.
        /// </summary>
        public System.DateTime DeviceUTCDateTime => new ShortDateTime(DeviceShortDateTime).DateTime;

        /// <summary>
        /// Converted once and cached, e.g. 3661 seconds gives 1 h 1 min 1 s. A later change of the
        /// raw value is not reflected.
        /// </summary>
        public TimeSpan WorkTime => (_workTime ?? (_workTime = TimeSpan.FromSeconds(WorkTimeRaw))).Value;

        public TimeSpan Uptime => (_uptime ?? (_uptime = TimeSpan.FromSeconds(UptimeRaw))).Value;
        #endregion
    }
}
