using System;
using System.Linq;
using Kit;
using Xunit;

namespace Security.Tests {
    public class RogueDbTests {
        const string FAMILY = "2345 全家桶";

        [Fact]
        public void EveryScanListsTheFamilyAndNotTheOrdinary() {
            string folder;
            var proc = Machine.Family(out folder);

            // Every installed-program hit must be the family's program.
            var hits = RogueDb.ScanInstalled().Where(e => e.Hit).ToList();
            Assert.NotEmpty(hits);
            Assert.All(hits, e => { Assert.Equal("2345看图王", e.Name); Assert.Equal(FAMILY, e.Family); Assert.Equal(3, e.Risk); Assert.NotEmpty(e.Note); });
            // Sys.GetInstalled lists everything, so the ordinary program must still be in it.
            Assert.Contains(Sys.GetInstalled(), e => e.Name == "Notepad++");

            var svcs = RogueDb.ScanRogueServices().Select(s => s.Name.ToLowerInvariant()).OrderBy(n => n);
            // Only the family's service and driver count; the ordinary service and driver must
            // not.
            Assert.Equal(new[] { "2345safedrv", "2345safesvc" }, svcs);

            var procs = RogueDb.ScanRogueProcesses();
            var mine = Assert.Single(procs);
            // The row holds the process name without a path, the full path of the sleep copy, the
            // family, and the process id as text.
            Assert.Equal(new[] { "2345Explorer", proc.StartInfo.FileName, FAMILY, proc.Id.ToString() }, mine);

            var startup = RogueDb.ScanStartup();
            // The order is fixed: the Run value comes before the task.
            Assert.Equal(new[] { "2345PicHelper", @"\2345Explorer_Update" }, startup.Where(i => i.Risk == 3 && i.Family == FAMILY).Select(i => i.Name));
            // Every startup item except the two family ones must have risk 0 and an empty family.
            Assert.Equal(startup.Count - 2, startup.Count(i => i.Risk == 0 && i.Family == ""));
            var task = startup.Single(i => i.IsTask && i.Risk == 3);
            Assert.Equal("计划任务", task.Location);
            Assert.EndsWith("updater.exe", task.Command);
            Assert.Contains(startup, i => i.Name == "SecurityHealth" && i.HiveText == "HKLM" && i.Location == @"HKLM\Run");

            var roots = RogueDb.ScanRogueRegRoots();
            // The vendor key is expected in HKLM's 64-bit view.
            Assert.Contains(roots, r => r[0] == "HKLM" && r[1] == "64" && r[2].Equals(@"SOFTWARE\2345.com", StringComparison.OrdinalIgnoreCase));
            Assert.All(roots, r => Assert.Equal(FAMILY, r[3]));

            // An upper-case URL still matches, so Match ignores case. The ordinary home page and
            // "" give null.
            Assert.Equal(FAMILY, RogueDb.Match("HTTPS://WWW.2345.COM/?k1234").Family);
            Assert.Null(RogueDb.Match("https://www.bing.com/"));
            Assert.Null(RogueDb.Match(""));
        }

        [Fact]
        public void RemovingWhatIsAlreadyGoneReportsFailure() {
            string folder;
            Machine.Family(out folder);
            var items = RogueDb.ScanStartup().Where(i => i.Risk > 0).ToList();
            var log = new System.Collections.Generic.List<string>();
            // The first pass writes one log line per item. That makes log[0] and log[1] the
            // successes and log[2] the first failure.
            Assert.All(items, i => Assert.True(RogueDb.RemoveStartup(i, log)));
            Assert.All(items, i => Assert.False(RogueDb.RemoveStartup(i, log)));
            Assert.Equal("  × 启动项已不存在：HKCU\\Run / 2345PicHelper", log[2]);
            Assert.StartsWith(@"  × 删除计划任务失败：\2345Explorer_Update  [ERROR:", log[3]);
            Assert.False(Sys.DeleteService("NoSuchSvc", log));
            Assert.StartsWith("  × 删除失败 服务/驱动：NoSuchSvc  [[SC] OpenService FAILED 1060:", log[4]);
        }
    }
}
