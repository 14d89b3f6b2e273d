/*
 * Packet that sets the device clock from a DateTime, split into seven byte fields sent in order:
 * year, month, weekday, day, hour, minute, second.
 */
using System;
using LANTAVEX.DataTypes;
using LANTAVEX.Packets;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.DateTime
{
    [PacketQualifiers(Units.DateTime, DateTimeCommands.SetTime)]
    public class SetTime : Packet
    {
        [SerializableField(0)]
        [PacketField(0)]
        public byte YearRaw { get; internal set; } 

        [SerializableField(1)]
        [PacketField(1)]
        public byte Month { get; internal set; }

        [SerializableField(2)]
        [PacketField(2)]
        public byte Weekday { get; internal set; }

        [SerializableField(3)]
        [PacketField(3)]
        public byte Day { get; internal set; }

        [SerializableField(4)]
        [PacketField(4)]
        public byte Hour { get; internal set; }

        [SerializableField(5)]
        [PacketField(5)]
        public byte Minute { get; internal set; }

        [SerializableField(6)]
        [PacketField(6)]
        public byte Second { get; internal set; }

        /// <summary>
        /// Takes the time as given without conversion, so callers pass a UTC value. Milliseconds
        /// are dropped.
        /// </summary>
        public SetTime(System.DateTime utcTime)
        {
            // The year is stored as an offset from 2000, so only years 2000 to 2255 fit; other
            // years wrap in the byte cast.
            YearRaw           = (byte)(utcTime.Year- 2000);
            Month        = (byte)(utcTime.Month);
            // Weekday follows DayOfWeek, so Sunday is 0 and Saturday is 6.
            Weekday      = (byte)utcTime.DayOfWeek;
            Day          = (byte)(utcTime.Day);
            Hour         = (byte)(utcTime.Hour);
            Minute       = (byte)(utcTime.Minute);
            Second       = (byte)(utcTime.Second);
        }
    }
}
