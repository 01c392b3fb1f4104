/*
 * Runs one hidden WinForms window per slot, each hosting a WebView2 with its own profile folder,
 * and answers cookie, login and resolve requests by passing JSON strings to Host.Emit. The
 * constructor queues InitControl. Its outcome is stored in readyTcs, which every Do* method awaits
 * before touching the browser. DoResolve opens a video page and lets OnResponse capture the detail
 * response into shared fields; WaitDetailAsync polls those fields and surfaces the window for
 * manual verification if needed. A retry loop then alternates TryHttpOriginal and WebView2
 * navigation to look for a media URL containing "tos-cn-v-".
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// 单个常驻窗口（slot1 / slot2），各自独立 WebView2 环境与 userDataFolder（profiles/<slot>/）。
// 平时隐藏；需要登录或人工验证时显示，由人在窗口内操作。
sealed class SlotForm : Form
{
    /// <summary>
    /// Slot name; it is the profile subfolder name and is echoed in every emitted slot field.
    /// </summary>
    private readonly string slot;
    private WebView2 control;
    private CoreWebView2 core;
    /// <summary>
    /// Set to true after WebView2 setup or false on failure, so requests made before init wait
    /// instead of failing, and after a failed init they answer "slot not ready".
    /// </summary>
    private readonly TaskCompletionSource<bool> readyTcs = new TaskCompletionSource<bool>();
    private Label closeHint;
    private Label hintBar;
    // 右上角 ✕ 或 ESC 置位，结束当前人工等待；abortedWait 记录本条是否被人工跳过
    private volatile bool abortWait;
    private bool abortedWait;

    public SlotForm(string slotName)
    {
        slot = slotName;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-2000, 100);            // 启动期挂在屏外
        Size = new Size(1100, 800);
        Opacity = 0.01;                              // 近乎透明
        // Reading Handle forces the window handle to be created, which BeginInvoke requires;
        // without it BeginInvoke would throw because no handle exists yet.
        IntPtr h = this.Handle;
        // InitControl runs later from the message loop, after this constructor returns, so both
        // labels below already exist when it calls BringToFront on them.
        this.BeginInvoke((Action)InitControl);
        // 右上角小按钮：跳过当条等待
        closeHint = new Label();
        closeHint.Text = "✕ 跳过本条";
        closeHint.BackColor = Color.Firebrick;
        closeHint.ForeColor = Color.White;
        closeHint.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
        closeHint.Size = new Size(92, 28);
        // 1008 = 1100 − 92, so the label sits flush with the right edge; the Top|Right anchor
        // keeps it there on resize.
        closeHint.Location = new Point(1008, 0);
        closeHint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        closeHint.TextAlign = ContentAlignment.MiddleCenter;
        closeHint.Cursor = Cursors.Hand;
        // Only raises the flag; the polling loop in WaitDetailAsync sees it within one 400 ms
        // delay. Clicks made outside that wait are discarded because the wait clears the flag
        // before it starts.
        closeHint.Click += (s, e) => { abortWait = true; Host.Trace("人工点击关闭，跳过本条等待"); };
        this.Controls.Add(closeHint);
        // 底部提示条
        hintBar = new Label();
        hintBar.Text = " 若页面出现滑块/验证请在本窗口人工完成；完成自动继续。右上角 ✕ 或 ESC = 跳过本条。150 秒无操作自动收起。";
        hintBar.BackColor = Color.FromArgb(28, 28, 30);
        hintBar.ForeColor = Color.Gold;
        hintBar.Font = new Font("Microsoft YaHei", 9f);
        hintBar.Size = new Size(1100, 28);
        // 772 = 800 − 28, placing the bar on the bottom edge.
        hintBar.Location = new Point(0, 772);
        hintBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        hintBar.TextAlign = ContentAlignment.MiddleLeft;
        this.Controls.Add(hintBar);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Opacity above 0.5 separates the surfaced window (1.0) from the hidden near-transparent
        // state (0.01), so ESC counts only while a person can see the window; returning true
        // consumes the key.
        if (keyData == Keys.Escape && this.Visible && Opacity > 0.5)
        {
            abortWait = true;
            Host.Trace("人工 ESC 终止等待");
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// async void, so every exception is caught here and the outcome is reported only through
    /// readyTcs and the emitted error.
    /// </summary>
    async void InitControl()
    {
        try
        {
            // 每个 slot 独立 userDataFolder = 独立 cookie 库与磁盘缓存
            Directory.CreateDirectory(ProfileDir(slot));
            // The form is shown while still off-screen and at 0.01 opacity, then hidden again once
            // the WebView2 is ready.
            Show();
            control = new WebView2 { Dock = DockStyle.Fill };
            this.Controls.Add(control);
            // The WebView2 docks Fill and was added last, so both labels are raised back above it
            // in z-order.
            closeHint.BringToFront();
            hintBar.BringToFront();
            string udf = ProfileDir(slot);
            CoreWebView2EnvironmentOptions envOpts = new CoreWebView2EnvironmentOptions();
            // 静音，并关闭窗口被遮挡或处于后台时的渲染节流
            envOpts.AdditionalBrowserArguments = "--mute-audio --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-features=CalculateNativeWinOcclusion";
            // The slot folder becomes the userDataFolder, giving each slot separate cookies; a
            // null browser folder selects the installed WebView2 runtime.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, udf, envOpts);
            await control.EnsureCoreWebView2Async(env);
            core = control.CoreWebView2;
            // Every response the page receives passes through OnResponse, the only browser-side
            // writer of detailBody and originalUrl.
            core.WebResourceResponseReceived += OnResponse;
            // Marking these events handled or cancelled suppresses popups, the default permission
            // prompt and all downloads.
            core.NewWindowRequested += (s, e) => e.Handled = true;
            core.PermissionRequested += (s, e) => e.Handled = true;
            core.DownloadStarting += (s, e) => e.Cancel = true;
            Hide();                                       // 平时隐藏，人工介入时再显
            readyTcs.TrySetResult(true);
            Host.Trace("slot ready: " + slot);
        }
        catch (Exception ex)
        {
            // Resolving with false releases any request already awaiting readiness so it can
            // report failure.
            readyTcs.TrySetResult(false);
            Host.Trace("slot init failed " + slot + ": " + ex.Message);
            Host.Emit("{\"type\":\"response\",\"ok\":false,\"error\":\"slot init failed: " + Host.Escape(ex.Message) + "\"}");
        }
    }

    // 销毁本封装：停捕获 + 释放 WebView2 控件
    public void Destroy()
    {
        // Each step has its own try, so a null control after a failed init does not skip the rest.
        // Afterwards core is null, so the Do* methods answer "slot not ready".
        try { if (core != null) core.WebResourceResponseReceived -= OnResponse; } catch { }
        try { control.Dispose(); } catch { }
        control = null; core = null;
    }

    public static string ProfileDir(string slotName)
    {
        // Relative to the executable directory, e.g. BaseDirectory\profiles\slot1.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles", slotName);
    }

    public async void DoCookies()
    {
        bool ok = await readyTcs.Task;
        if (!ok || core == null) { Host.Emit("{\"type\":\"response\",\"ok\":false,\"error\":\"slot not ready\"}"); return; }
        var jsons = new System.Collections.Generic.List<string>();
        try
        {
            // Cookies of both roots go into one list with no deduplication between them.
            string[] roots = new string[] { "https://www.douyin.com/", "https://www.iesdouyin.com/" };
            for (int i = 0; i < roots.Length; i++)
            {
                var cookies = await core.CookieManager.GetCookiesAsync(roots[i]);
                foreach (CoreWebView2Cookie c in cookies)
                {
                    // Cookies with an empty name or value are left out of the response.
                    if (string.IsNullOrEmpty(c.Name) || string.IsNullOrEmpty(c.Value)) continue;
                    jsons.Add("{\"name\":\"" + Host.Escape(c.Name) + "\",\"value\":\"" + Host.Escape(c.Value) + "\"}");
                }
            }
            Host.Emit("{\"type\":\"response\",\"ok\":true,\"slot\":\"" + Host.Escape(slot) + "\",\"cookies\":[" + string.Join(",", jsons) + "]}");
        }
        catch (Exception ex) { Host.Emit("{\"type\":\"response\",\"ok\":false,\"error\":\"" + Host.Escape(ex.Message) + "\"}"); }
    }

    public async void DoLogin()
    {
        // Guards re-entry: a second call while the login window is open returns without emitting
        // anything.
        if (loggingIn) return;
        bool ok = await readyTcs.Task;
        if (!ok || core == null) { Host.Emit("{\"type\":\"response\",\"ok\":false,\"error\":\"slot not ready\"}"); return; }
        loggingIn = true;
        try
        {
            // 窗口显示到屏内、打开抖音首页；出现 sessionid cookie 或 240 秒超时后收起
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Opacity = 1.0;
            TopMost = true;
            CenterToScreen();
            core.Navigate("https://www.douyin.com/");
            Host.Emit("{\"type\":\"event\",\"event\":\"login-window\",\"slot\":\"" + Host.Escape(slot) + "\"}");
            bool logged = false;
            // 240 s window polled every 2 s, so at most about 120 cookie checks.
            DateTime dl = DateTime.UtcNow.AddSeconds(240);
            while (DateTime.UtcNow < dl)
            {
                await Task.Delay(2000);
                try
                {
                    // Login counts as done when either session cookie has a non-empty value; a
                    // failed read is ignored and the next round retries.
                    var cks = await core.CookieManager.GetCookiesAsync("https://www.douyin.com");
                    foreach (CoreWebView2Cookie ck in cks)
                    {
                        if ((ck.Name == "sessionid" || ck.Name == "sessionid_ss") && !string.IsNullOrEmpty(ck.Value))
                        {
                            logged = true;
                            break;
                        }
                    }
                }
                catch { }
                if (logged) break;
            }
            // Restores the same hidden, off-screen state as HideSurface.
            TopMost = false;
            Opacity = 0.01;
            ShowInTaskbar = false;
            Hide();
            Location = new Point(-2000, 100);
            loggingIn = false;
            // ok is true even on timeout; loggedIn carries whether a session cookie appeared.
            Host.Emit("{\"type\":\"response\",\"ok\":true,\"slot\":\"" + Host.Escape(slot) + "\",\"loggedIn\":" + (logged ? "true" : "false") + "}");
        }
        catch (Exception ex)
        {
            loggingIn = false;
            Host.Emit("{\"type\":\"response\",\"ok\":false,\"error\":\"" + Host.Escape(ex.Message) + "\"}");
        }
    }
    private bool loggingIn;

    public async void DoResolve(string target)
    {
        // Unlike DoLogin, an overlapping call gets an explicit "slot busy" response.
        if (resolving) { Host.Emit("{\"type\":\"response\",\"ok\":false,\"error\":\"slot busy\"}"); return; }
        bool ok = await readyTcs.Task;
        if (!ok || core == null) { Host.Emit("{\"type\":\"response\",\"ok\":false,\"error\":\"slot not ready\"}"); return; }
        // Per-request state is reset before navigating so OnResponse's checks (detailBody null,
        // navigatedToPlay false, matching workId) apply to this work id only.
        resolving = true;
        workId = target;
        detailBody = null;
        originalUrl = null;
        navigatedToPlay = false;
        resolveStarted = DateTime.UtcNow;
        try
        {
            // 打开作品页，由页面自身请求作品详情并在响应中捕获；再用 play_addr 的 uri 尝试取原始 URL
            core.Navigate("https://www.douyin.com/video/" + workId);
            // Returns after a capture, or after at most about 174 s (12 + 12 + 150), or on a
            // manual skip.
            await WaitDetailAsync();
            if (detailBody == null)
            {
                // abortedWait was set by the WaitDetailAsync call just above and chooses between
                // the skip and timeout messages.
                string e = abortedWait ? "人工跳过（弹窗被关闭）" : "detail timeout (incl. human wait)";
                Host.Emit("{\"type\":\"response\",\"ok\":false,\"stage\":\"detail\",\"error\":\"" + e + "\"}");
                return;
            }
            string noOriginalReason = "";
            string vidU = ExtractUri(detailBody);
            // Only ids made of letters, digits, underscore and hyphen are used to build the play
            // URL; anything else leads to noOriginalReason "nouri".
            if (!string.IsNullOrEmpty(vidU) && Regex.IsMatch(vidU, "^[A-Za-z0-9_-]+$"))
            {
                string qs = "video_id=" + Uri.EscapeDataString(vidU) + "&line=0&ratio=default&watermark=0&media_type=4&vr_type=0&improve_bitrate=1&is_play_url=1&source=PackSourceEnum_AWEME_DETAIL";
                string playUrl = "https://www.douyin.com/aweme/v1/play/?" + qs;
                // 奇数次走 HttpWebRequest 手动跟随 play 重定向链，偶数次走 WebView2 导航捕获
                string cookieHeader = await BuildCookieHeaderAsync();
                // noCaptureRounds counts consecutive attempts that captured nothing and is reset
                // by a transcode capture; lotteryHits counts transcode captures.
                int noCaptureRounds = 0;
                int lotteryHits = 0;
                // Attempts 1, 3 and 5 use HTTP, attempts 2 and 4 use WebView2. The loop ends on a
                // bucket hit, a fatal 404/410, attempt 5, or two empty attempts in a row. Example:
                // HTTP returns nothing (count 1, wait 1200 ms), WebView2 captures nothing (count
                // 2), so the loop stops after two attempts.
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    // Cleared so a URL from the previous attempt is not judged as this attempt's;
                    // OnResponse also writes only while it is null.
                    originalUrl = null;
                    bool viaHttp = (attempt % 2 == 1);
                    if (viaHttp)
                    {
                        bool fatal = false;
                        // Runs on the thread pool because TryHttpOriginal blocks on synchronous
                        // HttpWebRequest calls; fatal is read only after the await.
                        string og = await Task.Run(() => TryHttpOriginal(playUrl, cookieHeader, out fatal));
                        // A first-hop 404/410 ends all attempts with originalUrl null and reason
                        // "play404".
                        if (fatal) { noOriginalReason = "play404"; Host.Trace("play 端点确定性拒绝（HTTP 404），原始抽奖不可用，直接转码兜底"); break; }
                        originalUrl = og;
                    }
                    else
                    {
                        // Switches OnResponse from detail capture to CDN capture; it stays true
                        // until the next DoResolve resets it.
                        navigatedToPlay = true;
                        core.Navigate(playUrl);
                        // Polls every 200 ms for up to 8 s.
                        await WaitOriginalAsync(8000);
                    }
                    string o = originalUrl;
                    // Only a URL containing "tos-cn-v-" stops the loop as a hit; any other capture
                    // is kept but retried. The emitted originalUrl is whatever the last attempt
                    // captured.
                    if (o != null && Regex.IsMatch(o, "tos-cn-v-"))       // 原始 bucket 命中
                    {
                        Host.Trace("original bucket hit on attempt " + attempt + " (lottery=" + lotteryHits + ", noResp=" + noCaptureRounds + ", via=" + (viaHttp ? "http" : "webview") + ")");
                        break;
                    }
                    if (o != null)                                       // 捕获到的是转码 bucket：按次数递增退避后重试
                    {
                        lotteryHits++;
                        noCaptureRounds = 0;
                        if (attempt >= 5) break;
                        // Delays grow linearly: 1200, 2400, 3600 and 4800 ms after attempts 1 to
                        // 4; attempt 5 breaks before any delay.
                        int delay = 1200 * attempt;
                        Host.Trace("transcode bucket (attempt " + attempt + ", lottery " + lotteryHits + ", via " + (viaHttp ? "http" : "webview") + "), retry in " + delay + "ms");
                        await Task.Delay(delay);
                    }
                    else
                    {
                        noCaptureRounds++;
                        if (noCaptureRounds >= 2 || attempt >= 5) break;
                        Host.Trace("no capture (attempt " + attempt + ", via " + (viaHttp ? "http" : "webview") + "), retrying");
                        await Task.Delay(1200);
                    }
                }
            }
            else
            {
                noOriginalReason = "nouri";
                Host.Trace("detail 无可用 uri，跳过原画抽奖");
            }
            // detailBody is inserted raw as a JSON value; originalUrl is a string or null, and
            // noOriginalReason is added only when set.
            Host.Emit("{\"type\":\"response\",\"ok\":true,\"slot\":\"" + Host.Escape(slot) + "\",\"workId\":\"" + workId + "\",\"detail\":" + detailBody + ",\"originalUrl\":"
                + (originalUrl != null ? ("\"" + Host.Escape(originalUrl) + "\"") : "null")
                + (noOriginalReason.Length > 0 ? (",\"noOriginalReason\":\"" + noOriginalReason + "\"") : "")
                + ",\"elapsedMs\":" + (long)(DateTime.UtcNow - resolveStarted).TotalMilliseconds + "}");
        }
        catch (Exception ex)
        {
            Host.Emit("{\"type\":\"response\",\"ok\":false,\"stage\":\"resolve\",\"error\":\"" + Host.Escape(ex.Message) + "\"}");
        }
        finally { resolving = false; }
    }

    /// <summary>
    /// Per-request state shared with OnResponse: OnResponse writes detailBody and originalUrl, and
    /// the wait loops poll them.
    /// </summary>
    private string workId;
    private bool resolving;
    private string detailBody;
    private string originalUrl;
    private bool navigatedToPlay;
    private DateTime resolveStarted;

    // 从 detail 响应 JSON 的 video.play_addr / play_addr_h264 / play_addr_265 的 uri（退而取 vid）抽取媒体 id
    static string ExtractUri(string detailJson)
    {
        try
        {
            // Accepts either a body wrapping the object in aweme_detail or the object itself; any
            // parse error yields an empty string.
            JavaScriptSerializer j = new JavaScriptSerializer();
            // JavaScriptSerializer's default MaxJsonLength (2097152 characters) is below the 4 MiB
            // bodies OnResponse accepts, so the limit is raised.
            j.MaxJsonLength = Int32.MaxValue;
            var o = j.DeserializeObject(detailJson) as System.Collections.Generic.IDictionary<string, object>;
            if (o == null) return "";
            var detail = o.ContainsKey("aweme_detail") ? (o["aweme_detail"] as System.Collections.Generic.IDictionary<string, object>) : null;
            var ao = detail ?? o;
            var v = ao.ContainsKey("video") ? (ao["video"] as System.Collections.Generic.IDictionary<string, object>) : null;
            if (v == null) return "";
            // Keys are tried in this order, and the first non-blank uri wins; vid is read from the
            // detail object itself, not from video.
            string[] keys = { "play_addr", "play_addr_h264", "play_addr_265" };
            foreach (string k in keys)
            {
                var pa = v.ContainsKey(k) ? (v[k] as System.Collections.Generic.IDictionary<string, object>) : null;
                if (pa != null && pa.ContainsKey("uri"))
                {
                    string u = Convert.ToString(pa["uri"]);
                    if (!string.IsNullOrWhiteSpace(u)) return u.Trim();
                }
            }
            if (ao.ContainsKey("vid"))
            {
                string vid = Convert.ToString(ao["vid"]);
                if (!string.IsNullOrWhiteSpace(vid)) return vid.Trim();
            }
            return "";
        }
        catch { return ""; }
    }

    // 媒体宿主白名单（douyinvod/zjcdn/bytecdn/aweme.snssdk）
    static bool IsCdnHost(string host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        string h = host.ToLowerInvariant();
        // Plain suffix test on the lowercased host, e.g. v3.douyinvod.com passes.
        return h.EndsWith("douyinvod.com") || h.EndsWith("idouyinvod.com")
            || h.EndsWith("zjcdn.com") || h.EndsWith("bytecdn.cn") || h.EndsWith("bytecdn.com")
            || h.EndsWith("aweme.snssdk.com");
    }

    // 从本 slot 的 WebView2 cookie jar 拼 Cookie 头
    async Task<string> BuildCookieHeaderAsync()
    {
        // Builds "a=1; b=2" from the slot's cookie jar.
        var sb = new StringBuilder();
        try
        {
            var cookies = await core.CookieManager.GetCookiesAsync("https://www.douyin.com/");
            foreach (CoreWebView2Cookie ck in cookies)
            {
                if (string.IsNullOrEmpty(ck.Name) || string.IsNullOrEmpty(ck.Value)) continue;
                bool ascii = true;
                string v = ck.Value;
                for (int i = 0; i < v.Length; i++) { if (v[i] > 127) { ascii = false; break; } }
                // Cookies whose value contains any character above 127 are skipped.
                if (!ascii) continue;    // 非 ASCII cookie 跳过
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(ck.Name).Append('=').Append(ck.Value);
            }
        }
        catch (Exception ex) { Host.Trace("cookie header build failed: " + ex.Message); }
        // On a read failure, whatever was built so far is returned; an empty result means
        // TryHttpOriginal sends no Cookie header.
        return sb.ToString();
    }

    // HttpWebRequest 手动跟随最多 8 跳 Location，返回首个 200/206 非 HTML/JSON 的媒体 URL；
    // 第一跳 404/410 视为确定性拒绝（fatalReject）
    static string TryHttpOriginal(string playUrl, string cookieHeader, out bool fatalReject)
    {
        fatalReject = false;
        // TLS 1.2 is OR-ed into the process-wide protocol setting.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        try
        {
            string cur = playUrl;
            // Hop 1 is the play endpoint itself; every later hop must be a host accepted by
            // IsCdnHost.
            for (int hop = 1; hop <= 8; hop++)
            {
                Uri hopUri = new Uri(cur);
                if (hop > 1 && !IsCdnHost(hopUri.Host))
                {
                    Host.Trace("http hop " + hop + ": 目标 host 不在媒体白名单: " + hopUri.Host);
                    return null;                  // 重定向到白名单外宿主即中止
                }
                HttpWebResponse resp = null;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(cur);
                    // Redirects are followed by hand so each hop's host can be checked before it
                    // is requested.
                    req.AllowAutoRedirect = false;
                    req.Method = "GET";
                    req.Timeout = 8000;
                    req.ReadWriteTimeout = 8000;
                    req.UserAgent = "Mozilla/5.0 (iPhone; CPU iPhone OS 16_6 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/16.6 Mobile/15E148 Safari/604.1";
                    req.Referer = "https://www.douyin.com/";
                    if (!string.IsNullOrEmpty(cookieHeader)) req.Headers[HttpRequestHeader.Cookie] = cookieHeader;
                    // Sends "Range: bytes=0-0", so a server that honours ranges answers 206 with a
                    // header like "bytes 0-0/5242880".
                    req.AddRange(0, 0);            // 仅请求第一字节：探 Content-Range/Type，不读视频体
                    resp = (HttpWebResponse)req.GetResponse();
                    int code = (int)resp.StatusCode;
                    if (code >= 300 && code < 400)
                    {
                        string loc = resp.Headers["Location"];
                        if (string.IsNullOrEmpty(loc)) { Host.Trace("http hop " + hop + ": HTTP " + code + " " + hopUri.Host + " 无 Location（终止）"); return null; }
                        // Relative Location values are resolved against the current URL.
                        Uri nu = new Uri(new Uri(cur), loc);
                        Host.Trace("http hop " + hop + ": HTTP " + code + " " + hopUri.Host + " -> " + nu.Host);
                        cur = nu.ToString();
                        continue;
                    }
                    string ct = (resp.ContentType ?? "").ToLowerInvariant();
                    long total = 0;
                    string cr = resp.Headers["Content-Range"];
                    // The total is the number after the slash, e.g. 5242880 from "bytes
                    // 0-0/5242880"; Content-Length is the fallback. The total is only traced.
                    var m = cr != null ? Regex.Match(cr, @"/(\d+)$") : null;
                    if (m != null && m.Groups[1].Success) Int64.TryParse(m.Groups[1].Value, out total);
                    if (total <= 0)
                    {
                        string cl = resp.Headers["Content-Length"];
                        if (cl != null) Int64.TryParse(cl, out total);
                    }
                    Host.Trace("http hop " + hop + ": HTTP " + code + " " + hopUri.Host + " type=" + ct + " total=" + total);
                    if (code == 200 || code == 206)
                    {
                        // 200 or 206 with an HTML or JSON type is treated as a page, not media.
                        if (ct.Contains("text/html") || ct.Contains("application/json")) return null;
                        return cur;                // 200/206 非 HTML/非 JSON：媒体资源
                    }
                    return null;                   // 其他状态码：HTTP 通道不可用
                }
                catch (WebException we)
                {
                    // HttpWebRequest throws WebException for error statuses, so 4xx/5xx responses
                    // arrive here; only a 404/410 on hop 1 sets fatalReject.
                    HttpWebResponse err = we.Response as HttpWebResponse;
                    int code = err != null ? (int)err.StatusCode : 0;
                    Host.Trace("http hop " + hop + ": WebException " + we.Status + (code > 0 ? " HTTP " + code : "") + " " + hopUri.Host);
                    if (hop == 1 && (code == 404 || code == 410)) fatalReject = true;   // 确定性拒绝，转码兜底
                    return null;
                }
                finally
                {
                    // Runs on every path, including the continue after a redirect.
                    if (resp != null) { try { resp.Close(); } catch { } }
                }
            }
        }
        catch (Exception ex)
        {
            Host.Trace("http channel error: " + Host.Escape(ex.Message));
        }
        // Also reached when eight hops pass without a final response.
        return null;
    }

    async void OnResponse(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        try
        {
            Uri uri;
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri)) return;
            // Detail capture requires: nothing captured yet, not in the play phase, a host ending
            // in douyin.com, this exact path, status 200, and aweme_id equal to workId as a whole
            // query parameter.
            if (detailBody == null && !navigatedToPlay
                && uri.Host.EndsWith("douyin.com") && uri.AbsolutePath.Equals("/aweme/v1/web/aweme/detail/", StringComparison.Ordinal)
                && e.Response.StatusCode == 200
                && Regex.IsMatch(uri.Query, @"(?:^\?|&)aweme_id=" + workId + @"(?:&|$)"))
            {
                using (Stream s = await e.Response.GetContentAsync())
                {
                    if (s != null)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            // 4194304 bytes = 4 MiB; larger bodies are dropped without capture.
                            if (ms.Length <= 4194304)
                            {
                                string v = Encoding.UTF8.GetString(ms.ToArray());
                                // The body must mention both the work id and play_addr before it
                                // is accepted.
                                if (v.IndexOf(workId, StringComparison.Ordinal) >= 0 && v.IndexOf("play_addr", StringComparison.Ordinal) >= 0)
                                {
                                    detailBody = v;
                                    Host.Trace("detail captured " + v.Length + "B slot=" + slot);
                                }
                            }
                        }
                    }
                }
            }
            else if (navigatedToPlay && originalUrl == null)
            {
                if (IsCdnHost(uri.Host) && (e.Response.StatusCode == 200 || e.Response.StatusCode == 206))
                {
                    originalUrl = uri.AbsoluteUri;
                    Host.Trace("original captured " + Host.Truncate(uri.AbsoluteUri, 160));
                }
            }
        }
        catch { }
    }

    // 等 WebView2 通道捕获到媒体 URL，超时即返回
    async Task WaitOriginalAsync(int timeoutMs)
    {
        // Polls every 200 ms until originalUrl is set or the deadline passes.
        DateTime dl = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (originalUrl == null && DateTime.UtcNow < dl) await Task.Delay(200);
    }

    // 等作品详情响应：先静默等 12 秒，未捕获则重载页面再等 12 秒；
    // 仍未捕获则显示窗口供人工验证，最多等 150 秒或人工跳过，返回前隐藏窗口。
    async Task<string> WaitDetailAsync()
    {
        // Each silent round polls every 300 ms for 12 s.
        DateTime dl = DateTime.UtcNow.AddSeconds(12);
        while (detailBody == null && DateTime.UtcNow < dl) await Task.Delay(300);
        if (detailBody != null) return detailBody;
        Host.Trace("detail 第 1 轮未捕获，重载页面静默重试");
        core.Navigate("https://www.douyin.com/video/" + workId);
        dl = DateTime.UtcNow.AddSeconds(12);
        while (detailBody == null && DateTime.UtcNow < dl) await Task.Delay(300);
        if (detailBody != null) return detailBody;
        // Emitted before the window appears, once both silent rounds have failed.
        Host.Emit("{\"type\":\"event\",\"event\":\"captcha\",\"slot\":\"" + Host.Escape(slot) + "\",\"workId\":\"" + workId + "\"}");
        abortWait = false;                        // 登录窗口里的 ✕/ESC 不算本条跳过
        Surface();
        // The page is reloaded after surfacing so the person sees it load in the visible window.
        core.Navigate("https://www.douyin.com/video/" + workId);
        dl = DateTime.UtcNow.AddSeconds(150);
        while (detailBody == null && !abortWait && DateTime.UtcNow < dl) await Task.Delay(400);
        HideSurface();
        // Copied for DoResolve and then cleared, so a later ✕ outside a wait does not carry into
        // the next item.
        abortedWait = abortWait;
        abortWait = false;
        if (abortedWait) Host.Trace("人工跳过本条等待（弹窗被关闭）");
        return detailBody;
    }

    private void Surface()
    {
        // Brings the window on-screen, opaque, topmost and centred; failures are ignored.
        try { ShowInTaskbar = true; Show(); WindowState = FormWindowState.Normal; Opacity = 1.0; TopMost = true; CenterToScreen(); } catch { }
    }

    private void HideSurface()
    {
        // Reverses Surface and moves the window back off-screen after hiding it.
        try { TopMost = false; Opacity = 0.01; ShowInTaskbar = false; Hide(); Location = new Point(-2000, 100); } catch { }
    }
}
