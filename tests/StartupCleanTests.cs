/*
 * Shows the startup cleaner over the family laid by Machine.Family and checks that Run values and
 * scheduled tasks are both listed. It ticks only rogue hits, deletes them, and checks that
 * unrelated Run values and tasks remain.
 */
using System.Linq;
using PriteLin;
using Xunit;

namespace Security.Tests {
    public class StartupCleanTests {
        [Fact]
        public void ListsRunValuesAndTasksAndDeletesTheCheckedRogues() {
            string folder;
            Machine.Family(out folder);
            var f = Machine.Show(new StartupCleanForm());
            Assert.Contains(Machine.Rows(f), r => r.StartsWith(@"[ ] \2345Explorer_Update | 计划任务 | ") && r.EndsWith("updater.exe | 2345 全家桶"));
            // A task that matches no family shows "—" in its last column and is not ticked by the
            // hit filter.
            Assert.Contains(Machine.Rows(f), r => r.StartsWith(@"[ ] \Microsoft\Windows\Defrag\ScheduledDefrag | 计划任务") && r.EndsWith(" | —"));

            Machine.Click(f, "只勾选命中流氓");
            // The ticked rows come out in this order: the Run value first, then the task.
            Assert.Equal(new[] { "2345PicHelper", @"\2345Explorer_Update" }, Machine.Rows(f).Where(r => r.StartsWith("[x]")).Select(r => r.Substring(4, r.IndexOf(" | ") - 4)));
            Assert.Equal(new[] { "确认" }, Machine.Click(f, "② 删除勾选项"));
            Assert.Null(Machine.Get(@"HKCU\" + Machine.RUN, "2345PicHelper"));
            Assert.DoesNotContain("2345Explorer_Update", Machine.Tasks());
            Assert.Contains("ScheduledDefrag", Machine.Tasks());
            Assert.NotNull(Machine.Get(@"HKLM\" + Machine.RUN, "SecurityHealth"));
            Assert.DoesNotContain(Machine.Rows(f), r => r.Contains("2345"));
            f.Close();
        }
    }
}
