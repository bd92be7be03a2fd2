/*
 * Opens a capture interface, queries the units for their transmitter and receiver lists and all
 * their settings, waits, and then prints each transmitter with its settings and the receivers
 * under it. Open must succeed before any query is sent. It hooks two greppers into the receive
 * path, and these hand discovery and setting replies to APManager, whose lists and tables Main
 * then reads. All printing runs while holding APManager.gAVLock, so the lists stay fixed while
 * they are walked.
 */
using System;
using System.Collections;
using System.Threading;

using BriroNia;
using PcapDotNet.Core;
using ProtocolHandler;

namespace BriroNia.Example
{
    /// <summary>
    /// Does the host program's part: opens the interface, starts the receive path, asks the units
    /// for their lists and settings and prints what came back.
    /// Usage: Example.exe [interface] [local ip]   (defaults: lo 127.0.0.1; run as root)
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Returns 1 when the interface cannot be opened, and 0 once the lists have been printed.
        /// </summary>
        static int Main(string[] args)
        {
            string ifname = args.Length > 0 ? args[0] : "lo";
            string local_ip = args.Length > 1 ? args[1] : "127.0.0.1";

            // Nothing else runs if this fails, because the queries below would have no receive
            // path for their replies.
            if (!Open(ifname, local_ip))
            {
                Console.WriteLine("no capture interface " + ifname);
                return 1;
            }
            // Gives the receive path a second to start before the first query goes out, so replies
            // that come back quickly are not missed.
            Thread.Sleep(1000);

            APManager.QueryTxList();
            APManager.QueryRxList();
            APManager.QueryAllSettingData(CNETICF.ID_TX);
            APManager.QueryAllSettingData(CNETICF.ID_RX);
            // Replies arrive on the receive path set up in Open, so this pause is all the time
            // they get; a reply that comes later is not printed.
            Thread.Sleep(3000);

            // Held across every read of slTx, slRx and the two setting tables, and released only
            // after the last receiver is printed.
            APManager.gAVLock.WaitOne();
            foreach (AVInfo tx in APManager.slTx.Values)
            {
                Print(tx, "");
                if (APManager.htTxSetting.Contains(tx.mac))
                {
                    AVExtraSetting s = (AVExtraSetting)APManager.htTxSetting[tx.mac];
                    Console.WriteLine("    gateway {0}, mask {1}, baud rate {2}, {3}, bandwidth {4}, idle {5} min",
                        s.gateway, s.netmask, APManager.GetBaudrate(s.baudrate), APManager.GetMultiUniString(s.is_unicast),
                        APManager.GetBandwidthString(s.bandwidth), s.allowed_idle_mins);
                }
                PrintReceivers(tx.mac);
            }
            // After all transmitters come the receivers filed under the key "256" rather than
            // under a transmitter's MAC.
            PrintReceivers("256");
            APManager.gAVLock.ReleaseMutex();
            return 0;
        }

        /// <summary>
        /// Opens the capture on the interface and starts the receive path: discovery replies go to
        /// ProcessDiscoveryPacket, setting replies to ProcessSettingData.
        /// </summary>
        public static bool Open(string ifname, string local_ip)
        {
            string local_mac = NetUtil.GetMacAddressString(ifname);
            // An empty string and a string of colons alone both count as having no address.
            if (local_mac.Replace(":", "").Length == 0)
            {
                // lo has no hardware address: its frames carry zeros
                local_mac = "00:00:00:00:00:00";
            }
            if (!PCapManager.InitPCapDevice(ifname, local_ip, local_mac))
            {
                return false;
            }
            // Uses the device and communicator that InitPCapDevice has just set, so it must come
            // after a successful init.
            PCapManager.PacketReceiverMain = new PacketReceiver((LivePacketDevice)PCapManager.PCapDevice, PCapManager.PCapComm);

            PacketGrepper discovery = new PacketGrepper(p => APManager.ProcessDiscoveryPacket(p));
            discovery.AddPortToFilter(APManager.QTX_LOCAL_PORT);
            discovery.AddPortToFilter(APManager.QRX_LOCAL_PORT);
            PacketGrepper settings = new PacketGrepper(p => APManager.ProcessSettingData(p));
            settings.AddPortToFilter(APManager.QTX_SETTING_LOCAL_PORT);
            settings.AddPortToFilter(APManager.QRX_SETTING_LOCAL_PORT);
            PCapManager.PacketReceiverMain.AddGrepper(discovery);
            PCapManager.PacketReceiverMain.AddGrepper(settings);
            // Capture starts only after both greppers are added, so no early reply reaches the
            // receiver before there is a grepper for it.
            PCapManager.PacketReceiverMain.SetStartCapture(true);
            return true;
        }

        static void PrintReceivers(string group)
        {
            // A group with no entry casts to null and prints nothing.
            SortedList receivers = (SortedList)APManager.slRx[group];
            if (receivers == null)
            {
                return;
            }
            foreach (AVInfo rx in receivers.Values)
            {
                Print(rx, "    ");
                Console.WriteLine("        connected to {0} ({1}), {2}", rx.tx_ip, rx.tx_mac, APManager.GetConnMethod(rx.conn_method));
                if (APManager.htRxSetting.Contains(rx.mac))
                {
                    AVExtraSetting s = (AVExtraSetting)APManager.htRxSetting[rx.mac];
                    Console.WriteLine("        gateway {0}, mask {1}, refresh {2}, hotkey {3}, IR {4}, {5}",
                        s.gateway, s.netmask, APManager.GetRefreshMode(s.refresh_mode), APManager.GetHotKey(s.hotkey),
                        APManager.GetIR(s.ir_in), APManager.GetMIC(s.mic_in));
                }
            }
        }

        static void Print(AVInfo info, string indent)
        {
            // The status is refreshed first, so the online or offline shown is the state at print
            // time.
            APManager.UpdateStatus(ref info);
            Console.WriteLine("{0}{1} {2} {3} {4} {5}", indent, APManager.GetTypeString(info.type_id), info.name, info.ip, info.mac,
                info.status == APManager.STATUS_ON ? "online" : "offline");
        }
    }
}
