/*
 * Builds a window with one clickable card for each row of a fixed tool table, plus footer buttons
 * that open the startup folder or copy the suite to a removable drive. Main calls Sys.EnsureAdmin
 * before the form exists, so the header's admin status is read after that call. The constructor
 * creates the flow panel first and then fills it through AddCard. Card launches and the copy both
 * work from Application.StartupPath and also look in its APPS subfolder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Kit;

namespace PriteLin
{
    // 一键启动面板：把各个工具作为卡片摆出来，点哪个打开哪个。
    // 同时保留“复制整套到 U 盘”，方便在别人的电脑上直接用。
    public class LauncherForm : Form
    {
        /// <summary>
        /// AddCard adds every card here, so this must be assigned before the card loop in the
        /// constructor runs.
        /// </summary>
        FlowLayoutPanel flow;
        /// <summary>
        /// Columns are executable name, badge text, title and description, in the order AddCard
        /// takes them, and row order is card order; the executable name must match the file on
        /// disk, because it is joined to the startup path as is.
        /// </summary>
        string[,] tools = new string[,] {
            { "流氓软件强制卸载器.exe", "1" , "流氓软件强制卸载器"    , "特征库匹配 → 进程/服务/驱动/注册表/文件 六步强拆，卸完提醒重启" },
            { "顽固软件强制卸载器.exe", "2", "顽固软件强制卸载器"    , "列出本机全部软件，任意顽固程序都能删注册表、删驱动、删目录" },
            { "流氓软件文件强制粉碎器.exe", "3"    , "流氓软件文件强制粉碎器"  , "多遍覆写后删除，恢复软件也找不回；被占用自动排重启删除" },
            { "流氓软件注册表深度清理器.exe", "4", "流氓软件注册表深度清理器" , "失效卸载项、流氓厂商根键、主页劫持，删前自动导出备份" },
            { "流氓软件驱动强制清理器.exe", "5", "流氓软件驱动强制清理器"    , "全部内核/文件系统驱动一览，可禁用、可强删、可清残留 .sys" },
            { "流氓软件启动项清理器.exe", "6", "流氓软件启动项清理器"    , "注册表 Run、启动文件夹、计划任务三类复活入口一网打尽" },
            { "流氓软件残留扫描器.exe", "7", "流氓软件残留扫描器"     , "六大残留一次扫：失效项、空壳目录、孤儿服务、脏启动、hosts、垃圾" },
            { "一键清理总控.exe", "8", "一键清理总控"          , "七步流水线自动跑完，适合懒人：点一次，全清" },
            { "Windows轻松使用.exe", "9", "Windows 轻松使用"        , "60+ 个设置里看不到的高级面板、隐藏开关与一键修复" },
            { "Windows更新开关.exe", "10", "Windows 更新开关"        , "显示更新当前开关状态，一键切换并应用，服务+组策略双保险" }
        };

        [STAThread]
        public static void Main(string[] args)
        {
            // Runs before visual styles are set and before the form is built.
            Sys.EnsureAdmin();
            Application.EnableVisualStyles();
            Application.Run(new LauncherForm());
        }

        public LauncherForm()
        {
            // The subtitle is built once: family count, key count and admin state. Nothing here
            // updates it later.
            Theme.Apply(this, "流氓软件清理超级 8 件套",
                "特征库 " + RogueDb.Rules.Count + " 个家族 / " + RogueDb.KeyCount + " 条特征　·　管理员权限：" + (Sys.IsAdmin() ? "已获取" : "未获取"));
            Size = new Size(1080, 800);
            BackColor = Theme.Bg;

            flow = new FlowLayoutPanel();
            flow.Location = new Point(16, 92);
            // With 92 px above and 160 subtracted in total, the panel ends 68 px above the client
            // bottom, clear of the buttons placed at ClientSize.Height - 56.
            flow.Size = new Size(ClientSize.Width - 32, ClientSize.Height - 160);
            flow.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            flow.AutoScroll = true;
            flow.BackColor = Theme.Bg;
            flow.WrapContents = true;
            Controls.Add(flow);

            // GetLength(0) is the row count, so every table row becomes one card.
            for (int i = 0; i < tools.GetLength(0); i++)
                AddCard(tools[i, 0], tools[i, 1], tools[i, 2], tools[i, 3]);

            // The x positions 16, 188 and 366 follow from the 160 px widths plus gaps; the
            // bottom-left anchor keeps the footer at the bottom when the window is resized.
            Button b1 = Theme.Btn(this, "复制到 U 盘", 16, ClientSize.Height - 56, 160, 42, Theme.Green);
            b1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            b1.Click += (o, e) => CopyToUsb();

            Button b2 = Theme.Btn(this, "打开所在目录", 188, ClientSize.Height - 56, 160, 42, Theme.Panel2);
            b2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Explorer opens the folder the launcher runs from; nothing catches a failure here.
            b2.Click += (o, e) => System.Diagnostics.Process.Start("explorer.exe", Application.StartupPath);

            Label tip = new Label();
            tip.Text = "全部工具均为绿色单文件，免安装，双击即用；删软件前请先看“使用说明.txt”。";
            tip.ForeColor = Theme.Dim;
            tip.AutoSize = true;
            tip.Location = new Point(366, ClientSize.Height - 44);
            tip.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(tip);
        }

        /// <summary>
        /// Cards are 500 by 84, with a 56 px badge column, and the title and description start at x
        /// 58.
        /// </summary>
        void AddCard(string exe, string badge, string title, string desc)
        {
            Panel p = new Panel();
            p.Size = new Size(500, 84);
            p.Margin = new Padding(6);
            p.BackColor = Theme.Panel;
            p.Cursor = Cursors.Hand;

            Label b = new Label();
            b.Text = badge;
            b.Font = new Font("Segoe UI", 20f, FontStyle.Bold);
            b.ForeColor = Theme.Accent;
            b.AutoSize = false;
            b.Size = new Size(56, 84);
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Location = new Point(0, 0);
            p.Controls.Add(b);

            Label t = new Label();
            t.Text = title;
            t.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            t.ForeColor = Theme.Text;
            t.AutoSize = true;
            t.Location = new Point(58, 14);
            p.Controls.Add(t);

            Label d = new Label();
            d.Text = desc;
            d.Font = new Font("Microsoft YaHei UI", 8.5f);
            d.ForeColor = Theme.Dim;
            d.AutoSize = false;
            d.Size = new Size(430, 44);
            d.Location = new Point(58, 38);
            p.Controls.Add(d);

            // One handler is attached to the panel and to all three labels, because a click on a
            // label is raised on the label and not on the panel.
            EventHandler launch = delegate {
                string path = Path.Combine(Application.StartupPath, "APPS", exe);
                // APPS\exe is tried first; only if it is absent is the file looked for directly in
                // the startup folder.
                if (!File.Exists(path)) {
                    // 兼容老布局（没有 APPS 子文件夹）
                    path = Path.Combine(Application.StartupPath, exe);
                }
                if (!File.Exists(path)) {
                    MessageBox.Show(this, "找不到文件：\r\n" + path, "文件缺失");
                    return;
                }
                try {
                    // The working directory is set to the tool's own folder, so its relative paths
                    // resolve beside it and not beside the launcher.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path) });
                } catch (Exception ex) {
                    MessageBox.Show(this, ex.Message, "启动失败");
                }
            };
            p.Click += launch; b.Click += launch; t.Click += launch; d.Click += launch;
            p.MouseEnter += delegate { p.BackColor = Theme.Panel2; };
            p.MouseLeave += delegate { p.BackColor = Theme.Panel; };

            flow.Controls.Add(p);
        }

        /// <summary>
        /// The first drive in GetDrives order that is both removable and ready wins; the per-drive
        /// try skips any drive whose properties throw when read.
        /// </summary>
        void CopyToUsb()
        {
            // 自动找一个可移动磁盘；找不到就提示插入 U 盘。
            System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
            string usb = null;
            foreach (System.IO.DriveInfo d in drives) {
                try {
                    if (d.DriveType == System.IO.DriveType.Removable && d.IsReady) { usb = d.RootDirectory.FullName; break; }
                } catch { }
            }
            if (usb == null) {
                MessageBox.Show(this, "没有检测到已插入的 U 盘，请插好 U 盘后重试。", "未找到 U 盘");
                return;
            }
            string target = Path.Combine(usb, "流氓软件清理超级8件套");
            // Any answer but OK cancels before anything is created.
            if (MessageBox.Show(this, "将复制整套工具到：\r\n" + target + "\r\n\r\n是否继续？", "复制到 U 盘", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            try {
                if (!Directory.Exists(target)) Directory.CreateDirectory(target);
                // Only top-level files are copied, and existing files are overwritten; ToLower
                // makes the .log skip case-insensitive, so "Run.LOG" is skipped too.
                foreach (string f in Directory.GetFiles(Application.StartupPath)) {
                    string name = Path.GetFileName(f);
                    if (name.ToLower().EndsWith(".log")) continue; // 不复制运行日志
                    File.Copy(f, Path.Combine(target, name), true);
                }
                // 把 APPS 子文件夹里的文件也拷过去
                string appsSrc = Path.Combine(Application.StartupPath, "APPS");
                // Only files directly inside APPS are copied; folders nested within it are not.
                if (Directory.Exists(appsSrc)) {
                    string appsDst = Path.Combine(target, "APPS");
                    if (!Directory.Exists(appsDst)) Directory.CreateDirectory(appsDst);
                    foreach (string f in Directory.GetFiles(appsSrc)) {
                        string name = Path.GetFileName(f);
                        if (name.ToLower().EndsWith(".log")) continue;
                        File.Copy(f, Path.Combine(appsDst, name), true);
                    }
                }
                MessageBox.Show(this, "已复制到 U 盘：\r\n" + target, "完成");
                System.Diagnostics.Process.Start("explorer.exe", target);
            } catch (Exception ex) {
                MessageBox.Show(this, "复制失败：" + ex.Message, "失败");
            }
        }
    }
}
