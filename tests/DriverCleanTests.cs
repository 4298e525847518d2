/*
 * Builds the standard test machine and opens the driver-cleanup window on it. The test first
 * checks that the list holds only the two kernel-driver services and that the filter box narrows
 * the list to the one flagged driver. It then force-deletes that driver, answering two message
 * boxes, and disables the ordinary driver. Each result is checked in the registry and in the
 * window's log.
 */
using System.Linq;
using System.Windows.Forms;
using PriteLin;
using Xunit;

namespace Security.Tests {
    public class DriverCleanTests {
        /// <summary>
        /// Ticks the row whose text equals name exactly and unticks every other row. The rows show
        /// service names in lower case, so callers pass lower-case names.
        /// </summary>
        static void Check(Form f, string name) { foreach (ListViewItem it in Machine.List(f).Items) it.Checked = it.Text == name; }

        [Fact]
        public void ForceDeleteRemovesTheDriverKeyAndDisableSetsStart() {
            string folder;
            Machine.Family(out folder);
            var f = Machine.Show(new DriverCleanForm());
            // Rows start with a four-character tick mark. The first cell ends at the first " | ",
            // so "[ ] disk | …" gives "disk".
            Assert.Equal(new[] { "2345safedrv", "disk" }, Machine.Rows(f).Select(r => r.Substring(4, r.IndexOf(" | ") - 4)).OrderBy(n => n));
            Assert.Contains(Machine.Rows(f), r => r.StartsWith("[ ] 2345safedrv") && r.EndsWith("文件缺失（残留） / 2345 全家桶"));
            Machine.Find<CheckBox>(f, c => c.Text == "只看命中流氓特征").Checked = true;
            Assert.Single(Machine.Rows(f));
            Machine.Find<CheckBox>(f, c => c.Text == "只看命中流氓特征").Checked = false;

            Check(f, "2345safedrv");
            // Both captions must appear in this order: the risk confirmation, then the reboot
            // notice.
            Assert.Equal(new[] { "高危操作确认", "需要重启完成清理" }, Machine.Click(f, "③ 强制删除勾选项"));
            Assert.False(Machine.Exists(Machine.SERVICES + "2345SafeDrv"));
            Assert.Contains(@"√ 已删除服务键：HKLM\SYSTEM\CurrentControlSet\Services\2345safedrv", Machine.Log(f));
            Assert.Contains("sc stop 2345safedrv -> [SC] ControlService FAILED 1062", Machine.Log(f));

            Check(f, "disk");
            Assert.Equal(new[] { "完成" }, Machine.Click(f, "② 禁用勾选项"));
            Assert.Equal(4, Machine.Get(Machine.SERVICES + "disk", "Start"));
            Assert.Equal(new[] { "[ ] disk" }, Machine.Rows(f).Select(r => r.Substring(0, 8)));
            f.Close();
        }
    }
}
