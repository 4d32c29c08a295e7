/*
 * Builds a tab that searches chosen folders, or every ready fixed and removable drive, for files
 * whose extension is in one set, then lists them with size filtering, sorting, thumbnail preview
 * and deletion to the Recycle Bin. Scan walks the roots on a worker task while a timer reports the
 * shared running count. The finished list becomes all, ApplyFilter derives view from it by minimum
 * size, and SortAndShow orders view and sizes the list to match. The list pulls rows from view by
 * index, so every selection index is an index into view, and view must change only together with
 * VirtualListSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace LaptopCleaner
{
    // Find pictures or videos of any size, work out which are biggest, and see/preview them
    internal class MediaPage : TabPage
    {
        /// <summary>
        /// These two sets use the default case-sensitive comparer, so a lookup matches only the
        /// lowercase forms listed here; Scan tests the result of Util.Ext against them directly.
        /// </summary>
        public static readonly HashSet<string> ImageExt = new HashSet<string>(new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".heif", ".tif", ".tiff", ".raw", ".cr2", ".cr3", ".nef", ".arw", ".dng", ".orf", ".rw2", ".psd", ".svg", ".avif", ".jfif" });
        public static readonly HashSet<string> VideoExt = new HashSet<string>(new[] { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".3gp", ".mpg", ".mpeg", ".ts", ".mts", ".m2ts", ".vob", ".ogv", ".f4v" });
        /// <summary>
        /// Folder names are compared ignoring case; these are pruned only while the skip box is
        /// ticked, together with any name starting with "$" or ".".
        /// </summary>
        public static readonly HashSet<string> SkipDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "AppData", "Windows", "Program Files", "Program Files (x86)", "ProgramData", "$Recycle.Bin", "System Volume Information",
          "node_modules", ".git", "$WinREAgent", "Recovery", "$SysReset", "$Windows.~BT", "$Windows.~WS", "Windows.old" };

        readonly HashSet<string> exts;
        readonly string kind;
        readonly TextBox folder;
        readonly ComboBox minSize;
        readonly CheckBox skipSys;
        readonly Button scanBtn, stopBtn, biggestBtn, openBtn, showBtn, delBtn;
        readonly Label summary;
        readonly ListView lv;
        readonly PictureBox pic;
        readonly Label info;
        readonly ProgressBar bar;
        readonly System.Windows.Forms.Timer tick;
        /// <summary>
        /// all holds every match from the last scan; view is the filtered, sorted subset that backs
        /// the virtual list, and list indices always refer to view.
        /// </summary>
        List<FileEntry> all = new List<FileEntry>();
        List<FileEntry> view = new List<FileEntry>();
        /// <summary>
        /// Incremented on the scan worker and read by the UI timer, so both sides go through
        /// Interlocked.
        /// </summary>
        long found;
        CancellationTokenSource cts;
        int previewToken;
        /// <summary>
        /// sortCol is a column index (0 name, 1 size, 2 type, 3 date, 4 folder); size descending is
        /// the default order.
        /// </summary>
        int sortCol = 1; bool sortDesc = true;

        /// <summary>
        /// One entry per minimum-size choice, in the same order as the combo items, e.g. index 3 is
        /// 10 MB = 10,485,760 bytes.
        /// </summary>
        static readonly long[] MinSizes = { 0, 100 * 1024, 1024 * 1024, 10L * 1024 * 1024, 100L * 1024 * 1024, 1024L * 1024 * 1024 };

        public MediaPage(string kind, HashSet<string> exts, int defaultMin)
        {
            this.kind = kind; this.exts = exts; Text = kind;
            BackColor = UI.Bg;
            Padding = new Padding(UI.S(16), UI.S(10), UI.S(16), UI.S(12));

            // Scan bar
            var scanBar = UI.Bar();
            scanBar.Controls.Add(UI.Lbl("Look in:", 9.0f, FontStyle.Regular, UI.Ink));
            folder = new TextBox { Width = UI.S(330), Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                   Margin = new Padding(0, UI.S(5), UI.S(6), 0) };
            var browse = UI.Secondary("Browse..."); browse.Click += (s, e) => Browse();
            // The text "All drives" acts as a marker that Scan checks for instead of a folder
            // path.
            var whole = UI.Secondary("Whole PC"); whole.Click += (s, e) => folder.Text = "All drives";
            new ToolTip().SetToolTip(whole, "Search every drive on this PC");
            scanBtn = UI.Primary("Find " + kind.ToLower()); scanBtn.Click += (s, e) => Scan();
            stopBtn = UI.Secondary("Stop"); stopBtn.Enabled = false; stopBtn.Click += (s, e) => { if (cts != null) cts.Cancel(); };
            scanBar.Controls.AddRange(new Control[] { folder, browse, whole, scanBtn, stopBtn });

            // Options bar
            var opt = UI.Bar();
            opt.Controls.Add(UI.Lbl("Show files bigger than:", 9.0f, FontStyle.Regular, UI.Ink));
            minSize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = UI.S(110), Margin = new Padding(0, UI.S(5), UI.S(10), 0) };
            minSize.Items.AddRange(new object[] { "Any size", "100 KB", "1 MB", "10 MB", "100 MB", "1 GB" });
            minSize.SelectedIndex = defaultMin;
            minSize.SelectedIndexChanged += (s, e) => ApplyFilter();
            skipSys = new CheckBox { Text = "Skip system && app folders", Checked = true, AutoSize = true, Margin = new Padding(0, UI.S(8), UI.S(12), 0) };
            biggestBtn = UI.Secondary("Sort: Biggest first"); biggestBtn.Click += (s, e) => { sortCol = 1; sortDesc = true; SortAndShow(); };
            opt.Controls.AddRange(new Control[] { minSize, skipSys, biggestBtn });

            // For the kind "Videos" this reads "...list every video...", since the trailing s is
            // trimmed.
            summary = UI.Line("Click \"Find " + kind.ToLower() + "\" to list every " + kind.ToLower().TrimEnd('s') +
                              " and see which ones take the most space.", 11f, FontStyle.Bold, UI.Ink, 30);

            // List
            lv = UI.List();
            // In virtual mode the list holds no items of its own; Retrieve builds each row from
            // view on demand.
            lv.VirtualMode = true;
            lv.Columns.Add("Name", UI.S(260));
            lv.Columns.Add("Size", UI.S(90), HorizontalAlignment.Right);
            lv.Columns.Add("Type", UI.S(60));
            lv.Columns.Add("Modified", UI.S(100));
            lv.Columns.Add("Folder", UI.S(360));
            lv.RetrieveVirtualItem += Retrieve;
            // Clicking the current column flips the direction; a new column starts descending for
            // size and date (largest and newest first) and ascending otherwise, e.g. Name A to Z.
            lv.ColumnClick += (s, e) => { if (sortCol == e.Column) sortDesc = !sortDesc; else { sortCol = e.Column; sortDesc = e.Column == 1 || e.Column == 3; } SortAndShow(); };
            lv.DoubleClick += (s, e) => { var f = Selected(); if (f != null) Util.OpenFile(f.Path); };
            lv.SelectedIndexChanged += (s, e) => Preview();
            lv.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) DeleteSelected(); };

            // Preview pane
            var prev = new Panel { Dock = DockStyle.Right, Width = UI.S(290), Padding = new Padding(UI.S(12), 0, 0, 0) };
            pic = new PictureBox { Dock = DockStyle.Top, Height = UI.S(260), SizeMode = PictureBoxSizeMode.Zoom,
                                   BackColor = Color.FromArgb(230, 233, 239) };
            info = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.0f), ForeColor = UI.Ink,
                               Padding = new Padding(0, UI.S(8), 0, 0), Text = "Select a file to preview it.\nDouble-click to open." };
            prev.Controls.Add(info);
            prev.Controls.Add(pic);

            // Actions
            var act = UI.Bar();
            act.Dock = DockStyle.Bottom;
            act.Padding = new Padding(0, UI.S(8), 0, 0);
            openBtn = UI.Secondary("Open"); openBtn.Click += (s, e) => { var f = Selected(); if (f != null) Util.OpenFile(f.Path); };
            showBtn = UI.Secondary("Open file location"); showBtn.Click += (s, e) => { var f = Selected(); if (f != null) Util.ShowInFolder(f.Path); };
            delBtn = UI.DangerBtn("Delete selected (to Recycle Bin)"); delBtn.Click += (s, e) => DeleteSelected();
            act.Controls.AddRange(new Control[] { openBtn, showBtn, delBtn });

            // Progress
            bar = UI.Busy();
            // Every 250 ms the summary shows the running count while a scan is in progress.
            tick = new System.Windows.Forms.Timer { Interval = 250 };
            tick.Tick += (s, e) => summary.Text = "Searching...  " + Interlocked.Read(ref found).ToString("N0") + " " + kind.ToLower() + " found so far";

            // In WinForms docking, controls added later claim their edges first, so this order
            // decides which bars sit outermost and what space the list is left.
            Controls.Add(lv);
            Controls.Add(prev);
            Controls.Add(bar);
            Controls.Add(act);
            Controls.Add(summary);
            Controls.Add(opt);
            Controls.Add(scanBar);
        }

        void Browse()
        {
            // The dialog starts in the current folder only when the text box holds an existing
            // path, which is not the case for "All drives".
            using (var f = new FolderBrowserDialog { Description = "Choose where to look for " + kind.ToLower(), ShowNewFolderButton = false })
            {
                if (Directory.Exists(folder.Text)) f.SelectedPath = folder.Text;
                if (f.ShowDialog(this) == DialogResult.OK) folder.Text = f.SelectedPath;
            }
        }

        /// <summary>
        /// With several rows selected this returns only the first selected index; the guard covers
        /// indices left over from a larger view.
        /// </summary>
        FileEntry Selected()
        {
            if (lv.SelectedIndices.Count == 0) return null;
            int i = lv.SelectedIndices[0];
            return i < view.Count ? view[i] : null;
        }

        void Retrieve(object sender, RetrieveVirtualItemEventArgs e)
        {
            // A blank row is returned if the list asks for an index past the end of view, rather
            // than throwing.
            if (e.ItemIndex >= view.Count) { e.Item = new ListViewItem(""); return; }
            FileEntry f = view[e.ItemIndex];
            var item = new ListViewItem(f.Name);
            item.SubItems.Add(Util.Size(f.Size));
            item.SubItems.Add(Util.Ext(f.Path).TrimStart('.').ToUpper());
            // DateTime.MinValue stands for an unknown date and is shown as an empty cell.
            item.SubItems.Add(f.Modified == DateTime.MinValue ? "" : f.Modified.ToString("dd MMM yyyy"));
            item.SubItems.Add(Path.GetDirectoryName(f.Path));
            e.Item = item;
        }

        async void Scan()
        {
            var roots = new List<string>();
            if (folder.Text == "All drives")
            {
                // Only ready fixed and removable drives are searched; any drive that throws while
                // being queried is skipped.
                foreach (var d in DriveInfo.GetDrives())
                    try { if (d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)) roots.Add(d.RootDirectory.FullName); } catch { }
            }
            else
            {
                // A typed path that does not exist stops the scan before any state is reset.
                if (!Directory.Exists(folder.Text)) { MessageBox.Show("That folder doesn't exist. Click Browse to choose one.", "DORTATIA PC Cleaner"); return; }
                roots.Add(folder.Text);
            }

            cts = new CancellationTokenSource();
            var ct = cts.Token;
            // The checkbox is read here on the UI thread so the worker only uses a captured copy.
            bool skip = skipSys.Checked;
            found = 0;
            // Disabling Find prevents a second scan from starting while this one is running.
            scanBtn.Enabled = false; stopBtn.Enabled = true; bar.Visible = true;
            // The view is emptied and the list size set to 0 before the worker starts, so the list
            // does not show rows from the previous result while the scan runs.
            view = new List<FileEntry>();
            lv.VirtualListSize = 0;
            tick.Start();

            List<FileEntry> list = await Task.Run(() =>
            {
                var result = new List<FileEntry>();
                foreach (var root in roots)
                    Native.Walk(root, (full, name) => !skip || (!SkipDirs.Contains(name) && !name.StartsWith("$") && !name.StartsWith(".")),
                        f =>
                        {
                            // Extensions not in this page's set are ignored; each match is kept
                            // and counted for the timer.
                            if (exts.Contains(Util.Ext(f.Path)))
                            {
                                result.Add(f);
                                Interlocked.Increment(ref found);
                            }
                        }, ct);
                return result;
            });

            // After the await the code is back on the UI thread, so controls and all can be
            // updated directly.
            tick.Stop();
            all = list;
            scanBtn.Enabled = true; stopBtn.Enabled = false; bar.Visible = false;
            // Every completed scan resets the order to biggest first.
            sortCol = 1; sortDesc = true;
            ApplyFilter();
        }

        void ApplyFilter()
        {
            // Math.Max turns a missing selection (-1) into "Any size"; e.g. with "1 MB" a 900 KB
            // file is dropped and a file of exactly 1,048,576 bytes is kept.
            long min = MinSizes[Math.Max(0, minSize.SelectedIndex)];
            view = all.Where(f => f.Size >= min).ToList();
            SortAndShow();
        }

        void SortAndShow()
        {
            Comparison<FileEntry> cmp;
            switch (sortCol)
            {
                case 0: cmp = (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); break;
                case 2: cmp = (a, b) => string.Compare(Util.Ext(a.Path), Util.Ext(b.Path), StringComparison.OrdinalIgnoreCase); break;
                case 3: cmp = (a, b) => a.Modified.CompareTo(b.Modified); break;
                case 4: cmp = (a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase); break;
                default: cmp = (a, b) => a.Size.CompareTo(b.Size); break;
            }
            // The comparer is copied into c first; the new lambda captures c and calls it with the
            // arguments swapped, which reverses the order.
            if (sortDesc) { var c = cmp; cmp = (a, b) => c(b, a); }
            view.Sort(cmp);
            // Old selection indices pointed into the previous order, so the selection is cleared
            // before the list is resized.
            lv.SelectedIndices.Clear();
            lv.VirtualListSize = view.Count;
            lv.Invalidate();
            // After every sort or filter the list scrolls back to the top.
            if (view.Count > 0) lv.EnsureVisible(0);

            long total = view.Sum(f => f.Size);
            string[] names = { "name", "size", "type", "date", "folder" };
            // For example, sortCol 3 descending gives "sorted by date (desc)", and sortCol 1
            // ascending gives "smallest first".
            string how = sortCol == 1 ? (sortDesc ? "biggest first" : "smallest first") : ("sorted by " + names[sortCol] + (sortDesc ? " (desc)" : ""));
            // "No ... found" appears only when a finished scan returned nothing; otherwise the
            // count and total describe the filtered view.
            summary.Text = (all.Count == 0 && found == 0 && !stopBtn.Enabled)
                ? "No " + kind.ToLower() + " found here."
                : view.Count.ToString("N0") + " " + kind.ToLower() + "  •  " + Util.Size(total) + " in total  •  " + how;
        }

        void Preview()
        {
            FileEntry f = Selected();
            // Each call takes a new token; a thumbnail from an older call sees a mismatch and is
            // discarded, e.g. select A (token 1), then B (token 2), and A's late bitmap is
            // disposed.
            int token = ++previewToken;
            // The shown image is released before anything else, so nothing is left over from the
            // previous selection.
            if (pic.Image != null) { var old = pic.Image; pic.Image = null; old.Dispose(); }
            if (f == null) { info.Text = "Select a file to preview it.\nDouble-click to open."; return; }
            int count = lv.SelectedIndices.Count;
            if (count > 1)
            {
                long sel = 0;
                // With several rows selected the pane shows their combined size, but the thumbnail
                // below is still of the first selected file.
                foreach (int i in lv.SelectedIndices) if (i < view.Count) sel += view[i].Size;
                info.Text = count + " files selected\n" + Util.Size(sel) + " in total";
            }
            else
            {
                info.Text = f.Name + "\n\n" + Util.Size(f.Size) + "\n" +
                    (f.Modified == DateTime.MinValue ? "" : "Modified " + f.Modified.ToString("dd MMM yyyy, HH:mm")) + "\n\n" + Path.GetDirectoryName(f.Path);
            }
            // No thumbnail is requested for files that this attribute check reports as stored only
            // in the cloud.
            if (Native.IsCloudOnly(f.Attr)) { info.Text += "\n\n(Stored in OneDrive only - no local preview)"; return; }
            string path = f.Path;
            int size = UI.S(256);
            // The thumbnail is made on its own background STA thread so the UI stays responsive;
            // as a background thread it does not keep the process alive.
            var t = new Thread(() =>
            {
                Bitmap bmp = Native.Thumbnail(path, size);
                if (bmp == null) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // The bitmap is shown only if no newer preview began and the page still
                        // exists; otherwise it is disposed here.
                        if (token == previewToken && !IsDisposed) pic.Image = bmp; else bmp.Dispose();
                    }));
                }
                catch { bmp.Dispose(); }
            });
            t.IsBackground = true; t.SetApartmentState(ApartmentState.STA); t.Start();
        }

        void DeleteSelected()
        {
            // When this check returns false, nothing is deleted.
            if (!Pro.Allow(this, "Deleting files")) return;
            // Selected rows are turned into entries before the confirmation dialog, and indices
            // past the end of view are ignored.
            var sel = lv.SelectedIndices.Cast<int>().Where(i => i < view.Count).Select(i => view[i]).ToList();
            if (sel.Count == 0) { MessageBox.Show("Select the files you want to delete (Ctrl+click or Shift+click for several).", "DORTATIA PC Cleaner"); return; }
            long total = sel.Sum(f => f.Size);
            if (MessageBox.Show(this, "Move " + sel.Count + " file(s) (" + Util.Size(total) + ") to the Recycle Bin?" + "\n\nYou can restore them from the Recycle Bin if needed.",
                "DORTATIA PC Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The preview image is released before the files are deleted.
            if (pic.Image != null) { var old = pic.Image; pic.Image = null; old.Dispose(); }
            int failed = 0;
            Cursor = Cursors.WaitCursor;
            foreach (var f in sel)
            {
                // Each file goes to the Recycle Bin, with only error dialogs shown, and is removed
                // from all once it succeeds.
                try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); all.Remove(f); }
                catch { if (!File.Exists(f.Path)) all.Remove(f); else failed++; }
            }
            Cursor = Cursors.Default;
            // Refiltering rebuilds view from all, so deleted rows disappear and the selection is
            // cleared.
            ApplyFilter();
            if (failed > 0) MessageBox.Show(this, failed + " file(s) could not be deleted (they may be open in another app).", "DORTATIA PC Cleaner");
        }
    }
}
