using System;
using System.IO;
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
            CmdAgent.Execute("127.0.0.2", "reboot");
            new CmdAgent("127.0.0.2", "ls").Execute();
            new CmdAgent("127.0.0.2", "pwd").Start();
            Assert.True(Lan.Until(() => Lan.Printed("console command: reboot") && Lan.Printed("console command: ls") &&
                Lan.Printed("console command: pwd")));
            Assert.Same(AV950.GetMutexByIP("127.0.0.2"), AV950.GetMutexByIP("127.0.0.2"));
            Assert.NotSame(AV950.GetMutexByIP("127.0.0.2"), AV950.GetMutexByIP("127.0.0.3"));
        }

        [Fact]
        public void TextQueryCollectsTheAnswer()
        {
            Lan.Start();
            BCClient client = new BCClient("mac");
            client.SendCommand("127.0.0.3", "mac");
            Assert.True(Lan.Until(() => client.GetRespData("127.0.0.3", "mac") == Lan.Units.Rx.Mac));
            Assert.Equal(string.Empty, client.GetRespData("127.0.0.3", "other"));
            new CmdAgent("127.0.0.3", "type").StartEx();
            Assert.True(Lan.Until(() => Lan.Printed("query type")));
        }

        [Fact]
        public void TelnetLogsInAndSendsLines()
        {
            Lan.Start();
            TelnetConnection telnet = new TelnetConnection("127.0.0.2", 25);
            string prompt = telnet.Login("admin", "secret", 300);
            Assert.EndsWith("#", prompt.TrimEnd());
            telnet.WriteLine("uptime");
            Assert.True(Lan.Until(() => Lan.Printed("telnet: uptime")));
            telnet.Close();

            new CmdAgent("127.0.0.3", "date").Executex();
            Assert.True(Lan.Until(() => Lan.Printed("telnet: date")));
            Assert.Equal(string.Empty, new TelnetConnection(string.Empty, 25).Login("a", "b", 10));
        }

        [Fact]
        public void DisplayStateFollowsItsAnswers()
        {
            Lan.Start();
            SoIPConnection.AddMonitorOnOffFilter(SoIPConnection.MonitorOnOff.ON, "POWER=ON");
            SoIPConnection.AddMonitorOnOffFilter(SoIPConnection.MonitorOnOff.OFF, "POWER=OFF");
            SoIPConnection display = new SoIPConnection("127.0.0.1", "127.0.0.2");
            display.INPRegex = "HDMI\\d";
            display.Start();
            try
            {
                display.SendMessage("POWER ON\r", "monitor_stat");
                Assert.True(Lan.Until(() => display.IsMonitorOnOff == SoIPConnection.MonitorOnOff.ON));
                display.SendMessage("INPUT HDMI2\r", "monitor_get_inp");
                Assert.True(Lan.Until(() => display.InputSource == "HDMI2"));
                display.SendMessage("POWER OFF\r", "monitor_stat");
                Assert.True(Lan.Until(() => display.IsMonitorOnOff == SoIPConnection.MonitorOnOff.OFF));
            }
            finally
            {
                display.ToTerminate = true;
            }
        }

        [Fact]
        public void RunOnceCommandTakesTheReplyThenTimesOut()
        {
            Lan.Start();
            SoIPConnection display = new SoIPConnection("127.0.0.1", "127.0.0.3");
            SoIPConnection.CommandInfo info = new SoIPConnection.CommandInfo { State = 1, ReqTime = DateTime.Now };
            display.RunOnceCommandDict["status"] = info;
            display.Start();
            try
            {
                display.SendMessage("STATUS?\r");
                Assert.True(Lan.Until(() => info.Response != null && Encoding.ASCII.GetString(info.Response.ToArray()).StartsWith("POWER=")));
                Assert.True(Lan.Until(() => info.State == 2));
                Assert.True((DateTime.Now - info.ReqTime).TotalSeconds > 2);
            }
            finally
            {
                display.ToTerminate = true;
            }
        }

        [Fact]
        public void HelperChannelEchoesAndDropsABacklog()
        {
            for (int i = 0; i < 5; i++)
            {
                QueAgent.SendQueMsg(new QueMsg("m" + i));
            }
            Assert.Equal("m4", Encoding.Default.GetString(QueAgent.FetchQueMsg().Msg));
            Assert.Null(QueAgent.FetchQueMsg());

            new Thread(() => new IPCServer().Go()) { IsBackground = true }.Start();
            IPCClient client = new IPCClient();
            Assert.True(Lan.Until(() => client.tryConnect(false)));
            Thread go = new Thread(client.Go) { IsBackground = true };
            go.Start();
            QueMsg msg = new QueMsg("hello");
            msg.Send();
            Assert.Equal("echo:hello", msg.Receive());

            client.Close();
            QueAgent.SendQueMsg(new QueMsg("after close"));
            Assert.True(go.Join(5000));
        }

        [Fact]
        public void ReceiveGivesUpWithoutAReply()
        {
            DateTime start = DateTime.Now;
            Assert.Null(new QueMsg("unsent").Receive());
            Assert.InRange((DateTime.Now - start).TotalSeconds, 3.5, 6);
        }

        [Fact]
        public void LogLinesLandInTheDaysFile()
        {
            string line = "log-test-" + Guid.NewGuid();
            string day = DateTime.Now.ToString("yyyyMMdd");
            Logger.ToLog(line);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AccessControl\\log");
            Assert.Contains(line, File.ReadAllText(Path.Combine(folder, day + ".log")));

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Logger.ToLog(dir, "unit", line);
            Assert.Contains(line, File.ReadAllText(Path.Combine(dir, "log", "unit_" + day + ".log")));
        }
    }
}
