/*
 * Tests the update toggle form, which shows whether updates are on, flips a pending state on 切换状态
 * and writes it on 应用设置. With Start at 3 the label reads 已开启. Applying the flip to off sets Start
 * to 4 and NoAutoUpdate to 1. Flipping back restores 3 and removes the policy value.
 */
using PriteLin;
using Xunit;

namespace Security.Tests {
    public class UpdateToggleTests {
        const string AU = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";

        [Fact]
        public void ToggleAndApplyTurnsUpdatesOffThenOn() {
            Machine.Reset();
            Machine.Set(Machine.SERVICES + "wuauserv", "Start", 3);
            var f = Machine.Show(new UpdateToggleForm());
            // The state label is found by its prefix, which covers both the current form ("已") and
            // the pending form ("将").
            var state = Machine.Find<System.Windows.Forms.Label>(f, l => l.Text.StartsWith("已") || l.Text.StartsWith("将"));
            Assert.Equal("已开启", state.Text);

            Machine.Click(f, "切换状态");
            Assert.Equal("将关闭", state.Text);
            // clicks while the run is going change nothing
            var log = Machine.Find<System.Windows.Forms.RichTextBox>(f, l => true);
            bool clicked = false;
            // Clicks made from the log handler while the apply is running must change nothing, as
            // the values asserted afterwards show.
            log.TextChanged += delegate { if (!clicked && log.Text.Contains("禁用 wuauserv")) { clicked = true; Machine.Click(f, "切换状态"); Machine.Click(f, "应用设置"); } };
            Assert.Equal(new[] { "完成" }, Machine.Click(f, "应用设置"));
            Assert.True(clicked);
            Assert.Equal(4, Machine.Get(Machine.SERVICES + "wuauserv", "Start"));
            Assert.Equal(1, Machine.Get(AU, "NoAutoUpdate"));
            Assert.Contains("禁用 wuauserv -> [SC] ChangeServiceConfig SUCCESS", Machine.Log(f));
            Assert.Contains("组策略：禁止自动更新 -> The operation completed successfully.", Machine.Log(f));
            // The label only reads 已关闭 after a refresh re-reads the state.
            Machine.Click(f, "刷新状态");
            Assert.Equal("已关闭", state.Text);

            Machine.Click(f, "切换状态");
            Machine.Click(f, "应用设置");
            Assert.Equal(3, Machine.Get(Machine.SERVICES + "wuauserv", "Start"));
            Assert.Null(Machine.Get(AU, "NoAutoUpdate"));
            Assert.Contains("启动更新服务 -> SERVICE_NAME: wuauserv", Machine.Log(f));
            Assert.Equal("已开启", state.Text);
            f.Close();
        }

        [Fact]
        public void ApplyWithoutToggleChangesNothing() {
            Machine.Reset();
            Machine.Set(Machine.SERVICES + "wuauserv", "Start", 3);
            var f = Machine.Show(new UpdateToggleForm());
            // Applying without a flip returns a single prompt and leaves Start at 3.
            Assert.Equal(new[] { "提示" }, Machine.Click(f, "应用设置"));
            Assert.Equal(3, Machine.Get(Machine.SERVICES + "wuauserv", "Start"));
            f.Close();
        }
    }
}
