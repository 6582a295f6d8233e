// Stand-in for UnityEngine.Networking (UnityWebRequest, UnityWebRequestAsyncOperation, DownloadHandler,
// DownloadHandlerBuffer, UploadHandler, UploadHandlerRaw), written from the game's call sites (Licence, Feedback,
// UsageLog). It sends real HTTP on a thread of its own; its operation is done when the answer (or the failure) is in,
// for the player loop to resume the coroutine and raise completed.
// GAMEORIENT_WEB (e.g. http://127.0.0.1:5077) sends the requests for the maker's hosts to the stand-in server in
// stubs/WebServices, path and query kept; without it they go where the game says.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;

        public string contentType { get; set; } = "application/octet-stream";
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] d) { data = d; }
    }

    public class DownloadHandler
    {
        internal byte[] data;

        /// <summary>The body received, as UTF-8 text.</summary>
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Done when the request has its answer or has failed.</summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation, IPendingOperation
    {
        volatile bool done;

        public bool isDone => done;

        internal void Finish() => done = true;
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly Dictionary<string, string> answerHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        volatile Socket socket;
        volatile bool aborted;

        static readonly string[] makerHosts = { "feedback.example", "logapp.example", "lisens.example" };

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
            string web = Environment.GetEnvironmentVariable("GAMEORIENT_WEB");
            if (!string.IsNullOrEmpty(web) && Uri.TryCreate(url, UriKind.Absolute, out Uri at) && Array.IndexOf(makerHosts, at.Host) >= 0)
                this.url = web.TrimEnd('/') + at.PathAndQuery;
        }

        public static UnityWebRequest Head(string u) => new UnityWebRequest(u, "HEAD");

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits as long as it takes.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string n, string v) => headers[n] = v;

        public string GetResponseHeader(string n) => answerHeaders.TryGetValue(n, out string v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            // On a thread of its own, as Unity runs its requests beside the scripts: not on .NET's pool, which the game
            // caps (Main.LimitPool) and fills with its own work.
            new Thread(() =>
            {
                try { Send(); }
                finally { op.Finish(); }
            }) { IsBackground = true, Name = "UnityWebRequest" }.Start();
            return op;
        }

        // HTTP/1.0 over a blocking socket (TLS for https): the answer is all the server sends before it closes. The timeout
        // holds for the connection and for each read and write.
        void Send()
        {
            try
            {
                var at = new Uri(url);
                IPAddress address = Dns.GetHostAddresses(at.DnsSafeHost)[0];
                socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = timeout * 1000, SendTimeout = timeout * 1000, Blocking = false };
                try { socket.Connect(address, at.Port); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.InProgress) { }
                if (!socket.Poll(timeout > 0 ? timeout * 1000000 : -1, SelectMode.SelectWrite)) throw new SocketException((int)SocketError.TimedOut);
                int failed = (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
                if (failed != 0) throw new SocketException(failed);
                socket.Blocking = true;
                Stream stream = new NetworkStream(socket, true);
                if (at.Scheme == "https")
                {
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsClient(at.DnsSafeHost);
                    stream = tls;
                }
                var head = new StringBuilder($"{method} {at.PathAndQuery} HTTP/1.0\r\nHost: {at.Authority}\r\n");
                byte[] body = uploadHandler?.data ?? new byte[0];
                if (uploadHandler != null) head.Append($"Content-Type: {uploadHandler.contentType}\r\nContent-Length: {body.Length}\r\n");
                foreach (KeyValuePair<string, string> h in headers) head.Append($"{h.Key}: {h.Value}\r\n");
                byte[] request = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
                stream.Write(request, 0, request.Length);
                stream.Write(body, 0, body.Length);
                var answer = new MemoryStream();
                stream.CopyTo(answer);
                stream.Dispose();
                byte[] all = answer.ToArray();
                int end = 0;
                while (end + 3 < all.Length && !(all[end] == '\r' && all[end + 1] == '\n' && all[end + 2] == '\r' && all[end + 3] == '\n')) end++;
                if (end + 3 >= all.Length) throw new IOException("Malformed HTTP answer");
                string[] lines = Encoding.ASCII.GetString(all, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
                responseCode = long.Parse(lines[0].Split(' ')[1]);
                foreach (string line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    string n = line.Substring(0, colon), v = line.Substring(colon + 1).Trim();
                    answerHeaders[n] = answerHeaders.TryGetValue(n, out string before) ? before + ", " + v : v;
                }
                if (downloadHandler != null) downloadHandler.data = all.Skip(end + 4).ToArray();
                if (responseCode >= 400)
                {
                    error = lines[0];
                    result = Result.ProtocolError;
                }
                else result = Result.Success;
            }
            catch (Exception e)
            {
                error = aborted ? "Request aborted"
                    : (e as SocketException ?? e.InnerException as SocketException)?.SocketErrorCode == SocketError.TimedOut ? "Request timeout"
                    : (e.InnerException ?? e).Message;
                result = Result.ConnectionError;
            }
        }

        /// <summary>Stops a request still under way.</summary>
        public void Dispose()
        {
            aborted = true;
            socket?.Close();
        }
    }
}
