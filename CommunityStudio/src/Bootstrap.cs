/*
 * Reads the version named in current.json beside the executable, starts that version's
 * StudioHost.exe, and shows any failure in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
internal class Bootstrap{
[STAThread]private static void Main(){
try{
string root=AppDomain.CurrentDomain.BaseDirectory;
var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();var pointer=serializer.Deserialize<Pointer>(File.ReadAllText(Path.Combine(root,"current.json")));
// The round trip rejects forms like "01.2", which parse but print as "1.2".
Version parsed;if(!Version.TryParse(pointer.version,out parsed)||pointer.version!=parsed.ToString())throw new Exception("Ungültiger Versionszeiger.");
// The trailing backslash is trimmed so it cannot escape the closing quote.
string exe=Path.Combine(root,"Versionen",pointer.version,"StudioHost.exe");var startup=new ProcessStartInfo(exe,"--root \""+root.TrimEnd('\\')+"\"");startup.UseShellExecute=false;startup.WorkingDirectory=root;Process.Start(startup);
}catch(Exception failure){MessageBox.Show(failure.Message,"Community Studio konnte nicht starten",MessageBoxButtons.OK,MessageBoxIcon.Error);}
}
public class Pointer{public string version{get;set;}}
}
