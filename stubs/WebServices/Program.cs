// Stand-in for the maker's web services that the game posts to (Feedback.cs, UsageLog.cs, Licence.cs): one HTTP
// server on 127.0.0.1 for the three hosts (feedback.example, logapp.example, lisens.example), told apart by path.
// The UnityWebRequest stand-in sends the game's requests here when GAMEORIENT_WEB is set (see README.md).
//   dotnet run --project stubs/WebServices -- --port 5077 --latest 1.2.3 --feedback /tmp/feedback.txt
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WebServices
{
    static class Program
    {
        static int port = 5077;
        static string latest, feedbackFile = "feedback.txt";
        static readonly byte[] daySalt = RandomNumberGenerator.GetBytes(16);
        static readonly JsonSerializerOptions plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port" && int.TryParse(args[i + 1], out int p)) port = p;
                else if (args[i] == "--latest") latest = args[i + 1].Trim();
                else if (args[i] == "--feedback") feedbackFile = args[i + 1];
                else { latest = null; break; }
            }
            if (string.IsNullOrEmpty(latest) || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: WebServices --latest VERSION [--port 5077] [--feedback feedback.txt]");
                return 2;
            }
            feedbackFile = Path.GetFullPath(feedbackFile);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"GameOrient web services on http://127.0.0.1:{port}/ - latest version {latest}, feedback kept in {feedbackFile}");
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                try { Answer(c.Request, c.Response); }
                catch (Exception e) { Console.WriteLine($"{c.Request.HttpMethod} {c.Request.Url.AbsolutePath}: {e.Message}"); c.Response.StatusCode = 500; }
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.HttpMethod} {c.Request.Url.AbsolutePath} -> {c.Response.StatusCode}");
                c.Response.Close();
            }
        }

        static void Answer(HttpListenerRequest req, HttpListenerResponse res)
        {
            // Every answer carries the server's day: UsageLog.TellDay reads it, from a post or a HEAD.
            res.Headers["Date"] = DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture);
            res.ContentLength64 = 0;
            string path = req.Url.AbsolutePath;
            if (path == "/" && (req.HttpMethod == "HEAD" || req.HttpMethod == "GET")) { res.StatusCode = 200; return; }
            if (!path.StartsWith("/api/logapp/")) { res.StatusCode = 404; return; }
            if (req.HttpMethod != "POST") { res.StatusCode = 405; return; }
            string body;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            JsonElement json;
            try { json = JsonDocument.Parse(body).RootElement; }
            catch (JsonException) { res.StatusCode = 400; return; }
            if (json.ValueKind != JsonValueKind.Object) { res.StatusCode = 400; return; }
            switch (path)
            {
                case "/api/logapp/gameorient_feedback": Feedback(json, res); break;
                case "/api/logapp/gameorient_version_check": VersionCheck(json, req, res); break;
                case "/api/logapp/gameorient_lisens": Licence(json, res); break;
                default: res.StatusCode = 404; break;
            }
        }

        // Feedback.Send: {versjon, stjerner, tekst, epost} as JSON; any 2xx is a success to it. Each post is kept
        // as one line: when it came, then the post as JSON on one line.
        static void Feedback(JsonElement post, HttpListenerResponse res)
        {
            string line = JsonSerializer.Serialize(post, plain);
            File.AppendAllText(feedbackFile, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\t" + line + "\n");
            Text(res, 200, "text/plain", "ok");
        }

        // UsageLog.Post: {"call":"update_checker_start" or "update_checker_end", ...}. The body answered is the latest
        // version as a JSON string, which UsageLog takes as Latest; the daily_rotating_id header (KeepDayId) is the
        // same for one address all day, so a run's start and end lines pair up.
        static void VersionCheck(JsonElement post, HttpListenerRequest req, HttpListenerResponse res)
        {
            Console.WriteLine("usage log: " + post.GetRawText());
            string day = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + req.RemoteEndPoint.Address;
            res.Headers["daily_rotating_id"] = Convert.ToHexString(HMACSHA256.HashData(daySalt, Encoding.UTF8.GetBytes(day)), 0, 8).ToLowerInvariant();
            Text(res, 200, "application/json", JsonSerializer.Serialize(latest));
        }

        // Licence.Ask: {versjon, bygg, engang}. A licence stand-in never lets a copy pass: it answers a refusal in
        // the reply's form ("GameOrient|version|build|nonce|closed|last day|today"), unsigned, since no key is held
        // here; Licence.Read finds no valid signature and takes it as Failed, so the copy stays shut.
        static void Licence(JsonElement question, HttpListenerResponse res)
        {
            string Field(string name) => question.TryGetProperty(name, out JsonElement v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : "";
            DateTime today = DateTime.UtcNow.Date;
            string svar = string.Join("|", "GameOrient", Field("versjon"), Field("bygg"), Field("engang"), "closed",
                today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Text(res, 200, "application/json", JsonSerializer.Serialize(new { svar, sig = "" }, plain));
        }

        static void Text(HttpListenerResponse res, int status, string type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            res.StatusCode = status;
            res.ContentType = type + "; charset=utf-8";
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
        }
    }
}
