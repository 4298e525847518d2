/*
 * Windows Forms window that lists autostart entries from Kit.RogueDb.ScanStartup, colours them by
 * risk score, lets the user check rows and removes each checked entry through
 * Kit.RogueDb.RemoveStartup before rescanning. Each list row carries its StartupItem in Tag, so
 * checking and deleting read items back from the rows rather than from the all field. The entry
 * point either writes a plain-text report of the same scan with --selftest, or calls
 * Kit.Sys.EnsureAdmin and opens the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PriteLin
{
    /// <summary>
    /// 启动项清理器 —— 流氓软件留后门最常见的位置就是「开机自启」。
    /// 只扫描 + 删除启动项，不碰程序本体（本体交给卸载器 / 杀进程 / 删文件）。
    /// </summary>
    public class StartupCleanForm : Form
    {
        ListView list; RichTextBox log;
        /// <summary>
        /// Holds the latest scan result and is replaced on every Scan; here only its Count is read.
        /// </summary>
        List<Kit.StartupItem> all = new List<Kit.StartupItem>();

        public StartupCleanForm()
        {
            Kit.Theme.Apply(this, "流氓软件启动项清理器",
                "覆盖注册表 Run/RunOnce、启动文件夹、计划任务三类自启入口，流氓软件靠这些实现开机复活");
            ClientSize = new Size(1180, 740);
            list = Kit.Theme.List(this);
            list.Columns.Add("名称", 260);
            list.Columns.Add("位置", 200);
            list.Columns.Add("启动命令", 560);
            list.Columns.Add("特征", 180);
            log = Kit.Theme.LogBox(this);

            var b1 = Kit.Theme.Btn(this, "① 刷新启动项", 22, 96, 150, 38, Kit.Theme.Blue);
            b1.Click += delegate { log.Clear(); Scan(); };
            var b2 = Kit.Theme.Btn(this, "只勾选命中流氓", 182, 96, 160, 38, Kit.Theme.Panel2);
            b2.Click += delegate { CheckRogue(); };
            var b3 = Kit.Theme.Btn(this, "② 删除勾选项", 352, 96, 150, 38, Kit.Theme.Accent);
            b3.Click += delegate { DeleteChecked(); };
            var b4 = Kit.Theme.Btn(this, "打开启动文件夹", 512, 96, 150, 38, Kit.Theme.Panel2);
            b4.Click += delegate { Kit.Sys.OpenFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup)); };

            // With the 740-pixel height, the list spans 146 to 450 and the log spans 464 to 670,
            // leaving room below for the button row.
            Resize += delegate { Layout(); };
            Layout();
            // Scanning on Shown rather than in the constructor lets the window appear before the
            // wait cursor and scan.
            Shown += delegate { Scan(); };
        }

        void Layout()
        {
            int W = ClientSize.Width, H = ClientSize.Height;
            list.SetBounds(20, 146, W - 40, H - 146 - 290);
            log.SetBounds(20, H - 276, W - 40, 206);
        }

        void Scan()
        {
            Cursor = Cursors.WaitCursor;
            all = Kit.RogueDb.ScanStartup();
            list.Items.Clear();
            int risk = 0;
            foreach (var it in all)
            {
                var row = new ListViewItem(it.Name);
                row.SubItems.Add(it.Location); row.SubItems.Add(it.Command);
                // The family is shown only when Risk is above zero, so unflagged rows show a dash.
                row.SubItems.Add(it.Risk > 0 ? it.Family : "—");
                row.Tag = it;
                // Risk 3 or more is red, 2 is orange and 1 is pale yellow; zero or below keeps the
                // default colour.
                if (it.Risk >= 3) row.ForeColor = Color.FromArgb(255, 138, 128);
                else if (it.Risk == 2) row.ForeColor = Color.FromArgb(255, 200, 120);
                else if (it.Risk == 1) row.ForeColor = Color.FromArgb(200, 200, 150);
                list.Items.Add(row);
                if (it.Risk > 0) risk++;
            }
            Write("载入启动项 " + all.Count + " 条，其中命中流氓特征 " + risk + " 条。");
            Write("提示：删除启动项只会阻止开机自启，不会删除程序本体；要彻底清除请配合“流氓软件强制卸载器”。");
            Cursor = Cursors.Default;
        }

        void CheckRogue()
        {
            foreach (ListViewItem row in list.Items)
            {
                var it = (Kit.StartupItem)row.Tag;
                // Assigns both ways, so it also clears any manual checks on rows whose risk is
                // zero.
                row.Checked = it.Risk > 0;
            }
        }

        void DeleteChecked()
        {
            var chosen = new List<Kit.StartupItem>();
            foreach (ListViewItem row in list.Items)
                if (row.Checked) chosen.Add((Kit.StartupItem)row.Tag);
            if (chosen.Count == 0) { MessageBox.Show(this, "请先勾选启动项。", "提示"); return; }
            // Button2 makes Cancel the default, so pressing Enter does not delete.
            if (MessageBox.Show(this, "删除 " + chosen.Count + " 条开机启动项？", "确认",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

            int ok = 0;
            foreach (var it in chosen)
            {
                var steps = new List<string>();
                // Only items whose call returns true are counted, but each item's steps are logged
                // whether or not it succeeded.
                if (Kit.RogueDb.RemoveStartup(it, steps)) ok++;
                foreach (string s in steps) Write(s);
                // Pumping messages between items keeps the window redrawing, though clicks may
                // also be handled mid-loop.
                Application.DoEvents();
            }
            Write("完成：成功删除 " + ok + " 条。");
            // Rescanning rebuilds every row, so the list shows what remains and all check marks
            // are cleared.
            Scan();
        }

        /// <summary>
        /// Scrolls to the end and pumps messages so each line is visible during long loops.
        /// </summary>
        void Write(string s) { log.AppendText(s + "\r\n"); log.SelectionStart = log.TextLength; log.ScrollToCaret(); Application.DoEvents(); }
    }

    public static class Program6
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            bool self = false;
            // The flag must match exactly and case-sensitively; other arguments are ignored.
            foreach (var a in args) if (a == "--selftest") self = true;
            if (self)
            {
                var sb = new StringBuilder();
                var items = Kit.RogueDb.ScanStartup();
                int risk = 0;
                foreach (var it in items) if (it.Risk > 0) risk++;
                sb.AppendLine("启动项总数=" + items.Count + " 命中流氓=" + risk);
                foreach (var it in items)
                    sb.AppendLine(it.Location + " | " + it.Name + " | " + it.Command + " | " + it.Family);
                // The report is overwritten on each run and written as UTF-8.
                File.WriteAllText(Path.Combine(Kit.Sys.WorkDir, "selftest_6_启动项清理器.txt"), sb.ToString(), Encoding.UTF8);
                return;
            }
            // Only the window path calls EnsureAdmin; the self-test scan runs without it.
            Kit.Sys.EnsureAdmin();
            Application.EnableVisualStyles();
            Application.Run(new StartupCleanForm());
        }
    }
}
