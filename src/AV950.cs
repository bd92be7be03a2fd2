using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace BriroNia
{
    /// <summary>
    /// Sends console commands to the units and keeps what their writers share: the sequence
    /// number of "AV9z" messages, the transmitter list and one mutex per unit.
    /// </summary>
    public class AV950
    {
        public static Mutex mxSequence = new Mutex();
        public static ushort SequenceID = 0;

        static Dictionary<string, Mutex> dictMutex = new Dictionary<string, Mutex>();

        /// <summary>
        /// The same list as APManager.slTx.
        /// </summary>
        public static SortedList slTxList
        {
            get { return APManager.slTx; }
        }

        /// <summary>
        /// ip holds the unit's address in its first n bytes, cmd the command in its first len bytes.
        /// </summary>
        public static void ExecuteShellCommand(byte[] ip, byte[] cmd, int len, int n)
        {
            byte[] addr = new byte[n];
            Array.Copy(ip, addr, n);
            ExecuteCmd(new IPAddress(addr).ToString(), Encoding.Default.GetString(cmd, 0, len), false);
        }

        /// <summary>
        /// Sends the console command to the unit's command port; a reply, when asked for, comes
        /// back to the local port of NetUtil.UdpQuery.
        /// </summary>
        public static void ExecuteCmd(string ip, string cmd, bool waitForResponse)
        {
            lock (NetUtil.UdpQuery)
            {
                if (NetUtil.UdpQuery.Client.LocalEndPoint == null)
                {
                    NetUtil.UdpQuery.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                }
                ushort port = (ushort)((IPEndPoint)NetUtil.UdpQuery.Client.LocalEndPoint).Port;
                byte[] msg = NetUtil.FormatConsoleCommandMessage(port, cmd, waitForResponse);
                NetUtil.UdpQuery.Send(msg, msg.Length, new IPEndPoint(IPAddress.Parse(ip), NetUtil.CMD_PORT));
            }
        }

        public static Mutex GetMutexByIP(string ip)
        {
            lock (dictMutex)
            {
                Mutex mx;
                if (!dictMutex.TryGetValue(ip, out mx))
                {
                    mx = new Mutex();
                    dictMutex.Add(ip, mx);
                }
                return mx;
            }
        }
    }

    public enum VWScreenMode
    {
        LandScape
    }
}
