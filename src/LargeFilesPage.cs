/*
 * Scans one folder or every ready fixed and removable drive on a worker task and builds an
 * in-memory index: every file of at least 10 MB, plus per-folder direct sizes, file counts,
 * subtree totals and child lists. When the scan finishes, the UI thread swaps in the new index.
 * The page then draws one of two views from it, a sorted and filtered file list or a folder
 * drill-down with owner-drawn share bars. The filter boxes, column clicks, folder navigation and
 * deletions all re-render from the stored index rather than rescanning. Deleting sends files to
 * the Recycle Bin and subtracts their sizes from the cached totals so the views stay consistent.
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
    // "What's using my space" — finds the biggest files on the PC and shows how the space is
    // actually split between files and folders.
    internal class LargeFilesPage : TabPage
    {
        private readonly TextBox folder;
        private readonly ComboBox viewBox, typeBox, minSize;
        private readonly CheckBox skipSys;
        private readonly Button scanBtn, stopBtn, upBtn, openBtn, showBtn, delBtn;
        private readonly Label summary, breakdown;
        private readonly ListView lv;
        private readonly ProgressBar bar;
        private readonly System.Windows.Forms.Timer tick;
        /// <summary>
        /// Folder whose children the folder view shows; null means the top level listing every
        /// scanned root.
        /// </summary>
        private string current;
        /// <summary>
        /// Incremented by the worker for every file seen and read by the progress timer, so both
        /// sides go through Interlocked.
        /// </summary>
        private long scanned;
        /// <summary>
        /// A new source is created per scan; the Stop button cancels whichever scan is current.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Thresholds in bytes, index-aligned with the "Bigger than" entries: 10L &lt;&lt; 20 is 10
        /// × 1,048,576 = 10 MB, and 1L &lt;&lt; 30 is 1 GB.
        /// </summary>
        private static readonly long[] MinSizes =
            { 10L << 20, 50L << 20, 100L << 20, 500L << 20, 1L << 30 };
        /// <summary>
        /// Index-aligned with the Type combo, and entries 1 onward are the exact strings Category
        /// returns, because filtering compares by that text.
        /// </summary>
        private static readonly string[] Cats = { "All types", "Videos", "Images", "Audio", "Archives",
                                                  "Installers", "Disk images", "Documents", "Other" };
        private static readonly HashSet<string> Audio = new HashSet<string>
            { ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma", ".opus", ".aiff" };
        private static readonly HashSet<string> Archive = new HashSet<string>
            { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".tgz", ".cab", ".zst" };
        private static readonly HashSet<string> Installer = new HashSet<string>
            { ".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle", ".apk", ".dmg" };
        private static readonly HashSet<string> DiskImg = new HashSet<string>
            { ".iso", ".img", ".vhd", ".vhdx", ".vmdk", ".vdi", ".qcow2", ".wim", ".esd", ".ova" };
        private static readonly HashSet<string> Docs = new HashSet<string>
            { ".pdf", ".doc", ".docx", ".ppt", ".pptx", ".xls", ".xlsx", ".csv", ".txt", ".epub", ".pst", ".ost" };

        /// <summary>
        /// Builds three stacked rows (location and scan buttons, view and filter controls, summary
        /// and breakdown lines), then the list, a progress bar and the bottom action bar.
        /// </summary>
        public LargeFilesPage()
        {
            Text = "Large Files"; BackColor = UI.Bg;
            Padding = new Padding(UI.S(16), UI.S(10), UI.S(16), UI.S(12));

            FlowLayoutPanel top = UI.Bar();
            top.Controls.Add(UI.Lbl("Look in:", 9, FontStyle.Regular, UI.Ink));
            folder = new TextBox { Width = UI.S(330),
                Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Margin = new Padding(0, UI.S(5), UI.S(6), 0) };
            Button browse = UI.Secondary("Browse...");
            browse.Click += delegate { Browse(); };
            // Uses the root of the drive holding the system folder, which is not necessarily C:.
            Button c = UI.Secondary("Drive C:");
            c.Click += delegate { folder.Text = Path.GetPathRoot(Environment.SystemDirectory); };
            Button whole = UI.Secondary("Whole PC");
            // "All drives" is a sentinel that Scan checks for instead of a path.
            whole.Click += delegate { folder.Text = "All drives"; };
            scanBtn = UI.Primary("Find large files");
            scanBtn.Click += delegate { Scan(); };
            stopBtn = UI.Secondary("Stop"); stopBtn.Enabled = false;
            // Cancelling only signals the token; Scan itself finishes, restores the buttons and
            // shows partial results.
            stopBtn.Click += delegate { if (cts != null) cts.Cancel(); };
            top.Controls.AddRange(new Control[] { folder, browse, c, whole, scanBtn, stopBtn });

            FlowLayoutPanel filt = UI.Bar();
            filt.Controls.Add(UI.Lbl("Show:", 9, FontStyle.Regular, UI.Ink));
            viewBox = Combo(150, "Biggest files", "Biggest folders");
            viewBox.SelectedIndexChanged += delegate { UpdateMode(); RenderView(); };
            filt.Controls.Add(viewBox);
            filt.Controls.Add(UI.Lbl("Type:", 9, FontStyle.Regular, UI.Ink));
            typeBox = Combo(120, Cats);
            typeBox.SelectedIndexChanged += delegate { RenderView(); };
            filt.Controls.Add(typeBox);
            filt.Controls.Add(UI.Lbl("Bigger than:", 9, FontStyle.Regular, UI.Ink));
            minSize = Combo(90, "10 MB", "50 MB", "100 MB", "500 MB", "1 GB");
            // Index 1 is 50 MB; index 0 (10 MB) matches KeepAtLeast, so every threshold can be
            // served from the stored list.
            minSize.SelectedIndex = 1;
            minSize.SelectedIndexChanged += delegate { RenderView(); };
            filt.Controls.Add(minSize);
            skipSys = new CheckBox { Text = "Skip system && app folders", Checked = true, AutoSize = true,
                Margin = new Padding(0, UI.S(8), UI.S(12), 0) };
            filt.Controls.Add(skipSys);

            summary = UI.Line("Find the biggest files on your PC, or see which folders use the most space.",
                              11, FontStyle.Bold, UI.Ink, 28);
            breakdown = UI.Line("", 9, FontStyle.Regular, UI.Muted, 22);

            lv = UI.List();
            lv.ColumnClick += delegate (object s, ColumnClickEventArgs e)
            {
                // Clicking the active column flips direction; a new column starts descending for
                // columns 1 and 3 (size, and date or file count) and ascending for the text
                // columns.
                if (sortCol == e.Column) sortDesc = !sortDesc;
                else { sortCol = e.Column; sortDesc = (e.Column == 1 || e.Column == 3); }
                RenderView();
            };
            lv.DoubleClick += delegate { Activate(); };

            // Draw a usage bar in the "Share" column for folder views.
            lv.OwnerDraw = true;
            lv.DrawColumnHeader += delegate (object s, DrawListViewColumnHeaderEventArgs e) { e.DrawDefault = true; };
            // Painting is done per sub-item in DrawShare, so the item-level event paints nothing
            // itself.
            lv.DrawItem += delegate (object s, DrawListViewItemEventArgs e) { };
            lv.DrawSubItem += DrawShare;

            lv.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) Activate();
                else if (e.KeyCode == Keys.Back) GoUp();
                else if (e.KeyCode == Keys.Delete) DeleteSelected();
            };

            FlowLayoutPanel bot = UI.Bar(); bot.Dock = DockStyle.Bottom; bot.Padding = new Padding(0, UI.S(8), 0, 0);
            upBtn = UI.Secondary("Up one folder");
            upBtn.Click += delegate { GoUp(); };
            openBtn = UI.Secondary("Open");
            openBtn.Click += delegate { Activate(); };
            showBtn = UI.Secondary("Open file location");
            showBtn.Click += delegate { ShowLocation(); };
            delBtn = UI.DangerBtn("Delete selected (to Recycle Bin)");
            delBtn.Click += delegate { DeleteSelected(); };
            bot.Controls.AddRange(new Control[] { upBtn, openBtn, showBtn, delBtn });

            bar = UI.Busy();
            tick = new System.Windows.Forms.Timer { Interval = 250 };
            tick.Tick += delegate { summary.Text = "Measuring...  " + Interlocked.Read(ref scanned).ToString("N0") + " files checked"; };

            // Docking is laid out in reverse order of addition, so the bars added last are placed
            // before the list added first.
            Controls.Add(lv); Controls.Add(bar); Controls.Add(bot);
            Controls.Add(breakdown); Controls.Add(summary); Controls.Add(filt); Controls.Add(top);
            // Applies the initial view's button visibility and enablement before any scan.
            UpdateMode();
        }

        // Last scan's index, so the user can explore folders without rescanning.
        private List<FileEntry> files = new List<FileEntry>();
        /// <summary>
        /// Subtree size per folder path; keys ignore case, matching Windows path comparison.
        /// </summary>
        private Dictionary<string, long> total = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bytes of files sitting directly in each folder, excluding subfolders.
        /// </summary>
        private Dictionary<string, long> direct = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// File count per folder, covering its whole subtree after the scan's roll-up step.
        /// </summary>
        private Dictionary<string, long> count = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Immediate subfolders of each folder, used for drilling down in the folder view.
        /// </summary>
        private Dictionary<string, List<string>> children = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private List<string> roots = new List<string>();
        /// <summary>
        /// Stays false until the first scan completes, so filter changes before then render
        /// nothing.
        /// </summary>
        private bool hasData;
        private int sortCol = 1;       // default: biggest first
        private bool sortDesc = true;

        // Speed / usability guards so a scan of a huge drive stays snappy and responsive.
        private const long KeepAtLeast = 10L << 20;   // only consider files over 10 MB for the list
        private const int MaxRows = 5000;             // never load tens of thousands of rows at once

        // Share column: paints a proportional usage bar with the percentage text (owner-draw).
        private void DrawShare(object sender, DrawListViewSubItemEventArgs e)
        {
            // Only the Share cells carry a double in Tag; every other cell falls back to default
            // drawing.
            if (!(e.SubItem.Tag is double)) { e.DrawDefault = true; return; }
            double frac = (double)e.SubItem.Tag;
            Rectangle r = e.Bounds;
            bool sel = e.Item.Selected;
            // The selection background is repainted by hand because this cell is owner-drawn:
            // highlight when the list has focus, light grey when it does not.
            using (SolidBrush bg = new SolidBrush(sel
                    ? (lv.Focused ? SystemColors.Highlight : Color.FromArgb(217, 217, 217))
                    : lv.BackColor))
                e.Graphics.FillRectangle(bg, r);
            // The bar leaves room at the right for the percentage text but never shrinks below a
            // minimum width on narrow columns.
            Rectangle track = new Rectangle(r.X + UI.S(6), r.Y + r.Height / 2 - UI.S(4),
                                            Math.Max(UI.S(20), r.Width - UI.S(64)), UI.S(8));
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(226, 230, 237)))
                e.Graphics.FillRectangle(tb, track);
            // The fraction is clamped to 1, so the fill never overruns the track; 0.4 on a
            // 120-pixel track fills 48 pixels.
            int fill = (int)Math.Round(track.Width * Math.Min(1.0, frac));
            // At least 25% paints danger, at least 10% paints warning, and anything smaller paints
            // the accent colour.
            Color c = frac >= 0.25 ? UI.Danger : frac >= 0.10 ? UI.Warn : UI.Accent;
            if (fill > 0)
                using (SolidBrush fb = new SolidBrush(c))
                    e.Graphics.FillRectangle(fb, new Rectangle(track.X, track.Y, fill, track.Height));
            // The percentage text goes in the space to the right of the track.
            Rectangle tr = new Rectangle(track.Right + UI.S(6), r.Y, r.Right - track.Right - UI.S(6), r.Height);
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, lv.Font, tr,
                sel && lv.Focused ? SystemColors.HighlightText : e.Item.ForeColor,
                TextFormatFlags.VerticalCenter);
        }

        private static ComboBox Combo(int w, params string[] items)
        {
            // A drop-down list prevents free text, so SelectedIndex always refers to a listed
            // entry.
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = UI.S(w),
                Margin = new Padding(0, UI.S(5), UI.S(12), 0) };
            c.Items.AddRange(items);
            c.SelectedIndex = 0;
            return c;
        }

        private bool FolderView { get { return viewBox.SelectedIndex == 1; } }

        private void UpdateMode()
        {
            // Type and size filters only apply to files, and deleting is offered only in the file
            // view.
            typeBox.Enabled = minSize.Enabled = !FolderView;
            upBtn.Visible = FolderView;
            delBtn.Visible = !FolderView;
            openBtn.Text = FolderView ? "Open folder" : "Open";
            // The sort resets to size descending because column meanings differ between the views
            // (column 2 is Type in one and Share in the other).
            sortCol = 1; sortDesc = true;
        }

        private void Browse()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "Choose where to look for large files"; d.ShowNewFolderButton = false;
                // The dialog opens at the current text only when it names an existing folder; the
                // "All drives" sentinel is ignored.
                if (Directory.Exists(folder.Text)) d.SelectedPath = folder.Text;
                if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath;
            }
        }

        /// <summary>
        /// The first set containing the extension wins, checked in the order below; unmatched
        /// extensions count as "Other".
        /// </summary>
        public static string Category(string path)
        {
            string e = Util.Ext(path);
            if (MediaPage.VideoExt.Contains(e)) return "Videos";
            if (MediaPage.ImageExt.Contains(e)) return "Images";
            if (Audio.Contains(e)) return "Audio";
            if (Archive.Contains(e)) return "Archives";
            if (Installer.Contains(e)) return "Installers";
            if (DiskImg.Contains(e)) return "Disk images";
            if (Docs.Contains(e)) return "Documents";
            return "Other";
        }

        // ---- scanning ----

        private static string ParentDir(string p) { int i = p.LastIndexOf('\\'); return i > 0 ? p.Substring(0, i) : p; }

        /// <summary>
        /// Results are built into local collections on a worker and assigned to the fields only
        /// after the await, back on the UI thread, so renders never see a half-built index.
        /// </summary>
        private async void Scan()
        {
            List<string> roots = new List<string>();
            // For whole-PC scans, a drive whose properties throw is skipped instead of ending the
            // scan.
            if (folder.Text == "All drives")
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                    try { if (d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)) roots.Add(d.RootDirectory.FullName.TrimEnd('\\')); } catch { }
            }
            else if (Directory.Exists(folder.Text)) roots.Add(folder.Text.TrimEnd('\\'));
            else { MessageBox.Show("That folder doesn't exist. Click Browse to choose one.", "DORTATIA PC Cleaner"); return; }

            cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;
            // The checkbox is read here on the UI thread because controls must not be touched from
            // the worker.
            bool skip = skipSys.Checked;

            // Resetting the counter before the timer starts keeps the first progress text from
            // showing the previous scan's count.
            scanned = 0;
            scanBtn.Enabled = false; stopBtn.Enabled = true; bar.Visible = true;
            lv.Items.Clear(); breakdown.Text = "";
            tick.Start();

            List<FileEntry> fl = new List<FileEntry>();
            Dictionary<string, long> tot = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, long> dir = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, long> cnt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> kids = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            await Task.Run(delegate
            {
                // Record every folder in the tree, starting with the roots, so the folder
                // breakdown is accurate; only FILES are filtered by size.
                List<string> dirs = new List<string>(roots);
                foreach (string root in roots)
                {
                    Native.Walk(root,
                        delegate (string full, string name)
                        {
                            // Returning false rejects a folder; only accepted folders are recorded
                            // in dirs.
                            if (skip && (MediaPage.SkipDirs.Contains(name) || name.StartsWith("$") || name.StartsWith("."))) return false;
                            dirs.Add(full);
                            return true;
                        },
                        delegate (FileEntry f)
                        {
                            Interlocked.Increment(ref scanned);
                            string p = ParentDir(f.Path);
                            // Every file adds to its folder's direct size and count, but only
                            // files of at least KeepAtLeast enter the list.
                            long v; dir.TryGetValue(p, out v); dir[p] = v + f.Size;
                            long cv; cnt.TryGetValue(p, out cv); cnt[p] = cv + 1;
                            if (f.Size >= KeepAtLeast) fl.Add(f);
                        }, ct);
                }

                // Size of each folder = size of the files directly in it + everything beneath.
                foreach (string d in dirs) { long v; dir.TryGetValue(d, out v); tot[d] = v; long cv; cnt.TryGetValue(d, out cv); cnt[d] = cv; }
                HashSet<string> isroot = new HashSet<string>(roots, StringComparer.OrdinalIgnoreCase);
                // Longest paths go first, so each folder has already absorbed its descendants
                // before it is added to its parent; C:\A\B (5 MB) folds into C:\A (3 MB direct, 8
                // MB total) before C:\A folds into C:.
                foreach (string d in dirs.OrderByDescending(x => x.Length))
                {
                    // Roots are never folded upward; for "C:", ParentDir returns "C:" itself,
                    // which would double its total.
                    if (isroot.Contains(d)) continue;
                    string p = ParentDir(d);
                    // A folder whose parent was never recorded does not feed any total.
                    if (!tot.ContainsKey(p)) continue;
                    tot[p] += tot[d]; cnt[p] += cnt[d];
                    List<string> kl;
                    if (!kids.TryGetValue(p, out kl)) kids[p] = kl = new List<string>();
                    kl.Add(d);
                }
            });

            tick.Stop();
            scanBtn.Enabled = true; stopBtn.Enabled = false; bar.Visible = false;

            // Even a cancelled scan replaces the old index with the partial one.
            files = fl; total = tot; direct = dir; count = cnt; children = kids;
            this.roots = roots;
            // With one root, the folder view opens inside it; with several, it opens on the drive
            // list.
            current = roots.Count == 1 ? roots[0] : null;
            hasData = true;
            RenderView();
            // The prefix is added after RenderView because rendering rewrites the summary text.
            if (ct.IsCancellationRequested) summary.Text = "Stopped early (partial results).  " + summary.Text;
        }

        private void RenderView()
        {
            if (!hasData) return;
            if (FolderView) ShowFolders();
            else ShowFiles();
        }

        private List<FileEntry> FilteredFiles()
        {
            // Math.Max guards against SelectedIndex being -1; index 0 of the Type box means no
            // category filter.
            long min = MinSizes[Math.Max(0, minSize.SelectedIndex)];
            string cat = typeBox.SelectedIndex <= 0 ? null : Cats[typeBox.SelectedIndex];
            return files.Where(f => f.Size >= min && (cat == null || Category(f.Path) == cat)).ToList();
        }

        private void ShowFiles()
        {
            List<FileEntry> f = FilteredFiles();
            Comparison<FileEntry> cmp;
            switch (sortCol)
            {
                case 0: cmp = (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); break;
                case 2: cmp = (a, b) => string.Compare(Category(a.Path), Category(b.Path), StringComparison.OrdinalIgnoreCase); break;
                case 3: cmp = (a, b) => a.Modified.CompareTo(b.Modified); break;
                case 4: cmp = (a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase); break;
                default: cmp = (a, b) => a.Size.CompareTo(b.Size); break;
            }
            // Descending order reuses the ascending comparer with its arguments swapped.
            if (sortDesc) { Comparison<FileEntry> inner = cmp; cmp = (a, b) => inner(b, a); }
            f.Sort(cmp);

            lv.BeginUpdate(); lv.Items.Clear();
            SetColumns("Name", 270, "Size", 90, "Type", 90, "Modified", 100, "Folder", 420);
            // The full filtered list is sorted first, so the cap keeps the top MaxRows in the
            // chosen order; the totals below still cover every match.
            foreach (FileEntry e in f.Take(MaxRows))
            {
                ListViewItem it = new ListViewItem(e.Name);
                it.SubItems.Add(Util.Size(e.Size));
                it.SubItems.Add(Category(e.Path));
                // DateTime.MinValue marks an unknown date and shows as blank.
                it.SubItems.Add(e.Modified == DateTime.MinValue ? "" : e.Modified.ToString("dd MMM yyyy"));
                it.SubItems.Add(Path.GetDirectoryName(e.Path));
                it.Tag = e;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
            long sum = f.Sum(x => x.Size);
            summary.Text = f.Count.ToString("N0") + " files bigger than " + minSize.Text + "  •  " + Util.Size(sum) + " in total" + (f.Count > MaxRows ? "  •  showing the biggest " + MaxRows.ToString("N0") : "");
            // Type totals are grouped over all filtered files, largest first, not just the rows
            // shown.
            breakdown.Text = "By type:  " + string.Join("   •   ",
                f.GroupBy(x => Category(x.Path)).Select(g => new { Key = g.Key, S = g.Sum(x => x.Size) })
                 .OrderByDescending(x => x.S).Select(x => x.Key + " " + Util.Size(x.S)));
        }

        private void ShowFolders()
        {
            List<string> list; long d;
            if (current == null)
            {
                // At the top level the share denominator is the sum of all root totals.
                list = roots; d = roots.Sum(r => Get(total, r));
            }
            else if (children.TryGetValue(current, out List<string> cl)) { list = cl; d = Get(total, current); }
            else { list = new List<string>(); d = Get(total, current); }

            var rows = list.Select(p => new { Path = p, Name = current == null ? p + "\\" : Path.GetFileName(p), Size = Get(total, p), Count = Get(count, p), Dir = true }).ToList();
            // An extra row holds files sitting directly in the current folder, so the rows add up
            // to the folder total: subfolders of 6 GB and 2 GB plus 1 GB of direct files give 9
            // GB.
            if (current != null && Get(direct, current) > 0)
                rows.Add(new { Path = current, Name = "(files directly in this folder)", Size = Get(direct, current), Count = 0L, Dir = false });

            switch (sortCol)
            {
                case 0: rows = sortDesc ? rows.OrderByDescending(x => x.Name).ToList() : rows.OrderBy(x => x.Name).ToList(); break;
                case 3: rows = sortDesc ? rows.OrderByDescending(x => x.Count).ToList() : rows.OrderBy(x => x.Count).ToList(); break;
                // Any other column, including Share and Full path, sorts by size, since share is
                // proportional to size.
                default: rows = sortDesc ? rows.OrderByDescending(x => x.Size).ToList() : rows.OrderBy(x => x.Size).ToList(); break;
            }

            lv.BeginUpdate(); lv.Items.Clear();
            SetColumns("Folder", 300, "Size", 90, "Share of space", 190, "Files", 90, "Full path", 360);
            foreach (var x in rows)
            {
                double frac = d > 0 ? (double)x.Size / d : 0;
                ListViewItem it = new ListViewItem(x.Name);
                it.SubItems.Add(Util.Size(x.Size));
                // Shares under 10% keep one decimal (0.034 shows "3.4%"), larger ones are whole
                // numbers (0.42 shows "42%").
                var sub = it.SubItems.Add(((frac * 100).ToString(frac < 0.1 ? "0.0" : "0")) + "%");
                sub.Tag = frac;
                it.SubItems.Add(x.Dir ? x.Count.ToString("N0") : "");
                it.SubItems.Add(x.Path);
                // The direct-files row gets no Tag, so Activate ignores it and ShowLocation falls
                // back to the current folder.
                it.Tag = x.Dir ? x.Path : null;
                if (!x.Dir) it.ForeColor = UI.Muted;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
            // Up is possible from any non-root folder, or from a root when there are several roots
            // to return to.
            upBtn.Enabled = current != null && (roots.Count > 1 || !roots.Contains(current, StringComparer.OrdinalIgnoreCase));
            summary.Text = (current ?? "All drives") + "  •  " + Util.Size(d);
            breakdown.Text = "Double-click a folder to look inside it.  Backspace goes up.";
        }

        private void SetColumns(params object[] spec)
        {
            // Arguments come in pairs of header text and width; columns are rebuilt only when the
            // headers differ, so re-rendering the same view keeps existing columns and their
            // widths.
            bool same = lv.Columns.Count == spec.Length / 2;
            for (int i = 0; same && i < lv.Columns.Count; i++) if (lv.Columns[i].Text != (string)spec[i * 2]) same = false;
            if (same) return;
            lv.Columns.Clear();
            // Spec index 2 is the second column's header (Size), the only right-aligned column.
            for (int i = 0; i < spec.Length; i += 2) lv.Columns.Add((string)spec[i], UI.S((int)spec[i + 1]), i == 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        }

        private static long Get(Dictionary<string, long> d, string k) { long v; return d.TryGetValue(k, out v) ? v : 0; }

        private void Activate()
        {
            if (lv.SelectedItems.Count == 0) return;
            object t = lv.SelectedItems[0].Tag;
            if (FolderView)
            {
                // The direct-files row has no string Tag and does nothing here.
                string p = t as string; if (p == null) return;
                List<string> cl;
                // A folder with subfolders is entered; a folder without any is shown in Explorer
                // instead.
                if (children.TryGetValue(p, out cl) && cl.Count > 0) { current = p; ShowFolders(); }
                else Util.ShowInFolder(p);
            }
            else if (t is FileEntry) Util.OpenFile(((FileEntry)t).Path);
        }

        private void GoUp()
        {
            if (!FolderView || current == null) return;
            // At a root, going up leads to the drive list only when several roots exist; with a
            // single root it stays.
            if (roots.Contains(current, StringComparer.OrdinalIgnoreCase)) { if (roots.Count > 1) current = null; else return; }
            else current = ParentDir(current);
            ShowFolders();
        }

        private void ShowLocation()
        {
            if (lv.SelectedItems.Count == 0) { MessageBox.Show("Select a file or folder first.", "DORTATIA PC Cleaner"); return; }
            object t = lv.SelectedItems[0].Tag;
            if (t is FileEntry) Util.ShowInFolder(((FileEntry)t).Path);
            else if (t is string) Util.ShowInFolder((string)t);
            else if (current != null) Util.ShowInFolder(current);
        }

        private void DeleteSelected()
        {
            // Deletion is handled only in the file view; in the folder view the key and button do
            // nothing.
            if (FolderView) return;   // deleting is done on files, not whole folders
            if (!Pro.Allow(this, "Deleting files")) return;
            List<FileEntry> sel = lv.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as FileEntry).Where(f => f != null).ToList();
            if (sel.Count == 0) { MessageBox.Show("Select the files you want to delete (Ctrl+click or Shift+click for several).", "DORTATIA PC Cleaner"); return; }
            long sum = sel.Sum(f => f.Size);
            if (MessageBox.Show(this, "Move " + sel.Count + " file(s) (" + Util.Size(sum) + ") to the Recycle Bin?\n\nYou can restore them from the Recycle Bin if needed. Space is only freed after you empty the Recycle Bin.",
                "DORTATIA PC Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            int failed = 0;
            Cursor = Cursors.WaitCursor;
            foreach (FileEntry f in sel)
            {
                bool ok;
                // Files go to the Recycle Bin, with dialogs shown only on errors.
                try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); ok = true; }
                catch { ok = !File.Exists(f.Path); }
                if (!ok) { failed++; continue; }
                // The cached index is updated in place instead of rescanning.
                files.Remove(f);
                // Keep the folder totals in step, otherwise Delete doesn't free the space you were watching.
                string d = ParentDir(f.Path);
                if (direct.ContainsKey(d)) direct[d] -= f.Size;
                // Walks up through each recorded ancestor; deleting 2 GB C:\U\a\v.mp4 under root
                // C:\U lowers C:\U\a and C:\U, then stops because C: is not recorded.
                while (total.ContainsKey(d))
                {
                    total[d] -= f.Size;
                    if (count.ContainsKey(d)) count[d] -= 1;
                    string up = ParentDir(d);
                    // ParentDir returns its input when there is no backslash left, which ends the
                    // walk at a drive root.
                    if (up == d) break;
                    d = up;
                }
            }
            Cursor = Cursors.Default;
            // Re-rendering drops the deleted rows and refreshes the totals; failures are reported
            // once, after all files have been tried.
            RenderView();
            if (failed > 0) MessageBox.Show(this, failed + " file(s) could not be deleted (they may be in use or protected by Windows).", "DORTATIA PC Cleaner");
        }
    }
}
