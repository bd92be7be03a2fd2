/*
 * Defines a serializable key/value pair and the key names used for settings. It also defines a
 * request queue that hands text messages to a sender thread and lets each caller wait for its own
 * reply. QueMsg.Send puts the message on QueAgent's static queue, and IPCClient.Go fetches it and
 * sends it to the loopback IPC server. The sender then puts the reply, or null on failure, into
 * that message's RetQue, which Receive polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace BriroNia
{
    [Serializable()]
    public class HTable
    {
        public const String K_COMPANY = "company";
        public const String K_SYS = "system";

        public const String K_IP = "host_ip";
        public const String K_MASK = "host_mask";
        public const String K_BCAST = "host_bcast";
        public const String K_IF = "net_if";
        public const String K_MAC = "host_mac";

        public const String K_AUDIO_FACTOR = "audio_factor";
        public const String K_LAN_MANAGER_URL = "lan_manager_url";

        public const String K_MONITOR_ON = "monitor_on";
        public const String K_MONITOR_OFF = "monitor_off";
        public const String K_MONITOR_STAT = "monitor_stat";
        public const String K_MONITOR_INP = "monitor_inp";
        public const String K_MONITOR_GET_INP = "monitor_get_inp";
        public const String K_MONITOR_SET_INP = "monitor_set_inp";
        public const String K_MONITOR_SET_PREV_INP = "monitor_set_prev_inp";
        public const String K_SETVOL = "setvol";
        public const String K_LAMP = "lamp";
        public const String K_FILTER_CLEANING = "filter_cleaning";
        public const String K_MONITOR_ON_FILTERSTRING = "on_stat";
        public const String K_MONITOR_OFF_FILTERSTRING = "off_stat";
        public const String K_SETINP_WAIT_SECS = "wait_secs";
        public const String K_BELL_FILEPATH = "bell_filepath";
        public const String K_BG_FILEPATH = "bg_filepath";
        public const String K_EnterCode_Key = "EnterCode";
        /// <summary>
        /// These two values equal the CAVInfo property names ch_select and dip_switch, so they can
        /// be passed straight to CAVInfo's indexer or SetValue.
        /// </summary>
        public const String K_CONSOLE_CHSELECT = "ch_select";
        public const String K_CONSOLE_DIP = "dip_switch";

        private String _k;
        private String _v;

        public HTable()
        {
            ;
        }
        public HTable(String k, String v)
        {
            _k = k;
            _v = v;
        }
        public String K
        {
            set { _k = value; }
            get { return _k; }
        }
        public String V
        {
            set { _v = value; }
            get { return _v; }
        }
    }

    public class QueMsg
    {
        public byte[] Msg;
        public Queue<QueMsg> RetQue;

        /// <summary>
        /// Each message gets its own reply queue, so a caller only ever sees the answer to its own
        /// request.
        /// </summary>
        public QueMsg(String msg)
        {
            RetQue = new Queue<QueMsg>();
            Msg = Encoding.Default.GetBytes(msg);
        }
        public void Send()
        {
            QueAgent.SendQueMsg(this);
        }
        /// <summary>
        /// Polls once a second and gives up on the fourth empty check, so a caller waits about four
        /// seconds before getting null. A null entry from the sender marks a failed send or reply
        /// and yields an empty string. Any other entry is decoded with the system default code
        /// page.
        /// </summary>
        public String Receive()
        {
            int i = 0;

            while(RetQue.Count <= 0)
            {
                Thread.Sleep(1000);
                if(++i > 3)
                {
                    return null;
                }
            }

            QueMsg item = RetQue.Dequeue();

            if (item == null)
            {
                return String.Empty;
            }
            return Encoding.Default.GetString(item.Msg);
        }
    }
    public class QueAgent
    {
        static Queue<QueMsg> _Que1 = new Queue<QueMsg>();

        /// <summary>
        /// When more than three messages are waiting, all of them are dropped before the new one is
        /// added, and their callers then time out in Receive. The static queue is locked by each call.
        /// </summary>
        public static void SendQueMsg(QueMsg qmsg)
        {
            lock (_Que1)
            {
                if (_Que1.Count > 3)
                {
                    Logger.ToLog("Que count > 3");
                    _Que1.Clear();
                }
                _Que1.Enqueue(qmsg);
            }
        }
        /// <summary>
        /// Returns null at once when the queue is empty instead of waiting; IPCClient.Go polls it
        /// every 100 ms in that case.
        /// </summary>
        public static QueMsg FetchQueMsg()
        {
            lock (_Que1)
            {
                if (_Que1.Count > 0)
                {
                    return _Que1.Dequeue();
                }
            }
            return null;
        }
    }
}
