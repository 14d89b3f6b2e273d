/*
 * Pairs one sent packet with its replies. IsResponse is offered incoming packets and queues the
 * ones that match, while GetResponse hands them to the waiting sender one at a time until the
 * predicate says stop. Cancel ends the wait early.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LANTAVEX.Common.Packets;

namespace LANTAVEX.Common.Clients
{
    public class Request
    {
        public Packet RequestPacket { get; }

        private readonly BlockingCollection<Packet> _responseCollection = new BlockingCollection<Packet>();
        private readonly Func<Packet, bool> _continueHandlingPredicate;

        public Request(Packet requestPacket, Func<Packet, bool> continueHandlingPredicate)
        {
            RequestPacket = requestPacket;
            _continueHandlingPredicate = continueHandlingPredicate;
        }

        public bool IsResponse(Packet packet)
        {
            // A reply carries the request's TimeStamp negated, with the addresses swapped. For a
            // request from 0 to 5 with TimeStamp 42, a packet from 5 to 0 with TimeStamp -42
            // matches.
            if (packet.TimeStamp < 0 && RequestPacket.TimeStamp == Math.Abs(packet.TimeStamp) &&
                RequestPacket.SourceAddress == packet.DestinationAddress && RequestPacket.DestinationAddress == packet.SourceAddress)
            {
                // After Cancel or disposal, Add throws, and the packet is then reported as not a
                // response.
                try
                {
                    _responseCollection.Add(packet);
                    return true;
                }
                catch { }
            }

            return false;
        }

      

        public IEnumerable<Packet> GetResponse(int timeout)
        {
            // Lazy iterator: the wait starts at the first MoveNext, and the collection is disposed
            // when enumeration ends, so a Request is read only once.
            using (_responseCollection)
            {
                while (true)
                {
                    // The timeout applies to each packet separately. After Cancel, an empty
                    // collection returns false at once.
                    var hasValue = _responseCollection.TryTake(out Packet value, timeout);
                    if (!hasValue)
                        throw new TimeoutException();

                    yield return value;

                    // The packet that stops the loop is still yielded first.
                    if (!_continueHandlingPredicate(value))
                        break;
                }
            }
        }

        /// <summary>
        /// Releases a caller still waiting for a response at once.
        /// </summary>
        public void Cancel()
        {
            // A collection already disposed by a finished GetResponse is ignored.
            try { _responseCollection.CompleteAdding(); } catch (ObjectDisposedException) { }
        }
    }
}
