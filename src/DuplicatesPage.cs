/*
 * Scans one folder, or every ready fixed and removable drive, for files with identical content,
 * shows each set as a group in a checkable list, and moves ticked copies to the Recycle Bin. Scan
 * reads the options on the UI thread and runs Find on a worker. The worker reports progress only
 * through progressText, which a timer copies into the summary label. Find keeps files that share a
 * size, then a quick hash, then a full hash; Fill builds the groups and AutoSelect leaves one copy
 * per group unticked. The filling flag mutes the ItemChecked handler during bulk changes, and
 * previewToken drops thumbnails that arrive late.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace LaptopCleaner
{
    class DuplicatesPage : TabPage
    {
        /// <summary>
        /// Size of the read buffer and of the FileStream buffer; the quick hash reads one Chunk
        /// from the start and one from the end.
        /// </summary>
        const int Chunk = 65536;

        readonly TextBox folder;
        readonly ComboBox typeBox, minSize, keepBox;
        readonly CheckBox skipSys;
        readonly Button scanBtn, stopBtn;
        readonly Label summary;
        readonly ListView lv;
        readonly PictureBox pic;
        readonly Label info;
        readonly ProgressBar bar;
        readonly Timer tick;
        CancellationTokenSource cts;
        /// <summary>
        /// Written by the worker thread and read by the timer on the UI thread; volatile makes the
        /// timer see the newest string.
        /// </summary>
        volatile string progressText = "";
        /// <summary>
        /// Raised by every Preview call; a finished thumbnail is shown only if the token it
        /// captured still matches.
        /// </summary>
        int previewToken;
        /// <summary>
        /// True while code changes items or checks in bulk, so the ItemChecked handler skips its
        /// per-item work until one UpdateSummary at the end.
        /// </summary>
        bool filling;

        /// <summary>
        /// Indexed by minSize.SelectedIndex, so the order must match that combo's items; the first
        /// entry is 1, not 0, so empty files never pass the size filter in Find.
        /// </summary>
        static readonly long[] MinSizes = { 1, 100 * 1024, 1048576, 10 * 1048576, 100 * 1048576 };   // all / 100KB / 1MB / 10MB / 100MB

        public DuplicatesPage()
        {
            Text = "Duplicates";
            BackColor = UI.Bg;
            Padding = new Padding(UI.S(16), UI.S(10), UI.S(16), UI.S(12));

            var top = UI.Bar();
            top.Controls.Add(UI.Lbl("Look in:", 9, FontStyle.Regular, UI.Ink));
            folder = new TextBox { Width = UI.S(330), Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Margin = new Padding(0, UI.S(5), UI.S(6), 0) };
            var browse = UI.Secondary("Browse..."); browse.Click += (s, e) => Browse();
            // Scan compares the box text against this exact string, so typing it by hand has the
            // same effect.
            var whole = UI.Secondary("Whole PC"); whole.Click += (s, e) => folder.Text = "All drives";
            scanBtn = UI.Primary("Find duplicates"); scanBtn.Click += (s, e) => Scan();
            // Only requests cancellation; Scan restores the buttons itself once Find returns.
            stopBtn = UI.Secondary("Stop"); stopBtn.Enabled = false; stopBtn.Click += (s, e) => { if (cts != null) cts.Cancel(); };
            top.Controls.AddRange(new Control[] { folder, browse, whole, scanBtn, stopBtn });

            var opts = UI.Bar();
            opts.Controls.Add(UI.Lbl("Look for:", 9, FontStyle.Regular, UI.Ink));
            typeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = UI.S(150), Margin = new Padding(0, UI.S(5), UI.S(12), 0) };
            typeBox.Items.AddRange(new object[] { "Photos & videos", "Photos only", "Videos only", "All files" }); typeBox.SelectedIndex = 0;
            opts.Controls.Add(typeBox);
            opts.Controls.Add(UI.Lbl("Bigger than:", 9, FontStyle.Regular, UI.Ink));
            minSize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = UI.S(100), Margin = new Padding(0, UI.S(5), UI.S(12), 0) };
            minSize.Items.AddRange(new object[] { "Any size", "100 KB", "1 MB", "10 MB", "100 MB" }); minSize.SelectedIndex = 1;
            opts.Controls.Add(minSize);
            skipSys = new CheckBox { Text = "Skip system && app folders", Checked = true, AutoSize = true, Margin = new Padding(0, UI.S(8), UI.S(12), 0) };
            opts.Controls.Add(skipSys);

            summary = UI.Line("Finds exact copies of the same file (even with different names) so you can free up space safely.", 11f, FontStyle.Bold, UI.Ink, 30);

            lv = UI.List();
            lv.CheckBoxes = true;
            lv.ShowGroups = true;
            lv.Columns.Add("Name", UI.S(250));
            lv.Columns.Add("Action", UI.S(70));
            lv.Columns.Add("Size", UI.S(85), HorizontalAlignment.Right);
            lv.Columns.Add("Modified", UI.S(110));
            lv.Columns.Add("Folder", UI.S(380));
            lv.ItemChecked += (s, e) =>
            {
                // The count guard keeps MarkAction from indexing SubItems[1] on an item that has
                // no Action column.
                if (filling || e.Item.SubItems.Count < 2) return;
                MarkAction(e.Item); UpdateSummary();
            };
            lv.SelectedIndexChanged += (s, e) => Preview();
            lv.DoubleClick += (s, e) => { var it = Selected(); if (it != null) Util.OpenFile(it.Path); };

            var preview = new Panel { Dock = DockStyle.Right, Width = UI.S(270), Padding = new Padding(UI.S(12), 0, 0, 0) };
            pic = new PictureBox { Dock = DockStyle.Top, Height = UI.S(220), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(230, 233, 239) };
            info = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9), ForeColor = UI.Ink, Padding = new Padding(0, UI.S(8), 0, 0), Text = "Ticked files will be deleted.\nUnticked files are kept.\n\nOne copy in every group is always kept." };
            // The Fill label is added before the Top picture because WinForms docks in reverse
            // z-order, so the picture takes its strip first and the label gets the rest.
            preview.Controls.Add(info); preview.Controls.Add(pic);

            var bot = UI.Bar();
            bot.Dock = DockStyle.Bottom;
            bot.Padding = new Padding(0, UI.S(8), 0, 0);
            bot.Controls.Add(UI.Lbl("Keep the:", 9, FontStyle.Regular, UI.Ink));
            keepBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = UI.S(170), Margin = new Padding(0, UI.S(5), UI.S(8), 0) };
            keepBox.Items.AddRange(new object[] { "Oldest copy (original)", "Newest copy", "Shortest folder path" }); keepBox.SelectedIndex = 0;
            // Changing the rule reruns AutoSelect, which replaces any ticks the user set by hand.
            keepBox.SelectedIndexChanged += (s, e) => AutoSelect();
            var openBtn = UI.Secondary("Open");
            openBtn.Click += (s, e) => { var it = Selected(); if (it != null) Util.OpenFile(it.Path); };
            var revealBtn = UI.Secondary("Open file location");
            revealBtn.Click += (s, e) => { var it = Selected(); if (it != null) Util.ShowInFolder(it.Path); };
            var delBtn = UI.DangerBtn("Delete ticked (to Recycle Bin)");
            delBtn.Click += (s, e) => DeleteChecked();
            bot.Controls.AddRange(new Control[] { keepBox, openBtn, revealBtn, delBtn });

            bar = UI.Busy();
            tick = new Timer { Interval = 250 };
            // Runs on the UI thread, so it is the one place that moves worker progress into a
            // control.
            tick.Tick += (s, e) => summary.Text = progressText;

            Controls.Add(lv);
            Controls.Add(preview);
            Controls.Add(bar);
            Controls.Add(bot);
            Controls.Add(summary);
            Controls.Add(opts);
            Controls.Add(top);
        }

        void Browse()
        {
            using (var d = new FolderBrowserDialog { Description = "Choose where to look for duplicate files", ShowNewFolderButton = false })
            {
                // Preselects only a real folder; with "All drives" in the box the dialog opens at
                // its default location.
                if (Directory.Exists(folder.Text)) d.SelectedPath = folder.Text;
                if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath;
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or when the Tag is not a FileEntry.
        /// </summary>
        FileEntry Selected() => lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Tag as FileEntry : null;

        // ======================================================= scan =========
        async void Scan()
        {
            // Reads every option before the await, because Find runs on the thread pool and must
            // not touch controls.
            var roots = new List<string>();
            if (folder.Text == "All drives")
            {
                foreach (var drv in DriveInfo.GetDrives())
                {
                    // Each drive is queried inside its own try, so one drive that throws does not
                    // stop the others from being added.
                    try { if (drv.IsReady && (drv.DriveType == DriveType.Fixed || drv.DriveType == DriveType.Removable)) roots.Add(drv.RootDirectory.FullName); } catch { }
                }
            }
            else if (Directory.Exists(folder.Text)) roots.Add(folder.Text);
            else { MessageBox.Show("That folder doesn't exist. Click Browse to choose one.", "DORTATIA PC Cleaner"); return; }

            // exts stays null for "All files" (index 3), which Find treats as no extension filter;
            // index 0 builds a new set joining both lists.
            HashSet<string> exts = null;
            switch (typeBox.SelectedIndex)
            {
                case 0: exts = new HashSet<string>(MediaPage.ImageExt.Concat(MediaPage.VideoExt)); break;
                case 1: exts = MediaPage.ImageExt; break;
                case 2: exts = MediaPage.VideoExt; break;
            }
            // Math.Max maps SelectedIndex -1 to the first entry instead of indexing out of range.
            long min = MinSizes[Math.Max(0, minSize.SelectedIndex)];
            bool skip = skipSys.Checked;

            cts = new CancellationTokenSource();
            var ct = cts.Token;
            scanBtn.Enabled = false; stopBtn.Enabled = true; bar.Visible = true;

            // Clearing under filling keeps the ItemChecked handler from running for removed items.
            filling = true; lv.Items.Clear(); lv.Groups.Clear(); filling = false;
            // The old thumbnail is detached first and then disposed.
            if (pic.Image != null) { var im = pic.Image; pic.Image = null; im.Dispose(); }

            progressText = "Listing files...";
            tick.Start();
            int cloudSkipped = 0;
            // The out value lands in the captured local on the worker and is read only after the
            // await has completed.
            var groups = await Task.Run(() => Find(roots, exts, min, skip, ct, out cloudSkipped));

            // After the await, the code is back on the UI thread through the Windows Forms
            // synchronization context, so controls can be changed here.
            tick.Stop(); scanBtn.Enabled = true; stopBtn.Enabled = false; bar.Visible = false;
            // Also runs after Stop, listing every group confirmed before cancellation.
            Fill(groups);
            // Fill ends in UpdateSummary, which has already written the counts that this prefixes.
            if (ct.IsCancellationRequested) summary.Text = "Stopped.  " + summary.Text;
            info.Text = "Ticked files will be deleted.\nUnticked files are kept.\n\nOne copy in every group is always kept."
                      + (cloudSkipped > 0 ? "\n\n" + cloudSkipped.ToString("N0") + " OneDrive online-only files were skipped (checking them would download them)." : "");
        }

        /// <summary>
        /// Gathers candidates with Native.Walk, keeps only sizes seen twice, and splits each size
        /// group first by quick hash and then by full hash, returning sets ordered by bytes they
        /// waste.
        /// </summary>
        List<List<FileEntry>> Find(List<string> roots, HashSet<string> exts, long min, bool skip, CancellationToken ct, out int cloudSkipped)
        {
            var files = new List<FileEntry>();
            int cloud = 0;
            foreach (var root in roots)
                Native.Walk(root, (full, name) => !skip || (!MediaPage.SkipDirs.Contains(name) && !name.StartsWith("$") && !name.StartsWith(".")),
                    f =>
                    {
                        // Files smaller than the chosen minimum are dropped before any other
                        // check.
                        if (f.Size < min) return;
                        if (exts != null && !exts.Contains(Util.Ext(f.Path))) return;
                        if (Native.IsCloudOnly(f.Attr)) { cloud++; return; }   // hashing it would force a download
                        files.Add(f);
                        // Progress is refreshed once every 500 kept files, not on every file.
                        if (files.Count % 500 == 0) progressText = "Listing files...  " + files.Count.ToString("N0") + " found";
                    }, ct);
            // Assigned only after all roots are walked, so the caller sees the total.
            cloudSkipped = cloud;

            // 1) group by size - cheap, and most files are unique here
            var bySize = files.GroupBy(f => f.Size).Where(g => g.Count() > 1).OrderByDescending(g => g.Key).ToList();
            // total counts only files in shared-size groups; done grows one whole size group at a
            // time.
            int total = bySize.Sum(g => g.Count()), done = 0;

            var result = new List<List<FileEntry>>();
            foreach (var g in bySize)
            {
                // Cancellation is checked between size groups; sets found so far are still
                // returned.
                if (ct.IsCancellationRequested) break;
                progressText = "Comparing files...  " + done.ToString("N0") + " of " + total.ToString("N0") + " checked  •  " + result.Count.ToString("N0") + " duplicate groups so far";
                var list = g.ToList();
                // 2) quick hash (first + last 64 KB) narrows it down
                foreach (var byQuick in Regroup(list, f => Hash(f.Path, true, ct)))
                {
                    // small files are read whole by the quick hash
                    if (g.Key <= 128 * 1024) { result.Add(byQuick); continue; }
                    // 3) confirm with a full hash
                    result.AddRange(Regroup(byQuick, f => Hash(f.Path, false, ct)));
                }
                // Counts every file of the size group, including files dropped by Regroup.
                done += g.Count();
            }
            // Orders by reclaimable bytes, size × (copies − 1): three 10 MB copies (20 MB) come
            // before two 15 MB copies (15 MB).
            return result.OrderByDescending(d => d[0].Size * (d.Count - 1)).ToList();
        }

        /// <summary>
        /// Buckets files by the key and returns only buckets holding two or more files; keys A, B,
        /// A, C give one list of two. A file whose key throws or is null is left out.
        /// </summary>
        static List<List<FileEntry>> Regroup(List<FileEntry> list, Func<FileEntry, string> key)
        {
            var map = new Dictionary<string, List<FileEntry>>();
            foreach (var f in list)
            {
                string k;
                // A file that cannot be opened or read just drops out of the comparison.
                try { k = key(f); } catch { continue; }
                if (k == null) continue;
                List<FileEntry> l;
                if (!map.TryGetValue(k, out l)) map[k] = l = new List<FileEntry>();
                l.Add(f);
            }
            return map.Values.Where(x => x.Count > 1).ToList();
        }

        /// <summary>
        /// Returns the MD5 as hyphen-separated hex from BitConverter, or null on cancellation,
        /// which Regroup treats as a dropped file.
        /// </summary>
        static string Hash(string path, bool quick, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return null;
            // The wide FileShare lets files that other processes hold open for writing or deleting
            // still be read.
            using (var s = new FileStream(Native.IoPath(path), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, Chunk, FileOptions.SequentialScan))
            using (var md5 = MD5.Create())
            {
                var buf = new byte[Chunk];
                if (quick)
                {
                    // Trace for a 100 KB (102400 byte) file: the first read takes 65536 bytes,
                    // then the seek goes to max(65536, 36864) = 65536 and reads the last 36864, so
                    // the whole file is hashed without overlap. Any file up to 128 KB is hashed
                    // whole this way, which is why Find skips the full hash for those sizes.
                    int n = ReadFull(s, buf); md5.TransformBlock(buf, 0, n, null, 0);
                    if (s.Length > Chunk) { s.Seek(Math.Max(Chunk, s.Length - Chunk), SeekOrigin.Begin); n = ReadFull(s, buf); md5.TransformBlock(buf, 0, n, null, 0); }
                }
                else
                {
                    int r;
                    // Cancellation is checked on each 64 KB block, so large files stop promptly.
                    while ((r = s.Read(buf, 0, buf.Length)) > 0) { if (ct.IsCancellationRequested) return null; md5.TransformBlock(buf, 0, r, null, 0); }
                }
                // An empty final block closes the hash after all data went through TransformBlock.
                md5.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(md5.Hash);
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; stops when the buffer is
        /// full or the stream ends, and returns 0 for an empty file.
        /// </summary>
        static int ReadFull(Stream s, byte[] buf)
        {
            int n = 0, r;
            while (n < buf.Length && (r = s.Read(buf, n, buf.Length - n)) > 0) n += r;
            return n;
        }

        /// <summary>
        /// Rebuilds the list from scratch, one ListViewGroup per set with its items oldest first,
        /// then calls AutoSelect to set the ticks and the group headers.
        /// </summary>
        void Fill(List<List<FileEntry>> groups)
        {
            filling = true;
            lv.BeginUpdate();
            lv.Items.Clear(); lv.Groups.Clear();
            int n = 0;
            foreach (var list in groups)
            {
                n++;
                var grp = new ListViewGroup();
                // Stored as a boxed long; SetHeader and UpdateSummary unbox it with a (long) cast,
                // so it must stay a long.
                grp.Tag = list[0].Size;
                lv.Groups.Add(grp);
                foreach (var f in list.OrderBy(x => x.Modified))   // oldest (first) one is kept by default
                {
                    var it = new ListViewItem(f.Name, grp);
                    it.SubItems.Add("");
                    it.SubItems.Add(Util.Size(f.Size));
                    // DateTime.MinValue is shown as a blank date.
                    it.SubItems.Add(f.Modified == DateTime.MinValue ? "" : f.Modified.ToString("dd MMM yyyy"));
                    it.SubItems.Add(Path.GetDirectoryName(f.Path));
                    it.Tag = f;
                    lv.Items.Add(it);
                }
            }
            lv.EndUpdate();
            filling = false;
            AutoSelect();
        }

        /// <summary>
        /// Wasted space is size × (copies − 1); three 2 MB copies show 4 MB wasted.
        /// </summary>
        void SetHeader(ListViewGroup g)
        {
            long size = (long)g.Tag;
            int n = g.Items.Count;
            g.Header = n + " identical copies  •  " + Util.Size(size) + " each  •  " + Util.Size(size * (n - 1)) + " wasted";
        }

        /// <summary>
        /// The Action text and the colour follow the check state, so ticked rows read Delete.
        /// </summary>
        void MarkAction(ListViewItem it)
        {
            it.SubItems[1].Text = it.Checked ? "Delete" : "Keep";
            it.ForeColor = it.Checked ? UI.Danger : UI.Good;
        }

        /// <summary>
        /// Chooses one item to keep in each group by the keepBox rule and ticks all the others. The
        /// oldest rule breaks ties by shorter path; the shortest-path rule breaks ties by age.
        /// </summary>
        void AutoSelect()
        {
            filling = true;
            lv.BeginUpdate();
            foreach (ListViewGroup g in lv.Groups)
            {
                var items = g.Items.Cast<ListViewItem>().ToList();
                // Groups emptied by deletion are skipped.
                if (items.Count == 0) continue;
                ListViewItem keep;
                switch (keepBox.SelectedIndex)
                {
                    case 1: keep = items.OrderByDescending(x => ((FileEntry)x.Tag).Modified).First(); break;
                    case 2: keep = items.OrderBy(x => ((FileEntry)x.Tag).Path.Length).ThenBy(x => ((FileEntry)x.Tag).Modified).First(); break;
                    default: keep = items.OrderBy(x => ((FileEntry)x.Tag).Modified).ThenBy(x => ((FileEntry)x.Tag).Path.Length).First(); break;
                }
                foreach (var it in items)
                {
                    // Compares references, so exactly one item per group stays unticked even when
                    // two copies share a date and path length.
                    it.Checked = it != keep;
                    MarkAction(it);
                }
                SetHeader(g);
            }
            lv.EndUpdate();
            filling = false;
            UpdateSummary();
        }

        /// <summary>
        /// wasted covers every group with two or more items, whatever is ticked; toDelete sums only
        /// the ticked files.
        /// </summary>
        void UpdateSummary()
        {
            long wasted = 0, toDelete = 0;
            int n = 0;
            foreach (ListViewGroup g in lv.Groups) if (g.Items.Count > 1) wasted += (long)g.Tag * (g.Items.Count - 1);
            foreach (ListViewItem it in lv.CheckedItems) { n++; toDelete += ((FileEntry)it.Tag).Size; }
            int groups = lv.Groups.Count;
            summary.Text = groups == 0 ? "No duplicates found here."
                : groups.ToString("N0") + " sets of duplicates  •  " + Util.Size(wasted) + " wasted  •  " + n.ToString("N0") + " files ticked (" + Util.Size(toDelete) + ")";
            summary.ForeColor = groups == 0 ? UI.Good : UI.Ink;
        }

        void DeleteChecked()
        {
            // Returns without doing anything when Pro.Allow returns false.
            if (!Pro.Allow(this, "Removing duplicates")) return;
            // Copied into a list because the loop below removes items, which would change
            // CheckedItems while it is being read.
            var toDel = lv.CheckedItems.Cast<ListViewItem>().ToList();
            if (toDel.Count == 0) { MessageBox.Show("Tick the copies you want to delete.", "DORTATIA PC Cleaner"); return; }

            // make sure at least one copy is always left behind
            foreach (ListViewGroup g in lv.Groups)
            {
                // The whole deletion is refused if any group has every copy ticked; the first such
                // group is scrolled into view.
                if (g.Items.Count == 0) continue;
                bool allChecked = g.Items.Cast<ListViewItem>().All(x => x.Checked);
                if (allChecked)
                {
                    g.Items[0].EnsureVisible();
                    MessageBox.Show(this, "Every copy of \"" + g.Items[0].Text + "\" is ticked.\n\nUntick at least one copy so you keep the file.", "DORTATIA PC Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // This is the planned total; fewer bytes are freed if some deletes fail.
            long freed = toDel.Sum(x => ((FileEntry)x.Tag).Size);
            if (MessageBox.Show(this, "Move " + toDel.Count + " duplicate file(s) (" + Util.Size(freed) + ") to the Recycle Bin?\n\nOne copy of each file is kept. You can restore files from the Recycle Bin if needed.", "DORTATIA PC Cleaner",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // The shown thumbnail is disposed before any deletion, since the selected item may be
            // removed.
            if (pic.Image != null) { var im = pic.Image; pic.Image = null; im.Dispose(); }
            Cursor = Cursors.WaitCursor;
            int failed = 0;
            filling = true;
            lv.BeginUpdate();
            foreach (var it in toDel)
            {
                var f = (FileEntry)it.Tag;
                // DeleteFile sends the file to the Recycle Bin and throws on failure. If it threw
                // but the file is gone, the row is removed anyway; otherwise the row stays and
                // counts as failed.
                try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); it.Remove(); }
                catch { if (!File.Exists(f.Path)) it.Remove(); else failed++; }
            }
            // groups with fewer than two copies no longer count as duplicates
            foreach (ListViewGroup g in lv.Groups.Cast<ListViewGroup>().ToList())
            {
                // A group left with one or no copies is removed together with its last item, which
                // then needs no deleting.
                if (g.Items.Count < 2)
                {
                    foreach (var x in g.Items.Cast<ListViewItem>().ToList()) x.Remove();
                    lv.Groups.Remove(g);
                }
                else SetHeader(g);
            }
            lv.EndUpdate();
            filling = false;
            Cursor = Cursors.Default;
            UpdateSummary();
            // Failures are reported only after the list and summary are updated.
            if (failed > 0) MessageBox.Show(this, failed + " file(s) could not be deleted (they may be open in another app).", "DORTATIA PC Cleaner");
        }

        void Preview()
        {
            var it = Selected();
            // The token is raised even when nothing is selected, so a thumbnail still loading for
            // the old selection is thrown away.
            int token = ++previewToken;
            if (pic.Image != null) { var im = pic.Image; pic.Image = null; im.Dispose(); }
            if (it == null) return;
            info.Text = it.Name + "\n\n" + Util.Size(it.Size) + "\n" + (it.Modified == DateTime.MinValue ? "" : "Modified " + it.Modified.ToString("dd MMM yyyy, HH:mm")) + "\n\n" + Path.GetDirectoryName(it.Path);

            var path = it.Path; int size = UI.S(256);
            // Each selection starts its own thread, so several may run at once; the token decides
            // which result is shown.
            var t = new Thread(() =>
            {
                var bmp = Native.Thumbnail(path, size);
                if (bmp == null) return;
                // BeginInvoke moves the result to the UI thread; a stale token or a disposed page
                // disposes the bitmap, as does a BeginInvoke that throws.
                try { BeginInvoke(new Action(() => { if (token != previewToken || IsDisposed) bmp.Dispose(); else pic.Image = bmp; })); }
                catch { bmp.Dispose(); }
            });
            // A background thread does not keep the process alive when the app closes.
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }
    }
}
