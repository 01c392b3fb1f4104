// Stand-in for the video site www.douyin.com, its sign-in and its media hosts (*.douyinvod.com): servers
// that can't be had here. A small HTTP server, reached as the proxy (http_proxy), that answers from a
// works file and the request.  Start: mono VideoSite.exe <port> <works file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class VideoSite
{
    public class Work
    {
        public string aweme_id { get; set; }
        public string desc { get; set; }
        public string uri { get; set; }
    }

    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static List<Work> works;
    // Answers of the play endpoint per uri: a transcode bucket first, then the original one, in turn.
    static readonly Dictionary<string, int> plays = new Dictionary<string, int>();

    static void Main(string[] args)
    {
        works = Json.Deserialize<List<Work>>(File.ReadAllText(args[1]));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://*:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("video site stand-in listening on port " + args[0]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { Answer(context.Request, context.Response); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
            finally { context.Response.Close(); }
        }
    }

    static void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string host = request.Url.Host, path = request.Url.AbsolutePath, text = "";
        response.ContentType = "text/html; charset=utf-8";
        if (host.EndsWith(".douyinvod.com"))
        {
            // The media: one byte with Content-Range to a Range request, else the whole file.
            byte[] media = Encoding.ASCII.GetBytes("mp4 stand-in " + path);
            response.ContentType = "video/mp4";
            if (request.Headers["Range"] != null)
            {
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes 0-0/" + media.Length);
                Array.Resize(ref media, 1);
            }
            Send(response, media);
            return;
        }
        if (host != "www.douyin.com") response.StatusCode = 404;
        else if (path == "/" || path.StartsWith("/video/"))
        {
            if (request.Cookies["ttwid"] == null) response.Headers.Add("Set-Cookie", "ttwid=" + Guid.NewGuid().ToString("N") + "; Path=/");
            // The sign-in stand-in: a visitor of the front page counts as signed in.
            if (path == "/") response.Headers.Add("Set-Cookie", "sessionid=" + Guid.NewGuid().ToString("N") + "; Path=/");
            string id = path.Substring(path.LastIndexOf('/') + 1);
            text = "<html><body>" + (id.Length > 0 ? "<script src=\"/aweme/v1/web/aweme/detail/?aweme_id=" + id + "\"></script>" : "") + "</body></html>";
        }
        else if (path == "/aweme/v1/web/aweme/detail/")
        {
            Work work = works.Find(w => w.aweme_id == request.QueryString["aweme_id"]);
            var playAddr = new Dictionary<string, object>();
            if (work != null && !string.IsNullOrEmpty(work.uri))
            {
                playAddr["uri"] = work.uri;
                playAddr["url_list"] = new[] { "https://www.douyin.com/aweme/v1/play/?video_id=" + work.uri };
            }
            else playAddr["url_list"] = new string[0];
            object detail = work == null ? null : new { work.aweme_id, work.desc, video = new { play_addr = playAddr } };
            response.ContentType = "application/json";
            text = Json.Serialize(new { aweme_detail = detail, status_code = 0 });
        }
        else if (path == "/aweme/v1/play/" && works.Exists(w => w.uri != null && w.uri == request.QueryString["video_id"]))
        {
            string uri = request.QueryString["video_id"];
            int count;
            plays.TryGetValue(uri, out count);
            plays[uri] = count + 1;
            string bucket = count % 2 == 0 ? "tos-cn-ve-15c001-alinc2" : "tos-cn-v-0015c800";
            response.StatusCode = 302;
            response.RedirectLocation = "https://v3-web.douyinvod.com/" + bucket + "/" + uri + "/video.mp4";
        }
        else response.StatusCode = 404;
        Send(response, Encoding.UTF8.GetBytes(text));
    }

    static void Send(HttpListenerResponse response, byte[] body)
    {
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
