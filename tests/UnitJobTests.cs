/*
 * Runs APManager's query and update jobs against the units that Lan plays over the loopback
 * capture device. The effects are read back from APManager's tables or from the unit state in
 * Lan.Units. Replies arrive asynchronously, so every check polls with Lan.Until, which reports
 * whether its condition became true in time. Several tests restore what they change (name,
 * baudrate, IP, connection method) so later reads see the starting values. The last test drives
 * PacketReceiver, PacketGrepper and PacketSender directly.
 */
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using BriroNia;
using PcapDotNet.Core;
using ProtocolHandler;
using Xunit;

namespace BriroNia.Tests
{
    /// <summary>Jobs 1-5 and 13: the units over the capture, the stand-in playing them.</summary>
    public class UnitJobTests
    {
        /// <summary>
        /// Describes the receiver with only its type, IP and MAC set, taken from Lan.Units.Rx.
        /// </summary>
        static AVInfo Rx()
        {
            Lan.Start();
            AVInfo rx = new AVInfo(0);
            rx.type_id = CNETICF.ID_RX;
            rx.ip = Lan.Units.Rx.Ip;
            rx.mac = Lan.Units.Rx.Mac;
            return rx;
        }

        [Fact]
        public void DiscoversTransmitterAndReceiverUnderIt()
        {
            Lan.Start();
            // gAVLock is a mutex. Holding it around the clear keeps it from interleaving with
            // other holders of the lock.
            APManager.gAVLock.WaitOne();
            APManager.slTx.Clear();
            APManager.slRx.Clear();
            APManager.gAVLock.ReleaseMutex();

            APManager.QueryTxList();
            APManager.QueryRxList();

            string tx_mac = Lan.Units.Tx.Mac;
            // A receiver is filed under its transmitter's MAC in slRx, so this waits both for the
            // transmitter and for its receiver group.
            Assert.True(Lan.Until(() => APManager.slTx.Contains(tx_mac) && APManager.slRx.Contains(tx_mac)));
            AVInfo tx = (AVInfo)APManager.slTx[tx_mac];
            Assert.Equal(Lan.Units.Tx.Name, tx.name);
            Assert.Equal("127.0.0.2", tx.ip);
            AVInfo rx = (AVInfo)((SortedList)APManager.slRx[tx_mac]).GetByIndex(0);
            Assert.Equal(Lan.Units.Rx.Name, rx.name);
            Assert.Equal(Lan.Units.Rx.Mac, rx.mac);
            Assert.Equal("127.0.0.2", rx.tx_ip);
        }

        [Fact]
        public void ReadsEachUnitsSettings()
        {
            Lan.Start();
            // ProcessSettingData keeps the first reply for a MAC. Without these removals, the new
            // replies would be ignored and the old entries would satisfy the wait below.
            APManager.htTxSetting.Remove(Lan.Units.Tx.Mac);
            APManager.htRxSetting.Remove(Lan.Units.Rx.Mac);

            APManager.QueryAllSettingData(CNETICF.ID_TX);
            APManager.QueryAllSettingData(CNETICF.ID_RX);

            Assert.True(Lan.Until(() => APManager.htTxSetting.Contains(Lan.Units.Tx.Mac) && APManager.htRxSetting.Contains(Lan.Units.Rx.Mac)));
            AVExtraSetting tx = (AVExtraSetting)APManager.htTxSetting[Lan.Units.Tx.Mac];
            Assert.Equal("127.0.0.1", tx.gateway);
            Assert.Equal("255.0.0.0", tx.netmask);
            // Each field is compared with the unit's memory at its offset: 0xf8 baudrate, 0xd3
            // bandwidth, 0xec idle minutes, 0x2a hotkey, 0xdb IR input.
            Assert.Equal(Lan.Units.Tx.Settings[0xf8], tx.baudrate);
            Assert.Equal(Lan.Units.Tx.Settings[0xd3], tx.bandwidth);
            Assert.Equal(Lan.Units.Tx.Settings[0xec], tx.allowed_idle_mins);
            AVExtraSetting rx = (AVExtraSetting)APManager.htRxSetting[Lan.Units.Rx.Mac];
            Assert.Equal(Lan.Units.Rx.Settings[0x2a], rx.hotkey);
            Assert.Equal(Lan.Units.Rx.Settings[0xdb], rx.ir_in);
            Assert.Equal("AUTO", APManager.GetRefreshMode(rx.refresh_mode));
        }

