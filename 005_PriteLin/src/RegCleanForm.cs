/*
 * Scans the registry for uninstall entries whose install folder or uninstaller is gone, for root
 * keys that RogueDb reports as vendor leftovers, and for Internet Explorer home page values that
 * RogueDb.Match recognises, then shows them as checkable rows. Scan fills items and the ListView
 * in the same order, and DeleteChecked relies on that shared order to map checked rows back to
 * their string arrays. Key rows are exported to a timestamped .reg folder before Sys.DeleteRegTree
 * removes them, while home page rows only have their value deleted. Main either writes a headless
 * self-test report or elevates and opens the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Kit;

namespace PriteLin
{
    public class RegCleanForm : Form
    {
        ListView list;
        RichTextBox log;
        /// <summary>
        /// Each row is {type, location, description} with an optional fourth element; "0" there
        /// leaves the row unchecked, while a missing element or any other value checks it.
        /// </summary>
        List<string[]> items = new List<string[]>(); // 类型, 位置, 说明, [默认勾选]

        public RegCleanForm()
        {
            Theme.Apply(this, "流氓软件注册表深度清理器", "清理失效卸载项、流氓厂商根键、主页劫持项；删除前自动导出 .reg 备份，可随时还原");
            Size = new System.Drawing.Size(1150, 760);
            list = Theme.List(this);
            list.Columns.Add("类型", 150); list.Columns.Add("注册表位置", 520); list.Columns.Add("说明", 420);
            log = Theme.LogBox(this);
            var btnScan = Theme.Btn(this, "① 扫描注册表", 22, 96, 150, 38, Theme.Blue);
            btnScan.Click += delegate { log.Clear(); Scan(); };
            var btnAll = Theme.Btn(this, "全选", 182, 96, 90, 38, Theme.Panel2);
            btnAll.Click += delegate { foreach (ListViewItem it in list.Items) it.Checked = true; };
            var btnDel = Theme.Btn(this, "② 删除勾选项", 282, 96, 160, 38, Theme.Accent);
            btnDel.Click += delegate { DeleteChecked(); };
            var btnBak = Theme.Btn(this, "打开备份目录", 452, 96, 140, 38, Theme.Panel2);
            btnBak.Click += delegate { Sys.OpenFolder(Sys.WorkDir); };
            // Layout derives both controls' bounds from the client size, so it runs on every
            // resize and once now to place them before the first paint.
            Resize += delegate { Layout(); };
            Layout();
            // Scanning on Shown instead of in the constructor lets the window appear first, so the
            // wait cursor and log output are visible.
            Shown += delegate { Scan(); };
        }

        void Layout()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            // The list starts at y=146 under the buttons and leaves 290 pixels below; with a
            // client height of 720 it is 284 high, and the log sits at y=444 with height 206,
            // leaving 70 pixels at the bottom.
            list.SetBounds(20, 146, w - 40, h - 146 - 290);
            log.SetBounds(20, h - 276, w - 40, 206);
        }

        void Scan()
        {
            Cursor = Cursors.WaitCursor;
            // Both collections are cleared together so item i still pairs with list row i after a
            // rescan.
            items.Clear(); list.Items.Clear();

            // 1) 失效卸载项
            var installed = Sys.GetInstalled();
            foreach (var e in installed)
            {
                string verdict = "";
                string reason = "";
                // 异常项（卸载器还在位但安装目录不在了）默认不勾选 —— 清掉它软件就没得卸了
                bool hasLoc = e.InstallLocation.Length > 0;
                // An empty InstallLocation makes hasLoc false, which sends the entry to the last
                // branch, where only the uninstaller and the icon decide.
                bool locAlive = hasLoc && Directory.Exists(e.InstallLocation);
                string exe = ExtractExe(e.UninstallString);
                bool exeAlive = exe.Length > 0 && File.Exists(exe);
                bool iconAlive = IconAlive(e.DisplayIcon);

                if (hasLoc && !locAlive)
                {
                    if (exeAlive && exe.ToLowerInvariant().StartsWith(e.InstallLocation.ToLowerInvariant()))
                    { verdict = "卸载入口异常"; reason = "安装目录已不存在，但卸载程序仍可定位"; }
                    else
                    { verdict = "失效卸载项"; reason = "安装目录已不存在（卸载入口在别处，无法证明软件还在）"; }
                }
                else if (hasLoc && locAlive && exe.Length > 0 && !exeAlive)
                { verdict = "卸载入口缺失"; reason = "卸载程序文件已丢失，但软件本体仍在（可重装/修复，勿直接删）"; }
                else if (!hasLoc && exe.Length > 0 && !exeAlive)
                {
                    // With no install folder recorded, a DisplayIcon file that still exists is
                    // taken as proof the software remains.
                    if (iconAlive)
                    { verdict = "卸载入口缺失"; reason = "卸载程序文件已丢失，但软件本体仍在（可重装/修复，勿直接删）"; }
                    else
                    { verdict = "失效卸载项"; reason = "卸载程序文件已丢失，且未找到软件本体"; }
                }

                // Entries matching no branch are not listed, such as an intact folder with a
                // working uninstaller, or an msiexec entry (empty ExtractExe result) whose folder
                // exists or was never recorded.
                if (verdict.Length == 0) continue;
                // Only 失效卸载项 gets "1" and is pre-checked; the two weaker verdicts get "0". Rogue
                // key and hijack rows carry three elements and so are checked.
                items.Add(new string[] { verdict, e.Where, e.Name + " — " + reason, verdict == "失效卸载项" ? "1" : "0" });
            }

            // 2) 流氓厂商根键
            foreach (var r in RogueDb.ScanRogueRegRoots())
                items.Add(new string[] { "流氓厂商键", r[0] + "\\" + r[1] + "\\" + r[2], r[3] + " 留下的软件根键" });

            // 3) 主页/搜索劫持
            foreach (var h in ScanHijack())
                items.Add(h);

            foreach (var item in items)
            {
                var li = new ListViewItem(item[0]);
                li.SubItems.Add(item[1]);
                li.SubItems.Add(item[2]);
                li.Checked = item.Length > 3 ? item[3] != "0" : true;
                list.Items.Add(li);
            }

            {
                // real counts pre-checked uninstall rows and weak counts the two unchecked
                // uninstall verdicts; rogue key and hijack rows fall in neither, so real + weak
                // can be below the total.
                int real = 0, weak = 0;
                foreach (var item in items)
                { if (item[0] == "失效卸载项") real++; else if (item[0] == "卸载入口缺失" || item[0] == "卸载入口异常") weak++; }
                Write("扫描完成：共 " + items.Count + " 条，其中确认失效卸载项 " + real + " 条，仅卸载入口异常 " + weak + " 条（默认不勾选）。");
                Write("· 失效卸载项：注册表还留着，但安装目录和卸载程序都找不到了 —— 才会被默认勾选。");
                Write("· 卸载入口缺失/异常：软件本体还在，只是卸载程序或安装目录对不上，清掉注册表会让你没法正常卸载，所以默认不勾。");
                Write("· 流氓厂商键：流氓软件卸载后遗留的软件根键，常含开机自启、主页锁定。");
                Write("· 主页劫持：浏览器主页被写入导航站地址。");
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Returns true only when DisplayIcon, after stripping quotes and a trailing icon index and
        /// expanding environment variables, names an existing file by a path containing a
        /// backslash. For "%ProgramFiles%\App\app.exe,0" the ",0" is cut, the variable expands and
        /// File.Exists decides.
        /// </summary>
        bool IconAlive(string icon)
        {
            if (icon == null) return false;
            string body = icon.Replace("\"", "").Trim();
            if (body.Length == 0) return false;
            // 形如 "路径,0" —— 去掉尾部图标索引
            int c = body.LastIndexOf(',');
            // A comma at index 2 or earlier is left in place; only a later comma is treated as the
            // index separator.
            if (c > 2) body = body.Substring(0, c).Trim();
            // An expansion failure is ignored and the unexpanded text is checked as it is.
            try { body = Environment.ExpandEnvironmentVariables(body); } catch { }
            // A bare file name with no folder counts as not found instead of being resolved
            // against the current directory.
            if (body.IndexOf('\\') < 0) return false;
            return File.Exists(body);
        }

        string ExtractExe(string cmd)
        {
            string c = cmd.Replace("\"", "").Trim();
            // MSI 卸载项的 exe 是 msiexec.exe —— 它本来就永远不会“存在于安装目录”，
            // 拿它当判据会连 MSI 卸载器一起误杀，必须跳过。
            if (c.ToLowerInvariant().Contains("msiexec")) return "";
            int i = c.ToLowerInvariant().IndexOf(".exe");
            if (i <= 0) return "";
            string p = c.Substring(0, i + 4);
            // 没有反斜杠也没有斜杠就不是真的可执行文件路径，别用
            if (p.IndexOf('\\') < 0 && p.IndexOf('/') < 0) return "";
            if (p.EndsWith(":") || p.Length < 5) return "";
            return p;
        }

        /// <summary>
        /// Reads four home page values and returns a row for each non-empty one that RogueDb.Match
        /// recognises. Each homeKeys entry is {hive, view, subkey, value name}; "-" opens the
        /// default view, while "32" and "64" force a view so both HKLM views are read. The location
        /// is written as hive\view\subkey -&gt; name, the form DeleteChecked splits apart again.
        /// </summary>
        List<string[]> ScanHijack()
        {
            var res = new List<string[]>();
            // 浏览器主页
            string[][] homeKeys = new string[][] {
                new string[] { "HKCU", "-", @"Software\Microsoft\Internet Explorer\Main", "Start Page" },
                new string[] { "HKLM", "64", @"SOFTWARE\Microsoft\Internet Explorer\Main", "Start Page" },
                new string[] { "HKLM", "32", @"SOFTWARE\Microsoft\Internet Explorer\Main", "Start Page" },
                new string[] { "HKCU", "-", @"Software\Microsoft\Internet Explorer\Main", "Default_Page_URL" },
            };
            foreach (string[] k in homeKeys)
            {
                // A failure on one key is swallowed so the remaining keys are still checked.
                try
                {
                    var hive = (k[0] == "HKLM") ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                    var view = k[1] == "32" ? RegistryView.Registry32 : (k[1] == "64" ? RegistryView.Registry64 : RegistryView.Default);
                    var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    var sk = baseKey.OpenSubKey(k[2]);
                    if (sk != null)
                    {
                        string val = Sys.Str(sk.GetValue(k[3]));
                        sk.Close();
                        if (val.Length > 0 && RogueDb.Match(val) != null)
                            res.Add(new string[] { "主页劫持", k[0] + "\\" + k[1] + "\\" + k[2] + " -> " + k[3], "当前值：" + val });
                    }
                    baseKey.Close();
                }
                catch { }
            }
            return res;
        }

        /// <summary>
        /// Collects checked rows by position and asks for confirmation with Cancel as the default
        /// button. Hijack rows have their value deleted, 失效卸载项 and 流氓厂商键 rows are exported and then
        /// deleted as whole trees, and checked rows of the two weaker uninstall types match neither
        /// branch, so they are neither changed nor counted. A failing row is logged and the loop
        /// moves on; Scan then rebuilds the list from the registry's new state.
        /// </summary>
        void DeleteChecked()
        {
            var victims = new List<string[]>();
            int i = 0;
            foreach (ListViewItem it in list.Items)
            {
                // items[i] is the right row because Scan added list rows in the same order as
                // items.
                if (it.Checked) victims.Add(items[i]);
                i++;
            }
            if (victims.Count == 0) { MessageBox.Show(this, "请先勾选要删除的项。", "提示"); return; }
            if (MessageBox.Show(this, "将删除 " + victims.Count + " 条注册表项，删除前自动导出备份。继续？",
                "确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

            // One folder per run, named to the second, keeps earlier backups from being
            // overwritten.
            string dir = Path.Combine(Sys.WorkDir, "regbackup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(dir);
            int done = 0;
            foreach (string[] v in victims)
            {
                string path = v[1];
                try
                {
                    if (v[0] == "主页劫持")
                    {
                        // 解析 HKLM\64\SOFTWARE\... -> Start Page
                        string[] sp = path.Split(new string[] { " -> " }, StringSplitOptions.None);
                        // For "HKCU\-\Software\Microsoft\Internet Explorer\Main -> Start Page"
                        // this yields that target and the name Start Page; the target then splits
                        // into hive, view, and the rest rejoined as the subkey.
                        string target = sp[0];
                        string name = sp[1];
                        string[] parts = target.Split('\\');
                        string hive = parts[0];
                        string view = parts[1];
                        var sb = new StringBuilder();
                        for (int k = 2; k < parts.Length; k++) { if (sb.Length > 0) sb.Append('\\'); sb.Append(parts[k]); }
                        DeleteValue(hive, view, sb.ToString(), name);
                        Write("  √ 已重置主页项：" + target);
                        done++; continue;
                    }
                    if (v[0] == "失效卸载项" || v[0] == "流氓厂商键")
                    {
                        // 路径类：hive view sub
                        string[] segs = path.Split('\\');
                        // The location is read as hive, view, then subkey segments, the same
                        // layout as the hijack target.
                        string hive = segs[0], view = segs[1];
                        var sb = new StringBuilder(); for (int k = 2; k < segs.Length; k++) { if (sb.Length > 0) sb.Append('\\'); sb.Append(segs[k]); }
                        // The export runs first so the tree is saved while it still exists; a key
                        // whose export fails is kept.
                        if (!Backup(hive, view, sb.ToString(), dir)) throw new IOException("备份失败，未删除");
                        var lines = new List<string>();
                        Sys.DeleteRegTree(hive, view, sb.ToString(), lines);
                        foreach (var l in lines) Write(l);
                        done++;
                    }
                }
                catch (Exception ex) { Write("  × 处理失败 " + path + " -> " + ex.Message); }
                Application.DoEvents();
            }
            Write("完成：成功删除 " + done + " 条，备份目录：" + dir);
            Scan();
        }

        /// <summary>
        /// Exports hive\view\sub into dir as hive_view_ and the subkey with its backslashes turned
        /// into underscores, so HKLM\64\SOFTWARE\Vendor becomes HKLM_64_SOFTWARE_Vendor.reg. Returns
        /// whether the .reg file was written; any exception counts as a failed export.
        /// </summary>
        bool Backup(string hive, string view, string sub, string dir)
        {
            try
            {
                string file = Path.Combine(dir, hive + "_" + view + "_" + sub.Replace('\\', '_') + ".reg");
                var lines = new List<string>();
                Sys.RegExport(hive, view, sub, file, lines);
                foreach (var l in lines) Write(l);
                return File.Exists(file);
            }
            catch { return false; }
        }

        void DeleteValue(string hiveText, string viewText, string path, string name)
        {
            var hive = (hiveText == "HKLM") ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            // Anything other than "32" or "64", including "-", maps to the default view, matching
            // the codes ScanHijack writes.
            var view = viewText == "32" ? RegistryView.Registry32 : (viewText == "64" ? RegistryView.Registry64 : RegistryView.Default);
            var bk = RegistryKey.OpenBaseKey(hive, view);
            var k = bk.OpenSubKey(path, true);
            // The key is opened writable; passing false makes a missing value a no-op instead of
            // an exception.
            if (k != null) { k.DeleteValue(name, false); k.Close(); }
            bk.Close();
        }

        /// <summary>
        /// Appends one line, scrolls to the end and pumps messages so the log repaints while Scan
        /// and DeleteChecked are still running on the UI thread.
        /// </summary>
        void Write(string s)
        {
            log.AppendText(s + "\r\n");
            log.SelectionStart = log.TextLength;
            log.ScrollToCaret();
            Application.DoEvents();
        }
    }

    public static class Program4
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool selftest = false;
            foreach (var a in args) if (a == "--selftest") selftest = true;
            // The self-test only counts and never deletes; it skips EnsureAdmin and the form and
            // returns after writing the report.
            if (selftest)
            {
                // 自检：真失效 = 安装目录没了 且 卸载器也定位不到。别的一律不算。
                var sb = new StringBuilder();
                int real = 0, weak = 0, msi = 0; var realList = new StringBuilder();
                foreach (var e in Sys.GetInstalled())
                {
                    // Entries whose uninstall string mentions msiexec are tallied under msi and
                    // never classified, whatever the state of their folder.
                    if (e.UninstallString.ToLowerInvariant().Contains("msiexec")) { msi++; continue; }
                    string exe = e.UninstallString.Replace("\"", "").Trim();
                    int i = exe.ToLowerInvariant().IndexOf(".exe");
                    string p = i > 0 ? exe.Substring(0, i + 4) : "";
                    if (p.IndexOf('\\') < 0) p = "";
                    bool exeAlive = p.Length > 0 && File.Exists(p);
                    bool locAlive = e.InstallLocation.Length > 0 && Directory.Exists(e.InstallLocation);
                    bool iconAlive = false;
                    if (e.DisplayIcon != null && e.DisplayIcon.Length > 0)
                    {
                        string icon = e.DisplayIcon.Replace("\"", "").Trim();
                        int ci = icon.LastIndexOf(',');
                        if (ci > 2) icon = icon.Substring(0, ci).Trim();
                        try { icon = Environment.ExpandEnvironmentVariables(icon); } catch { }
                        iconAlive = icon.IndexOf('\\') >= 0 && File.Exists(icon);
                    }
                    // An existing folder with a missing uninstaller counts as weak; with no folder
                    // recorded, an existing icon file turns a missing uninstaller into weak
                    // instead of real.
                    if (locAlive)
                    {
                        if (p.Length > 0 && !exeAlive) weak++;
                    }
                    else if (e.InstallLocation.Length > 0 && !locAlive)
                    {
                        if (exeAlive && p.ToLowerInvariant().StartsWith(e.InstallLocation.ToLowerInvariant())) weak++;
                        else { real++; realList.AppendLine("  " + e.Name); }
                    }
                    else if (p.Length > 0 && !exeAlive)
                    {
                        if (iconAlive) weak++;
                        else { real++; realList.AppendLine("  " + e.Name); }
                    }
                }
                int roots = RogueDb.ScanRogueRegRoots().Count;
                sb.AppendLine("失效卸载项=" + real);
                sb.AppendLine("卸载入口异常(不勾选)=" + weak);
                sb.AppendLine("MSI型卸载项(跳过)=" + msi);
                sb.AppendLine("真失效清单：");
                sb.Append(realList.ToString());
                sb.AppendLine("流氓厂商根键=" + roots);
                // The UTF-8 report lands in the work directory and lists each real entry by name
                // between the counts.
                File.WriteAllText(Path.Combine(Sys.WorkDir, "selftest_4_注册表清理器.txt"), sb.ToString(), Encoding.UTF8);
                return;
            }
            // Elevation is requested before any window opens, since the deletes can target HKLM
            // keys.
            Sys.EnsureAdmin();
            Application.EnableVisualStyles();
            Application.Run(new RegCleanForm());
        }
    }
}
