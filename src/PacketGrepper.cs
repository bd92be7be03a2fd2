/*
 * Describes one capture subscription for PacketReceiver: a list of IP addresses, a list of UDP
 * ports, and where matching packets go. A packet matches when it hits any listed host and any
 * listed port, an empty list matching everything, but a grepper with both lists empty receives
 * nothing. Matches go to PacketHandler when it is set, otherwise into RecvQueue.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net;

using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Ip;
using PcapDotNet.Packets.Transport;

namespace BriroNia
{
    public class PacketGrepper
    {
        //check values
        public IList<IPAddress> HostsToFilter;
        public IList<ushort> PortsToFilter;

        //out
        public Queue RecvQueue;

        //handler: 
        //if null -> enqueuing packet to Recvqueue
        //or call handler
        public PacketProcessDelegate PacketHandler;

        /// <summary>
        /// Queue mode: with no handler, matched packets are appended to the caller's queue.
        /// </summary>
        public PacketGrepper(Queue recv_queue)
        {
            HostsToFilter = new List<IPAddress>();
            PortsToFilter = new List<ushort>();
            RecvQueue  = recv_queue;
            PacketHandler = null;
        }

        public PacketGrepper(PacketProcessDelegate handler)
        {
            HostsToFilter = new List<IPAddress>();
            PortsToFilter = new List<ushort>();
            RecvQueue = new Queue();
            PacketHandler = handler;
        }

        public void AddHostToFilter(IPAddress ipa)
        {
            HostsToFilter.Add(ipa);
        }

        public void AddPortToFilter(ushort port)
        {
            PortsToFilter.Add(port);
        }

        public void SetHandler(PacketProcessDelegate del)
        {
            this.PacketHandler = del;
        }

    }
}
