/*
 * Lays the family and the ordinary items on the test machine, then runs a one-click cleanup,
 * answering its two boxes. Afterwards every family item must be gone: process, services, driver,
 * Run value, task, program entry, vendor key and install folder. Every ordinary item of each kind
 * must remain.
 */
using System.IO;
using PriteLin;
using Xunit;

namespace Security.Tests {
    public class OneClickTests {
        [Fact]
        public void OneRunClearsTheFamilyAndLeavesTheOrdinary() {
            string folder;
            var proc = Machine.Family(out folder);
            var f = Machine.Show(new OneClickForm());
            // Only these two captions may appear, in this order: the confirmation, then the reboot
            // notice.
            Assert.Equal(new[] { "确认一键清理", "需要重启完成清理" }, Machine.Click(f, "开始一键清理"));

            // The process returned by Family must have been ended by the cleanup.
            Assert.True(proc.HasExited);
            Assert.Contains("√ 已结束：2345Explorer.exe  [2345 全家桶]", Machine.Log(f));
            Assert.False(Machine.Exists(Machine.SERVICES + "2345SafeSvc"));
            Assert.False(Machine.Exists(Machine.SERVICES + "2345SafeDrv"));
            Assert.Null(Machine.Get(@"HKCU\" + Machine.RUN, "2345PicHelper"));
            Assert.DoesNotContain("2345Explorer_Update", Machine.Tasks());
            Assert.False(Machine.Exists(Machine.UNINSTALL + "2345Pic"));
            Assert.False(Machine.Exists(@"HKLM\SOFTWARE\2345.com"));
            // The install folder made by Folder must be deleted from disk, not only from the
            // registry.
            Assert.False(Directory.Exists(folder));

            // From here on, removing any of these ordinary items would mean the cleanup matched
            // too widely.
            Assert.True(Machine.Exists(Machine.SERVICES + "Dhcp"));
            Assert.True(Machine.Exists(Machine.SERVICES + "disk"));
            Assert.NotNull(Machine.Get(@"HKLM\" + Machine.RUN, "SecurityHealth"));
            Assert.Contains("ScheduledDefrag", Machine.Tasks());
            Assert.True(Machine.Exists(Machine.UNINSTALL + "NotepadPP"));
            Assert.True(Machine.Exists(@"HKLM\SOFTWARE\Mozilla"));
            f.Close();
        }
    }
}
