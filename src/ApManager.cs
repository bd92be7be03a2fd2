/*
 * Discovers and configures networked TX and RX units by sending and capturing raw
 * Ethernet/IPv4/UDP frames through Pcap.Net. Each outgoing request is built layer by layer,
 * addressed to device port 48689, filled with a payload from a CNETICF formatter and handed to
 * PCapManager.PCapComm. Captured replies go to ProcessDiscoveryPacket and ProcessSettingData,
 * which decode them with TFUnformatter and record units in the static collections slTx, slRx,
 * htTxSetting and htRxSetting. This class changes those collections only while holding gAVLock.
 * The Get* helpers turn raw setting bytes into display values, and most Update* helpers write one
 * setting through SetEEPROMData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;

using ProtocolHandler;

using PcapDotNet.Base;
using PcapDotNet.Core;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;


namespace BriroNia
{
    /// <summary>
    /// Every field and method is static, so the empty instance constructor adds nothing and all
    /// callers share one set of unit lists and one packet counter.
    /// </summary>
    public class APManager
    {
        /// <summary>
        /// Local UDP source ports, one per request kind: 48000 for the TX echo query, 48001 for the
        /// RX connected-table query, and 48002 and 48003 for TX and RX setting traffic. Every
        /// request goes to 48689, which is also the port the KMU check in ProcessDiscoveryPacket
        /// matches against.
        /// </summary>
        public const ushort QTX_LOCAL_PORT = 48000;
        public const ushort QRX_LOCAL_PORT = 48001;
        public const ushort QTX_SETTING_LOCAL_PORT = 48002;
        public const ushort QRX_SETTING_LOCAL_PORT = 48003;
        public const ushort AVK900_CMD_PORT = 48689;

        /// <summary>
        /// Values kept in AVInfo.status. UpdateStatus only ever sets STATUS_OFF, and AddToTxList
        /// sets STATUS_ON when it refreshes a TX entry that is already listed.
        /// </summary>
        public const string STATUS_ON = "1";
        public const string STATUS_OFF = "0";

        /// <summary>
        /// A DateTime tick is 100 ns, so 10,000,000 ticks make one second. UpdateStatus multiplies
        /// this by 15 to get its timeout.
        /// </summary>
        public const long TICKS_PER_SECOND = 10000000;
        public const string BROADCAST_MAC = "ff:ff:ff:ff:ff:ff";
        public const string BROADCAST_IP = "255.255.255.255";

        /// <summary>
        /// IPv4 Identification counter shared by every sender in this class. Being a ushort, it
        /// wraps from 65535 to 0 under C#'s default unchecked arithmetic. Most senders use the old
        /// value (post-increment), while SendSnapshot uses the new one.
        /// </summary>
        private static ushort packet_id = 0;

        public static SortedList slTx = new SortedList();
        public static SortedList slRx = new SortedList();

        /// <summary>
        /// Extra settings per unit, keyed by the source MAC string of the reply. ProcessSettingData
        /// adds an entry only for a MAC it has not seen before.
        /// </summary>
        public static Hashtable htTxSetting = new Hashtable();
        public static Hashtable htRxSetting = new Hashtable();

        /// <summary>
        /// Guards the four collections above, and every change this class makes to them sits
        /// between WaitOne and ReleaseMutex. A Mutex belongs to the thread that acquired it, so
        /// ReleaseMutex must run on that same thread.
        /// </summary>
        public static Mutex gAVLock = new Mutex();
        
        public APManager()
        {
        }

        /// <summary>
        /// Every value other than CNETICF.ID_RX, including unknown ids, yields "TX".
        /// </summary>
        public static string GetTypeString(int type_id)
        {
            if (type_id == CNETICF.ID_RX)
            {
                return "RX";
            }
            else
            {
                return "TX";
            }
        }

        /// <summary>
        /// With a new mac, the decoded entry is added as it is, keeping whatever status and ticks
        /// UnformatTx gave it. With a mac already listed, the passed entry is marked on, stamped
        /// with the current time and stored under its sort key.
        /// </summary>
        private static void AddToTxList(AVInfo tx_info)
        {
            gAVLock.WaitOne();
            if (slTx.Contains(tx_info.mac))
            {
                AVInfo old_info = (AVInfo)slTx[tx_info.mac];
                tx_info.status = STATUS_ON;
                tx_info.ticks = DateTime.Now.Ticks;
                slTx[tx_info.sort] = tx_info;
            }
            else
            {
                slTx.Add(tx_info.mac, tx_info);
            }
            gAVLock.ReleaseMutex();
        }

        /// <summary>
        /// Marks an entry off once more than 15 seconds have passed since its ticks; it never turns
        /// it back on. For example, ticks taken 16 s ago give a difference of 160,000,000, which is
        /// above 150,000,000, so status becomes "0". No lock is taken here.
        /// </summary>
        public static void UpdateStatus(ref AVInfo info)
        {
            if (DateTime.Now.Ticks - info.ticks > (TICKS_PER_SECOND * 15))
            {
                info.status = STATUS_OFF;
            }
        }

        /// <summary>
        /// Files a receiver into the bucket of the TX it reports, then deletes entries with the
        /// same ip from the other buckets. Only the buckets named by listed TX sort keys, plus "0"
        /// and "256", are searched. The whole method runs under gAVLock.
        /// </summary>
        private static void AddToRxList(AVInfo rx_info)
        {
            gAVLock.WaitOne();
            string target_index = "256";
            if (!rx_info.tx_ip.Equals("0.0.0.0"))
            {
                target_index = rx_info.tx_mac;
            }

            SortedList target_list;

            //add to target location
            if (slRx.Contains(target_index))
            {
                target_list = (SortedList)slRx[target_index];
                // An entry with the same rx_sort is replaced rather than added, because a
                // non-generic SortedList.Add throws on a duplicate key.
                if (target_list.ContainsKey(rx_info.rx_sort))
                {
                    target_list[rx_info.rx_sort] = rx_info;
                }
                else
                {
                    target_list.Add(rx_info.rx_sort, rx_info);
                }
                slRx[target_index] = target_list;
            }
            else
            {
                // The first receiver reported for this bucket creates it.
                target_list = new SortedList();
                target_list.Add(rx_info.rx_sort, rx_info);
                slRx.Add(target_index, target_list);
            }

            //remove from other location
            SortedList entry;
            // Walks the buckets named by each TX entry's sort key and skips the target bucket. The
            // non-generic SortedList indexer returns null for a missing key, which the null check
            // below handles.
            for (int i = 0; i < slTx.Count; i++)
            {
                AVInfo tx_info = (AVInfo)slTx.GetByIndex(i);
                if (target_index.Equals(tx_info.sort))
                {
                    continue;
                }
                entry = (SortedList)slRx[tx_info.sort];
                if (entry == null)
                {
                    continue;
                }
                for (int j = 0; j < entry.Count; j++)
                {
                    // Matching is by receiver ip. The loop stops after the first removal in each
                    // bucket, so it never reads an index that RemoveAt has just shifted.
                    if (((AVInfo)entry.GetByIndex(j)).ip.Equals(rx_info.ip))
                    {
                        entry.RemoveAt(j);
                        slRx[tx_info.sort] = entry;
                        break;
                    }
                }
            }
            // The "0" and "256" buckets are cleared separately, skipping whichever one is the
            // target.
            if (!target_index.Equals("0"))
            {
                entry = (SortedList)slRx["0"];
                if (entry != null)
                {
                    for (int j = 0; j < entry.Count; j++)
                    {
                        if (((AVInfo)entry.GetByIndex(j)).ip.Equals(rx_info.ip))
                        {
                            entry.RemoveAt(j);
                            slRx["0"] = entry;
                            break;
                        }
                    }
                }
            }
            if (!target_index.Equals("256"))
            {
                entry = (SortedList)slRx["256"];
                if (entry != null)
                {
                    for (int j = 0; j < entry.Count; j++)
                    {
                        if (((AVInfo)entry.GetByIndex(j)).ip.Equals(rx_info.ip))
                        {
                            entry.RemoveAt(j);
                            slRx["256"] = entry;
                            break;
                        }
                    }
                }
            }
            gAVLock.ReleaseMutex();
        }

        /// <summary>
        /// Integer division of 60 by the stored value: 1 gives 60, 2 gives 30 and 7 gives 8. A
        /// value of 0 throws DivideByZeroException.
        /// </summary>
        public static int GetFPS(byte v)
        {
            return (60 / v);
        }

        /// <summary>
        /// Codes 0 to 2 map to labels. Any other code returns null, while GetIR and GetMIC return
        /// String.Empty for codes they do not know.
        /// </summary>
        public static string GetConnMethod(byte v)
        {
            if (v == 0)
            {
                return "First Available";
            }
            else if (v == 1)
            {
                return "By Priority";
            }
            else if (v == 2)
            {
                return "Dedicated";
            }
            return null;
        }

        /// <summary>
        /// Codes 0 to 2 map to labels; any other code gives String.Empty.
        /// </summary>
        public static string GetIR(byte v)
        {
            if (v == 0)
            {
                return "Disabled";
            }
            else if (v == 1)
            {
                return "Internal";
            }
            else if (v == 2)
            {
                return "External";
            }
            return String.Empty;
        }

        /// <summary>
        /// Only 1 reads as AUTO; every other value, 0 included, reads as MANUAL.
        /// </summary>
        public static string GetRefreshMode(byte v)
        {
            if (v == 1)
            {
                return "AUTO";
            }
            else
            {
                return "MANUAL";
            }
        }

        /// <summary>
        /// Only 0 and 1 have labels; any other value gives String.Empty.
        /// </summary>
        public static string GetMIC(byte v)
        {
            if (v == 0)
            {
                return "MIC IN Disabled";
            }
            else if (v == 1)
            {
                return "MIC IN Enabled";
            }
            return String.Empty;
        }

        public static string GetHotKey(byte v)
        {
            // The key sits in bits 1 and 2, so the value is masked with 6 and shifted right by
            // one. For example, 0x05 gives 5 & 6 = 4, then 4 >> 1 = 2, which is "Alt+Alt". A key
            // of 3 returns String.Empty, and bit 0 is ignored.
            byte key = (byte)((v & 6) >> 1);
            if (key == 0)
            {
                return "Ctrl+Ctrl";
            }
            else if (key == 1)
            {
                return "Shift+Shift";
            }
            else if (key == 2)
            {
                return "Alt+Alt";
            }
            return String.Empty;
        }

        public static int GetBaudrate(byte v)
        {
            // Codes 0x00 to 0x06 map to 2400 through 115200. Any other code falls back to 9600,
            // the same result as code 0x02.
            switch (v)
            {
                case 0x00:
                    return 2400;
                case 0x01:
                    return 4800;
                case 0x02:
                    return 9600;
                case 0x03:
                    return 19200;
                case 0x04:
                    return 38400;
                case 0x05:
                    return 57600;
                case 0x06:
                    return 115200;
                default:
                    return 9600;
            }
        }

        /// <summary>
        /// Only 1 reads as unicast; any other value reads as multicast.
        /// </summary>
        public static string GetMultiUniString(byte is_unicast)
        {
            if (is_unicast == 1)
            {
                return "Unicast";
            }
            return "Multicast";
        }

        /// <summary>
        /// Values 0, 1 and 2 all read as HIGH, 3 reads as MID, and 4 and above read as LOW.
        /// </summary>
        public static string GetBandwidthString(byte v)
        {
            if (v <= 2)
            {
                return "HIGH";
            }
            else if (v == 3)
            {
                return "MID";
            }
            return "LOW";
        }

        /// <summary>
        /// Copies the Ethernet, IPv4 and UDP fields of a captured frame into TFPacketData, lets
        /// TFUnformatter.UnformatData decode the payload, and then uses product_id, command_type,
        /// op_code and msg. Product id "6301" takes the TX path and "6002" the RX path. is_av picks
        /// the AV echo checks or the KMU discover checks. The method returns true only after an
        /// entry is passed to AddToTxList or AddToRxList; every rejected packet returns false and
        /// leaves all lists unchanged.
        /// </summary>
        public static bool ProcessDiscoveryPacket(Packet p, bool is_av = true)
        {
            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = p.Ethernet.Source;
            packet_data.dest_mac = p.Ethernet.Destination;
            packet_data.source_ip = p.Ethernet.IpV4.Source;
            packet_data.dest_ip = p.Ethernet.IpV4.Destination;
            packet_data.source_port = p.Ethernet.IpV4.Udp.SourcePort;
            packet_data.dest_port = p.Ethernet.IpV4.Udp.DestinationPort;
            packet_data.payload = p.Ethernet.IpV4.Udp.Payload;

            // A payload that fails to decode stops here, before any list is touched.
            if (TFUnformatter.UnformatData(ref packet_data) == false)
            {
                return false;
            }

            if (packet_data.product_id.Equals("6301"))
            {
                if (is_av)
                {
                    if (packet_data.command_type != NET_PROTOCOL_CMDTYPE.CMDTYPE_TF630_TX ||
                        packet_data.op_code != NET_PROTOCOL_OPCODE.OPCODE_ECHOTEST)
                    {
                        return false;
                    }
                    // An AV TX reply must be an echo-test answer whose msg has at least 33 bytes
                    // before UnformatTx reads it.
                    if (packet_data.msg.Length < 33)
                    {
                        return false;
                    }
                }
                else //check for KMU
                {
                    // KMU announcements are accepted only when sent to a 255.x.x.x destination,
                    // such as the limited broadcast 255.255.255.255.
                    if (!packet_data.dest_ip.ToString().StartsWith("255."))
                    {
                        return false;
                    }
                    // The packet is rejected when the command type or the opcode differs from the
                    // KMU discover values.
                    if (packet_data.command_type != NET_PROTOCOL_CMDTYPE.CMDTYPE_TF6x0_OPERATION ||
                        packet_data.op_code != NET_PROTOCOL_OPCODE.OPCODE_TF6x0_DISCOVER_ANNOUNCE)
                    {
                        return false;
                    }
                    // The packet passes if either its source port or its destination port is
                    // 48689.
                    if ((packet_data.source_port != AVK900_CMD_PORT) && (packet_data.dest_port != AVK900_CMD_PORT))
                    {
                        return false;
                    }
                }
                AVInfo tx_info;
                if (is_av) //packet sent by av
                {
                    tx_info = TFUnformatter.UnformatTx(packet_data.msg);
                }
                else //packet sent by KMU
                {
                    // The KMU entry takes its ip from the IPv4 source address, while the AV path
                    // keeps whatever ip UnformatTx returned.
                    tx_info = TFUnformatter.UnformatTx_KMU(packet_data.msg);
                    tx_info.ip = packet_data.source_ip.ToString();
                }
                AddToTxList(tx_info);
            }
            else if (packet_data.product_id.Equals("6002"))
            {
                if (is_av)
                {
                    // An AV RX reply must be a connected-table answer. In KMU mode, RX packets get
                    // no command or opcode check, only the length check below.
                    if (packet_data.command_type != NET_PROTOCOL_CMDTYPE.CMDTYPE_TF600_RX ||
                        packet_data.op_code != NET_PROTOCOL_OPCODE.OPCODE_REQ_CONNECTEDTABLE)
                    {
                        return false;
                    }
                }
                // A msg shorter than 95 bytes is rejected before UnformatRx in both modes.
                if (packet_data.msg.Length < 95)
                {
                    return false;
                }
                AddToRxList(TFUnformatter.UnformatRx(packet_data.msg));
            }
            else
            {
                // Any other product id is ignored.
                return false;
            }
            return true;
        }

        public static void QueryTxList()
        {
            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = PCapManager.LocalNetInfo.ma_mac;
            packet_data.source_ip = PCapManager.LocalNetInfo.ipv4_ip;
            packet_data.dest_mac = new MacAddress(BROADCAST_MAC);
            packet_data.dest_ip = new IpV4Address(BROADCAST_IP);

            EthernetLayer ethernetLayer =
                new EthernetLayer
                {
                    Source = packet_data.source_mac,
                    Destination = packet_data.dest_mac,
                    EtherType = EthernetType.None // Will be filled automatically.
                };

            // Identification takes the shared packet_id and then advances it.
            IpV4Layer ipV4Layer =
                new IpV4Layer
                {
                    Source = packet_data.source_ip,
                    CurrentDestination = packet_data.dest_ip,
                    Fragmentation = IpV4Fragmentation.None,
                    HeaderChecksum = null, // Will be filled automatically.
                    Identification = packet_id++,
                    Options = IpV4Options.None,
                    Protocol = null, // Will be filled automatically.
                    Ttl = 100,
                    TypeOfService = 0,
                };

            UdpLayer udpLayer =
                new UdpLayer
                {
                    SourcePort = QTX_LOCAL_PORT,
                    DestinationPort = AVK900_CMD_PORT,
                    Checksum = null, // Will be filled automatically.
                    CalculateChecksumValue = true,
                };

            // FormatEchoData writes into the 256-byte buffer and returns the count of bytes used,
            // and only that many bytes go into the datagram.
            byte[] data = new byte[256];
            int data_len = CNETICF.FormatEchoData(ref data, CNETICF.ID_TX);
            PayloadLayer payloadLayer =
                new PayloadLayer
                {
                    Data = new Datagram(data, 0, data_len),
                };

            // Build stamps the frame with the current time. SendPacket then passes it to the
            // shared capture device held by PCapManager.
            Packet packet = new PacketBuilder(ethernetLayer, ipV4Layer, udpLayer, payloadLayer).Build(DateTime.Now);
            PCapManager.PCapComm.SendPacket(packet);
        }

        /// <summary>
        /// Builds the same broadcast frame as QueryTxList, but sends from local port 48001 with a
        /// connected-table request formatted for ID_RX.
        /// </summary>
        public static void QueryRxList()
        {
            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = PCapManager.LocalNetInfo.ma_mac;
            packet_data.source_ip = PCapManager.LocalNetInfo.ipv4_ip;
            packet_data.dest_mac = new MacAddress(BROADCAST_MAC);
            packet_data.dest_ip = new IpV4Address(BROADCAST_IP);

            EthernetLayer ethernetLayer =
                new EthernetLayer
                {
                    Source = packet_data.source_mac,
                    Destination = packet_data.dest_mac,
                    EtherType = EthernetType.None // Will be filled automatically.
                };

            IpV4Layer ipV4Layer =
                new IpV4Layer
                {
                    Source = packet_data.source_ip,
                    CurrentDestination = packet_data.dest_ip,
                    Fragmentation = IpV4Fragmentation.None,
                    HeaderChecksum = null, // Will be filled automatically.
                    Identification = packet_id++,
                    Options = IpV4Options.None,
                    Protocol = null, // Will be filled automatically.
                    Ttl = 100,
                    TypeOfService = 0,
                };

            UdpLayer udpLayer =
                new UdpLayer
                {
                    SourcePort = QRX_LOCAL_PORT,
                    DestinationPort = AVK900_CMD_PORT,
                    Checksum = null, // Will be filled automatically.
                    CalculateChecksumValue = true,
                };

            byte[] data = new byte[256];
            int data_len = CNETICF.FormatReqConnectedTableData(ref data, CNETICF.ID_RX);
            PayloadLayer payloadLayer =
                new PayloadLayer
                {
                    Data = new Datagram(data, 0, data_len),
                };

            Packet packet = new PacketBuilder(ethernetLayer, ipV4Layer, udpLayer, payloadLayer).Build(DateTime.Now);
            PCapManager.PCapComm.SendPacket(packet);
        }

        /// <summary>
        /// Broadcasts a request for len EEPROM bytes starting at offset, so it is not aimed at any
        /// one unit. The offset is written big-endian into bytes 0 and 1 and len into byte 2. For
        /// example, offset 0x1c8 (456) gives 0x01 and 0xc8. Offsets up to 65535 and lengths up to
        /// 255 fit; len 256 would be cast to 0.
        /// </summary>
        public static void GetEEPROMData(int type_id, int offset, int len)
        {
            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = PCapManager.LocalNetInfo.ma_mac;
            packet_data.source_ip = PCapManager.LocalNetInfo.ipv4_ip;
            packet_data.dest_mac = new MacAddress(BROADCAST_MAC);
            packet_data.dest_ip = new IpV4Address(BROADCAST_IP);

            EthernetLayer ethernetLayer =
                new EthernetLayer
                {
                    Source = packet_data.source_mac,
                    Destination = packet_data.dest_mac,
                    EtherType = EthernetType.None // Will be filled automatically.
                };

            // Setting traffic uses local port 48002 for TX and 48003 for every other type id.
            ushort src_port = QRX_SETTING_LOCAL_PORT;
            if (type_id == CNETICF.ID_TX)
            {
                src_port = QTX_SETTING_LOCAL_PORT;
            }

            IpV4Layer ipV4Layer =
                new IpV4Layer
                {
                    Source = packet_data.source_ip,
                    CurrentDestination = packet_data.dest_ip,
                    Fragmentation = IpV4Fragmentation.None,
                    HeaderChecksum = null, // Will be filled automatically.
                    Identification = packet_id++,
                    Options = IpV4Options.None,
                    Protocol = null, // Will be filled automatically.
                    Ttl = 100,
                    TypeOfService = 0,
                };

            UdpLayer udpLayer =
                new UdpLayer
                {
                    SourcePort = src_port,
                    DestinationPort = AVK900_CMD_PORT,
                    Checksum = null, // Will be filled automatically.
                    CalculateChecksumValue = true,
                };

            byte[] target_data = new byte[49];
            target_data[0] = (byte)(offset / 256);
            target_data[1] = (byte)(offset % 256);
            target_data[2] = (byte)len;

            byte[] data = new byte[256];
            // 49 is passed as the block length, and bytes 3 to 48 of the block stay zero.
            int data_len = CNETICF.FormatUpdateData(ref data, type_id, 49, target_data);
            PayloadLayer payloadLayer =
                new PayloadLayer
                {
                    Data = new Datagram(data, 0, data_len),
                };

            Packet packet = new PacketBuilder(ethernetLayer, ipV4Layer, udpLayer, payloadLayer).Build(DateTime.Now);
            PCapManager.PCapComm.SendPacket(packet);
        }

        /// <summary>
        /// Writes len bytes of data at EEPROM offset on one unit, sent unicast to info.mac and
        /// info.ip. It uses the same 3-byte offset and length header as GetEEPROMData, followed by
        /// the data. The 48-byte block leaves room for 45 data bytes; a larger len, or a data array
        /// shorter than len, makes Array.Copy throw before anything is sent. UpdateMask and the
        /// Update* helpers after it all go through here.
        /// </summary>
        public static void SetEEPROMData(AVInfo info, int offset, int len, byte[] data)
        {
            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = PCapManager.LocalNetInfo.ma_mac;
            packet_data.source_ip = PCapManager.LocalNetInfo.ipv4_ip;
            packet_data.dest_mac = new MacAddress(info.mac);
            packet_data.dest_ip = new IpV4Address(info.ip);


            EthernetLayer ethernetLayer =
                new EthernetLayer
                {
                    Source = packet_data.source_mac,
                    Destination = packet_data.dest_mac,
                    EtherType = EthernetType.None // Will be filled automatically.
                };

            ushort src_port = QRX_SETTING_LOCAL_PORT;
            if (info.type_id == CNETICF.ID_TX)
            {
                src_port = QTX_SETTING_LOCAL_PORT;
            }

            IpV4Layer ipV4Layer =
                new IpV4Layer
                {
                    Source = packet_data.source_ip,
                    CurrentDestination = packet_data.dest_ip,
                    Fragmentation = IpV4Fragmentation.None,
                    HeaderChecksum = null, // Will be filled automatically.
                    Identification = packet_id++,
                    Options = IpV4Options.None,
                    Protocol = null, // Will be filled automatically.
                    Ttl = 100,
                    TypeOfService = 0,
                };

            UdpLayer udpLayer =
                new UdpLayer
                {
                    SourcePort = src_port,
                    DestinationPort = AVK900_CMD_PORT,
                    Checksum = null, // Will be filled automatically.
                    CalculateChecksumValue = true,
                };

            byte[] target_data = new byte[48];
            target_data[0] = (byte)(offset / 256);
            target_data[1] = (byte)(offset % 256);
            target_data[2] = (byte)len;
            Array.Copy(data, 0, target_data, 3, len);

            byte[] senddata = new byte[256];
            // 0x2f is passed as the block length whatever len is, and the unused tail of the block
            // stays zero.
            int data_len = CNETICF.FormatUpdateData(ref senddata, info.type_id, 0x2f, target_data);
            PayloadLayer payloadLayer =
                new PayloadLayer
                {
                    Data = new Datagram(senddata, 0, data_len),
                };

            Packet packet = new PacketBuilder(ethernetLayer, ipV4Layer, udpLayer, payloadLayer).Build(DateTime.Now);
            PCapManager.PCapComm.SendPacket(packet);
        }

        public static void QueryAllSettingData(int type_id)
        {
            // Reads bytes 0 through 254: offset 0 with length 255, the largest length the header
            // byte can hold.
            GetEEPROMData(type_id, 0, 255);
        }

        /// <summary>
        /// Sends info.name as a 15-byte block directly to the unit. Unlike SetEEPROMData, no offset
        /// header is built here; FormatUpdateData receives only the block length 15.
        /// </summary>
        public static void UpdateMachineName(AVInfo info)
        {
            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = PCapManager.LocalNetInfo.ma_mac;
            packet_data.source_ip = PCapManager.LocalNetInfo.ipv4_ip;
            packet_data.dest_mac = new MacAddress(info.mac);
            packet_data.dest_ip = new IpV4Address(info.ip);


            EthernetLayer ethernetLayer =
                new EthernetLayer
                {
                    Source = packet_data.source_mac,
                    Destination = packet_data.dest_mac,
                    EtherType = EthernetType.None // Will be filled automatically.
                };

            ushort local_port = QRX_SETTING_LOCAL_PORT;
            if (info.type_id == CNETICF.ID_TX)
            {
                local_port = QTX_SETTING_LOCAL_PORT;
            }

            IpV4Layer ipV4Layer =
                new IpV4Layer
                {
                    Source = packet_data.source_ip,
                    CurrentDestination = packet_data.dest_ip,
                    Fragmentation = IpV4Fragmentation.None,
                    HeaderChecksum = null, // Will be filled automatically.
                    Identification = packet_id++,
                    Options = IpV4Options.None,
                    Protocol = null, // Will be filled automatically.
                    Ttl = 100,
                    TypeOfService = 0,
                };

            UdpLayer udpLayer =
                new UdpLayer
                {
                    SourcePort = local_port,
                    DestinationPort = AVK900_CMD_PORT,
                    Checksum = null, // Will be filled automatically.
                    CalculateChecksumValue = true,
                };

            // The name block is 15 bytes including the terminating zero, so a longer name is cut
            // to its first 14 bytes.
            byte[] data = new byte[15];
            // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on .NET
            // Core, so a non-ASCII character can take several bytes and the 14-byte cut may split
            // it. For example, a 20-byte name keeps bytes 0 to 13 with data[14] = 0, and a 5-byte
            // name keeps 5 bytes with data[5] = 0 and the rest still zero.
            byte[] namedata = Encoding.Default.GetBytes(info.name);
            int name_len = Math.Min(namedata.Length, 14);
            Array.Copy(namedata, data, name_len);
            data[name_len] = 0;

            byte[] senddata = new byte[256];
            int data_len = CNETICF.FormatUpdateData(ref senddata, info.type_id, 15, data);
            PayloadLayer payloadLayer =
                new PayloadLayer
                {
                    Data = new Datagram(senddata, 0, data_len),
                };

            Packet packet = new PacketBuilder(ethernetLayer, ipV4Layer, udpLayer, payloadLayer).Build(DateTime.Now);
            PCapManager.PCapComm.SendPacket(packet);
        }

        /// <summary>
        /// Sends new_ip as a 4-byte block to the unit at its current info.ip. A string that does
        /// not parse returns silently with nothing sent. An IPv6 string also parses, and only the
        /// first 4 of its 16 bytes are copied.
        /// </summary>
        public static void UpdateMachineIP(AVInfo info, string new_ip)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(new_ip, out ip))
            {
                return;
            }

            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = PCapManager.LocalNetInfo.ma_mac;
            packet_data.source_ip = PCapManager.LocalNetInfo.ipv4_ip;
            packet_data.dest_mac = new MacAddress(info.mac);
            packet_data.dest_ip = new IpV4Address(info.ip);


            EthernetLayer ethernetLayer =
                new EthernetLayer
                {
                    Source = packet_data.source_mac,
                    Destination = packet_data.dest_mac,
                    EtherType = EthernetType.None // Will be filled automatically.
                };

            ushort local_port = QRX_SETTING_LOCAL_PORT;
            if (info.type_id == CNETICF.ID_TX)
            {
                local_port = QTX_SETTING_LOCAL_PORT;
            }

            IpV4Layer ipV4Layer =
                new IpV4Layer
                {
                    Source = packet_data.source_ip,
                    CurrentDestination = packet_data.dest_ip,
                    Fragmentation = IpV4Fragmentation.None,
                    HeaderChecksum = null, // Will be filled automatically.
                    Identification = packet_id++,
                    Options = IpV4Options.None,
                    Protocol = null, // Will be filled automatically.
                    Ttl = 100,
                    TypeOfService = 0,
                };

            UdpLayer udpLayer =
                new UdpLayer
                {
                    SourcePort = local_port,
                    DestinationPort = AVK900_CMD_PORT,
                    Checksum = null, // Will be filled automatically.
                    CalculateChecksumValue = true,
                };

            byte[] data = new byte[4];
            Array.Copy(ip.GetAddressBytes(), data, 4);

            byte[] senddata = new byte[256];
            int data_len = CNETICF.FormatUpdateData(ref senddata, info.type_id, 4, data);
            PayloadLayer payloadLayer =
                new PayloadLayer
                {
                    Data = new Datagram(senddata, 0, data_len),
                };

            Packet packet = new PacketBuilder(ethernetLayer, ipV4Layer, udpLayer, payloadLayer).Build(DateTime.Now);
            PCapManager.PCapComm.SendPacket(packet);
        }

        /// <summary>
        /// Sends a 255-byte all-zero block with length 255 to one unit. The send buffer is 512
        /// bytes here, because 256 would leave at most one byte for anything FormatUpdateData adds
        /// around the block.
        /// </summary>
        public static void DoReboot(AVInfo info)
        {
            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = PCapManager.LocalNetInfo.ma_mac;
            packet_data.source_ip = PCapManager.LocalNetInfo.ipv4_ip;
            packet_data.dest_mac = new MacAddress(info.mac);
            packet_data.dest_ip = new IpV4Address(info.ip);


            EthernetLayer ethernetLayer =
                new EthernetLayer
                {
                    Source = packet_data.source_mac,
                    Destination = packet_data.dest_mac,
                    EtherType = EthernetType.None // Will be filled automatically.
                };

            ushort local_port = QRX_SETTING_LOCAL_PORT;
            if (info.type_id == CNETICF.ID_TX)
            {
                local_port = QTX_SETTING_LOCAL_PORT;
            }

            IpV4Layer ipV4Layer =
                new IpV4Layer
                {
                    Source = packet_data.source_ip,
                    CurrentDestination = packet_data.dest_ip,
                    Fragmentation = IpV4Fragmentation.None,
                    HeaderChecksum = null, // Will be filled automatically.
                    Identification = packet_id++,
                    Options = IpV4Options.None,
                    Protocol = null, // Will be filled automatically.
                    Ttl = 100,
                    TypeOfService = 0,
                };

            UdpLayer udpLayer =
                new UdpLayer
                {
                    SourcePort = local_port,
                    DestinationPort = AVK900_CMD_PORT,
                    Checksum = null, // Will be filled automatically.
                    CalculateChecksumValue = true,
                };

            byte[] data = new byte[255];
            byte[] senddata = new byte[512];
            int data_len = CNETICF.FormatUpdateData(ref senddata, info.type_id, 255, data);
            PayloadLayer payloadLayer =
                new PayloadLayer
                {
                    Data = new Datagram(senddata, 0, data_len),
                };

            Packet packet = new PacketBuilder(ethernetLayer, ipV4Layer, udpLayer, payloadLayer).Build(DateTime.Now);
            PCapManager.PCapComm.SendPacket(packet);
        }

        public static void UpdateMask(AVInfo info, string mask)
        {
            IPAddress ip = IPAddress.Parse(mask);
            byte[] target_data = ip.GetAddressBytes();
            SetEEPROMData(info, 0x10, 4, target_data);
        }

        /// <summary>
        /// Works the same way as UpdateMask but writes at offset 0x0c. A bad string throws
        /// FormatException before anything is sent.
        /// </summary>
        public static void UpdateGW(AVInfo info, string gw)
        {
            IPAddress ip = IPAddress.Parse(gw);
            byte[] target_data = ip.GetAddressBytes();
            SetEEPROMData(info, 0x0c, 4, target_data);
        }

        /// <summary>
        /// Parses aim as a decimal number. A value outside 0 to 255 throws OverflowException and
        /// non-digits throw FormatException. Only one byte is written at 0xec, and the array's
        /// second byte is never sent.
        /// </summary>
        public static void UpdateAIM(AVInfo info, string aim)
        {
            byte[] target_data = new byte[2];
            target_data[0] = Convert.ToByte(aim, 10);
            SetEEPROMData(info, 0xec, 1, target_data);
        }

        /// <summary>
        /// Writes at 0x1c8 the method byte followed by TX addresses. Method 0 sends only that byte
        /// (len 1). Method 1 adds tx_ip_1 and tx_ip_2 (len 9). Any other value, 2 included, adds
        /// only tx_ip_1 (len 5). The addresses are read only when needed, so both may be null for
        /// method 0.
        /// </summary>
        public static void UpdateConnMethod(AVInfo info,
            byte conn_method,
            IPAddress tx_ip_1,
            IPAddress tx_ip_2)
        {
            byte[] target_data = new byte[48];
            int pos = 0;
            target_data[pos] = conn_method; //0
            pos++;
            if (conn_method != 0)
            {
                Array.Copy(tx_ip_1.GetAddressBytes(), 0, target_data, pos, 4);
                pos += 4;
                if (conn_method == 1)
                {
                    Array.Copy(tx_ip_2.GetAddressBytes(), 0, target_data, pos, 4);
                    pos += 4;
                }
            }
            SetEEPROMData(info, 0x1c8, pos, target_data);
        }

        /// <summary>
        /// Stores refresh_mode unchanged as one byte at 0x2e.
        /// </summary>
        public static void UpdateRefreshMode(AVInfo info, byte refresh_mode)
        {
            byte[] target_data = new byte[48];
            target_data[0] = refresh_mode;
            SetEEPROMData(info, 0x2e, 1, target_data);
        }

        public static void UpdateHotkey(AVInfo info, byte hotkey)
        {
            byte[] target_data = new byte[48];
            // Bit 0 is always set before the write, so hotkey 4 is sent as 5 and 5 stays 5.
            target_data[0] = (byte)(hotkey | 0x1);
            SetEEPROMData(info, 0x2a, 1, target_data);
        }

        /// <summary>
        /// Each of these helpers writes its byte unchanged at its own offset: 0xdb, 0xdf, 0x1f,
        /// 0xd3, 0xf8 and 0xf7. No range check is made.
        /// </summary>
        public static void UpdateIR(AVInfo info, byte ir_in)
        {
            byte[] target_data = new byte[48];
            target_data[0] = ir_in;
            SetEEPROMData(info, 0xdb, 1, target_data);
        }

        public static void UpdateMIC(AVInfo info, byte mic_in)
        {
            byte[] target_data = new byte[48];
            target_data[0] = mic_in;
            SetEEPROMData(info, 0xdf, 1, target_data);
        }

        public static void UpdateMultiUni(AVInfo info, byte is_unicast)
        {
            byte[] target_data = new byte[48];
            target_data[0] = is_unicast;
            SetEEPROMData(info, 0x1f, 1, target_data);
        }

        public static void UpdateBandwidth(AVInfo info, byte bandwidth)
        {
            byte[] target_data = new byte[48];
            target_data[0] = bandwidth;
            SetEEPROMData(info, 0xd3, 1, target_data);
        }

        public static void UpdateBaudrate(AVInfo info, byte baudrate)
        {
            byte[] target_data = new byte[48];
            target_data[0] = baudrate;
            SetEEPROMData(info, 0xf8, 1, target_data);
        }

        public static void UpdateFPS(AVInfo info, byte fps)
        {
            byte[] target_data = new byte[48];
            target_data[0] = fps;
            SetEEPROMData(info, 0xf7, 1, target_data);
        }

        /// <summary>
        /// Decodes a captured settings reply. Product id "6301" goes to htTxSetting and "6002" to
        /// htRxSetting, each entry filled from msg by ExtractExtraSetting. It returns the MAC only
        /// when it adds a new entry. It returns String.Empty when decoding fails, when the product
        /// id is any other value, or when the MAC is already stored, so a later reply never
        /// replaces the first one.
        /// </summary>
        public static string ProcessSettingData(Packet p)
        {
            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = p.Ethernet.Source;
            packet_data.dest_mac = p.Ethernet.Destination;
            packet_data.source_ip = p.Ethernet.IpV4.Source;
            packet_data.dest_ip = p.Ethernet.IpV4.Destination;
            packet_data.source_port = p.Ethernet.IpV4.Udp.SourcePort;
            packet_data.dest_port = p.Ethernet.IpV4.Udp.DestinationPort;
            packet_data.payload = p.Ethernet.IpV4.Udp.Payload;

            if (TFUnformatter.UnformatData(ref packet_data) == false)
            {
                return String.Empty;
            }
            
            string ip = packet_data.source_ip.ToString();
            string mac = packet_data.source_mac.ToString();
            // This value only satisfies definite assignment; each branch that stores a setting
            // builds a fresh one.
            AVExtraSetting setting = new AVExtraSetting(0);
            bool do_update = false;
            // The Contains check and the Add share one lock, so two threads cannot both add the
            // same MAC; Hashtable.Add would throw on the second attempt.
            gAVLock.WaitOne();
            if (packet_data.product_id.Equals("6301"))
            {
                if (htTxSetting.Contains(mac) == false)
                {
                    setting = new AVExtraSetting(0);
                    setting.type_id = CNETICF.ID_TX;
                    setting.ip = ip;
                    setting.mac = mac;
                    TFUnformatter.ExtractExtraSetting(CNETICF.ID_TX, packet_data.msg, ref setting);
                    htTxSetting.Add(mac, setting);
                    do_update = true;
                }
            }
            else if (packet_data.product_id.Equals("6002"))
            {
                if (htRxSetting.Contains(mac) == false)
                {
                    setting = new AVExtraSetting(0);
                    setting.type_id = CNETICF.ID_RX;
                    setting.ip = ip;
                    setting.mac = mac;
                    TFUnformatter.ExtractExtraSetting(CNETICF.ID_RX, packet_data.msg, ref setting);
                    htRxSetting.Add(mac, setting);
                    do_update = true;
                }
            }
            gAVLock.ReleaseMutex();

            if (do_update)
            {
                return mac;
            }

            return String.Empty;
        }
        
        /// <summary>
        /// Wraps the unit's ip and mac in a NetInfo and uses the overload below.
        /// </summary>
        public static void SendSnapshot(AVInfo targetInfo, int second, int count)
        {
            NetInfo ni = new NetInfo(targetInfo.ip, targetInfo.mac);
            SendSnapshot(ni, second, count);
        }

        /// <summary>
        /// Sends a 20-byte snapshot command unicast from fixed local port 7777. The payload is a
        /// 4-byte tag, then fixed bytes at 4 to 7 and 10 to 17, a 16-bit sequence id at 8 and 9,
        /// and second and count at 18 and 19. second and count are cast to byte, so 300 becomes 44.
        /// </summary>
        public static void SendSnapshot(NetInfo targetInfo, int second, int count)
        {
            TFPacketData packet_data = new TFPacketData();
            packet_data.source_mac = PCapManager.LocalNetInfo.ma_mac;
            packet_data.source_ip = PCapManager.LocalNetInfo.ipv4_ip;
            packet_data.dest_mac = new MacAddress(targetInfo.mac);
            packet_data.dest_ip = new IpV4Address(targetInfo.ip);

            EthernetLayer ethernetLayer =
                new EthernetLayer
                {
                    Source = packet_data.source_mac,
                    Destination = packet_data.dest_mac,
                    EtherType = EthernetType.None // Will be filled automatically.
                };

            IpV4Layer ipV4Layer =
                new IpV4Layer
                {
                    Source = packet_data.source_ip,
                    CurrentDestination = packet_data.dest_ip,
                    Fragmentation = IpV4Fragmentation.None,
                    HeaderChecksum = null, // Will be filled automatically.
                    Identification = ++packet_id,
                    Options = IpV4Options.None,
                    Protocol = null, // Will be filled automatically.
                    Ttl = 100,
                    TypeOfService = 0,
                };

            UdpLayer udpLayer =
                new UdpLayer
                {
                    SourcePort = 7777,
                    DestinationPort = AVK900_CMD_PORT,
                    Checksum = null, // Will be filled automatically.
                    CalculateChecksumValue = true,
                };

            byte[] data = new byte[20];
            Array.Copy(Encoding.Default.GetBytes("AV9z"), data, 4);
            data[4] = 0xff;
            data[5] = 0xff;
            data[6] = 0x00;
            data[7] = 0x00;
            data[10] = 0x00;
            data[11] = 0x03;
            data[12] = 0x00;
            data[13] = 0x06;
            data[14] = 0x1e;
            data[15] = 0x61;
            data[16] = 0x00;
            data[17] = 0xf0;
            data[18] = (byte)second;
            data[19] = (byte)count;

            // The shared sequence id is advanced, and an increment that lands on 65535 is replaced
            // by 1, so 65535 is never sent; for example, 65534 is followed by 1. mxSequence is
            // held until both sends are done, so another sender using the same mutex cannot take
            // the next id in between.
            AV950.mxSequence.WaitOne();
            AV950.SequenceID++;
            if (AV950.SequenceID == ushort.MaxValue)
            {
                AV950.SequenceID = 1;
            }
            // The id is written big-endian; for example, 300 gives 0x01 and 0x2c.
            data[8] = (byte)(AV950.SequenceID / 256);
            data[9] = (byte)(AV950.SequenceID % 256);
            PayloadLayer payloadLayer =
                new PayloadLayer
                {
                    Data = new Datagram(data, 0, data.Length),
                };

            Packet packet = new PacketBuilder(ethernetLayer, ipV4Layer, udpLayer, payloadLayer).Build(DateTime.Now);
            PCapManager.PCapComm.SendPacket(packet);
            // The same frame, with the same sequence id, goes out twice 5 ms apart. The sleep
            // happens while mxSequence is held, so other senders wait for it too.
            Thread.Sleep(5);
            PCapManager.PCapComm.SendPacket(packet);
            AV950.mxSequence.ReleaseMutex();
        }
    }
}