        [Fact]
        public void ChangedNameAndBaudrateShowInTheNextReads()
        {
            AVInfo tx = Lan.Tx();
            string old_name = tx.name;
            tx.name = "TX-RENAMED";
            APManager.UpdateMachineName(tx);
            // Baud code 5 is read back through GetBaudrate as 57600.
            APManager.UpdateBaudrate(tx, 5);
            Assert.True(Lan.Until(() => Lan.Units.Tx.Name == "TX-RENAMED" && Lan.Units.Tx.Settings[0xf8] == 5));

            APManager.QueryTxList();
            Assert.True(Lan.Until(() => ((AVInfo)APManager.slTx[tx.mac]).name == "TX-RENAMED"));
            // Removed again so the re-query's reply is stored rather than dropped as a duplicate.
            APManager.htTxSetting.Remove(tx.mac);
            APManager.QueryAllSettingData(CNETICF.ID_TX);
            Assert.True(Lan.Until(() => APManager.htTxSetting.Contains(tx.mac)));
            Assert.Equal(57600, APManager.GetBaudrate(((AVExtraSetting)APManager.htTxSetting[tx.mac]).baudrate));

            // The 19-character name reaches the unit cut to its first 14 characters,
            // "TX-RENAMED-TOO".
            tx.name = "TX-RENAMED-TOO-LONG";
            APManager.UpdateMachineName(tx);
            Assert.True(Lan.Until(() => Lan.Units.Tx.Name == "TX-RENAMED-TOO"));

            // Restores the original name and baud code 2 for later tests.
            tx.name = old_name;
            APManager.UpdateMachineName(tx);
            APManager.UpdateBaudrate(tx, 2);
            Assert.True(Lan.Until(() => Lan.Units.Tx.Name == old_name && Lan.Units.Tx.Settings[0xf8] == 2));
        }

        [Fact]
        public void EachSetterWritesItsOffset()
        {
            AVInfo tx = Lan.Tx();
            byte[] mem = Lan.Units.Tx.Settings;
            APManager.UpdateGW(tx, "127.0.0.254");
            APManager.UpdateMask(tx, "255.255.0.0");
            APManager.UpdateAIM(tx, "20");
            APManager.UpdateRefreshMode(tx, 0);
            APManager.UpdateHotkey(tx, 4);
            APManager.UpdateIR(tx, 2);
            APManager.UpdateMIC(tx, 1);
            APManager.UpdateMultiUni(tx, 0);
            APManager.UpdateBandwidth(tx, 4);
            APManager.UpdateFPS(tx, 15);
            APManager.SetEEPROMData(tx, 0x100, 2, new byte[] { 7, 8 });

            // Waits only on the last write; the assertions after it take the earlier writes to
            // have landed by then.
            Assert.True(Lan.Until(() => mem[0x100] == 7 && mem[0x101] == 8));
            Assert.Equal(new byte[] { 127, 0, 0, 254 }, mem.Skip(0x0c).Take(4));
            Assert.Equal(new byte[] { 255, 255, 0, 0 }, mem.Skip(0x10).Take(4));
            // Offsets checked in order: idle minutes 0xec, refresh mode 0x2e, hotkey 0x2a, IR
            // 0xdb, MIC 0xdf, multicast/unicast 0x1f, bandwidth 0xd3, FPS 0xf7. Hotkey 4 is stored
            // as 5.
            Assert.Equal(new byte[] { 20, 0, 5, 2, 1, 0, 4, 15 },
                new[] { mem[0xec], mem[0x2e], mem[0x2a], mem[0xdb], mem[0xdf], mem[0x1f], mem[0xd3], mem[0xf7] });
        }

