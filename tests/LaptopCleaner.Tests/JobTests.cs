// One test a job, through the program's own classes as MainForm and Program join them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LaptopCleaner;
using Microsoft.Win32;
using Xunit;

public class JobTests
{
    /// <summary>
    /// xUnit builds a new JobTests instance for every test, so this Env.Dir call runs once before
    /// each test.
    /// </summary>
    public JobTests() { Env.Dir("start"); }

    /// <summary>
    /// Brings the first tab page of type T to the front and gives it a fixed pause before handing
    /// it back. The condition never becomes true, so the whole 200 wait is spent, which lets the
    /// newly shown page finish loading.
    /// </summary>
    static TabPage Open<T>(MainForm f) where T : TabPage
    {
        TabControl tabs = Env.Find<TabControl>(f);
        TabPage page = tabs.TabPages.OfType<T>().First();
        tabs.SelectedTab = page;
        Env.Until(() => false, 200);
        return page;
    }

    /// <summary>
    /// Runs one scan from a tab page: it types the folder into the page's text box, clicks the
    /// named button, then waits for the scan to start and finish.
    /// </summary>
    static ListView Scan(TabPage page, string dir, string button)
    {
        Env.Find<TextBox>(page).Text = dir;
        Env.Button(page, button).PerformClick();
        // The button going grey shows the scan has started; this wait is bounded at 2000 because a
        // very fast scan may re-enable it before it is seen.
        Env.Until(() => Env.Button(page, button).Enabled == false, 2000);
        // Without the wait on the line above, this wait could return at once, before the scan had
        // begun, and the list would still be empty.
        Env.Until(() => Env.Button(page, button).Enabled);
        return Env.Find<ListView>(page);
    }

