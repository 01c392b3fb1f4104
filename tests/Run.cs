using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// One at a time: the ESC that a test presses goes to whichever window has the focus.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the built programs under Mono, the way their users start them.
static class Run
{
    public static readonly string Repo = Path.GetFullPath(Path.Combine(Folder(), ".."));

    static string Folder([CallerFilePath] string file = "")
    {
        return Path.GetDirectoryName(file);
    }

    public static Process Mono(string exe, string arguments, string directory, string proxy = null)
    {
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = directory };
        start.EnvironmentVariables.Remove("http_proxy");
        if (proxy != null) start.EnvironmentVariables["http_proxy"] = proxy;
        Process process = Process.Start(start);
        process.BeginErrorReadLine();
        return process;
    }

    // All that the process and the children that share its output write, until they end.
    public static string Output(Process process, int seconds)
    {
        Task<string> all = process.StandardOutput.ReadToEndAsync();
        Assert.True(all.Wait(seconds * 1000), "no end of output in " + seconds + " s");
        process.WaitForExit();
        return all.Result;
    }

    public static bool Until(Func<bool> done, int seconds)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(200);
        return done();
    }

    public static string TempFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cs-test-" + Guid.NewGuid().ToString("N"))).FullName;
    }
}
