/*
 * A Windows Forms window lists installed programs that RogueDb flags as hits and force-removes the
 * ones the user checks. A command-line self-test instead writes the same scan results to a text
 * report and exits without showing any UI. In the window, showing it triggers Scan. Scan fills the
 * list with hit entries only, storing each UninstallEntry in its item's Tag. RemoveChecked reads
 * those tags back, calls ForceRemove for each, logs its messages, rescans and offers a reboot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Kit;

namespace PriteLin {
public class RogueUninstallerForm : Form {
    ListView list; RichTextBox log; Label stat;
    List<UninstallEntry> data = new List<UninstallEntry>();

    public RogueUninstallerForm() {
        Theme.Apply(this, "流氓软件强制卸载器", "内置 " + RogueDb.Rules.Count + " 个流氓家族 / " + RogueDb.KeyCount + " 条特征，一键强拆进程·服务·驱动·注册表·文件");
        Size = new Size(1180, 780);

        list = Theme.List(this);
        list.Columns.Add("软件名称", 300);
        list.Columns.Add("流氓家族", 150);
        list.Columns.Add("危险", 60);
        list.Columns.Add("版本", 90);
        list.Columns.Add("安装目录", 320);
        list.Columns.Add("行为特征", 300);

        log = Theme.LogBox(this);

        // 顶部按钮
        Button bScan = Theme.Btn(this, "① 扫描本机", 22, 96, 140, 38, Theme.Blue); bScan.Click += delegate { log.Clear(); Scan(); };
        Button bAll = Theme.Btn(this, "勾选全部命中", 172, 96, 140, 38, Theme.Panel2); bAll.Click += delegate { CheckAll(); };
        Button bNone = Theme.Btn(this, "取消全选", 322, 96, 110, 38, Theme.Panel2); bNone.Click += delegate { foreach (ListViewItem it in list.Items) it.Checked = false; };
        Button bDo = Theme.Btn(this, "② 强制卸载勾选项", 442, 96, 180, 38, Theme.Accent); bDo.Click += delegate { RemoveChecked(); };
        Button bBak = Theme.Btn(this, "注册表备份", 632, 96, 120, 38, Theme.Panel2); bBak.Click += delegate { Sys.OpenFolder(Sys.WorkDir); };
        Button bLog = Theme.Btn(this, "导出本次日志", 762, 96, 130, 38, Theme.Panel2); bLog.Click += delegate {
            Sys.SaveLog("卸载报告", log.Text);
            MessageBox.Show(this, "日志已保存到：\r\n" + Sys.WorkDir, "已导出");
        };

        stat = new Label(); stat.ForeColor = Theme.Dim; stat.AutoSize = true; stat.Location = new Point(910, 106);
        Controls.Add(stat);

        // Layout is also called once here so the controls have bounds before the first resize
        // event.
        this.Resize += delegate { Layout(); };
        Layout();

        // Scanning waits for Shown rather than running in the constructor, so the window is
        // already visible while Write pumps messages during the scan.
        Shown += delegate { Scan(); };
    }

    void Layout() {
        int w = ClientSize.Width, h = ClientSize.Height;
        // The list fills the height left after the 146-pixel top band and a 300-pixel bottom band.
        // For a client height of 741 it is 295 high, and the log starts at 455.
        list.SetBounds(20, 146, w - 40, h - 146 - 300);
        log.SetBounds(20, h - 286, w - 40, 214);
        // The label stays at x=910 until the client area is wider than 1160, then keeps 250 pixels
        // from the right edge.
        stat.Location = new Point(Math.Max(910, w - 250), 106);
    }

    void Scan() {
        Cursor = Cursors.WaitCursor;
        Write("正在扫描已安装软件与流氓特征库……");
        // The full list is kept so the totals count every installed program, not only hits.
        List<UninstallEntry> all = RogueDb.ScanInstalled();
        data = new List<UninstallEntry>();
        list.Items.Clear();
        int hit = 0;
        foreach (UninstallEntry e in all) {
            if (!e.Hit) continue;
            data.Add(e);
            ListViewItem it = new ListViewItem(e.Name);
            it.SubItems.Add(e.Family);
            // A risk of 3 or more shows as high and exactly 2 as medium; anything else, including
            // 0, shows as low.
            it.SubItems.Add(e.Risk >= 3 ? "高危" : (e.Risk == 2 ? "中危" : "低危"));
            it.SubItems.Add(e.Version);
            it.SubItems.Add(e.InstallLocation);
            it.SubItems.Add(e.Note);
            it.Tag = e;
            // Every hit starts checked, so removing straight after a scan targets all of them.
            it.Checked = true;
            if (e.Risk >= 3) it.ForeColor = Color.FromArgb(255, 138, 128);
            else if (e.Risk == 2) it.ForeColor = Color.FromArgb(255, 200, 120);
            list.Items.Add(it);
            hit++;
        }
        Write("扫描完成：已安装软件 " + all.Count + " 个，命中流氓特征 " + hit + " 个。");
        if (hit == 0) Write("本机未发现特征库内的流氓软件。仍可用“顽固软件强制卸载器”逐个强拆。");
        stat.Text = string.Format("已安装 {0} / 命中 {1}", all.Count, hit);
        Cursor = Cursors.Default;
    }

    void CheckAll() { foreach (ListViewItem it in list.Items) it.Checked = true; }

    void RemoveChecked() {
        List<UninstallEntry> sel = new List<UninstallEntry>();
        // Tag was set in Scan, so each checked row maps directly to its entry without a lookup.
        foreach (ListViewItem it in list.Items) if (it.Checked) sel.Add((UninstallEntry)it.Tag);
        if (sel.Count == 0) { MessageBox.Show(this, "请先勾选要强制卸载的软件。", "提示"); return; }
        DialogResult ok = MessageBox.Show(this,
            "即将强制卸载 " + sel.Count + " 个软件，并删除其服务/驱动、注册表项与安装目录。\r\n\r\n此操作不可撤销（注册表会先自动备份）。是否继续？",
            "确认强制卸载", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (ok != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        int n = 0;
        foreach (UninstallEntry e in sel) {
            List<string> lines = new List<string>();
            // All five flags are passed as true for full removal. Messages collect in lines and
            // are only written once the call returns for that entry.
            RogueDb.ForceRemove(e, true, true, true, true, true, lines);
            foreach (string s in lines) Write(s);
            n++;
        }
        string sum = "本次强制卸载完成：处理 " + n + " 个软件。";
        Write(""); Write("================================================"); Write(sum);
        Write("如果你的软件列表里还有残留图标，请重启电脑后再次扫描。");
        Write("================================================");
        stat.Text = "本次处理 " + n + " 个";
        Cursor = Cursors.Default;
        // Rescanning rebuilds the list so it shows only what still matches after removal.
        Scan();
        Sys.AskReboot(this, sum + "\r\n已删除的服务、驱动与锁定的文件，部分需要重启后才能彻底消失。");
    }

    /// <summary>
    /// DoEvents lets each line repaint while the UI thread is busy in a scan or removal loop.
    /// </summary>
    void Write(string s) { log.AppendText(s + "\r\n"); log.SelectionStart = log.TextLength; log.ScrollToCaret(); System.Windows.Forms.Application.DoEvents(); }
}

public static class Program1 {
    [STAThread]
    public static void Main(string[] args) {
        bool selftest = false;
        // Only an exact, case-sensitive "--selftest" argument is recognised; other arguments are
        // ignored.
        foreach (string a in args) if (a == "--selftest") selftest = true;
        if (selftest) {
            StringBuilder sb = new StringBuilder();
            List<UninstallEntry> all = RogueDb.ScanInstalled();
            int hit = 0;
            sb.AppendLine("规则家族=" + RogueDb.Rules.Count + " 特征词=" + RogueDb.KeyCount);
            sb.AppendLine("已安装软件=" + all.Count);
            foreach (UninstallEntry e in all) { if (e.Hit) { hit++; sb.AppendLine("[命中] " + e.Name + " | " + e.Family + " | 风险" + e.Risk + " | " + e.InstallLocation); } }
            sb.AppendLine("命中数=" + hit);
            sb.AppendLine("流氓服务=" + RogueDb.ScanRogueServices().Count + " 流氓进程=" + RogueDb.ScanRogueProcesses().Count + " 启动项=" + RogueDb.ScanStartup().Count);
            File.WriteAllText(Path.Combine(Sys.WorkDir, "selftest_1_流氓软件强制卸载器.txt"), sb.ToString(), Encoding.UTF8);
            return;
        }
        // Elevation is requested only on the GUI path; the self-test above returns before reaching
        // it.
        Sys.EnsureAdmin();
        Application.EnableVisualStyles();
        Application.Run(new RogueUninstallerForm());
    }
}
}
