/*
 * Transmits prebuilt packets through a PcapDotNet communicator and builds Ethernet/IPv4/UDP
 * packets from TFPacketData. Callers put Packet objects into the queue passed to the constructor.
 * After Begin, a background thread takes them out in order and sends each one, sleeping 10 ms
 * whenever the queue is empty.
 */
using System;
using System.Collections;
using System.Threading;

using PcapDotNet.Base;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;
using PcapDotNet.Core;

namespace BriroNia
{
    public class PacketSender
    {
        Thread _thread;

        LivePacketDevice _device;
        Queue _incoming_queue;
        PacketCommunicator _pcomm;

        #region accessor

        public LivePacketDevice Device
        {
            get { return _device; }
            set { _device = value; }
        }

        #endregion

        /// <summary>
        /// Nothing is sent until Begin starts the sending thread.
        /// </summary>
        public PacketSender(Queue queue, LivePacketDevice device, PacketCommunicator pcomm)
        {
            _incoming_queue = queue;
            _device = device;
            _pcomm = pcomm;
        }

        public void Begin()
        {
            _thread = new Thread(SendProc);
            _thread.IsBackground = true;
            _thread.Start();
        }

        void SendProc()
        {
            while (true)
            {
                if (_incoming_queue.Count > 0)
                {
                    Packet packet = (Packet)_incoming_queue.Dequeue();
                    _pcomm.SendPacket(packet);
                }
                else
                {
                    Thread.Sleep(10);
                }//~packet

            }//~while

        }//~SendProc

        /// <summary>
        /// Builds one frame from pkt's MACs, IPs, ports and msg. Fields left null or None
        /// (EtherType, header checksum, protocol, UDP checksum) are computed by PacketBuilder from
        /// the layers that follow. The IP identification is fixed at 123, the TTL at 100 and the
        /// type of service at 0 for every packet.
        /// </summary>
        public static Packet BuildUdpPacket(TFPacketData pkt)
        {
            EthernetLayer ethernetLayer =
                new EthernetLayer
                {
                    Source = pkt.source_mac,
                    Destination = pkt.dest_mac,
                    EtherType = EthernetType.None, // Will be filled automatically.
                };

            //2.layer
            IpV4Layer ip = new IpV4Layer();
            ip.Source = pkt.source_ip;
            ip.CurrentDestination = pkt.dest_ip;
            ip.Fragmentation = IpV4Fragmentation.None;
            ip.HeaderChecksum = null; // Will be filled automatically.
            ip.Identification = 123;
            ip.Options = IpV4Options.None;
            ip.Protocol = null; // Will be filled automatically.
            ip.Ttl = 100;
            ip.TypeOfService = 0;

            //3.layer
            UdpLayer udp = new UdpLayer();
            udp.SourcePort = pkt.source_port;
            udp.DestinationPort = pkt.dest_port;
            udp.Checksum = null; // Will be filled automatically.
            udp.CalculateChecksumValue = true;

            //payload
            PayloadLayer payload = new PayloadLayer
            {
                Data= new Datagram(pkt.msg),
            };

            PacketBuilder builder = new PacketBuilder(
                        ethernetLayer,
                        ip,
                        udp,
                        payload);

            // The timestamp only labels the built packet; it is not part of the frame bytes.
            return builder.Build(DateTime.Now);
        }


    }
}
