// Test set-up: points the program at this machine's stand-ins (stubs/bin) and at a throw-away data
// folder, and runs window tests on an STA thread with a WinForms message loop.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LaptopCleaner;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Env
{
    public static readonly string Root, Temp;
    static readonly Process server;

    static Env()
    {
        // Climbs from the test assembly's folder to the first ancestor that contains stubs/bin.
        Root = Path.GetDirectoryName(typeof(Env).Assembly.Location);
        while (!Directory.Exists(Path.Combine(Root, "stubs", "bin"))) Root = Path.GetDirectoryName(Root.TrimEnd('/', '\\'));
        string stubs = Path.Combine(Root, "stubs", "bin");
        // The process id keeps concurrent test runs apart.
        Temp = Path.Combine(Path.GetTempPath(), "lc-tests-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Temp, "data"));
        Environment.SetEnvironmentVariable("SCHTASKS_FILE", Path.Combine(Temp, "tasks.txt"));
        Environment.SetEnvironmentVariable("ProgramW6432", stubs);
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        string api = "http://127.0.0.1:" + port + "/";
        server = Process.Start(new ProcessStartInfo(Path.Combine(stubs, "LicenseServer.exe"), api) { UseShellExecute = false, RedirectStandardOutput = true });
        server.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("DORTATIA_API", api);
        AppDomain.CurrentDomain.ProcessExit += delegate { try { server.Kill(); } catch { } try { Directory.Delete(Temp, true); } catch { } };
    }

    public static string Dir(string name)
    {
        // A random six-hex-digit suffix gives each call a fresh folder.
        string d = Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string File(string dir, string name, long size, double hoursOld = 48)
    {
        string p = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        // Writes at most 1 MiB of random bytes seeded by the name's hash, then SetLength grows the
        // file to size. Within one run, files with the same name and size get the same content,
        // such as copies in two folders.
        using (FileStream fs = new FileStream(p, FileMode.Create)) { byte[] b = new byte[Math.Min(size, 1 << 20)]; new Random(name.GetHashCode()).NextBytes(b); fs.Write(b, 0, b.Length); fs.SetLength(size); }
        // Back-dated by hoursOld, which is two days unless given.
        System.IO.File.SetLastWriteTime(p, DateTime.Now.AddHours(-hoursOld));
        return p;
    }

    // Mono's WindowsFormsSynchronizationContext posts every await's continuation to the thread
    // that first made one, so all windows run on one UI thread that lives as long as the tests.
    static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
    static readonly Thread uiThread = StartUiThread();

    static Thread StartUiThread()
    {
        Thread t = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Runs queued actions one at a time, forever; as a background thread it does not hold
            // the process open.
            foreach (Action a in ui.GetConsumingEnumerable()) a();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA); t.Start();
        return t;
    }

    /// <summary>Opens the main window as Program.Main does and runs body on the UI thread.</summary>
    public static void Window(Action<MainForm> body)
    {
        Exception err = null;
        using (ManualResetEventSlim done = new ManualResetEventSlim())
        {
            // The caller blocks until the queued action ends; an exception from the window or body
            // is carried back and rethrown wrapped.
            ui.Add(() =>
            {
                // Pumping for 300 ms lets Shown fire, which starts the analysis and the licence
                // refresh, before body runs.
                try { using (MainForm f = new MainForm()) { f.Show(); Until(() => false, 300); body(f); } }
                catch (Exception e) { err = e; }
                done.Set();
            });
            done.Wait();
        }
        if (err != null) throw new Exception("UI test failed", err);
    }

    public static bool Until(Func<bool> done, int ms = 30000)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Messages are pumped while waiting; a timeout returns false instead of throwing.
        while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    public static T Find<T>(Control c, Func<T, bool> match = null) where T : Control
    {
        foreach (Control x in c.Controls)
        {
            if (x is T t && (match == null || match(t))) return t;
            T deeper = Find(x, match);
            if (deeper != null) return deeper;
        }
        return null;
    }

    public static Button Button(Control c, string text) { return Find<Button>(c, b => b.Text == text); }

    /// <summary>
    /// Clicks and answers the licence dialog that should open with "Not now", and any other
    /// message box with the answer given; returns whether the licence dialog opened.
    /// </summary>
    public static bool AsksForLicence(Action click, string answer = null)
    {
        bool asked = false;
        // A WinForms timer ticks on this thread even while click is blocked in ShowDialog, because
        // the modal loop pumps messages, so the timer can answer the dialogs that click opens.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate
        {
            ActivateForm a = Application.OpenForms.OfType<ActivateForm>().FirstOrDefault();
            if (a != null && a.Visible) { asked = true; Button(a, "Not now").PerformClick(); }
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => answer != null && x.Visible && x.Modal && !(x is ActivateForm));
            // Mnemonic ampersands are removed, so "&Yes" matches "Yes".
            Button yes = box == null ? null : Find<Button>(box, b => b.Text.Replace("&", "") == answer);
            if (yes != null) yes.PerformClick();
        };
        timer.Start();
        click();
        // After click returns, waits up to ten seconds for the licence dialog.
        Until(() => asked, 10000);
        timer.Dispose();
        return asked;
    }
}
