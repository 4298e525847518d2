/*
 * Stand-in for the Windows commands the tools run: sc.exe, reg.exe, cmd.exe, schtasks.exe,
 * explorer.exe and shutdown.exe. It is not the Windows programs; the build puts a script under each
 * of those names in out/stubs/ that runs this program with the name as its first argument, and it
 * takes only the forms of call the tools make. sc, reg and schtasks work on the same Mono registry store as
 * the tools (MONO_REGISTRY_PATH, and HOME for HKCU); schtasks keeps its tasks in schtasks.txt in
 * that store, one task a line as "\Name|command". cmd, explorer and shutdown only print what they
 * were asked and change nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace StandIn {
    public static class WindowsStandIn {
        const string SERVICES = @"SYSTEM\CurrentControlSet\Services\";
        const string DONE = "The operation completed successfully.";
        const string NO_KEY = "ERROR: The system was unable to find the specified registry key or value.";

        public static int Main(string[] all) {
            string name = all[0];
            string[] args = new string[all.Length - 1];
            Array.Copy(all, 1, args, 0, args.Length);
            try {
                if (name == "sc") return Sc(args);
                if (name == "reg") return Reg(args);
                if (name == "schtasks") return Tasks(args);
                Console.WriteLine(name + ".exe " + String.Join(" ", args));
                return 0;
            } catch (Exception ex) { Console.WriteLine("ERROR: " + ex.Message); return 1; }
        }

        // sc stop|start|delete NAME, sc config NAME start= demand|disabled
        static int Sc(string[] a) {
            string verb = a[0].ToLowerInvariant(), svc = a[1];
            using (var k = Registry.LocalMachine.OpenSubKey(SERVICES + svc, true)) {
                if (k == null) return Fail("OpenService", 1060, "The specified service does not exist as an installed service.");
                if (verb == "stop") return Fail("ControlService", 1062, "The service has not been started.");
                if (verb == "start") {
                    if (Convert.ToInt32(k.GetValue("Start", 3)) == 4) return Fail("StartService", 1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it.");
                    Console.WriteLine("SERVICE_NAME: " + svc + "\r\n        STATE              : 2  START_PENDING");
                    return 0;
                }
                if (verb == "config") {
                    k.SetValue("Start", Arg(a, "start=") == "disabled" ? 4 : 3, RegistryValueKind.DWord);
                    Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                    return 0;
                }
            }
            if (verb != "delete") return Fail(verb, 87, "The parameter is incorrect.");
            Registry.LocalMachine.DeleteSubKeyTree(SERVICES + svc);
            Console.WriteLine("[SC] DeleteService SUCCESS");
            return 0;
        }
        static int Fail(string call, int code, string text) { Console.WriteLine("[SC] " + call + " FAILED " + code + ":\r\n\r\n" + text); return code; }

        // reg export KEY FILE /y, reg add KEY [/v NAME /t REG_DWORD /d N] /f, reg delete KEY /v NAME /f
        static int Reg(string[] a) {
            string verb = a[0].ToLowerInvariant();
            bool add = verb == "add";
            using (var k = Open(a[1], verb)) {
                if (k == null || (verb == "delete" && k.GetValue(Arg(a, "/v")) == null)) { Console.WriteLine(NO_KEY); return 1; }
                if (add) {
                    // without /v only the key is made, as the start script does
                    if (Arg(a, "/t").ToUpperInvariant() == "REG_DWORD") k.SetValue(Arg(a, "/v"), Int32.Parse(Arg(a, "/d")), RegistryValueKind.DWord);
                    else if (Arg(a, "/v").Length > 0) k.SetValue(Arg(a, "/v"), Arg(a, "/d"));
                } else if (verb == "delete") k.DeleteValue(Arg(a, "/v"));
                else if (verb == "export") {
                    var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
                    Export(k, Long(a[1]), sb);
                    File.WriteAllText(a[2], sb.ToString(), Encoding.Unicode);
                } else { Console.WriteLine("ERROR: Invalid syntax."); return 1; }
            }
            Console.WriteLine(DONE);
            return 0;
        }
        /// <summary>
        /// HKLM\SOFTWARE\WOW6432Node\X names HKLM\SOFTWARE\X in the 32-bit view.
        /// </summary>
        static RegistryKey Open(string key, string verb) {
            string[] p = key.Split(new char[] { '\\' }, 2);
            string path = p.Length > 1 ? p[1] : "";
            var view = RegistryView.Registry64;
            const string WOW = @"SOFTWARE\WOW6432Node";
            if (path.StartsWith(WOW, StringComparison.OrdinalIgnoreCase)) { view = RegistryView.Registry32; path = "SOFTWARE" + path.Substring(WOW.Length); }
            using (var bk = RegistryKey.OpenBaseKey(p[0].ToUpperInvariant() == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, view))
                return verb == "add" ? bk.CreateSubKey(path) : bk.OpenSubKey(path, verb == "delete");
        }
        static string Long(string key) {
            string[] p = key.Split(new char[] { '\\' }, 2);
            return (p[0].ToUpperInvariant() == "HKCU" ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE") + (p.Length > 1 ? "\\" + p[1] : "");
        }
        static void Export(RegistryKey k, string path, StringBuilder sb) {
            sb.Append("\r\n[" + path + "]\r\n");
            foreach (var n in k.GetValueNames()) {
                object v = k.GetValue(n);
                string data;
                switch (k.GetValueKind(n)) {
                    case RegistryValueKind.DWord: data = "dword:" + ((int)v).ToString("x8"); break;
                    case RegistryValueKind.QWord: data = "hex(b):" + Hex(BitConverter.GetBytes((long)v)); break;
                    case RegistryValueKind.Binary: data = "hex:" + Hex((byte[])v); break;
                    case RegistryValueKind.ExpandString: data = "hex(2):" + Hex(Encoding.Unicode.GetBytes(v + "\0")); break;
                    case RegistryValueKind.MultiString: data = "hex(7):" + Hex(Encoding.Unicode.GetBytes(String.Join("\0", (string[])v) + "\0\0")); break;
                    default: data = Quote(Convert.ToString(v)); break;
                }
                sb.Append((n.Length == 0 ? "@" : Quote(n)) + "=" + data + "\r\n");
            }
            foreach (var s in k.GetSubKeyNames())
                using (var sk = k.OpenSubKey(s)) Export(sk, path + "\\" + s, sb);
        }
        static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ",").ToLowerInvariant(); }

        // schtasks /query /fo csv /v /nh, schtasks /delete /tn NAME /f
        static int Tasks(string[] a) {
            string store = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "schtasks.txt");
            var tasks = new List<string>(File.Exists(store) ? File.ReadAllLines(store) : new string[0]);
            tasks.RemoveAll(t => t.IndexOf('|') < 0);
            if (a[0].ToLowerInvariant() == "/query") {
                foreach (var t in tasks) {
                    string[] f = t.Split(new char[] { '|' }, 2);
                    Console.WriteLine("\"" + String.Join("\",\"", Environment.MachineName, f[0], "N/A", "Ready", "Interactive/Background", "N/A", "0", "N/A", f[1]) + "\"");
                }
                return 0;
            }
            string tn = Arg(a, "/tn");
            if (tasks.RemoveAll(t => t.Split('|')[0].Trim('\\').Equals(tn.Trim('\\'), StringComparison.OrdinalIgnoreCase)) == 0) {
                Console.WriteLine("ERROR: The system cannot find the file specified.");
                return 1;
            }
            File.WriteAllLines(store, tasks);
            Console.WriteLine("SUCCESS: The scheduled task \"" + tn + "\" was successfully deleted.");
            return 0;
        }

        static string Arg(string[] a, string flag) {
            for (int i = 0; i + 1 < a.Length; i++) if (a[i].Equals(flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return "";
        }
    }
}
