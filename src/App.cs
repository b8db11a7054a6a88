/*
 * Keeps a saved list of the devices seen on the local network, one list per network, and shows it
 * in a window, a tray icon and balloon notices. StartScan runs Scan.Current and Scan.Run on a
 * background thread, then hands the result to Done on the UI thread. Done picks the device file
 * from the router's MAC or the gateway address, merges the findings into the shared book with
 * Logic.Merge, saves it, logs newcomers to history.txt and redraws with Fill. The constructor
 * wires up settings, the Windows startup entry and the patrol timer, and Main lets only one
 * instance run through a named mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DalneNia
{
    /// <summary>ネコLANみはり（Windows）の本体。</summary>
    class App : Form
    {
        /// <summary>
        /// Ink is for headings, Paper for the background, Soft for secondary text, NewBg for rows
        /// of new devices and Gone for rows of devices not seen in the latest scan.
        /// </summary>
        static readonly Color Ink = Color.FromArgb(40, 34, 30);
        static readonly Color Paper = Color.FromArgb(255, 253, 248);
        static readonly Color Soft = Color.FromArgb(120, 112, 104);
        static readonly Color NewBg = Color.FromArgb(255, 236, 190);
        static readonly Color Gone = Color.FromArgb(160, 152, 144);

        /// <summary>データを置くフォルダ。テストで変えられるように。</summary>
        public static readonly string Dir = Environment.GetEnvironmentVariable("SOLSAVIK_LANSCAN_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalneNiaScan");

        readonly Label head;
        public readonly Label sub;
        public readonly ListView lv;
        readonly Button scanBtn, okBtn, csv;
        readonly CheckBox patrol, notify, auto;
        readonly NotifyIcon tray;
        readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// The device list for the network in bookFile; Done replaces it when the network changes.
        /// Each list row carries its Device in Tag, so edits made from the list change these same
        /// objects.
        /// </summary>
        public List<Device> book = new List<Device>();
        public Net net;
        public long ScanMs;
        /// <summary>
        /// While true, StartScan returns at once; Done clears it, so only one scan runs at a time.
        /// </summary>
        public bool Busy;
        public bool NoScan;
        readonly bool toTray;
        /// <summary>
        /// Stays empty until the first successful Done; until then SaveBook writes nothing.
        /// </summary>
        string bookFile = "";

        public App(bool toTray)
        {
            head = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(14, 8, 8, 0), Font = new Font("Yu Gothic UI", 15, FontStyle.Bold), ForeColor = Ink, Text = "調べています…" };
            sub = new Label { Dock = DockStyle.Top, Height = 26, Padding = new Padding(16, 2, 8, 0), ForeColor = Soft };
            lv = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, LabelEdit = true, HideSelection = false };
            scanBtn = new Button { Text = "🔍 今すぐ調べる", AutoSize = true, Height = 28 };
            okBtn = new Button { Text = "✓ 新しい機器を確認済みに", AutoSize = true, Height = 28, Visible = false };
            csv = new Button { Text = "💾 CSV で保存", AutoSize = true, Height = 28 };
            patrol = new CheckBox { Text = "10分ごとに見回る", AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
            notify = new CheckBox { Text = "🔔 新しい機器を知らせる", AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
            auto = new CheckBox { Text = "Windows の起動時に始める", AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
            tray = new NotifyIcon { Text = "ネコLANみはり" };
            // PATROL_MIN is 10, so the interval is 10 × 60 × 1000 = 600000 ms; Done later switches
            // it between this and the 3-minute learning interval.
            timer = new System.Windows.Forms.Timer { Interval = PATROL_MIN * 60 * 1000 };

            this.toTray = toTray;
            Text = "ネコLANみはり";
            Font = new Font("Yu Gothic UI", 9.5f);
            ClientSize = new Size(940, 600);
            MinimumSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Paper;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); tray.Icon = Icon; }
            catch (Exception) { tray.Icon = SystemIcons.Application; }

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 4, 0, 0), WrapContents = false };
            top.Controls.AddRange(new Control[] { scanBtn, okBtn, csv, patrol, notify, auto });

            foreach (var c in new[] {
                Tuple.Create("名前（ダブルクリックで付ける）", 180), Tuple.Create("種類", 160),
                Tuple.Create("IP", 100), Tuple.Create("応答", 50), Tuple.Create("MAC", 122),
                Tuple.Create("機器の名前", 120), Tuple.Create("最初に見た", 88), Tuple.Create("最後に見た", 80) })
                lv.Columns.Add(c.Item1, c.Item2);
            var note = new Label { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(12, 4, 8, 0), ForeColor = Soft,
                Text = "自分が管理するネットワーク（自宅・自分の事務所）だけで使ってください。調べるのは、同じネットワークの住所に ARP と ping を1回ずつ送ることだけです。\n黄色は新しく来た機器、灰色はいま見えない機器。右クリックで「ブラウザで開く」「一覧から消す」など。" };

            // Docked controls are laid out starting from the last one added, so head ends up
            // topmost, then sub, then the button bar, with note at the bottom; lv, added first,
            // fills the rest.
            Controls.Add(lv); Controls.Add(note); Controls.Add(top); Controls.Add(sub); Controls.Add(head);
            lv.ContextMenuStrip = ListMenu();
            lv.DoubleClick += (o, e) => { if (lv.SelectedItems.Count > 0) lv.SelectedItems[0].BeginEdit(); };
            lv.KeyDown += (o, e) =>
            {
                if (e.KeyCode == Keys.F2 && lv.SelectedItems.Count > 0) lv.SelectedItems[0].BeginEdit();
                if (e.KeyCode == Keys.Delete) Forget();
            };
            lv.AfterLabelEdit += (o, e) =>
            {
                // Label is null when the edit ends without a change, so the stored name is kept.
                if (e.Label == null) return;
                var d = (Device)lv.Items[e.Item].Tag;
                d.Name = e.Label.Trim(); d.IsNew = false;   // 新しい機器に名前を付けたら見分けがつくので外す
                // CancelEdit stops the ListView from writing the raw text into the row itself.
                // BeginInvoke runs Fill after this handler returns, so the rows are not cleared
                // while the edit is still finishing, and the rebuilt row shows the trimmed name.
                e.CancelEdit = true; SaveBook(); BeginInvoke(new Action(Fill));
            };

            // These checkboxes, and auto on the next line, are set before their CheckedChanged
            // handlers are attached, so loading does not trigger a save or a registry write.
            var set = LoadSet(); patrol.Checked = set.Item1; notify.Checked = set.Item2;
            try { using (var k = Registry.CurrentUser.OpenSubKey(RUN)) auto.Checked = k != null && k.GetValue("DalneNiaScan") != null; } catch (Exception) { }
            patrol.CheckedChanged += (o, e) => { timer.Enabled = patrol.Checked; SaveSet(); };
            notify.CheckedChanged += (o, e) => SaveSet();
            auto.CheckedChanged += (o, e) =>
            {
                try
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(RUN))
                    {
                        // The --tray flag in the startup command makes Main start the app
                        // minimized to the tray.
                        if (auto.Checked) k.SetValue("DalneNiaScan", "\"" + Application.ExecutablePath + "\" --tray");
                        else k.DeleteValue("DalneNiaScan", false);
                    }
                }
                catch (Exception ex) { sub.Text = "⚠ 設定できませんでした（" + ex.Message + "）"; }
            };
            scanBtn.Click += (o, e) => StartScan(false);
            okBtn.Click += (o, e) => { foreach (var d in book) d.IsNew = false; SaveBook(); Fill(); };
            csv.Click += (o, e) => SaveCsv();
            // Timed scans are quiet: they change the status line only while the window is visible.
            timer.Tick += (o, e) => StartScan(true);
            timer.Enabled = patrol.Checked;

            tray.DoubleClick += (o, e) => ShowMain();
            tray.BalloonTipClicked += (o, e) => { ShowMain(); EditNew(); };   // 通知を押したら、新しい機器の名付けへ
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add("一覧を開く", null, (o, e) => ShowMain());
            tray.ContextMenuStrip.Items.Add("今すぐ調べる", null, (o, e) => StartScan(true));
            tray.ContextMenuStrip.Items.Add("終わる", null, (o, e) => Close());

            // Minimizing hides the window, shows the tray icon and trims memory; ShowMain reverses
            // the first two.
            Resize += (o, e) => { if (WindowState == FormWindowState.Minimized) { Hide(); tray.Visible = true; Trim(); } };
            // スリープから戻ったら、見回りを早める
            SystemEvents.PowerModeChanged += Power;
            Shown += (o, e) =>
            {
                // The Resize handler sees this minimize and hides the window, so a --tray start
                // shows only the tray icon.
                if (toTray) WindowState = FormWindowState.Minimized;
                if (!NoScan) StartScan(toTray);
            };
            // SystemEvents is static and keeps its handler list, so Power is removed here. The
            // tray icon is hidden and disposed so it does not stay in the notification area.
            FormClosed += (o, e) => { SystemEvents.PowerModeChanged -= Power; tray.Visible = false; tray.Dispose(); };
        }

        /// <summary>最初の新しい機器を選んで、名前の入力を始める。</summary>
        void EditNew()
        {
            // Rows are in Logic.Sorted order, so this is the first new device shown in the list.
            var item = lv.Items.Cast<ListViewItem>().FirstOrDefault(i => ((Device)i.Tag).IsNew);
            if (item == null) return;
            lv.SelectedItems.Clear(); item.Selected = true; item.Focused = true; item.EnsureVisible();
            lv.Focus(); item.BeginEdit();
            sub.Text = "名前を打って Enter（「妻のスマホ」など）。知らない機器なら、ルーターの設定画面で止められます";
        }
        void ShowMain() { Show(); WindowState = FormWindowState.Normal; Activate(); tray.Visible = false; }

        /// <summary>スリープから戻ったら、次の見回りを60秒後に。</summary>
        void Power(object s, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.Resume || !patrol.Checked) return;
            // Resume first fires one tick after 60 seconds. The scan that tick starts ends in Done,
            // which sets the interval back to the patrol length.
            BeginInvoke(new Action(() => { timer.Stop(); timer.Interval = 60 * 1000; timer.Start(); }));
        }

        ContextMenuStrip ListMenu()
        {
            return new ContextMenuStrip
            {
                Items =
                {
                    { "名前を付ける（F2）", null, (o, e) => { if (lv.SelectedItems.Count > 0) lv.SelectedItems[0].BeginEdit(); } },
                    { "確認済みにする", null, (o, e) => { foreach (var d in Sel()) d.IsNew = false; SaveBook(); Fill(); } },
                    { "ブラウザで開く（ルーター・プリンターの設定画面など）", null, (o, e) =>
                        { var d = Sel().FirstOrDefault(); if (d != null && d.Ip != "") { try { Process.Start("http://" + d.Ip + "/"); } catch (Exception ex) { sub.Text = "⚠ 開けませんでした（" + ex.Message + "）"; } } } },
                    { "IP をコピー", null, (o, e) => Copy(string.Join("\r\n", Sel().Select(d => d.Ip))) },
                    { "MAC をコピー", null, (o, e) => Copy(string.Join("\r\n", Sel().Select(d => d.Mac))) },
                    new ToolStripSeparator(),
                    { "一覧から消す（Delete）", null, (o, e) => Forget() },
                    { "新しい機器の記録を開く", null, (o, e) =>
                        { var f = Path.Combine(Dir, "history.txt"); if (File.Exists(f)) Process.Start("notepad.exe", "\"" + f + "\""); else sub.Text = "まだ新しい機器は来ていません"; } },
                },
            };
        }

        /// <summary>
        /// Reads the selected rows' Tag to get their Device objects; the result is empty when
        /// nothing is selected.
        /// </summary>
        List<Device> Sel() { return lv.SelectedItems.Cast<ListViewItem>().Select(i => (Device)i.Tag).ToList(); }

        void Copy(string t)
        {
            if (t == "") return;
            try { Clipboard.SetText(t); sub.Text = "コピーしました"; }
            catch (Exception ex) { sub.Text = "⚠ コピーできませんでした（" + ex.Message + "）"; }
        }

        void Forget()
        {
            // Removing a device drops everything saved about it; the status message says it shows
            // up as a new device if seen again.
            var sel = Sel(); if (sel.Count == 0) return;
            foreach (var d in sel) book.Remove(d);
            SaveBook(); Fill();
            sub.Text = sel.Count + " 台を一覧から消しました（また来たら「新しい機器」として出ます）";
        }

        // ---------- 調べる ----------

        public void StartScan(bool quiet)
        {
            if (Busy) return;
            Busy = true;
            scanBtn.Enabled = false;
            // A quiet scan still runs when the window is hidden, but leaves the status text alone
            // then.
            if (!quiet || Visible) sub.Text = "調べています…（数秒）";
            var sw = Stopwatch.StartNew();
            new Thread(() =>
            {
                Net n = null; List<Found> found = null; string err = "";
                // The progress callback runs on the worker thread, so it posts to the UI thread.
                // Errors from BeginInvoke, such as after the window has closed, are ignored.
                try { n = Scan.Current(); if (n == null) err = "ネットワークにつながっていません（Wi-Fi や LAN ケーブルを確かめてください）"; else found = Scan.Run(n, (d, all) => { try { BeginInvoke(new Action(() => sub.Text = "調べています… " + d + " / " + all)); } catch (Exception) { } }); }
                catch (Exception ex) { err = "調べられませんでした（" + ex.Message + "）"; }
                // Done gets either a non-empty err or the scan result, plus the elapsed
                // milliseconds.
                try { BeginInvoke(new Action(() => Done(n, found, err, sw.ElapsedMilliseconds))); } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        void Done(Net n, List<Found> found, string err, long ms)
        {
            Busy = false;
            scanBtn.Enabled = true;
            ScanMs = ms;
            // On error the book and bookFile are left unchanged, and so is the timer interval.
            if (err != "") { sub.Text = "⚠ " + err; head.Text = "ネットワークが見つかりません"; return; }

            var router = found.FirstOrDefault(r => r.IsRouter);
            var gw = router != null ? router.Mac.Replace(":", "") : n.Gateway.Replace(".", "-");
            var f = Path.Combine(Dir, "devices_" + gw + ".tsv");
            // A different file means a different network. The in-memory list is swapped for that
            // network's saved list, or for an empty one if the file is missing. A file that cannot
            // be read is left as it is, with the list, and the next scan tries it again.
            if (f != bookFile)   // ネットワークが違う（別の所で使った）
            {
                try { book = File.Exists(f) ? Logic.Load(File.ReadAllText(f, Encoding.UTF8)) : new List<Device>(); }
                catch (Exception ex) { sub.Text = "⚠ 機器の一覧を読めませんでした（" + ex.Message + "）"; return; }
                bookFile = f;
            }
            net = n;
            var now = DateTime.Now;
            // Learning is decided before the merge, from the book as it stood before this scan.
            bool learning = Logic.Learning(book, now);       // 初回の30分はいつもの機器を覚える時間
            // Merge returns the devices treated as newly joined; only these are logged and
            // announced.
            var joined = Logic.Merge(book, found, now, learning);
            SaveBook();
            if (joined.Count > 0)
            {
                // Writing the history log is best effort; a failure does not stop the notice or
                // the redraw.
                try { Directory.CreateDirectory(Dir); File.AppendAllText(Path.Combine(Dir, "history.txt"), string.Join("", joined.Select(d => Logic.LogLine(now, "新しい機器", d) + "\r\n")), Encoding.UTF8); }
                catch (Exception) { }
                if (notify.Checked)
                {
                    tray.Visible = true;
                    tray.ShowBalloonTip(10000, "ネコLANみはり", Logic.Notice(joined) + "\n押すと一覧を開きます", ToolTipIcon.Info);
                    // The sound plays only when the window is actually on screen, since a hidden
                    // window already gets the balloon.
                    if (Visible && WindowState != FormWindowState.Minimized) System.Media.SystemSounds.Asterisk.Play();
                }
            }
            Fill();
            // Learning gives 3 × 60 × 1000 = 180000 ms, otherwise 600000 ms. This also ends the
            // 60-second interval that Power sets after resume.
            timer.Interval = (learning ? 3 : PATROL_MIN) * 60 * 1000;   // 最初の30分は3分ごとに覚える

            // For example, ms = 2345 shows "2.3秒". The next patrol time is now plus 10 minutes,
            // added only when patrol is on.
            sub.Text = learning
                ? "最初の30分は、いつもの機器を覚えています（眠っているスマホも拾うため）。知らない機器がないか確かめて、ダブルクリックで名前を付けてください"
                : now.ToString("H:mm") + " に調べました（" + (ms / 1000.0).ToString("0.0") + "秒）" + (joined.Count > 0 ? "・新しい機器 " + joined.Count + " 台" : "・新しい機器はありません") + (patrol.Checked ? "・次は " + now.AddMinutes(PATROL_MIN).ToString("H:mm") : "");
            Trim();   // 調べ終わったら解放し、常駐分を戻す
        }

        const int PATROL_MIN = 10;
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>使っていないメモリを返し、作業セットを戻す。</summary>
        internal static void Trim()
        {
            // The collection frees unused managed memory first. Passing -1 for both sizes then
            // asks Windows to trim the process working set as far as it can.
            try { GC.Collect(); SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1)); }
            catch (Exception) { }
        }
        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);

        /// <summary>
        /// Rebuilds every row from book in Logic.Sorted order, then refreshes the counts in the
        /// heading and the tray tooltip.
        /// </summary>
        public void Fill()
        {
            var now = DateTime.Now;
            lv.BeginUpdate(); lv.Items.Clear();
            foreach (var d in Logic.Sorted(book))
            {
                var item = new ListViewItem(new[] {
                    (d.IsNew ? "🆕 " : "") + d.Label, Logic.Kind(d), d.Ip, d.IsHere ? (d.Rtt >= 0 ? d.Rtt + "ms" : "—") : "",
                    d.Mac, d.Host, Logic.Ago(d.First, now), d.IsHere ? "いま" : Logic.Ago(d.Last, now) })
                { Tag = d };
                if (d.IsNew) item.BackColor = NewBg;
                else if (!d.IsHere) item.ForeColor = Gone;
                // Devices without a user-given name are shown in italics.
                if (d.Name == "") item.Font = new Font(lv.Font, FontStyle.Italic);
                lv.Items.Add(item);
            }
            lv.EndUpdate();
            int here = book.Count(d => d.IsHere), news = book.Count(d => d.IsNew);
            okBtn.Visible = news > 0;
            head.Text = "いまつながっている機器 " + here + " 台" + (news > 0 ? "（新しい機器 " + news + " 台）" : "") + (net != null ? "　" + net.Ip.Substring(0, net.Ip.LastIndexOf('.')) + ".x" : "");
            // The tooltip text is cut to at most 63 characters, because NotifyIcon rejects longer
            // tooltip text.
            tray.Text = ("ネコLANみはり・" + here + " 台" + (news > 0 ? "・新しい機器 " + news : "")).Substring(0, Math.Min(63, ("ネコLANみはり・" + here + " 台" + (news > 0 ? "・新しい機器 " + news : "")).Length));
        }

        /// <summary>一覧を、いまのネットワーク用のファイルに保存する。</summary>
        void SaveBook()
        {
            if (bookFile == "") return;
            // Written as UTF-8 without a byte-order mark. Errors go to the status line, and the
            // in-memory book stays as it is.
            try { Directory.CreateDirectory(Dir); File.WriteAllText(bookFile, Logic.Save(book), new UTF8Encoding(false)); }
            catch (Exception ex) { sub.Text = "⚠ 保存できませんでした（" + ex.Message + "）"; }
        }

        void SaveCsv()
        {
            using (var sd = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "LANの機器_" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv" })
                if (sd.ShowDialog(this) == DialogResult.OK)
                {
                    try { File.WriteAllText(sd.FileName, Logic.Csv(book), new UTF8Encoding(false)); sub.Text = "保存しました: " + sd.FileName; }
                    catch (Exception ex) { sub.Text = "⚠ 保存できませんでした（" + ex.Message + "）"; }
                }
        }

        Tuple<bool, bool> LoadSet()
        {
            // The format is "patrol,notify", each "1" or "0", e.g. "1,0". A missing or short file
            // falls into the catch, which turns both options on.
            try { var p = File.ReadAllText(Path.Combine(Dir, "settings.txt")).Split(','); return Tuple.Create(p[0] == "1", p[1] == "1"); }
            catch (Exception) { return Tuple.Create(true, true); }
        }
        void SaveSet()
        {
            try { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, "settings.txt"), (patrol.Checked ? "1" : "0") + "," + (notify.Checked ? "1" : "0")); }
            catch (Exception) { }
        }

        // ---------- 起動 ----------

        [DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(IntPtr v);

        /// <summary>
        /// Windows Forms and the clipboard need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // 最初に DPI の扱いを決める
            try { SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch (Exception) { } // PerMonitorV2
            // These two calls must run before any window is created, which is why they come before
            // the App constructor.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The self-test path returns its own exit code and skips the single-instance check.
            if (args.Length >= 1 && args[0] == "--selftest") return SelfTest.Run(args);
            bool created;
            // The mutex is held for as long as Application.Run lasts. A second launch sees created
            // false and exits with 0 without opening a window.
            using (new Mutex(true, "DalneNiaScan", out created))
            {
                if (!created) return 0;
                Application.Run(new App(args.Contains("--tray")));
            }
            return 0;
        }
    }
}
