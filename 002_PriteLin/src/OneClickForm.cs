/*
 * Runs a fixed sequence of cleanup stages from a single window, with one checkbox per stage. Each
 * stage asks Kit.RogueDb or Kit.Sys for matches, acts on each match, and adds successes to a
 * running total. Kit helpers report through a shared string list, and FlushSink copies their new
 * entries into the visible log. Everything runs on the UI thread, and Application.DoEvents keeps
 * the window repainting. Program8 either starts the form with admin rights or, given --selftest,
 * writes only the scan counts to a file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PriteLin
{
    public class OneClickForm : Form
    {
        /// <summary>
        /// Fixed denominator for the progress bar and counter, including the summary stage, so it
        /// stays 7 even when stages are unchecked.
        /// </summary>
        const int TotalStages = 7;

        RichTextBox log;
        ProgressBar bar;
        Label lStage;
        Label lCount;
        CheckBox cProc, cSvc, cStart, cSoft, cReg, cDead;
        Button bGo;
        /// <summary>
        /// Number of Stage calls in the current run; Run resets it and Stage increments it.
        /// </summary>
        int stage = 0;

        public OneClickForm()
        {
            Kit.Theme.Apply(this, "一键清理总控",
                "按顺序执行：结束流氓进程 → 停删服务驱动 → 清启动项 → 强拆软件 → 清厂商注册表 → 清失效残留 → 提示重启");
            Size = new Size(1120, 720);

            log = Kit.Theme.LogBox(this);

            bar = new ProgressBar();
            bar.Location = new Point(22, 96);
            bar.Size = new Size(660, 18);
            bar.Style = ProgressBarStyle.Continuous;
            Controls.Add(bar);

            lStage = new Label();
            lStage.ForeColor = Kit.Theme.Text;
            lStage.AutoSize = true;
            lStage.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lStage.Location = new Point(22, 122);
            Controls.Add(lStage);

            lCount = new Label();
            lCount.ForeColor = Kit.Theme.Dim;
            lCount.AutoSize = true;
            lCount.Location = new Point(700, 98);
            Controls.Add(lCount);

            cProc = Chk("结束流氓进程", 22, 152, true);
            cSvc = Chk("停删流氓服务/驱动", 172, 152, true);
            cStart = Chk("清流氓启动项", 340, 152, true);
            cSoft = Chk("强拆流氓软件本体", 470, 152, true);
            cReg = Chk("清厂商注册表根键", 620, 152, true);
            cDead = Chk("清失效残留+临时垃圾", 782, 152, true);

            bGo = Kit.Theme.Btn(this, "开始一键清理", 22, 186, 200, 46, Kit.Theme.Accent);
            // Run blocks this handler until all stages finish, and bGo is disabled meanwhile so
            // DoEvents cannot start a second run.
            bGo.Click += delegate { Run(); };
            Button bReport = Kit.Theme.Btn(this, "导出清理报告", 236, 186, 150, 46, Kit.Theme.Panel2);
            bReport.Click += delegate
            {
                Kit.Sys.SaveLog("一键清理报告", log.Text);
                MessageBox.Show(this, "已保存到：\r\n" + Kit.Sys.WorkDir, "已导出");
            };

            // Size-dependent bounds are recomputed on every resize; the constructor calls Layout
            // once so the first paint is correct.
            Resize += delegate { Layout(); };
            Layout();
        }

        /// <summary>
        /// Creates and places a checkbox, adds it to the form, and returns it so its Checked state
        /// can be read in Run.
        /// </summary>
        CheckBox Chk(string text, int x, int y, bool v)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.ForeColor = Kit.Theme.Text;
            c.AutoSize = true;
            c.Checked = v;
            c.Location = new Point(x, y);
            Controls.Add(c);
            return c;
        }

        void Layout()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // The log fills everything below y=246, leaving a 20px margin on each side and at the
            // bottom.
            log.SetBounds(20, 246, w - 40, h - 266);
            // The bar ends 18px left of the counter, as in the constructor.
            bar.Width = w - 220;
            // Keeps the counter pinned 180px from the right edge; the constructor's x=700 is
            // overwritten here.
            lCount.Location = new Point(w - 180, 98);
        }

        void Run()
        {
            if (MessageBox.Show(this,
                "一键清理会强制结束进程、删除服务与注册表项，注册表会先备份。\r\n\r\n"
                + "建议先在“流氓软件强制卸载器”里看一眼命中清单。是否开始？",
                "确认一键清理", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                return;
            }

            bGo.Enabled = false;
            stage = 0;
            bar.Value = 0;
            log.Clear();

            int total = 0;

            if (cProc.Checked)
            {
                Stage("步骤 1/7 结束流氓进程");
                List<string[]> procs = Kit.RogueDb.ScanRogueProcesses();
                // Each entry is printed as p[0], p[2] and p[3], and p[3] is parsed as a process
                // id.
                foreach (string[] p in procs)
                {
                    try
                    {
                        // A process that has already exited or an unparsable id throws here; the
                        // catch logs it and moves on to the next entry.
                        System.Diagnostics.Process pr = System.Diagnostics.Process.GetProcessById(int.Parse(p[3]));
                        pr.Kill();
                        Write("  √ 已结束：" + p[0] + ".exe  [" + p[2] + "]");
                        total++;
                    }
                    catch (Exception ex)
                    {
                        Write("  × 结束失败：" + p[0] + " " + ex.Message);
                    }
                    Application.DoEvents();
                }
                // This stage never calls FlushSink because no Kit helper here writes to Log.
                if (procs.Count == 0) Write("  · 未发现流氓进程在运行");
            }

            if (cSvc.Checked)
            {
                Stage("步骤 2/7 停止并删除流氓服务/驱动");
                List<Kit.SvcInfo> svcs = Kit.RogueDb.ScanRogueServices();
                foreach (Kit.SvcInfo s in svcs)
                {
                    Write("  ▶ " + s.Name + "（" + s.TypeText + "）");
                    Kit.Sys.StopService(s.Name, Log);
                    // Only a successful delete adds to the total; StopService's result is ignored
                    // and stop failures appear only in the flushed log lines.
                    if (Kit.Sys.DeleteService(s.Name, Log)) total++;
                    if (s.Exe.Length > 0 && File.Exists(s.Exe))
                        Kit.Sys.ScheduleDelete(s.Exe, Log);
                    // Called after each item so lines queued by the Kit helpers appear next to the
                    // item that produced them.
                    FlushSink();
                    Application.DoEvents();
                }
                if (svcs.Count == 0) Write("  · 未发现流氓服务或驱动");
            }

            if (cStart.Checked)
            {
                Stage("步骤 3/7 清理流氓开机启动项");
                int n = 0;
                foreach (Kit.StartupItem it in Kit.RogueDb.ScanStartup())
                {
                    // Only items with positive Risk are removed, e.g. Risk 0 is skipped and never
                    // counted.
                    if (it.Risk <= 0) continue;
                    if (Kit.RogueDb.RemoveStartup(it, Log)) { n++; total++; }
                    FlushSink();
                    Application.DoEvents();
                }
                if (n == 0) Write("  · 未发现流氓启动项");
            }

            if (cSoft.Checked)
            {
                Stage("步骤 4/7 强制卸载命中流氓软件");
                List<Kit.UninstallEntry> all = Kit.RogueDb.ScanInstalled();
                int n = 0;
                foreach (Kit.UninstallEntry e in all)
                {
                    if (!e.Hit) continue;
                    // Every hit increments n and total whatever ForceRemove does, so this count
                    // means attempts, unlike stages 2, 3 and 5.
                    Kit.RogueDb.ForceRemove(e, true, true, true, true, true, Log);
                    n++; total++;
                    FlushSink();
                    Application.DoEvents();
                }
                if (n == 0) Write("  · 未发现特征库内的流氓软件");
            }

            if (cReg.Checked)
            {
                Stage("步骤 5/7 清理流氓厂商注册表根键");
                int n = 0;
                foreach (string[] root in Kit.RogueDb.ScanRogueRegRoots())
                {
                    if (Kit.Sys.DeleteRegTree(root[0], root[1], root[2], Log)) { n++; total++; }
                    FlushSink();
                    Application.DoEvents();
                }
                if (n == 0) Write("  · 未发现残留厂商根键");
            }

            if (cDead.Checked)
            {
                Stage("步骤 6/7 清理失效卸载项与临时垃圾");
                int n = 0;
                foreach (Kit.UninstallEntry e in Kit.Sys.GetInstalled())
                {
                    // An empty InstallLocation means no folder to check, so that entry is kept;
                    // only entries whose recorded folder is gone are deleted.
                    if (e.InstallLocation.Length > 0 && !Directory.Exists(e.InstallLocation))
                        if (Kit.Sys.DeleteUninstallEntry(e, Log)) n++;
                    FlushSink();
                    Application.DoEvents();
                }
                long bytes = 0;
                try
                {
                    string tmp = Path.GetTempPath();
                    foreach (string f in Kit.Sys.ListFiles(tmp))
                    {
                        // sz is read before File.Delete and added only after the delete returns,
                        // so locked or failed files add nothing to bytes.
                        try { long sz = new FileInfo(f).Length; File.Delete(f); bytes += sz; }
                        catch { }
                    }
                }
                catch { }
                Write("  √ 失效卸载项清理 " + n + " 条，临时文件释放 " + Kit.Sys.SizeText(bytes));
                // Only removed uninstall entries count toward the total; temp files are reported
                // as bytes alone.
                total += n;
            }

            Stage("步骤 7/7 汇总");
            // Forces a full bar even when some stages were skipped; e.g. with only one box
            // checked, Stage reaches 2/7 and this jumps to 7/7.
            bar.Value = bar.Maximum;
            Write("");
            Write("================ 清理完成 ================");
            Write("共处理 " + total + " 项。注册表备份与日志目录：" + Kit.Sys.WorkDir);
            Write("被占用的文件已登记重启删除，重启后自动消失。");
            Write("=========================================");
            bGo.Enabled = true;
            // The report is saved automatically here; the export button saves the same log text
            // again on demand.
            Kit.Sys.SaveLog("一键清理报告", log.Text);
            Kit.Sys.AskReboot(this, "一键清理已结束，共处理 " + total + " 项。");
        }

        void Stage(string text)
        {
            stage++;
            // Maximum is reset on every call, so Value stays within range; Math.Min caps stage at
            // 7.
            bar.Maximum = TotalStages;
            bar.Value = Math.Min(TotalStages, stage);
            lStage.Text = text;
            lCount.Text = "进度 " + stage + "/" + TotalStages;
            Write("");
            Write("■ " + text);
            Application.DoEvents();
        }

        /// <summary>
        /// Kit helpers append to this list through Log; _sinkPos marks how many entries have
        /// already been shown.
        /// </summary>
        List<string> _sink = new List<string>();
        /// <summary>
        /// Never reset, so after log.Clear a new run shows only entries added since the last flush,
        /// while the list keeps growing across runs.
        /// </summary>
        int _sinkPos = 0;
        List<string> Log { get { return _sink; } }
        void FlushSink()
        {
            while (_sinkPos < _sink.Count) { Write(_sink[_sinkPos]); _sinkPos++; }
        }

        void Write(string s)
        {
            log.AppendText(s + "\r\n");
            // Moves the caret to the end and scrolls so the newest line stays visible.
            log.SelectionStart = log.TextLength;
            log.ScrollToCaret();
            Application.DoEvents();
        }
    }

    public static class Program8
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool self = false;
            // The flag may appear anywhere among the arguments; other arguments are ignored.
            foreach (string a in args) if (a == "--selftest") self = true;
            if (self)
            {
                StringBuilder sb = new StringBuilder();
                // Self-test applies the same filters as Run (Risk greater than 0, Hit) but only
                // counts matches and changes nothing.
                sb.AppendLine("流氓进程=" + Kit.RogueDb.ScanRogueProcesses().Count);
                sb.AppendLine("流氓服务=" + Kit.RogueDb.ScanRogueServices().Count);
                int st = 0;
                foreach (Kit.StartupItem i in Kit.RogueDb.ScanStartup()) if (i.Risk > 0) st++;
                sb.AppendLine("流氓启动项=" + st);
                int hit = 0;
                foreach (Kit.UninstallEntry e in Kit.RogueDb.ScanInstalled()) if (e.Hit) hit++;
                sb.AppendLine("命中软件=" + hit);
                sb.AppendLine("厂商根键=" + Kit.RogueDb.ScanRogueRegRoots().Count);
                File.WriteAllText(Path.Combine(Kit.Sys.WorkDir, "selftest_8_一键清理总控.txt"),
                    sb.ToString(), Encoding.UTF8);
                // Returns before EnsureAdmin, so self-test never asks for elevation and never
                // opens a window.
                return;
            }
            Kit.Sys.EnsureAdmin();
            Application.EnableVisualStyles();
            Application.Run(new OneClickForm());
        }
    }
}
