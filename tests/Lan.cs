/*
 * Shares one set of units across all tests. Start creates the StandIn on lo and opens the example
 * program's receive path once, and later calls return at once. Until polls a condition every 50
 * ms, Printed searches the lines the units have printed, and Tx repeats the transmitter query
 * until it shows up. Frame and Message build UDP packets and protocol messages for tests to use.
 */
using System;
using System.Linq;
using System.Threading;
using BriroNia;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using ProtocolHandler;
using UnitStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriroNia.Tests
{
    /// <summary>
    /// The unit stand-in and the library's receive path on lo, opened by the example.
    /// </summary>
    static class Lan
    {
        public static StandIn Units;

        public static void Start()
        {
            // The lock on the type makes tests that start together create the units only once.
            lock (typeof(Lan))
            {
                if (Units != null)
                {
                    return;
                }
                Units = new StandIn("lo");
                Units.Start();
                Assert.True(BriroNia.Example.Program.Open("lo", "127.0.0.1"));
                // The 600 ms pause lets the opened receive path settle before Start returns.
                Thread.Sleep(600);
            }
        }

        public static bool Until(Func<bool> done, int ms = 5000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(50))
            {
                if (done())
                {
                    return true;
                }
            }
            // done is asked once more after the deadline, so a condition met during the last sleep
            // still counts.
            return done();
        }

        public static bool Printed(string text)
        {
            // The list is locked while it is read, because it is the same object the units add
            // their lines to.
            lock (Units.Printed)
            {
                return Units.Printed.Any(l => l.Contains(text));
            }
        }

        /// <summary>The transmitter as discovered, asking again until it answers.</summary>
        public static AVInfo Tx()
        {
            Start();
            // Each query gets one second to show the MAC in slTx, and the outer loop repeats
            // QueryTxList for up to six seconds.
            Assert.True(Until(() => { APManager.QueryTxList(); return Until(() => APManager.slTx.Contains(Units.Tx.Mac), 1000); }, 6000));
            return (AVInfo)APManager.slTx[Units.Tx.Mac];
        }

        public static Packet Frame(string src, string dst, ushort sp, ushort dp, byte[] payload = null)
        {
            TFPacketData pkt = new TFPacketData();
            pkt.source_mac = new MacAddress("00:20:FE:00:00:99");
            pkt.dest_mac = new MacAddress("00:00:00:00:00:00");
            pkt.source_ip = new IpV4Address(src);
            pkt.dest_ip = new IpV4Address(dst);
            pkt.source_port = sp;
            pkt.dest_port = dp;
            // A missing payload becomes a single zero byte.
            pkt.msg = payload ?? new byte[1];
            return PacketSender.BuildUdpPacket(pkt);
        }

        public static byte[] Message(int type_id, NET_PROTOCOL_CMDTYPE command_type, NET_PROTOCOL_OPCODE op_code, byte[] msg)
        {
            // The buffer holds 16 bytes ahead of msg, sized for what FormatData writes before the
            // payload.
            byte[] buf = new byte[16 + msg.Length];
            CNETICF.FormatData(ref buf, type_id, command_type, op_code, msg.Length, msg);
            return buf;
        }
    }
}
