/*
 * Adds a folder, a file and the same folder again through the form's private AddPath. It then
 * shreds them and checks that both paths are gone from disk and that their rows read as shredded.
 */
using System.IO;
using System.Reflection;
using PriteLin;
using Xunit;

namespace Security.Tests {
    public class ShredderTests {
        [Fact]
        public void ShredsAddedFilesAndFolders() {
            string dir = Machine.Folder("shred", 300 * 1024);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "a.txt"), "secret");
            string file = Path.Combine(Machine.Folder("shred-one", 0), "one.bin");
            File.WriteAllBytes(file, new byte[2 * 1024 * 1024 + 5]);
            var f = Machine.Show(new ShredderForm());
            // AddPath is non-public, so it is reached by reflection; if it is renamed, GetMethod
            // returns null and Invoke fails.
            var add = typeof(ShredderForm).GetMethod("AddPath", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var p in new[] { dir, file, dir }) add.Invoke(f, new object[] { p });
            // Three paths were added but only two rows are listed, so the repeated folder adds
            // nothing; 2 MiB plus 5 bytes is shown as 2.0 MB.
            Assert.Equal(new[] { "[ ] " + dir + " | 300 KB | 待粉碎 (目录)", "[ ] " + file + " | 2.0 MB | 待粉碎 (文件)" }, Machine.Rows(f));

            Assert.Equal(new[] { "确认粉碎" }, Machine.Click(f, "开始粉碎"));
            Assert.False(Directory.Exists(dir));
            Assert.False(File.Exists(file));
            Assert.Equal(new[] { "[ ] " + dir + " | 300 KB | 已粉碎", "[ ] " + file + " | 2.0 MB | 已粉碎" }, Machine.Rows(f));
            // The log counts the two files under the folder, including the one in the subfolder.
            Assert.Contains("√ 目录已粉碎：" + dir + "（2 个文件）", Machine.Log(f));
            f.Close();
        }
    }
}
