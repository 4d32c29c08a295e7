/*
 * Collects the programs that start with Windows from three Run registry keys and from the per-user
 * and all-users Startup folders, and turns each entry into a StartupItem. Each item records where
 * its on/off flag lives: the hive, the StartupApproved subkey (Run, Run32 or StartupFolder) and
 * the value name. Finish fills in the enabled state, the missing flag and version details from the
 * resolved program. SetEnabled writes the flag under StartupApproved; RemoveEntry deletes the Run
 * value or sends the Startup-folder file to the Recycle Bin, then clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace LaptopCleaner
{
    /// <summary>A program that starts with Windows - one row in the Startup screen.</summary>
    internal class StartupItem
    {
        public string Name;            // friendly name shown to the user
        public string Description;     // what the file says it is (e.g. "Windows Task Manager")
        public string Command;         // the raw start-up command
        public string ExePath;         // the program it runs, when we can work it out
        public string Publisher;
        public string Where;           // where it starts up from, shown to the user
        /// <summary>
        /// The hive used both for the Run key and for the matching StartupApproved key.
        /// </summary>
        public RegistryKey Root;       // CurrentUser or LocalMachine
        public string RunKey;          // registry key holding it (Run items)
        public string LnkPath;         // shortcut file (Startup folder items)
        /// <summary>
        /// For Run items the approved value name equals the Run value name; for folder items it is
        /// the file name with its extension.
        /// </summary>
        public string ApprovedSub;     // StartupApproved key behind the on/off switch
        public string ApprovedValue;
        public bool Enabled;
        public bool Missing;           // it points at a program that no longer exists
        public bool Machine;           // affects every user of the PC
    }

    /// <summary>
    /// Reads what starts with Windows, and can switch each entry on or off, or remove it.
    ///
    /// HOW ON/OFF WORKS: switching off never deletes a start-up entry - Windows looks
    /// it up in a second registry spot (StartupApproved) and skips it if disabled.
    /// So switching off is harmless and reversible.
    /// The program's own files are never touched.
    /// </summary>
    internal static class StartupData
    {
        const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The trailing backslash lets ApprovedSub be appended directly, e.g.
        /// ...\StartupApproved\Run32.
        /// </summary>
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public static List<StartupItem> Load()
        {
            var list = new List<StartupItem>();
            ReadRun(list, Registry.CurrentUser, RunPath, "Run", "Registry (this user)", false);
            ReadRun(list, Registry.LocalMachine, RunPath, "Run", "Registry (all users)", true);
            // Flags for the 32-bit Run key live under the Run32 subkey rather than Run.
            ReadRun(list, Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", "Registry (all users, 32-bit)", true);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), Registry.CurrentUser, "Startup folder (this user)", false);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Registry.LocalMachine, "Startup folder (all users)", true);
            // Enabled items first, then alphabetical by name, ignoring case.
            return list.OrderByDescending(i => i.Enabled).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static void ReadRun(List<StartupItem> list, RegistryKey root, string path, string approvedSub, string where, bool machine)
        {
            // Any error stops reading this source; items already added from it stay, because each
            // one is added as it is read.
            try
            {
                using (var key = root.OpenSubKey(path))
                {
                    if (key == null) return;
                    foreach (var name in key.GetValueNames())
                    {
                        // The unnamed default value of the key is skipped.
                        if (string.IsNullOrEmpty(name)) continue;
                        var it = new StartupItem
                        {
                            Name = name,
                            Command = Convert.ToString(key.GetValue(name)),
                            Where = where,
                            Root = root, RunKey = path, ApprovedSub = approvedSub, ApprovedValue = name, Machine = machine
                        };
                        it.ExePath = ExeFromCommand(it.Command);
                        Finish(it);
                        list.Add(it);
                    }
                }
            }
            catch { }
        }

        static void ReadFolder(List<StartupItem> list, string dir, RegistryKey root, string where, bool machine)
        {
            // A missing or unknown folder adds nothing.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                foreach (var file in Directory.GetFiles(dir))
                {
                    string fname = Path.GetFileName(file);
                    // desktop.ini only holds folder settings and is not a start-up program.
                    if (fname.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    var it = new StartupItem
                    {
                        Name = Path.GetFileNameWithoutExtension(file),
                        Where = where,
                        Root = root, LnkPath = file, ApprovedSub = "StartupFolder", ApprovedValue = fname, Machine = machine
                    };
                    // Shortcuts are resolved to their target and arguments; any other file is
                    // treated as the program itself.
                    if (Util.Ext(file) == ".lnk")
                    {
                        it.ExePath = ResolveLnk(file, out string args);
                        // If the target cannot be resolved, the command is the shortcut path
                        // itself; otherwise it is the quoted target plus any arguments, e.g.
                        // "C:\App\a.exe" /min.
                        it.Command = (string.IsNullOrEmpty(it.ExePath) ? file : "\"" + it.ExePath + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args));
                        // An empty target becomes null, so Finish neither checks it on disk nor
                        // marks the item missing.
                        if (string.IsNullOrEmpty(it.ExePath)) it.ExePath = null;
                    }
                    else { it.ExePath = file; it.Command = file; }
                    Finish(it);
                    list.Add(it);
                }
            }
            catch { }
        }

        /// <summary>
        /// Missing is true only when a program path was worked out and does not exist; an item
        /// without a resolvable path is neither missing nor described. If version info fails,
        /// Publisher and Description stay null.
        /// </summary>
        static void Finish(StartupItem it)
        {
            it.Enabled = IsEnabled(it);
            it.Missing = it.ExePath != null && !File.Exists(it.ExePath);
            if (it.ExePath != null && !it.Missing)
            {
                try
                {
                    var vi = FileVersionInfo.GetVersionInfo(it.ExePath);
                    it.Publisher = (vi.CompanyName ?? "").Trim();
                    it.Description = (vi.FileDescription ?? "").Trim();
                }
                catch { }
            }
        }

        /// <summary>Work out the .exe a start-up command runs.</summary>
        public static string ExeFromCommand(string cmd)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(cmd)) return null;
                // Environment variables are expanded first, so a command like %windir%\x.exe
                // yields a rooted path.
                cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
                string exe;
                // A quoted command takes the text inside its first pair of quotes, e.g.
                // "C:\Program Files\A\a.exe" -x gives C:\Program Files\A\a.exe; with no closing
                // quote, the whole command with its quotes trimmed is used.
                if (cmd.StartsWith("\""))
                {
                    int e = cmd.IndexOf('"', 1);
                    exe = e > 0 ? cmd.Substring(1, e - 1) : cmd.Trim('"');
                }
                else
                {
                    // An unquoted command is cut just after its first ".exe", which keeps paths
                    // with spaces together; if there is no ".exe", or it is at position 0, the
                    // first space-separated word is used.
                    int i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    exe = i > 0 ? cmd.Substring(0, i + 4) : cmd.Split(' ')[0];
                }
                // A bare name such as "ctfmon" is looked up in the system folder and then the
                // Windows folder, both as given and with ".exe" added; if none exists the result
                // is null.
                if (!Path.IsPathRooted(exe))
                {
                    foreach (var dir in new[] { Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows) })
                    {
                        string full = Path.Combine(dir, exe);
                        if (File.Exists(full)) return full;
                        if (File.Exists(full + ".exe")) return full + ".exe";
                    }
                    return null;
                }
                // Rooted paths are returned without an existence check; Finish does that.
                return exe;
            }
            catch { return null; }
        }

        /// <summary>Find a shortcut's target with the built-in WScript.Shell COM object.</summary>
        static string ResolveLnk(string lnk, out string args)
        {
            // args is set first, so it is defined on every exit, failures included.
            args = null;
            object shell = null, shortcut = null;
            try
            {
                // The shell object is created from its ProgID and called through InvokeMember, so
                // no interop assembly is needed; CreateShortcut on an existing .lnk path loads
                // that shortcut's properties.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                shell = Activator.CreateInstance(t);
                shortcut = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                var st = shortcut.GetType();
                args = (string)st.InvokeMember("Arguments", System.Reflection.BindingFlags.GetProperty, null, shortcut, null);
                return (string)st.InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, shortcut, null);
            }
            catch { return null; }
            finally
            {
                // Released in finally, so both objects are freed on success and on failure.
                if (shortcut != null) Marshal.ReleaseComObject(shortcut);
                if (shell != null) Marshal.ReleaseComObject(shell);
            }
        }

        static bool IsEnabled(StartupItem it)
        {
            try
            {
                // Reads this item's value under StartupApproved\ApprovedSub in the item's own
                // hive; e.g. a first byte of 03 gives 03 & 01 = 1 (disabled), and 02 gives 0
                // (enabled). Any error counts as enabled.
                using (var key = it.Root.OpenSubKey(Approved + it.ApprovedSub))
                {
                    byte[] v = key == null ? null : key.GetValue(it.ApprovedValue) as byte[];
                    if (v == null || v.Length == 0) return true;   // no record = never switched off = enabled
                    return (v[0] & 0x01) == 0;                     // odd first byte = disabled
                }
            }
            catch { return true; }
        }

        public static void SetEnabled(StartupItem it, bool on)
        {
            // CreateSubKey opens or creates the subkey, so the first switch-off of an item creates
            // its record; unlike reading, registry errors here reach the caller.
            using (var key = it.Root.CreateSubKey(Approved + it.ApprovedSub))
            {
                // The first byte holds the state; when switching off, bytes 4 to 11 hold the
                // current time as a FILETIME, and when switching on they stay zero.
                var v = new byte[12];
                v[0] = (byte)(on ? 0x02 : 0x03);   // 02 = on, 03 = off
                if (!on) BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(v, 4);
                key.SetValue(it.ApprovedValue, v, RegistryValueKind.Binary);
            }
            // The in-memory flag changes only after the registry write has succeeded.
            it.Enabled = on;
        }

        /// <summary>Permanently remove the entry - off-switch record plus, for Run entries, the run key itself.</summary>
        public static void RemoveEntry(StartupItem it)
        {
            // The false argument means a value that is already gone is not an error; errors
            // removing the entry itself still reach the caller.
            if (it.RunKey != null)
            {
                using (var key = it.Root.OpenSubKey(it.RunKey, true))
                    if (key != null) key.DeleteValue(it.ApprovedValue, false);
            }
            else if (it.LnkPath != null && File.Exists(it.LnkPath))
                FileSystem.DeleteFile(it.LnkPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            // The StartupApproved record is cleared afterwards so no stale off flag remains;
            // failures in this step are ignored.
            try
            {
                using (var key = it.Root.OpenSubKey(Approved + it.ApprovedSub, true))
                    if (key != null) key.DeleteValue(it.ApprovedValue, false);
            }
            catch { }
        }
    }
}
