/*
 * Checks the icon control's image, click, check and focus state, the bit and property helpers on
 * the unit records, NetUtil's message layouts, the file lock probe and NetHelper's length-prefixed
 * frames. None of these tests call Lan.Start. Each builds its objects directly, without a form or
 * a live unit, and reads their state back. The icon tests drive WinForms controls through
 * PerformClick and a reflected OnMouseDown instead of real input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using BriroNia;
using Xunit;

namespace BriroNia.Tests
{
    /// <summary>Jobs 12 and 14: the icon control and the unit data helpers; NetHelper's framing.</summary>
    public class HelperTests
    {
        [Fact]
        public void IconShowsItsImagesAndFollowsClicks()
        {
            UC_AVIcon icon = new UC_AVIcon();
            // SetStatus "0" selects image 1 and "1" selects image 0.
            Assert.Equal(3, icon.ImageList.Images.Count);
            icon.SetStatus("0");
            Assert.Equal(1, icon.ImageIndex);
            icon.SetStatus("1");
            Assert.Equal(0, icon.ImageIndex);
            icon.Label = "TX-1";
            Assert.Equal("TX-1", icon.Label);

            int clicks = 0;
            // The handler also checks that the sender is the icon itself, not its inner button.
            icon.UCClick += (s, e) => { Assert.Same(icon, s); clicks++; };
            // With UseCheckbox true, a click raises UCClick and checks the icon. With it false,
            // the click raises nothing and leaves IsChecked as it was, so the count stays at 1.
            icon.UseCheckbox = true;
            icon.btnIcon.PerformClick();
            Assert.Equal(1, clicks);
            Assert.True(icon.IsChecked);
            icon.UseCheckbox = false;
            icon.btnIcon.PerformClick();
            Assert.Equal(1, clicks);
            Assert.True(icon.IsChecked);

            // A left press selects the icon through a mouse-down handler; the click that follows keeps it.
            UC_AVIcon pressed = new UC_AVIcon();
            pressed.UCMouseDown += (s, e) => { };
            // OnMouseDown is protected on Control, so reflection calls it on btnIcon to simulate a
            // left press at (5, 5).
            typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(pressed.btnIcon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            pressed.btnIcon.PerformClick();
            Assert.True(pressed.IsFocused && pressed.IsChecked);
        }

        [Fact]
        public void ClearAllUnfocusesEveryIconAndRefusesOtherControls()
        {
            Panel panel = new Panel();
            UC_AVIcon a = new UC_AVIcon(), b = new UC_AVIcon();
            panel.Controls.Add(a);
            panel.Controls.Add(b);
            a.SetFocus();
            // Focusing b leaves a still focused and checked, so SetFocus on one icon does not
            // clear the others.
            b.SetFocus();
            Assert.True(a.IsFocused && a.IsChecked);
            // ClearAll unfocuses every icon in the panel and clears a's check.
            UC_AVIcon.ClearAll(panel);
            Assert.False(a.IsFocused || b.IsFocused || a.IsChecked);

            panel.Controls.Add(new Label());
            // Any child that is not a UC_AVIcon, here a Label, makes ClearAll throw
            // InvalidCastException.
            Assert.Throws<InvalidCastException>(() => UC_AVIcon.ClearAll(panel));
        }

        [Fact]
        public void AccessControlBitsTellServerMasterAndSlave()
        {
            AVInfo info = new AVInfo(0);
            // With no rawData set, new AVInfo(0) reports neither Tx nor access server.
            Assert.False(info.IsTx() || info.IsAccessServer());
            // rawData must reach index 19, so 20 bytes is the shortest array that works.
            info.rawData = new byte[20];
            info.rawData[14] = (byte)'T';
            info.rawData[19] = 0x81;
            Assert.Equal(new[] { true, true, true, false },
                new[] { info.IsTx(), info.IsAccessServer(), info.IsAccessMaster(), info.IsAccessSlave() });
            // 0xc1 differs from 0x81 only in bit 0x40. Setting that bit switches master to slave
            // while server stays true.
            info.rawData[19] = 0xc1;
            Assert.Equal(new[] { true, false, true }, new[] { info.IsAccessServer(), info.IsAccessMaster(), info.IsAccessSlave() });
            // With 'R' at byte 14, server and slave both read false although byte 19 still holds
            // 0xc1.
            info.rawData[14] = (byte)'R';
            Assert.False(info.IsTx() || info.IsAccessServer() || info.IsAccessSlave());
        }

        [Fact]
        public void NetInfoAcceptsDashesAndEmptiesOnBadAddress()
        {
            // Dashes in the MAC become colons, and bs_ip holds the four address bytes. An address
            // that does not parse empties both ip and mac, but a MAC with non-hex text throws
            // FormatException instead.
            NetInfo good = new NetInfo("127.0.0.2", "00-20-FE-00-00-02");
            Assert.Equal("00:20:FE:00:00:02", good.mac);
            Assert.Equal(new byte[] { 127, 0, 0, 2 }, good.bs_ip);
            NetInfo bad_ip = new NetInfo("not-an-ip", "00:20:FE:00:00:02");
            Assert.Equal(string.Empty, bad_ip.ip);
            Assert.Equal(string.Empty, bad_ip.mac);
            Assert.Throws<FormatException>(() => new NetInfo("127.0.0.2", "zz:zz"));
        }

        [Fact]
        public void CAVInfoSetsPropertiesByName()
        {
            CAVInfo info = new CAVInfo();
            info.SetValue("name", "TX-1");
            info.SetValue(new KeyValuePair<string, string>("ip", "127.0.0.2"));
            // Pairs are applied in order, so the second status pair overwrites the first and
            // status ends as "1".
            info.SetValueList(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("status", "0"), new KeyValuePair<string, string>("status", "1") });
            Assert.Equal(new object[] { "TX-1", "127.0.0.2", "1" }, new[] { info["name"], info["ip"], info["status"] });
            // Reading a key that names no property throws NullReferenceException rather than
            // returning null.
            Assert.Throws<NullReferenceException>(() => info["nothing"]);

            // A key that names no property throws, and leaves the lock free for other threads.
            Assert.Throws<NullReferenceException>(() => info.SetValue("nothing", "x"));
            Assert.Throws<NullReferenceException>(() => info.SetValueList(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("nothing", "x") }));
            System.Threading.Thread other = new System.Threading.Thread(() => info.SetValue("name", "TX-2")) { IsBackground = true };
            other.Start();
            // If the failed calls above had kept the lock, the thread would block and Join(2000)
            // would return false.
            Assert.True(other.Join(2000));
        }

        [Fact]
        public void ConsoleAndDiscoveryMessagesAreFramed()
        {
            byte[] cmd = NetUtil.FormatConsoleCommandMessage(0x1234, "ls", true);
            Assert.True(NetUtil.CheckHeader(cmd, 0));
            // The first four bytes are not pinned. The 0, 5 counts the five bytes after it: the 1,
            // the two id bytes 0x12 0x34 and the text ls.
            Assert.Equal(new byte[] { 0xff, 0xff, 0, 0, 0xff, 0xff, 0, 2, 0, 5, 1, 0x12, 0x34, (byte)'l', (byte)'s' }, cmd.Skip(4));

            byte[] disc = NetUtil.FormatDiscoveryMessage(0x0102, new List<string> { "1.2.3.4", "bad", "5.6.7.8" });
            Assert.Equal(32, disc.Length);
            Assert.Equal(new byte[] { 0, 1, 0, 14, (byte)'T', (byte)'*', (byte)'U', 1, 2, 2, 1, 2, 3, 4, 5, 6, 7, 8, 0, 0, 0, 0 }, disc.Skip(10));
            Assert.False(NetUtil.CheckHeader(Encoding.ASCII.GetBytes("xAV9z"), 0));
            // CheckHeader reads from the given offset, so the same bytes fail at 0 and pass one
            // byte in.
            Assert.True(NetUtil.CheckHeader(Encoding.ASCII.GetBytes("xAV9z"), 1));
            // An unknown interface gives five colons with empty parts and no exception.
            Assert.Equal(":::::", NetUtil.GetMacAddressString("no-such-interface"));
        }

        [Fact]
        public void FileLockIsSeenWhileAnotherStreamHoldsIt()
        {
            FileInfo file = new FileInfo(Path.GetTempFileName());
            Assert.False(FileUtility.IsFileLocked(file));
            // FileShare.None on an open stream is what makes IsFileLocked report true. Disposing
            // the stream frees the file again.
            using (file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.True(FileUtility.IsFileLocked(file));
            }
            file.Delete();
        }

        [Fact]
        public void NetHelperReadsLengthPrefixedFramesAndRefusesZero()
        {
            // Port 0 lets the system pick a free port, which is read back through LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient client = new TcpClient())
            {
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                using (Socket server = listener.AcceptSocket())
                {
                    // Each frame is a two-byte big-endian length and its payload: 0, 3 then abc is
                    // one frame. The trailing 0, 0 is a second frame of length zero.
                    client.Client.Send(new byte[] { 0, 3, (byte)'a', (byte)'b', (byte)'c', 0, 0 });
                    byte[] bs = null;
                    NetHelper nh = new NetHelper();
                    // ReceiveData returns the payload length and hands the payload back through
                    // the ref parameter.
                    Assert.Equal(3, nh.ReceiveData(server, ref bs, 0));
                    Assert.Equal("abc", Encoding.ASCII.GetString(bs));
                    // The zero-length frame gives -1, not an empty payload.
                    Assert.Equal(-1, nh.ReceiveData(server, ref bs, 0));
                }
            }
            listener.Stop();
        }
    }
}
