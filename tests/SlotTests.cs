/*
 * Drives SlotHost.exe as its parent does, through stdin commands and stdout JSON lines, with
 * VideoSite.exe started first as its http_proxy on a free local port. SlotProgram owns both
 * processes and a queue that a background thread fills with each stdout line; Next and Silent take
 * from that queue with timeouts. SlotJobs shares one SlotProgram across its facts, so cookies from
 * earlier facts persist between them. SlotEnds and SlotHumanCheck each start a fresh pair because
 * they end the program or press ESC.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The slot program as its parent drives it, with the video site stand-in as its proxy on this machine.
public sealed class SlotProgram : IDisposable
{
    readonly Process site;
    public readonly Process Slot;
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public SlotProgram()
    {
        // Port 0 lets the system pick a free port. The listener is stopped again so the site can
        // bind it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        site = Run.Mono(Path.Combine(Run.Repo, "out", "site", "VideoSite.exe"), port + " \"" + Path.Combine(Run.Repo, "stubs", "VideoSite", "works.json") + "\"", Run.Repo);
        // Waits for the site's "listening" line, so the slot's first request does not come before
        // the listener is up.
        site.StandardOutput.ReadLine();
        Slot = Run.Mono(Path.Combine(Run.Repo, "out", "slot", "SlotHost.exe"), "", Run.Repo, "http://127.0.0.1:" + port);
        // Draining stdout into the queue lets Next and Silent wait with timeouts instead of
        // blocking on ReadLine.
        new Thread(() => { string line; while ((line = Slot.StandardOutput.ReadLine()) != null) lines.Add(line); }) { IsBackground = true }.Start();
    }

    public void Send(string command)
    {
        Slot.StandardInput.WriteLine(command);
        Slot.StandardInput.Flush();
    }

    public IDictionary<string, object> Next()
    {
        string line;
        // After 60 s without a line, the test fails instead of hanging.
        Assert.True(lines.TryTake(out line, TimeSpan.FromSeconds(60)), "no line from the slot program");
        return (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(line);
    }

    public bool Silent(int seconds)
    {
        string line;
        // Returns true if no line comes within the given time. A line that does come is taken from
        // the queue and lost to Next.
        return !lines.TryTake(out line, TimeSpan.FromSeconds(seconds));
    }

    public IDictionary<string, object> Ask(string command)
    {
        Send(command);
        return Next();
    }

    public void Dispose()
    {
        // After quit the slot may already have exited, so only live processes are killed.
        foreach (Process process in new[] { Slot, site })
            if (!process.HasExited) process.Kill();
    }
}

public class SlotJobs : IClassFixture<SlotProgram>
{
    readonly SlotProgram slot;

    public SlotJobs(SlotProgram slot)
    {
        this.slot = slot;
    }

    [Fact]
    public void ResolveAnswersTheDetailAndTheOriginalUrl()
    {
        var answer = slot.Ask("{\"cmd\":\"resolve\",\"slot\":\"slot1\",\"workId\":\"7301000000000000001\"}");
        Assert.Equal(true, answer["ok"]);
        var detail = (IDictionary<string, object>)((IDictionary<string, object>)answer["detail"])["aweme_detail"];
        Assert.Equal("7301000000000000001", detail["aweme_id"]);
        Assert.Contains("tos-cn-v-", (string)answer["originalUrl"]);
    }

    [Fact]
    public void ResolveOfAWorkWithoutUriSaysNoUri()
    {
        var answer = slot.Ask("{\"cmd\":\"resolve\",\"slot\":\"slot1\",\"workId\":\"7301000000000000003\"}");
        Assert.Equal(true, answer["ok"]);
        // For a work without a uri, the site's detail has an empty url_list and no uri field.
        Assert.Null(answer["originalUrl"]);
        Assert.Equal("nouri", answer["noOriginalReason"]);
    }

    string CookieNames(string slotName)
    {
        var cookies = (object[])slot.Ask("{\"cmd\":\"cookies\",\"slot\":\"" + slotName + "\"}")["cookies"];
        return string.Join(",", cookies.Select(cookie => ((IDictionary<string, object>)cookie)["name"]));
    }

    [Fact]
    public void LoginSignsInThatSlotOnly()
    {
        // login answers in two lines: the login-window event first, then an event with loggedIn.
        Assert.Equal("login-window", slot.Ask("{\"cmd\":\"login\",\"slot\":\"slot2\"}")["event"]);
        Assert.Equal(true, slot.Next()["loggedIn"]);
        // The site sets sessionid on any visit to "/". Each slot has its own cookie jar, so only
        // slot2 gets it.
        Assert.Contains("sessionid", CookieNames("slot2"));
        Assert.DoesNotContain("sessionid", CookieNames("slot1"));
    }

    [Fact]
    public void MistakesAreAnsweredAndTheProgramGoesOn()
    {
        // These hit, in turn, the checks in Host.ReadCommands for a non-object, an unknown cmd, an
        // unknown slot and a non-digit workId. The final cookies command shows the reader loop
        // kept going.
        foreach (string mistake in new[] { "[1]", "{\"cmd\":\"fly\",\"slot\":\"slot1\"}", "{\"cmd\":\"cookies\",\"slot\":\"slot3\"}", "{\"cmd\":\"resolve\",\"slot\":\"slot1\",\"workId\":\"12a\"}" })
            Assert.Equal(false, slot.Ask(mistake)["ok"]);
        Assert.Equal(true, slot.Ask("{\"cmd\":\"cookies\",\"slot\":\"slot1\"}")["ok"]);
    }
}

public class SlotEnds
{
    [Fact]
    public void QuitEndsTheProcessWithZero()
    {
        using (var slot = new SlotProgram())
        {
            slot.Send("{\"cmd\":\"quit\"}");
            Assert.True(slot.Slot.WaitForExit(30000));
            // Exit code 0 comes from Main returning normally after ExitThread ends
            // Application.Run.
            Assert.Equal(0, slot.Slot.ExitCode);
        }
    }
}

public class SlotHumanCheck
{
    [Fact]
    public void NoDetailRaisesTheCaptchaEventAndWaitsForTheHuman()
    {
        using (var slot = new SlotProgram())
        {
            // ESC in the login window ends no later human wait.
            Assert.Equal("login-window", slot.Ask("{\"cmd\":\"login\",\"slot\":\"slot1\"}")["event"]);
            // Gives the login window time to take the focus, since xdotool sends ESC to the
            // focused window.
            Thread.Sleep(500);
            Process.Start("xdotool", "key Escape").WaitForExit();
            Assert.Equal(true, slot.Next()["loggedIn"]);
            // The site has no work 999, so its detail is null.
            var captcha = slot.Ask("{\"cmd\":\"resolve\",\"slot\":\"slot1\",\"workId\":\"999\"}");
            Assert.Equal("captcha", captcha["event"]);
            Assert.Equal("999", captcha["workId"]);
            // The captcha wait must still be pending after 3 s, even though ESC was pressed
            // earlier in the login window.
            Assert.True(slot.Silent(3), "the human wait ended at once");
        }
    }
}
