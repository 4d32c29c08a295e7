/*
 * Builds a Windows Forms tab that scans folders for harmful files and lets the user act on each
 * result. A scan runs on a background task in three passes, all adding to one shared list of
 * findings: heuristic checks over each location, then the drive roots for a Smart Scan, then the
 * Defender engine for each location that allows it. Findings are merged per path, keeping the
 * highest rank, then sorted and shown in the list view, and each row's Tag holds its Finding.
 * Quarantine and delete remove only the rows whose file was handled, while Ignore just drops rows
 * from the list. The cts field links the Stop button to the running scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LaptopCleaner
{
    // "Security Scan" tab - finds viruses and other harmful software on your computer.
    // Combines two engines: Microsoft Defender (the antivirus) and our own heuristic checks.
    internal class SecurityPage : TabPage
    {
        private readonly ListView lv;
        private readonly Label summary, status;
        private readonly ProgressBar bar;
        private readonly Button smartBtn, folderBtn, stopBtn, openBtn, delBtn, ignoreBtn, winSecBtn;
        private readonly Button qBtn, viewQBtn;
        private readonly CheckBox useDef;
        /// <summary>
        /// Replaced at the start of every scan; it stays null until the first scan, so Stop uses a
        /// null-conditional call.
        /// </summary>
        private CancellationTokenSource? cts;

        public SecurityPage()
        {
            Text = "Security Scan";
            BackColor = UI.Bg;
            Padding = new Padding(UI.S(16), UI.S(10), UI.S(16), UI.S(12));

            summary = UI.Line("Scan your PC for viruses and harmful files", 16f, FontStyle.Bold, UI.Ink, 38);
            status = UI.Line("Smart Scan checks Downloads, Desktop, Temp, startup programs and drives using Microsoft Defender's virus engine plus extra trick-file checks.",
                9f, FontStyle.Regular, UI.Muted, 24);

            FlowLayoutPanel topBar = UI.Bar();
            smartBtn = UI.Primary("Smart Scan");
            smartBtn.Font = new Font("Segoe UI Semibold", 11f);
            smartBtn.Padding = new Padding(UI.S(22), UI.S(6), UI.S(22), UI.S(6));
            // Passing true as the smart flag also adds the drive-root check after the folder pass.
            smartBtn.Click += (s, e) => RunScan(SmartLocations(), true);
            folderBtn = UI.Secondary("Scan a folder or drive...");
            folderBtn.Click += (s, e) => ScanFolder();
            stopBtn = UI.Secondary("Stop");
            stopBtn.Enabled = false;
            stopBtn.Click += (s, e) => { cts?.Cancel(); };
            // The checkbox is checked and enabled only when a Defender executable was found;
            // otherwise the option stays off and cannot be turned on.
            useDef = new CheckBox
            {
                Text = "Use Microsoft Defender engine",
                Checked = Defender.Exe != null,
                Enabled = Defender.Exe != null,
                AutoSize = true,
                Margin = new Padding(UI.S(8), UI.S(9), UI.S(8), 0)
            };
            winSecBtn = UI.Secondary("Full scan in Windows Security");
            winSecBtn.Click += (s, e) =>
            {
                // Opens Windows Security through the shell; any failure to launch is ignored, so
                // the button then does nothing.
                try { Process.Start(new ProcessStartInfo("windowsdefender://threat") { UseShellExecute = true }); }
                catch { }
            };
            topBar.Controls.AddRange(new Control[] { smartBtn, folderBtn, stopBtn, useDef, winSecBtn });

            lv = UI.List();
            lv.Columns.Add("Risk", UI.S(80));
            lv.Columns.Add("Problem", UI.S(400));
            lv.Columns.Add("File", UI.S(200));
            lv.Columns.Add("Folder (double-click to open)", UI.S(380));
            lv.DoubleClick += (s, e) => OpenLocation();

            FlowLayoutPanel bottomBar = UI.Bar();
            bottomBar.Dock = DockStyle.Bottom;
            bottomBar.Padding = new Padding(0, UI.S(8), 0, 0);
            openBtn = UI.Secondary("Open file location");
            openBtn.Click += (s, e) => OpenLocation();
            qBtn = UI.Btn("Quarantine selected (recommended)", UI.Warn, Color.White);
            qBtn.Click += (s, e) => QuarantineSelected(true);
            new ToolTip().SetToolTip(qBtn, "Moves the file to a safe locked folder where it can't run. You can restore it later if it was a mistake.");
            delBtn = UI.DangerBtn("Delete permanently");
            delBtn.Click += (s, e) => DeleteSelected();
            ignoreBtn = UI.Secondary("Ignore");
            // Removes rows from the list only; the files stay on disk.
            ignoreBtn.Click += (s, e) => { foreach (ListViewItem? it in lv.SelectedItems) it!.Remove(); };
            Button allBtn = UI.Secondary("Select all");
            allBtn.Click += (s, e) => { foreach (ListViewItem it in lv.Items) it.Selected = true; lv.Focus(); };
            viewQBtn = UI.Secondary("View quarantine");
            viewQBtn.Click += (s, e) =>
            {
                using (var qf = new QuarantineForm()) qf.ShowDialog(this);
                // Recounted after the dialog closes, so the label matches whatever state the
                // quarantine is left in.
                RefreshQuarantineCount();
            };
            bottomBar.Controls.AddRange(new Control[] { openBtn, qBtn, delBtn, ignoreBtn, allBtn, viewQBtn });
            // Runs before the first count, so the button label reflects the quarantine after the
            // purge.
            Quarantine.Purge();
            RefreshQuarantineCount();

            bar = UI.Busy();

            // WinForms lays out docked controls from the last added to the first, so summary ends
            // up topmost and the list, added first, is laid out last in the remaining space.
            Controls.Add(lv);
            Controls.Add(bar);
            Controls.Add(bottomBar);
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = UI.S(8) });
            Controls.Add(topBar);
            Controls.Add(status);
            Controls.Add(summary);
        }

        // Folders the Smart Scan checks: Downloads, Desktop, Temp, startup folders,
        // and the top level of the AppData folders (without Defender).
        private static List<ScanLoc> SmartLocations()
        {
            // Used only for LocalLow, which has no SpecialFolder value of its own.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The three AppData roots are checked at the top level only and are skipped by the
            // Defender pass, while the other locations keep the ScanLoc defaults.
            var list = new List<ScanLoc>
            {
                new ScanLoc(Native.Downloads(), "downloads"),
                new ScanLoc(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "desktop"),
                new ScanLoc(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "desktop"),
                new ScanLoc(Path.GetTempPath(), "temp"),
                new ScanLoc(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "startup"),
                new ScanLoc(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "startup"),
                new ScanLoc(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "appdata-root") { Recursive = false, Defender = false },
                new ScanLoc(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "appdata-root") { Recursive = false, Defender = false },
                new ScanLoc(Path.Combine(home, @"AppData\LocalLow"), "appdata-root") { Recursive = false, Defender = false }
            };
            return list.Where(x => !string.IsNullOrEmpty(x.Path))
                       .GroupBy(x => x.Path!.TrimEnd('\\').ToLowerInvariant())
                       .Select(g => g.First())
                       .ToList();
        }

        private void ScanFolder()
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Choose a folder or drive to scan for viruses and harmful files",
                ShowNewFolderButton = false
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // A user-chosen folder gets no drive-root pass.
            RunScan(new List<ScanLoc> { new ScanLoc(dlg.SelectedPath, "general") }, false);
        }

        private void SetBusy(bool b)
        {
            bar.Visible = b;
            // All three controls are disabled while busy; when the scan ends, the checkbox is
            // re-enabled only if Defender is available.
            smartBtn.Enabled = folderBtn.Enabled = useDef.Enabled = !b;
            if (!b) useDef.Enabled = Defender.Exe != null;
            stopBtn.Enabled = b;
        }

        /// <summary>
        /// Async void because it is started from button clicks; the code after the await runs back
        /// on the UI thread.
        /// </summary>
        private async void RunScan(List<ScanLoc> locs, bool smart)
        {
            lv.Items.Clear();
            SetBusy(true);
            summary.Text = "Scanning...";
            summary.ForeColor = UI.Ink;
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            // Read once on the UI thread, so toggling the checkbox mid-scan has no effect on this
            // run.
            bool def = useDef.Checked && Defender.Exe != null;
            // Created on the UI thread, so reports from the background task update the status
            // label on that thread.
            IProgress<string> p = new Progress<string>(s => status.Text = s);
            var res = new List<Finding>();
            string? defErr = null;

            long checkedFiles = 0;
            await Task.Run(() =>
            {
                foreach (var loc in locs)
                {
                    if (ct.IsCancellationRequested) break;
                    p.Report("Checking files in " + loc.Path + " ...");
                    // The callback's n counts files within the current location, so the running
                    // total is the earlier locations plus n. For example, 120 files before and n =
                    // 30 gives 150.
                    long before = checkedFiles;
                    Heuristics.Scan(loc, res, ct, n =>
                    {
                        checkedFiles = before + n;
                        p.Report("Checking files in " + loc.Path + " ...  (" + checkedFiles.ToString("N0") + " files checked)");
                    });
                }
                // Smart Scan also checks the roots of the drives.
                if (smart && !ct.IsCancellationRequested) Heuristics.DriveRoots(res);
                // The Defender pass runs after all heuristic checks, so its slower scans do not
                // delay the heuristic results.
                if (def)
                {
                    foreach (var loc in locs)
                    {
                        if (ct.IsCancellationRequested) break;
                        // Skips locations marked non-Defender, such as the AppData roots, and
                        // folders that do not exist.
                        if (!loc.Defender || !Directory.Exists(loc.Path)) continue;
                        p.Report("Microsoft Defender is scanning " + loc.Path + " ...  (big folders can take a few minutes)");
                        string? err = Defender.Scan(loc.Path!, res, ct);
                        // The first Defender error stops the whole Defender pass and is appended
                        // to the final status line.
                        if (err != null) { defErr = err; break; }
                    }
                }
            });

            // One row per file path, case-insensitively. If heuristics rank a file 2 and Defender
            // ranks it 3, only the rank-3 finding is kept. Rows are sorted by rank, highest first,
            // then by path.
            var ordered = res.GroupBy(f => f.Path.ToLowerInvariant())
                             .Select(g => g.OrderByDescending(f => f.Rank).First())
                             .OrderByDescending(f => f.Rank).ThenBy(f => f.Path)
                             .ToList();
            lv.BeginUpdate();
            foreach (var f in ordered)
            {
                var it = new ListViewItem(f.Level);
                it.SubItems.Add(f.Problem);
                it.SubItems.Add(Path.GetFileName(f.Path));
                it.SubItems.Add(Path.GetDirectoryName(f.Path) ?? f.Path);
                // Rank 3 is shown in the danger colour and bold, rank 2 in orange, and any other
                // rank in the warning colour.
                it.ForeColor = f.Rank == 3 ? UI.Danger : (f.Rank == 2 ? Color.FromArgb(200, 70, 20) : UI.Warn);
                if (f.Rank == 3) it.Font = new Font(lv.Font, FontStyle.Bold);
                // The Finding is stored on the row so the later actions can read its path and
                // details.
                it.Tag = f;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
            SetBusy(false);

            // Read after the task finishes, so a Stop during any pass shows as stopped.
            bool cancelled = ct.IsCancellationRequested;
            int dangerous = ordered.Count(f => f.Rank == 3);
            if (ordered.Count == 0)
            {
                summary.Text = cancelled ? "Scan stopped - nothing found so far" : "No threats found. Your PC looks safe.";
                summary.ForeColor = UI.Good;
            }
            else
            {
                // With 2 rank-3 and 3 other findings this reads "2 virus/malware file(s) and 3
                // suspicious file(s) found".
                summary.Text = (dangerous > 0 ? dangerous + " virus/malware file(s) and " : "") + (ordered.Count - dangerous) + " suspicious file(s) found";
                summary.ForeColor = dangerous > 0 ? UI.Danger : UI.Warn;
            }
            status.Text = (cancelled ? "Stopped. " : "Finished. ") + checkedFiles.ToString("N0") + " files checked" + (def ? " + Microsoft Defender scan." : " (Defender engine off).") + (defErr != null ? "  " + defErr : "");

            // A clean scan is just the all-clear above - no prompt needed.
            if (ordered.Count > 0 && !cancelled)
            {
                // At most 8 paths are listed; 11 findings give 8 lines plus "... and 3 more".
                string list = string.Join("\n", ordered.Take(8).Select(f => "• [" + f.Level + "] " + f.Path));
                if (ordered.Count > 8) list += "\n... and " + (ordered.Count - 8) + " more";
                var r = MessageBox.Show(this, "Found " + ordered.Count + " harmful or suspicious file(s):\n\n" + list +
                    "\n\nQuarantine them all now to make your PC safe?\n" +
                    "They'll be locked away where they can't run, and you can restore any of them later.\n\n" +
                    "Choose 'No' to review them one by one (double-click a row to open its folder).",
                    "DORTATIA PC Cleaner - Threats found",
                    MessageBoxButtons.YesNo, dangerous > 0 ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
                if (r == DialogResult.Yes)
                {
                    // Selects every row and quarantines without a second confirmation, since the
                    // user just answered Yes.
                    foreach (ListViewItem it in lv.Items) it.Selected = true;
                    QuarantineSelected(false);
                }
            }
        }

        private void OpenLocation()
        {
            if (lv.SelectedItems.Count == 0) { MessageBox.Show("Select a file in the list first.", "DORTATIA PC Cleaner"); return; }
            // Only the first selected row is opened.
            Util.ShowInFolder(((Finding)lv.SelectedItems[0]!.Tag!).Path);
        }

        private void RefreshQuarantineCount()
        {
            int n = Quarantine.Count();
            viewQBtn.Text = n > 0 ? "View quarantine (" + n + ")" : "View quarantine";
        }

        // Moves the selected files to quarantine instead of deleting them,
        // so nothing is lost if it was a false positive.
        private void QuarantineSelected(bool confirm)
        {
            // Returns before anything happens when Pro.Allow returns false.
            if (!Pro.Allow(this, "Quarantining threats")) return;
            // Copied to a list because removing rows during the loop changes SelectedItems.
            var items = lv.SelectedItems.Cast<ListViewItem>().ToList();
            if (items.Count == 0) { MessageBox.Show("Select the files you want to quarantine.", "DORTATIA PC Cleaner"); return; }
            if (confirm &&
                MessageBox.Show(this, "Move " + items.Count + " file(s) to quarantine?\n\nThey'll be locked away where they can't run. You can restore them later from 'View quarantine'.",
                    "DORTATIA PC Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            int done = 0;
            var failed = new List<string>();
            Cursor = Cursors.WaitCursor;
            foreach (ListViewItem it in items)
            {
                var f = (Finding)it.Tag!;
                string? err = Quarantine.Add(f.Path, "[" + f.Level + "] " + f.Problem);
                // Quarantine.Add returns null on success and an error text otherwise; only
                // successful rows leave the list.
                if (err == null) { done++; it.Remove(); }
                else failed.Add(f.Path + "  (" + err + ")");
            }
            Cursor = Cursors.Default;
            RefreshQuarantineCount();
            string msg = done + " file(s) moved to quarantine. Your PC is safe from them, and you can restore them from 'View quarantine' if needed.";
            // At most 6 failures are listed in the message, and the count covers all of them.
            if (failed.Count > 0) msg += "\n\n" + failed.Count + " file(s) could not be quarantined:\n" + string.Join("\n", failed.Take(6)) +
                "\n\nIf Microsoft Defender has already locked a file, open Windows Security > Protection history to remove it. Otherwise try 'Run as Administrator'.";
            MessageBox.Show(this, msg, "DORTATIA PC Cleaner", MessageBoxButtons.OK, failed.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Shows the all-clear once every row has been handled.
            if (lv.Items.Count == 0) { summary.Text = "All clear. Your PC looks safe."; summary.ForeColor = UI.Good; }
        }

        /// <summary>
        /// The confirm parameter defaults to true, and the button calls it that way.
        /// </summary>
        private void DeleteSelected(bool confirm = true)
        {
            if (!Pro.Allow(this, "Deleting threats")) return;
            var items = lv.SelectedItems.Cast<ListViewItem>().ToList();
            if (items.Count == 0) { MessageBox.Show("Select the files you want to delete.", "DORTATIA PC Cleaner"); return; }
            if (confirm &&
                MessageBox.Show(this, "Permanently delete " + items.Count + " file(s)? This cannot be undone.",
                    "DORTATIA PC Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            int done = 0;
            var failed = new List<string>();
            foreach (ListViewItem it in items)
            {
                var f = (Finding)it.Tag!;
                // A file that no longer exists counts as deleted, so its row is removed without
                // calling Native.Delete.
                if (!File.Exists(f.Path) || Native.Delete(f.Path)) { done++; it.Remove(); } else failed.Add(f.Path);
            }
            string msg = done + " file(s) deleted.";
            if (failed.Count > 0) msg += "\n\n" + failed.Count + " file(s) could not be deleted (in use, protected, or already locked by Microsoft Defender):\n" + string.Join("\n", failed.Take(6)) +
                "\n\nTip: run as Administrator, or open Windows Security > Protection history to remove them.";
            MessageBox.Show(this, msg, "DORTATIA PC Cleaner", MessageBoxButtons.OK, failed.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Resets the summary when the last row is gone, as quarantining does.
            if (lv.Items.Count == 0) { summary.Text = "All clear. Your PC looks safe."; summary.ForeColor = UI.Good; }
        }
    }
}
