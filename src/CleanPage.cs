/*
 * Builds a checkable list of cleaning targets from Targets.Build, measures each target's size and
 * file count on a background task, and deletes the ticked ones. Each CleanTarget carries its own
 * On flag, Size, Files and a link to its ListViewItem, so the list, the summary and the cleaning
 * loop all share state through the targets list. Analyze and Clean both go through SetBusy, run
 * their work with Task.Run, and send per-target results back to the UI thread through Progress<T>.
 * A bottom bar saves or removes a weekly automatic clean through AutoClean, and autoLoading stops
 * changes made by code from triggering another save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LaptopCleaner
{
  /// <summary>
  /// The "Clean Up" tab: pick what to clean, see how much it'll free, clean it.
  /// </summary>
  class CleanPage : TabPage
  {
    readonly ListView lv;
    readonly Label summary, note;
    readonly Button analyzeBtn, cleanBtn, allBtn;
    readonly ProgressBar bar;
    /// <summary>
    /// Each target and its row point at each other: the row's Tag holds the target and t.Item holds
    /// the row, so UpdateItem can reach the row from a target.
    /// </summary>
    readonly List<CleanTarget> targets;
    /// <summary>
    /// Callback invoked once after a clean run finishes, on the UI thread.
    /// </summary>
    readonly Action diskChanged;
    /// <summary>
    /// busy is set by SetBusy and blocks Analyze and Clean from running twice; loading is true
    /// while rows are first added, so the ItemChecked handler neither refreshes the summary nor
    /// saves.
    /// </summary>
    bool busy, loading;

    public CleanPage(Action diskChanged)
    {
      this.diskChanged = diskChanged;
      Text = "Clean Up"; BackColor = UI.Bg;
      Padding = new Padding(UI.S(16), UI.S(10), UI.S(16), UI.S(12));

      summary = UI.Line("Checking your PC...", 16, FontStyle.Bold, UI.Ink, 38);
      note = UI.Line("Removes cache, temp files and junk in one click. Your documents, photos, passwords and browser logins are never touched.", 9, FontStyle.Regular, UI.Muted, 24);

      var actions = UI.Bar();
      cleanBtn = UI.Primary("Clean Now");
      cleanBtn.Font = new Font("Segoe UI Semibold", 11F);
      cleanBtn.Padding = new Padding(UI.S(22), UI.S(6), UI.S(22), UI.S(6));
      cleanBtn.Click += delegate { Clean(); };
      analyzeBtn = UI.Secondary("Re-scan");
      analyzeBtn.Click += delegate { Analyze(); };
      allBtn = UI.Secondary("Select all");
      // Each check raises ItemChecked, which copies the state into the target's On flag.
      allBtn.Click += delegate { foreach (ListViewItem it in lv.Items) it.Checked = true; };
      actions.Controls.AddRange(new Control[] { cleanBtn, analyzeBtn, allBtn });
      foreach (Control c in actions.Controls) c.Anchor = AnchorStyles.Left;

      lv = UI.List();
      lv.CheckBoxes = true;
      lv.Columns.Add("What to clean", UI.S(270));
      lv.Columns.Add("Size", UI.S(100), HorizontalAlignment.Right);
      lv.Columns.Add("Files", UI.S(80), HorizontalAlignment.Right);
      lv.Columns.Add("Details", UI.S(520));
      // Copies the tick into t.On; the summary is refreshed only outside loading and busy and once
      // the list has a handle, and while auto-clean is on every tick change rewrites the saved
      // target names.
      lv.ItemChecked += delegate(object s, ItemCheckedEventArgs e)
      {
        CleanTarget t = e.Item.Tag as CleanTarget;
        if (t != null) t.On = e.Item.Checked;
        if (!loading && !busy && lv.Created) UpdateSummary();
        if (!loading && autoChk != null && autoChk.Checked) AutoClean.SaveTargets(AutoTargetNames());
      };

      bar = UI.Busy();

      // ---- weekly automatic clean ----
      var sched = UI.Bar();
      sched.Dock = DockStyle.Bottom;
      sched.Padding = new Padding(0, UI.S(10), 0, 0);
      autoChk = new CheckBox { Text = "Clean automatically every", AutoSize = true, Margin = new Padding(0, UI.S(8), UI.S(4), 0), Font = new Font("Segoe UI Semibold", 9.5F) };
      dayBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = UI.S(110), Margin = new Padding(0, UI.S(5), UI.S(6), 0) };
      // Days are added as DayOfWeek values, so the cast in ApplySchedule and UpdateAutoStatus
      // works on SelectedItem.
      foreach (DayOfWeek d in Enum.GetValues(typeof(DayOfWeek))) dayBox.Items.Add(d);
      dayBox.SelectedItem = DayOfWeek.Sunday;
      hourBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = UI.S(80), Margin = new Padding(0, UI.S(5), UI.S(12), 0) };
      // The index equals the hour, so SelectedIndex is used directly as the hour; index 12 shows
      // "12:00".
      for (int h = 0; h < 24; h++) hourBox.Items.Add(h.ToString("00") + ":00");
      hourBox.SelectedIndex = 12;
      autoStatus = UI.Lbl("", 9, FontStyle.Regular, UI.Muted);
      sched.Controls.AddRange(new Control[] {
        autoChk, dayBox,
        UI.Lbl("at", 9, FontStyle.Regular, UI.Ink), hourBox, autoStatus
      });
      new ToolTip().SetToolTip(autoChk, "Cleans the items ticked above once a week, quietly in the background, and shows a short notification.\nThe Recycle Bin and Administrator-only items are never cleaned automatically.");
      autoChk.CheckedChanged += delegate { if (!autoLoading) ApplySchedule(); };
      dayBox.SelectedIndexChanged += delegate { if (!autoLoading && autoChk.Checked) ApplySchedule(); };
      hourBox.SelectedIndexChanged += delegate { if (!autoLoading && autoChk.Checked) ApplySchedule(); };
      // After the handle exists, the saved schedule is read off the UI thread, then applied with
      // autoLoading set so the change handlers don't call ApplySchedule; when a schedule is on,
      // InstallCopy also runs and any exception it throws is ignored.
      this.HandleCreated += async delegate
      {
        DayOfWeek d = DayOfWeek.Sunday; int h = 12;
        bool on = await Task.Run(delegate { return AutoClean.GetSchedule(out d, out h); });
        autoLoading = true;
        autoChk.Checked = on; dayBox.SelectedItem = d; hourBox.SelectedIndex = h;
        autoLoading = false;
        if (on) { try { await Task.Run(delegate { AutoClean.InstallCopy(); }); } catch { } }
        UpdateAutoStatus();
      };

      // Setting it.Checked below raises ItemChecked; loading keeps that handler from updating the
      // summary or saving.
      loading = true;
      targets = LaptopCleaner.Targets.Build();
      foreach (CleanTarget t in targets)
      {
        ListViewItem it = new ListViewItem(t.Name);
        // Placeholder until Analyze measures the target.
        it.SubItems.Add("...");
        it.SubItems.Add("");
        it.SubItems.Add(t.Detail);
        it.Tag = t;
        it.Checked = t.On;
        // Admin-only targets are greyed out when the process is not elevated, but they can still
        // be ticked.
        if (t.Admin && !Util.IsAdmin()) it.ForeColor = UI.Muted;
        t.Item = it;
        lv.Items.Add(it);
      }
      loading = false;

      // WinForms lays out docked controls in reverse order of adding, so this order decides how
      // the controls stack.
      Controls.Add(lv);
      Controls.Add(bar);
      Controls.Add(sched);
      Controls.Add(Spacer(8));
      Controls.Add(actions);
      Controls.Add(note);
      Controls.Add(summary);
    }

    readonly CheckBox autoChk;
    readonly ComboBox dayBox, hourBox;
    readonly Label autoStatus;
    bool autoLoading;

    List<string> AutoTargetNames()
    {
      // Only ticked targets that AutoClean.Allowed accepts are saved for the weekly run.
      return targets.Where(t => t.On && AutoClean.Allowed(t)).Select(t => t.Name).ToList();
    }

    async void ApplySchedule()
    {
      // When the box is being ticked and Pro.Allow refuses, the box is unticked under autoLoading
      // so this method is not re-entered.
      if (autoChk.Checked && !Pro.Allow(this, "Weekly auto-clean"))
      {
        // revert the toggle if not Pro
        autoLoading = true; autoChk.Checked = false; autoLoading = false;
        return;
      }
      // Inputs stay disabled while the save runs so a second change cannot start another save at
      // the same time.
      autoChk.Enabled = dayBox.Enabled = hourBox.Enabled = false;
      autoStatus.Text = "Saving...";
      string err;
      if (autoChk.Checked)
      {
        List<string> names = AutoTargetNames();
        DayOfWeek day = (DayOfWeek)dayBox.SelectedItem;
        int hour = hourBox.SelectedIndex;
        // An empty name list yields an error text without calling Schedule; a null err means
        // success.
        err = names.Count == 0 ? "Tick at least one item above (not the Recycle Bin) first."
                               : await Task.Run(delegate { return AutoClean.Schedule(day, hour, names); });
      }
      else
        err = await Task.Run(delegate { return AutoClean.Unschedule(); });
      autoChk.Enabled = dayBox.Enabled = hourBox.Enabled = true;
      if (err != null)
      {
        MessageBox.Show(this, "Couldn't change the weekly clean-up:\n\n" + err, "DORTATIA PC Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // reflect the real state - it may in fact be scheduled from a previous setup
        DayOfWeek d; int h;
        // Re-reads the stored schedule on the UI thread so the checkbox, day and hour match what
        // is really saved.
        bool cur = AutoClean.GetSchedule(out d, out h);
        autoLoading = true; autoChk.Checked = cur;
        if (cur) { dayBox.SelectedItem = d; hourBox.SelectedIndex = h; }
        autoLoading = false;
      }
      UpdateAutoStatus();
    }

    void UpdateAutoStatus()
    {
      // The next run is computed from the current combo values, e.g. Sunday at index 12 gives the
      // next Sunday at 12:00.
      string txt = autoChk.Checked
        ? "Next: " + AutoClean.NextRun((DayOfWeek)dayBox.SelectedItem, hourBox.SelectedIndex).ToString("ddd d MMM, HH:mm") + " (or as soon as the PC is on)"
        : "Off";
      DateTime when; long freed;
      // The last auto-clean is appended only when AutoClean has one recorded.
      if (AutoClean.LastRun(out when, out freed))
        txt += "   •   Last auto-clean: " + when.ToString("d MMM, HH:mm") + ", freed " + Util.Size(freed);
      autoStatus.Text = txt;
      autoStatus.ForeColor = autoChk.Checked ? UI.Good : UI.Muted;
    }

    static Control Spacer(int h) { return new Panel { Dock = DockStyle.Top, Height = UI.S(h) }; }

    void SetBusy(bool b, string text)
    {
      busy = b; bar.Visible = b;
      cleanBtn.Enabled = analyzeBtn.Enabled = allBtn.Enabled = !b;
      lv.Enabled = !b;
      // A null text leaves the summary as it is, so callers can set it afterwards.
      if (text != null) summary.Text = text;
    }

    void UpdateItem(CleanTarget t)
    {
      // Sub-item 1 is Size and 2 is Files, matching the column order; N0 adds digit grouping, e.g.
      // 1234567 becomes "1,234,567" in an English culture.
      t.Item.SubItems[1].Text = Util.Size(t.Size);
      t.Item.SubItems[2].Text = t.Files.ToString("N0");
    }

    void UpdateSummary()
    {
      long total = 0;
      // Only ticked targets count toward the total.
      foreach (CleanTarget t in targets) if (t.On) total += t.Size;
      summary.Text = total > 0 ? Util.Size(total) + " of junk can be removed" : "Your PC is clean";
      summary.ForeColor = total > 0 ? UI.Ink : UI.Good;
    }

    static bool IsTooNew(CleanTarget t, FileEntry f)
    {
      // A SkipNewerThanHours of 0 or less turns the check off; with 24, a file modified 3 hours
      // ago is skipped and one modified 30 hours ago is kept.
      return t.SkipNewerThanHours > 0 && f.Modified > DateTime.Now.AddHours(-t.SkipNewerThanHours);
    }

    // ------------------------------------------------------------------ analyze

    static void Measure(CleanTarget t)
    {
      // Recycle Bin targets use the native size, Pattern targets count only matching files
      // directly inside each folder with no age check, and the others walk the tree and leave out
      // files that are too new; file errors are ignored, and the totals are written into the
      // target.
      long size = 0; long n = 0;
      if (t.RecycleBin) { size = Native.RecycleBinSize(out n); }
      else
      {
        foreach (string dir in t.Dirs)
        {
          if (!Directory.Exists(dir)) continue;
          if (t.Pattern != null)
          {
            try { foreach (string f in Directory.GetFiles(dir, t.Pattern)) { try { size += new FileInfo(f).Length; n++; } catch { } } } catch { }
          }
          else Native.Walk(dir, null, delegate(FileEntry f) { if (IsTooNew(t, f)) return; size += f.Size; n++; }, CancellationToken.None);
        }
      }
      t.Size = size; t.Files = n;
    }

    public async void Analyze()
    {
      if (busy) return;
      SetBusy(true, "Checking your PC...");
      summary.ForeColor = UI.Ink;
      IProgress<CleanTarget> p = new Progress<CleanTarget>(UpdateItem);
      // Targets are measured one at a time on a pool thread, and each report updates that row on
      // the UI thread.
      await Task.Run(delegate { foreach (CleanTarget t in targets) { Measure(t); p.Report(t); } });
      SetBusy(false, null);
      UpdateSummary();
    }

    // ------------------------------------------------------------------ clean

    public static void CleanOne(CleanTarget t, long[] acc)
    {
      // acc[0] collects bytes freed and acc[1] the deletes that failed, both through Interlocked;
      // for the Recycle Bin the freed amount is the drop in size, e.g. 500 before and 100 after
      // adds 400, kept at 0 or above if the bin grew.
      if (t.RecycleBin)
      {
        long n; long before = Native.RecycleBinSize(out n);
        Native.EmptyRecycleBin();
        long after = Native.RecycleBinSize(out n);
        Interlocked.Add(ref acc[0], Math.Max(0, before - after));
        return;
      }
      foreach (string dir in t.Dirs)
      {
        if (!Directory.Exists(dir)) continue;
        if (t.Pattern != null)
        {
          try
          {
            foreach (string f in Directory.GetFiles(dir, t.Pattern))
            {
              // Size is read before deleting because the file is gone afterwards; if reading fails
              // the delete still runs but adds 0 bytes.
              long sz = 0; try { sz = new FileInfo(f).Length; } catch { }
              if (Native.Delete(f)) Interlocked.Add(ref acc[0], sz);
              else Interlocked.Increment(ref acc[1]);
            }
          }
          catch { }
          // Pattern targets never remove folders.
          continue;
        }
        List<string> dirs = new List<string>();
        // Every folder found is recorded for removal afterwards; files that are too new are left,
        // and failed deletes count in acc[1].
        Native.Walk(dir, delegate(string full, string name) { dirs.Add(full); return true; }, delegate(FileEntry f)
        {
          if (IsTooNew(t, f)) return;
          if (Native.Delete(f.Path)) Interlocked.Add(ref acc[0], f.Size);
          else Interlocked.Increment(ref acc[1]);
        }, CancellationToken.None);
        // remove the emptied folders, deepest first (they were found top-down)
        for (int i = dirs.Count - 1; i >= 0; i--) Native.RemoveDir(dirs[i]);
      }
    }

    async void Clean()
    {
      if (busy) return;
      if (!Pro.Allow(this, "One-click cleaning")) return;
      // Snapshot of ticked targets taken before the background run, so ticks changed later do not
      // affect this run.
      List<CleanTarget> chosen = targets.Where(delegate(CleanTarget t) { return t.On; }).ToList();
      if (chosen.Count == 0) { MessageBox.Show("Tick at least one item to clean.", "DORTATIA PC Cleaner"); return; }

      SetBusy(true, "Cleaning...");
      long freed = 0;
      long skipped = 0;
      IProgress<CleanTarget> p = new Progress<CleanTarget>(delegate(CleanTarget t)
      {
        UpdateItem(t);
        // Reads the shared freed local when the callback runs, which can be later than the report.
        summary.Text = "Cleaning...  " + Util.Size(freed) + " freed";
      });
      long[] acc = new long[2]; // [0] bytes freed, [1] skipped
      await Task.Run(delegate
      {
        foreach (CleanTarget t in chosen)
        {
          CleanOne(t, acc);
          // freed and skipped are written after each target so the progress callback and the code
          // after the await see the running totals.
          freed = Interlocked.Read(ref acc[0]);
          skipped = Interlocked.Read(ref acc[1]);
          // Re-measuring shows what remains on the row, such as files that were skipped or too
          // new.
          Measure(t);
          p.Report(t);
        }
      });
      SetBusy(false, null);
      diskChanged();
      summary.Text = "Done!  " + Util.Size(freed) + " freed";
      summary.ForeColor = UI.Good;
      // skipped counts every delete that returned false.
      note.Text = skipped > 0 ? skipped.ToString("N0") + " files were in use by open apps and were safely skipped. Close your browsers/apps and clean again to remove more." : "Everything selected was cleaned.";
    }
  }
}
