// Engine stand-in: UnityWebRequest (UnityEngine.Networking) and WWWForm over HttpClient, with UniTask's awaiting of a request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using UnityEngine.Networking;

namespace UnityEngine
{
    public sealed class WWWForm
    {
        readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => _fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", _fields.Select(f => UnityWebRequest.EscapeURL(f.Key) + "=" + UnityWebRequest.EscapeURL(f.Value))));
    }
}

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public abstract class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    /// <summary>
    /// Unlike Unity's AsyncOperation, this has no progress value and no completed event, and isDone
    /// only follows the worker task.
    /// </summary>
    public sealed class UnityWebRequestAsyncOperation
    {
        internal Task task;
        public UnityWebRequest webRequest { get; internal set; }
        public bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";
        static readonly HttpClient _http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource _abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _operation;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string uri, WWWForm formData) =>
            WithBody(uri, kHttpVerbPOST, formData.data, "application/x-www-form-urlencoded");
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            WithBody(uri, kHttpVerbPOST, Encoding.UTF8.GetBytes(postData ?? ""), contentType);

        static UnityWebRequest WithBody(string uri, string method, byte[] body, string contentType) =>
            new UnityWebRequest(uri, method, new DownloadHandlerBuffer(), new UploadHandlerRaw(body) { contentType = contentType });

        // Unity's form escaping: space as '+', other reserved bytes as %xx.
        public static string EscapeURL(string s) => s == null ? null : HttpUtility.UrlEncode(s, Encoding.UTF8);
        public static string UnEscapeURL(string s) => s == null ? null : HttpUtility.UrlDecode(s, Encoding.UTF8);

        public void SetRequestHeader(string name, string value) => _requestHeaders[name] = value;
        public string GetResponseHeader(string name) => _responseHeaders.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("This request was sent already; a request is sent once.");
            _operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _operation.task = Task.Run(SendCoreAsync);
            return _operation;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so responseCode, result, error and the handler's bytes
        /// change off the main thread, unlike Unity, where they change on the main thread.
        /// </summary>
        async Task SendCoreAsync()
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), url);
                if (uploadHandler?.data != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType)) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
                }
                foreach (var h in _requestHeaders)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && message.Content != null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value);
                    else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var response = await _http.SendAsync(message, cts.Token);
                responseCode = (long)response.StatusCode;
                _responseHeaders = response.Headers.Concat(response.Content.Headers)
                    .ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
                byte[] body = await response.Content.ReadAsByteArrayAsync(cts.Token);
                if (downloadHandler != null) downloadHandler.bytes = body;
                if (response.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}"; }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = _abort.IsCancellationRequested ? "Request aborted" : e is OperationCanceledException ? "Request timeout" : e.InnerException?.Message ?? e.Message;
            }
        }

        public void Abort() { try { _abort.Cancel(); } catch (ObjectDisposedException) { } }

        /// <summary>
        /// Only aborts and releases no handlers, unlike Unity's Dispose, which by default disposes
        /// them too.
        /// </summary>
        public void Dispose() => Abort();
    }
}

namespace Cysharp.Threading.Tasks
{
    // UniTask's error for a request that ended without success (HTTP or connection error).
    public class UnityWebRequestException : Exception
    {
        public string Error { get; }

        public UnityWebRequestException(UnityWebRequest request) : base(request.error + (string.IsNullOrEmpty(request.downloadHandler?.text) ? "" : Environment.NewLine + request.downloadHandler.text))
        {
            Error = request.error;
        }
    }

    public static class UnityWebRequestAsyncExtensions
    {
        // Ends on the caller's thread when the request ends; throws UnityWebRequestException unless it succeeded,
        // and aborts the request (OperationCanceledException) when the token is cancelled.
        public static async UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation, IProgress<float> progress = null,
            PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false, bool autoDisposeOnException = false)
        {
            // The timing and cancelImmediately arguments are ignored. Progress gets a single
            // report of 1 once the request has ended, instead of a report every frame.
            var request = asyncOperation.webRequest;
            using (cancellationToken.Register(request.Abort))
            {
                await asyncOperation.task;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                if (autoDisposeOnException) request.Dispose();
                throw new OperationCanceledException(cancellationToken);
            }
            progress?.Report(1f);
            if (request.result != UnityWebRequest.Result.Success)
            {
                var ex = new UnityWebRequestException(request);
                if (autoDisposeOnException) request.Dispose();
                throw ex;
            }
            return request;
        }
    }
}
