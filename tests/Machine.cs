/*
 * The tests' stand-in Windows machine: a private Mono registry store (test.runsettings), the
 * stand-in commands of out/stubs on PATH, helpers that lay keys, folders, tasks and a process on
 * it, and helpers that drive a tool's window as a person would, answering its message boxes with OK.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests {
    static class Machine {
        /// <summary>
        /// Two folders above the test assembly's base directory. Paths to out/APPS and out/stubs
        /// are built from here.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        /// <summary>
        /// Empty when the variable is unset. The static constructor then refuses to run, so Reset
        /// never wipes a store outside /tmp/security-tests/.
        /// </summary>
        static readonly string Store = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "";
        public const string SERVICES = @"HKLM\SYSTEM\CurrentControlSet\Services\";
        public const string UNINSTALL = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        static Machine() {
            if (!Store.StartsWith("/tmp/security-tests/")) throw new InvalidOperationException("run through dotnet test, on the store test.runsettings names");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "out", "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Ends the processes Run started, empties the store, then makes the keys every Windows
        /// machine has, as stubs/start does.
        /// </summary>
        public static void Reset() {
            // Only the copies Run makes live under a "proc-" folder, so only those are killed.
            // Errors from processes that exited or can't be read are swallowed, and each kill
            // waits at most 5000 ms.
            foreach (var p in Process.GetProcesses()) try { if (p.MainModule.FileName.Contains("/security-tests/proc-")) { p.Kill(); p.WaitForExit(5000); } } catch { }
            // Every subkey of both hives is deleted, so no key from an earlier test survives.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (var n in hive.GetSubKeyNames()) hive.DeleteSubKeyTree(n);
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control").Close();
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services").Close();
            // The task list is removed too; File.Delete does nothing when the file is absent.
            File.Delete(Path.Combine(Store, "schtasks.txt"));
        }

        /// <summary>
        /// The key must start with "HKCU\" or "HKLM\"; any other prefix is treated as HKLM. The
        /// first five characters are stripped through ref, so "HKLM\SOFTWARE\X" leaves "SOFTWARE\X"
        /// in the caller's variable.
        /// </summary>
        static RegistryKey Hive(ref string key) {
            var hive = key.StartsWith("HKCU") ? Registry.CurrentUser : Registry.LocalMachine;
            key = key.Substring(5);
            return hive;
        }
        /// <summary>
        /// CreateSubKey makes any missing parents. The value kind follows the object: an int is
        /// stored as a DWORD and a string as a string.
        /// </summary>
        public static void Set(string key, string name, object value) { using (var k = Hive(ref key).CreateSubKey(key)) k.SetValue(name, value); }
        /// <summary>
        /// Returns null both when the key is missing and when the value is missing.
        /// </summary>
        public static object Get(string key, string name) { using (var k = Hive(ref key).OpenSubKey(key)) return k == null ? null : k.GetValue(name); }
        public static bool Exists(string key) { using (var k = Hive(ref key).OpenSubKey(key)) return k != null; }

        /// <summary>
        /// The uninstall string is the quoted path of the uninst.exe that Folder writes into
        /// location.
        /// </summary>
        public static void Program(string sub, string name, string publisher, string location) {
            Set(UNINSTALL + sub, "DisplayName", name);
            Set(UNINSTALL + sub, "Publisher", publisher);
            Set(UNINSTALL + sub, "InstallLocation", location);
            Set(UNINSTALL + sub, "UninstallString", "\"" + Path.Combine(location, "uninst.exe") + "\"");
        }
        /// <summary>
        /// Every service starts with Start 2. The type is a DWORD, such as 0x1 for a kernel driver
        /// or 0x10 and 0x20 for service processes.
        /// </summary>
        public static void Service(string name, int type, string image) {
            Set(SERVICES + name, "Type", type);
            Set(SERVICES + name, "Start", 2);
            Set(SERVICES + name, "ImagePath", image);
        }
        /// <summary>
        /// One family's program, service, driver, Run value, task, vendor root key, home page and
        /// running process, beside an ordinary one of each kind; returns the family's process.
        /// </summary>
        public static Process Family(out string folder) {
            // Reset comes first, so every test that calls Family starts from the same machine.
            Reset();
            folder = Folder("2345Soft", 8192);
            Program("2345Pic", "2345看图王", "上海二三四五网络科技有限公司", folder);
            Program("NotepadPP", "Notepad++", "Notepad++ Team", Folder("Notepad++", 8192));
            Service("2345SafeSvc", 0x10, Path.Combine(folder, "2345SafeSvc.exe"));
            Service("Dhcp", 0x20, @"C:\Windows\system32\svchost.exe -k LocalServiceNetworkRestricted");
            Service("2345SafeDrv", 0x1, @"\SystemRoot\System32\drivers\2345SafeDrv.sys");
            Service("disk", 0x1, @"\SystemRoot\System32\drivers\disk.sys");
            Set(@"HKCU\" + RUN, "2345PicHelper", Path.Combine(folder, "2345PicHelper.exe") + " /tray");
            Set(@"HKLM\" + RUN, "SecurityHealth", @"C:\Windows\system32\SecurityHealthSystray.exe");
            Task(@"\2345Explorer_Update", Path.Combine(folder, "updater.exe"));
            Task(@"\Microsoft\Windows\Defrag\ScheduledDefrag", @"%windir%\system32\defrag.exe -c");
            Set(@"HKLM\SOFTWARE\2345.com", "Channel", "bundle");
            Set(@"HKLM\SOFTWARE\Mozilla", "Version", "1");
            Set(HOME_PAGE, "Start Page", "https://www.2345.com/?k1234");
            Set(HOME_PAGE, "Default_Page_URL", "https://www.bing.com/");
            // This ordinary process must survive a cleanup. Only the family process is returned.
            Run("notepad");
            return Run("2345Explorer");
        }
        public const string RUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const string HOME_PAGE = @"HKCU\Software\Microsoft\Internet Explorer\Main";

        public static void Task(string name, string command) { File.AppendAllText(Path.Combine(Store, "schtasks.txt"), name + "|" + command + "\n"); }
        /// <summary>
        /// Returns the raw file text, or "" when no task was ever written.
        /// </summary>
        public static string Tasks() { string f = Path.Combine(Store, "schtasks.txt"); return File.Exists(f) ? File.ReadAllText(f) : ""; }

        /// <summary>
        /// A fresh folder holding an uninst.exe of the given size.
        /// </summary>
        public static string Folder(string name, int bytes) {
            string d = Path.Combine(Path.GetTempPath(), "security-tests", name);
            // Deleting first means files left by an earlier test can't survive into this one.
            if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(d);
            // A zero-filled file; with bytes 0 it is empty.
            File.WriteAllBytes(Path.Combine(d, "uninst.exe"), new byte[bytes]);
            return d;
        }
        /// <summary>
        /// A running process of the given name: a copy of sleep.
        /// </summary>
        public static Process Run(string name) {
            // The "proc-" prefix is what Reset matches when it kills processes.
            string exe = Path.Combine(Folder("proc-" + name, 0), name);
            // Copying sleep under the given name gives the process that name. The argument 60
            // keeps it alive for 60 seconds unless it is killed.
            File.Copy("/bin/sleep", exe);
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        }

        // ---------------- windows ----------------
        public static T Show<T>(T form) where T : Form { form.Show(); Application.DoEvents(); return form; }

        /// <summary>
        /// Clicks the button whose text starts with text; returns the captions of the message boxes
        /// that the click opened, each answered with OK.
        /// </summary>
        public static List<string> Click(Form f, string text) { return Answer(() => Find<Button>(f, b => b.Text.StartsWith(text)).PerformClick()); }
        /// <summary>
        /// The click runs on the UI thread and blocks inside each modal dialog's loop. A Windows
        /// Forms timer ticks from that loop, so it can answer dialogs while act is still running.
        /// </summary>
        public static List<string> Answer(Action act) {
            var seen = new List<string>();
            var t = new Timer { Interval = 50 };
            t.Tick += delegate {
                // Iterates over a copy of OpenForms, so answering a dialog doesn't disturb the
                // loop. The DialogResult.None test keeps a dialog that hasn't closed yet from
                // being counted twice.
                foreach (Form d in new ArrayList(Application.OpenForms))
                    if (d.Modal && d.DialogResult == DialogResult.None) { seen.Add(d.Text); d.DialogResult = DialogResult.OK; }
            };
            t.Start();
            // The DoEvents after act lets pending messages run. The finally block disposes the
            // timer even if act throws.
            try { act(); Application.DoEvents(); }
            finally { t.Dispose(); }
            return seen;
        }
        /// <summary>
        /// A depth-first search in control order. It returns the first match and null if none is
        /// found.
        /// </summary>
        public static T Find<T>(Control c, Predicate<T> ok) where T : Control {
            foreach (Control x in c.Controls) {
                if (x is T && ok((T)x)) return (T)x;
                var r = Find(x, ok);
                if (r != null) return r;
            }
            return null;
        }
        public static ListView List(Form f) { return Find<ListView>(f, l => true); }
        public static string Log(Form f) { return Find<RichTextBox>(f, l => true).Text; }
        public static List<string> Rows(Form f) {
            var rows = new List<string>();
            foreach (ListViewItem it in List(f).Items) {
                var cells = new List<string>();
                foreach (ListViewItem.ListViewSubItem s in it.SubItems) cells.Add(s.Text);
                // The four-character "[x] " or "[ ] " prefix is what the tests cut off with
                // Substring(4) or keep with Substring(0, 8).
                rows.Add((it.Checked ? "[x] " : "[ ] ") + String.Join(" | ", cells));
            }
            return rows;
        }
    }
}
