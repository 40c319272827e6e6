// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest, its async operation, download, upload and certificate handlers; written from the scripts' calls and Unity's public docs): the transfer runs on HttpClient in the background and completes on the main thread at the start of a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Redirects follow HttpClient's own defaults, since this stub has no redirectLimit
        /// property as Unity's request has.
        /// </summary>
        static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
        static readonly ConcurrentQueue<Action> completions = new();
        readonly List<(string name, string value)> headers = new();
        UnityWebRequestAsyncOperation operation;
        CancellationTokenSource cancel;
        long expected = -1, received;
        bool done;

        public UnityWebRequest(string url) : this(url, "GET") { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public int timeout { get; set; }
        /// <summary>
        /// Unity also has disposeUploadHandlerOnDispose and disposeCertificateHandlerOnDispose; in
        /// this stub the upload handler is always dropped on Dispose and the certificate handler
        /// never is.
        /// </summary>
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public float downloadProgress => done ? 1f : expected > 0 ? (float)received / expected : 0f;

        [ModuleInitializer]
        internal static void Register() => Engine.FrameBegin += () => { while (completions.TryDequeue(out var complete)) complete(); };

        public void SetRequestHeader(string name, string value) => headers.Add((name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its state cannot be changed");
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = new CancellationTokenSource();
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) { Finish(Result.ConnectionError, "Cannot resolve destination host"); return operation; }
            var message = new HttpRequestMessage(new HttpMethod(method), uri);
            if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var (name, value) in headers)
                if (!message.Headers.TryAddWithoutValidation(name, value) && message.Content != null)
                {
                    message.Content.Headers.Remove(name);
                    message.Content.Headers.TryAddWithoutValidation(name, value);
                }
            if (message.Content != null && message.Content.Headers.ContentType == null) message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            int chunk = downloadHandler?.ChunkSize ?? 64 * 1024;
            CancellationToken token = cancel.Token;
            // A certificate handler decides on the server's certificate in place of the system's checks, as in Unity.
            HttpClient via = certificateHandler is CertificateHandler pin ? new HttpClient(new SocketsHttpHandler
                { SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate != null && pin.Validate(certificate.GetRawCertData()) } })
                { Timeout = Timeout.InfiniteTimeSpan } : client;
            Task.Run(() => Transfer(via, message, chunk, token));
            return operation;
        }

        async Task Transfer(HttpClient via, HttpRequestMessage message, int chunk, CancellationToken token)
        {
            bool answered = false;
            try
            {
                using var response = await via.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                answered = true;
                long code = (long)response.StatusCode, length = response.Content.Headers.ContentLength ?? -1;
                string status = $"HTTP/{response.Version} {code} {response.ReasonPhrase}";
                Post(() => { responseCode = code; expected = length; });
                using var body = await response.Content.ReadAsStreamAsync(token);
                while (true)
                {
                    var data = new byte[chunk];
                    int count = await body.ReadAsync(data, token);
                    if (count == 0) break;
                    Post(() => Receive(data, count));
                }
                Post(() => Finish(code >= 400 ? Result.ProtocolError : Result.Success, code >= 400 ? status : null));
            }
            catch (OperationCanceledException) { Post(() => Finish(Result.ConnectionError, "Request timeout")); }
            catch (HttpRequestException e) when (!answered)
            {
                Post(() => Finish(Result.ConnectionError, e.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host" : "Cannot connect to destination host"));
            }
            catch (Exception e) when (e is IOException || e is HttpRequestException) { Post(() => Finish(Result.ConnectionError, "Failed to receive data")); }
            finally { message.Dispose(); if (via != client) via.Dispose(); }
        }

        void Post(Action step) => completions.Enqueue(() => { if (!done) step(); });

        void Receive(byte[] data, int count)
        {
            received += count;
            operation.progress = downloadProgress;
            if (downloadHandler != null && !downloadHandler.Receive(data, count)) Finish(Result.DataProcessingError, "Data Processing Error, see Download Handler error");
        }

        void Finish(Result outcome, string message)
        {
            done = true;
            result = outcome;
            error = message;
            cancel.Cancel();
            operation.progress = 1f;
            operation.isDone = true;
        }

        public void Abort()
        {
            if (operation != null && !done) Finish(Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            Abort();
            // Unity calls Dispose on the download handler at this point, while the stub only
            // clears the reference, so a handler kept elsewhere still holds its data.
            if (disposeDownloadHandlerOnDispose) downloadHandler = null;
            uploadHandler = null;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
    }

    /// <summary>
    /// Unlike Unity's, this DownloadHandler is not IDisposable and has no CompleteContent or
    /// ReceiveContentLengthHeader to override, so a subclass hears of the transfer only through
    /// ReceiveData.
    /// </summary>
    public class DownloadHandler
    {
        public byte[] data => GetData();
        public string text => GetText();
        protected virtual byte[] GetData() => null;
        protected virtual string GetText() => GetData() is byte[] bytes ? Encoding.UTF8.GetString(bytes) : null;
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        internal virtual int ChunkSize => 64 * 1024;
        internal virtual bool Receive(byte[] data, int count) => ReceiveData(data, count);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new();
        protected override byte[] GetData() => buffer.ToArray();
        protected override bool ReceiveData(byte[] data, int dataLength) { buffer.Write(data, 0, dataLength); return true; }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] preallocated;
        public DownloadHandlerScript() { }
        public DownloadHandlerScript(byte[] preallocatedBuffer) { preallocated = preallocatedBuffer; }
        internal override int ChunkSize => preallocated?.Length ?? base.ChunkSize;

        internal override bool Receive(byte[] data, int count)
        {
            if (preallocated == null) return ReceiveData(data, count);
            Array.Copy(data, preallocated, count);
            return ReceiveData(preallocated, count);
        }
    }

    public class CertificateHandler
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);
    }

    public class UploadHandler
    {
        /// <summary>
        /// Unity's UploadHandler also has a contentType property; here the Content-Type comes only
        /// from a request header, or falls back to application/octet-stream.
        /// </summary>
        public byte[] data { get; protected set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
