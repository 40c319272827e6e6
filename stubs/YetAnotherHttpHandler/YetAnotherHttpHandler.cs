// Stands in for Cysharp's YetAnotherHttpHandler (the Cysharp.Net.Http package), which NuGet doesn't serve: only the
// members GrpcActorTransport calls, handing the work on to .NET's SocketsHttpHandler.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Net.Http
{
    public class YetAnotherHttpHandler : HttpMessageHandler
    {
        private readonly object gate = new object();
        private HttpMessageInvoker inner;

        /// <summary>Speak HTTP/2 only; on http:// that is cleartext HTTP/2 with prior knowledge (h2c).</summary>
        public bool Http2Only { get; init; }
        public TimeSpan? ConnectTimeout { get; init; }
        public TimeSpan? Http2KeepAliveInterval { get; init; }
        public TimeSpan? Http2KeepAliveTimeout { get; init; }

        /// <summary>The package sizes its native I/O worker pool; .NET's sockets run on the shared thread pool, so
        /// there is no pool to size here and only the argument is checked.</summary>
        public static void SetWorkerThreads(int threads)
        {
            if (threads < 1) throw new ArgumentOutOfRangeException(nameof(threads));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (Http2Only)
            {
                request.Version = HttpVersion.Version20;
                request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
            }
            return Inner().SendAsync(request, cancellationToken);
        }

        private HttpMessageInvoker Inner()
        {
            lock (gate)
            {
                if (inner != null) return inner;
                var sockets = new SocketsHttpHandler();
                if (ConnectTimeout.HasValue) sockets.ConnectTimeout = ConnectTimeout.Value;
                if (Http2KeepAliveInterval.HasValue) sockets.KeepAlivePingDelay = Http2KeepAliveInterval.Value;
                if (Http2KeepAliveTimeout.HasValue) sockets.KeepAlivePingTimeout = Http2KeepAliveTimeout.Value;
                return inner = new HttpMessageInvoker(sockets);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) lock (gate) inner?.Dispose();
            base.Dispose(disposing);
        }
    }
}
