/*
 * Finds leftovers from uninstalled software, lists them with every row checked, cleans the checked
 * rows by category, and then rescans. Scan fills the items cache through AddRow and mirrors it
 * into the ListView in the same order. Clean maps each checked ListView row back to items by index
 * and dispatches on the category label in element 0, so the labels in Scan and Clean must stay
 * identical. Program7 either writes self-test counts for the uninstall-entry and service checks
 * and exits, or starts the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PriteLin
{
    // 卸载后残留扫描器：专门解决“卸载失败”。
    // 残留分六类，本窗口逐一列出并可清理：
    //   1. 失效的卸载登记项 （InstallLocation 指向的目录已不存在）
    //   2. 空的安装目录     （目录还在但只剩空壳）
    //   3. 孤儿服务 / 驱动  （文件已删，只剩注册表项）
    //   4. 脏启动项         （调用 RogueDb 识别）
    //   5. 被篡改的 hosts
    //   6. 堆积的临时垃圾
    public class LeftoverForm : Form
    {
        ListView list;
        RichTextBox log;
        Button b1;
        /// <summary>
        /// Each entry is {category label, location, detail}; its index matches the row index in
        /// list, which Clean depends on.
        /// </summary>
        List<string[]> items = new List<string[]>();     // 扫描结果缓存

        public LeftoverForm()
        {
            // Layout later places the list at y=146 and the buttons at y=96, so the header space
            // Theme.Apply uses is assumed to end above them.
            Kit.Theme.Apply(this, "流氓软件残留扫描器",
                "扫描卸载不干净的六大残留：失效卸载项、空目录、孤儿服务、脏启动项、hosts 劫持、临时垃圾");
            Size = new System.Drawing.Size(1150, 760);

            list = Kit.Theme.List(this);
            list.Columns.Add("残留类型", 150);
            list.Columns.Add("位置 / 对象", 520);
            list.Columns.Add("详情", 400);

            log = Kit.Theme.LogBox(this);

            b1 = Kit.Theme.Btn(this, "① 深度扫描", 22, 96, 140, 38, Kit.Theme.Blue);
            b1.Click += (s, e) => { log.Clear(); Scan(); };
            var b2 = Kit.Theme.Btn(this, "② 清理勾选项", 172, 96, 150, 38, Kit.Theme.Accent);
            b2.Click += (s, e) => Clean();
            var b3 = Kit.Theme.Btn(this, "导出扫描报告", 332, 96, 150, 38, Kit.Theme.Panel2);
            b3.Click += (s, e) =>
            {
                Kit.Sys.SaveLog("残留扫描报告", log.Text);
                MessageBox.Show(this, "报告已保存到：\r\n" + Kit.Sys.WorkDir, "已导出");
            };

            // With client height 720, the list spans y 146..430 (284 px) and the log spans y
            // 444..650, leaving 70 px at the bottom.
            Resize += (s, e) => Layout();
            Layout();
            // The first scan runs only once the window is visible, so Write's DoEvents calls can
            // repaint the log while it fills.
            Shown += (s, e) => Scan();
        }

        void Layout()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            list.SetBounds(20, 146, w - 40, h - 146 - 290);
            log.SetBounds(20, h - 276, w - 40, 206);
        }

        // ---------------------------------------------------------------- 扫描
        void Scan()
        {
            Cursor = Cursors.WaitCursor;
            // Write pumps messages, so the scan button is off until the scan ends; a second scan
            // started meanwhile would leave more rows than items.
            b1.Enabled = false;
            // Both the cache and the ListView are cleared together to keep their indexes aligned
            // for Clean.
            items.Clear();
            list.Items.Clear();
            Write("开始扫描残留……");

            // ---- 1. 失效的卸载登记项（指向的目录已不存在）----
            foreach (var e in Kit.Sys.GetInstalled())
            {
                if (e.InstallLocation.Length == 0) continue;
                if (Directory.Exists(e.InstallLocation)) continue;
                AddRow("失效卸载项", e.Where,
                    e.Name + " — 安装目录已不存在");
            }

            // ---- 2. 空的安装目录（还在但只剩空壳）----
            foreach (var e in Kit.Sys.GetInstalled())
            {
                if (e.InstallLocation.Length == 0) continue;
                if (!Directory.Exists(e.InstallLocation)) continue;
                // A folder under 4096 bytes is reported, for example 3000 bytes; a folder of
                // exactly 4096 bytes is not.
                long size = Kit.Sys.DirSize(e.InstallLocation);
                if (size < 4096)
                    AddRow("空壳目录", e.InstallLocation,
                        e.Name + " — 目录几乎为空（" + Kit.Sys.SizeText(size) + "）");
            }

            // ---- 3. 孤儿服务 / 驱动（文件缺失）----
            foreach (var sv in Kit.Sys.GetServices())
            {
                if (sv.Exe.Length == 0) continue;
                if (File.Exists(sv.Exe)) continue;
                // ImagePath 不含路径分隔符的不是文件路径，跳过
                if (!sv.ImagePath.Contains("\\")) continue;
                AddRow("孤儿" + (sv.IsDriver ? "驱动" : "服务"), sv.Name + " -> " + sv.ImagePath,
                    "文件已不存在，仅剩注册表登记项");
            }

            // ---- 4. 脏启动项（调用 RogueDb）----
            foreach (var it in Kit.RogueDb.ScanStartup())
            {
                if (it.Risk <= 0) continue;       // 只收有风险的
                AddRow("脏启动项", it.Location + " / " + it.Name,
                    it.Family + "： " + it.Command);
            }

            // ---- 5. hosts 文件被篡改 ----
            try
            {
                string hosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                            @"System32\drivers\etc\hosts");
                if (File.Exists(hosts))
                {
                    foreach (string line in File.ReadAllLines(hosts))
                    {
                        string t = line.Trim();
                        // Blank lines and whole-line comments are ignored; a trailing "#" comment
                        // on an address line is still scanned.
                        if (t.Length == 0 || t.StartsWith("#")) continue;
                        string low = t.ToLowerInvariant();
                        // 指向本机（127.0.0.1 / 0.0.0.0）的常见于被劫持激活
                        if (low.Contains("127.0.0.1") || low.Contains("0.0.0.0"))
                        {
                            string[] keywords = { "activate", "adobe", "microsoft", "windows", "office",
                                                  "kms", "autodesk", "jetbrains" };
                            foreach (string kw in keywords)
                            {
                                // The break yields at most one row per hosts line, even if several
                                // keywords match.
                                if (low.Contains(kw))
                                {
                                    AddRow("hosts 劫持", t, "屏蔽正版验证/更新域名，常见于破解激活工具");
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // ---- 6. 临时垃圾堆积 ----
            try
            {
                string temp = Path.GetTempPath();
                long tsize = Kit.Sys.DirSize(temp);
                // 50 MB here is 52,428,800 bytes; any failure while sizing the temp folder is
                // swallowed, so no row appears.
                if (tsize > 50L * 1024 * 1024)   // 临时目录超过 50MB 才报
                    AddRow("临时垃圾", temp, "临时目录占用 " + Kit.Sys.SizeText(tsize) + "，可安全清理");
            }
            catch { }

            // 默认全部预先勾选
            foreach (var it in items)
            {
                var li = new ListViewItem(it[0]);
                li.SubItems.Add(it[1]);
                li.SubItems.Add(it[2]);
                li.Checked = true;
                list.Items.Add(li);
            }
            Write("扫描完成：共发现 " + items.Count + " 处残留。");
            b1.Enabled = true;
            Cursor = Cursors.Default;
        }

        void AddRow(string type, string where, string detail)
        {
            items.Add(new string[] { type, where, detail });
        }

        // ---------------------------------------------------------------- 清理
        void Clean()
        {
            // 收集勾选项（注意：必须与 items 顺序一致才能反查）
            var picked = new List<string[]>();
            int i = 0;
            foreach (ListViewItem it in list.Items)
            {
                // The index counter advances for every row, checked or not, so it stays aligned
                // with items.
                if (it.Checked) picked.Add(items[i]);
                i++;
            }
            if (picked.Count == 0) { MessageBox.Show(this, "请先勾选要清理的残留项。", "提示"); return; }
            if (MessageBox.Show(this, "清理 " + picked.Count + " 处残留？",
                "确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

            int ok = 0;
            foreach (var row in picked)
            {
                try
                {
                    if (row[0] == "失效卸载项")
                    {
                        string where = row[1];
                        // For a location "A\B\C\D", parts[0]="A" and parts[1]="B" are passed as
                        // the first two arguments, and the subkey becomes "C\D".
                        string[] parts = where.Split('\\');
                        // 前两段之后的部分拼回子键路径
                        StringBuilder sb = new StringBuilder();
                        for (int k = 2; k < parts.Length; k++)
                        {
                            if (sb.Length > 0) sb.Append('\\');
                            sb.Append(parts[k]);
                        }
                        List<string> lines = new List<string>();
                        if (Kit.Sys.DeleteRegTree(parts[0], parts[1], sb.ToString(), lines)) ok++;
                        foreach (var m in lines) Write(m);
                    }
                    else if (row[0] == "空壳目录")
                    {
                        List<string> lines = new List<string>();
                        Kit.Sys.DeleteDir(row[1], lines);
                        foreach (var m in lines) Write(m);
                        // This row counts as handled whatever DeleteDir reports, unlike the
                        // registry and service branches, which count only on a true result.
                        ok++;
                    }
                    else if (row[0].StartsWith("孤儿"))
                    {
                        // "svc -> path" yields "svc", the service name that Scan put before the
                        // arrow.
                        string nm = row[1].Split(new string[] { " -> " }, StringSplitOptions.None)[0];
                        List<string> lines = new List<string>();
                        // The service is stopped first, and its messages are collected, before
                        // deletion is attempted.
                        Kit.Sys.StopService(nm, lines);
                        if (Kit.Sys.DeleteService(nm, lines)) ok++;
                        foreach (var m in lines) Write(m);
                    }
                    else if (row[0] == "临时垃圾")
                    {
                        long freed = CleanTemp(row[1]);
                        Write("  √ 已清理临时文件：" + Kit.Sys.SizeText(freed));
                        ok++;
                    }
                    else if (row[0] == "脏启动项")
                    {
                        // 启动项交给启动项清理器处理，这里给个提醒
                        Write("  · 请在“启动项清理器”中处理：" + row[2]);
                    }
                    else if (row[0] == "hosts 劫持")
                    {
                        Write("  · hosts 条目需手动确认，位置：C:\\Windows\\System32\\drivers\\etc\\hosts");
                    }
                }
                catch (Exception ex) { Write("  × 清理失败：" + ex.Message); }
                // The UI keeps pumping messages between rows, because the whole loop runs on the
                // UI thread.
                Application.DoEvents();
            }
            Write("清理完成：处理 " + ok + " 处。");
            // The rescan writes below the cleaning messages above; only the scan button clears
            // the log box.
            Scan();     // 重新扫一遍看效果
        }

        /// <summary>
        /// Deletes only files, recursively, never directories. freed sums the lengths of files that
        /// were actually deleted, read before each delete, so a locked or unreadable file adds
        /// nothing. A subfolder that cannot be listed is skipped.
        /// </summary>
        long CleanTemp(string dir)
        {
            long freed = 0;
            try
            {
                foreach (string f in Kit.Sys.ListFiles(dir))
                {
                    try
                    {
                        long len = new FileInfo(f).Length;
                        File.Delete(f);
                        freed += len;
                    }
                    catch { }   // 正在被占用的跳过
                }
            }
            catch { }
            return freed;
        }

        /// <summary>
        /// Every message moves the caret to the end and scrolls, then pumps messages so long scans
        /// stay visible.
        /// </summary>
        void Write(string s)
        {
            log.AppendText(s + "\r\n");
            log.SelectionStart = log.TextLength;
            log.ScrollToCaret();
            Application.DoEvents();
        }
    }

    public static class Program7
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            bool selftest = false;
            // The flag may appear anywhere among the arguments; other arguments are ignored.
            foreach (string a in args) if (a == "--selftest") selftest = true;
            if (selftest)
            {
                StringBuilder sb = new StringBuilder();
                int orphanReg = 0, orphanSvc = 0;
                foreach (var e in Kit.Sys.GetInstalled())
                    if (e.InstallLocation.Length > 0 && !Directory.Exists(e.InstallLocation)) orphanReg++;
                foreach (var sv in Kit.Sys.GetServices())
                    if (sv.Exe.Length > 0 && sv.ImagePath.Contains("\\") && !File.Exists(sv.Exe)) orphanSvc++;
                sb.AppendLine("失效卸载项=" + orphanReg + " 孤儿服务/驱动=" + orphanSvc);
                // Self-test returns before EnsureAdmin, so it never requests elevation.
                File.WriteAllText(Path.Combine(Kit.Sys.WorkDir, "selftest_7_残留扫描器.txt"), sb.ToString(), Encoding.UTF8);
                return;
            }
            // Elevation is requested before the form exists, because deleting registry trees and
            // services happens from it.
            Kit.Sys.EnsureAdmin();
            Application.EnableVisualStyles();
            Application.Run(new LeftoverForm());
        }
    }
}
