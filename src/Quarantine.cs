/*
 * Quarantines a file by XOR-scrambling it with a repeating key into a .qtn data file under the
 * local application-data folder, writing a .info text file of Key=Value lines with the original
 * path, reason, date and size, and only then deleting the original. Both files are named by the same
 * random id, so every operation depends on the pair staying together. List rebuilds QItem records
 * from the .info files, Restore runs the same XOR copy back out and then removes the pair, and
 * Purge removes expired pairs. QuarantineForm shows List's result, keeps each QItem in its row's
 * Tag, and reloads from disk after each restore or delete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LaptopCleaner
{
    /// <summary>
    /// A safe place for files that look dangerous but that you don't want - or aren't able - to
    /// delete (a file that is locked or owned by the system returns "Access denied" even when
    /// you open it).  Instead of *moving* the file, the cleaner reads it and writes a scrambled
    /// copy into its own folder.  Because the copy is scrambled and the original is deleted,
    /// it can never run - no matter what you double-click - yet you lose nothing: the file is
    /// put back exactly on request.
    /// </summary>
    internal static class Quarantine
    {
        /// <summary>
        /// Age in days after which Purge removes an item; the form's note text shows the same
        /// number.
        /// </summary>
        public const int KeepDays = 30;
        /// <summary>
        /// Repeating XOR key used by Copy: byte k of a stream is XORed with Key[k % 16], so
        /// changing these bytes leaves existing .qtn files decoding to garbage.
        /// </summary>
        static readonly byte[] Key = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08,
                                       0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10 };

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORTATIA PC Cleaner\\Quarantine"); }
        }
        /// <summary>
        /// Each item is a pair of files named by its id: the scrambled content (.qtn) and the
        /// metadata text (.info).
        /// </summary>
        static string DataFile(string id) { return Path.Combine(Folder, id + ".qtn"); }
        static string InfoFile(string id) { return Path.Combine(Folder, id + ".info"); }

        /// <summary>
        /// Copies in 64 KiB chunks while XORing with Key; i counts the bytes already written, so
        /// the key position carries on across chunks, e.g. the first byte of the second chunk is
        /// offset 65536 and uses Key[65536 % 16] = Key[0]. Because XOR undoes itself, the same
        /// method scrambles on Add and unscrambles on Restore.
        /// </summary>
        static void Copy(Stream from, Stream to)
        {
            var buf = new byte[65536];
            long i = 0;
            int n;
            while ((n = from.Read(buf, 0, buf.Length)) > 0)
            {
                for (int j = 0; j < n; j++) buf[j] ^= Key[(i + j) % Key.Length];
                to.Write(buf, 0, n);
                i += n;
            }
        }

        /// <summary>Quarantine one file.  Returns null on success or an error message.</summary>
        public static string Add(string path, string reason)
        {
            // A file that is already gone counts as success and returns null, so callers show no
            // error for it.
            if (!File.Exists(path)) return null;
            Directory.CreateDirectory(Folder);
            // 32 hex digits without dashes, used as the base name of both the .qtn and the .info
            // file.
            string id = Guid.NewGuid().ToString("N");
            long size;
            // FileShare.ReadWrite | FileShare.Delete lets the read succeed while other handles
            // still have the file open for writing or deletion; FileMode.CreateNew on the target
            // throws rather than overwrite an existing .qtn.
            try
            {
                // Read it - open for read only, so we never modify the evidence - and write a
                // scrambled copy.  The scrambling is what makes it unusable; the original is
                // removed once the .info is written too.
                using (var from = new FileStream(Native.IoPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var to = new FileStream(DataFile(id), FileMode.CreateNew, FileAccess.Write))
                {
                    // Length is taken before copying and is what the .info Size line records.
                    size = from.Length;
                    Copy(from, to);
                }
                // The .info is written before the original is deleted, and List accepts only items
                // whose .info has a Path line and whose .qtn exists. Line breaks in the reason
                // become spaces because each key must stay on one line, and the date uses the
                // round-trip "o" format so List can parse it back with RoundtripKind.
                File.WriteAllLines(InfoFile(id), new[]
                {
                    "Path=" + path,
                    "Reason=" + (reason ?? "").Replace('\r', ' ').Replace('\n', ' '),
                    "Date=" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                    "Size=" + size.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch (Exception e)
            {
                // A failed read or write (a full disk, say) can leave a partial .qtn or .info, so
                // both are removed before the message is returned; the original is still in place.
                TryDelete(DataFile(id));
                TryDelete(InfoFile(id));
                return e is UnauthorizedAccessException ? "access denied" : e.Message;
            }
            // The original is deleted only after the scrambled copy and the .info are complete and
            // closed; if that delete fails, both are discarded and the original stays where it was.
            if (!Native.Delete(path))
            {
                TryDelete(DataFile(id));
                TryDelete(InfoFile(id));
                return "the file is in use or protected";
            }
            return null;
        }

        /// <summary>Everything currently in quarantine, newest first.</summary>
        public static List<QItem> List()
        {
            var list = new List<QItem>();
            // A folder that was never created means nothing has been quarantined, so the result is
            // an empty list.
            if (!Directory.Exists(Folder)) return list;
            foreach (var info in Directory.GetFiles(Folder, "*.info"))
            {
                // An unreadable .info is skipped without a message, so one bad entry does not hide
                // the rest.
                try
                {
                    var q = new QItem { Id = Path.GetFileNameWithoutExtension(info) };
                    foreach (var line in File.ReadAllLines(info))
                    {
                        // Each line is split at its first '=', so a path or reason that contains
                        // '=' keeps the rest intact, e.g. "Path=C:\a=b.exe" gives the key "Path"
                        // and the value "C:\a=b.exe"; lines without '=' are ignored.
                        int k = line.IndexOf('=');
                        if (k < 0) continue;
                        string key = line.Substring(0, k), val = line.Substring(k + 1);
                        // A Date or Size that fails to parse stays DateTime.MinValue or 0; the
                        // form shows such a date as blank, and Purge never treats it as expired.
                        if (key == "Path") q.OriginalPath = val;
                        else if (key == "Reason") q.Reason = val;
                        else if (key == "Date") DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out q.Date);
                        else if (key == "Size") long.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out q.Size);
                    }
                    // An .info without a Path, or whose .qtn is gone, is left out of the list but
                    // stays on disk.
                    if (q.OriginalPath != null && File.Exists(DataFile(q.Id))) list.Add(q);
                }
                catch { }
            }
            // Newest first; items whose date could not be read (MinValue) sort last.
            return list.OrderByDescending(q => q.Date).ToList();
        }

        /// <summary>
        /// Reads and parses every .info file on each call.
        /// </summary>
        public static int Count() { return List().Count; }

        /// <summary>Restore one file to where it was.  Returns the path it was restored to.</summary>
        public static string Restore(QItem q)
        {
            string target = q.OriginalPath;
            // If a file already exists at the original path, the restore gets a new name instead
            // of overwriting it: for C:\x\a.exe the tries are "a (restored).exe", then "a
            // (restored 2).exe", and so on up to 999. If all of them are taken, the loop ends on
            // the last name and CreateNew below throws.
            if (File.Exists(target))
            {
                string dir = Path.GetDirectoryName(target), name = Path.GetFileNameWithoutExtension(target), ext = Path.GetExtension(target);
                for (int n = 1; n < 1000; n++)
                {
                    target = Path.Combine(dir, name + " (restored" + (n > 1 ? " " + n : "") + ")" + ext);
                    if (!File.Exists(target)) break;
                }
            }
            // Recreates the original folder if it no longer exists.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // An exception while copying leaves the quarantine pair in place, because Remove runs
            // only after the copy has finished.
            using (var from = new FileStream(DataFile(q.Id), FileMode.Open, FileAccess.Read))
            using (var to = new FileStream(Native.IoPath(target), FileMode.CreateNew, FileAccess.Write))
                Copy(from, to);          // XOR, so this undoes the scrambling
            Remove(q);
            return target;
        }

        /// <summary>
        /// Deletes both files of an item; TryDelete ignores errors, so a file that cannot be
        /// deleted is left without notice.
        /// </summary>
        public static void Remove(QItem q)
        {
            TryDelete(DataFile(q.Id));
            TryDelete(InfoFile(q.Id));
        }

        /// <summary>Delete quarantined files that are older than KeepDays.  Returns how many were removed.</summary>
        public static int Purge()
        {
            int n = 0;
            try
            {
                // An item is removed only if it has a readable date older than KeepDays; with
                // KeepDays 30, an item dated 31 days ago goes and one dated 29 days ago stays. Any
                // exception stops the pass and returns the count so far.
                foreach (var q in List())
                    if (q.Date != DateTime.MinValue && q.Date < DateTime.Now.AddDays(-KeepDays)) { Remove(q); n++; }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Deletes the file if it exists and ignores any failure, so cleanup never replaces the
        /// result or message the caller returns.
        /// </summary>
        static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
    }

    /// <summary>Shows what is in quarantine, and lets you restore or permanently remove it.</summary>
    internal class QuarantineForm : Form
    {
        /// <summary>
        /// One row per QItem; each row's Tag holds the QItem that RestoreSelected and DeleteItems
        /// act on.
        /// </summary>
        readonly ListView lv;
        readonly Label summary;

        public QuarantineForm()
        {
            Text = "Quarantine - DORTATIA PC Cleaner";
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(UI.S(900), UI.S(520));
            MinimumSize = new Size(UI.S(640), UI.S(380));
            BackColor = UI.Bg;
            Padding = new Padding(UI.S(16), UI.S(12), UI.S(16), UI.S(12));
            ShowInTaskbar = false;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            summary = UI.Line("", 13f, FontStyle.Bold, UI.Ink, 32);
            var note = UI.Line("Files here are scrambled so they can't run or harm your PC. Restore a file only if you're sure it's safe. Items are deleted automatically after " + Quarantine.KeepDays + " days.", 9f, FontStyle.Regular, UI.Muted, 24);

            lv = UI.List();
            lv.Columns.Add("File", UI.S(180));
            lv.Columns.Add("Why it was quarantined", UI.S(300));
            lv.Columns.Add("Original folder", UI.S(240));
            lv.Columns.Add("Quarantined on", UI.S(130));
            lv.Columns.Add("Size", UI.S(80), HorizontalAlignment.Right);

            var bar = UI.Bar();
            bar.Dock = DockStyle.Bottom;
            bar.Padding = new Padding(0, UI.S(10), 0, 0);
            var restore = UI.Secondary("Restore selected");
            var del = UI.DangerBtn("Delete selected permanently");
            var delAll = UI.DangerBtn("Delete all permanently");
            var close = UI.Primary("Close");
            restore.Click += (s2, e2) => RestoreSelected();
            // Both delete buttons share DeleteItems: one passes the selected rows, the other every
            // row.
            del.Click += (s2, e2) => DeleteItems(lv.SelectedItems.Cast<ListViewItem>().ToList());
            delAll.Click += (s2, e2) => DeleteItems(lv.Items.Cast<ListViewItem>().ToList());
            close.Click += (s2, e2) => Close();
            bar.Controls.AddRange(new Control[] { restore, del, delAll, close });

            // Docking order follows the order of adding: WinForms docks controls added later
            // first, so the list, added first, is laid out in the space the others leave.
            Controls.Add(lv);
            Controls.Add(bar);
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = UI.S(6) });
            Controls.Add(note);
            Controls.Add(summary);

            // The list is filled when the form loads, not in the constructor.
            Load += (s, e) => Reload();
        }

        void Reload()
        {
            // Rebuilds every row from disk, so after any change the list reflects the .info and
            // .qtn files actually present.
            var items = Quarantine.List();
            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (var q in items)
            {
                var row = new ListViewItem(q.Name);
                row.SubItems.Add(q.Reason ?? "");
                row.SubItems.Add(Path.GetDirectoryName(q.OriginalPath));
                // MinValue marks a date that could not be read, so it is shown blank.
                row.SubItems.Add(q.Date == DateTime.MinValue ? "" : q.Date.ToString("dd MMM yyyy, HH:mm"));
                row.SubItems.Add(Util.Size(q.Size));
                row.Tag = q;
                lv.Items.Add(row);
            }
            lv.EndUpdate();
            // The total adds up the Size recorded in each .info, which is the original file
            // length, not the .qtn size.
            summary.Text = items.Count == 0 ? "Quarantine is empty" : items.Count + " file(s) in quarantine  •  " + Util.Size(items.Sum(q => q.Size));
            summary.ForeColor = items.Count == 0 ? UI.Good : UI.Ink;
        }

        void RestoreSelected()
        {
            var rows = lv.SelectedItems.Cast<ListViewItem>().ToList();
            if (rows.Count == 0) { MessageBox.Show(this, "Select the file(s) you want to restore.", "DORTATIA PC Cleaner"); return; }
            if (MessageBox.Show(this, "Restore " + rows.Count + " file(s) to their original folder?\n\nOnly do this if you're sure they are safe. Microsoft Defender may remove a file again if it really is a virus.", "DORTATIA PC Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;

            // Each file is restored on its own, so one failure is recorded and the rest still go
            // ahead. Reload runs before the report so restored items leave the list, and each list
            // in the message shows at most eight entries.
            var done = new List<string>(); var fail = new List<string>();
            foreach (var row in rows)
            {
                var q = (QItem)row.Tag;
                try { done.Add(Quarantine.Restore(q)); }
                catch (Exception e) { fail.Add(q.Name + ": " + e.Message); }
            }
            Reload();
            string msg = done.Count + " file(s) restored:\n" + string.Join("\n", done.Take(8));
            if (fail.Count > 0) msg += "\n\nCould not restore:\n" + string.Join("\n", fail.Take(8));
            MessageBox.Show(this, msg, "DORTATIA PC Cleaner", MessageBoxButtons.OK, fail.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        void DeleteItems(List<ListViewItem> rows)
        {
            if (rows.Count == 0) { MessageBox.Show(this, "Nothing selected.", "DORTATIA PC Cleaner"); return; }
            if (MessageBox.Show(this, "Permanently delete " + rows.Count + " quarantined file(s)? This cannot be undone.", "DORTATIA PC Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            // Remove ignores failures, so only the Reload shows whether an item actually went.
            foreach (var row in rows) Quarantine.Remove((QItem)row.Tag);
            Reload();
        }
    }
}
