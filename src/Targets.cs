/*
 * Assembles an ordered list of cleanup targets, each a display name, a description and a set of
 * folders, plus optional flags such as an age limit, a file wildcard, a recycle-bin marker or an
 * administrator requirement. A small factory gathers folder paths, browser helpers add cache
 * targets only for browsers whose data folders exist, and Build adds the groups in display order.
 * Once every target is added, Build switches off those marked Admin when the process is not
 * elevated.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LaptopCleaner
{
    internal static class Targets
    {
        /// <summary>
        /// These folder properties call Environment.GetFolderPath on every access instead of
        /// caching the path.
        /// </summary>
        private static string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        private static string Roaming { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        private static string Win { get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); } }
        private static string PData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }

        /// <summary>
        /// Builds a target from any number of folders, dropping null or empty entries, so a folder
        /// lookup that comes back empty contributes no directory.
        /// </summary>
        private static CleanTarget T(string name, string detail, params string[] dirs)
        {
            CleanTarget t = new CleanTarget { Name = name, Detail = detail };
            foreach (string d in dirs) { if (!string.IsNullOrEmpty(d)) t.Dirs.Add(d); }
            return t;
        }

        /// <summary>
        /// Returns without adding anything when the browser's user data folder is missing, so
        /// browsers that are not installed never show up in the list.
        /// </summary>
        private static void Chromium(List<CleanTarget> list, string name, string userData)
        {
            if (!Directory.Exists(userData)) return;
            CleanTarget t = T(name + " cache", "Saved website images & scripts. Logins, history and bookmarks are kept.");
            string[] sub = { "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache" };
            try
            {
                foreach (string prof in Directory.GetDirectories(userData))
                {
                    string fn = Path.GetFileName(prof);
                    // Only folders named Default, Guest Profile or starting with "Profile " count
                    // as profiles; for example Default, Profile 2 and System Profile yield twelve
                    // per-profile folders from the first two, plus the three shared folders below.
                    if (fn == "Default" || fn.StartsWith("Profile ") || fn == "Guest Profile")
                        foreach (string s in sub) t.Dirs.Add(Path.Combine(prof, s));
                }
            }
            catch { }
            // These shader caches sit directly under the user data folder, so they are added once,
            // whatever profiles exist.
            t.Dirs.Add(Path.Combine(userData, "ShaderCache"));
            t.Dirs.Add(Path.Combine(userData, "GrShaderCache"));
            t.Dirs.Add(Path.Combine(userData, "GraphiteDawnCache"));
            list.Add(t);
        }

        /// <summary>
        /// Each call builds a new list and checks elevation again; the order of additions here is
        /// the order of the returned list.
        /// </summary>
        public static List<CleanTarget> Build()
        {
            List<CleanTarget> list = new List<CleanTarget>();
            bool admin = Util.IsAdmin();

            // --- Everyday junk ---
            CleanTarget temp = T("Temporary files", "Leftovers from apps and installers (files used in the last hour are kept).", Path.GetTempPath());
            // Files newer than one hour are marked to be skipped here, as the description
            // promises.
            temp.SkipNewerThanHours = 1;
            list.Add(temp);
            // No folders are given; the RecycleBin flag is what identifies this target.
            CleanTarget bin = T("Recycle Bin", "Files you already deleted.");
            bin.RecycleBin = true;
            list.Add(bin);

            // --- Browser caches (images & scripts only - never passwords/history) ---
            Chromium(list, "Google Chrome", Path.Combine(Local, @"Google\Chrome\User Data"));
            Chromium(list, "Microsoft Edge", Path.Combine(Local, @"Microsoft\Edge\User Data"));
            Chromium(list, "Brave", Path.Combine(Local, @"BraveSoftware\Brave-Browser\User Data"));
            Chromium(list, "Vivaldi", Path.Combine(Local, @"Vivaldi\User Data"));
            string opera = Path.Combine(Local, @"Opera Software\Opera Stable");
            // Opera uses a single folder rather than profile subfolders, so its two cache folders
            // are named directly.
            if (Directory.Exists(opera)) list.Add(T("Opera cache", "Saved website images & scripts.", Path.Combine(opera, "Cache"), Path.Combine(opera, "Code Cache")));
            string ffProfiles = Path.Combine(Local, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists(ffProfiles))
            {
                CleanTarget ff = T("Mozilla Firefox cache", "Saved website images & scripts. Logins, history and bookmarks are kept.");
                try
                {
                    // Unlike the Chromium helper, every subfolder of Profiles is treated as a
                    // profile, with no name filter.
                    foreach (string prof in Directory.GetDirectories(ffProfiles))
                    {
                        ff.Dirs.Add(Path.Combine(prof, "cache2"));
                        ff.Dirs.Add(Path.Combine(prof, "startupCache"));
                    }
                }
                catch { }
                list.Add(ff);
            }

            // --- App caches ---
            list.Add(T("App caches", "Caches of Discord, VS Code, Teams, Spotify, Zoom, pip and npm. Re-downloaded when needed.",
                Path.Combine(Roaming, @"discord\Cache"), Path.Combine(Roaming, @"discord\Code Cache"), Path.Combine(Roaming, @"discord\GPUCache"),
                Path.Combine(Roaming, @"Code\Cache"), Path.Combine(Roaming, @"Code\CachedData"), Path.Combine(Roaming, @"Code\Code Cache"), Path.Combine(Roaming, @"Code\GPUCache"),
                Path.Combine(Roaming, @"Microsoft\Teams\Cache"), Path.Combine(Roaming, @"Microsoft\Teams\Code Cache"), Path.Combine(Roaming, @"Microsoft\Teams\GPUCache"),
                Path.Combine(Local, @"Spotify\Data"), Path.Combine(Roaming, @"Zoom\data\Cache"), Path.Combine(Roaming, @"Slack\Cache"), Path.Combine(Roaming, @"Slack\Code Cache"),
                Path.Combine(Local, @"pip\cache"), Path.Combine(Local, @"npm-cache\_cacache")));

            list.Add(T("Windows web cache", "Internet cache used by Windows and older apps.", Path.Combine(Local, @"Microsoft\Windows\INetCache")));
            CleanTarget thumbs = T("Thumbnail cache", "Small preview pictures. Windows rebuilds them when needed.", Path.Combine(Local, @"Microsoft\Windows\Explorer"));
            // This target points at the whole Explorer folder and carries the thumbcache_*.db
            // wildcard, unlike the other targets.
            thumbs.Pattern = "thumbcache_*.db";
            list.Add(thumbs);
            list.Add(T("Graphics shader cache", "DirectX / GPU caches. Rebuilt automatically by games and apps.",
                Path.Combine(Local, "D3DSCache"), Path.Combine(Local, @"NVIDIA\DXCache"), Path.Combine(Local, @"NVIDIA\GLCache"),
                Path.Combine(Local, @"AMD\DxCache"), Path.Combine(Local, @"AMD\DxcCache"), Path.Combine(Local, @"Intel\ShaderCache")));

            list.Add(T("Crash dumps & error reports", "Reports saved after apps crashed.",
                Path.Combine(Local, "CrashDumps"), Path.Combine(Local, @"Microsoft\Windows\WER")));

            // --- System files (require Administrator) ---
            CleanTarget sysTemp = T("Windows temporary files", "System temp folder (needs Administrator).", Path.Combine(Win, "Temp"));
            // The Admin flag is read by the loop at the end of Build.
            sysTemp.Admin = true;
            sysTemp.SkipNewerThanHours = 1;
            list.Add(sysTemp);
            CleanTarget upd = T("Windows Update leftovers", "Already-installed update downloads (needs Administrator).", Path.Combine(Win, @"SoftwareDistribution\Download"));
            upd.Admin = true;
            list.Add(upd);
            // Folders under ProgramData and the Windows folder are combined into one target.
            CleanTarget wer = T("System error reports & memory dumps", "Windows crash reports (needs Administrator).",
                Path.Combine(PData, @"Microsoft\Windows\WER"), Path.Combine(Win, "Minidump"), Path.Combine(Win, "LiveKernelReports"));
            wer.Admin = true;
            list.Add(wer);

            // Runs after all targets are added, so each Admin target is switched off in a
            // non-elevated run; otherwise On keeps CleanTarget's own default.
            foreach (CleanTarget t in list)
            {
                if (t.Admin && !admin) t.On = false;
            }
            return list;
        }
    }
}
