// Stand-in for UnityEngine.Networking (UnityWebRequest, UnityWebRequestAsyncOperation, DownloadHandler,
// DownloadHandlerBuffer, UploadHandler, UploadHandlerRaw), written from the game's call sites (Licence, Feedback,
// UsageLog). It sends real HTTP with HttpClient; the request runs in the background and its operation is done when
// the answer (or the failure) is in, for the player loop to resume the coroutine and raise completed.
// GAMEORIENT_WEB (e.g. http://127.0.0.1:5077) sends the requests for the maker's hosts to the stand-in server in
// stubs/WebServices, path and query kept; without it they go where the game says.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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

        static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly Dictionary<string, string> answerHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource cancel = new CancellationTokenSource();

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
            Task.Run(async () =>
            {
                try { await Send(); }
                finally { op.Finish(); }
            });
            return op;
        }

        async Task Send()
        {
            var msg = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            foreach (KeyValuePair<string, string> h in headers)
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using (HttpResponseMessage answer = await client.SendAsync(msg, cancel.Token))
                {
                    responseCode = (long)answer.StatusCode;
                    foreach (var h in answer.Headers) answerHeaders[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in answer.Content.Headers) answerHeaders[h.Key] = string.Join(", ", h.Value);
                    if (downloadHandler != null) downloadHandler.data = await answer.Content.ReadAsByteArrayAsync();
                    if (responseCode >= 400)
                    {
                        error = $"HTTP/{answer.Version} {responseCode} {answer.ReasonPhrase}";
                        result = Result.ProtocolError;
                    }
                    else result = Result.Success;
                }
            }
            catch (OperationCanceledException)
            {
                error = cancel.IsCancellationRequested && timeout > 0 ? "Request timeout" : "Request aborted";
                result = Result.ConnectionError;
            }
            catch (Exception e)
            {
                error = (e.InnerException ?? e).Message;
                result = Result.ConnectionError;
            }
        }

        /// <summary>Stops a request still under way.</summary>
        public void Dispose() => cancel.Cancel();
    }
}
