/*
 * Drives the rogue-uninstaller form end to end against the machine state laid by Machine.Family.
 * Every listed row must be a checked high-risk hit. After the force-uninstall click, the hit's
 * services, uninstall entry, vendor key and folder must be gone while unrelated services, entries
 * and keys stay, and .reg backups of the deleted keys must be in Sys.WorkDir.
 */
using System.IO;
using System.Linq;
using Kit;
using PriteLin;
using Xunit;

namespace Security.Tests {
    public class RogueUninstallerTests {
        [Fact]
        public void ForceUninstallRemovesEverythingOfTheHitAndBacksUpItsKeys() {
            // Old HKLM_*.reg files are deleted first so the backup assertions below can only match
            // files written by this run.
            foreach (var old in Directory.GetFiles(Sys.WorkDir, "HKLM_*.reg")) File.Delete(old);
            string folder;
            var proc = Machine.Family(out folder);
            var f = Machine.Show(new RogueUninstallerForm());
            Assert.NotEmpty(Machine.Rows(f));
            Assert.All(Machine.Rows(f), r => Assert.StartsWith("[x] 2345看图王 | 2345 全家桶 | 高危", r));

            Assert.Equal(new[] { "确认强制卸载", "需要重启完成清理" }, Machine.Click(f, "② 强制卸载勾选项"));
            // The process returned by Family must have exited within 5000 ms after the click.
            Assert.True(proc.WaitForExit(5000));
            Assert.Contains("本次强制卸载完成：处理 ", Machine.Log(f));
            Assert.False(Machine.Exists(Machine.SERVICES + "2345SafeSvc"));
            Assert.False(Machine.Exists(Machine.SERVICES + "2345SafeDrv"));
            Assert.False(Machine.Exists(Machine.UNINSTALL + "2345Pic"));
            Assert.False(Machine.Exists(@"HKLM\SOFTWARE\2345.com"));
            Assert.False(Directory.Exists(folder));
            foreach (var kept in new[] { Machine.SERVICES + "Dhcp", Machine.SERVICES + "disk", Machine.UNINSTALL + "NotepadPP", @"HKLM\SOFTWARE\Mozilla" })
                Assert.True(Machine.Exists(kept), kept);

            // Names are lowercased before comparing, so the check holds whatever case the backup
            // writer uses for the key path.
            var backups = Directory.GetFiles(Sys.WorkDir, "HKLM_64_*.reg").Select(p => Path.GetFileName(p).ToLowerInvariant()).ToList();
            Assert.Contains("hklm_64_software_2345.com.reg", backups);
            Assert.Contains("2345看图王", File.ReadAllText(Path.Combine(Sys.WorkDir, "HKLM_64_SOFTWARE_Microsoft_Windows_CurrentVersion_Uninstall_2345pic.reg")));
            // Once the hit is removed, no rows remain in the list.
            Assert.Empty(Machine.Rows(f));
            f.Close();
        }
    }
}
