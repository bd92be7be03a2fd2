/*
 * Captures packets from a PcapDotNet communicator on a background thread and hands UDP datagrams
 * to registered PacketGrepper subscriptions. The thread starts in the constructor but idles until
 * SetStartCapture(true). It then drops datagrams that use ports 2065 to 2068 or come from the
 * local address in PCapManager.LocalNetInfo. Every remaining datagram is run past each grepper's
 * host and port filters in the order the greppers were added with AddGrepper, so one packet can
 * reach several of them.
 */
using System;
using System.Collections;
using System.Threading;
using System.Linq;
using System.Net;

using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Ip;
using PcapDotNet.Packets.Transport;

using PcapDotNet.Core;
using System.IO;

namespace BriroNia
{
    public delegate void PacketProcessDelegate(Packet packet);

    public class PacketReceiver
    {
        //thread
        Thread _thread;

        //fields
        Hashtable _htGrepTable;
        PacketCommunicator _pcomm;
        LivePacketDevice _device;

        ArrayList _alGrepperList;

        bool _start = false;

        #region accessor
        public LivePacketDevice Device
        {
            get { return _device; }
            set { _device = value; }
        }
        /// <summary>
        /// Read by the capture thread before each receive, so clearing it pauses capture once the
        /// current receive returns.
        /// </summary>
        public void SetStartCapture(bool set_start)
        {
            _start = set_start;
        }
        public bool GetStartCapture()
        {
            return _start;
        }
        #endregion

        public PacketReceiver(LivePacketDevice device, PacketCommunicator pcomm)
        {
            _device = device;
            _pcomm = pcomm;
            
            //init
            init();

            _thread = new Thread(RecvProc);
            _thread.IsBackground = true;
            _thread.Start();
        }

        void ToLog(string msg)
        {
            System.IO.File.AppendAllText(@"d:\log", msg);
        }

        public void AddGrepper(PacketGrepper pg)
        {
            _alGrepperList.Add(pg);
        }

        void AddGrepperx(PacketGrepper pg) {
            //ip filters

            IPAddress[] tmp_host_filter_array = pg.HostsToFilter.ToArray();
            foreach (IPAddress ipa in tmp_host_filter_array) {
                uint key_val = (uint)System.Net.IPAddress.HostToNetworkOrder((int)ipa.Address);
                if (_htGrepTable.Contains(key_val)) {
                    ArrayList al = (ArrayList)_htGrepTable[key_val];
                    if (!al.Contains(pg.PacketHandler))
                        al.Add(pg.PacketHandler);
                }
                else {
                    ArrayList al = new ArrayList();
                    al.Add(pg.PacketHandler);
                    _htGrepTable[key_val] = al;
                }

            }
            //port filters
            ushort[] tmp_port_filter_array = pg.PortsToFilter.ToArray();
            foreach (ushort port in tmp_port_filter_array) {
                if (_htGrepTable.Contains(port)) {
                    ArrayList al = (ArrayList)_htGrepTable[port];
                    if (!al.Contains(pg.PacketHandler))
                        al.Add(pg.PacketHandler);
                }
                else {
                    ArrayList al = new ArrayList();
                    al.Add(pg.PacketHandler);
                    _htGrepTable[port] = al;
                }

            }//~port filter section
        }//~Addgrepper

        void init()
        {
            _htGrepTable = new Hashtable();

            _alGrepperList = new ArrayList();

        }//~init

        int ProcessFilterPacket(Packet packet)
        {
            //check filter
            UInt32 source_addr=packet.Ethernet.IpV4.Source.ToValue();
            UInt32 dest_addr=packet.Ethernet.IpV4.Destination.ToValue();

            UInt16 sp = packet.Ethernet.IpV4.Udp.SourcePort;
            UInt16 dp = packet.Ethernet.IpV4.Udp.DestinationPort;

            for (int j = 0; j < _alGrepperList.Count; j++) {
                PacketGrepper grepper = (PacketGrepper)_alGrepperList[j];
                IPAddress[] tmp_host_filter_array = grepper.HostsToFilter.ToArray();
                ushort[] tmp_port_filter_array=grepper.PortsToFilter.ToArray();

                // A grepper with no hosts and no ports is skipped rather than treated as
                // match-all.
                if (tmp_host_filter_array.Length == 0 && tmp_port_filter_array.Length == 0)
                    continue;

                PacketProcessDelegate handler = grepper.PacketHandler;

                //check host filters
                bool host_check = false;
                // An empty host list accepts any address; otherwise the packet's source or
                // destination must equal one listed host.
                if (tmp_host_filter_array.Length==0)
                    host_check = true;
                for (int i = 0; i < tmp_host_filter_array.Length; i++) {
                    uint bound_host = (uint)System.Net.IPAddress.HostToNetworkOrder((int)tmp_host_filter_array[i].Address);
                    if (bound_host == source_addr || bound_host == dest_addr) {
                        host_check= true;
                        break;
                    }
                }

                //check port filters
                bool port_check = false;
                // Ports work the same way: an empty list accepts all, otherwise the source or
                // destination UDP port must be listed.
                if (tmp_port_filter_array.Length==0)
                    port_check = true;
                for (int i = 0; i < tmp_port_filter_array.Length; i++) {
                    ushort bound_port = tmp_port_filter_array[i];
                    if (bound_port == sp || bound_port == dp)
                    {
                        port_check = true;
                        break;
                    }
                }

                // The handler takes precedence: a packet is queued only for a grepper whose
                // handler is null.
                if (host_check && port_check)
                {
                    if (handler != null)
                        handler(packet);
                    else
                        grepper.RecvQueue.Enqueue(packet);
                }


            }

            return 1;
        }//~ProcessFilterPacket

        void RecvProc()
        {
            // Checks the start flag every 500 ms while capture is off, so turning it on can take
            // up to half a second to show.
            while (true)
            {
                if (!_start)
                {
                    Thread.Sleep(500);
                    continue;
                }
                Packet packet;
                var result=_pcomm.ReceivePacket(out packet);
                // Results other than Ok, such as a read timeout, are ignored and the loop receives
                // again.
                if (result != PacketCommunicatorReceiveResult.Ok)
                {
                    continue;
                }

                if (packet.Ethernet.IpV4.Udp != null)
                {
                    // Traffic on UDP ports 2065 through 2068, in either direction, is dropped
                    // before any grepper sees it.
                    if((packet.Ethernet.IpV4.Udp.DestinationPort>=2065 && packet.Ethernet.IpV4.Udp.DestinationPort <= 2068) ||
                        (packet.Ethernet.IpV4.Udp.SourcePort>=2065 && packet.Ethernet.IpV4.Udp.SourcePort <=2068))
                    {
                        continue;
                    }
                    // Drops datagrams sent from this machine's own address, so greppers see only
                    // traffic from other hosts; PCapManager.LocalNetInfo must be set before
                    // capture is started.
                    if(packet.Ethernet.IpV4.Source.ToValue()==
                        PCapManager.LocalNetInfo.ipv4_ip.ToValue())
                    {
                        continue;
                    }
                    ProcessFilterPacket(packet);
                }

            }//~thread loop
        }//~RecvProc
    }//~Packet Receiver
}
