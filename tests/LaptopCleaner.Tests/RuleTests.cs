// The rules and error paths the jobs rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LaptopCleaner;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Runs before each test, just as in JobTests.
    /// </summary>
    public RuleTests() { Env.Dir("start"); }

    [Fact]
    public void Heuristics_FlagTrickFilesByPlaceAndContent()
    {
        string dir = Env.Dir("heur");
        // Builds a FileEntry from a real file's path, size and attributes, then asks Heuristics
        // for a finding under the given context.
        Func<string, string, Finding> check = (name, context) =>
        {
            string p = Path.Combine(dir, name);
            return Heuristics.Check(new FileEntry { Path = p, Size = new FileInfo(p).Length, Attr = (uint)File.GetAttributes(p) }, context);
        };
        File.WriteAllText(Path.Combine(dir, "invoice.pdf .exe"), "x");
        // A file named .jpg whose content begins with "MZ" should be reported as a disguised
        // program.
        File.WriteAllText(Path.Combine(dir, "photo.jpg"), "MZ" + new string('\0', 100));
        // WriteAllText saves this text as UTF-8, so the content is non-ASCII bytes that do not
        // begin with "MZ", and the file is not flagged.
        File.WriteAllText(Path.Combine(dir, "real.jpg"), new string('\u00ff', 100));
        File.WriteAllText(Path.Combine(dir, "run.vbs"), "x");
        File.WriteAllText(Path.Combine(dir, "tool.exe"), "x");
        Assert.Equal(2, check("invoice.pdf .exe", "general").Rank);
        Assert.Equal("Windows program disguised as a JPG file", check("photo.jpg", "general").Problem);
        Assert.Null(check("real.jpg", "downloads"));
        // The same file can pass or fail depending on context: run.vbs is flagged in downloads but
        // not in general, and tool.exe is flagged in startup but not in downloads.
        Assert.NotNull(check("run.vbs", "downloads"));
        Assert.Null(check("run.vbs", "general"));
        Assert.NotNull(check("tool.exe", "startup"));
        Assert.Null(check("tool.exe", "downloads"));
    }

    [Fact]
    public void Walk_SkipsRefusedFolders_AndStopsWhenCancelled()
    {
        string dir = Env.Dir("walk");
        Env.File(dir, "top.txt", 10);
        Env.File(dir, Path.Combine("keep", "a.txt"), 10);
        Env.File(dir, Path.Combine("skip", "b.txt"), 10);
        List<string> seen = new List<string>();
        // The folder filter receives the full path and the name, and it rejects "skip", so b.txt
        // is never visited.
        Native.Walk(dir, (full, name) => name != "skip", f => seen.Add(f.Name), CancellationToken.None);
        Assert.Equal(new[] { "a.txt", "top.txt" }, seen.OrderBy(x => x));
        CancellationTokenSource cts = new CancellationTokenSource();
        seen.Clear();
        // A null filter enters every folder, but cancelling inside the first callback stops the
        // walk after one file.
        Native.Walk(dir, null, f => { seen.Add(f.Name); cts.Cancel(); }, cts.Token);
        Assert.Single(seen);
    }

    [Fact]
    public void AutoClean_NextRunIsAlwaysAhead_AndSkipsBinAndAdminTargets()
    {
        DateTime now = DateTime.Now;
        // Example: at Tuesday 14:30, the hour-23 run is Tuesday 23:00 that same day. The hour-0
        // run has already passed today, so it becomes next Tuesday 00:00.
        DateTime later = AutoClean.NextRun(now.DayOfWeek, 23), earlier = AutoClean.NextRun(now.DayOfWeek, 0);
        Assert.Equal(now.Hour < 23 ? now.Date.AddHours(23) : now.Date.AddDays(7).AddHours(23), later);
        Assert.Equal(now.Date.AddDays(7), earlier);
        // Tomorrow's weekday at 5 always comes out as tomorrow 05:00.
        Assert.Equal(now.Date.AddDays(1).AddHours(5), AutoClean.NextRun(now.AddDays(1).DayOfWeek, 5));
        Assert.True(AutoClean.Allowed(new CleanTarget { Name = "Temporary files" }));
        // Targets for the Recycle Bin or for admin-only folders are never allowed in an automatic
        // clean.
        Assert.False(AutoClean.Allowed(new CleanTarget { Name = "Recycle Bin", RecycleBin = true }));
        Assert.False(AutoClean.Allowed(new CleanTarget { Name = "Windows Update cache", Admin = true }));
    }

    [Fact]
    public void Schedule_ReturnsTaskSchedulerError_AndSetsNothing()
    {
        string file = Environment.GetEnvironmentVariable("SCHTASKS_FILE");
        // Pointing SCHTASKS_FILE at a folder makes writing the task fail.
        Environment.SetEnvironmentVariable("SCHTASKS_FILE", Env.Dir("notafile"));
        try
        {
            Assert.NotNull(AutoClean.Schedule(DayOfWeek.Friday, 9, new List<string>()));
            // After a failure, no schedule may be reported.
            Assert.False(AutoClean.GetSchedule(out DayOfWeek day, out int hour));
        }
        finally { Environment.SetEnvironmentVariable("SCHTASKS_FILE", file); }
    }

    [Fact]
    public void MigrateFromOldName_MovesOldDataOnce_KeepingNewerFiles()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string old = Path.Combine(local, "TordaRia"), now = Path.Combine(local, "DORTATIA PC Cleaner");
        File.WriteAllText(Env.File(old, "autoclean.txt", 0), "Tuesday 7\nTemporary files");
        File.WriteAllText(Env.File(old, "kept.txt", 0), "old");
        File.WriteAllText(Env.File(now, "kept.txt", 0), "new");
        // Removes autoclean.txt from the new folder, so that its presence afterwards can only come
        // from the move.
        File.Delete(Path.Combine(now, "autoclean.txt"));
        try
        {
            AutoClean.MigrateFromOldName();
            Assert.False(Directory.Exists(old));
            // A file that already exists in the new folder is kept, and the old folder's copy does
            // not overwrite it.
            Assert.Equal("new", File.ReadAllText(Path.Combine(now, "kept.txt")));
            Assert.Equal("Tuesday 7\nTemporary files", File.ReadAllText(Path.Combine(now, "autoclean.txt")));
        }
        finally { File.Delete(Path.Combine(now, "autoclean.txt")); File.Delete(Path.Combine(now, "kept.txt")); }
    }

    [Fact]
    public void Restore_OntoATakenPath_UsesARestoredName()
    {
        string dir = Env.Dir("q2");
        string p = Env.File(dir, "setup.exe", 100);
        Assert.Null(Quarantine.Add(p, "test"));
        // A new 50-byte file takes the original path while the 100-byte file sits in quarantine.
        Env.File(dir, "setup.exe", 50);
        QItem q = Quarantine.List().Single(i => i.OriginalPath == p);
        // Restore does not overwrite the new file. It adds " (restored)" before the extension
        // instead.
        Assert.Equal(Path.Combine(dir, "setup (restored).exe"), Quarantine.Restore(q));
        Assert.Equal(100, new FileInfo(Path.Combine(dir, "setup (restored).exe")).Length);
        Assert.Equal(50, new FileInfo(p).Length);
    }

    [Fact]
    public void Quarantine_OnAFullDisk_KeepsTheOriginal_AndReturnsAnError()
    {
        // The quarantine folder lies on a 64 KiB tmpfs that the scrambled copy of a 64 KiB file
        // fills, so writing the .info file fails.
        string full = Env.Dir("full"), dir = Env.Dir("q3");
        // A 65536-byte file exactly matches the 64 KiB size of the mount.
        string p = Env.File(dir, "big.exe", 65536);
        System.Diagnostics.Process mount = System.Diagnostics.Process.Start("mount", "-t tmpfs -o size=64k tmpfs " + full);
        mount.WaitForExit();
        // Mounting needs rights that the test cannot give itself, and a nonzero exit code fails
        // the test here.
        Assert.Equal(0, mount.ExitCode);
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", full);
            // Both variables are pointed at the small mount, so that the quarantine folder ends up
            // on it.
            Environment.SetEnvironmentVariable("LOCALAPPDATA", full);
            Assert.NotNull(Quarantine.Add(p, "test"));
            Assert.True(File.Exists(p));
            // Nothing may be left on the mount, including the partial copy.
            Assert.Empty(Directory.GetFiles(full, "*", SearchOption.AllDirectories));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", data);
            // Unmounts the folder even when an assertion has failed.
            System.Diagnostics.Process.Start("umount", full).WaitForExit();
        }
    }
}
