/*
 * Tests the two forms that delete uninstall entries whose install folder is gone: the registry
 * cleaner and the leftover scanner. LayStale gives both tests the same three programs. Each test
 * then adds its own extra keys or an orphan service, shows the form, checks the rows and clicks
 * the clean button. It finally checks what was deleted, what was kept and what was backed up.
 */
using System.IO;
using System.Linq;
using Kit;
using PriteLin;
using Xunit;

namespace Security.Tests {
    // 失效卸载项: an uninstall entry whose install folder is gone, in the two tools that delete it.
    public class StaleEntryTests {
        /// <summary>
        /// Lays OldTool (folder gone), Broken (folder left empty) and Healthy; returns Broken's folder.
        /// </summary>
        static string LayStale() {
            Machine.Reset();
            string gone = Machine.Folder("OldTool", 8192);
            // The folder is created and then deleted, so OldTool's entry points at a path that no
            // longer exists.
            Directory.Delete(gone, true);
            Machine.Program("OldTool", "OldTool", "Old Corp", gone);
            string broken = Machine.Folder("Broken", 8192);
            // Removing uninst.exe leaves Broken's folder present but empty, which the leftover
            // scanner reports as 0 B.
            File.Delete(Path.Combine(broken, "uninst.exe"));
            Machine.Program("Broken", "Broken", "Broken Corp", broken);
            Machine.Program("Healthy", "Healthy", "Healthy Corp", Machine.Folder("Healthy", 8192));
            return broken;
        }

        [Fact]
        public void RegistryCleanerBacksUpAndDeletesCheckedRows() {
            // Backup folders from earlier runs are removed so that Single() below finds only this
            // run's folder.
            foreach (var d in Directory.GetDirectories(Sys.WorkDir, "regbackup_*")) Directory.Delete(d, true);
            LayStale();
            Machine.Set(@"HKLM\SOFTWARE\2345.com", "Channel", "hklm-bundle");
            Machine.Set(@"HKCU\Software\2345.com", "Channel", "hkcu-bundle");
            Machine.Set(Machine.HOME_PAGE, "Start Page", "https://www.2345.com/?k1234");
            var f = Machine.Show(new RegCleanForm());
            var rows = Machine.Rows(f);
            // Row paths carry a view segment after the hive (64 or -), and the entry's key name is
            // lowercased.
            Assert.Contains(@"[x] 失效卸载项 | HKLM\64\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\oldtool | OldTool — 安装目录已不存在（卸载入口在别处，无法证明软件还在）", rows);
            // Broken's row starts unchecked, so the delete click must leave its entry in place.
            Assert.Contains(rows, r => r.StartsWith("[ ] 卸载入口缺失 | ") && r.Contains("Broken — "));
            Assert.Contains(@"[x] 流氓厂商键 | HKLM\64\SOFTWARE\2345.com | 2345 全家桶 留下的软件根键", rows);
            Assert.Contains(@"[x] 流氓厂商键 | HKCU\64\SOFTWARE\2345.com | 2345 全家桶 留下的软件根键", rows);
            Assert.Contains(@"[x] 主页劫持 | HKCU\-\Software\Microsoft\Internet Explorer\Main -> Start Page | 当前值：https://www.2345.com/?k1234", rows);
            Assert.DoesNotContain(rows, r => r.Contains("Healthy"));

            Assert.Equal(new[] { "确认" }, Machine.Click(f, "② 删除勾选项"));
            Assert.False(Machine.Exists(Machine.UNINSTALL + "OldTool"));
            Assert.False(Machine.Exists(@"HKLM\SOFTWARE\2345.com"));
            Assert.False(Machine.Exists(@"HKCU\Software\2345.com"));
            Assert.Null(Machine.Get(Machine.HOME_PAGE, "Start Page"));
            Assert.True(Machine.Exists(Machine.UNINSTALL + "Broken"));
            string backup = Directory.GetDirectories(Sys.WorkDir, "regbackup_*").Single();
            Assert.Contains("OldTool", File.ReadAllText(Path.Combine(backup, "HKLM_64_SOFTWARE_Microsoft_Windows_CurrentVersion_Uninstall_oldtool.reg")));
            Assert.Contains("hklm-bundle", File.ReadAllText(Path.Combine(backup, "HKLM_64_SOFTWARE_2345.com.reg")));
            Assert.Contains("hkcu-bundle", File.ReadAllText(Path.Combine(backup, "HKCU_64_SOFTWARE_2345.com.reg")));
            // Substring(4, …) skips the "[x] " or "[ ] " prefix and takes the category up to the
            // first " | ". After the delete, only the unchecked missing-uninstaller row is left.
            Assert.Equal(new[] { "卸载入口缺失" }, Machine.Rows(f).Select(r => r.Substring(4, r.IndexOf(" | ") - 4)).Distinct());
            f.Close();
        }

        [Fact]
        public void LeftoverScannerCleansStaleEntriesAndOrphanServices() {
            string broken = LayStale();
            Machine.Service("OldSvc", 0x10, @"C:\Program Files\Old\oldsvc.exe");
            var f = Machine.Show(new LeftoverForm());
            var rows = Machine.Rows(f);
            Assert.Contains(@"[x] 失效卸载项 | HKLM\64\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\oldtool | OldTool — 安装目录已不存在", rows);
            // The scanner lists Broken's empty folder as its own checked row, where the registry
            // cleaner left Broken unchecked.
            Assert.Contains(rows, r => r.StartsWith("[x] 空壳目录 | ") && r.EndsWith("Broken — 目录几乎为空（0 B）"));
            Assert.Contains(@"[x] 孤儿服务 | oldsvc -> C:\Program Files\Old\oldsvc.exe | 文件已不存在，仅剩注册表登记项", rows);
            // a click on the scan button while it scans starts no second scan
            var log = Machine.Find<System.Windows.Forms.RichTextBox>(f, l => true);
            bool clicked = false;
            // The flag limits the handler to one click, so the text changes that click causes do
            // not trigger more clicks.
            log.TextChanged += delegate { if (!clicked && log.Text.Contains("开始扫描残留")) { clicked = true; Machine.Click(f, "① 深度扫描"); } };
            Machine.Click(f, "① 深度扫描");
            Assert.True(clicked);
            // The rows equal those of the first scan, so the nested click neither duplicated nor
            // cleared them.
            Assert.Equal(rows, Machine.Rows(f));

            Assert.Equal(new[] { "确认" }, Machine.Click(f, "② 清理勾选项"));
            Assert.False(Machine.Exists(Machine.UNINSTALL + "OldTool"));
            Assert.False(Machine.Exists(Machine.SERVICES + "OldSvc"));
            Assert.True(Machine.Exists(Machine.UNINSTALL + "Healthy"));
            // Cleaning the empty-folder row removes Broken's folder from disk, while Healthy's
            // entry stays.
            Assert.False(Directory.Exists(broken));
            Assert.DoesNotContain(Machine.Rows(f), r => r.Contains("OldTool") || r.Contains("孤儿"));
            f.Close();
        }
    }
}
