/*
 * Runs a console self-test of the App window and returns how many checks failed, so zero means
 * every check passed. It shows the window off-screen and times how long that takes. It then waits
 * for the first scan and checks the network and the devices found. A second scan must not mark any
 * device as new. Last, it hides and trims the window and measures memory and CPU while idle. With
 * the "sample" argument it instead fills the window with fixed devices and saves a PNG of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;

namespace DalneNia {
    // App.exe --selftest: 背景で動かして結果を調べる
    //
    // 目的は3つ
    // - 窓がすぐ出ていること
    // - 2回目で新しい機器扱いにならないこと
    // - 畳んでもメモリが減っていくこと
    internal static class SelfTest {
        // 操作のたびに同じ条件が出てくるので名前を付けておく
        private static readonly Predicate<Device> IsHere =
            new Predicate<Device>(delegate(Device d) {
                return d.IsHere;
            });
        private static readonly Predicate<Device> IsSelf =
            new Predicate<Device>(delegate(Device d) {
                return d.IsSelf;
            });
        private static readonly Predicate<Device> IsRouter =
            new Predicate<Device>(delegate(Device d) {
                return d.IsRouter;
            });
        private static readonly Predicate<Device> HostKnown =
            new Predicate<Device>(delegate(Device d) {
                return d.Host != "";
            });
        private static readonly Predicate<Device> KindKnown =
            new Predicate<Device>(delegate(Device d) {
                return Logic.Kind(d) != "";
            });
        private static readonly Predicate<Device> IsNew =
            new Predicate<Device>(delegate(Device d) {
                return d.IsNew;
            });

        /// <summary>
        /// Sample mode needs at least three arguments: args[1] must be "sample" and args[2] is the
        /// PNG path.
        /// </summary>
        public static int Run(string[] args) {
            int ng = 0;
            Stopwatch sw = Stopwatch.StartNew();
            // Prints OK or NG for each check and adds each failure to ng, which becomes the return
            // value.
            Action<bool, string> test = delegate(bool ok, string w) {
                Console.WriteLine((ok ? "OK " : "NG ") + w);
                if (!ok) {
                    ng++;
                }
            };
            App a = new App(false);
            a.StartPosition = FormStartPosition.Manual;
            // The window is still created and shown, but at -5000,-5000 it lies outside the
            // visible screen, and it is kept out of the taskbar.
            a.Location = new Point(-5000, -5000);
            a.ShowInTaskbar = false;
            // Returns before Show, so sample mode does no timing and none of the checks below.
            if (args.Length >= 3 && args[1] == "sample") {
                return Sample(a, args[2]);
            }
            a.Show();
            // Pumps the pending messages so the window is actually shown before the elapsed time
            // is printed.
            Application.DoEvents();
            Console.WriteLine("窓まで " + sw.ElapsedMilliseconds + " ms");
            // Pumps messages every 10 ms while a.Busy is set. The limit uses sw, which started
            // with the run, so the second scan shares the same 60 seconds.
            Func<bool> done = delegate() {
                while (a.Busy && sw.ElapsedMilliseconds < 60000) {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // 1回分が終わるのを待つ。全体で60秒を過ぎたら、ここで止める
                return !a.Busy;
            };
            Thread.Sleep(50);
            Application.DoEvents();
            test(done(), "1回目が終わった（" + a.ScanMs + " ms）");
            test(a.net != null, "ネットワーク " +
                (a.net != null
                    ? a.net.Ip + "/" + a.net.Mask + "・ルーター " + a.net.Gateway
                    : "なし"));
            int c = a.book.FindAll(IsHere).Count;
            // At least two devices are required because this PC and the router are both counted.
            test(c >= 2, "見つかった機器 " + c + " 台（このパソコンとルーターを含む）");
            test(a.book.Exists(IsSelf) && a.book.Exists(IsRouter),
                "このパソコンとルーターが分かる");
            Console.WriteLine("名前が分かった " + a.book.FindAll(HostKnown).Count + " 台" +
                "・種類が分かった " + a.book.FindAll(KindKnown).Count + " 台");
            a.StartScan(true);
            Thread.Sleep(50);
            test(done(), "2回目が終わった（" + a.ScanMs + " ms）");
            // After a repeat scan every device has been seen before, so none may still carry
            // IsNew.
            test(!a.book.Exists(IsNew), "2回目で新しい機器扱いにならない");
            Process me = Process.GetCurrentProcess();
            me.Refresh();
            Console.WriteLine("調べた直後のメモリ " +
                (me.WorkingSet64 / 1048576.0).ToString("0.0") + " MB");
            a.Hide();
            App.Trim();
            Thread.Sleep(500);
            me.Refresh();
            // Takes total CPU time as a baseline after a 500 ms settle, so the difference below
            // covers only the idle wait.
            double cpu = me.TotalProcessorTime.TotalMilliseconds;
            Stopwatch wait = Stopwatch.StartNew();
            // Keeps pumping messages every 200 ms for 15 seconds so the hidden window goes on
            // running while the process idles.
            while (wait.ElapsedMilliseconds < 15000) {
                Application.DoEvents();
                Thread.Sleep(200);
            }
            me.Refresh();
            Console.WriteLine("しまった後のメモリ " +
                (me.WorkingSet64 / 1048576.0).ToString("0.0") + " MB" +
                "・待っている15秒の CPU " + (me.TotalProcessorTime.TotalMilliseconds - cpu)
                .ToString("0") + " ms・全体 " + sw.ElapsedMilliseconds + " ms");
            // The limit is 30 × 1024 × 1024 = 31457280 bytes of working set.
            test(me.WorkingSet64 < 30L * 1024 * 1024, "しまった後 30MB 以下");
            a.Close();
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }

        // 見本画像を本当の窓から作る。紙の絵を別に描くと実物と食い違う
        private static int Sample(App a, string png) {
            DateTime now = DateTime.Now;
            a.NoScan = true;
            // 1台目はルーター
            Func<string, string, string, string, int, int, bool, bool, Device> d =
                delegate(string name, string host, string ip, string mac, int rtt,
                         int ageMin, bool here, bool nw) {
                    return new Device {
                        Name = name,
                        Host = host,
                        Ip = ip,
                        Mac = mac,
                        Rtt = rtt,
                        First = now.AddDays(-ageMin / 1440.0 - 3),
                        Last = here ? now : now.AddMinutes(-ageMin),
                        IsHere = here,
                        IsNew = nw
                    };
                };
            // Nine devices. The last one is absent with Rtt -1, and the third is the only one
            // marked new.
            a.book = new List<Device> {
                d("ルーター", "aterm-1a2b3c", "192.168.10.1",
                    "00:3A:9D:12:34:56", 1, 0, true, false),
                d("このパソコン", "DESKTOP-SOLSAVIK", "192.168.10.21",
                    "3C:52:82:AB:CD:01", 0, 0, true, false),
                d("", "Pixel-8", "192.168.10.57", "DA:A1:19:5E:22:0B", 34, 0, true, true),
                d("妻のスマホ", "", "192.168.10.32", "6E:11:4F:20:9A:77", 48, 0, true, false),
                d("リビングのテレビ", "BRAVIA-KJ55", "192.168.10.40",
                    "04:5D:4B:11:22:33", 6, 0, true, false),
                d("プリンター", "EPSON3C4D5E", "192.168.10.45",
                    "64:EB:8C:3C:4D:5E", 3, 0, true, false),
                d("Switch", "", "192.168.10.50", "98:41:5C:AA:BB:CC", 12, 0, true, false),
                d("NAS", "LANDISK-01", "192.168.10.60", "00:0D:0B:01:02:03", 2, 0, true, false),
                d("子どものタブレット", "iPad", "192.168.10.38",
                    "A2:31:77:9C:10:44", -1, 95, false, false)
            };
            // The router and self flags are set here because the builder has no parameters for
            // them.
            a.book[0].IsRouter = true;
            a.book[1].IsSelf = true;
            // Moves the new device's first sighting to one minute ago, instead of the three days
            // the builder gives.
            a.book[2].First = now.AddMinutes(-1);
            a.Show();
            a.Fill();
            // Replaces the status text with a fixed line. The next scan time is shown ten minutes
            // after now, both times in H:mm.
            a.sub.Text = now.ToString("H:mm") + " に調べました（4.2秒）・" +
                "新しい機器 1 台・次は " + now.AddMinutes(10).ToString("H:mm");
            Application.DoEvents();
            // Renders the whole window into a bitmap of its own size and saves it as PNG. The
            // using block disposes the bitmap.
            using (Bitmap bmp = new Bitmap(a.Width, a.Height)) {
                a.DrawToBitmap(bmp, new Rectangle(0, 0, a.Width, a.Height));
                bmp.Save(png, ImageFormat.Png);
            }
            a.Close();
            Console.WriteLine("saved " + png);
            return 0;
        }
    }
}
