/*
 * The weekly automatic clean: a Task Scheduler task (made through schtasks.exe) starts a copy of
 * this program with /autoclean. The chosen day, hour and target names are kept in autoclean.txt
 * and the last run in lastrun.txt, both in the per-user data folder that License also uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace LaptopCleaner
{
    /// <summary>
    /// Keeps a weekly schedule in two places that must agree: the settings file with day, hour and
    /// target names, and a Task Scheduler task that runs the copy with /autoclean. GetSchedule
    /// reports a schedule only when both exist.
    /// </summary>
    static class AutoClean
    {
        const string OldName = "TordaRia", TaskSuffix = " Weekly Clean";
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORTATIA PC Cleaner"); } }
        static string TaskName { get { return "DORTATIA PC Cleaner" + TaskSuffix; } }
        static string SettingsFile { get { return Path.Combine(Dir, "autoclean.txt"); } }
        static string LastRunFile { get { return Path.Combine(Dir, "lastrun.txt"); } }
        /// <summary>
        /// The task runs this copy, not the launched executable, so moving or removing that file
        /// does not break the task.
        /// </summary>
        static string CopyPath { get { return Path.Combine(Dir, "LaptopCleaner.exe"); } }

        /// <summary>
        /// Runs schtasks.exe with the given arguments; returns null when it exits with 0, otherwise
        /// its output or the reason it could not start.
        /// </summary>
        static string Tasks(string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(psi))
                {
                    string err = p.StandardError.ReadToEnd(), output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Callers treat null as success, so every non-zero exit must give a non-null
                    // string.
                    if (p.ExitCode == 0) return null;
                    string text = (err + output).Trim();
                    return text.Length > 0 ? text : "schtasks exit code " + p.ExitCode;
                }
            }
            catch (Exception ex) { return "Task Scheduler could not start: " + ex.Message; }
        }

        /// <summary>
        /// Any failure, even schtasks not starting, counts as absent.
        /// </summary>
        static bool TaskExists(string name) { return Tasks("/Query /TN \"" + name + "\"") == null; }

        // Line 1 holds "day hour", each further line one target name.
        static bool ReadSettings(out DayOfWeek day, out int hour, out List<string> names)
        {
            // The out values keep these defaults when reading fails: no file, an empty file, a bad
            // day name or a bad hour.
            day = DayOfWeek.Sunday; hour = 12; names = new List<string>();
            try
            {
                string[] lines = File.ReadAllLines(SettingsFile);
                string[] dh = lines[0].Split(' ');
                day = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), dh[0]); hour = int.Parse(dh[1]);
                names = lines.Skip(1).Where(l => l.Length > 0).ToList();
                return true;
            }
            catch { return false; }
        }

        static void WriteSettings(DayOfWeek day, int hour, List<string> names)
        {
            Directory.CreateDirectory(Dir);
            // Writes a line such as "Friday 18", using the enum name that Enum.Parse in
            // ReadSettings reads back.
            File.WriteAllLines(SettingsFile, new[] { day + " " + hour }.Concat(names));
        }

        public static void SaveTargets(List<string> names)
        {
            DayOfWeek day; int hour; List<string> old;
            // The result is ignored, so with no readable settings the names are saved with Sunday
            // and 12.
            ReadSettings(out day, out hour, out old);
            try { WriteSettings(day, hour, names); } catch { }
        }

        public static bool GetSchedule(out DayOfWeek day, out int hour)
        {
            List<string> names;
            // Settings without a task, as after Unschedule, give false even though day and hour
            // were read.
            return ReadSettings(out day, out hour, out names) && TaskExists(TaskName);
        }

        // The Recycle Bin and Administrator-only items are never cleaned automatically.
        public static bool Allowed(CleanTarget t) { return !t.RecycleBin && !t.Admin; }

        public static void InstallCopy()
        {
            string self = Assembly.GetExecutingAssembly().Location;
            // When the task runs the copy, both paths are the same file and the copy step is
            // skipped.
            if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(CopyPath), StringComparison.OrdinalIgnoreCase)) return;
            Directory.CreateDirectory(Dir);
            File.Copy(self, CopyPath, true);
        }

        public static string Schedule(DayOfWeek day, int hour, List<string> names)
        {
            try { InstallCopy(); WriteSettings(day, hour, names); }
            catch (Exception ex) { return ex.Message; }
            // Wednesday and 7 give /D WED /ST 07:00. /TR wraps the copy path in escaped quotes so
            // a path with spaces stays one argument, and /F replaces a task of the same name.
            return Tasks("/Create /F /TN \"" + TaskName + "\" /SC WEEKLY /D " + day.ToString().Substring(0, 3).ToUpperInvariant()
                + " /ST " + hour.ToString("00") + ":00 /TR \"\\\"" + CopyPath + "\\\" /autoclean\"");
        }

        public static string Unschedule()
        {
            // With no task the result is null, so unscheduling twice is not an error.
            return TaskExists(TaskName) ? Tasks("/Delete /F /TN \"" + TaskName + "\"") : null;
        }

        public static DateTime NextRun(DayOfWeek day, int hour)
        {
            DateTime now = DateTime.Now;
            // This counts the days ahead to the weekday, 0 to 6. On a Tuesday at 10:00, Thursday
            // and 9 give (4 - 2 + 7) % 7 = 2, so the result is Thursday 09:00.
            DateTime d = now.Date.AddHours(hour).AddDays(((int)day - (int)now.DayOfWeek + 7) % 7);
            // A time today that has already passed, or is exactly now, moves a week on.
            return d > now ? d : d.AddDays(7);
        }

        public static bool LastRun(out DateTime when, out long freed)
        {
            when = DateTime.MinValue; freed = 0;
            try
            {
                // Reads "ticks bytes" in the form Run writes; a missing or malformed file gives
                // false.
                string[] p = File.ReadAllText(LastRunFile).Trim().Split(' ');
                when = new DateTime(long.Parse(p[0])); freed = long.Parse(p[1]);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The unattended clean started by the task. A Pro feature: without a licence nothing is
        /// cleaned.
        /// </summary>
        public static void Run()
        {
            License.Load();
            // Without Pro the run ends with no clean, no last-run record and no notice.
            if (!License.IsPro) return;
            DayOfWeek day; int hour; List<string> names;
            if (!ReadSettings(out day, out hour, out names)) return;
            // CleanOne adds into acc; acc[0] is the byte total that is recorded and shown below.
            long[] acc = new long[2];
            foreach (CleanTarget t in Targets.Build())
                if (names.Contains(t.Name) && Allowed(t)) CleanPage.CleanOne(t, acc);
            try { File.WriteAllText(LastRunFile, DateTime.Now.Ticks + " " + acc[0]); } catch { }
            using (NotifyIcon tip = new NotifyIcon { Icon = SystemIcons.Information, Visible = true })
            {
                tip.ShowBalloonTip(5000, "DORTATIA PC Cleaner", "Weekly clean-up freed " + Util.Size(acc[0]) + ".", ToolTipIcon.Info);
                // Pumps messages for about five seconds (50 × 100 ms) so the balloon can appear
                // before the icon is disposed.
                for (int i = 0; i < 50; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Moves the data kept under the old name into the current folder, once, and re-creates an
        /// old weekly task under the current name.
        /// </summary>
        public static void MigrateFromOldName()
        {
            string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), OldName);
            if (!Directory.Exists(old)) return;
            try
            {
                Directory.CreateDirectory(Dir);
                foreach (string f in Directory.GetFiles(old))
                {
                    string to = Path.Combine(Dir, Path.GetFileName(f));
                    if (File.Exists(to)) File.Delete(f); else File.Move(f, to);
                }
                // Once the folder is gone, the Exists check returns early on later calls, so the
                // move happens once. If a step throws, the rest is skipped and retried on the next
                // call.
                Directory.Delete(old, true);
            }
            catch { }
            if (!TaskExists(OldName + TaskSuffix)) return;
            DayOfWeek day; int hour; List<string> names;
            // The old task is deleted only after Schedule has created the new one, so a failed
            // re-creation leaves the old task in place.
            if (ReadSettings(out day, out hour, out names) && Schedule(day, hour, names) == null) Tasks("/Delete /F /TN \"" + OldName + TaskSuffix + "\"");
        }
    }
}
