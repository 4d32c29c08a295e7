/*
 * Small types and helpers shared by every page: one file found by Native.Walk, one cleaning
 * target, file and size helpers, and the common look (colours, labels, bars, lists, buttons).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace LaptopCleaner
{
    /// <summary>
    /// One file found by Native.Walk; Attr holds the raw FileAttributes bits that
    /// Native.IsCloudOnly tests.
    /// </summary>
    class FileEntry
    {
        public string Path;
        public long Size;
        public uint Attr;
        public DateTime Modified;
        /// <summary>
        /// Worked out from Path on every read.
        /// </summary>
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
    }

    class CleanTarget
    {
        public string Name, Detail, Pattern;
        public List<string> Dirs = new List<string>();
        public int SkipNewerThanHours;
        /// <summary>
        /// AutoClean.Allowed keeps targets with either flag out of the weekly clean.
        /// </summary>
        public bool RecycleBin, Admin;
        // Ticked unless Targets.Build switches it off.
        public bool On = true;
        public long Size, Files;
        public ListViewItem Item;
    }

    static class Util
    {
        /// <summary>
        /// Uses binary units with one decimal up to MB and two for GB, in the current culture. 1023
        /// gives "1023 B", 1536 gives "1.5 KB" and 1073741824 gives "1 GB". Negative values fall
        /// into the first branch.
        /// </summary>
        public static string Size(long b)
        {
            if (b < 1024) return b + " B";
            if (b < 1024L * 1024) return (b / 1024.0).ToString("0.#") + " KB";
            if (b < 1024L * 1024 * 1024) return (b / 1024.0 / 1024).ToString("0.#") + " MB";
            return (b / 1024.0 / 1024 / 1024).ToString("0.##") + " GB";
        }

        public static string Ext(string path)
        {
            // Returns the extension lower-cased with its dot, so "Photo.JPG" gives ".jpg". No
            // extension gives "", and so does a path that makes GetExtension throw.
            try { return Path.GetExtension(path).ToLowerInvariant(); } catch { return ""; }
        }

        public static void OpenFile(string path)
        {
            // Shell execution opens a document with its associated program; failures are ignored.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }

        public static void ShowInFolder(string path)
        {
            try
            {
                // On Windows, Explorer opens with the item selected; elsewhere a folder is opened
                // itself, and a file's parent folder is opened instead.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else OpenFile(Directory.Exists(path) ? path : Path.GetDirectoryName(path));
            }
            catch { }
        }

        public static bool IsAdmin()
        {
            // Any failure counts as not an administrator.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { return false; }
        }
    }

    static class UI
    {
        public static readonly Color Bg = Color.FromArgb(245, 247, 250), Ink = Color.FromArgb(30, 35, 45), Muted = Color.FromArgb(110, 118, 130),
            Good = Color.FromArgb(20, 140, 70), Warn = Color.FromArgb(215, 140, 0), Danger = Color.FromArgb(200, 40, 40), Accent = Color.FromArgb(0, 110, 210);

        /// <summary>
        /// Zero until S first runs, then the cached screen DPI divided by 96.
        /// </summary>
        static float scale;
        public static int S(int px)
        {
            if (scale == 0)
            {
                // At 144 DPI scale is 1.5 and S(12) is 18. If the DPI cannot be read or is not
                // positive, scale becomes 1.
                try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f; } catch { }
                if (scale <= 0) scale = 1;
            }
            return (int)Math.Round(px * scale);
        }

        public static Label Line(string text, float size, FontStyle style, Color colour, int height)
        {
            // Line docks to the top at a fixed scaled height, while Lbl sizes itself for use in
            // flow panels.
            return new Label { Text = text, Dock = DockStyle.Top, Height = S(height), Font = new Font("Segoe UI", size, style), ForeColor = colour };
        }

        public static Label Lbl(string text, float size, FontStyle style, Color colour)
        {
            return new Label { Text = text, AutoSize = true, Font = new Font("Segoe UI", size, style), ForeColor = colour, Margin = new Padding(0, S(8), S(6), 0) };
        }

        public static FlowLayoutPanel Bar()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, S(6)) };
        }

        public static ListView List()
        {
            return new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f), ForeColor = Ink };
        }

        public static Button Btn(string text, Color back, Color fore)
        {
            Button b = new Button { Text = text, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5f),
                Padding = new Padding(S(10), S(3), S(10), S(3)), Margin = new Padding(0, S(2), S(8), S(2)), Cursor = Cursors.Hand };
            // Only white buttons get a border, so Secondary buttons stand out against the light
            // background.
            b.FlatAppearance.BorderSize = back == Color.White ? 1 : 0;
            b.FlatAppearance.BorderColor = Color.FromArgb(200, 205, 212);
            return b;
        }

        public static Button Primary(string text) { return Btn(text, Accent, Color.White); }
        public static Button Secondary(string text) { return Btn(text, Color.White, Ink); }
        public static Button DangerBtn(string text) { return Btn(text, Danger, Color.White); }

        public static ProgressBar Busy()
        {
            // Starts hidden, so callers must show it.
            return new ProgressBar { Dock = DockStyle.Top, Height = S(6), Style = ProgressBarStyle.Marquee, Visible = false };
        }
    }
}
