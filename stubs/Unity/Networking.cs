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
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" };
        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", _fields.Select(f => UnityWebRequest.EscapeURL(f.Key) + "=" + UnityWebRequest.EscapeURL(f.Value))));
    }
}

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        internal Task task;
        public UnityWebRequest webRequest { get; internal set; }
        public bool isDone => task.IsCompleted;
        public float progress => isDone ? 1f : 0f;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbDELETE = "DELETE";
        static readonly HttpClient _http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource _abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _operation;
        volatile bool _done;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => _done;
        public float downloadProgress => _done ? 1f : 0f;
        public float uploadProgress => _done ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(downloadHandler?.data?.Length ?? 0);

        public UnityWebRequest() { }
        public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Post(string uri, WWWForm formData) =>
            WithBody(uri, kHttpVerbPOST, formData.data, "application/x-www-form-urlencoded");
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            WithBody(uri, kHttpVerbPOST, Encoding.UTF8.GetBytes(postData ?? ""), contentType);
        public static UnityWebRequest PostWwwForm(string uri, string form) =>
            WithBody(uri, kHttpVerbPOST, Encoding.UTF8.GetBytes(form ?? ""), "application/x-www-form-urlencoded");
        public static UnityWebRequest Put(string uri, byte[] bodyData) => WithBody(uri, kHttpVerbPUT, bodyData, "application/octet-stream");
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));

        static UnityWebRequest WithBody(string uri, string method, byte[] body, string contentType) =>
            new UnityWebRequest(uri, method, new DownloadHandlerBuffer(), new UploadHandlerRaw(body) { contentType = contentType });

        // Unity's form escaping: space as '+', other reserved bytes as %xx.
        public static string EscapeURL(string s) => s == null ? null : HttpUtility.UrlEncode(s, Encoding.UTF8);
        public static string UnEscapeURL(string s) => s == null ? null : HttpUtility.UrlDecode(s, Encoding.UTF8);

        public void SetRequestHeader(string name, string value) => _requestHeaders[name] = value;
        public string GetRequestHeader(string name) => _requestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => _responseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => _responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its fields cannot be altered");
            _operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _operation.task = Task.Run(SendCoreAsync);
            return _operation;
        }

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
                if (downloadHandler != null) { downloadHandler.bytes = body; downloadHandler.isDone = true; }
                if (response.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}"; }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = _abort.IsCancellationRequested ? "Request aborted" : e is OperationCanceledException ? "Request timeout" : e.InnerException?.Message ?? e.Message;
            }
            finally { _done = true; }
        }

        public void Abort() { try { _abort.Cancel(); } catch (ObjectDisposedException) { } }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }
}

namespace Cysharp.Threading.Tasks
{
    // UniTask's error for a request that ended without success (HTTP or connection error).
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public string Text { get; }
        public long ResponseCode { get; }
        public Dictionary<string, string> ResponseHeaders { get; }

        public UnityWebRequestException(UnityWebRequest request) : base(request.error + (string.IsNullOrEmpty(request.downloadHandler?.text) ? "" : Environment.NewLine + request.downloadHandler.text))
        {
            UnityWebRequest = request;
            Result = request.result;
            Error = request.error;
            Text = request.downloadHandler?.text;
            ResponseCode = request.responseCode;
            ResponseHeaders = request.GetResponseHeaders();
        }
    }

    public static class UnityWebRequestAsyncExtensions
    {
        // Ends on the caller's thread when the request ends; throws UnityWebRequestException unless it succeeded,
        // and aborts the request (OperationCanceledException) when the token is cancelled.
        public static async UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation, IProgress<float> progress = null,
            PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false, bool autoDisposeOnException = false)
        {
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

        public static System.Runtime.CompilerServices.TaskAwaiter<UnityWebRequest> GetAwaiter(this UnityWebRequestAsyncOperation asyncOperation) =>
            asyncOperation.ToUniTask().GetAwaiter();

        public static UniTask<UnityWebRequest> WithCancellation(this UnityWebRequestAsyncOperation asyncOperation, CancellationToken cancellationToken) =>
            asyncOperation.ToUniTask(cancellationToken: cancellationToken);
    }
}
