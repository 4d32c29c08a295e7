/*
 * Shows the startup entries in a ListView, and each row keeps its StartupItem in Tag, so every
 * action reads the entry from Tag rather than from the displayed text. The list is filled the
 * first time the tab becomes visible or when Refresh is clicked: StartupData.Load runs on a worker
 * thread and the rows are built after the await. Turning entries on or off, and removing broken
 * ones, go through StartupData, then repaint or drop the affected rows and recompute the summary
 * and button states. Permission failures are gathered into one message at the end instead of one
 * per entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LaptopCleaner
{
    /// <summary>
    /// Tab that lists the programs which start with Windows and lets the user
    /// stop individual ones from running at start-up. Nothing is uninstalled.
    /// </summary>
    internal class StartupPage : TabPage
    {
        private readonly ListView lv;
        private readonly Label summary;
        private readonly Label note;
        private readonly Button disableBtn, enableBtn, removeBtn;
        /// <summary>
        /// Set at the start of Reload, so showing the tab again never reloads automatically; after
        /// the first load only Refresh reloads.
        /// </summary>
        private bool loaded;

        public StartupPage()
        {
            Text = "Startup Apps";
            BackColor = UI.Bg;
            Padding = new Padding(UI.S(16), UI.S(10), UI.S(16), UI.S(12));

            summary = UI.Line("Apps that open automatically when Windows starts", 16, FontStyle.Bold, UI.Ink, 38);
            note = UI.Line("Turning an app off doesn't uninstall it; it just stops it from opening by itself. This makes start-up faster. Changes apply next time you sign in.",
                9, FontStyle.Regular, UI.Muted, 24);

            var bar = UI.Bar();
            disableBtn = UI.Primary("Turn off");
            disableBtn.Click += delegate { SetSelected(false); };
            enableBtn = UI.Secondary("Turn on");
            enableBtn.Click += delegate { SetSelected(true); };
            var loc = UI.Secondary("Open file location");
            loc.Click += delegate { ShowLocation(); };
            var search = UI.Secondary("What is this? (search online)");
            search.Click += delegate { SearchOnline(); };
            removeBtn = UI.DangerBtn("Remove broken entry");
            removeBtn.Click += delegate { RemoveBroken(); };
            var refresh = UI.Secondary("Refresh");
            refresh.Click += delegate { Reload(); };
            bar.Controls.AddRange(new Control[] { disableBtn, enableBtn, loc, search, removeBtn, refresh });

            lv = UI.List();
            lv.Columns.Add("App", UI.S(230));
            lv.Columns.Add("Status", UI.S(90));
            lv.Columns.Add("Publisher", UI.S(190));
            lv.Columns.Add("Starts from", UI.S(190));
            lv.Columns.Add("Command", UI.S(420));
            lv.DoubleClick += delegate { ShowLocation(); };
            lv.SelectedIndexChanged += delegate { UpdateButtons(); };

            Controls.Add(lv);
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = UI.S(8) });
            Controls.Add(bar);
            Controls.Add(note);
            Controls.Add(summary);

            // Defers the first load until the tab is first shown, so building the form doesn't
            // read startup entries for a tab that is never opened.
            VisibleChanged += delegate
            {
                if (Visible && !loaded) Reload();
            };
            // With nothing selected, Turn off, Turn on and Remove all start disabled.
            UpdateButtons();
        }

        /// <summary>
        /// The code after the await resumes on the UI thread, which the ListView and label updates
        /// need. Clicking Refresh during a load starts a second load, and since each clears the
        /// list first, the one that finishes last decides the contents.
        /// </summary>
        private async void Reload()
        {
            // Set before the await so a VisibleChanged that fires while loading doesn't start
            // another load.
            loaded = true;
            summary.Text = "Loading...";
            List<StartupItem> list = await Task.Run(() => StartupData.Load());

            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (StartupItem it in list)
            {
                // The description is added only when it says something new: Name "Foo" with
                // Description "Foo Helper" shows "Foo  (Foo Helper)", while an empty description
                // or one equal to the name shows just "Foo".
                var row = new ListViewItem(string.IsNullOrEmpty(it.Description) || it.Description == it.Name
                    ? it.Name : it.Name + "  (" + it.Description + ")");
                // Status placeholder; PaintRow fills it so the status text logic is shared with
                // SetSelected.
                row.SubItems.Add("");
                // A missing publisher reads "Unknown" for a working entry but stays blank for a
                // broken one.
                row.SubItems.Add(string.IsNullOrEmpty(it.Publisher) ? (it.Missing ? "" : "Unknown") : it.Publisher);
                row.SubItems.Add(it.Where);
                row.SubItems.Add(it.Command ?? "");
                row.Tag = it;
                PaintRow(row);
                lv.Items.Add(row);
            }
            lv.EndUpdate();
            UpdateSummary();
            UpdateButtons();
        }

        private static void PaintRow(ListViewItem row)
        {
            var it = (StartupItem)row.Tag;
            // Broken takes precedence over the enabled flag, so a missing entry shows "Broken"
            // even when Enabled is true.
            row.SubItems[1].Text = it.Missing ? "Broken" : it.Enabled ? "On" : "Off";
            row.ForeColor = it.Missing ? UI.Danger : (it.Enabled ? UI.Ink : UI.Muted);
        }

        private void UpdateSummary()
        {
            // Counts are taken from the rows' Tags, so they reflect toggles and removed rows
            // without reloading.
            List<StartupItem> all = lv.Items.Cast<ListViewItem>().Select(r => (StartupItem)r.Tag).ToList();
            // Broken entries never count as on. Example: 12 rows, 11 enabled, 2 of those missing
            // gives on = 9 and "9 of 12 startup apps are on  •  2 broken", in the normal colour
            // since 9 is not over 10.
            int on = all.Count(i => i.Enabled && !i.Missing);
            int broken = all.Count(i => i.Missing);
            summary.Text = all.Count == 0
                ? "No startup apps found."
                : (on + " of " + all.Count + " startup apps are on" + (broken > 0 ? "  •  " + broken + " broken" : ""));
            // Only more than 10 active entries turns the headline to the warning colour; exactly
            // 10 stays normal.
            summary.ForeColor = on > 10 ? UI.Warn : UI.Ink;
        }

        private StartupItem Selected()
        {
            // Single-item actions use only the first selected row, even when several are selected.
            if (lv.SelectedItems.Count == 0) return null;
            return (StartupItem)lv.SelectedItems[0].Tag;
        }

        private void UpdateButtons()
        {
            // Buttons reflect the whole selection: one on and one off row enables both Turn off
            // and Turn on, while Remove needs every selected row to be broken.
            List<StartupItem> sel = lv.SelectedItems.Cast<ListViewItem>().Select(r => (StartupItem)r.Tag).ToList();
            disableBtn.Enabled = sel.Any(i => i.Enabled);
            enableBtn.Enabled = sel.Any(i => !i.Enabled);
            removeBtn.Enabled = sel.Count > 0 && sel.All(i => i.Missing);
        }

        private void SetSelected(bool on)
        {
            // When Pro.Allow returns false, nothing is changed.
            if (!Pro.Allow(this, "Changing startup apps")) return;
            var denied = new List<string>();
            foreach (ListViewItem row in lv.SelectedItems)
            {
                var it = (StartupItem)row.Tag;
                // Rows already in the requested state are skipped, so a mixed selection only
                // touches the ones that differ.
                if (it.Enabled == on) continue;
                try
                {
                    StartupData.SetEnabled(it, on);
                    // Repainting re-reads the item, so the row shows whatever state
                    // StartupData.SetEnabled left it in; a row whose call threw is not repainted.
                    PaintRow(row);
                }
                catch (Exception ex)
                {
                    // Permission errors are collected for one combined message after the loop; any
                    // other error is shown at once for that entry and the loop moves on.
                    if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                        denied.Add(it.Name);
                    else
                        MessageBox.Show(this, it.Name + ": " + ex.Message, "DORTATIA PC Cleaner");
                }
            }
            UpdateSummary();
            UpdateButtons();
            if (denied.Count > 0)
                MessageBox.Show(this,
                    "These apps start for all users, so changing them needs Administrator rights:\n\n" +
                    string.Join("\n", denied) +
                    "\n\nClick \"Run as Administrator\" at the top right, then try again.",
                    "DORTATIA PC Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowLocation()
        {
            StartupItem it = Selected();
            if (it == null)
            {
                MessageBox.Show("Select an app first.", "DORTATIA PC Cleaner");
                return;
            }
            // Prefers the program file when it exists, and otherwise the shortcut path, which is
            // not checked for existence here. The message only appears when neither is available,
            // and it quotes the expected program path if one is known.
            if (it.ExePath != null && File.Exists(it.ExePath)) { Util.ShowInFolder(it.ExePath); return; }
            if (it.LnkPath != null) { Util.ShowInFolder(it.LnkPath); return; }
            MessageBox.Show(this, "The program file for \"" + it.Name + "\" could not be found." +
                (it.ExePath != null ? "\n\nExpected at:\n" + it.ExePath : ""),
                "DORTATIA PC Cleaner");
        }

        private void SearchOnline()
        {
            StartupItem it = Selected();
            if (it == null)
            {
                MessageBox.Show("Select an app first.", "DORTATIA PC Cleaner");
                return;
            }
            // Example: Name "Foo" with ExePath ending in "foo.exe" gives the query "Foo foo.exe
            // startup program", which is then percent-encoded for the URL.
            string file = it.ExePath != null ? Path.GetFileName(it.ExePath) : "";
            string query = (it.Name + " " + file + " startup program").Trim();
            try
            {
                Process.Start(new ProcessStartInfo("https://www.bing.com/search?q=" + Uri.EscapeDataString(query))
                {
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private void RemoveBroken()
        {
            if (!Pro.Allow(this, "Removing startup entries")) return;
            // Only broken rows among the selection are taken; the button is normally enabled only
            // when all selected rows are broken anyway.
            List<ListViewItem> gone = lv.SelectedItems.Cast<ListViewItem>()
                .Where(r => ((StartupItem)r.Tag).Missing).ToList();
            if (gone.Count == 0) return;
            if (MessageBox.Show(this,
                    "Remove " + gone.Count + " broken startup entr" + (gone.Count == 1 ? "y" : "ies") + "?\n\n" +
                    "Their programs no longer exist, so they can't start anyway.",
                    "DORTATIA PC Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            var denied = new List<string>();
            foreach (ListViewItem row in gone)
            {
                var it = (StartupItem)row.Tag;
                // The row is dropped only after RemoveEntry succeeds, so entries that fail stay
                // visible. Removing rows inside the loop works because it iterates the copied list
                // gone rather than SelectedItems.
                try { StartupData.RemoveEntry(it); row.Remove(); }
                catch (Exception ex)
                {
                    if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                        denied.Add(it.Name);
                    else
                        MessageBox.Show(this, it.Name + ": " + ex.Message, "DORTATIA PC Cleaner");
                }
            }
            // Recounts from the remaining rows, so removed entries leave the totals.
            UpdateSummary();
            UpdateButtons();
            if (denied.Count > 0)
                MessageBox.Show(this,
                    "These entries need Administrator rights to remove:\n\n" + string.Join("\n", denied) +
                    "\n\nClick \"Run as Administrator\" at the top right, then try again.",
                    "DORTATIA PC Cleaner");
        }
    }
}
