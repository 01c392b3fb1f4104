// Stand-in for the WebView2 runtime (Edge), which these machines lack: a plain browser without script
// or drawing, with the members that SlotForm calls. Each environment holds its own cookie jar. An https
// address is fetched as http, so with http_proxy set every request goes to the site stand-in; the
// events still report the address that was asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal readonly CookieContainer Jar = new CookieContainer();

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // This stub ignores all three arguments and keeps cookies only in memory, per
            // environment. The real CreateAsync keeps its profile, cookies included, in the user
            // data folder.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// This stub gives only Name and Value, where the real cookie also has Domain, Path, Expires
    /// and other properties.
    /// </summary>
    public class CoreWebView2Cookie
    {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly CookieContainer jar;

        internal CoreWebView2CookieManager(CookieContainer jar)
        {
            this.jar = jar;
        }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var cookies = new List<CoreWebView2Cookie>();
            foreach (Cookie c in jar.GetCookies(new Uri(uri))) cookies.Add(new CoreWebView2Cookie { Name = c.Name, Value = c.Value });
            return Task.FromResult(cookies);
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceResponseView
    {
        internal byte[] Body;
        public int StatusCode { get; internal set; }

        public Task<Stream> GetContentAsync()
        {
            return Task.FromResult<Stream>(new MemoryStream(Body));
        }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponseView Response { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2
    {
        private readonly CookieContainer jar;
        private readonly SynchronizationContext ui;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            jar = environment.Jar;
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
            CookieManager = new CoreWebView2CookieManager(jar);
        }

        public CoreWebView2CookieManager CookieManager { get; private set; }
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        // Subscribed to by SlotForm; this browser opens no windows, asks no permissions and downloads nothing.
#pragma warning disable 67
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 67

        public void Navigate(string uri)
        {
            Task.Run(() => Load(uri, true));
        }

        // Follows redirects itself; after an HTML page, the resources that it names in src attributes.
        private void Load(string address, bool page)
        {
            try
            {
                for (int hop = 0; hop < 20; hop++)
                {
                    Uri uri = new Uri(address);
                    var request = (HttpWebRequest)WebRequest.Create("http" + uri.AbsoluteUri.Substring(uri.Scheme.Length));
                    request.AllowAutoRedirect = false;
                    request.Headers[HttpRequestHeader.Cookie] = jar.GetCookieHeader(uri);
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException e) { response = e.Response as HttpWebResponse; if (response == null) return; }
                    using (response)
                    using (var content = new MemoryStream())
                    {
                        if (response.Headers["Set-Cookie"] != null) jar.SetCookies(uri, response.Headers["Set-Cookie"]);
                        response.GetResponseStream().CopyTo(content);
                        byte[] body = content.ToArray();
                        Raise(address, (int)response.StatusCode, body);
                        string location = response.Headers["Location"];
                        if ((int)response.StatusCode / 100 == 3 && location != null)
                        {
                            address = new Uri(uri, location).AbsoluteUri;
                            continue;
                        }
                        if (page && (response.ContentType ?? "").StartsWith("text/html"))
                            foreach (Match m in Regex.Matches(Encoding.UTF8.GetString(body), "src=\"([^\"]+)\""))
                                Load(new Uri(uri, WebUtility.HtmlDecode(m.Groups[1].Value)).AbsoluteUri, false);
                        return;
                    }
                }
            }
            catch (Exception) { }   // a failed load raises no event, as in the real browser
        }

        private void Raise(string address, int status, byte[] body)
        {
            var args = new CoreWebView2WebResourceResponseReceivedEventArgs
            {
                Request = new CoreWebView2WebResourceRequest { Uri = address },
                Response = new CoreWebView2WebResourceResponseView { StatusCode = status, Body = body }
            };
            ui.Post(state => { var handler = WebResourceResponseReceived; if (handler != null) handler(this, args); }, null);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    // A plain control that draws nothing; the browser behind it is CoreWebView2 above.
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // This stub creates the browser at once and completes synchronously. The real method
            // initializes asynchronously through the browser runtime.
            CoreWebView2 = new CoreWebView2(environment);
            return Task.FromResult(true);
        }
    }
}
