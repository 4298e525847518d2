/*
 * Shows whether Windows automatic updates are on or off, and switches them by changing update
 * service start types and update policy values under HKLM. The displayed state comes from two
 * registry reads: updates count as off only when the wuauserv service is disabled and the
 * NoAutoUpdate policy is set. Changing state takes two clicks. Toggle flips the intended state and
 * marks it pending, and Apply then runs sc.exe, reg.exe and gpupdate through Sys.RunTool, logging
 * each step. Apply ends by re-reading the registry and saving the log. Main either runs a headless
 * self-test that writes the state to a file, or opens the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Kit;

namespace PriteLin {
    public class UpdateToggleForm : Form {
        private Label lState, lDesc, lDetail;
        private RichTextBox log;
        private Button bToggle, bApply;
        /// <summary>
        /// isOn holds the displayed state, which is either read from the registry or chosen by
        /// Toggle; pending is true only between a Toggle and the next refresh, and Apply acts only
        /// while it is set.
        /// </summary>
        private bool isOn = true, pending;

        public UpdateToggleForm() {
            Theme.Apply(this, "Windows 更新开关", "点一下切换状态，再点“应用”即可彻底关闭或恢复 Windows 更新（服务 + 组策略双保险）");
            Size = new Size(980, 640);

            lState = new Label { AutoSize = false, Size = new Size(300, 70), Location = new Point(30, 108), Font = new Font("Microsoft YaHei UI", 34, FontStyle.Bold), ForeColor = Theme.Green, Text = "…" };
            Controls.Add(lState);
            lDesc = new Label { AutoSize = false, Size = new Size(600, 26), Location = new Point(34, 182), Font = new Font("Microsoft YaHei UI", 10F), ForeColor = Theme.Dim, Text = "" };
            Controls.Add(lDesc);
            lDetail = new Label { AutoSize = false, Size = new Size(880, 70), Location = new Point(34, 212), ForeColor = Theme.Dim, Text = "" };
            Controls.Add(lDetail);

            bToggle = Theme.Btn(this, "切换状态", 34, 292, 180, 52, Theme.Blue);
            bToggle.Click += delegate { Toggle(); };
            bApply = Theme.Btn(this, "应用设置", 230, 292, 180, 52, Theme.Accent);
            bApply.Click += delegate { Apply(); };
            var bRef = Theme.Btn(this, "刷新状态", 426, 292, 140, 52, Theme.Panel2);
            bRef.Click += delegate { RefreshState(); };

            log = Theme.LogBox(this);
            log.SetBounds(30, 366, 900, 200);
            log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            log.Text = "";
            // Keeps the log box 30 pixels from each side and from the bottom: its left is at 30
            // and its top at 366, so 60 = 30 + 30 and 396 = 366 + 30.
            this.Resize += delegate { log.Width = ClientSize.Width - 60; log.Height = ClientSize.Height - 396; };

            Shown += delegate { RefreshState(); };
        }

        /// <summary>
        /// Returns the service's Start value, or -1 when the key or value is absent or the read
        /// throws; StartText shows -1 as unknown.
        /// </summary>
        int GetStart(string svc) {
            try {
                RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc);
                if (k == null) return -1;
                object v = k.GetValue("Start");
                k.Close();
                return v == null ? -1 : Convert.ToInt32(v);
            } catch { return -1; }
        }
        /// <summary>
        /// True only when NoAutoUpdate exists and converts to 1; a missing key, a missing value or
        /// a read error all give false.
        /// </summary>
        bool PolicyDisabled() {
            try {
                RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU");
                if (k == null) return false;
                object v = k.GetValue("NoAutoUpdate");
                k.Close();
                return v != null && Convert.ToInt32(v) == 1;
            } catch { return false; }
        }

        void RefreshState() {
            int w = GetStart("wuauserv");
            bool p = PolicyDisabled();
            // Off requires both conditions. For example, w = 4 with p = false gives isOn = true,
            // so a half-applied disable still shows as on.
            isOn = !(w == 4 && p);
            // Clearing pending here means that after any refresh, including the one at the end of
            // Apply, the user must toggle again before Apply will run.
            pending = false;
            lState.Text = isOn ? "已开启" : "已关闭";
            lState.ForeColor = isOn ? Theme.Green : Theme.Accent;
            lDesc.Text = isOn ? "Windows 更新当前处于开启状态。点“切换状态”再“应用设置”即可关闭。"
                               : "Windows 更新当前处于关闭状态。点“切换状态”再“应用设置”即可重新开启。";
            bApply.Text = "应用设置";
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("wuauserv 服务启动类型：" + StartText(w) + "　|　组策略禁止自动更新：" + (p ? "是" : "否"));
            sb.AppendLine("UsoSvc 更新 orchestrator：" + StartText(GetStart("UsoSvc")) + "　|　WaaSMedicSvc 更新医生：" + StartText(GetStart("WaaSMedicSvc")));
            lDetail.Text = sb.ToString();
        }
        string StartText(int v) { return v == 0 ? "引导启动" : v == 1 ? "系统启动" : v == 2 ? "自动" : v == 3 ? "手动" : v == 4 ? "已禁用" : "未知"; }

        /// <summary>
        /// Changes only the labels and the Apply button; nothing touches the system until Apply.
        /// Toggling twice leaves pending set with the original state, so Apply then re-applies that
        /// state.
        /// </summary>
        void Toggle() {
            pending = true;
            isOn = !isOn;
            lState.Text = isOn ? "将开启" : "将关闭";
            lState.ForeColor = isOn ? Theme.Green : Theme.Accent;
            lDesc.Text = "已切换为“" + (isOn ? "开启" : "关闭") + "”状态，点右侧“应用设置”才会真正生效。";
            bApply.Text = "应用设置（" + (isOn ? "开启" : "关闭") + "）";
            bApply.BackColor = isOn ? Theme.Green : Theme.Accent;
        }

        void Apply() {
            if (!pending) { MessageBox.Show(this, "请先点“切换状态”，再点“应用设置”。", "提示"); return; }
            this.Cursor = Cursors.WaitCursor;
            // Write pumps messages, so both buttons are off until the run ends; a click meanwhile
            // can neither start a second run nor flip isOn.
            bToggle.Enabled = bApply.Enabled = false;
            log.Clear();
            Write("开始" + (isOn ? "开启" : "关闭") + " Windows 更新……");
            // Each step runs whether or not earlier ones failed; their output is only logged.
            // Services are set to manual before the policy values are deleted, and wuauserv is
            // started last.
            if (isOn) {
                Sc("config wuauserv start= demand", "恢复 wuauserv 为手动");
                Sc("config UsoSvc start= demand", "恢复 UsoSvc 为手动");
                Sc("config WaaSMedicSvc start= demand", "恢复 WaaSMedicSvc 为手动");
                Sc("config BITS start= demand", "恢复 BITS 为手动");
                Reg("delete \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU\" /v NoAutoUpdate /f", "删除组策略 NoAutoUpdate");
                Reg("delete \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU\" /v AUOptions /f", "删除组策略 AUOptions");
                Reg("delete \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\" /v DisableWindowsUpdateAccess /f", "删除禁止访问更新策略");
                Sc("start wuauserv", "启动更新服务");
                Run("gpupdate /force", "刷新组策略");
                Write("√ 已开启 Windows 更新。建议到“设置 → Windows 更新”点一次“检查更新”。");
            } else {
                // Each service is stopped before its start type is set to disabled. BITS is set to
                // manual on both paths.
                Sc("stop wuauserv", "停止更新服务");
                Sc("config wuauserv start= disabled", "禁用 wuauserv");
                Sc("stop UsoSvc", "停止 UsoSvc");
                Sc("config UsoSvc start= disabled", "禁用 UsoSvc");
                Sc("stop WaaSMedicSvc", "停止更新医生");
                Sc("config WaaSMedicSvc start= disabled", "禁用更新医生（防止它自动改回）");
                Sc("config BITS start= demand", "BITS 保持手动");
                Reg("add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU\" /v NoAutoUpdate /t REG_DWORD /d 1 /f", "组策略：禁止自动更新");
                Reg("add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU\" /v AUOptions /t REG_DWORD /d 1 /f", "组策略：从不检查更新");
                Reg("add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\" /v DisableWindowsUpdateAccess /t REG_DWORD /d 1 /f", "组策略：禁止访问更新页面");
                Run("gpupdate /force", "刷新组策略");
                Write("√ 已关闭 Windows 更新（服务 + 组策略双保险）。需要时可点“切换状态”重新开启。");
            }
            Write("");
            Write("=========== 当前实际状态 ===========");
            // Re-reads the registry, so isOn and the labels now show the result actually reached
            // rather than the requested one, and the completion message below reports that
            // read-back state.
            RefreshState();
            Write("wuauserv = " + StartText(GetStart("wuauserv")) + "，组策略禁止自动更新 = " + (PolicyDisabled() ? "是" : "否"));
            Write("===================================");
            // The log is saved before the cursor is restored and the completion message is shown.
            Sys.SaveLog("Windows更新开关", log.Text);
            this.Cursor = Cursors.Default;
            bToggle.Enabled = bApply.Enabled = true;
            MessageBox.Show(this, "已" + (isOn ? "开启" : "关闭") + " Windows 更新。\r\n部分设置需重启或注销后完全生效。", "完成");
        }
        /// <summary>
        /// Collapses the tool's output onto one log line. Unlike Reg and Run, empty output is not
        /// replaced with a success word.
        /// </summary>
        void Sc(string args, string what) { string o = Sys.RunTool("sc.exe", args); Write("· " + what + " -> " + o.Replace("\r", " ").Replace("\n", " ").Trim()); }
        /// <summary>
        /// Empty output from reg.exe is logged as 成功.
        /// </summary>
        void Reg(string args, string what) { string o = Sys.RunTool("reg.exe", args); Write("· " + what + " -> " + (o.Trim().Length == 0 ? "成功" : o.Replace("\r", " ").Replace("\n", " ").Trim())); }
        void Run(string args, string what) { string o = Sys.RunTool("cmd.exe", "/c " + args); Write("· " + what + " -> " + (o.Trim().Length == 0 ? "成功" : o.Replace("\r", " ").Replace("\n", " ").Trim())); }
        /// <summary>
        /// Scrolls the log to the newest line, then pumps pending messages so the log repaints
        /// between the blocking tool calls Apply runs on the UI thread.
        /// </summary>
        void Write(string s) { log.AppendText(s + "\r\n"); log.SelectionStart = log.TextLength; log.ScrollToCaret(); Application.DoEvents(); }

        /// <summary>
        /// With --selftest anywhere in args, Main reads the same two values, writes one UTF-8 line
        /// to selftest_10_Windows更新开关.txt in Sys.WorkDir, and returns without calling EnsureAdmin
        /// or showing a form.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            bool test = false;
            foreach (string a in args) if (a == "--selftest") test = true;
            if (test) {
                int wu = -1;
                try { RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wuauserv"); if (k != null) { wu = Convert.ToInt32(k.GetValue("Start")); k.Close(); } } catch { }
                bool p = false;
                try { RegistryKey k2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU"); if (k2 != null) { object v = k2.GetValue("NoAutoUpdate"); p = v != null && Convert.ToInt32(v) == 1; k2.Close(); } } catch { }
                // Applies the same rule as RefreshState: 关闭 only when Start is 4 and the policy is
                // set, otherwise 开启.
                File.WriteAllText(Path.Combine(Sys.WorkDir, "selftest_10_Windows更新开关.txt"), "wuauserv Start=" + wu + " 组策略禁止=" + p + " 判定=" + ((wu == 4 && p) ? "关闭" : "开启"), System.Text.Encoding.UTF8);
                return;
            }
            Sys.EnsureAdmin();
            Application.EnableVisualStyles();
            Application.Run(new UpdateToggleForm());
        }
    }
}
