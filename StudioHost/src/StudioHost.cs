/*
 * Launches a versioned desktop app and updates it from a signed feed. Main resolves the install
 * root, takes a mutex named per root, runs an automatic UpdateWindow check, and then either starts
 * the selected version's PowerShell assistant through RunApp or relaunches CommunityStudio.exe
 * after an update. The current.json pointer names the active folder under Versionen and the
 * version before it, and ActivateVersion and Rollback change it only through SetCurrent. An update
 * goes through Fetch of release.json, VerifyManifest of its RSA signature, Fetch of the package
 * with size and SHA-256 checks, ExtractPackage against Allowed, and then ActivateVersion while
 * holding the same mutex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public class StudioHost {
 public const string Feed = "https://updates.studio-feed.example/community-studio/stable/";
 /// <summary>
 /// RSA public key in .NET XML form, loaded by VerifyManifest to check the release signature.
 /// </summary>
 public const string PublicKey = "<RSAKeyValue><Modulus>oFLUAGHQDZ0klf1rM1wNkbE9Lzvmlyq+Oo/RwL430dg7ZPg7hoZu+WHyPAiAkgdLoC9HA4lY0uXSiVPFOqdBOKN0vFS5i7Sz/UNKLatjSiocUVgoQ03kSfQ498lX4wMADY7++GxonmPGKdU343N61h4P8BSutMsaD3eOV9mWeK4N39B7ASUUupcetyjHNi6af9cgDQKE883lc16aXeU7rLGERJH0vF/o+znZDSj2tCJq+rl8sxDl1me1Yjl/xath/j8v12jW1pTpL+YQHQyBLe0EAMR4HlQ3gkSVblilod+JxJHZ2yjlFgWxScefz41Cya2sUIgaKayS8dU6Ef992ydaIkOJFXfYmNfncle6DPr1mba7oMkmV0+k5IgNTAg2HdcAA/JBv9ABFnFy/OdmbmuhG1qXjPcdHjiVaCqTUBI7LvEg61OIfDvjexP1NVQyqAU50kDJ4UTmTgQt/XKYQkwxMglTcJpQz3NnmtJQ+JrLJEpQPJU7jLSLKo//gZCt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 public const string BuildVersion = "3.0.3";
 public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
 public static string Root;
 /// <summary>
 /// Exact, flat entry names an update zip must contain: every one must be present, and no other
 /// name is accepted.
 /// </summary>
 public static string[] Allowed = new string[] {"StudioHost.exe","Assistent.ps1","Kern.ps1","Verwaltung.ps1","Verwaltung.UI.ps1","Studio.UI.ps1","vorlage.json","einstellungen.json","streamplan.json","START-HIER.md","TECHNISCHE-HINWEISE.md","version.json"};
 [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
 /// <summary>
 /// Returns the value after the first exact occurrence of key. If the key is missing or is the last
 /// argument, fallback is returned, e.g. Arg({"--root"},"--root","x") gives "x".
 /// </summary>
 public static string Arg(string[] args,string key,string fallback="") { int i=Array.IndexOf(args,key); return i>=0&&i+1<args.Length?args[i+1]:fallback; }
 public class Pointer { public string version { get; set; } public string previous { get; set; } }
 public class Manifest { public string version { get; set; } public string package { get; set; } public string sha256 { get; set; } public long size { get; set; } public string notes { get; set; } }
 public class Envelope { public string manifest { get; set; } public string signature { get; set; } }
 /// <summary>
 /// Hashes the upper-cased root, so "C:\Studio" and "c:\studio" map to the same lock. Only the
 /// first 24 hex characters are used, and the Local\ prefix keeps the mutex within the current
 /// session.
 /// </summary>
 public static string LockName { get { using(SHA256 s=SHA256.Create()) return "Local\\CommunityStudio-"+BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant()))).Replace("-","").Substring(0,24); } }
 /// <summary>
 /// Accepts a version only if it round-trips through System.Version unchanged, so "3.0.03" or "1.0
 /// " are rejected. The resulting folder name is therefore only digits and dots.
 /// </summary>
 public static string VersionPath(string version) { Version v; if(!Version.TryParse(version,out v)||version!=v.ToString()) throw new Exception("Ungültige Versionsnummer."); return Path.Combine(Root,"Versionen",version); }
 public static Pointer Current() { return Json.Deserialize<Pointer>(File.ReadAllText(Path.Combine(Root,"current.json"))); }
 /// <summary>
 /// Writes to a unique temp file first and then swaps it in with File.Replace or File.Move, so a
 /// reader never sees a half-written pointer. The finally removes the temp file if the swap threw.
 /// </summary>
 public static void SetCurrent(Pointer state) { string p=Path.Combine(Root,"current.json"); string tmp=p+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllText(tmp,Json.Serialize(state),new UTF8Encoding(false)); try { if(File.Exists(p)) File.Replace(tmp,p,null); else File.Move(tmp,p); } finally { if(File.Exists(tmp)) File.Delete(tmp); } }
 /// <summary>
 /// Installs an unpacked update. The order matters: version and folder checks, then a backup, then
 /// the move, and the pointer is rewritten last, so a failure before that leaves the old version
 /// active.
 /// </summary>
 public static void ActivateVersion(string unpacked,string version) {
  // Refuses any version equal to or lower than the active one, e.g. 3.0.3 over 3.0.3.
  Pointer old=Current(); if(new Version(version)<=new Version(old.version)) throw new Exception("Diese Version ist bereits installiert.");
  string dest=VersionPath(version); if(Directory.Exists(dest)) throw new Exception("Der Ziel-Versionsordner existiert bereits. Bitte vor einem erneuten Versuch prüfen.");
  // Rechecks the version.json inside the package against the expected version, independently of
  // the caller.
  Pointer verified=Json.Deserialize<Pointer>(File.ReadAllText(Path.Combine(unpacked,"version.json"))); if(verified.version!=version) throw new Exception("Paketversion weicht ab.");
  // The timestamp plus a GUID makes each backup folder unique, even for two runs in the same
  // second.
  string backup=Path.Combine(Root,"Sicherungen","vor-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(backup); File.Copy(Path.Combine(Root,"current.json"),Path.Combine(backup,"current.json"));
  string settings=Path.Combine(Root,"Daten","serververwaltung.json"); if(File.Exists(settings)) File.Copy(settings,Path.Combine(backup,"serververwaltung.json"));
  // The workspace lives under Root, so the Directory.Move stays on one volume. previous is set to
  // the replaced version for Rollback.
  Directory.CreateDirectory(Path.Combine(Root,"Versionen")); Directory.Move(unpacked,dest); SetCurrent(new Pointer{ version=version, previous=old.version });
 }
 /// <summary>
 /// Logging failures are swallowed so that writing a status line can never abort an update or a
 /// check.
 /// </summary>
 public static void UpdateLog(string message) { try { File.AppendAllText(Path.Combine(Root,"update-status.log"),DateTime.Now.ToString("s")+" "+message+Environment.NewLine); } catch {} }
 /// <summary>
 /// Only rolls back when the failed version is still the active one and the previous folder still
 /// has StudioHost.exe. failed-version.txt stops the automatic check from reinstalling that
 /// version. Clearing previous allows at most one step back.
 /// </summary>
 public static bool Rollback(string failed) { Pointer c=Current(); if(c.version!=failed||string.IsNullOrEmpty(c.previous)||!File.Exists(Path.Combine(VersionPath(c.previous),"StudioHost.exe"))) return false; File.WriteAllText(Path.Combine(Root,"failed-version.txt"),failed); SetCurrent(new Pointer{version=c.previous,previous=""}); return true; }

 /// <summary>
 /// Returns 0 on normal completion and 1 when another instance holds the lock or any exception
 /// reaches the catch.
 /// </summary>
 [STAThread] public static int Main(string[] args) {
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
  try {
   // Without --root, the root is two levels above this exe, matching its place in
   // Root\Versionen\<version>.
   Root=Path.GetFullPath(Arg(args,"--root",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..",".."))).TrimEnd('\\');
   // --update runs the interactive updater without taking the lock; Install takes it later, after
   // the running app has closed.
   if(Array.Exists(args,x=>x=="--update")) { Application.Run(new UpdateWindow(args)); return 0; }
   // The self-test passes only if the compiled BuildVersion passes VersionPath's format check.
   if(Array.Exists(args,x=>x=="--self-test")) { VersionPath(BuildVersion); Console.WriteLine("OK: "+BuildVersion); return 0; }
   bool owned=false; bool updated=false;
   using(Mutex mutex=new Mutex(false,LockName)) {
    // An abandoned mutex, left by a crashed instance, is still acquired by this thread, so it
    // counts as owned.
    try { owned=mutex.WaitOne(0); } catch(AbandonedMutexException) { owned=true; }
    if(!owned) { MessageBox.Show("Community Studio läuft bereits in diesem Ordner."); return 1; }
    try {
     // The automatic check runs on this same thread. Install's later WaitOne on this mutex
     // therefore succeeds because Mutex ownership is recursive per thread.
     using(var check=new UpdateWindow(new string[0],true)) { Application.Run(check); updated=check.UpdateInstalled; }
     if(!updated) RunApp();
    } finally { mutex.ReleaseMutex(); }
   }
   // Relaunch happens after the mutex is released and disposed, so the new process can acquire it.
   if(updated) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Root,"CommunityStudio.exe")){UseShellExecute=false,WorkingDirectory=Root});
   return 0;
  } catch(Exception ex) { MessageBox.Show(ex.Message,"Community Studio",MessageBoxButtons.OK,MessageBoxIcon.Error); return 1; }
 }
 /// <summary>
 /// Runs the active version's Assistent.ps1 and blocks until it exits.
 /// </summary>
 private static void RunApp() {
  Pointer c=Current(); string version=VersionPath(c.version);
  string dataRoot=Path.Combine(Root,"Daten"); Directory.CreateDirectory(dataRoot);
  string legacy=Path.Combine(Root,"serververwaltung.json"); string dataFile=Path.Combine(dataRoot,"serververwaltung.json");
  // One-time migration: an older settings file in Root is copied into Daten, but never over an
  // existing one.
  if(!File.Exists(dataFile)&&File.Exists(legacy)) File.Copy(legacy,dataFile,false);
  string shell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe");
  // Uses the fixed Windows PowerShell path under the System folder rather than a PATH lookup. -STA
  // is there because the scripts may show WinForms UI.
  var psi=new System.Diagnostics.ProcessStartInfo(shell,"-STA -NoLogo -NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(version,"Assistent.ps1")+"\"");
  psi.UseShellExecute=false; psi.CreateNoWindow=true; psi.WorkingDirectory=version;
  psi.EnvironmentVariables["COMMUNITY_STUDIO_DATA"]=dataRoot; psi.EnvironmentVariables["COMMUNITY_STUDIO_ROOT"]=Root;
  psi.EnvironmentVariables["COMMUNITY_STUDIO_HOST"]=Path.Combine(version,"StudioHost.exe");
  // Passes the data folder, root, host exe and this process's ID to the script through environment
  // variables.
  psi.EnvironmentVariables["COMMUNITY_STUDIO_HOST_PID"]=System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
  // On a nonzero exit the previous version is reselected if Rollback allows it; either way the
  // user sees an error through Main's catch.
  using(var p=System.Diagnostics.Process.Start(psi)) { p.WaitForExit(); if(p.ExitCode!=0) { if(Rollback(c.version)) throw new Exception("Die neue Version wurde mit einem Fehler beendet. Die vorherige Version ist wieder ausgewählt. CommunityStudio.exe erneut starten. Profile bleiben erhalten; die Sicherung vor dem Update liegt unter Sicherungen."); throw new Exception("Die Anwendung wurde mit einem Fehler beendet. Profile bleiben im Ordner Daten erhalten."); } }
 }
 /// <summary>
 /// Checks the signature over the raw manifest bytes before they are parsed, with PKCS#1 v1.5 and
 /// SHA-256. It then requires the package name CommunityStudio-&lt;version&gt;-update.zip, a size
 /// from 1 byte to 128 MiB, and a 64-character hex SHA-256.
 /// </summary>
 public static Manifest VerifyManifest(byte[] bytes,byte[] signature) { using(var rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(PublicKey); if(!rsa.VerifyData(bytes,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new Exception("Die Update-Signatur ist ungültig."); } var m=Json.Deserialize<Manifest>(Encoding.UTF8.GetString(bytes)); VersionPath(m.version); if(m.package!="CommunityStudio-"+m.version+"-update.zip"||m.size<=0||m.size>134217728||m.sha256==null||!Regex.IsMatch(m.sha256,"^[a-fA-F0-9]{64}$")) throw new Exception("Ungültige Update-Metadaten."); return m; }
 /// <summary>
 /// Each entry must be an Allowed name, unique case-insensitively, and declare at most 32 MiB
 /// uncompressed. Declared sizes may total at most 256 MiB. After extraction, every Allowed name
 /// must have been seen.
 /// </summary>
 public static void ExtractPackage(string zip,string destination) { Directory.CreateDirectory(destination); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0; using(var z=ZipFile.OpenRead(zip)) foreach(var e in z.Entries) { if(Array.IndexOf(Allowed,e.FullName)<0||!seen.Add(e.FullName)||e.Length>33554432) throw new Exception("Unerlaubter oder doppelter Dateiname im Update."); total+=e.Length; if(total>268435456) throw new Exception("Update ist zu groß."); e.ExtractToFile(Path.Combine(destination,e.FullName)); } if(Array.Exists(Allowed,name=>!seen.Contains(name))) throw new Exception("Das Updatepaket ist unvollständig."); }
 /// <summary>
 /// Posts WM_CLOSE (0x10) to the handle given by --window, then waits up to 60 s for the --parent
 /// process to exit. An ArgumentException from GetProcessById means the process is already gone and
 /// is ignored.
 /// </summary>
 public static void RequestClose(string[] args) { long hwnd; if(long.TryParse(Arg(args,"--window",""),out hwnd)&&hwnd!=0) PostMessage(new IntPtr(hwnd),0x10,IntPtr.Zero,IntPtr.Zero); int parent; if(int.TryParse(Arg(args,"--parent",""),out parent)) try { using(var proc=System.Diagnostics.Process.GetProcessById(parent)) { if(!proc.WaitForExit(60000)) throw new Exception("Die Anwendung ist noch geöffnet. Update abgebrochen; bitte zuerst schließen."); } } catch(ArgumentException) {} }

 /// <summary>
 /// Shows the update dialog, either interactive or automatic. In automatic mode the button is
 /// hidden, and the window installs or closes by itself after the check.
 /// </summary>
 public class UpdateWindow : Form {
  /// <summary>
  /// manifest holds a verified newer release, or null when there is nothing to install. busy blocks
  /// closing during work, and cancel aborts downloads when the window closes.
  /// </summary>
  Label status=new Label(); TextBox notes=new TextBox(); Button action=new Button(); ProgressBar progress=new ProgressBar(); Manifest manifest; string[] args; bool busy; bool automatic; CancellationTokenSource cancel=new CancellationTokenSource();
  public bool UpdateInstalled { get; private set; }
  public UpdateWindow(string[] args) : this(args,false) {}
  public UpdateWindow(string[] args,bool automatic) { this.automatic=automatic; this.args=args; Text=automatic?"Community Studio · Automatisches Update":"Community Studio · Updates"; ClientSize=new Size(580,360); StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; Font=new Font("Segoe UI",10); BackColor=Color.FromArgb(12,18,32); ForeColor=Color.FromArgb(234,240,250);
   status.SetBounds(24,24,532,60); status.Text="Update wird geprüft …"; Controls.Add(status);
   notes.SetBounds(24,92,532,162); notes.Multiline=true; notes.ReadOnly=true; notes.BorderStyle=BorderStyle.None; notes.BackColor=Color.FromArgb(19,29,46); notes.ForeColor=ForeColor; notes.ScrollBars=ScrollBars.Vertical; Controls.Add(notes);
   progress.SetBounds(24,270,532,8); Controls.Add(progress);
   action.SetBounds(24,294,532,42); action.Text="Prüfen"; action.FlatStyle=FlatStyle.Flat; action.BackColor=Color.FromArgb(136,117,255); action.ForeColor=Color.White; Controls.Add(action);
   if(automatic) {
    action.Visible=false; notes.Text="Updates werden vor dem Start automatisch geprüft und installiert. Deine Profile bleiben erhalten.";
   }
   Shown += async delegate { await Check(); };
   action.Click += async delegate { if(manifest==null) await Check(); else await Install(); };
   // Closing is refused while busy. Otherwise it cancels any pending Fetch through the shared
   // token.
   FormClosing += delegate(object s,FormClosingEventArgs e) { if(busy) { e.Cancel=true; return; } cancel.Cancel(); };
   Disposed += delegate { cancel.Dispose(); };
  }
  /// <summary>
  /// Downloads one feed file into memory with a byte limit. Redirects are disabled so every request
  /// goes only to Feed.
  /// </summary>
  async Task<byte[]> Fetch(string name,int limit) {
   using(var linked=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)) using(var handler=new HttpClientHandler{AllowAutoRedirect=false}) using(var client=new HttpClient(handler)) {
    // In automatic mode the release.json check gives up after 8 s so a slow feed does not hold up
    // startup; everything else gets 60 s.
    linked.CancelAfter(TimeSpan.FromSeconds(automatic&&name=="release.json"?8:60));
    client.Timeout=TimeSpan.FromSeconds(60);
    using(var response=await client.GetAsync(Feed+name,HttpCompletionOption.ResponseHeadersRead,linked.Token)) {
     // The Content-Length header is checked first, but the stream loop below enforces the limit
     // anyway when the header is missing or wrong.
     response.EnsureSuccessStatusCode(); long? length=response.Content.Headers.ContentLength; if(length>limit) throw new Exception("Download überschreitet das Größenlimit.");
     using(var source=await response.Content.ReadAsStreamAsync()) using(var memory=new MemoryStream()) { byte[] buffer=new byte[32768]; int read; while((read=await source.ReadAsync(buffer,0,buffer.Length,linked.Token))>0) { if(memory.Length+read>limit) throw new Exception("Download zu groß."); memory.Write(buffer,0,read); } return memory.ToArray(); }
    }
   }
  }
  /// <summary>
  /// Toggles busy, the button and the progress marquee together; Check and Install reset it in
  /// their finally blocks.
  /// </summary>
  void Working(bool value) { busy=value; action.Enabled=!value; progress.Style=value?ProgressBarStyle.Marquee:ProgressBarStyle.Blocks; }
  async Task Check() {
   try {
    Working(true); manifest=null;
    // release.json is capped at 128 KiB and holds the Base64 manifest and signature.
    var envelopeBytes=await Fetch("release.json",131072); var envelope=Json.Deserialize<Envelope>(Encoding.UTF8.GetString(envelopeBytes));
    var latest=VerifyManifest(Convert.FromBase64String(envelope.manifest),Convert.FromBase64String(envelope.signature)); var current=Current(); notes.Text=latest.notes??"";
    // Offers an install only for a strictly newer version.
    if(new Version(latest.version)<=new Version(current.version)) { status.Text="Du verwendest bereits die aktuelle Version "+current.version+"."; action.Text="Erneut prüfen"; }
    else if(automatic&&File.Exists(Path.Combine(Root,"failed-version.txt"))&&File.ReadAllText(Path.Combine(Root,"failed-version.txt")).Trim()==latest.version) { UpdateLog("Fehlgeschlagene Version wird nicht erneut automatisch installiert: "+latest.version); }
    else { manifest=latest; status.Text="Version "+latest.version+" ist verfügbar (installiert: "+current.version+")."; action.Text="Geprüftes Update installieren"; }
   } catch(Exception ex) { status.Text="Updateprüfung fehlgeschlagen: "+ex.Message; action.Text="Erneut prüfen"; UpdateLog(status.Text); }
   finally { Working(false); }
   // Runs after the finally, so Install starts only after Working(false) has reset the state.
   if(automatic) { if(manifest!=null) await Install(); else Close(); }
  }
  async Task Install() {
   // A GUID-named workspace under Root keeps concurrent or leftover attempts apart, and the
   // finally deletes it.
   Working(true); string workspace=Path.Combine(Root,".Update-"+Guid.NewGuid().ToString("N"));
   bool activated=false; Pointer oldPointer=null;
   try {
    Directory.CreateDirectory(workspace);
    status.Text="Update wird heruntergeladen und geprüft …";
    // The limit is the signed size, so the download cannot grow beyond what the manifest declared.
    var bytes=await Fetch(manifest.package,(int)manifest.size);
    // Requires an exact byte count and a case-insensitive match of the SHA-256 hex string with the
    // signed value.
    using(SHA256 sha=SHA256.Create()) { string actual=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-",""); if(bytes.LongLength!=manifest.size||!actual.Equals(manifest.sha256,StringComparison.OrdinalIgnoreCase)) throw new Exception("Dateigröße oder Prüfsumme stimmt nicht."); }
    string zip=Path.Combine(workspace,"update.zip"), unpacked=Path.Combine(workspace,"app"); File.WriteAllBytes(zip,bytes); ExtractPackage(zip,unpacked);
    Pointer pointer=Json.Deserialize<Pointer>(File.ReadAllText(Path.Combine(unpacked,"version.json"))); if(pointer.version!=manifest.version) throw new Exception("Paketversion weicht ab.");
    if(!automatic) {
     // If the user declines, the return still runs the finally, which deletes the workspace and
     // closes in automatic mode.
     if(MessageBox.Show(this,"Zum Installieren wird Community Studio geschlossen. Ungespeicherte Eingaben werden dort abgefragt. Jetzt fortfahren?","Update installieren",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
     // RequestClose blocks for up to 60 s, so it runs on a worker thread to keep the dialog
     // responsive.
     status.Text="Warte auf das Schließen der Anwendung …"; await Task.Run(new Action(RequestClose));
    }
    using(var owner=new Mutex(false,LockName)) {
     // Acquiring the mutex shows that no launcher for this root still holds it, apart from this
     // thread's own hold in automatic mode.
     bool ready=false; try { ready=owner.WaitOne(0); } catch(AbandonedMutexException) { ready=true; }
     if(!ready) throw new Exception("Die Anwendung läuft noch. Bitte schließen und erneut versuchen.");
     // oldPointer is read under the lock so the catch can restore the exact earlier pointer.
     try { oldPointer=Current(); ActivateVersion(unpacked,manifest.version); activated=true; } finally { owner.ReleaseMutex(); }
    }
    // In interactive mode this window restarts the app; in automatic mode Main does it after
    // releasing its lock.
    if(!automatic) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Root,"CommunityStudio.exe")){UseShellExecute=false,WorkingDirectory=Root});
    UpdateInstalled=true; status.Text="Update installiert. Community Studio startet neu."; UpdateLog("Version "+manifest.version+" installiert."); manifest=null; action.Text="Erneut prüfen";
   } catch(Exception ex) { if(activated&&oldPointer!=null) SetCurrent(oldPointer); status.Text="Update abgebrochen: "+ex.Message; UpdateLog(status.Text); action.Text="Erneut versuchen"; }
   finally { try { if(Directory.Exists(workspace)) Directory.Delete(workspace,true); } catch {} Working(false); if(automatic) Close(); }
  }
  /// <summary>
  /// Adapts the static RequestClose to an Action so Task.Run can call it with this window's
  /// arguments.
  /// </summary>
  void RequestClose() { StudioHost.RequestClose(args); }
 }
}