        [Fact]
        public void ConnectionMethodWritesOneFiveOrNineBytes()
        {
            Lan.Start();
            AVInfo rx = Rx();
            byte[] mem = Lan.Units.Rx.Settings;
            // Fills 0x1c8 through 0x1d0 with 0xee so any byte a write leaves untouched stays
            // visible.
            for (int i = 0x1c8; i < 0x1d1; i++)
            {
                mem[i] = 0xee;
            }

            // Method 0 writes only its own byte, method 2 adds one address, and method 1 adds two,
            // for 1, 5 and 9 bytes in all.
            APManager.UpdateConnMethod(rx, 0, null, null);
            Assert.True(Lan.Until(() => mem[0x1c8] == 0));
            Assert.Equal(0xee, mem[0x1c9]);
            APManager.UpdateConnMethod(rx, 2, IPAddress.Parse("127.0.0.2"), null);
            Assert.True(Lan.Until(() => mem[0x1c8] == 2));
            Assert.Equal(new byte[] { 127, 0, 0, 2, 0xee }, mem.Skip(0x1c9).Take(5));
            APManager.UpdateConnMethod(rx, 1, IPAddress.Parse("127.0.0.4"), IPAddress.Parse("127.0.0.5"));
            Assert.True(Lan.Until(() => mem[0x1c8] == 1));
            Assert.Equal(new byte[] { 127, 0, 0, 4, 127, 0, 0, 5 }, mem.Skip(0x1c9).Take(8));

            APManager.QueryRxList();
            Assert.True(Lan.Until(() => APManager.slRx.Contains(Lan.Units.Tx.Mac) &&
                ((AVInfo)((SortedList)APManager.slRx[Lan.Units.Tx.Mac]).GetByIndex(0)).conn_method == 1));
            AVInfo seen = (AVInfo)((SortedList)APManager.slRx[Lan.Units.Tx.Mac]).GetByIndex(0);
            Assert.Equal("By Priority", APManager.GetConnMethod(seen.conn_method));
            Assert.Equal(new byte[] { 127, 0, 0, 5 }, seen.default_target_tx_ip_2);
            // Puts the receiver back on method 0.
            APManager.UpdateConnMethod(rx, 0, null, null);
        }

        [Fact]
        public void AddressChangeIgnoresTextThatDoesNotParse()
        {
            AVInfo tx = Lan.Tx();
            // Text that does not parse as an address must not throw.
            Assert.Null(Record.Exception(() => APManager.UpdateMachineIP(tx, "no.such.address")));
            APManager.UpdateMachineIP(tx, "127.0.0.9");
            Assert.True(Lan.Until(() => Lan.Units.Tx.Ip == "127.0.0.9"));
            tx.ip = "127.0.0.9";
            APManager.UpdateMachineIP(tx, "127.0.0.2");
            Assert.True(Lan.Until(() => Lan.Units.Tx.Ip == "127.0.0.2"));
        }

        [Fact]
        public void RebootReachesTheUnit()
        {
            Lan.Start();
            AVInfo rx = Rx();
            APManager.DoReboot(rx);
            // Lan.Printed looks for the line the unit logs when the reboot reaches it.
            Assert.True(Lan.Until(() => Lan.Printed(Lan.Units.Rx.Name + ": reboot")));
        }

