/*
 * Opens the launcher and reads its private tools table by reflection. The test expects one card
 * per table row, and a built file in out/APPS for exactly those rows whose second column is
 * neither "2" nor "9". It then clicks the second card and expects one "file missing" box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PriteLin;
using Xunit;

namespace Security.Tests {
    public class LauncherTests {
        [Fact]
        public void EveryCardNamesABuiltToolAndAMissingOneIsReported() {
            var f = Machine.Show(new LauncherForm());
            // The field is looked up by the name "tools" and cast to string[,]. Renaming the field
            // or changing its type breaks this test.
            var tools = (string[,])typeof(LauncherForm).GetField("tools", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            var flow = Machine.Find<FlowLayoutPanel>(f, p => true);
            Assert.Equal(tools.GetLength(0), flow.Controls.Count);
            for (int i = 0; i < tools.GetLength(0); i++)
                Assert.True(File.Exists(Path.Combine(Machine.Root, "out", "APPS", tools[i, 0])) == (tools[i, 1] != "2" && tools[i, 1] != "9"), tools[i, 0]);
            Assert.True(File.Exists(Path.Combine(Machine.Root, "out", "使用说明.txt")));

            // The cards are not buttons. Control.OnClick is protected, so it is called through
            // reflection to mimic a click.
            var click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(new[] { "文件缺失" }, Machine.Answer(() => click.Invoke(flow.Controls[1], new object[] { EventArgs.Empty })));
            f.Close();
        }
    }
}
