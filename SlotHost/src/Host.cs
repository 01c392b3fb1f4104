/*
 * Runs a line-based JSON protocol between a parent process and two persistent slot windows. A
 * background thread reads one command per stdin line, checks it, and queues the job on the chosen
 * window with BeginInvoke, so all slot work runs on the single UI thread that Main keeps in
 * Application.Run. Replies and events go to stdout through Emit, which any thread may call. On
 * quit or end of input, the slots are destroyed on the UI thread and the message loop ends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// 进程入口：stdin 每行一条 JSON 命令，stdout 每行一条 JSON 应答或事件。
// 两个常驻窗口 slot1 / slot2 共用本 UI 线程；命令经各自窗口的 BeginInvoke 执行。
static class Host
{
    /// <summary>
    /// Serializes stdout writes, so that lines from the reader thread and the UI thread never
    /// interleave.
    /// </summary>
    private static readonly object emitLock = new object();

    [STAThread]
    static void Main()
    {
        // UTF8Encoding(false) writes no byte order mark, so the first stdout line is plain JSON
        // for the parent.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        var slots = new Dictionary<string, SlotForm>();
        slots["slot1"] = new SlotForm("slot1");
        slots["slot2"] = new SlotForm("slot2");
        var reader = new Thread(() => ReadCommands(slots));
        // A background thread that is still blocked in ReadLine cannot keep the process alive
        // after the message loop ends.
        reader.IsBackground = true;
        reader.Start();
        // This runs with no main form until ReadCommands calls Application.ExitThread.
        Application.Run();
    }

    // 后台线程逐行读命令；quit 或输入结束时在 UI 线程上销毁各 slot，再结束消息循环
    static void ReadCommands(Dictionary<string, SlotForm> slots)
    {
        var json = new JavaScriptSerializer();
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            IDictionary<string, object> command = null;
            // Malformed JSON throws and the throw is swallowed. Valid non-objects such as [1]
            // become null through the as cast. Both cases get one error reply.
            try { command = json.DeserializeObject(line) as IDictionary<string, object>; } catch { }
            if (command == null) { Error("not a JSON object"); continue; }
            string cmd = Field(command, "cmd");
            // quit needs no slot, so it is checked before the slot lookup.
            if (cmd == "quit") break;
            if (cmd != "cookies" && cmd != "login" && cmd != "resolve") { Error("unknown cmd: " + cmd); continue; }
            string slotName = Field(command, "slot");
            SlotForm form;
            if (!slots.TryGetValue(slotName, out form)) { Error("unknown slot: " + slotName); continue; }
            // DoResolve 把 workId 原样放进 JSON 与正则，只收纯数字
            string workId = Field(command, "workId");
            // Only resolve checks workId: "123" passes, but "12a" and "" (a missing field) get an
            // error.
            if (cmd == "resolve" && !Regex.IsMatch(workId, "^[0-9]+$")) { Error("workId must be digits: " + workId); continue; }
            // BeginInvoke returns at once, so the next command is read while a slot is still
            // working.
            if (cmd == "cookies") form.BeginInvoke((Action)form.DoCookies);
            else if (cmd == "login") form.BeginInvoke((Action)form.DoLogin);
            else form.BeginInvoke((Action)(() => form.DoResolve(workId)));
        }
        // Destroy and ExitThread must run on the UI thread, so they are queued through slot1's
        // BeginInvoke.
        slots["slot1"].BeginInvoke((Action)(() =>
        {
            foreach (SlotForm form in slots.Values) form.Destroy();
            Application.ExitThread();
        }));
    }

    static string Field(IDictionary<string, object> command, string key)
    {
        object value;
        // A missing key or a null value gives "". Other values are converted, so the JSON number
        // 999 becomes "999".
        return command.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
    }

    static void Error(string message)
    {
        // Escaping keeps the reply valid JSON when the echoed command text contains quotes or
        // backslashes.
        Emit("{\"type\":\"response\",\"ok\":false,\"error\":\"" + Escape(message) + "\"}");
    }

    // 一行一条，任意线程可调用
    public static void Emit(string line)
    {
        lock (emitLock)
        {
            Console.Out.WriteLine(line);
            // Each line is flushed so the parent sees it at once.
            Console.Out.Flush();
        }
    }

    public static void Trace(string message)
    {
        // Trace writes to stderr, keeping stdout for protocol lines only.
        Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
    }

    // 结果放在 JSON 字符串的引号之内
    public static string Escape(string text)
    {
        // Serializing a string gives it in quotes. For example, a"b becomes "a\"b", and the
        // Substring keeps a\"b.
        string quoted = new JavaScriptSerializer().Serialize(text);
        return quoted.Substring(1, quoted.Length - 2);
    }

    public static string Truncate(string text, int max)
    {
        return text.Length <= max ? text : text.Substring(0, max);
    }
}
