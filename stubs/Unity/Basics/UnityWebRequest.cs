// Stand-in for the engine's web requests (UnityEngine.Networking.UnityWebRequest and handlers): real HTTP through one
// HttpClient on a background task. GAME_SERVER_URL (read per request) sends every request to that base URL, keeping
// path and query.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        volatile bool done;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => done;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static string EscapeURL(string s) => System.Web.HttpUtility.UrlEncode(s, Encoding.UTF8);

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// Unity throws when a request is sent a second time; here each call starts another
        /// background Run on the same object.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation(this);
            Engine.BeginIO();
            Task.Run(Run);
            return op;
        }

        static string Target(string url)
        {
            string baseUrl = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
            if (string.IsNullOrEmpty(baseUrl)) return url;
            return baseUrl.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        async Task Run()
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), Target(url));
                if (uploadHandler?.data != null) msg.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var h in headers)
                {
                    if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (msg.Content != null) msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                using var resp = await client.SendAsync(msg, cts.Token);
                byte[] body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                responseCode = (long)resp.StatusCode;
                if (downloadHandler != null) downloadHandler.data = body;
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {responseCode} {resp.ReasonPhrase}";
                }
                else result = Result.Success;
            }
            catch (Exception e)
            {
                responseCode = 0;
                result = Result.ConnectionError;
                error = e is OperationCanceledException ? "Request timeout"
                    : e.InnerException is SocketException se && se.SocketErrorCode == SocketError.HostNotFound ? "Cannot resolve destination host"
                    : e is HttpRequestException || e.InnerException is SocketException ? "Cannot connect to destination host"
                    : e.Message;
            }
            finally
            {
                done = true;
                Engine.EndIO();
            }
        }

        /// <summary>
        /// Does nothing, while Unity's Dispose frees the request's resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        public UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public override bool isDone => webRequest.isDone;
    }

    public abstract class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }
}
