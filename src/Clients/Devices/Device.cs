/*
 * Represents one addressed unit behind a Client and forwards sends to it under its own address.
 * Each constructor subscribes to the client's events and re-raises only packets whose source (for
 * received packets) or destination (for sent packets) is this address, so many Device objects can
 * share one Client. Identity combines the address with the optional Info read from the unit.
 */
using System;
using System.Collections.Generic;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Common;

namespace LANTAVEX.Common.Clients.Devices
{
    public class Device : IEquatable<Device>
    {
        public Client UnderlyingClient { get; }

        public byte    Address       { get; }
        public uint    SerialNumber  { get; }
        public DeviceTypes DeviceType  { get; }
        public ushort  DeviceRevision { get; }

        public string   DeviceRevisionString { get; }

        public DateTime BuildUTCDateTime { get; }
        public DateTime BuildDateTime    { get; }

        /// <summary>
        /// Null when the device is built with the address-only constructor, as are the serial
        /// number, revision and build times.
        /// </summary>
        public Info Info { get; }


        public event Client.PacketReceivedEventHandler PacketReceived;
        private void OnPacketReceived(Packet packet)
        {
            PacketReceived?.Invoke(this, packet);
        }

        public event Client.PacketReceivedEventHandler AsyncPacketReceived;
        private void OnAsyncPacketReceived(Packet packet)
        {
            AsyncPacketReceived?.Invoke(this, packet);
        }

        public event Client.PacketReceivedEventHandler UnhandledPacketReceived;
        private void OnUnhandledPacketReceived(Packet packet)
        {
            UnhandledPacketReceived?.Invoke(this, packet);
        }

        public event Client.PacketSendedEventHandler PacketSended;
        private void OnPacketSended(Packet packet)
        {
            PacketSended?.Invoke(this, packet);
        }

        public Device(Client underlyingClient, byte address, DeviceTypes deviceType)
        {
            UnderlyingClient = underlyingClient;
            Address = address;
            DeviceType = deviceType;

            UnderlyingClient.PacketReceived += (s, p) => { if (p.SourceAddress == Address) OnPacketReceived(p); };
            UnderlyingClient.AsyncPacketReceived += (s, p) => { if (p.SourceAddress == Address) OnAsyncPacketReceived(p); };
            UnderlyingClient.UnhandledPacketReceived += (s, p) => { if (p.SourceAddress == Address) OnUnhandledPacketReceived(p); };
            // Sent packets are matched on their destination, since an outgoing packet names this
            // device as its target.
            UnderlyingClient.PacketSended += (s, p) => { if (p.DestinationAddress == Address) OnPacketSended(p); };
        }

        /// <summary>
        /// Address and type come from the Info packet itself, and the other identity fields are
        /// copied out of it.
        /// </summary>
        public Device(Client underlyingClient, Info info)
            : this(underlyingClient, info.SourceAddress, info.DeviceType)
        {
            Info = info;
            SerialNumber = info.SerialNumber;
            DeviceRevision = info.DeviceRevision;
            DeviceRevisionString = info.DeviceRevisionString;
            BuildUTCDateTime = info.BuildUTCDateTime;
            BuildDateTime = info.BuildDateTime;
        }

        public void SendOneWay<T>()
            where T : Packet, new()
        {
            UnderlyingClient.SendOneWay<T>(Address);
        }

        public void SendOneWay(Packet packet)
        {
            UnderlyingClient.SendOneWay(packet, Address);
        }

        /// <summary>
        /// numberOfAttempts, delay and timeout pass through unchanged to the client.
        /// </summary>
        public TResponse Send<TRequest, TResponse>(int numberOfAttempts, int delay, int? timeout = null)
            where TRequest : Packet, new() where TResponse : Packet
        {
            return UnderlyingClient.Send<TRequest, TResponse>(Address, numberOfAttempts, delay, timeout);
        }

        /// <summary>
        /// A fresh default T is built for each call.
        /// </summary>
        public Packet Send<T>(int? timeout = null)
            where T : Packet, new()
        {
            return UnderlyingClient.Send(new T(), Address, timeout);
        }

        public Packet Send(Packet packet, int? timeout = null)
        {
            return UnderlyingClient.Send(packet, Address, timeout);
        }

        /// <summary>
        /// An iterator: nothing is sent until enumeration starts. Each response is yielded as the
        /// client produces it, so the caller stops either through the predicate or by leaving the
        /// loop.
        /// </summary>
        public IEnumerable<Packet> Send(Packet packet, Func<Packet, bool> continueHandlingPredicate, int? timeout = null)
        {
            foreach (var p in UnderlyingClient.Send(packet, continueHandlingPredicate, Address, timeout))
                yield return p;
        }
         
        /// <summary>
        /// Shows only the address, so two devices with equal addresses print alike.
        /// </summary>
        public override string ToString()
        {
            return Address.ToString();
        }

        public bool Equals(Device other)
        {
            // other == null is a reference check here, since Device defines no == operator.
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Two devices with the same address but different Info are not equal.
            return Address == other.Address && Equals(Info, other.Info);
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal devices get equal hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Address, Info);
    }
}
