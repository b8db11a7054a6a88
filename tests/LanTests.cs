using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DalneNia
{
    /// <summary>家の代わりのネットワーク（stubs/lan）の中でだけ動かす。</summary>
    public class LanTests
    {
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "dn-test-" + Guid.NewGuid().ToString("N"));
        // App.Dir reads the variable once, so it is set before anything touches App.
        static LanTests() { Environment.SetEnvironmentVariable("SOLSAVIK_LANSCAN_DIR", Dir); }

        const string Router = "00:3A:9D:77:00:01", Phone = "DA:A1:19:77:00:05", Away = "00:0D:0B:01:02:03";
        static readonly string[] Hosts = {
            "192.168.77.1 00:3A:9D:77:00:01 aterm-home router", "192.168.77.2 3C:52:82:77:00:02 DESKTOP-DALNE self",
            "192.168.77.3 64:EB:8C:77:00:03 PRN-3C4D5E", "192.168.77.4 98:41:5C:77:00:04 game-room noping",
            "192.168.77.5 DA:A1:19:77:00:05 Pixel-8", "192.168.77.6 04:5D:4B:77:00:06 BRAVIA-KJ55" };

        static Net Home()
        {
            var n = Scan.Current();
            Assert.True(n != null && n.Ip == "192.168.77.2", "stubs/lan の中で動かしてください（このマシンのネットワークは調べない）");
            return n;
        }

        [Fact]
        public void ScanFindsEveryHost()
        {
            var n = Home();
            Assert.Equal("255.255.255.248 192.168.77.1", n.Mask + " " + n.Gateway);
            int most = 0, all = 0;
            var found = Scan.Run(n, (d, a) => { lock (Hosts) { most = Math.Max(most, d); all = a; } });
            Assert.Equal(new[] { 6, 6 }, new[] { most, all });
            Assert.Equal(Hosts, found.Select(f => (f.Ip + " " + f.Mac + " " + f.Host + (f.IsRouter ? " router" : "") + (f.IsSelf ? " self" : "") + (f.Rtt < 0 ? " noping" : "")).Trim()));
        }

        [Fact]
        public void ScanJobMarksNewThenConfirmAndForget()
        {
            Home();
            Directory.CreateDirectory(Dir);
            var file = Path.Combine(Dir, "devices_" + Router.Replace(":", "") + ".tsv");
            var old = DateTime.Now.AddHours(-1);
            // 電話を除いた LAN の機器と、いまはいない1台を覚えている帳面
            File.WriteAllText(file, Logic.Save(Hosts.Select(h => h.Split(' ')[1]).Where(m => m != Phone).Concat(new[] { Away })
                .Select(m => new Device { Mac = m, First = old, Last = old }).ToList()));

            App a = null;
            Action wait = () => { var end = DateTime.Now.AddSeconds(30); while (!a.Busy && DateTime.Now < end) Application.DoEvents(); while (a.Busy && DateTime.Now < end) Application.DoEvents(); };
            // 使用中で読めない帳面は、空の一覧で上書きしない
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                a = new App(false);
                a.Show();
                wait();
                Assert.StartsWith("⚠", a.sub.Text);
            }
            a.StartScan(false);
            wait();
            Assert.NotNull(a.net);
            Assert.Equal(7, a.lv.Items.Count);
            Assert.True(a.book.Single(d => d.Mac == Phone).IsNew);
            Assert.False(a.book.Single(d => d.Mac == Away).IsHere);
            Assert.Contains(Phone, File.ReadAllText(Path.Combine(Dir, "history.txt")));
            Assert.True(Logic.Load(File.ReadAllText(file)).Single(d => d.Mac == Phone).IsNew);

            Action<string> click = text =>
            {
                a.lv.Items.Cast<ListViewItem>().Single(i => ((Device)i.Tag).Mac == Phone).Selected = true;
                a.lv.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith(text)).PerformClick();
            };
            click("確認済みにする");
            Assert.False(Logic.Load(File.ReadAllText(file)).Single(d => d.Mac == Phone).IsNew);
            click("一覧から消す");
            Assert.DoesNotContain(Logic.Load(File.ReadAllText(file)), d => d.Mac == Phone);
            Assert.Equal(6, a.lv.Items.Count);
            a.Close();
        }

        [Fact]
        public void WakeBringsPatrolForward()
        {
            var a = new App(false) { NoScan = true };
            a.Show();
            var f = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(App).GetMethod("Power", f).Invoke(a, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });
            Application.DoEvents();
            var t = (Timer)typeof(App).GetField("timer", f).GetValue(a);
            Assert.True(t.Enabled);
            Assert.Equal(60 * 1000, t.Interval);
            a.Close();
        }
    }
}
