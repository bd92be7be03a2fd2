/*
 * Gathers small helpers for device handling: a probe for whether a file is locked, a device record
 * whose string properties are set by name, a name/value item and a settings struct with preset
 * defaults. CAVInfo sends SetValue and SetValueList through its reflection indexer while holding
 * its own mutex. A batch of updates is therefore applied without other SetValue callers
 * interleaving. AVExtraSetting only gets its non-zero defaults from its int-argument constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Net.Sockets;

namespace BriroNia
{
    public class FileUtility
    {
        /// <summary>
        /// Opens the file for exclusive read-write access and closes it at once; an IOException
        /// means the open failed. A missing file also returns true, since FileNotFoundException is
        /// an IOException. An access-denied error is not caught and reaches the caller.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return false;
        }
    }
    public class CDeviceHandler
    {
        private AVInfo _info;
        private Thread _thread;

        public CDeviceHandler(AVInfo info)
        {
            _info = info;
        }
        public Thread DeviceThread
        {
            get { return _thread; }
        }
        public void Start()
        {
            if (_thread != null)
            {
                _thread.Abort();
            }

        }
    }
    public class CAVInfo
    {
        /// <summary>
        /// Unnamed, so it only orders threads inside this process.
        /// </summary>
        Mutex mx;
        public CAVInfo()
        {
            mx = new Mutex();
        }
        /// <summary>
        /// Resolves propertyName by reflection on the runtime type, case-sensitively. "ip" reaches
        /// the ip property, while "IP" makes GetProperty return null and the access throws a
        /// NullReferenceException. The value must be assignable to the property's type; every
        /// property shown is a string. The indexer itself takes no lock.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                return this.GetType().GetProperty(propertyName).GetValue(this, null);
            }
            set
            {
                this.GetType().GetProperty(propertyName).SetValue(this, value, null);
            }
        }
        public string type_id { get; set; }
        public string name { get; set; }
        public string ip { get; set; }
        public string status { get; set; }
        public string tx_ip { get; set; }
        public string hostname_id { get; set; }

        public string ch_select { get; set; }
        public string dip_switch { get; set; }
        public string ast_device_status { get; set; }

        /// <summary>
        /// If the property write throws, the mutex is still released before the exception goes on.
        /// </summary>
        public void SetValue(string k, string v)
        {
            mx.WaitOne();
            try
            {
                this[k] = v;
            }
            finally
            {
                mx.ReleaseMutex();
            }
        }
        public void SetValue(KeyValuePair<string, string> kv)
        {
            SetValue(kv.Key, kv.Value);
        }
        /// <summary>
        /// Takes the mutex once for the whole list, so SetValue calls from other threads cannot
        /// interleave with the batch. A failing key stops the loop with the earlier pairs already
        /// applied, and the mutex is still released.
        /// </summary>
        public void SetValueList(List<KeyValuePair<string,string>> list)
        {
            mx.WaitOne();
            try
            {
                foreach (KeyValuePair<string, string> kv in list)
                {
                    this[kv.Key] = kv.Value;
                }
            }
            finally
            {
                mx.ReleaseMutex();
            }
        }
    }

    public class IfItem
    {
        public String Name = String.Empty;
        public String Value = String.Empty;
        public object Tag = null;

        public IfItem(String name, String value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Returns Name only, so anything that shows the item as text shows its name, not its
        /// Value.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public struct AVExtraSetting
    {
        public int type_id;
        public string ip;
        public string mac;
        public string netmask;
        public string gateway;

        public byte baudrate;
        public byte is_unicast;
        public byte bandwidth;
        public byte refresh_mode;
        public byte hotkey;
        public byte ir_in;
        public byte mic_in;
        public byte conn_method;
        public byte[] tx_ip_1;
        public byte[] tx_ip_2;
        public Int32 allowed_idle_mins;
        public byte ValueChanged;
        /// <summary>
        /// The int argument is not read. default(AVExtraSetting) leaves every byte at 0 and both
        /// tx_ip arrays null. This constructor instead sets most byte options to 0xff and
        /// conn_method to 0, and allocates four-byte tx_ip arrays.
        /// </summary>
        public AVExtraSetting(int i)
        {
            type_id = ProtocolHandler.CNETICF.ID_TX;
            ip = String.Empty;
            mac = String.Empty;
            netmask = String.Empty;
            gateway = String.Empty;
            baudrate = 0xff;
            is_unicast = 0xff;
            bandwidth = 0xff;
            refresh_mode = 0xff;
            hotkey = 0xff;
            ir_in = 0xff;
            mic_in = 0xff;
            conn_method = 0x0;
            tx_ip_1 = new byte[4];
            tx_ip_2 = new byte[4];
            ValueChanged = 0;
            allowed_idle_mins = 0;
        }
    }
}
