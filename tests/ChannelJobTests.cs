using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BriroNia;
using Xunit;

namespace BriroNia.Tests
{
    /// <summary>Jobs 6-11: console, text, telnet, display, the local helper channel and the log.</summary>
    public class ChannelJobTests
    {
        [Fact]
        public void ConsoleCommandsReachTheUnit()
        {
            Lan.Start();
            // The static Execute, the instance Execute and Start each send one command. The
            // assertion accepts the three printed lines in any order and polls up to five seconds
            // for all of them.
            CmdAgent.Execute("127.0.0.2", "reboot");
            new CmdAgent("127.0.0.2", "ls").Execute();
            new CmdAgent("127.0.0.2", "pwd").Start();
            Assert.True(Lan.Until(() => Lan.Printed("console command: reboot") && Lan.Printed("console command: ls") &&
                Lan.Printed("console command: pwd")));
            // GetMutexByIP returns the same object for repeated calls with one address and a
            // different object for another address.
            Assert.Same(AV950.GetMutexByIP("127.0.0.2"), AV950.GetMutexByIP("127.0.0.2"));
            Assert.NotSame(AV950.GetMutexByIP("127.0.0.2"), AV950.GetMutexByIP("127.0.0.3"));
        }

        [Fact]
        public void TextQueryCollectsTheAnswer()
        {
            Lan.Start();
            BCClient client = new BCClient("mac");
            // Sent more than three seconds after the client was made, behind an empty datagram.
            Thread.Sleep(3500);
            using (UdpClient other = new UdpClient())
            {
                // The zero-length datagram comes from a separate socket and goes to the client's
                // own port, read from client.Client.LocalEndPoint. The next assertion shows that
                // the answer is still collected after such a datagram.
                other.Send(new byte[0], 0, new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)client.Client.LocalEndPoint).Port));
            }
            client.SendCommand("127.0.0.3", "mac");
            Assert.True(Lan.Until(() => client.GetRespData("127.0.0.3", "mac") == Lan.Units.Rx.Mac));
            // A command name that was never sent to that address reads back as an empty string,
            // not null.
            Assert.Equal(string.Empty, client.GetRespData("127.0.0.3", "other"));
            // StartEx is checked through a printed query line rather than a console command line.
            new CmdAgent("127.0.0.3", "type").StartEx();
            Assert.True(Lan.Until(() => Lan.Printed("query type")));
        }

        [Fact]
        public void TelnetLogsInAndSendsLines()
        {
            Lan.Start();
            TelnetConnection telnet = new TelnetConnection("127.0.0.2", 25);
            // The test requires only that the text Login returns ends in a # prompt once trailing
            // whitespace is trimmed.
            string prompt = telnet.Login("admin", "secret", 300);
            Assert.EndsWith("#", prompt.TrimEnd());
            telnet.WriteLine("uptime");
            Assert.True(Lan.Until(() => Lan.Printed("telnet: uptime")));
            telnet.Close();

            // The telnet: prefix in the printed line shows that Executex sends over the telnet
            // channel, not the console one.
            new CmdAgent("127.0.0.3", "date").Executex();
            Assert.True(Lan.Until(() => Lan.Printed("telnet: date")));
            // An empty host throws from neither call. Login returns an empty string and
            // IsConnected stays false.
            TelnetConnection none = new TelnetConnection(string.Empty, 25);
            Assert.Equal(string.Empty, none.Login("a", "b", 10));
            Assert.False(none.IsConnected);
        }

        [Fact]
        public void TelnetCommandIsRetriedUntilTheUnitListens()
        {
            // The listener is created but not started, so the first connection attempts from
            // Executex find nothing on port 25.
            TcpListener late = new TcpListener(IPAddress.Parse("127.0.0.9"), 25);
            // Executex runs on a background thread because it keeps trying until the listener
            // appears. IsBackground stops the thread from keeping the test process alive.
            new Thread(new CmdAgent("127.0.0.9", "late").Executex) { IsBackground = true }.Start();
            // The 300 ms pause gives the agent time to try before anything listens.
            Thread.Sleep(300);
            late.Start();
            try
            {
                Assert.True(Lan.Until(() => late.Pending()));
                using (TcpClient unit = late.AcceptTcpClient())
                {
                    // The five-second receive timeout bounds ReadLine, so a silent peer fails the
                    // test instead of hanging it.
                    unit.ReceiveTimeout = 5000;
                    // The first line the agent writes must be the command itself, with nothing
                    // sent before it.
                    Assert.Equal("late", new StreamReader(unit.GetStream()).ReadLine());
                }
            }
            finally
            {
                late.Stop();
            }
        }

        [Fact]
        public void DisplayStateFollowsItsAnswers()
        {
            Lan.Start();
            // The filters are registered on the type and map reply text to a power state, so they
            // stay in place after this test.
            SoIPConnection.AddMonitorOnOffFilter(SoIPConnection.MonitorOnOff.ON, "POWER=ON");
            SoIPConnection.AddMonitorOnOffFilter(SoIPConnection.MonitorOnOff.OFF, "POWER=OFF");
            SoIPConnection display = new SoIPConnection("127.0.0.1", "127.0.0.2");
            // INPRegex picks the input name out of a reply. The digit pattern matches both HDMI2
            // and HDMI3.
            display.INPRegex = "HDMI\\d";
            display.Start();
            try
            {
                // The second argument tags the query. A reply to monitor_stat updates
                // IsMonitorOnOff, and a reply to monitor_get_inp updates InputSource.
                display.SendMessage("POWER ON\r", "monitor_stat");
                Assert.True(Lan.Until(() => display.IsMonitorOnOff == SoIPConnection.MonitorOnOff.ON));
                display.SendMessage("INPUT HDMI2\r", "monitor_get_inp");
                Assert.True(Lan.Until(() => display.InputSource == "HDMI2"));
                display.SendMessage("POWER OFF\r", "monitor_stat");
                Assert.True(Lan.Until(() => display.IsMonitorOnOff == SoIPConnection.MonitorOnOff.OFF));
                // Both queued at once: each reply is read as the query that was sent before it.
                display.SendMessage("POWER ON\r", "monitor_stat");
                display.SendMessage("INPUT HDMI3\r", "monitor_get_inp");
                // Both changes are awaited in one condition because they can become visible in
                // different polling rounds.
                Assert.True(Lan.Until(() => display.IsMonitorOnOff == SoIPConnection.MonitorOnOff.ON && display.InputSource == "HDMI3"));
            }
            finally
            {
                // Setting ToTerminate in finally tells the connection to stop even when an
                // assertion fails.
                display.ToTerminate = true;
            }
        }

        [Fact]
        public void RunOnceCommandTakesTheReplyThenTimesOut()
        {
            Lan.Start();
            SoIPConnection display = new SoIPConnection("127.0.0.1", "127.0.0.3");
            SoIPConnection.CommandInfo info = new SoIPConnection.CommandInfo { State = 1, ReqTime = DateTime.Now };
            // The test keeps its own reference to the CommandInfo, so it can watch the entry under
            // status change after Start.
            display.RunOnceCommandDict["status"] = info;
            display.Start();
            try
            {
                // No tag is passed here, and the reply still lands in the status entry's Response.
                display.SendMessage("STATUS?\r");
                Assert.True(Lan.Until(() => info.Response != null && Encoding.ASCII.GetString(info.Response.ToArray()).StartsWith("POWER=")));
                // Response must not keep any zero bytes from the reply.
                Assert.DoesNotContain((byte)0, info.Response);
                // State then moves from 1 to 2. The next line checks that this happens only after
                // more than two seconds from ReqTime.
                Assert.True(Lan.Until(() => info.State == 2));
                Assert.True((DateTime.Now - info.ReqTime).TotalSeconds > 2);
            }
            finally
            {
                display.ToTerminate = true;
            }
        }

        [Fact]
        public void DisplayLinkReconnectsAfterTheDeviceClosesIt()
        {
            TcpListener device = new TcpListener(IPAddress.Parse("127.0.0.9"), 6752);
            device.Start();
            SoIPConnection display = new SoIPConnection("127.0.0.1", "127.0.0.9");
            display.Start();
            try
            {
                Assert.True(Lan.Until(() => device.Pending()));
                // After the device closes the first link, a second pending connection shows that
                // SoIPConnection dialled again by itself.
                device.AcceptTcpClient().Close();
                Assert.True(Lan.Until(() => device.Pending()));
                device.AcceptTcpClient().Close();
            }
            finally
            {
                display.ToTerminate = true;
                device.Stop();
            }
        }

        [Fact]
        public void HelperChannelEchoesAndDropsABacklog()
        {
            for (int i = 0; i < 5; i++)
            {
                // Five messages are queued before anything reads them.
                QueAgent.SendQueMsg(new QueMsg("m" + i));
            }
            // Only the newest, m4, comes back, and the next fetch is null, so the older four are
            // gone.
            Assert.Equal("m4", Encoding.Default.GetString(QueAgent.FetchQueMsg().Msg));
            Assert.Null(QueAgent.FetchQueMsg());

            // Go does not return while serving, so it gets its own background thread.
            new Thread(() => new IPCServer().Go()) { IsBackground = true }.Start();
            IPCClient client = new IPCClient();
            // tryConnect(false) is polled because the server thread may not be listening yet.
            Assert.True(Lan.Until(() => client.tryConnect(false)));
            Thread go = new Thread(client.Go) { IsBackground = true };
            go.Start();
            QueMsg msg = new QueMsg("hello");
            // Send and Receive pair on one QueMsg, and the server's answer is the text with echo:
            // in front.
            msg.Send();
            Assert.Equal("echo:hello", msg.Receive());
            // The server drops an empty frame and the link with it; the caller still gets an answer.
            QueMsg empty = new QueMsg("");
            empty.Send();
            Assert.Equal(string.Empty, empty.Receive());

            client.Close();
            // After Close, one more queued message must let the Go loop return within five
            // seconds.
            QueAgent.SendQueMsg(new QueMsg("after close"));
            Assert.True(go.Join(5000));
        }

        [Fact]
        public void ReceiveGivesUpWithoutAReply()
        {
            DateTime start = DateTime.Now;
            // With no reply, Receive returns null after a wait that the test bounds between 3.5
            // and 6 seconds.
            Assert.Null(new QueMsg("unsent").Receive());
            Assert.InRange((DateTime.Now - start).TotalSeconds, 3.5, 6);
        }

        [Fact]
        public void LogLinesLandInTheDaysFile()
        {
            // The GUID makes the line unique, so finding it shows that this call wrote it and no
            // earlier run did.
            string line = "log-test-" + Guid.NewGuid();
            // Log file names use the local day as yyyyMMdd plus .log.
            string day = DateTime.Now.ToString("yyyyMMdd");
            Logger.ToLog(line);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AccessControl\\log");
            Assert.Contains(line, File.ReadAllText(Path.Combine(folder, day + ".log")));

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Logger.ToLog(dir, "unit", line);
            Assert.Contains(line, File.ReadAllText(Path.Combine(dir, "log", "unit_" + day + ".log")));

            // A folder that is a file fails; the failure goes to log\exception_<day>.log beside the program.
            string exceptions = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "exception_" + day + ".log");
            // The folder is created and the day's file deleted first, so File.Exists can only
            // become true through the call below.
            Directory.CreateDirectory(Path.GetDirectoryName(exceptions));
            File.Delete(exceptions);
            // GetTempFileName creates an empty file, and its path is then passed where a folder is
            // expected.
            Logger.ToLog(Path.GetTempFileName(), "unit", line);
            Assert.True(File.Exists(exceptions));
        }
    }
}
