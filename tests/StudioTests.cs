/*
 * Tests the CommunityStudio launcher and StudioHost in two ways. StartChain starts the built
 * executables under Mono from temporary install folders and checks what they print, the files they
 * write and whether their windows stay open. UpdateRules calls StudioHost's public statics
 * in-process against a fresh temporary Root for each fact. Those calls check version naming,
 * activation with a backup, rollback, package extraction, the update window's retry button and
 * manifest signature checking. xUnit makes a new UpdateRules instance per fact, so each fact gets
 * its own folder, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// CommunityStudio.exe and StudioHost.exe started from an install folder laid out by the build, with the
// PowerShell and app stand-ins laid in as the README's start command does.
public class StartChain
{
    /// <summary>
    /// The install layout that the build produces, used as the source for copies and run directly
    /// by the self-test.
    /// </summary>
    static readonly string Built = Path.Combine(Run.Repo, "out", "install");

    static string Install()
    {
        string root = Run.TempFolder();
        Directory.CreateDirectory(Path.Combine(root, "Versionen", "3.0.3"));
        Directory.CreateDirectory(Path.Combine(root, "WindowsPowerShell", "v1.0"));
        foreach (string file in new[] { "CommunityStudio.exe", "current.json", "Versionen/3.0.3/StudioHost.exe", "Versionen/3.0.3/version.json" })
            File.Copy(Path.Combine(Built, file), Path.Combine(root, file));
        File.Copy(Path.Combine(Run.Repo, "stubs/WindowsPowerShell/v1.0/powershell.exe"), Path.Combine(root, "WindowsPowerShell/v1.0/powershell.exe"));
        File.Copy(Path.Combine(Run.Repo, "stubs/Assistent.ps1"), Path.Combine(root, "Versionen/3.0.3/Assistent.ps1"));
        return root;
    }

    [Fact]
    public void LauncherStartsTheAppThroughStudioHost()
    {
        string root = Install();
        File.WriteAllText(Path.Combine(root, "serververwaltung.json"), "{\"server\":[]}");
        Process launcher = Run.Mono(Path.Combine(root, "CommunityStudio.exe"), "", root);
        // Parses each output line containing "=" into a dictionary. For example,
        // "COMMUNITY_STUDIO_ROOT=/tmp/x/" becomes that key with the value /tmp/x/. Only the text
        // between the first and second "=" is kept, and a repeated key throws.
        var app = Run.Output(launcher, 120).Split('\n').Where(line => line.Contains('=')).ToDictionary(line => line.Split('=')[0], line => line.Split('=')[1].Trim());
        Assert.Equal(root, app["COMMUNITY_STUDIO_ROOT"].TrimEnd('/'));
        Assert.Equal(Path.Combine(root, "Daten"), app["COMMUNITY_STUDIO_DATA"]);
        Assert.Equal(Path.Combine(root, "Versionen", "3.0.3", "StudioHost.exe"), app["COMMUNITY_STUDIO_HOST"]);
        // A different pid shows that the app was started by a separate StudioHost process, not by
        // the launcher itself.
        Assert.NotEqual(launcher.Id, int.Parse(app["COMMUNITY_STUDIO_HOST_PID"]));
        // The root-level serververwaltung.json must end up unchanged under Daten.
        Assert.Equal("{\"server\":[]}", File.ReadAllText(Path.Combine(root, "Daten", "serververwaltung.json")));
        Assert.Contains("Updateprüfung fehlgeschlagen", File.ReadAllText(Path.Combine(root, "update-status.log")));
    }

    [Fact]
    public void LauncherRefusesAVersionThatDoesNotRoundTrip()
    {
        string root = Install();
        // The folder and current.json are both renamed, so "3.0.03" is the only thing that could
        // be refused.
        Directory.Move(Path.Combine(root, "Versionen", "3.0.3"), Path.Combine(root, "Versionen", "3.0.03"));
        File.WriteAllText(Path.Combine(root, "current.json"), "{\"version\":\"3.0.03\"}");
        using (Process launcher = Run.Mono(Path.Combine(root, "CommunityStudio.exe"), "", root))
        {
            // Still running after 5 s means the launcher is showing its error box.
            Assert.False(launcher.WaitForExit(5000), "the error box should stay open");
            launcher.Kill();
        }
        // Another fact shows StudioHost writes update-status.log on start, so a missing log means
        // it never ran.
        Assert.False(File.Exists(Path.Combine(root, "update-status.log")), "no StudioHost may start");
    }

    [Fact]
    public void FailingAppRollsBackToThePreviousVersion()
    {
        string root = Install(), failing = Path.Combine(root, "Versionen", "3.0.4"), failed = Path.Combine(root, "failed-version.txt");
        Directory.CreateDirectory(failing);
        File.Copy(Path.Combine(root, "Versionen/3.0.3/StudioHost.exe"), Path.Combine(failing, "StudioHost.exe"));
        // A script that exits with code 1 makes version 3.0.4 fail.
        File.WriteAllText(Path.Combine(failing, "Assistent.ps1"), "exit 1");
        File.WriteAllText(Path.Combine(root, "current.json"), "{\"version\":\"3.0.4\",\"previous\":\"3.0.3\"}");
        using (Process host = Run.Mono(Path.Combine(failing, "StudioHost.exe"), "--root \"" + root + "\"", root))
        {
            // StudioHost then shows its error box until it is ended.
            Assert.True(Run.Until(() => File.Exists(failed) && File.ReadAllText(Path.Combine(root, "current.json")).Contains("\"3.0.3\",\"previous\":\"\""), 120));
            host.Kill();
        }
        Assert.Equal("3.0.4", File.ReadAllText(failed));
    }

    [Fact]
    public void SelfTestPrintsTheBuildVersion()
    {
        // Runs straight from the build output. The expected version comes from that build's
        // Versionen/3.0.3.
        Process host = Run.Mono(Path.Combine(Built, "Versionen", "3.0.3", "StudioHost.exe"), "--self-test", Built);
        Assert.Equal("OK: 3.0.3", Run.Output(host, 60).Trim());
        Assert.Equal(0, host.ExitCode);
    }

    [Fact]
    public void UpdateWindowShowsTheFailedCheckAndStaysOpen()
    {
        // An empty folder, so the update window runs with no install around it.
        string root = Run.TempFolder(), log = Path.Combine(root, "update-status.log");
        using (Process host = Run.Mono(Path.Combine(Built, "Versionen", "3.0.3", "StudioHost.exe"), "--update --root \"" + root + "\"", root))
        {
            Assert.True(Run.Until(() => File.Exists(log), 60));
            // Still running after the log appears means the window stayed open after the failed
            // check.
            Assert.False(host.WaitForExit(1000));
            host.Kill();
        }
        Assert.Contains("Updateprüfung fehlgeschlagen", File.ReadAllText(log));
    }
}

// The rules that an update install rests on, through StudioHost's public statics; one class, as they share Root.
public class UpdateRules : IDisposable
{
    readonly string root = Run.TempFolder();

    public UpdateRules()
    {
        // Root is static, so this points every StudioHost call in the fact at this instance's
        // folder.
        StudioHost.Root = root;
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    static void Select(string version, string previous)
    {
        StudioHost.SetCurrent(new StudioHost.Pointer { version = version, previous = previous });
    }

    string Unpacked(string version)
    {
        string folder = Directory.CreateDirectory(Path.Combine(root, "unpacked-" + version)).FullName;
        // The version.json written here can name a different version than the one passed to
        // ActivateVersion.
        File.WriteAllText(Path.Combine(folder, "version.json"), "{\"version\":\"" + version + "\"}");
        return folder;
    }

    [Fact]
    public void VersionPathTakesOnlyVersionsThatRoundTrip()
    {
        Assert.Equal(Path.Combine(root, "Versionen", "3.0.3"), StudioHost.VersionPath("3.0.3"));
        // Refused in turn: a leading zero, a trailing space, a path step and the empty string.
        foreach (string bad in new[] { "3.0.03", "3.0.3 ", "../x", "" })
            Assert.Throws<Exception>(() => StudioHost.VersionPath(bad));
    }

    [Fact]
    public void ActivateVersionTakesOnlyANewerVerifiedVersionAndBacksUpFirst()
    {
        Select("3.0.3", "");
        Directory.CreateDirectory(Path.Combine(root, "Daten"));
        File.WriteAllText(Path.Combine(root, "Daten", "serververwaltung.json"), "{}");
        // These cases are refused in turn: the current version again, a folder whose version.json
        // says 3.0.5 when 3.0.4 is asked for, and a target folder that already exists. None of
        // them may make a backup or change the pointer.
        Assert.Throws<Exception>(() => StudioHost.ActivateVersion(Unpacked("3.0.3"), "3.0.3"));
        Assert.Throws<Exception>(() => StudioHost.ActivateVersion(Unpacked("3.0.5"), "3.0.4"));
        Directory.CreateDirectory(StudioHost.VersionPath("3.0.6"));
        Assert.Throws<Exception>(() => StudioHost.ActivateVersion(Unpacked("3.0.6"), "3.0.6"));
        Assert.False(Directory.Exists(Path.Combine(root, "Sicherungen")));
        Assert.Equal("3.0.3", StudioHost.Current().version);

        // On success, the old pointer becomes previous, and exactly one backup holds the old
        // current.json and serververwaltung.json.
        StudioHost.ActivateVersion(Unpacked("3.0.4"), "3.0.4");
        Assert.True(File.Exists(Path.Combine(StudioHost.VersionPath("3.0.4"), "version.json")));
        Assert.Equal("3.0.4", StudioHost.Current().version);
        Assert.Equal("3.0.3", StudioHost.Current().previous);
        string backup = Assert.Single(Directory.GetDirectories(Path.Combine(root, "Sicherungen")));
        Assert.Contains("\"3.0.3\"", File.ReadAllText(Path.Combine(backup, "current.json")));
        Assert.True(File.Exists(Path.Combine(backup, "serververwaltung.json")));
    }

    [Fact]
    public void RollbackNeedsTheFailedVersionCurrentAndAPreviousHost()
    {
        Select("3.0.4", "3.0.3");
        // Each call is refused in turn. First, 3.0.3 has no StudioHost.exe. Next, 3.0.5 is not the
        // current version. Last, the pointer has no previous version. None of these writes
        // failed-version.txt or moves the pointer.
        Assert.False(StudioHost.Rollback("3.0.4"));
        Directory.CreateDirectory(StudioHost.VersionPath("3.0.3"));
        File.WriteAllText(Path.Combine(StudioHost.VersionPath("3.0.3"), "StudioHost.exe"), "");
        Assert.False(StudioHost.Rollback("3.0.5"));
        Select("3.0.4", "");
        Assert.False(StudioHost.Rollback("3.0.4"));
        Assert.Equal("3.0.4", StudioHost.Current().version);
        Assert.False(File.Exists(Path.Combine(root, "failed-version.txt")));
    }

    string Package(IEnumerable<string> names)
    {
        string zip = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (string name in names)
                using (var entry = new StreamWriter(archive.CreateEntry(name).Open())) entry.Write(name);
        return zip;
    }

    [Fact]
    public void ExtractPackageTakesEachAllowedNameExactlyOnce()
    {
        string destination = Path.Combine(root, "app");
        StudioHost.ExtractPackage(Package(StudioHost.Allowed), destination);
        Assert.Equal(StudioHost.Allowed.Length, Directory.GetFiles(destination).Length);
        // Refused in turn: a name in a subfolder, an extra Kern.ps1 entry and a package missing
        // one allowed name. Only the missing name's message is checked.
        Assert.Throws<Exception>(() => StudioHost.ExtractPackage(Package(StudioHost.Allowed.Concat(new[] { "sub/Kern.ps1" })), Path.Combine(root, "a")));
        Assert.Throws<Exception>(() => StudioHost.ExtractPackage(Package(StudioHost.Allowed.Concat(new[] { "Kern.ps1" })), Path.Combine(root, "b")));
        var incomplete = Assert.Throws<Exception>(() => StudioHost.ExtractPackage(Package(StudioHost.Allowed.Skip(1)), Path.Combine(root, "c")));
        Assert.Equal("Das Updatepaket ist unvollständig.", incomplete.Message);
    }

    [Fact]
    public void UpdateWindowButtonChecksAgain()
    {
        string log = Path.Combine(root, "update-status.log");
        // Counts update checks as lines in the log, one line per check.
        Func<int> checks = () => File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        StudioHost.UpdateWindow window = null;
        // The window needs its own STA thread with a message loop. The window variable is set
        // before Application.Run starts it.
        var ui = new Thread(() => Application.Run(window = new StudioHost.UpdateWindow(new string[0])));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(Run.Until(() => checks() == 1, 60));
        // Invoke runs the click on the window's thread. Single fails unless the window has exactly
        // one button.
        window.Invoke((Action)(() => window.Controls.OfType<Button>().Single().PerformClick()));
        Assert.True(Run.Until(() => checks() == 2, 60));
        // Closing the only window ends Application.Run, so the thread can be joined.
        window.Invoke((Action)window.Close);
        Assert.True(ui.Join(10000));
    }

    [Fact]
    public void VerifyManifestRefusesWhatItsKeyDidNotSign()
    {
        byte[] manifest = Encoding.UTF8.GetBytes("{\"version\":\"9.0.0\",\"package\":\"CommunityStudio-9.0.0-update.zip\",\"sha256\":\"" + new string('a', 64) + "\",\"size\":1}");
        // The message must name an invalid signature, since the manifest text itself is well
        // formed.
        var refused = Assert.Throws<Exception>(() => StudioHost.VerifyManifest(manifest, new byte[384]));
        Assert.Equal("Die Update-Signatur ist ungültig.", refused.Message);
    }
}
