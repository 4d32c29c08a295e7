/*
 * The main window: one tab per job, and a bottom line with the system drive's free space and the
 * licence state, which opens ActivateForm.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LaptopCleaner
{
    /// <summary>
    /// Builds the tab set and a status line. The licence label follows License.Changed, and once
    /// the window is shown the clean page starts analysing and the licence is refreshed off the UI
    /// thread.
    /// </summary>
    class MainForm : Form
    {
        readonly Label disk, lic;

        public MainForm()
        {
            Text = "DORTATIA PC Cleaner"; BackColor = UI.Bg; Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(UI.S(1100), UI.S(700)); MinimumSize = new Size(UI.S(800), UI.S(500)); StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // ShowDisk is handed to the clean page so that page can refresh the free-space line.
            CleanPage clean = new CleanPage(ShowDisk);
            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(UI.S(12), UI.S(5)) };
            tabs.TabPages.AddRange(new TabPage[] {
                clean, new LargeFilesPage(), new DuplicatesPage(),
                new MediaPage("Photos", MediaPage.ImageExt, 1), new MediaPage("Videos", MediaPage.VideoExt, 2),
                new SecurityPage(), new StartupPage() });

            FlowLayoutPanel bottom = UI.Bar();
            bottom.Dock = DockStyle.Bottom; bottom.Padding = new Padding(UI.S(12), UI.S(4), UI.S(12), UI.S(4));
            disk = UI.Lbl("", 9, FontStyle.Regular, UI.Muted);
            lic = UI.Lbl("", 9, FontStyle.Bold, UI.Ink);
            Button licBtn = UI.Secondary("Licence...");
            licBtn.Click += delegate { using (ActivateForm f = new ActivateForm()) f.ShowDialog(this); };
            bottom.Controls.AddRange(new Control[] { disk, lic, licBtn });
            Controls.Add(tabs);
            Controls.Add(bottom);

            ShowDisk(); ShowLicence();
            // The event may be raised from the background Refresh, so the update is marshalled
            // with BeginInvoke, which is skipped until the window has a handle.
            Action changed = delegate { if (IsHandleCreated) BeginInvoke(new Action(ShowLicence)); };
            License.Changed += changed;
            // License.Changed is static, so the handler is removed to stop calls into a closed
            // form.
            FormClosed += delegate { License.Changed -= changed; };
            Shown += delegate { clean.Analyze(); Task.Run(() => License.Refresh()); };
        }

        void ShowDisk()
        {
            try
            {
                string sys = Environment.SystemDirectory;
                // When SystemDirectory is empty, the drive of the temp folder is used instead.
                DriveInfo d = new DriveInfo(Path.GetPathRoot(string.IsNullOrEmpty(sys) ? Path.GetTempPath() : sys));
                disk.Text = "System drive " + d.Name + ": " + Util.Size(d.AvailableFreeSpace) + " free of " + Util.Size(d.TotalSize) + "   •";
            }
            catch { disk.Text = ""; }
        }

        void ShowLicence()
        {
            lic.Text = License.Describe();
            // Green marks a Pro licence; otherwise the label uses the normal ink colour.
            lic.ForeColor = License.IsPro ? UI.Good : UI.Ink;
        }
    }
}
