/*
 * File-system work for the pages, in managed .NET so it runs on Windows and under Mono: walking a
 * folder tree, deleting, the Recycle Bin ($Recycle.Bin at the root of each ready fixed drive),
 * cloud-only attributes, long paths, picture thumbnails and the Downloads folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;

namespace LaptopCleaner
{
    static class Native
    {
        /// <summary>
        /// Walks root top-down; dirFilter(fullPath, name) decides whether a sub-folder is entered
        /// (null enters all). Folders that can't be read and linked folders are skipped.
        /// </summary>
        public static void Walk(string root, Func<string, string, bool> dirFilter, Action<FileEntry> onFile, CancellationToken ct)
        {
            Stack<DirectoryInfo> todo = new Stack<DirectoryInfo>();
            todo.Push(new DirectoryInfo(root));
            while (todo.Count > 0 && !ct.IsCancellationRequested)
            {
                DirectoryInfo dir = todo.Pop();
                FileSystemInfo[] items;
                try { items = dir.GetFileSystemInfos(); } catch { continue; }
                foreach (FileSystemInfo i in items)
                {
                    if (ct.IsCancellationRequested) return;
                    try
                    {
                        if (i is FileInfo f) onFile(new FileEntry { Path = f.FullName, Size = f.Length, Attr = (uint)f.Attributes, Modified = f.LastWriteTime });
                        else if ((i.Attributes & FileAttributes.ReparsePoint) == 0 && (dirFilter == null || dirFilter(i.FullName, i.Name))) todo.Push((DirectoryInfo)i);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        public static bool Delete(string path)
        {
            try
            {
                FileAttributes a = File.GetAttributes(path);
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
                File.Delete(path);
            }
            catch { }
            return !File.Exists(path);
        }

        public static void RemoveDir(string dir)
        {
            try { Directory.Delete(dir, false); } catch { }
        }

        static IEnumerable<string> Bins()
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                string bin = null;
                try { if (d.IsReady && d.DriveType == DriveType.Fixed) bin = Path.Combine(d.RootDirectory.FullName, "$Recycle.Bin"); } catch { }
                if (bin != null && Directory.Exists(bin)) yield return bin;
            }
        }

        // desktop.ini files only give the bin folders their look; they are neither counted nor removed.
        static bool Binned(FileEntry f) { return !string.Equals(f.Name, "desktop.ini", StringComparison.OrdinalIgnoreCase); }

        public static long RecycleBinSize(out long count)
        {
            long size = 0, n = 0;
            foreach (string bin in Bins()) Walk(bin, null, f => { if (Binned(f)) { size += f.Size; n++; } }, CancellationToken.None);
            count = n;
            return size;
        }

        public static void EmptyRecycleBin()
        {
            foreach (string bin in Bins())
            {
                // The bin and its per-user folders stay; deleted folders inside them go.
                List<string> dirs = new List<string>();
                Walk(bin, (full, name) => { if (Path.GetDirectoryName(full) != bin) dirs.Add(full); return true; }, f => { if (Binned(f)) Delete(f.Path); }, CancellationToken.None);
                for (int i = dirs.Count - 1; i >= 0; i--) RemoveDir(dirs[i]);
            }
        }

        public static bool IsCloudOnly(uint attr)
        {
            // OFFLINE, RECALL_ON_OPEN and RECALL_ON_DATA_ACCESS
            return (attr & (0x1000u | 0x40000u | 0x400000u)) != 0;
        }

        public static string IoPath(string path)
        {
            if (Path.DirectorySeparatorChar != '\\' || path.Length < 260 || path.StartsWith(@"\\?\")) return path;
            return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
        }

        public static Bitmap Thumbnail(string path, int size)
        {
            try
            {
                using (FileStream fs = new FileStream(IoPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (Image img = Image.FromStream(fs))
                {
                    double k = Math.Min(1.0, (double)size / Math.Max(img.Width, img.Height));
                    Bitmap bmp = new Bitmap(Math.Max(1, (int)(img.Width * k)), Math.Max(1, (int)(img.Height * k)));
                    using (Graphics g = Graphics.FromImage(bmp)) g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
                    return bmp;
                }
            }
            catch { return null; }
        }

        public static string Downloads()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
