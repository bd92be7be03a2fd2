/*
 * Keeps one TCP link to a device at target_ip, port 6752, from a given local address, and tracks
 * the device's power state and input source from its replies. Start runs TProc on a background
 * thread. TProc connects with retries, then loops: it polls the socket once a second and sends at
 * most one queued message per pass, at least two seconds apart. Callers queue bytes through
 * SendMessage under a lock on qMsg. Replies go first to a waiting RunOnceCommandDict entry,
 * otherwise to VerifyMonitorStat or SetMonitorINP depending on LastSentCmd. Any error closes the
 * socket, and TProc calls Start again to reconnect.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections;

namespace BriroNia
{
    public class SoIPConnection : TcpClient
    {
        /// <summary>
        /// Changing this after a connect takes effect only when DoConnect next builds the endpoint,
        /// that is, on the next reconnect.
        /// </summary>
        public string Target_IP
        {
            get
            {
                return target_ip;
            }
            set
            {
                target_ip = value;
            }
        }

        private string local_ip = null;
        private string target_ip = null;

        public struct MsgStruct
        {
            public string cmd;
            public byte[] bs_msg;
        };

        /// <summary>
        /// Filled by SendMessage on caller threads and drained by TProc; both take lock(qMsg)
        /// around the queue operation.
        /// </summary>
        private Queue<MsgStruct> qMsg = null;
        /// <summary>
        /// Sliding windows of the most recent received bytes, one per pattern. They are fields, so
        /// they persist across receives and a pattern split over two packets still matches.
        /// </summary>
        private byte[] _msgbuf_on = null;
        private byte[] _msgbuf_off = null;
        private const int MSG_BUF_SIZE = 64;

        /// <summary>
        /// Time of the last on/off pattern match. TProc turns an ON state back to OFF once this is
        /// more than 30 seconds old.
        /// </summary>
        private DateTime verify_datetime;
        private MonitorOnOff _onoff;
        /// <summary>
        /// Default on/off patterns shared by every instance and keyed by MonitorOnOff. They replace
        /// a null or empty per-connection MonitorOnFilter or MonitorOffFilter.
        /// </summary>
        private static Hashtable MonitorOnOffFilterTable = new Hashtable();
        private Hashtable MonitorOnOffFilter = null;

        public MonitorOnOff IsMonitorOnOff
        {
            get { return _onoff; }
        }

        public string InputSource { get; set; }
        public string INPRegex { get; set; }
        private bool _connection_alive = false;

        private bool _to_terminate = false;
        public bool ConnectionAlive
        {
            get { return _connection_alive; }
        }

        public bool ToTerminate
        {
            // Assigning any value, even false, sets the flag. Nothing in this class clears it, so
            // a terminated connection does not restart.
            set
            {
                _to_terminate = true;
            }
        }

        public enum MonitorOnOff
        {
            ON = 0,
            OFF = 1
        }

        /// <summary>
        /// 裝置電源開/關時透過SoIP送出的bytes, 用來判斷是否為"裝置不在線"
        /// </summary>
        public byte[] MonitorStatCommand
        {
            get
            {
                return bsMonitorStat;
            }
            set
            {
                bsMonitorStat = value;
            }
        }

        /// <summary>
        /// 判斷裝置是否開機
        /// </summary>
        public byte[] MonitorOnFilter
        {
            get { return bsMonitorOnFilter; }
            set { bsMonitorOnFilter = value; }
        }

        /// <summary>
        /// 判斷裝置是否關機
        /// </summary>
        public byte[] MonitorOffFilter
        {
            get { return bsMonitorOffFilter; }
            set { bsMonitorOffFilter = value; }
        }

        /// <summary>
        /// 裝置電源開/關時透過SoIP送出的bytes, 用來判斷是否為"裝置不在線"
        /// </summary>
        private byte[] bsMonitorStat = null;

        /// <summary>
        /// 判斷裝置是否開機
        /// </summary>
        private byte[] bsMonitorOnFilter = null;
        /// <summary>
        /// 判斷裝置是否關機
        /// </summary>
        private byte[] bsMonitorOffFilter = null;

        /// <summary>
        /// Only stores the addresses and resets state; no socket work happens until Start.
        /// </summary>
        public SoIPConnection(string local_ip, string target_ip)
        {
            this.local_ip = local_ip;
            this.target_ip = target_ip;

            _msgbuf_on = new byte[MSG_BUF_SIZE];
            _msgbuf_off = new byte[MSG_BUF_SIZE];
            // The windows start filled with 0x20 rather than zeros. A pattern can be at most
            // MSG_BUF_SIZE bytes, because VerifyMonitorStat writes at index pattern length − 1.
            for (int i = 0; i < MSG_BUF_SIZE; i++)
            {
                _msgbuf_on[i] = _msgbuf_off[i] = 0x20;
            }

            _onoff = MonitorOnOff.OFF;
            _connection_alive = false;
            verify_datetime = DateTime.Now;
            qMsg = new Queue<MsgStruct>();
            _to_terminate = false;
            MonitorOnOffFilter = new Hashtable();

            RunOnceCommandDict = new Dictionary<string, CommandInfo>();
        }

        /// <summary>
        /// A request awaiting a one-off reply. Within this class, TProc appends received bytes to
        /// Response while State is 1, and sets State to 2 when no reply arrives within 2 seconds of
        /// ReqTime.
        /// </summary>
        public class CommandInfo
        {
            public byte[] Request { get; set; }
            public List<byte> Response { get; set; }
            public DateTime ReqTime { get; set; }
            public DateTime RespTime { get; set; }
            public int State { get; set; }
            public string RegEx { get; set; }
            public int RecvFlag { get; set; }
        }
        public Dictionary<string, CommandInfo> RunOnceCommandDict;

        /// <summary>
        /// Encodes the pattern with Encoding.Default and stores it in the shared table, replacing
        /// any pattern already held for that state, so it changes matching for every connection.
        /// </summary>
        public static void AddMonitorOnOffFilter(MonitorOnOff onoff, string filter_string)
        {
            byte[] bs = Encoding.Default.GetBytes(filter_string);

            if (MonitorOnOffFilterTable.Contains(onoff))
            {
                MonitorOnOffFilterTable[onoff] = bs;
            }
            else
            {
                MonitorOnOffFilterTable.Add(onoff, bs);
            }
        }

        /// <summary>
        /// Writes the shared static table, so the pattern applies to every connection;
        /// per-connection patterns go through MonitorOnFilter and MonitorOffFilter instead.
        /// </summary>
        public void SetMonitorOnOffFilter(MonitorOnOff onoff, byte[] bs_filter)
        {
            if (MonitorOnOffFilterTable.Contains(onoff))
            {
                MonitorOnOffFilterTable[onoff] = bs_filter;
            }
            else
            {
                MonitorOnOffFilterTable.Add(onoff, bs_filter);
            }
        }

        /// <summary>
        /// Each call starts one more TProc thread, so call it once; TProc calls it again whenever
        /// its loop ends. After ToTerminate is set it does nothing.
        /// </summary>
        public void Start()
        {
            if (_to_terminate)
            {
                return;
            }

            Thread t = new Thread(new ThreadStart(TProc));
            // A background thread does not keep the process alive at exit.
            t.IsBackground = true;
            t.Start();
        }

        private void DoConnect()
        {
            // After an error TProc sets Client to null, so each reconnect gets a fresh socket
            // here.
            if (Client == null)
            {
                Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }

            //設定本地的連接端點
            Client.Bind(new IPEndPoint(IPAddress.Parse(local_ip), 0));
            // Port 0 in the bind lets the system pick the local port. The 3-second timeouts make a
            // stalled Receive or Send throw, which TProc treats as a dropped link.
            Client.ReceiveTimeout = 3000;
            Client.SendTimeout = 3000;

            //取得遠端裝置連接端點
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(target_ip), 6752);

            // 如果連線失敗，不斷重試
            while (!_to_terminate)
            {
                // Retries every 5 seconds until the connect succeeds or termination is requested.
                // In the second case the socket stays unconnected, and TProc skips its loop and
                // ends.
                try
                {
                    Connect(ep);
                    break;
                }
                catch (Exception)
                {
                    ToLog(string.Format("Connect {0} failed", target_ip));
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Raw traffic of the connection whose target equals this value is written to the log; as a
        /// public static field it can be changed at run time.
        /// </summary>
        public static string DEBUG_TARGET_IP = "10.0.46.181";
        // 處理Telnet連線作業
        private void TProc()
        {
            DoConnect();

            // Stays false when the loop above ended because of termination rather than a successful
            // connect.
            _connection_alive = Client.Connected;

            byte[] bs = new byte[256];
            // Set one minute back so the first queued message is sent without the 2-second wait.
            DateTime lastDT = DateTime.Now.AddMinutes(-1);
            string lastCmd = String.Empty;       // 每次指令下達時間都要間隔超過2秒

            while (!_to_terminate)
            {
                try
                {
                    if (Client.Poll(1000000, SelectMode.SelectRead))            // 一秒詢問一次, 等待
                    {
                        // Receives up to 256 bytes, so a longer reply arrives over several passes.
                        int nread = Client.Receive(bs);
                        // Zero bytes after a readable poll: the device closed the link, so the
                        // catch below drops it and the restart reconnects.
                        if (nread == 0)
                        {
                            throw new SocketException((int)SocketError.ConnectionReset);
                        }
                        string msg = Encoding.Default.GetString(bs, 0, nread);

                        if (target_ip == DEBUG_TARGET_IP)
                        {
                            Logger.ToLog(string.Format("response: ip={0} resp={1}({2})", target_ip, msg, BitConverter.ToString(bs, 0, nread)));
                        }

                        #region (1) 處理RunOnceCommandDict的邏輯
                        // While a run-once command waits (State 1), every received chunk goes to
                        // it and the rest of the pass is skipped, including status parsing,
                        // sending and the 30-second check.
                        if (RunOnceCommandDict.Count > 0)
                        {
                            string ckey = RunOnceCommandDict.Keys.Where(a => RunOnceCommandDict[a].State == 1).FirstOrDefault();
                            if (ckey != null)
                            {
                                CommandInfo cInfo = RunOnceCommandDict[ckey];
                                // A RespTime still at its default marks the first chunk, so a
                                // caller must leave RespTime unset when arming a command. Chunks
                                // of 10 and 6 bytes leave Response with 16 bytes and RespTime at
                                // the second arrival.
                                if (cInfo.RespTime == DateTime.MinValue)
                                {
                                    cInfo.Response = new List<byte>();
                                }

                                cInfo.Response.AddRange(bs.Take(nread));

                                cInfo.RespTime = DateTime.Now;
                                RunOnceCommandDict[ckey] = cInfo;

                                continue;
                            }
                        }
                        #endregion

                        // Replies are matched by the last status command sent.
                        if (LastSentCmd == "monitor_stat")
                        {
                            // A per-connection ON pattern takes precedence; otherwise both shared
                            // patterns must exist before any parsing happens.
                            if (bsMonitorOnFilter != null)
                            {
                                //自訂的MonitorOnOff bytes
                                VerifyMonitorStat(bs, nread, bsMonitorOnFilter, bsMonitorOffFilter);
                            }
                            else if (MonitorOnOffFilterTable.Contains(MonitorOnOff.ON) &&
                                        MonitorOnOffFilterTable.Contains(MonitorOnOff.OFF))
                            {
                                VerifyMonitorStat(bs, nread);
                            }
                        }
                        else if (LastSentCmd == "monitor_get_inp")
                        {
                            SetMonitorINP(bs, nread);
                        }
                    }
                    else
                    {
                        #region (3) 處理指令送出後未收到回應的逾時設計
                        // Runs only on passes where the poll found nothing to read. A waiting
                        // command whose ReqTime is over 2 seconds old is marked State 2.
                        if (RunOnceCommandDict.Count > 0)
                        {
                            string ckey = RunOnceCommandDict.Keys.Where(a => RunOnceCommandDict[a].State == 1).FirstOrDefault();
                            if (ckey != null)
                            {
                                CommandInfo cInfo = RunOnceCommandDict[ckey];
                                if (DateTime.Now.Subtract(cInfo.ReqTime).TotalSeconds > 2)
                                {
                                    cInfo.State = 2;        //超過2秒沒收到回應
                                    RunOnceCommandDict[ckey] = cInfo;
                                }
                            }
                        }
                        #endregion
                    }

                    // Only one message is sent per pass, so a long queue drains at most one
                    // message every 2 seconds.
                    if (qMsg.Count > 0)
                    {
                        MsgStruct ms;
                        lock (qMsg)
                        {
                            ms = qMsg.Dequeue();
                        }
                        // 與上最後一個指令的後續指令下達時間要間隔超過2秒
                        int nSec = (int)DateTime.Now.Subtract(lastDT).TotalSeconds;
                        if (nSec < 2)
                        {
                            Thread.Sleep(1000 * (2 - nSec));
                        }

                        lastCmd = ms.cmd;       //測出目標和最後下的指令
                        if (ms.cmd == "monitor_get_inp" || ms.cmd == "monitor_stat")
                        {
                            LastSentCmd = ms.cmd;
                        }
                        if (target_ip == DEBUG_TARGET_IP)
                        {
                            Logger.ToLog(string.Format("request: ip={0} cmd={1}({2})", target_ip, lastCmd, BitConverter.ToString(ms.bs_msg)));
                        }
                        // A send that exceeds the 3-second timeout throws and the catch
                        // reconnects; the message is already dequeued and is not queued again.
                        Client.Send(ms.bs_msg);
                        lastDT = DateTime.Now;
                    }

                    TimeSpan ts = DateTime.Now.Subtract(verify_datetime);
                    // With no pattern match for over 30 seconds, the state falls back to OFF, so a
                    // device that stops answering does not stay ON.
                    if (ts.TotalSeconds > 30 && _onoff == MonitorOnOff.ON)
                    {
                        _onoff = MonitorOnOff.OFF;
                    }
                }
                catch (Exception e)
                {
                    // Any socket or parse error drops this link; the restart below reconnects it.
                    _connection_alive = false;
                    if (Client != null)
                    {
                        Client.Close();
                    }
                    // A null Client makes DoConnect create a new socket on restart.
                    Client = null;

                    ToLog(target_ip + ":" + e.ToString());
                    break;
                }
            }

            // Reached after termination, when Start returns at once, or after an error, when Start
            // connects again.
            _onoff = MonitorOnOff.OFF;
            verify_datetime = DateTime.Now;
            Start();    // 自動restart it
        }

        /// <summary>
        /// TProc sets this at send time, not when a message is queued, so it names the status
        /// command whose reply is due. Callers can also set it directly.
        /// </summary>
        public string LastSentCmd { get; set; }

        /// <summary>
        /// Encodes with Encoding.Default and queues the bytes. cmd tags the message for LastSentCmd
        /// and the debug log.
        /// </summary>
        public void SendMessage(string msg, string cmd = "")
        {
            byte[] bs = Encoding.Default.GetBytes(msg);
            SendMessage(bs, cmd);
        }

        /// <summary>
        /// Only the two status commands update LastSentCmd, when TProc sends them, so other
        /// commands leave reply parsing unchanged.
        /// </summary>
        public void SendMessage(byte[] bs, string cmd = "")
        {
            MsgStruct ms;
            ms.cmd = cmd;
            ms.bs_msg = bs;
            lock (qMsg)
            {
                qMsg.Enqueue(ms);
            }
        }

        /// <summary>
        /// Stores the first INPRegex match in this one chunk as InputSource; with no match,
        /// InputSource keeps its old value. A null INPRegex makes the Regex constructor throw,
        /// which TProc's catch handles as a dropped link.
        /// </summary>
        private void SetMonitorINP(byte[] bs_msg, int len)
        {
            string responseText = Encoding.Default.GetString(bs_msg, 0, len);

            Regex rg = new Regex(INPRegex);
            var matches = rg.Matches(responseText);

            if (matches.Count > 0)
            {
                InputSource = matches[0].Value;
                if (Target_IP == DEBUG_TARGET_IP)
                {
                    Logger.ToLog(target_ip + ": receiving input source=" + InputSource);
                }
            }
        }

        /// <summary>
        /// Pushes each received byte into both windows and compares each window with its pattern
        /// after every byte. With an ON pattern 01 02, receiving 05 01 02 leaves the window at 01
        /// 02 after the third byte, so the state becomes ON and verify_datetime is refreshed. If
        /// both patterns match at the same byte, ON wins. Returns with no change when a pattern is
        /// missing from both the argument and the shared table.
        /// </summary>
        private void VerifyMonitorStat(byte[] bs_msg, int len, byte[] bs_monitor_on = null, byte[] bs_monitor_off = null)
        {
            if (bs_monitor_on == null || bs_monitor_on.Length == 0)
            {
                // 使用預設的MonitorOnOff bytes
                if (!MonitorOnOffFilterTable.ContainsKey(MonitorOnOff.ON))
                {
                    return;
                }
                bs_monitor_on = (byte[])MonitorOnOffFilterTable[MonitorOnOff.ON];
            }

            if (bs_monitor_off == null || bs_monitor_off.Length == 0)
            {
                if (!MonitorOnOffFilterTable.ContainsKey(MonitorOnOff.OFF))
                {
                    return;
                }
                bs_monitor_off = (byte[])MonitorOnOffFilterTable[MonitorOnOff.OFF];
            }

            for (int i = 0; i < len; i++)
            {
                // Only the first pattern-length bytes of the 64-byte buffer are shifted and
                // compared; the rest is never read.
                for (int j = 0; j < bs_monitor_on.Length - 1; j++)
                {
                    _msgbuf_on[j] = _msgbuf_on[j + 1];
                }
                _msgbuf_on[bs_monitor_on.Length - 1] = bs_msg[i];

                for (int j = 0; j < bs_monitor_off.Length - 1; j++)
                {
                    _msgbuf_off[j] = _msgbuf_off[j + 1];
                }
                _msgbuf_off[bs_monitor_off.Length - 1] = bs_msg[i];

                if (CompareBytes(_msgbuf_on, bs_monitor_on, bs_monitor_on.Length))
                {
                    _onoff = MonitorOnOff.ON;
                    verify_datetime = DateTime.Now;
                }
                else if (CompareBytes(_msgbuf_off, bs_monitor_off, bs_monitor_off.Length))
                {
                    _onoff = MonitorOnOff.OFF;
                    verify_datetime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Compares the first len bytes; both arrays must be at least len long.
        /// </summary>
        private bool CompareBytes(byte[] bs1, byte[] bs2, int len)
        {
            for (int i = 0; i < len; i++)
            {
                if (bs1[i] != bs2[i])
                {
                    return false;
                }
            }

            return true;
        }

        private void ToLog(string msg)
        {
            Logger.ToLog(AppDomain.CurrentDomain.BaseDirectory, "soip", msg);
        }
    }
}
