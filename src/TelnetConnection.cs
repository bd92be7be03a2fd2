/*
 * A small Telnet client over a TcpClient. The constructor connects once, Login waits for prompts
 * and sends the credentials, and Read and Write exchange text. Inside Read, ParseTelnet strips
 * Telnet commands from incoming bytes and answers option requests. Read collects data until the
 * link has been quiet for TimeOutMs, so all timing rests on that delay. A failed or skipped
 * connect leaves the object inert: Write does nothing and Read returns an empty string or null.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace BriroNia
{
    public class TelnetConnection
    {
        TcpClient tcpSocket;
        /// <summary>
        /// The quiet period Read waits after each parse. Login swaps in its own value and restores
        /// this one in finally.
        /// </summary>
        int TimeOutMs = 100;

        public TelnetConnection(string remote_ip, int remote_port)
        {
            // An empty address creates no socket; Login and Read then return empty strings.
            if (remote_ip.Equals(string.Empty))
                return;

            IPEndPoint
             ep = new IPEndPoint(IPAddress.Parse(remote_ip), remote_port);
            tcpSocket = new TcpClient();
            try
            {
                // Connect errors are swallowed; IsConnected reports whether the connect succeeded.
                tcpSocket.Connect(ep);
            }
            catch (Exception)
            {
            }
        }

        public void Close()
        {
            if (tcpSocket != null)
                tcpSocket.Close();
        }

        public string Login(string Username, string Password, int LoginTimeOutMs)
        {
            if (tcpSocket == null)
            {
                return string.Empty;
            }

            // 變更TimeOutMs
            int orgTimeOutMs = TimeOutMs;
            TimeOutMs = LoginTimeOutMs;

            try
            {
                string s = Read();
                if (s == null || s.Equals(string.Empty))
                    return string.Empty;

                int cnt = 0;
                // Each prompt wait allows the first read plus up to six more, because cnt reaches
                // 6 on the seventh check. At that point this wait throws, while the password and
                // shell waits return an empty string.
                while (!s.TrimEnd().EndsWith(":"))
                {
                    if (cnt++ > 5)
                        throw new Exception("Failed to connect : no login prompt");

                    s = Read();
                }

                WriteLine(Username);

                // With an empty password no password prompt is awaited, and the shell wait below
                // starts from the login-prompt text.
                if (!Password.Equals(string.Empty))
                {
                    cnt = 0;
                    s = Read();
                    while (!s.TrimEnd().EndsWith(":"))
                    {
                        if (cnt++ > 5)
                            return string.Empty;

                        s = Read();
                    }
                    WriteLine(Password);
                }

                cnt = 0;
                // Login succeeds only on text ending in '#', which is returned.
                while (!s.TrimEnd().EndsWith("#"))
                {
                    if (cnt++ > 5)
                        return string.Empty;

                    s = Read();
                }
                return s;
            }
            finally
            {
                // 恢復TimeOutMs
                TimeOutMs = orgTimeOutMs;
            }
        }

        public void WriteLine(string cmd)
        {
            Write(cmd + "\n");
        }
        public void Write(string cmd)
        {
            if (tcpSocket == null || !tcpSocket.Connected) return;
            // ISO-8859-1 maps chars 0–255 to single bytes. Each 0xFF is doubled because Telnet
            // reserves that byte as IAC.
            byte[] buf = System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(cmd.Replace("\u00FF", "\u00FF\u00FF"));
            tcpSocket.GetStream().Write(buf, 0, buf.Length);
        }

        public string Read()
        {
            if (tcpSocket == null)
            {
                return string.Empty;
            }
            if (!tcpSocket.Connected)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            // Parses whatever is available, sleeps TimeOutMs, and repeats while more bytes have
            // arrived, so a reply is complete once the link stays quiet that long. With nothing
            // arriving it returns an empty string after one sleep.
            do
            {
                ParseTelnet(sb);
                Thread.Sleep(TimeOutMs);
            } while (tcpSocket.Available > 0);

            return sb.ToString();
        }

        public bool IsConnected
        {
            get
            {
                return tcpSocket != null && tcpSocket.Connected;
            }
        }

        /// <summary>
        /// Reads byte by byte, and plain bytes become chars one to one. IAC DO 3 is answered with
        /// IAC WILL 3, IAC WILL 1 with IAC DONT 1, and IAC IAC adds one 0xFF char. Any other byte
        /// after IAC is consumed and dropped.
        /// </summary>
        private void ParseTelnet(StringBuilder sb)
        {
            while (tcpSocket.Available > 0)
            {
                int input = tcpSocket.GetStream().ReadByte();
                if (input == -1) continue;
                switch (input)
                {
                    case (int)Verbs.IAC:
                        // interpret as command
                        int inputverb = tcpSocket.GetStream().ReadByte();
                        if (inputverb == -1) continue;
                        switch (inputverb)
                        {
                            case (int)Verbs.IAC:
                                //literal IAC = 255 escaped, so append char 255 to string
                                sb.Append((char)inputverb);
                                break;
                            case (int)Verbs.DO:
                            case (int)Verbs.DONT:
                            case (int)Verbs.WILL:
                            case (int)Verbs.WONT:
                                // reply to all options with "WONT", unless it is Suppress Go Ahead (SGA)
                                int inputoption = tcpSocket.GetStream().ReadByte();
                                if (inputoption == -1) continue;
                                tcpSocket.GetStream().WriteByte((byte)Verbs.IAC);
                                if (inputoption == (int)Options.SGA)
                                    tcpSocket.GetStream().WriteByte(inputverb == (int)Verbs.DO ? (byte)Verbs.WILL : (byte)Verbs.DO);
                                else
                                    tcpSocket.GetStream().WriteByte(inputverb == (int)Verbs.DO ? (byte)Verbs.WONT : (byte)Verbs.DONT);
                                tcpSocket.GetStream().WriteByte((byte)inputoption);
                                break;
                        }

                        break;
                    default:
                        sb.Append((char)input);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Telnet command bytes (RFC 854) that ParseTelnet answers.
    /// </summary>
    enum Verbs
    {
        WILL = 251,
        WONT = 252,
        DO = 253,
        DONT = 254,
        IAC = 255
    }

    /// <summary>
    /// Telnet options; only Suppress Go Ahead (RFC 858) is agreed to.
    /// </summary>
    enum Options
    {
        SGA = 3
    }
}
