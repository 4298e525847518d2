/*
 * Holds plain records for suspicious-software rules, which carry family, key list, risk and note,
 * and for startup items found in tasks, folders or registry values. RogueDb keeps the built-in rule
 * table and scans installed programs, services, processes, autostart entries and vendor registry
 * roots against it; its removal helpers report through a caller-owned log list like Sys's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Kit {
    // 流氓特征规则
    public class RogueRule {
        public string Family = "";
        public string[] Keys = new string[0];
        public int Risk = 1;
        public string Note = "";
    }
    public class StartupItem {
        public bool IsTask, IsFolder;
        public string Name = "", Command = "", Location = "", HiveText = "", ViewText = "", RegPath = "", ValueName = "";
        public string Family = "";
        public int Risk = 0;
    }

    public static class RogueDb {
        // 内置特征库：键词出现在程序名、厂商、进程/服务名、厂商注册表键或主页地址里
        public static readonly List<RogueRule> Rules = new List<RogueRule> {
            new RogueRule { Family = "2345 全家桶", Risk = 3, Note = "捆绑静默安装、锁定浏览器主页为 2345 导航、弹窗广告",
                Keys = new[] { "2345.com", "2345Explorer", "2345Pic", "2345Safe", "2345看图王", "2345加速浏览器", "二三四五" } },
            new RogueRule { Family = "Flash 中心", Risk = 3, Note = "伪装 Flash 更新服务常驻后台，定时弹出广告窗口",
                Keys = new[] { "FlashHelperService", "Flash中心", "flash.cn" } },
            new RogueRule { Family = "鲁大师", Risk = 2, Note = "捆绑推广其他软件，开机弹窗与桌面广告",
                Keys = new[] { "鲁大师", "LuDaShi", "ComputerZService", "ComputerZTray" } },
            new RogueRule { Family = "快压", Risk = 2, Note = "捆绑安装，劫持压缩文件关联与右键菜单推广",
                Keys = new[] { "快压", "KuaiZip" } },
            new RogueRule { Family = "hao123 导航", Risk = 1, Note = "篡改浏览器主页为 hao123 导航站",
                Keys = new[] { "hao123" } },
        };
        public static int KeyCount { get { int n = 0; foreach (var r in Rules) n += r.Keys.Length; return n; } }
        const string CURRENT_VERSION = @"SOFTWARE\Microsoft\Windows\CurrentVersion\";

        /// <summary>
        /// The first rule one of whose keys the text contains, ignoring case; null when none does.
        /// </summary>
        public static RogueRule Match(string text) {
            if (String.IsNullOrEmpty(text)) return null;
            foreach (var r in Rules)
                foreach (var k in r.Keys)
                    if (text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return r;
            return null;
        }
        static RogueRule Match(SvcInfo s) { return Match(s.Name + " " + s.DisplayName + " " + s.ImagePath); }

        public static List<UninstallEntry> ScanInstalled() {
            var list = Sys.GetInstalled();
            foreach (var e in list) {
                var r = Match(e.Name + " " + e.Publisher + " " + e.InstallLocation + " " + e.UninstallString);
                if (r == null) continue;
                e.Family = r.Family; e.Risk = r.Risk; e.Note = r.Note;
            }
            return list;
        }

        public static List<SvcInfo> ScanRogueServices() {
            var list = new List<SvcInfo>();
            foreach (var s in Sys.GetServices()) if (Match(s) != null) list.Add(s);
            return list;
        }

        // 每项：进程名, 文件, 家族, 进程号
        public static List<string[]> ScanRogueProcesses() {
            var list = new List<string[]>();
            foreach (var p in Process.GetProcesses()) {
                try {
                    string fn = "";
                    try { fn = p.MainModule.FileName; } catch { }
                    var r = Match(p.ProcessName + " " + fn);
                    if (r != null) list.Add(new string[] { p.ProcessName, fn, r.Family, p.Id.ToString() });
                } catch { } finally { p.Close(); }
            }
            return list;
        }

        // ---------------- 启动项 ----------------
        public static List<StartupItem> ScanStartup() {
            var list = new List<StartupItem>();
            foreach (var run in new[] { "Run", "RunOnce" }) {
                ReadRun(list, "HKCU", "64", run);
                ReadRun(list, "HKLM", "64", run);
                ReadRun(list, "HKLM", "32", run);
            }
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "启动文件夹（当前用户）");
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "启动文件夹（所有用户）");
            // 逐行 "主机","任务名",…,"要运行的任务"（第 9 列）
            foreach (var line in Sys.RunTool("schtasks.exe", "/query /fo csv /v /nh").Split('\n')) {
                string t = line.Trim();
                if (t.Length < 2 || t[0] != '"') continue;
                string[] f = t.Substring(1, t.Length - 2).Split(new string[] { "\",\"" }, StringSplitOptions.None);
                if (f.Length >= 9) list.Add(new StartupItem { IsTask = true, Name = f[1], Command = f[8], Location = "计划任务" });
            }
            foreach (var it in list) {
                var r = Match(it.Name + " " + it.Command);
                if (r != null) { it.Family = r.Family; it.Risk = r.Risk; }
            }
            return list;
        }
        static void ReadRun(List<StartupItem> list, string hive, string view, string run) {
            try {
                using (var bk = Base(hive, view))
                using (var k = bk.OpenSubKey(CURRENT_VERSION + run)) {
                    if (k == null) return;
                    foreach (var v in k.GetValueNames())
                        list.Add(new StartupItem { Name = v, Command = Sys.Str(k.GetValue(v)), HiveText = hive, ViewText = view, RegPath = CURRENT_VERSION + run, ValueName = v,
                            Location = hive + "\\" + run + (view == "32" ? "（32位）" : "") });
                }
            } catch { }
        }
        static void ReadFolder(List<StartupItem> list, string dir, string where) {
            try {
                if (dir.Length == 0 || !Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir))
                    list.Add(new StartupItem { IsFolder = true, Name = Path.GetFileName(f), Command = f, Location = where });
            } catch { }
        }
        static RegistryKey Base(string hive, string view) {
            return RegistryKey.OpenBaseKey(hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                view == "32" ? RegistryView.Registry32 : view == "64" ? RegistryView.Registry64 : RegistryView.Default);
        }

        public static bool RemoveStartup(StartupItem it, List<string> log) {
            try {
                if (it.IsTask) {
                    string o = Sys.RunTool("schtasks.exe", "/delete /tn \"" + it.Name + "\" /f");
                    bool ok = o.IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) >= 0 || o.IndexOf("成功", StringComparison.OrdinalIgnoreCase) >= 0;
                    log.Add((ok ? "  √ 已删除计划任务：" : "  × 删除计划任务失败：") + it.Name + "  [" + o.Replace("\r", " ").Replace("\n", " ").Trim() + "]");
                    return ok;
                }
                if (it.IsFolder) {
                    Sys.ClearReadOnly(it.Command);
                    File.Delete(it.Command);
                    log.Add("  √ 已删除启动文件：" + it.Command);
                    return true;
                }
                using (var bk = Base(it.HiveText, it.ViewText))
                using (var k = bk.OpenSubKey(it.RegPath, true)) {
                    if (k == null || k.GetValue(it.ValueName) == null) { log.Add("  × 启动项已不存在：" + it.Location + " / " + it.Name); return false; }
                    k.DeleteValue(it.ValueName);
                }
                log.Add("  √ 已删除启动项：" + it.Location + " / " + it.Name);
                return true;
            } catch (Exception ex) { log.Add("  × 删除启动项失败：" + it.Name + " -> " + ex.Message); return false; }
        }

        // ---------------- 厂商注册表根键 ----------------
        // 每项：hive, view, 子键, 家族
        public static List<string[]> ScanRogueRegRoots() {
            var list = new List<string[]>();
            foreach (var h in new[] { new[] { "HKLM", "64" }, new[] { "HKLM", "32" }, new[] { "HKCU", "64" } }) {
                try {
                    using (var bk = Base(h[0], h[1]))
                    using (var k = bk.OpenSubKey("SOFTWARE")) {
                        if (k == null) continue;
                        foreach (var n in k.GetSubKeyNames()) {
                            var r = Match(n);
                            if (r != null) list.Add(new string[] { h[0], h[1], "SOFTWARE\\" + n, r.Family });
                        }
                    }
                } catch { }
            }
            return list;
        }

        // ---------------- 强制卸载 ----------------
        /// <summary>
        /// Runs the chosen steps in order 进程/服务/驱动/注册表/文件 for one hit; every registry key is
        /// exported into Sys.WorkDir before it is deleted, and a key whose export fails is kept.
        /// </summary>
        public static void ForceRemove(UninstallEntry e, bool procs, bool svcs, bool drivers, bool reg, bool files, List<string> log) {
            log.Add("▶ 强制卸载：" + e.Name + "（" + e.Family + "）");
            if (procs) {
                log.Add("  [进程] 结束安装目录与家族的进程");
                Sys.KillByPath(e.InstallLocation, log);
                foreach (var p in ScanRogueProcesses()) if (p[2] == e.Family) Sys.KillByName(p[0], log);
            }
            var own = new List<SvcInfo>();
            if (svcs || drivers) foreach (var s in ScanRogueServices()) if (Match(s).Family == e.Family) own.Add(s);
            if (svcs) {
                log.Add("  [服务] 停止并删除家族服务");
                foreach (var s in own) if (!s.IsDriver) { Sys.StopService(s.Name, log); Sys.DeleteService(s.Name, log); }
            }
            if (drivers) {
                log.Add("  [驱动] 停止并删除家族驱动");
                foreach (var s in own) if (s.IsDriver) {
                    Sys.StopService(s.Name, log);
                    Sys.DeleteService(s.Name, log);
                    if (s.Exe.Length > 0 && File.Exists(s.Exe)) Sys.ScheduleDelete(s.Exe, log);
                }
            }
            if (reg) {
                log.Add("  [注册表] 备份后删除卸载登记项与厂商根键（备份目录：" + Sys.WorkDir + "）");
                string[] w = e.Where.Split(new char[] { '\\' }, 3);
                if (Backup(w[0], w[1], w[2], log)) Sys.DeleteUninstallEntry(e, log);
                foreach (var r in ScanRogueRegRoots()) if (r[3] == e.Family) {
                    if (Backup(r[0], r[1], r[2], log)) Sys.DeleteRegTree(r[0], r[1], r[2], log);
                }
            }
            if (files) {
                log.Add("  [文件] 删除安装目录");
                if (!Sys.DeleteDir(e.InstallLocation, log)) log.Add("  · 安装目录不存在或未能删除：" + e.InstallLocation);
            }
        }
        static bool Backup(string hive, string view, string sub, List<string> log) {
            string file = Path.Combine(Sys.WorkDir, hive + "_" + view + "_" + sub.Replace('\\', '_') + ".reg");
            DateTime start = DateTime.Now.AddSeconds(-1);
            Sys.RegExport(hive, view, sub, file, log);
            // an older backup of the same key does not count as this one; a key without one is kept
            bool ok = File.Exists(file) && File.GetLastWriteTime(file) >= start;
            log.Add((ok ? "  √ 已备份：" : "  × 备份失败，未删除：") + hive + "\\" + sub + " -> " + file);
            return ok;
        }
    }
}
