// Stands in for the units this library manages: one transmitter and one receiver connected to it,
// played on a capture interface. It is not a unit's firmware: it answers what the library asks
// from each unit's state (name, address, MAC, a 512-byte settings memory) and prints what it gets.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using BriroNia;
using PcapDotNet.Core;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using ProtocolHandler;

namespace UnitStandIn
{
    public class Unit
    {
        public int TypeId;
        public string Name;
        public string Ip;
        public string Mac;
        public byte[] Settings = new byte[512];
        public Unit ConnectedTx;
        public string Power = "ON";
        public string Input = "HDMI1";

        public Unit(int type_id, string name, string ip, string mac)
        {
            TypeId = type_id;
            Name = name;
            Ip = ip;
            Mac = mac;
            // plain defaults: gateway, mask, unicast, hotkey, refresh mode, bandwidth, IR, MIC,
            // idle minutes, FPS and baud rate, at the offsets the library writes them
            Array.Copy(new byte[] { 127, 0, 0, 1 }, 0, Settings, 0x0c, 4);
            Array.Copy(new byte[] { 255, 0, 0, 0 }, 0, Settings, 0x10, 4);
            Settings[0x1f] = 1;
            Settings[0x2a] = 1;
            Settings[0x2e] = 1;
            Settings[0xd3] = 3;
            Settings[0xdb] = 1;
            Settings[0xec] = 10;
            Settings[0xf7] = 30;
            Settings[0xf8] = 2;
        }
    }

    public class StandIn
    {
        public const ushort UNIT_PORT = 48689;
        public readonly Unit Tx;
        public readonly Unit Rx;
        /// <summary>Every line printed, for whoever drives the stand-in in-process.</summary>
        public readonly List<string> Printed = new List<string>();

        readonly string _ifname;
        PacketCommunicator _comm;
        readonly Dictionary<string, int> _snapshotRuns = new Dictionary<string, int>();
        int _lastSnapshotSeq = -1;
        /// <summary>libgdiplus draws text with pango, which one thread at a time may use.</summary>
        static readonly object RenderLock = new object();

        public StandIn(string ifname, string tx_ip = "127.0.0.2", string rx_ip = "127.0.0.3")
        {
            _ifname = ifname;
            Tx = new Unit(CNETICF.ID_TX, "TX-STANDIN", tx_ip, "00:20:FE:00:00:02");
            Rx = new Unit(CNETICF.ID_RX, "RX-STANDIN", rx_ip, "00:20:FE:00:00:03");
            Rx.ConnectedTx = Tx;
        }

