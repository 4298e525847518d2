/*
 * Runs several tools' Main with --selftest and reads the text report each one writes to
 * Sys.WorkDir as selftest_<name>.txt. Each report is checked for the counts and lines about the
 * family laid by Machine.Family, and no form is shown.
 */
using System;
using System.IO;
using Kit;
using PriteLin;
using Xunit;

namespace Security.Tests {
    public class SelfTestTests {
        static string Report(Action<string[]> main, string file) {
            // The report file must exist when Main returns; if it is missing, File.ReadAllText
            // throws and fails the test.
            main(new[] { "--selftest" });
            return File.ReadAllText(Path.Combine(Sys.WorkDir, "selftest_" + file + ".txt"));
        }

        [Fact]
        public void SelfTestsReportTheFamilyWithoutAWindow() {
            string folder;
            Machine.Family(out folder);
            string one = Report(Program1.Main, "1_流氓软件强制卸载器");
            Assert.Contains("[命中] 2345看图王 | 2345 全家桶 | 风险3 | " + folder, one);
            Assert.Contains("流氓服务=2 流氓进程=1", one);
            Assert.Contains("粉碎后存在=False", Report(Program3.Main, "3_文件粉碎器"));
            Assert.Contains("驱动总数=2 文件缺失=2 命中流氓特征=1", Report(Program5.Main, "5_驱动清理器"));
            Assert.Contains(@"计划任务 | \2345Explorer_Update | " + Path.Combine(folder, "updater.exe") + " | 2345 全家桶", Report(Program6.Main, "6_启动项清理器"));
            Assert.Contains("流氓进程=1\n流氓服务=2\n流氓启动项=2\n", Report(Program8.Main, "8_一键清理总控"));
            Assert.Equal("wuauserv Start=-1 组策略禁止=False 判定=开启", Report(UpdateToggleForm.Main, "10_Windows更新开关"));
            // The install folder is removed before the registry cleaner runs, so that cleaner
            // lists the family's uninstall entry as truly stale.
            Directory.Delete(folder, true);
            Assert.Contains("真失效清单：\n  2345看图王\n", Report(Program4.Main, "4_注册表清理器"));
        }
    }
}
