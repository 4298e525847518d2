/*
 * Lists driver services in a form, colours entries whose file is missing or that match a rogue
 * rule, and lets the user disable or force-delete the checked ones. Scan reloads the driver list
 * from Sys.GetServices into a cached list, and Fill rebuilds the view from that cache using the
 * two filter checkboxes. Both actions read only the visible checked rows and call Scan afterwards,
 * which also clears every check. With --selftest, Main writes the same counts to a UTF-8 text file
 * and exits without opening the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Kit;

namespace PriteLin
{
    public class DriverCleanForm : Form
    {
        ListView list;
        RichTextBox log;
        /// <summary>
        /// Cache of every driver from the last scan; Fill only filters it, so the checkboxes never
        /// trigger a new scan.
        /// </summary>
        List<SvcInfo> all = new List<SvcInfo>();
        CheckBox cOnlyBad, cOnlyRogue;
        Label stat;

        public DriverCleanForm()
        {
            Theme.Apply(this, "流氓软件驱动强制清理器", "列出全部内核驱动与文件系统驱动，可强制停止、删除服务键、重启后删除 .sys 文件；流氓软件常靠驱动自我保护");
            Size = new Size(1180, 760);

            list = Theme.List(this);
            list.Columns.Add("驱动/服务名", 200);
            list.Columns.Add("显示名", 240);
            list.Columns.Add("类型", 110);
            list.Columns.Add("启动", 90);
            list.Columns.Add("镜像路径", 400);
            list.Columns.Add("状态", 180);

            log = Theme.LogBox(this);

            Button b = Theme.Btn(this, "① 刷新驱动列表", 22, 96, 160, 38, Theme.Blue);
            b.Click += delegate { Scan(); };

            cOnlyBad = new CheckBox();
            cOnlyBad.Text = "只看文件缺失的";
            cOnlyBad.ForeColor = Theme.Text;
            cOnlyBad.AutoSize = true;
            cOnlyBad.Location = new Point(196, 105);
            cOnlyBad.CheckedChanged += delegate { Fill(); };
            Controls.Add(cOnlyBad);

            cOnlyRogue = new CheckBox();
            cOnlyRogue.Text = "只看命中流氓特征";
            cOnlyRogue.ForeColor = Theme.Text;
            cOnlyRogue.AutoSize = true;
            cOnlyRogue.Location = new Point(340, 105);
            cOnlyRogue.CheckedChanged += delegate { Fill(); };
            Controls.Add(cOnlyRogue);

            Button bDis = Theme.Btn(this, "② 禁用勾选项", 500, 96, 150, 38, Theme.Panel2);
            bDis.Click += delegate { DisableChecked(); };

            Button bDel = Theme.Btn(this, "③ 强制删除勾选项", 660, 96, 180, 38, Theme.Accent);
            bDel.Click += delegate { DeleteChecked(); };

            stat = new Label();
            stat.ForeColor = Theme.Dim;
            stat.AutoSize = true;
            stat.Location = new Point(860, 106);
            Controls.Add(stat);

            // Layout runs once here for the starting size, and Scan waits for Shown so the window
            // appears before the list is loaded.
            Resize += delegate { Layout(); };
            Layout();
            Shown += delegate { Scan(); };
        }

        void Layout()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            // The list fills the space between y=146 and 290 px above the bottom. With a client
            // height of 720, the list is 284 px tall, the log spans 444 to 650, and 70 px stay
            // free at the bottom.
            list.SetBounds(20, 146, w - 40, h - 146 - 290);
            log.SetBounds(20, h - 276, w - 40, 206);
        }

        void Scan()
        {
            Cursor = Cursors.WaitCursor;
            all = new List<SvcInfo>();
            foreach (SvcInfo s in Sys.GetServices())
                if (s.IsDriver) all.Add(s);
            Fill();
            Cursor = Cursors.Default;
            Write("已载入 " + all.Count + " 个驱动/内核服务。删除前请确认不是磁盘控制器、网卡、显卡等必需驱动，误删会导致蓝屏或无法开机。");
        }

        void Fill()
        {
            list.BeginUpdate();
            list.Items.Clear();
            int n = 0;
            foreach (SvcInfo s in all)
            {
                // A service with an empty Exe never counts as missing; only a non-empty path with
                // no file on disk does.
                bool bad = s.Exe.Length > 0 && !File.Exists(s.Exe);
                // The rule is matched against display name, name and image path joined by spaces;
                // null means no hit.
                RogueRule r = RogueDb.Match(s.DisplayName + " " + s.Name + " " + s.ImagePath);
                if (cOnlyBad.Checked && !bad) continue;
                if (cOnlyRogue.Checked && r == null) continue;
                ListViewItem it = new ListViewItem(s.Name);
                it.SubItems.Add(s.DisplayName);
                it.SubItems.Add(s.TypeText);
                it.SubItems.Add(s.StartText);
                it.SubItems.Add(s.ImagePath);
                string st = bad ? "文件缺失（残留）" : "正常";
                if (r != null) st = st + " / " + r.Family;
                it.SubItems.Add(st);
                // CheckedDrivers casts Tag back to SvcInfo, so every row must carry its service
                // here.
                it.Tag = s;
                // When both flags apply, the rogue colour wins over the missing-file colour.
                if (r != null) it.ForeColor = Color.FromArgb(255, 150, 140);
                else if (bad) it.ForeColor = Color.FromArgb(255, 200, 120);
                list.Items.Add(it);
                n++;
            }
            list.EndUpdate();
            stat.Text = "共 " + all.Count + " 项 / 显示 " + n;
        }

        /// <summary>
        /// Only rows currently shown are seen, so checked rows hidden by a filter are left out, and
        /// checks vanish whenever Fill clears the items.
        /// </summary>
        List<SvcInfo> CheckedDrivers()
        {
            List<SvcInfo> lst = new List<SvcInfo>();
            foreach (ListViewItem it in list.Items)
                if (it.Checked) lst.Add((SvcInfo)it.Tag);
            return lst;
        }

        void DisableChecked()
        {
            List<SvcInfo> lst = CheckedDrivers();
            if (lst.Count == 0) { MessageBox.Show(this, "请先勾选驱动。", "提示"); return; }
            int n = 0;
            foreach (SvcInfo s in lst)
            {
                // Start is written as DWORD 4 in the service's registry key; errors are logged
                // rather than thrown, and only rows actually written are reported and counted.
                if (!SetStart(s.Name, 4)) continue; // 4 = DISABLED
                Write("  √ 已禁用（启动类型=禁用）：" + s.Name);
                n++;
            }
            MessageBox.Show(this, "已禁用 " + n + " 项，重启后生效。", "完成");
            Scan();
        }

        void DeleteChecked()
        {
            List<SvcInfo> lst = CheckedDrivers();
            if (lst.Count == 0) { MessageBox.Show(this, "请先勾选驱动。", "提示"); return; }
            // Button2 makes Cancel the default, so pressing Enter does not delete anything.
            DialogResult r = MessageBox.Show(this, "将强制删除 " + lst.Count + " 个驱动项：停止服务 → 删除服务键 → 重启后删除 .sys 文件。\r\n\r\n如果误删了磁盘/网卡/显卡驱动，可能蓝屏或无法开机，是否确认？", "高危操作确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.OK) return;
            int ok = 0;
            foreach (SvcInfo s in lst)
            {
                Write("▶ 处理驱动：" + s.Name + " (" + s.DisplayName + ")");
                List<string> msgs = new List<string>();
                Sys.StopService(s.Name, msgs);
                // 直接删注册表项
                bool del = false;
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", true))
                    // Because throwOnMissingSubKey is false, del becomes true whenever the
                    // Services key opens, even if the named subkey was already gone.
                    if (rk != null) { rk.DeleteSubKeyTree(s.Name, false); del = true; }
                }
                catch (Exception ex) { Write("  × 删除服务键失败：" + ex.Message); }
                if (!del)
                {
                    // Sys.DeleteService is tried only when the direct registry deletion threw an
                    // exception or the Services key could not be opened.
                    del = Sys.DeleteService(s.Name, msgs);
                }
                else
                    Write("  √ 已删除服务键：HKLM\\SYSTEM\\CurrentControlSet\\Services\\" + s.Name);

                // The .sys file is queued for deletion only if it still exists at its path.
                if (s.Exe.Length > 0 && File.Exists(s.Exe))
                    Sys.ScheduleDelete(s.Exe, msgs);
                // Messages gathered by the Sys calls are logged together after each driver is
                // handled.
                foreach (string m in msgs) Write(m);
                // Success is counted on service removal alone, whether or not the file was
                // scheduled.
                if (del) ok++;
                Application.DoEvents();
            }
            Write("驱动清理完成：成功 " + ok + " 项。");
            Scan();
            Sys.AskReboot(this, "驱动已删除，重启后彻底生效。");
        }

        bool SetStart(string name, int start)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, true))
                    if (rk != null) { rk.SetValue("Start", start, RegistryValueKind.DWord); return true; }
                Write("  × 设置启动类型失败：" + name + " 服务键不存在");
            }
            catch (Exception ex) { Write("  × 设置启动类型失败：" + name + " " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Each line scrolls the log to its end and pumps messages, so progress shows during long
        /// loops.
        /// </summary>
        void Write(string s) { log.AppendText(s + "\r\n"); log.SelectionStart = log.TextLength; log.ScrollToCaret(); Application.DoEvents(); }
    }

    public static class Program5
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool selftest = false;
            // Only the exact argument --selftest switches modes.
            foreach (string a in args) if (a == "--selftest") selftest = true;
            if (selftest)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                int total = 0, bad = 0, hit = 0;
                foreach (SvcInfo s in Sys.GetServices())
                {
                    if (!s.IsDriver) continue;
                    total++;
                    // Uses the same missing-file and rogue-match tests as Fill, without the UI.
                    if (s.Exe.Length > 0 && !File.Exists(s.Exe)) bad++;
                    if (RogueDb.Match(s.DisplayName + " " + s.Name + " " + s.ImagePath) != null) hit++;
                }
                sb.AppendLine("驱动总数=" + total + " 文件缺失=" + bad + " 命中流氓特征=" + hit);
                File.WriteAllText(Path.Combine(Sys.WorkDir, "selftest_5_驱动清理器.txt"), sb.ToString(), System.Text.Encoding.UTF8);
                return;
            }
            // Sys.EnsureAdmin is called only on the interactive path; the self-test skips it.
            Sys.EnsureAdmin();
            Application.EnableVisualStyles();
            Application.Run(new DriverCleanForm());
        }
    }
}