        public void Start()
        {
            LivePacketDevice device = LivePacketDevice.AllLocalMachine.First(d => d.Name == _ifname);
            _comm = device.Open(65536, PacketDeviceOpenAttributes.Promiscuous, 500);
            using (BerkeleyPacketFilter filter = _comm.CreateFilter("udp and dst port " + UNIT_PORT))
            {
                _comm.SetFilter(filter);
            }
            Run(CaptureLoop);
            foreach (Unit u in new[] { Tx, Rx })
            {
                Unit unit = u;
                UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(unit.Ip), UNIT_PORT));
                Run(() => UdpLoop(unit, udp));
                Listen(unit, 25, Telnet);
                Listen(unit, 6752, Display);
            }
            Print(string.Format("stand-in on {0}: {1} {2} {3}, {4} {5} {6}", _ifname, Tx.Name, Tx.Ip, Tx.Mac, Rx.Name, Rx.Ip, Rx.Mac));
        }

        public void Print(string line)
        {
            lock (Printed)
            {
                Printed.Add(line);
            }
            Console.WriteLine(line);
        }

        static void Run(ThreadStart body)
        {
            new Thread(body) { IsBackground = true }.Start();
        }

        void Listen(Unit unit, int port, Action<Unit, TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(unit.Ip), port);
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() =>
                    {
                        try
                        {
                            serve(unit, client);
                        }
                        catch (IOException)
                        {
                        }
                        client.Close();
                    });
                }
            });
        }

        #region capture: TF6x0 messages and snapshot requests
        void CaptureLoop()
        {
            while (true)
            {
                Packet p;
                if (_comm.ReceivePacket(out p) != PacketCommunicatorReceiveResult.Ok || p.Ethernet.IpV4.Udp == null)
                {
                    continue;
                }
                TFPacketData req = new TFPacketData();
                req.source_mac = p.Ethernet.Source;
                req.source_ip = p.Ethernet.IpV4.Source;
                req.dest_ip = p.Ethernet.IpV4.Destination;
                req.source_port = p.Ethernet.IpV4.Udp.SourcePort;
                req.payload = p.Ethernet.IpV4.Udp.Payload;
                byte[] buf = req.payload.ToArray();
                if (buf.Length >= 20 && NetUtil.CheckHeader(buf, 0) && buf[11] == 3)
                {
                    // each request comes twice with one sequence number: the copy is dropped
                    int seq = buf[8] * 256 + buf[9];
                    if (req.dest_ip.ToString() == Tx.Ip && seq != _lastSnapshotSeq)
                    {
                        _lastSnapshotSeq = seq;
                        Snapshot(Tx, req, buf[18], buf[19]);
                    }
                }
                else if (TFUnformatter.UnformatData(ref req))
                {
                    Unit unit = req.product_id == "6301" ? Tx : Rx;
                    string dest = req.dest_ip.ToString();
                    if (dest == unit.Ip || dest.StartsWith("255."))
                    {
                        Answer(unit, req);
                    }
                }
            }
        }

        void Answer(Unit unit, TFPacketData req)
        {
            if (req.op_code == NET_PROTOCOL_OPCODE.OPCODE_ECHOTEST && unit == Tx)
            {
                byte[] msg = new byte[33];
                Describe(unit, msg);
                Array.Copy(IPAddress.Parse(Rx.Ip).GetAddressBytes(), 0, msg, 27, 4);
                msg[31] = 0x01;
                msg[32] = 0x02;
                Reply(unit, req, req.command_type, req.op_code, msg);
            }
            else if (req.op_code == NET_PROTOCOL_OPCODE.OPCODE_REQ_CONNECTEDTABLE && unit == Rx)
            {
                byte[] msg = new byte[95];
                Describe(unit, msg);
                msg[27] = 0x02;
                if (unit.ConnectedTx != null)
                {
                    PutMac(unit.ConnectedTx.Mac, msg, 28);
                    Array.Copy(IPAddress.Parse(unit.ConnectedTx.Ip).GetAddressBytes(), 0, msg, 34, 4);
                }
                msg[78] = (byte)(unit.Power == "ON" ? 1 : 0);
                msg[79] = 2066 / 256;
                msg[80] = 2066 % 256;
                // connection method and the two default transmitters, as UpdateConnMethod wrote them
                Array.Copy(unit.Settings, 0x1c8, msg, 83, 9);
                msg[92] = 0x01;
                msg[93] = 0x02;
                Reply(unit, req, req.command_type, req.op_code, msg);
            }
            else if (req.op_code == NET_PROTOCOL_OPCODE.OPCODE_UPDATE_DATA)
            {
                Update(unit, req);
            }
        }

        void Update(Unit unit, TFPacketData req)
        {
            byte[] m = req.msg;
            int offset = m.Length >= 3 ? m[0] * 256 + m[1] : 0;
            switch (m.Length)
            {
                case 49:
                    int count = Math.Min(m[2], unit.Settings.Length - offset);
                    byte[] data = new byte[3 + count];
                    Array.Copy(m, data, 3);
                    Array.Copy(unit.Settings, offset, data, 3, count);
                    byte[] buf = new byte[16 + data.Length];
                    CNETICF.FormatUpdateData(ref buf, unit.TypeId, data.Length, data);
                    Send(unit, req, buf);
                    Print(string.Format("{0}: settings read at 0x{1:x}, {2} bytes", unit.Name, offset, count));
                    break;
                case 47:
                    Array.Copy(m, 3, unit.Settings, offset, Math.Min(m[2], unit.Settings.Length - offset));
                    Print(string.Format("{0}: settings written at 0x{1:x}: {2}", unit.Name, offset, BitConverter.ToString(m, 3, m[2])));
                    break;
                case 15:
                    unit.Name = Encoding.Default.GetString(m, 0, Math.Max(0, Array.IndexOf(m, (byte)0)));
                    Print(string.Format("{0}: name changed", unit.Name));
                    break;
                case 4:
                    unit.Ip = new IPAddress(m).ToString();
                    Print(string.Format("{0}: address changed to {1}", unit.Name, unit.Ip));
                    break;
                case 255:
                    Print(string.Format("{0}: reboot", unit.Name));
                    break;
            }
        }

        static void Describe(Unit unit, byte[] msg)
        {
            PutMac(unit.Mac, msg, 1);
            Array.Copy(IPAddress.Parse(unit.Ip).GetAddressBytes(), 0, msg, 7, 4);
            byte[] name = Encoding.Default.GetBytes(unit.Name);
            msg[11] = (byte)Math.Min(name.Length, 15);
            Array.Copy(name, 0, msg, 12, msg[11]);
        }

        static void PutMac(string mac, byte[] msg, int at)
        {
            byte[] bytes = mac.Split(':').Select(s => Convert.ToByte(s, 16)).ToArray();
            Array.Copy(bytes, 0, msg, at, 6);
        }

        void Reply(Unit unit, TFPacketData req, NET_PROTOCOL_CMDTYPE command_type, NET_PROTOCOL_OPCODE op_code, byte[] msg)
        {
            byte[] buf = new byte[16 + msg.Length];
            CNETICF.FormatData(ref buf, unit.TypeId, command_type, op_code, msg.Length, msg);
            Send(unit, req, buf);
        }

        void Send(Unit unit, TFPacketData req, byte[] payload)
        {
            TFPacketData pkt = new TFPacketData();
            pkt.source_mac = new MacAddress(unit.Mac);
            pkt.dest_mac = req.source_mac;
            pkt.source_ip = new IpV4Address(unit.Ip);
            pkt.dest_ip = req.source_ip;
            pkt.source_port = UNIT_PORT;
            pkt.dest_port = req.source_port;
            pkt.msg = payload;
            lock (_comm)
            {
                _comm.SendPacket(PacketSender.BuildUdpPacket(pkt));
            }
        }

        /// <summary>
        /// count frames every seconds seconds to the requester's port 7777 until a request with
        /// count 0; each frame is sent as chunks of 2 bytes, a chunk number from 0 (0xFFFF for
        /// the last one) and the image bytes.
        /// </summary>
        void Snapshot(Unit unit, TFPacketData req, int seconds, int count)
        {
            string key = req.source_ip.ToString();
            int run;
            lock (_snapshotRuns)
            {
                _snapshotRuns.TryGetValue(key, out run);
                _snapshotRuns[key] = ++run;
            }
            Print(string.Format("{0}: snapshots to {1}: {2}", unit.Name, key, count == 0 ? "stop" : count + " every " + seconds + " s"));
            if (count == 0)
            {
                return;
            }
            req.source_port = 7777;
            Run(() =>
            {
                for (int frame = 1; ; frame++)
                {
                    lock (_snapshotRuns)
                    {
                        if (_snapshotRuns[key] != run)
                        {
                            return;
                        }
                    }
                    byte[] image = Render(unit, frame);
                    int chunks = Math.Max(2, (image.Length + 1399) / 1400);
                    for (int i = 0; i < chunks; i++)
                    {
                        int from = Math.Min(image.Length, i * 1400);
                        int len = Math.Min(1400, image.Length - from);
                        int number = i == chunks - 1 ? 0xFFFF : i;
                        byte[] chunk = new byte[4 + len];
                        chunk[2] = (byte)(number / 256);
                        chunk[3] = (byte)(number % 256);
                        Array.Copy(image, from, chunk, 4, len);
                        Send(unit, req, chunk);
                    }
                    Thread.Sleep(Math.Max(1, seconds) * 1000 / count);
                }
            });
        }

        static byte[] Render(Unit unit, int frame)
        {
            lock (RenderLock)
            using (Bitmap bmp = new Bitmap(160, 90))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = new Font(FontFamily.GenericSansSerif, 10))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.Navy);
                g.DrawString(unit.Name + " #" + frame, font, Brushes.White, 4, 4);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
        #endregion

        #region kernel sockets: text queries, console commands, telnet and the display
        void UdpLoop(Unit unit, UdpClient udp)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] bs = udp.Receive(ref from);
                if (bs.Length >= 17 && NetUtil.CheckHeader(bs, 0) && bs[11] == 2)
                {
                    // Console commands are only printed, never run, and no reply is ever sent.
                    // AV950.ExecuteCmd expects a reply at its local port when it asks for one.
                    Print(string.Format("{0}: console command: {1}", unit.Name, Encoding.Default.GetString(bs, 17, bs.Length - 17)));
                    continue;
                }
                string key = Encoding.Default.GetString(bs).Trim();
                string value;
                switch (key)
                {
                    case "name": value = unit.Name; break;
                    case "ip": value = unit.Ip; break;
                    case "mac": value = unit.Mac; break;
                    case "type": value = unit.TypeId == CNETICF.ID_TX ? "TX" : "RX"; break;
                    default: value = "unknown"; break;
                }
                Print(string.Format("{0}: query {1}", unit.Name, key));
                byte[] answer = Encoding.Default.GetBytes(key + "=" + value);
                udp.Send(answer, answer.Length, from);
            }
        }

        void Telnet(Unit unit, TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string[] prompts = { "Password: ", "# " };
            Write(stream, unit.Name + " login: ");
            string line;
            for (int stage = 0; (line = reader.ReadLine()) != null; stage++)
            {
                Print(string.Format("{0}: telnet: {1}", unit.Name, stage == 1 ? "****" : line));
                Write(stream, prompts[Math.Min(stage, 1)]);
            }
        }

        void Display(Unit unit, TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            byte[] bs = new byte[256];
            int n;
            while ((n = stream.Read(bs, 0, bs.Length)) > 0)
            {
                foreach (string cmd in Encoding.ASCII.GetString(bs, 0, n).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] words = cmd.Trim().ToUpperInvariant().Split(' ');
                    if (words.Length == 2 && words[0] == "POWER" && (words[1] == "ON" || words[1] == "OFF"))
                    {
                        unit.Power = words[1];
                    }
                    else if (words.Length == 2 && words[0] == "INPUT")
                    {
                        unit.Input = words[1];
                    }
                    Print(string.Format("{0}: display: {1}", unit.Name, cmd));
                    Write(stream, string.Format("POWER={0} INPUT={1}\r\n", unit.Power, unit.Input));
                }
            }
        }

        static void Write(NetworkStream stream, string text)
        {
            byte[] bs = Encoding.ASCII.GetBytes(text);
            stream.Write(bs, 0, bs.Length);
        }
        #endregion
    }

    class Program
    {
        static void Main(string[] args)
        {
            StandIn standIn = new StandIn(args.Length > 0 ? args[0] : "lo");
            standIn.Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
