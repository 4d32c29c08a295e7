/*
 * Flags suspicious files by name, extension, location and content, and runs Microsoft Defender's
 * command-line scanner on paths. Both kinds of result go as Finding objects into a list the caller
 * supplies. Heuristics.Scan walks a ScanLoc and passes each file, with the location's Context, to
 * Check, which returns at most one Finding per file. DriveRoots separately looks for autorun.inf
 * at the root of each ready drive. Defender.Scan runs MpCmdRun, collects its output and hands it
 * to Parse, which turns Threat and file lines into rank-3 findings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace LaptopCleaner
{
    /// <summary>
    /// One result. Level is set by this code to "High", "Medium" or "THREAT", and Path is the file
    /// the finding refers to.
    /// </summary>
    class Finding
    {
        public string Level;
        public string Problem;
        public string Path;
        public int Rank; // 1 suspicious, 2 strong, 3 confirmed by Defender
    }

    /// <summary>
    /// A place to scan. Check compares Context against tags such as "startup" or "downloads", and
    /// both flags default to true.
    /// </summary>
    class ScanLoc
    {
        public string Path;
        public string Context;
        public bool Recursive = true;
        public bool Defender = true;
        public ScanLoc(string p, string c) { Path=p; Context=c; }
    }

    static class Heuristics
    {
        // double extension with masking whitespace: "invoice.pdf .vbs"
        static readonly Regex DoubleExt = new Regex(
            @"\.(pdf|docx?|xlsx?|pptx?|txt|rtf|jpe?g|png|gif|bmp|mp3|mp4|avi|mkv|mov|zip|rar|7z)[\s_]*\.(exe|scr|pif|com|bat|cmd|vbs|vbe|js|jse|wsf|hta|cpl|lnk|msi)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Extensions treated as runnable code by the startup, AppData and personal-folder rules.
        /// </summary>
        static readonly HashSet<string> Exec = new HashSet<string>
        { ".exe", ".scr", ".pif", ".com", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh",
          ".hta", ".ps1", ".msi", ".jar", ".cpl", ".dll" };

        static readonly HashSet<string> Scripts = new HashSet<string>
        { ".vbs", ".vbe", ".jse", ".wsf", ".wsh", ".hta", ".scr", ".pif" };

        static readonly HashSet<string> DocLike = new HashSet<string>
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".pdf", ".doc", ".docx", ".xls", ".xlsx",
          ".ppt", ".pptx", ".txt", ".mp3", ".mp4", ".avi", ".mkv", ".mov", ".wav" };

        static Finding F(string level, int rank, string problem, string path)
        {
            return new Finding { Level = level, Rank = rank, Problem = problem, Path = path };
        }

        /// <summary>
        /// Reads only the first two bytes. Any open or read failure returns false, so a file that
        /// cannot be read is never flagged by this rule.
        /// </summary>
        static bool StartsWithMZ(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(Native.IoPath(path), FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    return fs.ReadByte() == 'M' && fs.ReadByte() == 'Z';
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Rules run in order and the first match wins, so name tricks outrank location rules:
        /// "invoice.pdf .vbs" in the startup folder is reported as a High fake double extension,
        /// not a Medium startup item. Returns null when no rule matches.
        /// </summary>
        public static Finding Check(FileEntry f, string context)
        {
            string name = f.Name, ext = Util.Ext(name);

            // U+202E is the right-to-left override character, which makes the end of a name
            // display reversed.
            if (name.IndexOf('\u202E') >= 0)
                return F("High", 2, "Reversed file name trick - hides the real file type", f.Path);

            if (DoubleExt.IsMatch(name))
                return F("High", 2, "Fake double extension - looks like a document but is a program", f.Path);

            if (context == "startup" && Exec.Contains(ext))
                return F("Medium", 1, "Program/script that starts automatically with Windows - remove if you don't recognise it", f.Path);

            if (context == "appdata-root" && Exec.Contains(ext))
                return F("Medium", 1, "Program placed loose in AppData - a common malware hiding spot", f.Path);

            if ((context == "downloads" || context == "temp" || context == "desktop") && Scripts.Contains(ext))
                return F("Medium", 1, "Script file type often used to spread malware", f.Path);

            // Both the Hidden and the System bits must be set; either one alone does not count.
            if ((context == "downloads" || context == "desktop") && Exec.Contains(ext) &&
                (f.Attr & (uint)FileAttributes.Hidden) != 0 && (f.Attr & (uint)FileAttributes.System) != 0)
                return F("Medium", 1, "Hidden system-flagged program in a personal folder", f.Path);

            // Size must be at least 64 bytes and below 200 MiB (209,715,200 bytes), and cloud-only
            // placeholders are skipped before any read. A "photo.jpg" whose first two bytes are MZ
            // gives "Windows program disguised as a JPG file".
            if (DocLike.Contains(ext) && f.Size >= 64 && f.Size < 200L * 1024 * 1024 &&
                !Native.IsCloudOnly(f.Attr) && StartsWithMZ(f.Path))
                return F("High", 2, "Windows program disguised as a " + ext.TrimStart('.').ToUpper() + " file", f.Path);

            return null;
        }

        /// <summary>
        /// Non-recursive locations list only top-level files and return without calling counter.
        /// Recursive ones use Native.Walk, skip this program's own executable and report progress.
        /// </summary>
        public static void Scan(ScanLoc loc, List<Finding> res, CancellationToken ct, Action<long> counter)
        {
            if (!Directory.Exists(loc.Path)) return;
            string self = Application.ExecutablePath;
            long n = 0;

            if (!loc.Recursive)
            {
                try
                {
                    foreach (string file in Directory.EnumerateFiles(loc.Path))
                    {
                        if (ct.IsCancellationRequested) break;
                        // An error on one file is swallowed so the loop goes on; the outer catch
                        // covers the enumeration itself failing.
                        try
                        {
                            FileInfo fi = new FileInfo(file);
                            FileEntry fe = new FileEntry { Path = file, Size = fi.Length, Attr = (uint)fi.Attributes, Modified = fi.LastWriteTime };
                            Finding fnd = Check(fe, loc.Context);
                            if (fnd != null) res.Add(fnd);
                        }
                        catch { }
                    }
                }
                catch { }
                return;
            }

            Native.Walk(loc.Path, null, f =>
            {
                if (String.Equals(f.Path, self, StringComparison.OrdinalIgnoreCase)) return;
                Finding fnd = Check(f, loc.Context);
                // Adds under a lock on res, the same lock Defender.Parse takes when it adds.
                if (fnd != null) lock (res) res.Add(fnd);
                // Progress goes out every 500 files, then once more with the total: 1,234 files
                // give 500, 1000 and 1234.
                if (++n % 500 == 0) counter(n);
            }, ct);
            counter(n);
        }

        public static void DriveRoots(List<Finding> res)
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready are skipped, and an error on one drive does not
                    // stop the others from being checked.
                    if (!d.IsReady) continue;
                    string p = Path.Combine(d.RootDirectory.FullName, "autorun.inf");
                    if (File.Exists(p))
                        res.Add(F("Medium", 1, "autorun.inf on drive " + d.Name + " - used by USB worms to run automatically", p));
                }
                catch { }
            }
        }
    }

    static class Defender
    {
        /// <summary>
        /// Returns null when MpCmdRun.exe is absent. ProgramW6432 points at the 64-bit Program
        /// Files even from a 32-bit process; the special-folder fallback covers the case where it
        /// is unset.
        /// </summary>
        public static string Exe
        {
            get
            {
                string pf = Environment.GetEnvironmentVariable("ProgramW6432");
                if (String.IsNullOrEmpty(pf)) pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string p = Path.Combine(pf, @"Windows Defender\MpCmdRun.exe");
                return File.Exists(p) ? p : null;
            }
        }

        // Returns an error string, or null on success; fills res[] with THREAT items
        public static string Scan(string path, List<Finding> res, CancellationToken ct)
        {
            string exe = Exe;
            if (exe == null) return "Microsoft Defender is not available on this PC.";
            // A trailing backslash would escape the closing quote under Windows argument parsing,
            // so it is doubled: "D:\" becomes "D:\\".
            string p = path.EndsWith("\\") ? path + "\\" : path;
            ProcessStartInfo psi = new ProcessStartInfo(exe,
                "-Scan -ScanType 3 -File \"" + p + "\" -DisableRemediation")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            StringBuilder sb = new StringBuilder();
            try
            {
                using (Process pr = new Process { StartInfo = psi })
                {
                    pr.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    pr.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    pr.Start();
                    pr.BeginOutputReadLine();
                    pr.BeginErrorReadLine();
                    // Polls every 400 ms so cancellation is noticed. A cancelled scan kills the
                    // process and returns null without parsing anything.
                    while (!pr.WaitForExit(400))
                    {
                        if (ct.IsCancellationRequested) { try { pr.Kill(); } catch { } return null; }
                    }
                    // The untimed wait also lets the asynchronous output readers finish, so sb
                    // holds every line before it is read.
                    pr.WaitForExit();
                    string output;
                    lock (sb) output = sb.ToString();
                    Parse(output, res);
                    // Output is parsed before the exit code is checked, so threats are kept even
                    // when an error is returned. Exit codes 0 and 2 both count as success.
                    if (pr.ExitCode != 0 && pr.ExitCode != 2)
                    {
                        // The error detail is the last non-blank output line, falling back to the
                        // exit code.
                        string detail = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
                        return "Microsoft Defender could not scan (" + (detail ?? ("code " + pr.ExitCode)) +
                               "). If you use another antivirus, run its scan instead.";
                    }
                }
            }
            catch (Exception ex) { return "Microsoft Defender could not start: " + ex.Message; }
            return null;
        }

        /// <summary>
        /// Works as a small state machine: a Threat line sets the current threat name, and each
        /// later file or containerfile line is reported under it until the next Threat line. File
        /// lines before any Threat line are ignored.
        /// </summary>
        static void Parse(string output, List<Finding> res)
        {
            string threat = null;
            foreach (string raw in output.Split('\n'))
            {
                string l = raw.TrimEnd('\r');
                Match t = Regex.Match(l, @"^\s*Threat\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (t.Success) { threat = t.Groups[1].Value.Trim(); continue; }
                Match fm = Regex.Match(l, @"^\s*(?:file|containerfile)\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (fm.Success && threat != null)
                {
                    string fp = fm.Groups[1].Value.Trim();
                    // Archive members appear as container->member, and only the container part is
                    // kept: "C:\a.zip->b.exe" becomes "C:\a.zip". A "->" at position 0 is left
                    // alone.
                    int ai = fp.IndexOf("->");
                    if (ai > 0) fp = fp.Substring(0, ai);
                    lock (res) res.Add(new Finding { Level = "THREAT", Rank = 3, Problem = "Malware detected by Microsoft Defender: " + threat, Path = fp });
                }
            }
        }
    }
}
