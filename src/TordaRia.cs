/*
 * Manages the paid tier's licence state, plus the dialog and start-up code that use it. A licence
 * is a server-signed JSON payload. License accepts it only after checking its RSA signature,
 * product id and machine id, and keeps the raw payload and signature in a per-user file. Pro
 * counts as active only while the server's validity window and any expiry date both still lie
 * ahead. Load reads that file once without any network access, while Activate, Refresh and
 * Deactivate post form data to the server, rewrite or delete the file, and fire Changed.
 * ActivateForm runs those calls on a background task, and Pro.Allow opens it when a feature needs
 * a licence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LaptopCleaner {
/// <summary>
/// Fields filled from a verified licence payload; a missing expiry means a lifetime licence.
/// </summary>
class LicInfo {
  public string Key, Plan, AppName, RenewUrl, DeviceId;
  public int MaxDevices, DevicesUsed;
  public DateTime? Expires;
  public DateTime Issued, ValidUntil;
  /// <summary>
  /// Describe and ActivateForm read Expires.Value only after this is false, so that access always
  /// has a value.
  /// </summary>
  public bool Lifetime { get { return !Expires.HasValue; } }
}

/// <summary>
/// Holds the one licence in memory for the whole process; every server call and Load replace or
/// clear the same static state.
/// </summary>
static class License {
  public const string AppId = "dortatia-pc-cleaner";
  const string PublicKeyXml = "<RSAKeyValue><Modulus>t1x7+5Y5X7vaSlr+KoyPsutJjzNKyfuWeksxYlhclet3YzP59+X4fcwC78Z6OTod3DNdhiwjqkyqzkQrSVuW8AGhzJlRNRSvDd0BisSIeU0H0m3NVerpebjV5nxUNq6fwQ5dmGlW2cY9/QQtdcnSQMRh4JhQ6djeTB8qobSrE/LEmIken9h6uoWGJM3Y+erB7DANgnN9deIbXl5vFIQvEHOYQ5CvIbGLkykm1l6ouxJeCAwB2xXzkTlDZob6N90NZWGBL8BkWFqCzrEpx4W/j3QGaKCrQoxSBNJW+fmnTM6xBA7IX+gYWatUNKkjbL9QiGbRhDtkIcI9KK5+ebAe1w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  /// <summary>
  /// Refresh skips the server while the payload's Issued time is younger than this many hours and
  /// the licence is still Pro.
  /// </summary>
  const int RecheckAfterHours = 24;
  static string ApiBase {
    // A non-empty environment variable overrides the built-in server base; the route name is
    // appended directly to it.
    get { string x = Environment.GetEnvironmentVariable("DORTATIA_API"); return string.IsNullOrEmpty(x) ? "https://shop.example/?rest_route=/dortatia/v1/" : x; }
  }
  public static string StoreUrl {
    get { string x = Environment.GetEnvironmentVariable("DORTATIA_STORE"); return string.IsNullOrEmpty(x) ? "https://shop.example/dortatia/" : x; }
  }
  // Where the last verified server answer is kept.
  static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"DORTATIA PC Cleaner\license.json"); } }
  /// <summary>
  /// Raised after Activate, Refresh and a Deactivate that reached the server, whether or not
  /// anything changed.
  /// </summary>
  public static event Action Changed;
  static LicInfo current;   // set by Load() and by the server calls
  /// <summary>
  /// Reason the last licence was dropped; ActivateForm shows it in its status line.
  /// </summary>
  static string lastProblem;

  static string deviceId;
  /// <summary>
  /// Computed once and cached, so every payload check and server call in the process uses the same
  /// id.
  /// </summary>
  public static string DeviceId {
    get {
      if (deviceId != null) return deviceId;
      string raw = null;
      // Reads the 64-bit registry view so a 32-bit process gets the same value as a 64-bit one;
      // any registry failure falls through to the fallback.
      try { using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
              using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) if (c != null) raw = c.GetValue("MachineGuid") as string; }
      catch { }
      // Fallback when the value is unreadable; a different machine or user name then yields a
      // different id.
      if (string.IsNullOrEmpty(raw)) raw = Environment.MachineName + "|" + Environment.UserName;
      using (SHA256 s = SHA256.Create()) {
        byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes(raw + "|dortatia-pc-cleaner"));
        // SHA-256 gives 32 bytes, so the id is always 64 lowercase hex characters, which need no
        // URL escaping in Call.
        deviceId = BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
      }
      return deviceId;
    }
  }
  static string DeviceName { get { return Environment.MachineName + " (" + Environment.UserName + ")"; } }
  /// <summary>
  /// Checks an RSA PKCS#1 v1.5 SHA-256 signature over the payload's exact UTF-8 bytes, so the
  /// payload must be kept as the original string, never re-serialized.
  /// </summary>
  static bool Verify(string payload, string sigB64) {
    try {
      RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(); rsa.FromXmlString(PublicKeyXml);
      using (SHA256 sha = SHA256.Create()) return rsa.VerifyData(Encoding.UTF8.GetBytes(payload), sha, Convert.FromBase64String(sigB64));
    } catch { return false; }
  }
  /// <summary>
  /// A value with no zone is read as UTC, and one with an offset is converted to UTC; empty or
  /// unparseable text gives null.
  /// </summary>
  static DateTime? Iso(object o) {
    string s = o as string; if (string.IsNullOrEmpty(s)) return null;
    DateTime d; return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out d) ? (DateTime?)d : null;
  }
  /// <summary>
  /// Returns null unless the signature holds, the JSON is an object, the app matches AppId and the
  /// device id matches this PC.
  /// </summary>
  static LicInfo Parse(string payload, string sig) {
    if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sig) || !Verify(payload, sig)) return null;
    var o = new JavaScriptSerializer().DeserializeObject(payload) as Dictionary<string, object>; if (o == null) return null;
    Func<string, object> g = k => o.ContainsKey(k) ? o[k] : null;
    if (g("app") as string != AppId) return null;                       // wrong product
    if (g("device_id") as string != DeviceId) return null;              // licence of another PC
    LicInfo l = new LicInfo {
      Key        = g("key") as string,      Plan       = g("plan") as string,
      AppName    = g("app_name") as string, RenewUrl   = g("renew_url") as string,
      DeviceId   = g("device_id") as string,
      MaxDevices = Convert.ToInt32(g("max_devices") ?? 1), DevicesUsed = Convert.ToInt32(g("devices_used") ?? 1),
      Expires    = Iso(g("expires")),       Issued     = Iso(g("issued")) ?? DateTime.MinValue,
      ValidUntil = Iso(g("valid_until")) ?? DateTime.MinValue
    };
    // A payload without a key is rejected even when signed.
    return l.Key != null ? l : null;
  }

  /// <summary>
  /// An expired or out-of-window licence reads as null here, even though it stays in current and
  /// SavedKey.
  /// </summary>
  public static LicInfo Current { get { return IsPro ? current : null; } }
  public static string Problem  { get { return lastProblem; } }

  // Pro is on only while the licence still verifies against this PC AND the
  // last server answer is recent. So an edited file never turns it on.
  public static bool IsPro {
    // Both limits are inclusive: with ValidUntil two hours away and no expiry it is Pro; once
    // ValidUntil passes it is not, even for a lifetime licence, until Refresh gets a newer
    // payload.
    get { LicInfo l = current; if (l == null) return false; DateTime n = DateTime.UtcNow; return n <= l.ValidUntil && (!l.Expires.HasValue || n <= l.Expires.Value); }
  }
  // Load once at start-up. Reads ONLY the local file; nothing is fetched here.
  public static void Load() {
    try {
      if (!File.Exists(FilePath)) return;
      Dictionary<string, object> o = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath)) as Dictionary<string, object>;
      if (o == null) return;
      // A missing "payload" or "sig" entry throws, and the catch leaves the licence cleared.
      current = Parse(o["payload"] as string, o["sig"] as string);       // null if tampered or from another PC
    } catch { current = null; }
  }

  // ----- network -----
  class Answer { public bool Ok, Network; public string Error, Message, Payload, Sig; }

  /// <summary>
  /// Stores the raw strings exactly as signed so that Load can verify them again later.
  /// </summary>
  static void Save(string payload, string sig) {
    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
    File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "payload", payload }, { "sig", sig } }));
  }
  /// <summary>
  /// Clears the in-memory licence and records the reason before deleting the file, so a failed
  /// delete still leaves the licence off for this run.
  /// </summary>
  static void Forget(string why) {
    current = null; lastProblem = why;
    // A key the server has turned down must not reappear on the next start-up.
    try { File.Delete(FilePath); } catch { }
  }
  public static string SavedKey { get { return current == null ? null : current.Key; } }

  /// <summary>
  /// Never throws: transport failures, unreadable bodies and answers without "ok" all come back
  /// with Network set and a message for the user.
  /// </summary>
  static Answer Call(string route, string key) {
    Answer a = new Answer();
    try {
      // Adds TLS 1.2 to the protocols already enabled for the process, without removing any of
      // them.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      string body = "key=" + Uri.EscapeDataString(key ?? "") + "&app=" + Uri.EscapeDataString(AppId)
                  + "&device_id=" + DeviceId + "&device_name=" + Uri.EscapeDataString(DeviceName);
      HttpWebRequest r = (HttpWebRequest)WebRequest.Create(ApiBase + route);
      r.Method = "POST"; r.ContentType = "application/x-www-form-urlencoded";
      r.UserAgent = "DORTATIA-PC-Cleaner/" + Application.ProductVersion;
      r.Timeout = 20000;
      byte[] data = Encoding.UTF8.GetBytes(body);
      using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
      string text;
      try { using (var res = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd(); }
      catch (WebException we) {
        // An error status with a body, such as a refusal, is still parsed as an answer so its
        // error code and message reach the caller.
        if (we.Response == null) throw;                                   // no answer at all = offline
        using (StreamReader sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();
      }
      Dictionary<string, object> o = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
      if (o == null || !o.ContainsKey("ok")) { a.Network = true; a.Message = "The licence server sent an unexpected answer. Please try again later."; return a; }
      // Ok is true only for a JSON boolean true; a string "true" or a number counts as false.
      a.Ok      = o["ok"] is bool && (bool)o["ok"];
      a.Error   = o.ContainsKey("error")   ? o["error"]   as string : null;
      a.Message = o.ContainsKey("message") ? o["message"] as string : null;
      a.Payload = o.ContainsKey("payload") ? o["payload"] as string : null;
      a.Sig     = o.ContainsKey("sig")     ? o["sig"]     as string : null;
    } catch (Exception ex) {
      a.Network = true; a.Message = "Couldn't reach shop.example. Check your internet connection and try again. (" + ex.Message + ")";
    }
    return a;
  }
  /// <summary>
  /// Copies the delegate before the null check, and swallows handler exceptions so they cannot fail
  /// a licence call.
  /// </summary>
  static void Raise() { Action h = Changed; if (h != null) { try { h(); } catch { } } }

  // Returns null on success, otherwise the reason.
  public static string Activate(string code) {
    Answer a = Call("activate", code);
    // A refusal or network failure leaves the current licence and file unchanged.
    if (!a.Ok) return a.Message ?? "Activation failed.";
    LicInfo l = Parse(a.Payload, a.Sig);
    if (l == null) return "The licence server's answer could not be verified. Please make sure you're using the official app and website.";
    // Saves first, then swaps in the new licence and clears the old problem, so listeners see the
    // new state.
    Save(a.Payload, a.Sig); current = l; lastProblem = null; Raise();
    return null;
  }
  // Call now and then: this is how a revoked licence is noticed.
  public static void Refresh(bool force = false) {
    // Does nothing when no licence was loaded or activated.
    LicInfo l = current; if (l == null) return;
    // Example: Issued 10 hours ago and still Pro, so it skips; Issued 30 hours ago, or not Pro any
    // more, so it asks the server.
    if (!force && (DateTime.UtcNow - l.Issued).TotalHours < RecheckAfterHours && IsPro) return;
    Answer a = Call("check", l.Key);
    if (a.Ok) { LicInfo nl = Parse(a.Payload, a.Sig); if (nl != null) { Save(a.Payload, a.Sig); current = nl; lastProblem = null; } }
    else if (!a.Network && a.Error != "rate_limited" && a.Error != "server_setup") Forget(a.Message);  // no licence for this PC any more
    Raise();
  }
  /// <summary>
  /// Returns null on success or when no licence is held, otherwise the message to show.
  /// </summary>
  public static string Deactivate() {
    LicInfo l = current; if (l == null) return null;
    Answer a = Call("deactivate", l.Key);
    // Only an unreachable server keeps the licence; any answer it sends, even an error, removes it
    // locally.
    if (a.Network) return a.Message;
    Forget(null); Raise();
    return null;
  }
  public static string Describe() {
    LicInfo l = Current;
    if (l == null) return "Free version";
    // Dates are stored in UTC and shown in local time.
    return l.Lifetime ? "Pro · Lifetime" : "Pro · until " + l.Expires.Value.ToLocalTime().ToString("d MMM yyyy");
  }

  public static void OpenStore(string renewKey = null) {
    // Uses "&" when the store address already has a query string, otherwise "?"; without a key the
    // address opens unchanged.
    string u = StoreUrl + (string.IsNullOrEmpty(renewKey) ? "" : (StoreUrl.Contains("?") ? "&" : "?") + "renew=" + Uri.EscapeDataString(renewKey));
    try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { }
  }
}

// Shown when someone asks for a Pro feature without a licence.
static class Pro {
  // returns true if the feature may run now (already Pro, or just activated)
  public static bool Allow(IWin32Window owner, string feature) {
    // Opens the dialog modally, then checks again, because a successful Activate sets the licence
    // before the dialog closes.
    if (License.IsPro) return true;
    using (ActivateForm f = new ActivateForm(feature + " is part of DORTATIA PC Cleaner Pro.\nThe free version scans your PC and shows everything it finds. A licence unlocks fixing it.")) f.ShowDialog(owner);
    return License.IsPro;
  }
}

/// <summary>
/// Shows one of two layouts: manage an active licence, or enter a code. The code box, button and
/// status label exist only in the second.
/// </summary>
class ActivateForm : Form {
  readonly TextBox code; readonly Button activateBtn; readonly Label status;
  public ActivateForm(string reason = null) {
    Text = "DORTATIA PC Cleaner - Licence"; Font = new Font("Segoe UI", 9.5f);
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
    // The taller size leaves room for the reason line.
    BackColor = Color.White; ClientSize = new Size(UI.S(520), UI.S(reason == null ? 290 : 330)); Padding = new Padding(UI.S(24), UI.S(18), UI.S(24), UI.S(18));
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    Controls.Add(panel);
    int w = ClientSize.Width - UI.S(48);
    // Builds each wrapped label at the panel's inner width with a bottom gap.
    Func<string, float, FontStyle, Color, Label> add = (t, size, st, c) => new Label { Text = t, AutoSize = true, MaximumSize = new Size(w, 0), Font = new Font("Segoe UI", size, st), ForeColor = c, Margin = new Padding(0, 0, 0, UI.S(8)) };
    LicInfo lic = License.Current;
    if (lic != null) {            // already activated: manage it from here
      panel.Controls.Add(add("DORTATIA PC Cleaner Pro is active", 14f, FontStyle.Bold, UI.Good));
      panel.Controls.Add(add((lic.Lifetime ? "Lifetime licence" : "Monthly pass, valid until " + lic.Expires.Value.ToLocalTime().ToString("d MMMM yyyy")) + "\nUsed on " + lic.DevicesUsed + " of " + lic.MaxDevices + " PC(s)", 10f, FontStyle.Regular, UI.Ink));
      panel.Controls.Add(add("Code: " + lic.Key, 10.5f, FontStyle.Regular, UI.Muted));
      Panel bar = UI.Bar(); bar.Dock = DockStyle.None; bar.Width = w;
      // Renewal applies only to dated licences, so a lifetime licence gets no renew button.
      if (!lic.Lifetime) { Button ren = UI.Primary("Renew 30 days"); ren.Click += (s, e) => License.OpenStore(lic.Key); bar.Controls.Add(ren); }
      Button deact = UI.Secondary("Deactivate this PC"); deact.Click += async (s, e) => {
        if (MessageBox.Show(this, "Remove the licence from this PC? You can then activate the same code on another PC.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Deactivate runs off the UI thread; the await returns to the UI thread, so the button and
        // message box are touched only there.
        deact.Enabled = false; string problem = await Task.Run(() => License.Deactivate());
        if (problem != null) { MessageBox.Show(this, problem, Text); deact.Enabled = true; return; }
        Close();
      };
      Button close = UI.Secondary("Close"); close.Click += (s, e) => Close(); bar.Controls.AddRange(new Control[] { deact, close });
      panel.Controls.Add(bar);
      // Returning here leaves code, activateBtn and status null; DoActivate is wired only in the
      // other branch.
      return;
    }
    if (reason != null) panel.Controls.Add(add(reason, 10f, FontStyle.Bold, Color.FromArgb(0x8a, 0x6a, 0x3a)));
    panel.Controls.Add(add("Activate DORTATIA PC Cleaner Pro", 14f, FontStyle.Bold, UI.Ink));
    panel.Controls.Add(add("Enter the licence code from your email or from My Account › DORTATIA Licences on shop.example.", 9.5f, FontStyle.Regular, UI.Muted));
    code = new TextBox { Width = w, Font = new Font("Consolas", 14f), CharacterCasing = CharacterCasing.Upper, Margin = new Padding(0, UI.S(4), 0, UI.S(10)) };
    // Pre-fills the prefix and puts the caret after it; upper-casing applies to whatever is typed.
    code.Text = "DORTATIA-"; code.SelectionStart = code.Text.Length;
    panel.Controls.Add(code);
    Panel row = UI.Bar(); row.Dock = DockStyle.None; row.Width = w;
    activateBtn = UI.Primary("Activate"); activateBtn.Click += (s, e) => DoActivate();
    Button buy = UI.Secondary("See plans: from ₹99"); buy.Click += (s, e) => License.OpenStore(null);
    Button later = UI.Secondary("Not now"); later.Click += (s, e) => Close();
    row.Controls.AddRange(new Control[] { activateBtn, buy, later });
    panel.Controls.Add(row);
    AcceptButton = activateBtn;
    // Starts with the reason the last licence was dropped, if any.
    status = add(License.Problem ?? "", 9.5f, FontStyle.Regular, UI.Danger);
    panel.Controls.Add(status);
  }

  async void DoActivate() {
    // Read the text only on the UI thread; never touch a control from the
    // background task below.
    string c = code.Text.Trim();
    // Strips every dash and every "DORTATIA" before counting: "DORTATIA-ABCD-EFGH-IJKL-MNOP"
    // leaves 16 characters and passes, while one block fewer leaves 12 and is refused.
    if (c.Replace("-", "").Replace("DORTATIA", "").Trim().Length < 16) { status.ForeColor = UI.Danger; status.Text = "Please enter the full code, like DORTATIA-XXXX-XXXX-XXXX-XXXX."; return; }
    activateBtn.Enabled = false; status.ForeColor = UI.Muted; status.Text = "Activating...";
    string problem = await Task.Run(() => License.Activate(c));
    // Re-enabled on both outcomes so a failed attempt can be retried.
    activateBtn.Enabled = true;
    if (problem != null) { status.ForeColor = UI.Danger; status.Text = problem; return; }
    MessageBox.Show(this, "Thank you! DORTATIA PC Cleaner Pro is now active on this PC.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    Close();
  }
}

static class Program {
  [STAThread]
  static void Main(string[] args) {
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    // The unattended run returns before the error handler is installed and before the licence is
    // loaded.
    if (args.Any(a => string.Equals(a, "/autoclean", StringComparison.OrdinalIgnoreCase))) { AutoClean.Run(); return; }
    // Unhandled UI-thread errors are appended to a log in the temp folder and then shown; a failed
    // write still shows the message.
    Application.ThreadException += (s, e) => { try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "TordaRia_error.log"), DateTime.Now + "\r\n" + e.Exception + "\r\n\r\n"); } catch { } MessageBox.Show(e.Exception.Message, "DORTATIA PC Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Warning); };
    // Runs before Load so that it comes before the licence file is read.
    AutoClean.MigrateFromOldName();
    License.Load();                     // offline: reads only the local file, makes no connection
    Application.Run(new MainForm());
  }
}
}
