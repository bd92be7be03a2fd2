/*
 * Checks the protocol layer's parsing and acceptance rules without a network. Messages are built
 * in memory with Lan.Message and wrapped in UDP frames with Lan.Frame. They are then handed to
 * TFUnformatter or to APManager's discovery and setting handlers. Several tests write to
 * APManager's static tables (slTx, slRx, htTxSetting) and remove their entries at the end. Each of
 * those tests uses its own MAC key, so the keys do not collide.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using BriroNia;
using PcapDotNet.Packets;
using ProtocolHandler;
using Xunit;

namespace BriroNia.Tests
{
    /// <summary>The rules discovery, settings and the TF6x0 messages rest on, fed with built frames.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Short aliases for the transmitter echo and receiver table replies that the tests build
        /// and compare against.
        /// </summary>
        const NET_PROTOCOL_CMDTYPE TX = NET_PROTOCOL_CMDTYPE.CMDTYPE_TF630_TX;
        const NET_PROTOCOL_CMDTYPE RX = NET_PROTOCOL_CMDTYPE.CMDTYPE_TF600_RX;
        const NET_PROTOCOL_OPCODE ECHO = NET_PROTOCOL_OPCODE.OPCODE_ECHOTEST;
        const NET_PROTOCOL_OPCODE TABLE = NET_PROTOCOL_OPCODE.OPCODE_REQ_CONNECTEDTABLE;

        static Packet Reply(int type_id, NET_PROTOCOL_CMDTYPE command_type, NET_PROTOCOL_OPCODE op_code, byte[] msg,
            string dst = "127.0.0.1", ushort sp = 48689, ushort dp = 48000)
        {
            return Lan.Frame("127.0.0.77", dst, sp, dp, Lan.Message(type_id, command_type, op_code, msg));
        }

        static byte[] TxEcho(byte last_mac_byte, int length = 33)
        {
            byte[] msg = new byte[length];
            msg[1] = 0x00; msg[2] = 0x20; msg[3] = 0xfe; msg[6] = last_mac_byte;
            msg[7] = 127; msg[10] = last_mac_byte;
            msg[11] = 2; msg[12] = (byte)'T'; msg[13] = (byte)'X';
            return msg;
        }

        /// <summary>
        /// Builds a receiver table body with the receiver's IP in bytes 7-10 and the name "RX" in
        /// bytes 11-13. A nonzero tx_last_mac_byte puts the connected transmitter's MAC
        /// 00:20:FE:00:00:xx in bytes 28-33 and its IP in bytes 34-37. Zero leaves those bytes
        /// empty, which files the receiver as unconnected. Bodies of 94 bytes are refused.
        /// </summary>
        static byte[] RxTable(string rx_ip, byte tx_last_mac_byte, int length = 95)
        {
            byte[] msg = new byte[length];
            msg[6] = 0x42;
            Array.Copy(IPAddress.Parse(rx_ip).GetAddressBytes(), 0, msg, 7, 4);
            msg[11] = 2; msg[12] = (byte)'R'; msg[13] = (byte)'X';
            if (tx_last_mac_byte != 0)
            {
                msg[28] = 0x00; msg[29] = 0x20; msg[30] = 0xfe; msg[33] = tx_last_mac_byte;
                msg[34] = 127; msg[37] = tx_last_mac_byte;
            }
            return msg;
        }

        /// <summary>
        /// Each CNETICF formatter writes into buf and returns the message length. Unformatting
        /// exactly that many bytes recovers the product id ("6301" for ID_TX, "6002" for ID_RX),
        /// the command type, the op code and the body.
        /// </summary>
        [Fact]
        public void FormattedMessagesUnformatToWhatTheyWereGiven()
        {
            byte[] buf = new byte[256];
            int len = CNETICF.FormatEchoData(ref buf, CNETICF.ID_TX);
            TFPacketData data = new TFPacketData { payload = new Datagram(buf, 0, len) };
            Assert.True(TFUnformatter.UnformatData(ref data));
            Assert.Equal(new object[] { "6301", TX, ECHO, 0 }, new object[] { data.product_id, data.command_type, data.op_code, data.msg.Length });

            len = CNETICF.FormatReqConnectedTableData(ref buf, CNETICF.ID_RX);
            data = new TFPacketData { payload = new Datagram(buf, 0, len) };
            Assert.True(TFUnformatter.UnformatData(ref data));
            Assert.Equal(new object[] { "6002", RX, TABLE }, new object[] { data.product_id, data.command_type, data.op_code });

            // The 4 is the count of data bytes that follow; they come back unchanged as msg.
            len = CNETICF.FormatUpdateData(ref buf, CNETICF.ID_RX, 4, new byte[] { 1, 2, 3, 4 });
            data = new TFPacketData { payload = new Datagram(buf, 0, len) };
            Assert.True(TFUnformatter.UnformatData(ref data));
            Assert.Equal("6002", data.product_id);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, data.msg);
        }

        /// <summary>
        /// Each clone changes one field of an otherwise accepted message, so each refusal is caused
        /// by that field alone.
        /// </summary>
        [Fact]
        public void UnformatRefusesBadHeaderUnknownProductAndOverlongLength()
        {
            byte[] good = Lan.Message(CNETICF.ID_TX, TX, ECHO, new byte[4]);
            Func<byte[], bool> accepts = b => { TFPacketData d = new TFPacketData { payload = new Datagram(b) }; return TFUnformatter.UnformatData(ref d); };
            Assert.True(accepts(good));

            byte[] bad = (byte[])good.Clone();
            bad[3] = (byte)'y';
            Assert.False(accepts(bad));
            bad = (byte[])good.Clone();
            bad[5] = 0x02;
            Assert.False(accepts(bad));
            bad = (byte[])good.Clone();
            // Byte 15 is treated as the length field here: 5 declares one byte more than the four
            // body bytes present.
            bad[15] = 5;
            Assert.False(accepts(bad));
            // A message cut to its first 15 bytes ends before byte 15 and is refused.
            Assert.False(accepts(good.Take(15).ToArray()));
            Assert.False(TFUnformatter.CheckTFHeader(null));
        }

        /// <summary>
        /// Each refused reply is wrong in exactly one respect: body one byte short, wrong op code,
        /// wrong command type, or an RX body that is short or carries the echo op code. None of
        /// them may add the MAC.
        /// </summary>
        [Fact]
        public void DiscoveryRefusesShortOrMismatchedReplies()
        {
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, TX, ECHO, TxEcho(0x61, 32))));
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, TX, TABLE, TxEcho(0x61))));
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, RX, ECHO, TxEcho(0x61))));
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_RX, RX, TABLE, RxTable("127.0.0.62", 0, 94))));
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_RX, RX, ECHO, RxTable("127.0.0.62", 0))));
            Assert.False(APManager.slTx.Contains("00:20:FE:00:00:61"));

            // The stored name and IP come from the body: "TX" and 127.0.0.97.
            Assert.True(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, TX, ECHO, TxEcho(0x61))));
            AVInfo tx = (AVInfo)APManager.slTx["00:20:FE:00:00:61"];
            Assert.Equal(new[] { "TX", "127.0.0.97" }, new[] { tx.name, tx.ip });
            // Removing the entry leaves the shared table as the test found it.
            APManager.slTx.Remove(tx.mac);
        }

        [Fact]
        public void KmuAnnouncementMustBeBroadcastOnTheUnitPort()
        {
            byte[] msg = new byte[32];
            msg[0] = 0x01; msg[1] = 0x05;
            msg[14] = (byte)'K';
            msg[26] = 0x00; msg[27] = 0x20; msg[28] = 0xfe; msg[31] = 0x71;
            NET_PROTOCOL_CMDTYPE op = NET_PROTOCOL_CMDTYPE.CMDTYPE_TF6x0_OPERATION;
            NET_PROTOCOL_OPCODE announce = NET_PROTOCOL_OPCODE.OPCODE_TF6x0_DISCOVER_ANNOUNCE;

            // A subnet broadcast and a wrong destination port are refused, as is any other command
            // type or op code.
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, op, announce, msg, "127.0.0.255"), false));
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, op, announce, msg, "255.255.255.255", 1000, 1001), false));
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, TX, ECHO, msg, "255.255.255.255"), false));
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, op, ECHO, msg, "255.255.255.255"), false));
            Assert.False(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, TX, announce, msg, "255.255.255.255"), false));
            // Only the destination port has to be 48689; source port 1000 is accepted.
            Assert.True(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, op, announce, msg, "255.255.255.255", 1000, 48689), false));

            AVInfo kmu = (AVInfo)APManager.slTx["00:20:FE:00:00:71"];
            Assert.Equal(new[] { "127.0.0.77", "0105" }, new[] { kmu.ip, kmu.version });
            Assert.StartsWith("K", kmu.name);
            APManager.slTx.Remove(kmu.mac);
        }

        /// <summary>
        /// slRx groups receivers under the MAC of the transmitter they are connected to, with
        /// unconnected receivers under the key "256". count returns 0 for a group that does not
        /// exist.
        /// </summary>
        [Fact]
        public void ReceiverMovesBetweenGroupsAndToUnconnected()
        {
            APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, TX, ECHO, TxEcho(0x51)));
            APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_TX, TX, ECHO, TxEcho(0x52)));
            Func<string, int> count = group => APManager.slRx.Contains(group) ? ((SortedList)APManager.slRx[group]).Count : 0;
            string a = "00:20:FE:00:00:51", b = "00:20:FE:00:00:52";
            // Other tests may already have left receivers under "256", so later checks are made
            // relative to this baseline.
            int unconnected = count("256");

            Assert.True(APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_RX, RX, TABLE, RxTable("127.0.0.60", 0x51))));
            Assert.Equal(1, count(a));
            // Reconnecting to b takes the receiver out of a's group rather than listing it twice.
            APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_RX, RX, TABLE, RxTable("127.0.0.60", 0x52)));
            Assert.Equal(new[] { 0, 1 }, new[] { count(a), count(b) });
            APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_RX, RX, TABLE, RxTable("127.0.0.60", 0)));
            Assert.Equal(new[] { 0, 0, unconnected + 1 }, new[] { count(a), count(b), count("256") });
            APManager.ProcessDiscoveryPacket(Reply(CNETICF.ID_RX, RX, TABLE, RxTable("127.0.0.60", 0x51)));
            Assert.Equal(new[] { 1, unconnected }, new[] { count(a), count("256") });

            // Clears both transmitters and a's group; b's group and "256" no longer hold this
            // receiver by this point.
            APManager.slTx.Remove(a);
            APManager.slTx.Remove(b);
            APManager.slRx.Remove(a);
        }

        /// <summary>
        /// Ticks 14 and 16 seconds old bracket a 15-second limit: the status stays ON at 14 and
        /// becomes OFF at 16.
        /// </summary>
        [Fact]
        public void UnitTurnsOfflineAfterFifteenSilentSeconds()
        {
            AVInfo info = new AVInfo(0);
            info.status = APManager.STATUS_ON;
            info.ticks = DateTime.Now.AddSeconds(-14).Ticks;
            APManager.UpdateStatus(ref info);
            Assert.Equal(APManager.STATUS_ON, info.status);
            info.ticks = DateTime.Now.AddSeconds(-16).Ticks;
            APManager.UpdateStatus(ref info);
            Assert.Equal(APManager.STATUS_OFF, info.status);
        }

        /// <summary>
        /// Setting memory starts at body byte 3, so setting address 0xf8 (the baudrate) sits at
        /// msg[3 + 0xf8].
        /// </summary>
        [Fact]
        public void SettingsKeepTheFirstReplyAndClampTheBaudrate()
        {
            byte[] msg = new byte[3 + 255];
            msg[2] = 0xff;
            msg[3 + 0xf8] = 9;
            Packet first = Lan.Frame("127.0.0.78", "127.0.0.1", 48689, 48002, Lan.Message(CNETICF.ID_TX, TX, ECHO, msg));
            msg[3 + 0xf8] = 4;
            Packet second = Lan.Frame("127.0.0.78", "127.0.0.1", 48689, 48002, Lan.Message(CNETICF.ID_TX, TX, ECHO, msg));
            string mac = "00:20:FE:00:00:99";
            // Cleared first, so this run's first reply really is the first for this key.
            APManager.htTxSetting.Remove(mac);

            Assert.Equal(mac, APManager.ProcessSettingData(first));
            // A second reply for a MAC already present returns an empty string and does not
            // replace the stored settings.
            Assert.Equal(string.Empty, APManager.ProcessSettingData(second));
            AVExtraSetting kept = (AVExtraSetting)APManager.htTxSetting[mac];
            // The out-of-range baud code 9 from the first reply is stored as 2.
            Assert.Equal(2, kept.baudrate);
            Assert.Equal("127.0.0.78", kept.ip);
            // A payload of only 8 bytes yields an empty string.
            Assert.Equal(string.Empty, APManager.ProcessSettingData(Lan.Frame("127.0.0.78", "127.0.0.1", 48689, 48002, new byte[8])));
            APManager.htTxSetting.Remove(mac);
        }

        [Fact]
        public void SettingHelpersReadTheirEdgeValues()
        {
            Assert.Equal(new[] { "Ctrl+Ctrl", "Shift+Shift", "Alt+Alt", "" },
                new byte[] { 0x01, 0x02, 0x05, 0x06 }.Select(APManager.GetHotKey));
            Assert.Equal(new[] { 2400, 115200, 9600 }, new byte[] { 0, 6, 7 }.Select(APManager.GetBaudrate));
            Assert.Equal(new[] { "HIGH", "MID", "LOW" }, new byte[] { 2, 3, 4 }.Select(APManager.GetBandwidthString));
            Assert.Equal(8, APManager.GetFPS(7));
            // GetFPS divides by its argument: 7 gives 8, and 0 throws.
            Assert.Throws<DivideByZeroException>(() => APManager.GetFPS(0));
            Assert.Null(APManager.GetConnMethod(3));
            Assert.Equal(new[] { "Dedicated", "External", "MIC IN Enabled", "", "MANUAL", "Multicast", "Unicast" },
                new[] { APManager.GetConnMethod(2), APManager.GetIR(2), APManager.GetMIC(1), APManager.GetMIC(2),
                    APManager.GetRefreshMode(0), APManager.GetMultiUniString(0), APManager.GetMultiUniString(1) });
            // Every type other than ID_RX, including 0, reads as "TX".
            Assert.Equal(new[] { "RX", "TX", "TX" },
                new[] { APManager.GetTypeString(CNETICF.ID_RX), APManager.GetTypeString(CNETICF.ID_TX), APManager.GetTypeString(0) });
        }
    }
}
