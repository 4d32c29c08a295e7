/*
 * Stand-in for Windows Task Scheduler's schtasks.exe, as AutoClean calls it:
 *   /Create /F /TN name /SC WEEKLY /D SUN /ST 12:00 /TR command
 *   /Query /TN name        /Delete /F /TN name
 * Tasks are kept one a line in a file (SCHTASKS_FILE, else schtasks.txt in the per-user data
 * folder); nothing is ever started. Exit code 0 on success, 1 with an ERROR line otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class SchTasks
{
    static string Arg(string[] args, string name)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    static int Fail(string why) { Console.Error.WriteLine("ERROR: " + why); return 1; }

    static int Main(string[] args)
    {
        string file = Environment.GetEnvironmentVariable("SCHTASKS_FILE");
        if (string.IsNullOrEmpty(file)) file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "schtasks.txt");
        List<string> tasks = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        string name = Arg(args, "/TN");
        if (name == null) return Fail("Invalid syntax. /TN is missing.");
        int at = tasks.FindIndex(t => t.Split('\t')[0].Equals(name, StringComparison.OrdinalIgnoreCase));
        string verb = args[0].ToUpperInvariant();
        if (verb == "/QUERY")
        {
            if (at < 0) return Fail("The system cannot find the file specified.");
            Console.WriteLine(tasks[at].Replace('\t', ' '));
            return 0;
        }
        if (verb == "/DELETE")
        {
            if (at < 0) return Fail("The system cannot find the file specified.");
            tasks.RemoveAt(at);
        }
        else if (verb == "/CREATE")
        {
            string sc = Arg(args, "/SC"), day = Arg(args, "/D"), time = Arg(args, "/ST"), run = Arg(args, "/TR");
            string[] days = { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
            TimeSpan ts;
            if (!string.Equals(sc, "WEEKLY", StringComparison.OrdinalIgnoreCase) || !days.Contains((day ?? "").ToUpperInvariant())
                || !TimeSpan.TryParse(time, out ts) || string.IsNullOrEmpty(run)) return Fail("Invalid syntax.");
            if (at >= 0 && Array.IndexOf(args, "/F") < 0) return Fail("The task already exists.");
            if (at >= 0) tasks.RemoveAt(at);
            tasks.Add(name + "\tWEEKLY\t" + day.ToUpperInvariant() + "\t" + time + "\t" + run);
        }
        else return Fail("Invalid argument " + args[0] + ".");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
        File.WriteAllLines(file, tasks);
        Console.WriteLine("SUCCESS: The operation completed.");
        return 0;
    }
}
