/*
 * Reads installed-program registrations and service or driver keys from the registry into
 * UninstallEntry and SvcInfo records, and offers helpers that remove what those records point to.
 * They end processes, stop and delete services, delete registry trees and delete folders, and hand
 * locked files to ScheduleDelete. Every removal helper reports through a caller-owned log list and
 * catches its own exceptions, and SaveLog can write that text under WorkDir. The HKLM writes and
 * sc.exe calls need elevation, which EnsureAdmin gets by relaunching the program. Theme builds the
 * dark-styled form header and controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Kit {
    public class UninstallEntry {
        public string Name = "", Publisher = "", Version = "";
        public string InstallLocation = "", UninstallString = "", QuietUninstallString = "";
        public string DisplayIcon = "";
        public string SubKey = "";
        public RegistryHive Hive = RegistryHive.LocalMachine;
        public RegistryView View = RegistryView.Registry64;
        /// <summary>
        /// True only once something sets Risk above its default of 0, so freshly collected entries
        /// are never hits.
        /// </summary>
        public bool Hit { get { return Risk > 0; } }
        /// <summary>
        /// Builds hive, view and the entry's key from the hive's root, e.g. LocalMachine, Registry32,
        /// SubKey "Foo" gives "HKLM\32\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Foo"; the
        /// "HKLM" and "32"/"64" pieces are the same tokens DeleteRegTree and RegExport parse.
        /// </summary>
        public string Where { get { return (Hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU") + "\\" + (View == RegistryView.Registry64 ? "64" : "32") + "\\" + Sys.UNINST + "\\" + SubKey; } }
        public string Family = "";
        public int Risk = 0;
        public string Note = "";
    }

    public class SvcInfo {
        public string Name = "", DisplayName = "", ImagePath = "";
        /// <summary>
        /// StartInt defaults to 4, the same fallback GetServices uses when the Start value is
        /// missing, so an unknown start mode reads as disabled.
        /// </summary>
        public int TypeInt = 0, StartInt = 4;
        public string Exe = "";
        /// <summary>
        /// Only exact type values are named; any combined value such as 0x120 falls to the default
        /// and shows the raw decimal number.
        /// </summary>
        public string TypeText { get {
            switch (TypeInt) {
                case 0x1: return "内核驱动";
                case 0x2: return "文件系统驱动";
                case 0x10: return "服务(独占)";
                case 0x20: return "服务(共享)";
                default: return "类型" + TypeInt;
            } } }
        /// <summary>
        /// Every value other than 0 to 3, including 4 and anything out of range, is shown as
        /// disabled.
        /// </summary>
        public string StartText { get {
            switch (StartInt) {
                case 0: return "引导启动";
                case 1: return "系统启动";
                case 2: return "自动";
                case 3: return "手动";
                default: return "已禁用";
            } } }
        /// <summary>
        /// Exact comparison, so a type value with extra bits set is never counted as a driver.
        /// </summary>
        public bool IsDriver { get { return TypeInt == 1 || TypeInt == 2; } }
    }

    public static class Sys {
        /// <summary>
        /// Called with a null target and the delay-until-reboot flag, so the path is queued for
        /// deletion at the next boot instead of being moved.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileExW(string existing, string target, int flags);
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;
        internal const string UNINST = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Probes elevation by opening an HKLM key for writing; a denied open throws and is
        /// reported as false.
        /// </summary>
        public static bool IsAdmin() {
            try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control", true)) { return k != null; } } catch { return false; }
        }
        /// <summary>
        /// The current process always exits here when not elevated, even if the runas relaunch
        /// fails or the user declines the prompt, so unelevated code never runs past this call.
        /// </summary>
        public static void EnsureAdmin() {
            if (IsAdmin()) return;
            try {
                var psi = new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" };
                Process.Start(psi);
            } catch {}
            Environment.Exit(0);
        }

        // ---------------- 已安装软件（卸载登记项）----------------
        public static List<UninstallEntry> GetInstalled() {
            var list = new List<UninstallEntry>();
            Collect(list, RegistryHive.LocalMachine, RegistryView.Registry64);
            Collect(list, RegistryHive.LocalMachine, RegistryView.Registry32);
            Collect(list, RegistryHive.CurrentUser, RegistryView.Default);
            list.Sort((a, b) => String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }
        /// <summary>
        /// A missing Uninstall key adds nothing, and each subkey has its own try so one unreadable
        /// registration does not stop the rest.
        /// </summary>
        static void Collect(List<UninstallEntry> list, RegistryHive hive, RegistryView view) {
            try {
                using (var bk = RegistryKey.OpenBaseKey(hive, view))
                using (var k = bk.OpenSubKey(UNINST)) {
                    if (k == null) return;
                    foreach (var sub in k.GetSubKeyNames()) {
                        try {
                            using (var sk = k.OpenSubKey(sub)) {
                                if (sk == null) continue;
                                var e = new UninstallEntry {
                                    SubKey = sub, Hive = hive, View = view,
                                    Name = Str(sk.GetValue("DisplayName")),
                                    Publisher = Str(sk.GetValue("Publisher")),
                                    Version = Str(sk.GetValue("DisplayVersion")),
                                    InstallLocation = Str(sk.GetValue("InstallLocation")).Replace("\"", "").Trim(),
                                    UninstallString = Str(sk.GetValue("UninstallString")),
                                    QuietUninstallString = Str(sk.GetValue("QuietUninstallString")),
                                    DisplayIcon = Str(sk.GetValue("DisplayIcon")).Trim(),
                                };
                                // Registrations without a DisplayName are hidden, matching what
                                // the system's program list normally shows.
                                if (e.Name.Length == 0) continue;
                                list.Add(e);
                            }
                        } catch { }
                    }
                }
            } catch { }
        }
        /// <summary>
        /// Maps null to an empty string and trims; numeric registry values come back as their
        /// decimal text.
        /// </summary>
        public static string Str(object o) { return o == null ? "" : o.ToString().Trim(); }

        /// <summary>
        /// Opens the Uninstall key writable in the entry's own hive and view and removes the whole
        /// subtree; because missing-key errors are suppressed, an already removed subkey still
        /// counts as success.
        /// </summary>
        public static bool DeleteUninstallEntry(UninstallEntry e, List<string> log) {
            try {
                using (var bk = RegistryKey.OpenBaseKey(e.Hive, e.View))
                using (var k = bk.OpenSubKey(UNINST, true)) {
                    if (k == null) return false;
                    bool ok = false;
                    try { k.DeleteSubKeyTree(e.SubKey, false); ok = true; } catch (Exception ex) { log.Add("  × 删除注册表项失败：" + e.SubKey + " -> " + ex.Message); }
                    if (ok) log.Add("  √ 已删除卸载登记项：" + e.Where);
                    return ok;
                }
            } catch (Exception ex) { log.Add("  × 注册表访问失败：" + ex.Message); return false; }
        }

        // 注册表键是否存在
        public static bool RegKeyExists(RegistryHive hive, RegistryView view, string path) {
            try {
                using (var bk = RegistryKey.OpenBaseKey(hive, view))
                using (var k = bk.OpenSubKey(path)) { return k != null; }
            } catch { return false; }
        }
        // 删除一个注册表项（支持深层路径）
        public static bool DeleteRegTree(string hiveText, string viewText, string subKey, List<string> log) {
            try {
                var hive = hiveText == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                var view = viewText == "32" ? RegistryView.Registry32 : viewText == "64" ? RegistryView.Registry64 : RegistryView.Default;
                using (var bk = RegistryKey.OpenBaseKey(hive, view)) {
                    RegistryKey parent = null;
                    // 拆出父路径与末级名称
                    string parentPath = "";
                    // Splits at the last backslash, e.g. "SOFTWARE\A\B" gives parent "SOFTWARE\A"
                    // and leaf "B"; a single segment such as "A" has the hive itself as parent.
                    int slash = subKey.LastIndexOf('\\');
                    string leaf = subKey;
                    if (slash > 0) { parentPath = subKey.Substring(0, slash); leaf = subKey.Substring(slash + 1); }
                    parent = bk.OpenSubKey(parentPath, true);
                    // A missing parent returns false without writing a log line.
                    if (parent == null) return false;
                    // A leaf that no longer exists does not throw, so the success line below is
                    // still logged.
                    parent.DeleteSubKeyTree(leaf, false);
                    parent.Close();
                }
                log.Add("  √ 注册表项已删除：" + hiveText + "\\" + viewText + "\\" + subKey);
                return true;
            } catch (Exception ex) { log.Add("  × 注册表项删除失败 " + subKey + " -> " + ex.Message); return false; }
        }

        // 备份注册表（导出 .reg）
        public static void RegExport(string hiveText, string viewText, string subKey, string file, List<string> log) {
            try {
                // Paths containing a quote are refused silently because they would break the
                // quoted reg.exe arguments.
                if ((subKey != null && subKey.IndexOf('"') >= 0) || (file != null && file.IndexOf('"') >= 0)) return;
                string full = hiveText + "\\" + subKey;
                // reg.exe takes plain path text, so the 32-bit view is written out as the
                // WOW6432Node branch; "SOFTWARE\X" becomes "HKLM\SOFTWARE\WOW6432Node\X", which
                // needs subKey to begin with "SOFTWARE".
                if (hiveText == "HKLM" && viewText == "32") full = "HKLM\\SOFTWARE\\WOW6432Node" + subKey.Substring("SOFTWARE".Length);
                string args = "export \"" + full + "\" \"" + file + "\" /y";
                var p = Process.Start(new ProcessStartInfo("reg.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
                // Waits at most 8 seconds and never checks the exit code, so the caller is not
                // told whether the export succeeded; /y overwrites an existing file.
                p.WaitForExit(8000);
                p.Close();
            } catch {}
        }

        // ---------------- 进程 ----------------
        // 结束运行中位于 dir 下的进程，返回被结束的进程名
        public static List<string> KillByPath(string dir, List<string> log) {
            var done = new List<string>();
            if (String.IsNullOrEmpty(dir)) return done;
            string d = dir.TrimEnd('\\').ToLowerInvariant();
            // After trimming, a drive root such as "C:\" is just "C:" (length 2), so roots are
            // refused rather than matching every process on the drive.
            if (d.Length < 4) return done;
            foreach (var p in Process.GetProcesses()) {
                try {
                    string fn = null;
                    // Reading MainModule throws for protected processes and for processes of the
                    // other bitness, which are skipped.
                    try { fn = p.MainModule.FileName; } catch { p.Close(); continue; }
                    if (fn == null) { p.Close(); continue; }
                    // Appending a backslash keeps "C:\App" from matching a process in "C:\App2".
                    if (fn.ToLowerInvariant().StartsWith(d + "\\")) {
                        string nm = p.ProcessName + " (" + p.Id + ")";
                        try {
                            p.Kill(); p.WaitForExit(3000);
                            done.Add(nm);
                            log.Add("  √ 已结束进程：" + nm);
                        } catch (Exception ex) { log.Add("  × 结束进程失败：" + nm + " " + ex.Message); }
                    }
                } catch { } finally { p.Close(); }
            }
            if (done.Count == 0) log.Add("  · 没有常驻进程占用");
            return done;
        }
        /// <summary>
        /// GetProcessesByName takes the name without ".exe"; the name is added once per killed
        /// instance, and failures are skipped without a log line.
        /// </summary>
        public static List<string> KillByName(string name, List<string> log) {
            var done = new List<string>();
            foreach (var p in Process.GetProcessesByName(name)) {
                try { p.Kill(); p.WaitForExit(2000); done.Add(name); log.Add("  √ 已结束进程：" + name); } catch { } finally { p.Close(); }
            }
            return done;
        }

        // ---------------- 服务 / 驱动 ----------------
        public static List<SvcInfo> GetServices() {
            var list = new List<SvcInfo>();
            try {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")) {
                    if (k == null) return list;
                    foreach (var name in k.GetSubKeyNames()) {
                        try {
                            using (var sk = k.OpenSubKey(name)) {
                                if (sk == null) continue;
                                var s = new SvcInfo { Name = name,
                                    DisplayName = Str(sk.GetValue("DisplayName")),
                                    ImagePath = Str(sk.GetValue("ImagePath")) };
                                object t = sk.GetValue("Type"), st = sk.GetValue("Start");
                                s.TypeInt = t == null ? 0 : Convert.ToInt32(t);
                                s.StartInt = st == null ? 4 : Convert.ToInt32(st);
                                s.Exe = NormalizePath(s.ImagePath);
                                // Falls back to the key name so every listed service has display
                                // text.
                                if (s.DisplayName.Length == 0) s.DisplayName = name;
                                list.Add(s);
                            }
                        } catch { }
                    }
                }
            } catch { }
            return list;
        }
        // "\SystemRoot\..." / "\??\C:\..." / "C:\..." -> 可读路径（只取 .exe/.sys 部分）
        public static string NormalizePath(string imagePath) {
            if (String.IsNullOrEmpty(imagePath)) return "";
            string p = imagePath.Trim();
            // 去掉引号参数
            if (p.StartsWith("\"")) { int e = p.IndexOf('"', 1); if (e > 1) p = p.Substring(1, e - 1); }
            else {
                int i;
                i = p.ToLowerInvariant().IndexOf(".exe"); if (i > 0) p = p.Substring(0, i + 4);
                // The ".sys" cut applies only when no ".exe" was found, since i is then -1.
                int j = p.ToLowerInvariant().IndexOf(".sys"); if (j > 0 && i <= 0) p = p.Substring(0, j + 4);
            }
            p = p.Replace("\\??\\", "");
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) p = win + @"\" + p.Substring(12);
            try { p = Environment.ExpandEnvironmentVariables(p); } catch {}
            // Paths without a drive letter or UNC prefix, e.g. "System32\svchost.exe", are treated
            // as relative to the Windows folder.
            if (p.Length > 1 && p[1] != ':' && !p.StartsWith(@"\\")) p = Path.Combine(win, p.TrimStart('\\'));
            return p;
        }
        /// <summary>
        /// Returns true whenever sc.exe produced output, even if that output reports a failure; the
        /// output is flattened onto one log line.
        /// </summary>
        public static bool StopService(string name, List<string> log) {
            if (name != null && name.IndexOf('"') >= 0) { log.Add("  × 服务名含非法字符：" + name); return false; }
            try { string o = RunTool("sc.exe", "stop \"" + name + "\""); log.Add("  sc stop " + name + " -> " + o.Replace("\r", " ").Replace("\n", " ").Trim()); return true; }
            catch (Exception ex) { log.Add("  × 停止服务异常：" + ex.Message); return false; }
        }
        public static bool DeleteService(string name, List<string> log) {
            if (name != null && name.IndexOf('"') >= 0) { log.Add("  × 服务名含非法字符：" + name); return false; }
            try {
                string o = RunTool("sc.exe", "delete \"" + name + "\"");
                // Success is judged from the output text, accepting either the English or the
                // Chinese success word.
                bool ok = o.IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) >= 0 || o.IndexOf("成功", StringComparison.OrdinalIgnoreCase) >= 0;
                log.Add((ok ? "  √ 已删除" : "  × 删除失败") + " 服务/驱动：" + name + "  [" + o.Replace("\r", " ").Replace("\n", " ").Trim() + "]");
                return ok;
            } catch (Exception ex) { log.Add("  × 删除服务异常：" + ex.Message); return false; }
        }
        /// <summary>
        /// Reads all of stdout and then stderr into one string; a start failure returns the
        /// exception message as if it were tool output.
        /// </summary>
        public static string RunTool(string exe, string args) {
            try {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                var p = Process.Start(psi);
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(15000);
                p.Close();
                return o;
            } catch (Exception ex) { return ex.Message; }
        }

        // ---------------- 文件 ----------------
        public static void ClearReadOnly(string path) {
            try { if (File.Exists(path)) { var a = File.GetAttributes(path); if ((a & System.IO.FileAttributes.ReadOnly) != 0) File.SetAttributes(path, a & ~System.IO.FileAttributes.ReadOnly); } } catch { }
        }
        public static bool ScheduleDelete(string path, List<string> log) {
            try {
                if (MoveFileExW(path, null, MOVEFILE_DELAY_UNTIL_REBOOT)) { log.Add("  √ 已登记重启后删除：" + path); return true; }
                // The Win32 error code is logged to show why the reboot-delete registration
                // failed.
                log.Add("  × 重启删除登记失败：" + path + " 错误码 " + Marshal.GetLastWin32Error());
            } catch (Exception ex) { log.Add("  × 重启删除异常：" + ex.Message); }
            return false;
        }
        public static bool DeleteDir(string dir, List<string> log) {
            if (String.IsNullOrEmpty(dir)) return false;
            if (!Directory.Exists(dir)) return false;
            // Refuses drive roots, since "C:\" trims to "C:"; something like "D:\x" (length 4)
            // passes.
            if (dir.TrimEnd('\\').Length <= 3) return false;
            int busy = 0;
            try {
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
                    // Each locked or undeletable file is counted in busy and queued for deletion
                    // at reboot instead of stopping the loop.
                    try { ClearReadOnly(f); File.Delete(f); }
                    catch { busy++; ScheduleDelete(f, log); }
                }
                var dirs = Directory.GetDirectories(dir, "*", SearchOption.AllDirectories);
                // Reverse sorted order puts "C:\a\b" before "C:\a", so children are removed before
                // their parents.
                Array.Sort(dirs); Array.Reverse(dirs);
                foreach (var d in dirs) { try { Directory.Delete(d, true); } catch { } }
                // Throws if queued files remain, which sends control to the catch below, where the
                // top folder is also queued for reboot.
                Directory.Delete(dir, true);
                log.Add("  √ 已删除目录：" + dir);
                return true;
            } catch (Exception ex) {
                log.Add("  · 目录未能完全删除（" + busy + " 个文件已排重启删除）：" + ex.Message);
                ScheduleDelete(dir, log);
                return false;
            }
        }
        // 目录大小（字节）
        public static string SizeText(long bytes) {
            if (bytes > 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024 / 1024).ToString("0.0") + " GB";
            if (bytes > 1024L * 1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
            if (bytes > 1024) return (bytes / 1024.0).ToString("0") + " KB";
            return bytes + " B";
        }
        public static long DirSize(string dir) {
            long total = 0;
            try {
                if (!Directory.Exists(dir)) return 0;
                // A subfolder that cannot be listed adds nothing; the rest is still counted.
                foreach (var f in ListFiles(dir)) {
                    try { total += new FileInfo(f).Length; } catch { }
                }
            } catch { }
            return total;
        }

        /// <summary>
        /// Every file under dir, folder by folder, so a subfolder that cannot be listed is skipped
        /// instead of ending the whole listing.
        /// </summary>
        public static List<string> ListFiles(string dir) {
            var files = new List<string>();
            var dirs = new Stack<string>();
            dirs.Push(dir);
            while (dirs.Count > 0) {
                string d = dirs.Pop();
                try { files.AddRange(Directory.GetFiles(d)); foreach (var s in Directory.GetDirectories(d)) dirs.Push(s); } catch { }
            }
            return files;
        }

        // ---------------- 重启 ----------------
        public static void AskReboot(IWin32Window owner, string reason) {
            // The No button is the default, so pressing Enter does not restart.
            var r = MessageBox.Show(owner, reason + "\r\n\r\n部分被占用的文件已登记为“重启后删除”，需要重启电脑才能彻底清除。\r\n是否立即重启？", "需要重启完成清理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            // A restart only runs after Yes, with a 5-second delay and a visible message.
            if (r == DialogResult.Yes) { try { Process.Start("shutdown.exe", "/r /t 5 /c \"流氓软件清理工具：重启完成清理\""); } catch { } }
        }
        /// <summary>
        /// The path is quoted for explorer.exe; a missing folder does nothing.
        /// </summary>
        public static void OpenFolder(string path) { try { if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\""); } catch { } }

        public static string WorkDir {
            get {
                // A fixed folder under the machine-wide application data folder; the path is
                // returned even if creating it failed.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriteLin");
                try { if (!Directory.Exists(d)) Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
        public static void SaveLog(string name, string content) {
            // The timestamp is to the second, so two saves with the same name within one second
            // write to the same file; write errors are ignored.
            try { string f = Path.Combine(WorkDir, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log"); File.WriteAllText(f, content, System.Text.Encoding.UTF8); } catch { }
        }
    }

    public static class Theme {
        public static readonly Color Bg = Color.FromArgb(22, 23, 27), Panel = Color.FromArgb(31, 33, 39), Panel2 = Color.FromArgb(40, 42, 50),
            Accent = Color.FromArgb(229, 72, 60), Green = Color.FromArgb(46, 176, 122), Blue = Color.FromArgb(64, 132, 224), Text = Color.FromArgb(232, 234, 240), Dim = Color.FromArgb(150, 154, 166);
        public static void Apply(Form f, string title, string subtitle) {
            // Sets the form's colors, font, centering and minimum size, then adds a top-docked
            // 84-pixel header with title and subtitle labels at fixed positions.
            f.Text = title; f.BackColor = Bg; f.ForeColor = Text; f.Font = new Font("Microsoft YaHei UI", 9f); f.StartPosition = FormStartPosition.CenterScreen; f.MinimumSize = new Size(900, 620);
            var head = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Panel }; f.Controls.Add(head);
            var t = new Label { Text = title, Font = new Font("Microsoft YaHei UI", 17f, FontStyle.Bold), ForeColor = Text, AutoSize = true, Location = new Point(22, 14) }; head.Controls.Add(t);
            var s = new Label { Text = subtitle, Font = new Font("Microsoft YaHei UI", 9f), ForeColor = Dim, AutoSize = true, Location = new Point(24, 52) }; head.Controls.Add(s);
        }
        public static Button Btn(Control parent, string text, int x, int y, int w, int h, Color back) {
            // Flat, borderless, white bold text on the given color, and already added to parent;
            // the caller only handles events.
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0; parent.Controls.Add(b); return b;
        }
        public static RichTextBox LogBox(Control parent) {
            // Read-only, monospace and without link detection; the caller sets its position or
            // docking.
            var r = new RichTextBox { BackColor = Color.FromArgb(15, 16, 19), ForeColor = Color.FromArgb(180, 230, 200), BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9f), ReadOnly = true, DetectUrls = false };
            parent.Controls.Add(r); return r;
        }
        public static ListView List(Control parent) {
            // Details view with a checkbox per row; HideSelection is off so the selection stays
            // visible when focus moves to a button.
            var l = new ListView { View = View.Details, FullRowSelect = true, CheckBoxes = true, GridLines = false, BackColor = Color.FromArgb(27, 28, 34), ForeColor = Text, BorderStyle = BorderStyle.None, HideSelection = false };
            parent.Controls.Add(l); return l;
        }
    }
}
