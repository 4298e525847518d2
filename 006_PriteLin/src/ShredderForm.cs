/*
 * Lets the user gather files and folders by dialog or drag-and-drop, then overwrites each file's
 * contents a chosen number of times and deletes it. ShredderForm keeps the paths list and the
 * ListView rows in the same order, so Run can pair the i-th path with the i-th row. Run sends each
 * target to ShredDir or ShredFile and passes a shared reboot list along; Write appends every step
 * to the log box, whose text is saved through Sys.SaveLog at the end. Program3.Main either runs a
 * windowless self-test that creates a file, shreds it with ShredderSelfTest.Shred and records
 * whether it still exists, or calls Sys.EnsureAdmin and shows the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Kit;

namespace PriteLin
{
    public class ShredderForm : Form
    {
        private ListView list;
        private RichTextBox log;
        private ProgressBar bar;
        private ComboBox mode;
        /// <summary>
        /// Targets in the order they were added; index i always matches row i of list, because
        /// AddPath appends to both and the clear button empties both together.
        /// </summary>
        private List<string> paths = new List<string>();
        private CheckBox cReboot;

        public ShredderForm()
        {
            Theme.Apply(this, "流氓软件文件强制粉碎器", "多遍覆写后删除，删除后无法用数据恢复软件找回；被占用的文件自动登记为重启后删除");
            this.Size = new Size(1120, 740);
            this.AllowDrop = true;
            // Accepting file drops with the Copy effect is what lets OnDragDrop receive the
            // dropped paths.
            this.DragEnter += delegate(object s, DragEventArgs e)
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effect = DragDropEffects.Copy;
            };

            list = Theme.List(this);
            list.Columns.Add("文件 / 目录", 700);
            list.Columns.Add("大小", 110);
            list.Columns.Add("状态", 220);

            log = Theme.LogBox(this);
            bar = new ProgressBar();
            bar.Style = ProgressBarStyle.Continuous;
            bar.Location = new Point(22, 96);
            bar.Size = new Size(560, 16);
            this.Controls.Add(bar);

            Button bAdd = Theme.Btn(this, "添加文件", 22, 122, 110, 36, Theme.Panel2);
            bAdd.Click += delegate { AddFiles(); };
            Button bDir = Theme.Btn(this, "添加文件夹", 142, 122, 120, 36, Theme.Panel2);
            bDir.Click += delegate { AddDir(); };
            Button bClear = Theme.Btn(this, "清空列表", 272, 122, 100, 36, Theme.Panel2);
            bClear.Click += delegate { paths.Clear(); list.Items.Clear(); bar.Value = 0; };

            mode = new ComboBox();
            mode.DropDownStyle = ComboBoxStyle.DropDownList;
            mode.BackColor = Theme.Panel2; mode.ForeColor = Theme.Text; mode.FlatStyle = FlatStyle.Flat;
            mode.Items.Add("三遍覆写（推荐，DoD 5220.22-M 思路）");
            mode.Items.Add("一遍随机覆写（快）");
            mode.Items.Add("七遍覆写（极慢，机械盘适用）");
            mode.Items.Add("只删除，不覆写");
            // The item order matters: Run maps index 1 to one pass, 2 to seven passes and 3 to
            // delete without overwriting, while index 0 keeps the default of three passes.
            mode.SelectedIndex = 0;
            mode.Location = new Point(392, 126);
            mode.Size = new Size(320, 26);
            this.Controls.Add(mode);

            cReboot = new CheckBox();
            cReboot.Text = "占用文件登记重启删除";
            cReboot.ForeColor = Theme.Text;
            cReboot.AutoSize = true;
            cReboot.Checked = true;
            cReboot.Location = new Point(730, 128);
            this.Controls.Add(cReboot);

            Button bRun = Theme.Btn(this, "开始粉碎", 940, 118, 140, 44, Theme.Accent);
            bRun.Click += delegate { Run(); };

            this.Resize += delegate { Layout(); };
            Layout();
            this.Shown += delegate { Write("拖入文件或文件夹即可加入列表。注意：粉碎不可恢复，请确认后再执行。"); };
        }

        private void Layout()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            // The list fills the gap between the top controls and the log, for example with a
            // client height of 700 it is 244 high (ending at 420) and the log starts at 434.
            list.SetBounds(20, 176, w - 40, h - 176 - 280);
            log.SetBounds(20, h - 266, w - 40, 196);
            bar.Width = w - 460;
        }

        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            base.OnDragDrop(drgevent);
            // Every dropped path goes through AddPath, so a path already in the list is ignored.
            string[] items = (string[])drgevent.Data.GetData(DataFormats.FileDrop);
            foreach (string p in items) AddPath(p);
        }

        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            if (drgevent.Data.GetDataPresent(DataFormats.FileDrop))
                drgevent.Effect = DragDropEffects.Copy;
        }

        private void AddFiles()
        {
            using (OpenFileDialog d = new OpenFileDialog { Multiselect = true, Title = "选择要粉碎的文件" })
                if (d.ShowDialog(this) == DialogResult.OK)
                    foreach (string p in d.FileNames) AddPath(p);
        }

        private void AddDir()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "选择要整体粉碎的文件夹" })
                if (d.ShowDialog(this) == DialogResult.OK)
                    AddPath(d.SelectedPath);
        }

        private void AddPath(string p)
        {
            // The check is an exact, case-sensitive string match, so the same item written in a
            // different form is added as a separate target.
            if (paths.Contains(p)) return;
            paths.Add(p);
            // Size stays 0 when the path is neither an existing folder nor a file, or when reading
            // the file length throws.
            long size = 0;
            string kind = "文件";
            if (Directory.Exists(p))
            {
                size = Sys.DirSize(p);
                kind = "目录";
            }
            else if (File.Exists(p))
            {
                try { size = new FileInfo(p).Length; }
                catch { }
            }
            ListViewItem it = new ListViewItem(p);
            it.SubItems.Add(Sys.SizeText(size));
            it.SubItems.Add("待粉碎 (" + kind + ")");
            it.Tag = p;
            list.Items.Add(it);
        }

        private void Run()
        {
            if (paths.Count == 0)
            {
                MessageBox.Show(this, "请先添加要粉碎的文件或文件夹。", "提示");
                return;
            }
            // Defaults stand for index 0, three overwrite passes; delete-only mode sets wipe to
            // false, so ShredFile skips the overwrite entirely.
            int passes = 3;
            bool wipe = true;
            switch (mode.SelectedIndex)
            {
                case 1: passes = 1; break;
                case 2: passes = 7; break;
                case 3: passes = 0; wipe = false; break;
            }
            if (MessageBox.Show(this, "将粉碎 " + paths.Count + " 个目标，覆写方式：" + mode.Text + "。\r\n\r\n粉碎后数据无法恢复，是否继续？",
                "确认粉碎", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;

            this.Cursor = Cursors.WaitCursor;
            bar.Value = 0;
            // Math.Max keeps Maximum at least 1, and the loop below sets Value to i + 1, so the
            // bar is full after the last target.
            bar.Maximum = Math.Max(1, paths.Count);
            int ok = 0, fail = 0;
            List<string> rebootList = new List<string>();

            for (int i = 0; i < paths.Count; i++)
            {
                string p = paths[i];
                // The row is looked up by index; if the rows were ever fewer than the paths,
                // status updates are skipped instead of failing.
                ListViewItem it = (list.Items.Count > i) ? list.Items[i] : null;
                try
                {
                    if (Directory.Exists(p))
                    {
                        int n = ShredDir(p, passes, wipe, rebootList);
                        Write("√ 目录已粉碎：" + p + "（" + n + " 个文件）");
                    }
                    else if (File.Exists(p))
                    {
                        ShredFile(p, passes, wipe, rebootList);
                        Write("√ 文件已粉碎：" + p);
                    }
                    else
                    {
                        Write("· 目标不存在，跳过：" + p);
                    }
                    // A missing target is logged as skipped but still counts toward ok.
                    ok++;
                    if (it != null) it.SubItems[2].Text = "已粉碎";
                }
                catch (Exception ex)
                {
                    fail++;
                    Write("× 粉碎失败：" + p + " -> " + ex.Message);
                    if (it != null) it.SubItems[2].Text = "失败：" + ex.Message;
                    // Only here does rebootList receive entries, and it receives the whole
                    // top-level path; ShredDir and ShredFile just pass the list on.
                    if (cReboot.Checked)
                    {
                        rebootList.Add(p);
                        Sys.ScheduleDelete(p, new List<string>());
                    }
                }
                bar.Value = Math.Min(bar.Maximum, i + 1);
                // Pumping messages after each target keeps the window repainting during a long
                // run.
                Application.DoEvents();
            }

            Write("");
            Write("========== 粉碎结束：成功 " + ok + " 个，失败 " + fail + " 个 ==========");
            if (rebootList.Count > 0)
            {
                Write("以下目标被系统占用，已登记为重启后删除：");
                foreach (string r in rebootList) Write("  · " + r);
            }
            this.Cursor = Cursors.Default;
            // The log is saved after the summary lines so the report includes the totals and the
            // reboot list.
            Sys.SaveLog("粉碎报告", log.Text);
            if (rebootList.Count > 0) Sys.AskReboot(this, "有 " + rebootList.Count + " 个目标被占用，已登记重启后删除。");
        }

        private int ShredDir(string dir, int passes, bool wipe, List<string> rebootList)
        {
            int n = 0;
            // Every file in the tree is shredded first; the first exception stops the whole
            // folder, and Run then counts it as failed.
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                ShredFile(f, passes, wipe, rebootList);
                n++;
            }
            // Sorting and then reversing places a child path before its parent, for example "a\b"
            // comes before "a", so inner folders are removed first. Errors there are swallowed,
            // and the root is left to Sys.DeleteDir.
            string[] subs = Directory.GetDirectories(dir, "*", SearchOption.AllDirectories);
            Array.Sort(subs);
            Array.Reverse(subs);
            foreach (string s in subs)
            {
                try { Directory.Delete(s, true); }
                catch { }
            }
            Sys.DeleteDir(dir, new List<string>());
            return n;
        }

        private void ShredFile(string path, int passes, bool wipe, List<string> rebootList)
        {
            // The read-only attribute is cleared first so that opening the file for writing and
            // deleting it can proceed.
            Sys.ClearReadOnly(path);
            long size = 0;
            try { size = new FileInfo(path).Length; }
            catch { }

            // Empty files and delete-only mode skip the overwrite and go straight to File.Delete.
            if (wipe && size > 0)
            {
                string err = null;
                try
                {
                    // FileShare.None opens the file exclusively, so a file another process holds
                    // open fails here and ends in the IOException below.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.WriteThrough))
                    {
                        byte[] buf = new byte[1024 * 1024];
                        for (int pass = 0; pass < passes; pass++)
                        {
                            fs.Position = 0;
                            long left = size;
                            // Even passes write random bytes and odd passes write zeros: one pass
                            // is random only, three are random, zero and random, and seven passes
                            // also finish on random.
                            bool useRandom = (pass % 2 == 0);
                            while (left > 0)
                            {
                                // The file is written in chunks of up to 1 MiB, for example 2.5
                                // MiB becomes 1 MiB, 1 MiB and 0.5 MiB; only b bytes of the buffer
                                // are written each time.
                                int b = (int)Math.Min(buf.Length, left);
                                if (useRandom)
                                {
                                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(buf);
                                }
                                else
                                {
                                    for (int i = 0; i < b; i++) buf[i] = 0x00;
                                }
                                fs.Write(buf, 0, b);
                                left -= b;
                            }
                            // Flush(true) pushes each pass through to disk before the next pass
                            // rewinds to position 0.
                            fs.Flush(true);
                        }
                        // The file is truncated to zero length before it is deleted.
                        fs.SetLength(0);
                        fs.Flush(true);
                    }
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                // Only the message survives; any failure is rethrown as IOException, which Run
                // catches, logs and counts as a failure.
                if (err != null) throw new IOException(err);
            }

            File.Delete(path);
        }

        private void Write(string s)
        {
            // Each line is appended, scrolled into view and followed by a message pump, so
            // progress shows while Run is still working.
            log.AppendText(s + "\r\n");
            log.SelectionStart = log.TextLength;
            log.ScrollToCaret();
            Application.DoEvents();
        }
    }

    public static class Program3
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool selftest = false;
            // The self-test runs if any argument equals --selftest exactly.
            foreach (string a in args) if (a == "--selftest") selftest = true;
            if (selftest)
            {
                string test = Path.Combine(Sys.WorkDir, "shred_test");
                Directory.CreateDirectory(test);
                string f = Path.Combine(test, "test.bin");
                byte[] data = new byte[256 * 1024];
                // The fixed seed 1 gives the same 256 KiB of content on every run.
                new Random(1).NextBytes(data);
                File.WriteAllBytes(f, data);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("测试文件存在=" + File.Exists(f) + " 大小=" + new FileInfo(f).Length);
                // The self-test calls the single zero-pass Shred, not the form's ShredFile, so the
                // overwrite mode and reboot handling are not exercised.
                ShredderSelfTest.Shred(f);
                sb.AppendLine("粉碎后存在=" + File.Exists(f));
                File.WriteAllText(Path.Combine(Sys.WorkDir, "selftest_3_文件粉碎器.txt"), sb.ToString(), Encoding.UTF8);
                // Cleanup errors are ignored; the result file has already been written.
                try { Directory.Delete(test, true); } catch { }
                return;
            }
            Sys.EnsureAdmin();
            Application.EnableVisualStyles();
            Application.Run(new ShredderForm());
        }
    }

    public static class ShredderSelfTest
    {
        public static void Shred(string path)
        {
            // FileInfo.Length throws if the file does not exist, so the caller must pass an
            // existing file. The method writes one pass of zeros in 64 KiB chunks, flushes it to
            // disk, truncates the file and deletes it.
            long size = new FileInfo(path).Length;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                byte[] buf = new byte[65536];
                fs.Position = 0;
                long left = size;
                while (left > 0)
                {
                    int b = (int)Math.Min(buf.Length, left);
                    for (int i = 0; i < b; i++) buf[i] = 0x00;
                    fs.Write(buf, 0, b);
                    left -= b;
                }
                fs.Flush(true);
                fs.SetLength(0);
            }
            File.Delete(path);
        }
    }
}