        [Fact]
        public void SnapshotsArriveWholeAndStopTellsTheTransmitters()
        {
            AVInfo tx = Lan.Tx();
            Assert.Null(PCapManager.GetIFDevByIP("27.0.0.1"));
            SnapShotManager.Init("127.0.0.1");
            Assert.Equal("lo", ((LivePacketDevice)PCapManager.PCapDevice).Name);
            SnapShotManager.Start();
            // A datagram too short to carry a sequence number is passed over.
            using (System.Net.Sockets.UdpClient shorter = new System.Net.Sockets.UdpClient())
            {
                shorter.Send(new byte[2], 2, "127.0.0.1", 7777);
            }
            // Gives the short datagram time to be handled before a transmitter is pushed.
            Thread.Sleep(300);
            SnapShotManager.PushTx(new NetInfo(tx.ip, tx.mac));
            SnapShot shot = null;
            // The result is kept and asserted only after Stop, so the snapshot job is stopped even
            // when no snapshot arrives within 8000 ms.
            bool got = Lan.Until(() => (shot = SnapShotManager.FetchNextSnapShot()) != null, 8000);
            SnapShotManager.Stop();

            Assert.True(got);
            // A snapshot is identified by its transmitter's IP; the test expects a 160x90 image.
            Assert.Equal(tx.ip, shot.ID);
            using (Image image = shot.Image)
            {
                Assert.Equal(new Size(160, 90), image.Size);
            }
            Assert.True(Lan.Until(() => Lan.Printed("snapshots to 127.0.0.1: stop")));
        }

        [Fact]
        public void ReceiverHandsEachPacketOnlyToMatchingGreppers()
        {
            Lan.Start();
            LivePacketDevice lo = LivePacketDevice.AllLocalMachine.First(d => d.Name == "lo");
            PacketCommunicator comm = lo.Open(65536, PacketDeviceOpenAttributes.Promiscuous, 200);
            // The capture only sees UDP frames addressed to 127.0.0.5.
            comm.SetFilter(comm.CreateFilter("udp and dst host 127.0.0.5"));
            PacketReceiver receiver = new PacketReceiver(lo, comm);
            Queue hits = Queue.Synchronized(new Queue());
            PacketGrepper byPort = new PacketGrepper(p => hits.Enqueue("port"));
            byPort.AddPortToFilter(40001);
            PacketGrepper byHost = new PacketGrepper(p => hits.Enqueue("host"));
            byHost.AddHostToFilter(IPAddress.Parse("127.0.0.6"));
            byHost.AddPortToFilter(40002);
            PacketGrepper unfiltered = new PacketGrepper(p => hits.Enqueue("unfiltered"));
            PacketGrepper queued = new PacketGrepper(new Queue());
            queued.AddPortToFilter(40003);
            foreach (PacketGrepper g in new[] { byPort, byHost, unfiltered, queued })
            {
                receiver.AddGrepper(g);
            }
            receiver.SetStartCapture(true);
            // Gives the capture time to start before any frame is sent.
            Thread.Sleep(600);

            Queue outgoing = Queue.Synchronized(new Queue());
            new PacketSender(outgoing, lo, comm).Begin();
            outgoing.Enqueue(Lan.Frame("127.0.0.4", "127.0.0.5", 1000, 40001));
            outgoing.Enqueue(Lan.Frame("127.0.0.4", "127.0.0.5", 1000, 40002));
            outgoing.Enqueue(Lan.Frame("127.0.0.6", "127.0.0.5", 1000, 40002));
            outgoing.Enqueue(Lan.Frame("127.0.0.1", "127.0.0.5", 1000, 40001));
            outgoing.Enqueue(Lan.Frame("127.0.0.4", "127.0.0.5", 2066, 40001));
            outgoing.Enqueue(Lan.Frame("127.0.0.4", "127.0.0.5", 1000, 40003));

            // Waits on the last frame sent, then expects exactly one "port" and one "host" hit, in
            // that order.
            Assert.True(Lan.Until(() => queued.RecvQueue.Count == 1));
            Assert.Equal(new object[] { "port", "host" }, hits.ToArray());
        }
    }
}
