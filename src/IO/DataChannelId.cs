/*
 * Identifies a data channel by unit, command and channel bytes. Equality covers all three values,
 * and the ordering sorts by unit, then command, then channel. Instances serve as keys for hashing
 * and sorting, and their fields name the channel files.
 */
using System;

namespace LANTAVEX.Common.IO
{
    public class DataChannelId : IEquatable<DataChannelId>, IComparable<DataChannelId>
    {
        public bool Equals(DataChannelId other)
        {
            return !ReferenceEquals(other, null) &&
                   Unit == other.Unit &&
                   Command == other.Command &&
                   Channel == other.Channel;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so an instance of a derived type never equals a
            // base-type instance.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((DataChannelId) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A byte's hash code is its value, so unit 1, command 2, channel 3 gives (1*397)^2
                // = 399, then 399*397 = 158403, then ^3 = 158400.
                var hashCode = Unit.GetHashCode();
                hashCode = (hashCode * 397) ^ Command.GetHashCode();
                hashCode = (hashCode * 397) ^ Channel.GetHashCode();
                return hashCode;
            }
        }

        public byte Unit { get; }

        public byte Command { get; }

        /// <summary>
        /// Channel takes part in Equals and GetHashCode, so it must not change while the id sits in
        /// a hash-based collection.
        /// </summary>
        public byte Channel { get; set; }

        public DataChannelId(byte unit, byte command, byte channel)
        {
            this.Unit = unit;
            this.Command = command;
            this.Channel = channel;
        }

        public int CompareTo(DataChannelId other)
        {
            if (Unit > other.Unit)
                return 1;
            if (Unit < other.Unit)
                return -1;
            if (Command > other.Command)
                return 1;
            if (Command < other.Command)
                return -1;
            if (Channel > other.Channel)
                return 1;
            if (Channel < other.Channel)
                return -1;

            return 0;
        }

        public override string ToString()
        {
            return $"Модуль: {Unit} Команда: {Command} Канал: {Channel}";
        }

        public static bool operator == (DataChannelId a, DataChannelId b)
        {
            // Either side being null gives false, even when both are null; != is the negation, so
            // two nulls compare as not equal.
            if ((object) a == null || (object) b == null)
            {
                return false;
            }

            return a.Equals(b);
        }

        public static bool operator != (DataChannelId a, DataChannelId b)
        {
            return !(a == b);
        }
    }
}