    [Fact]
    public void MainWindow_HasEveryTab_FreeSpace_FreeLicence_AndLicenceButton()
    {
        Env.Window(f =>
        {
            Assert.Equal("DORTATIA PC Cleaner", f.Text);
            Assert.Equal(new[] { "Clean Up", "Large Files", "Duplicates", "Photos", "Videos", "Security Scan", "Startup Apps" },
                Env.Find<TabControl>(f).TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.NotNull(Env.Find<Label>(f, l => l.Text.Contains(" free of ")));
            Assert.NotNull(Env.Find<Label>(f, l => l.Text == "Free version"));
            Assert.True(Env.AsksForLicence(() => Env.Button(f, "Licence...").PerformClick()));
        });
    }

    [Fact]
    public void FreeVersion_CleanNowAndWeeklyClean_AskForLicenceAndChangeNothing()
    {
        Env.Window(f =>
        {
            TabPage clean = Open<CleanPage>(f);
            Assert.True(Env.Until(() => Env.Button(clean, "Clean Now").Enabled));
            Assert.True(Env.AsksForLicence(() => Env.Button(clean, "Clean Now").PerformClick()));
            CheckBox weekly = Env.Find<CheckBox>(clean, c => c.Text.StartsWith("Clean automatically"));
            Assert.True(Env.AsksForLicence(() => weekly.Checked = true));
            Assert.False(weekly.Checked);
            // The scheduler file must be missing or empty, proving that the refused tick box did
            // not create a task.
            Assert.False(File.Exists(Environment.GetEnvironmentVariable("SCHTASKS_FILE")) && File.ReadAllText(Environment.GetEnvironmentVariable("SCHTASKS_FILE")).Length > 0);
        });
    }

    [Fact]
    public void CleanTarget_DeletesOldFiles_KeepsNewOnes_AndRemovesEmptiedFolders()
    {
        string dir = Env.Dir("junk");
        Env.File(dir, "a.tmp", 1000);
        Env.File(dir, Path.Combine("sub", "deep", "b.tmp"), 500);
        // fresh.tmp is written with a last argument of 0, unlike the other two files, and it is
        // the file that the one-hour SkipNewerThanHours limit keeps.
        string fresh = Env.File(dir, "fresh.tmp", 70, 0);
        CleanTarget t = new CleanTarget { Name = "Temporary files", SkipNewerThanHours = 1 };
        t.Dirs.Add(dir);
        long[] acc = new long[2];
        CleanPage.CleanOne(t, acc);
        // acc[0] collects the freed bytes: 1000 from a.tmp plus 500 from sub/deep/b.tmp gives
        // 1500.
        Assert.Equal(1500, acc[0]);
        Assert.Equal(0, acc[1]);
        // Only fresh.tmp may remain, so the emptied sub and deep folders must also be gone.
        Assert.Equal(new[] { fresh }, Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public void RecycleBinTarget_MeasuresAndEmptiesTheBin()
    {
        string bin = Path.Combine(Path.GetPathRoot(Env.Temp), "$Recycle.Bin", "S-1-5-21-test");
        // Takes the size and item count of the bin as it is now, because the bin may already hold
        // other items and later checks compare against these values.
        long before0 = Native.RecycleBinSize(out long n0);
        Env.File(bin, "$RAB12CD.txt", 4000);
        Env.File(bin, Path.Combine("$RFOLDER", "inside.txt"), 1000);
        Env.File(bin, "desktop.ini", 10);
        try
        {
            // The two $R items add 4000 + 1000 = 5000 bytes and two items. desktop.ini counts
            // toward neither.
            Assert.Equal(before0 + 5000, Native.RecycleBinSize(out long n));
            Assert.Equal(n0 + 2, n);
            CleanTarget t = new CleanTarget { Name = "Recycle Bin", RecycleBin = true };
            long[] acc = new long[2];
            CleanPage.CleanOne(t, acc);
            // The amount freed includes whatever was in the bin before the test started, not just
            // the 5000 bytes it added.
            Assert.Equal(before0 + 5000, acc[0]);
            Assert.Equal(0, Native.RecycleBinSize(out n));
            // Emptying the bin leaves desktop.ini in place.
            Assert.Equal(new[] { Path.Combine(bin, "desktop.ini") }, Directory.GetFileSystemEntries(bin));
        }
        finally { Directory.Delete(Path.GetDirectoryName(bin), true); }
    }

    [Fact]
    public void LargeFilesTab_FindsBigFile()
    {
        string dir = Env.Dir("large");
        // 60L << 20 is 60 × 1,048,576 = 62,914,560 bytes. The 1000-byte file is expected to stay
        // out of the list.
        Env.File(dir, "movie.iso", 60L << 20);
        Env.File(dir, "small.txt", 1000);
        Env.Window(f =>
        {
            ListView lv = Scan(Open<LargeFilesPage>(f), dir, "Find large files");
            Assert.Equal(new[] { "movie.iso" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
        });
    }

    [Fact]
    public void DuplicatesTab_GroupsIdenticalFilesOnly()
    {
        string dir = Env.Dir("dups");
        string a = Env.File(dir, "a.bin", 300000);
        File.Copy(a, Path.Combine(dir, "copy of a.bin"));
        // other.bin has the same size as a.bin, so size alone cannot tell it apart from the real
        // pair.
        Env.File(dir, "other.bin", 300000);
        Env.Window(f =>
        {
            TabPage page = Open<DuplicatesPage>(f);
            // Switches the file-type filter to "All files", so that .bin files are searched.
            Env.Find<ComboBox>(page, c => c.Items.Contains("All files")).SelectedItem = "All files";
            ListView lv = Scan(page, dir, "Find duplicates");
            // The names are sorted before comparing, because the order in which the list shows
            // them is not fixed.
            Assert.Equal(new[] { "a.bin", "copy of a.bin" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(x => x));
        });
    }

    [Fact]
    public void PhotosTab_FindsPicturesAndShowsPreview()
    {
        string dir = Env.Dir("photos");
        using (Bitmap b = new Bitmap(400, 300))
        {
            Random r = new Random(1);
            // Fills every pixel with a colour from a Random seeded with 1, which gives the same
            // noisy image on every run.
            for (int x = 0; x < 400; x++) for (int y = 0; y < 300; y++) b.SetPixel(x, y, Color.FromArgb(r.Next(256), r.Next(256), r.Next(256)));
            b.Save(Path.Combine(dir, "holiday.png"), ImageFormat.Png);
        }
        // A large file that is not a picture, which the photo search must leave out.
        Env.File(dir, "notes.txt", 300000);
        Env.Window(f =>
        {
            TabPage page = Open<MediaPage>(f);
            ListView lv = Scan(page, dir, "Find photos");
            // The list runs in virtual mode, so the test counts rows through VirtualListSize
            // instead of Items.
            Assert.Equal(1, lv.VirtualListSize);
            // Selecting the first row should make the page load its preview into the PictureBox,
            // and the test allows up to 10000 for that.
            lv.SelectedIndices.Add(0);
            PictureBox pic = Env.Find<PictureBox>(page);
            Assert.True(Env.Until(() => pic.Image != null, 10000));
        });
    }

    [Fact]
    public void DefenderPass_ReportsNothingInCleanFolder()
    {
        string good = Env.Dir("clean");
        Env.File(good, "report.docx", 5000);
        List<Finding> res = new List<Finding>();
        // Scan returns null when it completes, and with only a plain document present it adds no
        // findings to res.
        Assert.Null(Defender.Scan(good, res, CancellationToken.None));
        Assert.Empty(res);
    }

    [Fact]
    public void SecurityTab_SmartScanFindsEicarInTemp_AndQuarantineAsksForLicence()
    {
        string tmp = Env.Dir("sectemp"), eicar = Path.Combine(tmp, "eicar.com");
        // Writes the standard antivirus test file, which scanners detect without it being harmful.
        File.WriteAllText(eicar, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
        string saved = Environment.GetEnvironmentVariable("TMPDIR");
        // On this platform the temp folder comes from TMPDIR, so the scan's temp area becomes the
        // test folder. The old value is put back in finally.
        Environment.SetEnvironmentVariable("TMPDIR", tmp);
        try
        {
            Env.Window(f =>
            {
                TabPage page = Open<SecurityPage>(f);
                Assert.True(Env.AsksForLicence(() =>
                {
                    Env.Button(page, "Smart Scan").PerformClick();
                    Env.Until(() => Env.Button(page, "Smart Scan").Enabled, 60000);
                }, "Yes"));
                // Column 2 holds the file name. Single also fails the test if eicar.com is listed
                // twice.
                ListViewItem row = Env.Find<ListView>(page).Items.Cast<ListViewItem>().Single(i => i.SubItems[2].Text == "eicar.com");
                Assert.Equal("THREAT", row.Text);
            });
        }
        finally { Environment.SetEnvironmentVariable("TMPDIR", saved); }
        // Without a licence, nothing is quarantined, so the test file is still in place after the
        // window closes.
        Assert.True(File.Exists(eicar));
    }

    [Fact]
    public void StartupTab_ListsRunEntry_AndTurningItOffAsksForLicence()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run", name = "LcTestApp";
        // Adds a per-user Run value that starts the program's own assembly with /min, giving the
        // Startup tab a known entry.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(run)) k.SetValue(name, "\"" + typeof(MainForm).Assembly.Location + "\" /min");
        try
        {
            Env.Window(f =>
            {
                TabPage page = Open<StartupPage>(f);
                ListView lv = Env.Find<ListView>(page);
                Assert.True(Env.Until(() => lv.Items.Cast<ListViewItem>().Any(i => i.Text.StartsWith(name))));
                ListViewItem row = lv.Items.Cast<ListViewItem>().First(i => i.Text.StartsWith(name));
                Assert.Equal("On", row.SubItems[1].Text);
                row.Selected = true;
                Assert.True(Env.AsksForLicence(() => Env.Button(page, "Turn off").PerformClick()));
                // The row still shows "On" after the licence prompt, so turning it off was
                // refused.
                Assert.Equal("On", row.SubItems[1].Text);
            });
            // Reading the Run entries again outside the window shows the value is still enabled.
            Assert.Equal(new[] { name }, StartupData.Load().Where(i => i.Name == name && i.Enabled).Select(i => i.Name));
        }
        finally { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run, true)) k.DeleteValue(name, false); }
    }

    [Fact]
    public void Quarantine_TakesFileAway_AndRestoresIt()
    {
        string dir = Env.Dir("q");
        string p = Env.File(dir, "tool.exe", 2000);
        byte[] before = File.ReadAllBytes(p);
        // Add returns null on success, and the file leaves its original place.
        Assert.Null(Quarantine.Add(p, "test"));
        Assert.False(File.Exists(p));
        QItem q = Quarantine.List().Single(i => i.OriginalPath == p);
        // Restore returns the path it wrote to. The byte comparison below proves the content comes
        // back unchanged.
        Assert.Equal(p, Quarantine.Restore(q));
        Assert.Equal(before, File.ReadAllBytes(p));
    }

    [Fact]
    public void ActivateForm_ShowsTheServersRefusal()
    {
        Env.Window(f =>
        {
            using (ActivateForm a = new ActivateForm())
            {
                a.Show();
                Env.Find<TextBox>(a).Text = "DORTATIA-ABCD-EFGH-IJKL-MNOP";
                Env.Button(a, "Activate").PerformClick();
                // The code has the right shape but is refused, and the form must show the refusal
                // text instead of switching to Pro.
                Assert.True(Env.Until(() => Env.Find<Label>(a, l => l.Text == "This licence code is not valid.") != null));
                Assert.False(License.IsPro);
            }
        });
    }

    [Fact]
    public void WeeklySchedule_IsSetReadBackAndRemoved()
    {
        // Schedule and Unschedule both return null on success. GetSchedule reads back the day and
        // hour that were set.
        Assert.Null(AutoClean.Schedule(DayOfWeek.Wednesday, 18, new List<string> { "Temporary files" }));
        Assert.True(AutoClean.GetSchedule(out DayOfWeek day, out int hour));
        Assert.Equal(DayOfWeek.Wednesday, day);
        Assert.Equal(18, hour);
        // The task written to the scheduler file must start the program with /autoclean.
        Assert.Contains("/autoclean", File.ReadAllText(Environment.GetEnvironmentVariable("SCHTASKS_FILE")));
        Assert.Null(AutoClean.Unschedule());
        Assert.False(AutoClean.GetSchedule(out day, out hour));
    }

    [Fact]
    public void AutoCleanStart_WithoutLicence_CleansNothing()
    {
        string tmp = Env.Dir("autotemp");
        string old = Env.File(tmp, "left.tmp", 1000);
        string saved = Environment.GetEnvironmentVariable("TMPDIR");
        // A real schedule is set up so that Run has a saved target list to use.
        Assert.Null(AutoClean.Schedule(DayOfWeek.Monday, 3, new List<string> { "Temporary files" }));
        try
        {
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
            AutoClean.Run();
        }
        finally { Environment.SetEnvironmentVariable("TMPDIR", saved); AutoClean.Unschedule(); }
        // Without a licence, Run deletes nothing, even though the file sits in the temp folder
        // that TMPDIR points to.
        Assert.True(File.Exists(old));
        // It also records no last run, so LastRun reports false.
        Assert.False(AutoClean.LastRun(out DateTime when, out long freed));
    }
}
