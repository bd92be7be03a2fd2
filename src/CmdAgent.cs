/*
 * Delivers a text command to a device by IP in one of three ways: through AV950's command calls,
 * through a BCClient, or by writing a line over a TelnetConnection with retries. The instance form
 * carries target_ip and cmd, so Start and StartEx can run the delivery on a background thread
 * while the caller goes on.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets;
namespace BriroNia
{
    public class CmdAgent
    { 
        public string target_ip;
        public string cmd;

        public CmdAgent(){
        }
        public CmdAgent(string ip, string cmd)
        {
            this.target_ip = ip;
            this.cmd = cmd;
        }
        /// <summary>
        /// The command text is encoded with the system default code page, and the address is passed
        /// as its raw bytes. IPAddress.Parse throws FormatException on malformed text before
        /// anything is sent.
        /// </summary>
        public static void Execute(string target_ip,string cmd)
        {
            IPAddress ip = IPAddress.Parse(target_ip);
            Byte[] bs = Encoding.Default.GetBytes(cmd);
            AV950.ExecuteShellCommand(ip.GetAddressBytes(), bs, bs.Length, 4);
        }
        public void BCClientExecute()
        {
            BCClient client = new BCClient();
            client.SendCommand(this.target_ip, this.cmd);
        }
        public void Execute()
        {
            AV950.ExecuteCmd(this.target_ip, this.cmd, true);
        }
        /// <summary>
        /// ++retries &lt; 4 allows three attempts: retries becomes 1, 2 and 3, and the fourth check
        /// fails. Each failed connect or write closes the connection and waits one second. A
        /// successful write releases the per-IP mutex, closes the connection and stops. When AV950
        /// has a mutex for this IP, it keeps other holders of it from writing to the same device at
        /// the same time.
        /// </summary>
        public void Executex()
        {
            int retries = 0;

            while (++retries < 4)
            {
                TelnetConnection cnn = new TelnetConnection(target_ip, 25);

                // The constructor swallows a failed connect, so a failing connection shows up
                // here and is retried.
                if(!cnn.IsConnected)
                {
                    Logger.ToLog(String.Format("{0} not connected", target_ip));
                    cnn.Close();
                    Thread.Sleep(1000);
                    continue;
                }

                Mutex mx = AV950.GetMutexByIP(target_ip);
                try
                {
                    if (mx != null)
                    {    
                        mx.WaitOne();
                    }
                    cnn.WriteLine(cmd);

                }
                catch (Exception ex)
                {
                    Logger.ToLog(String.Format("execute failed: {0}: {1}", target_ip, cmd));
                    if (mx != null)
                    {
                        mx.ReleaseMutex();
                    }
                    cnn.Close();
                    Thread.Sleep(1000);
                    continue;
                }
                
                if (mx != null)
                {
                    mx.ReleaseMutex();
                }
                cnn.Close();
                break;

            }
        }
        public void Start()
        {
            // Binds to the parameterless instance Execute. Background threads do not keep the
            // process alive, so a command still running may be cut off on exit.
            Thread thread = new Thread(Execute);
            thread.IsBackground = true;
            thread.Start();
        }
        public void StartEx()
        {
            Thread thread = new Thread(BCClientExecute);
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
