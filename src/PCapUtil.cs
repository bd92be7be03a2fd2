/*
 * Chooses a local capture interface, opens it with Pcap.Net in promiscuous mode with a BPF filter,
 * and keeps the result in PCapManager's static fields. The local address details go into
 * LocalNetInfo alongside them. InitPCapDevice does both steps from an interface name, IP and MAC
 * text. GetIFDevByIP, InitLocalNetInfo and OpenIf offer the same steps separately: find a device
 * by IP, fill LocalNetInfo from it, and open it with a given filter. NetInfo holds one IP/MAC pair
 * in several forms, and AVInfo is a per-device record whose role queries read bytes at fixed
 * offsets of rawData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PcapDotNet.Base;
using PcapDotNet.Core;
using PcapDotNet.Core.Extensions;
using PcapDotNet.Packets;
using System.Net;
using System.Net.NetworkInformation;

using System.Text;

using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;

/// <summary>
/// CCDEN6 범용
/// </summary>
namespace BriroNia
{
    /// <summary>
    /// 주어진 IP 를 가지는 인터페이스를 구분하는 클래스입니다.
    /// </summary>
    public class PCapManager
    {
        /// <summary>
        /// CCDEN6 명령 수신에 사용할 인터페이스 입니다.
        /// </summary>
        public static PacketDevice PCapDevice;
        /// <summary>
        /// 명령 수신에 사용할 인터페이스를 식별
        /// </summary>
        public static PacketCommunicator PCapComm;
        /// <summary>
        /// CCDEN6 명령 수신을 수행하는 쓰레드 입니다.
        /// </summary>
        public static PacketReceiver PacketReceiverMain;

        /// <summary>
        /// Shared by every PCapManager method. It is built through NetInfo(int), so bs_mac is
        /// already a six-byte array when the MAC loops write into it.
        /// </summary>
        public static NetInfo LocalNetInfo = new NetInfo(0);

        #region Initialize PCap Device

        /// <summary>
        /// Fills LocalNetInfo before looking for a device, so it is updated even when no interface
        /// matches and the method returns false. In that case PCapDevice and PCapComm keep their
        /// earlier values. IPAddress.Parse throws on malformed IP text.
        /// </summary>
        public static bool InitPCapDevice(String ifname, String local_ip, String local_mac)
        {
            LocalNetInfo.s_ip = local_ip;
            LocalNetInfo.s_mac = local_mac;
            IPAddress ipAddr = IPAddress.Parse(local_ip);

            LocalNetInfo.ipa_ip = ipAddr;
            LocalNetInfo.bs_ip = ipAddr.GetAddressBytes();
            LocalNetInfo.ipv4_ip = new IpV4Address(local_ip);

            MacAddress macAddr = new MacAddress(local_mac);
            LocalNetInfo.ma_mac = macAddr;

            // BitConverter gives the numeric MAC's bytes in machine order. On a little-endian
            // machine the loop reverses the low six bytes. For 00:11:22:33:44:55, bt[0] is 0x55
            // and bt[5] is 0x00, so bs_mac ends up as 00 11 22 33 44 55 in written order.
            ulong macValue = macAddr.ToValue();
            byte[] bt = System.BitConverter.GetBytes(macValue);

            for (int i = 5; i >= 0; i--)
            {
                LocalNetInfo.bs_mac[5 - i] = bt[i];
            }

            IList<LivePacketDevice> allDevices = LivePacketDevice.AllLocalMachine;
            bool fetched = false;

            for (int i = 0; i < allDevices.Count; ++i)
            {


                // Substring match on the device name, and the first match wins. With an empty
                // ifname, IndexOf returns 0 and the first device is taken.
                if (allDevices[i].Name.IndexOf(ifname)< 0)
                {
                    continue;
                }
                PCapDevice = allDevices[i];
                // Snapshot length 65536 bytes, promiscuous mode, and a 1000 ms read timeout.
                PCapComm = PCapDevice.Open(65536, PacketDeviceOpenAttributes.Promiscuous, 1000);

                // Keeps UDP traffic but drops packets whose source or destination port is 2065,
                // 2066, 2067 or 2068. The filter object can be disposed once it is set.
                using (BerkeleyPacketFilter filter = PCapComm.CreateFilter("udp and port not 2067 and port not 2068 and port not 2066 and port not 2065"))
                { PCapComm.SetFilter(filter); }
                fetched = true;
                break;
            }

            return fetched;
        }

        /// <summary>
        /// Replaces PCapComm with a fresh promiscuous handle on dev but leaves PCapDevice as it
        /// was. filterString must be valid BPF syntax for CreateFilter to succeed.
        /// </summary>
        public static void OpenIf(PacketDevice dev, String filterString)
        {
            PCapComm = dev.Open(65536, PacketDeviceOpenAttributes.Promiscuous, 1000);

            using (BerkeleyPacketFilter filter = PCapComm.CreateFilter(filterString))
            { PCapComm.SetFilter(filter); }         
        }
        /// <summary>
        /// Takes the MAC from the device itself rather than from the caller. dev must be a
        /// LivePacketDevice, or the cast throws InvalidCastException. bs_mac is filled with the
        /// same byte reversal as in InitPCapDevice.
        /// </summary>
        public static void InitLocalNetInfo(String ip, PacketDevice dev)
        {
            LocalNetInfo.s_ip = ip;
            IPAddress ipAddr = IPAddress.Parse(ip);

            LocalNetInfo.ipa_ip = ipAddr;
            LocalNetInfo.bs_ip = ipAddr.GetAddressBytes();
            LocalNetInfo.ipv4_ip = new IpV4Address(ip);

            LivePacketDevice curDevice = (LivePacketDevice)dev;

            LocalNetInfo.ma_mac = curDevice.GetMacAddress();
            LocalNetInfo.s_mac = LocalNetInfo.ma_mac.ToString();

            UInt64 valMac = LocalNetInfo.ma_mac.ToValue();
            byte[] bs = BitConverter.GetBytes(valMac);

            for (int i = 5; i >= 0; i--)
            {
                LocalNetInfo.bs_mac[5 - i] = bs[i];
            }
        }
        public static LivePacketDevice GetIFDevByIP(String ip)
        {
            IList<LivePacketDevice> allDevices = LivePacketDevice.AllLocalMachine;
            
            for(int i = 0; i != allDevices.Count();++i)
            {
                foreach (DeviceAddress addr in allDevices[i].Addresses)
                {
                    String curip = addr.Address.ToString();
                    // The address text carries its family in front, as "Internet 127.0.0.1".
                    if (curip.EndsWith(" " + ip))
                    {
                        return allDevices[i];
                    }
                }
            }

            return null;
        }
        #endregion

    }
    /// <summary>
    /// Holds one address pair as text, as raw bytes, and as .NET and Pcap.Net types. The ip and mac
    /// properties are read-only views of s_ip and s_mac.
    /// </summary>
    public class NetInfo
    {
        public String s_ip;
        public String s_mac;
        public byte[] bs_ip;
        public byte[] bs_mac;
        public MacAddress ma_mac;
        public IPAddress ipa_ip;
        public IpV4Address ipv4_ip;

        public String ip
        {
            get { return s_ip; }
        }
        public String mac
        {
            get { return s_mac; }
        }

        /// <summary>
        /// The argument is not read; every field gets a zero or empty value from init().
        /// </summary>
        public NetInfo(int i)
        {
            init();
        }
        /// <summary>
        /// Keeps the parsed forms only when both the IP and the MAC are valid; otherwise init()
        /// resets every field, s_ip and s_mac included. A colon MAC is turned into dashes for
        /// PhysicalAddress.Parse, and any valid dashed form is stored back with colons. Example:
        /// "00:11:22:33:44:55" becomes "00-11-22-33-44-55", and s_mac is "00:11:22:33:44:55". Text
        /// with neither separator is passed on unchanged.
        /// </summary>
        public NetInfo(String ip, String mac)
        {
            s_ip = ip;
            s_mac = mac;
            bool valid = true;

            if (IPAddress.TryParse(ip, out ipa_ip))
            {
                bs_ip = ipa_ip.GetAddressBytes();
                ipv4_ip = new IpV4Address(ip);
            }
            else
            {
                valid = false;
            }

            String dashedMac = mac;
            if (mac.IndexOf(":") > 0)
            {
                dashedMac = mac.Replace(":", "-");
            }

            PhysicalAddress physAddr = PhysicalAddress.Parse(dashedMac);
            if (physAddr.Equals(PhysicalAddress.None))
            {
                valid = false;
            }

            if (valid)
            {
                if (dashedMac.IndexOf("-") > 0)
                {
                    mac = dashedMac.Replace("-", ":");
                }
                else
                {
                    mac = dashedMac;
                }
                s_mac = mac;
                ma_mac = new MacAddress(mac);
                bs_mac = physAddr.GetAddressBytes();
                return;
            }
            init();
        }
        /// <summary>
        /// Allocates 4- and 6-byte arrays, so later byte copies into bs_ip and bs_mac have room.
        /// </summary>
        void init()
        {
            s_ip = String.Empty;
            s_mac = String.Empty;
            bs_ip = new byte[4];
            bs_mac = new byte[6];
            ipa_ip = new IPAddress(0L);
            ma_mac = new MacAddress((UInt48)0u);
            ipv4_ip = new IpV4Address(0u);
        }
    }
    /// <summary>
    /// Only AVInfo(int) sets the defaults below; default(AVInfo) leaves strings and arrays null and
    /// numbers zero.
    /// </summary>
    public struct AVInfo
    {
        #region sorting criterium
        public String sort; // TX
        public String rx_sort; // RX
        #endregion

        public int type_id;
        public String name, mac, ip;
        public String status;
        public long ticks;

        public int master_receiver;
        public String master_receiver_ip;

        public int connect_type;
        public int is_um;
        public int lcd_onoff;
        public int old_lcd_onoff;
        public String audio_port, tx_ip, tx_mac, tx_name;

        public byte conn_method;
        public byte[] default_target_tx_ip_1;
        public byte[] default_target_tx_ip_2;

        public String version;
        public bool is_virtual;
        public bool is_visible;

        public int image_index;
        public byte[] vw_settings;

        public String hostname_id;

        public String ch_select;
        public String dip_switch;
        public String ast_device_status;

        public String en_video_wall;
        public String vw_max_row;
        public String vw_max_column;

        public String vw_row;
        public String vw_column;
        public String vw_ow;
        public String vw_oh;
        public String vw_vw;
        public String vw_vh;
        public String vw_rotate;

		public DateTime dt;

        public String soip_type2;
        public String no_kmoip;
        public String no_usb;

        public bool deleted;
        
        VWScreenMode _ScreenMode;
        public VWScreenMode ScreenMode
        {
            get { return _ScreenMode; }
            set { _ScreenMode = value; }
        }

        bool _isconsole;
        public bool IsConsole
        {
            get { return _isconsole; }
            set { _isconsole = value; }
        }

        public String lamp;

        public Byte[] rawData;
        public ulong ac_timestamp;

        #region C'tor
        /// <summary>
        /// The argument is not read. rawData starts null, so IsTx and the access-role queries
        /// return false until it is set.
        /// </summary>
        public AVInfo(int i)
        {
            sort = "0";
            rx_sort = "0";

            type_id = 0; name = ""; mac = ""; ip = ""; status = "0";
            ticks = 0;

            master_receiver = 0;
            master_receiver_ip = "";

            connect_type = 0;
            is_um = -1;
            lcd_onoff = 0xff;
            old_lcd_onoff = 0xff;

            audio_port = "2066"; tx_ip = "0.0.0.0"; tx_mac = "00:00:00:00:00:00";

            version = String.Empty;

            conn_method = 0x0;
            default_target_tx_ip_1 = new byte[4];
            default_target_tx_ip_2 = new byte[4];
            
            is_virtual = false;
            is_visible = true;

            image_index = 0;
            vw_settings = new byte[4];

            hostname_id = String.Empty;

            ch_select = String.Empty;
            dip_switch = "0000"; // 2013-08-13 dip_switch default value
            ast_device_status = String.Empty;

            en_video_wall = "n";
            vw_max_row = "0";
            vw_max_column = "0";
            vw_row = "0";
            vw_column = "0";
            vw_oh = "0";
            vw_ow = "0";
            vw_vh = "0";
            vw_vw = "0";
            vw_rotate = "0";

			dt = DateTime.Now;

            soip_type2 = String.Empty;
            no_usb = String.Empty;
            no_kmoip = String.Empty;
            
            deleted = false;

            tx_name = String.Empty;

            _ScreenMode = VWScreenMode.LandScape;
            _isconsole = false;

            lamp = "";
            rawData = null;
            ac_timestamp = 0;
        }
        #endregion

        public override string ToString()
        {
            return name;
        }
        /// <summary>
        /// Offsets are packed as index * 1000 + length, and getIndex takes the quotient. So 14001
        /// means offset 14 with length 1, and 16004 means offset 16 with length 4; only the index
        /// part is read below.
        /// </summary>
        int getIndex(int v)
        {
            return (v / 1000);
        }
        int getLength(int v)
        {
            return (v % 1000);
        }
        /// <summary>
        /// Compares the byte at rawData offset 14 with the character. rawData must be longer than
        /// 14 bytes, or the lookup throws IndexOutOfRangeException.
        /// </summary>
        bool IsType(char t)
        {
            if (this.rawData  == null)
            {
                return false;
            }
            int dataIndex = getIndex(14001);

            if (rawData[dataIndex] == t)
            {
                return true;
            }

            return false;

        }
        public bool IsTx()
        {
            return IsType('T');
        }

        /// <summary>
        /// Tests byte 19, the last byte of the four-byte field at offset 16, with mask 0x81. A
        /// slave value passes as well as a master one: 0xc1 &amp; 0x81 = 0x81.
        /// </summary>
        public bool IsAccessServer()
        {
            if (this.rawData == null)
            {
                return false;
            }
            if (!IsTx())
            {
                return false;
            }
            int actrlIndex = getIndex(16004);
            if((this.rawData[actrlIndex + 3] & 0x81) == 0x81)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Masking with 0xc1 brings in bit 0x40, which tells the two roles apart. 0x81 gives
        /// master, 0xc1 gives slave, and 0x80 gives neither because bit 0x01 is clear.
        /// </summary>
        public bool IsAccessMaster()
        {
            if (this.rawData == null)
            {
                return false;
            }
            if (!IsTx())
            {
                return false;
            }
            int actrlIndex = getIndex(16004);
            if ((this.rawData[actrlIndex + 3] & 0xc1) == 0x81)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Needs bits 0x80, 0x40 and 0x01 all set in byte 19, and like the other two role queries
        /// it applies only to a record whose offset-14 byte is 'T'.
        /// </summary>
        public bool IsAccessSlave()
        {
            if (this.rawData == null)
            {
                return false;
            }
            if (!IsTx())
            {
                return false;
            }
            int actrlIndex = getIndex(16004);
            if ((this.rawData[actrlIndex + 3] & 0xc1) == 0xc1)
            {
                return true;
            }
            return false;
        }
    }    
}
