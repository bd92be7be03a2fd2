/*
 * Exchanges length-prefixed text frames over TCP on the loopback interface; each frame is a
 * two-byte big-endian length followed by that many bytes. IPCClient.Go drains QueAgent's queue,
 * sends each message as a frame and waits for one reply frame. IPCServer.Go accepts one connection
 * at a time, reads frames until that connection fails and answers each one with an "echo:" frame
 * from a task. NetHelper does the framed reads for both sides.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BriroNia
{
    public class NetHelper
    {
        public NetHelper()
        {
            ;
        }
        /// <summary>
        /// Replaces bs with a two-byte array and reads the length into it. It then replaces bs
        /// again with an array of exactly that length and fills it. Example: header bytes 0x01 0x2C
        /// give 256 + 44 = 300 bytes to read. A zero length, a closed peer or a socket error
        /// returns -1; on success the return is the payload length.
        /// </summary>
        public int ReceiveData(Socket s, ref byte[] bs, int startIndex)
        {
            bs = new byte[2];
            int ret = receiveData(s, 2, ref bs, 0);

            if (ret <= 0)
            {
                Logger.ToLog("1. ret=" + ret);
                return -1;
            }

            int data_len = 256 * bs[0] + bs[1];

            if (data_len <= 0)
            {
                Logger.ToLog("2. data_len=" + data_len);
                return -1;
            }

            bs = new byte[data_len];

            ret = receiveData(s, data_len, ref bs, 0);

            if (ret <= 0)
            {
                Logger.ToLog("3. ret=" + ret);
                return -1;
            }
            return data_len;
        }
        /// <summary>
        /// Reads one byte per Receive call until len bytes have arrived, storing them from
        /// startIndex onward. Receive returns 0 when the peer closes; that, or any count other than
        /// 1, gives -1. An exception is logged and also gives -1.
        /// </summary>
        private int receiveData(Socket s, int len, ref byte[] buf, int startIndex)
        {
            byte[] buffer = new byte[1];
            int ret = 0;
            int bufferIndex = startIndex;
            bool complete = false;

            while (true)
            {
                bool readFlag = false;

                try
                {
                    if (s.Receive(buffer, 1, SocketFlags.None) != 1)
                    {
                        return -1;
                    }
                    readFlag = true;
                    ret++;
                    buf[bufferIndex++] = buffer[0];
                    if (ret == len)
                    {
                        complete = true;
                        break;
                    }
                    if (!readFlag)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.ToLog(ex.ToString());
                    return -1;
                }
            }
            if (!complete)
            {
                return 0;
            }
            return ret;
        }
    }
    public class IPCServer : TcpListener
    {
        public static ushort IPCPORT = 0xc7b7;
        /// <summary>
        /// Binds to IPAddress.Loopback, so only processes on this machine can connect.
        /// </summary>
        public IPCServer()
            :base(IPAddress.Loopback, IPCPORT)
        {

        }
        /// <summary>
        /// Serves clients one after another: the inner loop reads frames from the current client
        /// until ReceiveData fails, then closes it and goes back to AcceptTcpClient. Each message
        /// is answered on its own task, so reading the next frame does not wait for the reply.
        /// Exceptions are logged and the outer loop keeps accepting. Start is called on entry.
        /// </summary>
        public void Go()
        {
            Start();
            byte[] buffer = null;
            NetHelper nh = new NetHelper();
            
            while (true)
            {
                try
                {
                    TcpClient client = AcceptTcpClient();
                    Console.WriteLine("accepted");

                    while (true)
                    {
                        int ret = nh.ReceiveData(client.Client, ref buffer, 0);
                        if (ret <= 0)
                        {
                            client.Close();
                            break;
                        }
                        String msg = Encoding.Default.GetString(buffer, 0, ret);
                        Task.Factory.StartNew( () => { ProcessMsg(client.Client, msg); });
                    }
                }
                catch (Exception ex)
                {
                    Logger.ToLog(ex.ToString());
                }
            }
        }
        /// <summary>
        /// Example: "hi" becomes "echo:hi", 7 bytes, sent as 0x00 0x07 followed by the text. Send
        /// errors are logged and the reply is dropped.
        /// </summary>
        void ProcessMsg(Socket s, String msg)
        {
            Logger.ToLog(msg);

            String echoMsg = "echo:" + msg;
            byte[] bs = Encoding.Default.GetBytes(echoMsg);
            byte[] retBuf = new byte[bs.Length + 2];

            retBuf[0] = (byte)(bs.Length / 256);
            retBuf[1] = (byte)(bs.Length % 256);

            Array.Copy(bs, 0, retBuf, 2, bs.Length);

            try
            {
                s.Send(retBuf, SocketFlags.None);
            }
            catch (Exception ex)
            {
                Logger.ToLog(ex.ToString());
            }

        }
    }
    public class IPCClient : TcpClient
    {
        public IPCClient()
            :base()
        {
        }
        /// <summary>
        /// With trying true it retries every five seconds until Connect succeeds. With false it
        /// gives up after the first failure, still after the five-second wait. Returns true once
        /// connected.
        /// </summary>
        public bool tryConnect(bool trying = true)
        {
            while (true)
            {
                try
                {
                    Connect("127.0.0.1", IPCServer.IPCPORT);
                    break;
                }
                catch (Exception ex)
                {
                    Logger.ToLog(ex.ToString());
                    Thread.Sleep(5000);
                    if(!trying)
                    {
                        return false;
                    }
                    continue;
                }
            }
            return true;
        }
        /// <summary>
        /// Sends on this.Client directly, so tryConnect must have succeeded first. Handles one
        /// message at a time: it sends, then blocks for exactly one reply frame before fetching the
        /// next. An exception enqueues null for the waiting caller and ends the loop, so later
        /// messages stay queued.
        /// </summary>
        public void Go()
        {
            int ret = 0;
            byte[] buf;
            NetHelper nh = new NetHelper();
            while (true)
            {
                QueMsg msg = QueAgent.FetchQueMsg();

                if (msg == null)
                {
                    Thread.Sleep(100);
                    continue;
                }

                // Two bytes of length, high byte first, then the payload; a 5-byte message starts
                // with 0x00 0x05.
                byte[] sendBuf = new byte[msg.Msg.Length + 2];

                sendBuf[0] = (byte)(msg.Msg.Length / 256);
                sendBuf[1] = (byte)(msg.Msg.Length % 256);
                Array.Copy(msg.Msg, 0, sendBuf, 2, msg.Msg.Length);

                try
                {
                    this.Client.Send(sendBuf);
                    buf = null;
                    ret = nh.ReceiveData(Client, ref buf, 0);
                    if(ret > 0)
                    {
                        QueMsg qm = new QueMsg(Encoding.Default.GetString(buf, 0, ret));
                        msg.RetQue.Enqueue(qm);
                    }
                    else
                    {
                        // No reply: Receive then returns an empty string instead of waiting.
                        msg.RetQue.Enqueue(null);
                    }
                }
                catch (Exception ex)
                {
                    Logger.ToLog(ex.ToString());
                    msg.RetQue.Enqueue(null);
                    break;
                }
            }
        }
    }
}
