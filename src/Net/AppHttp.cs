using Garrotix.Auth;

namespace Garrotix.Net;

// HttpClient factory for requests to the app's own server: every client
// it creates attaches the X-App-Version header to each request.
internal static class AppHttp
{
    /// <summary>
    /// Read once per process, so every client sends the same value.
    /// </summary>
    private static readonly string Version = SystemInfo.AppVersion();

    public static HttpClient Create(TimeSpan timeout)
    {
        return new HttpClient(new AppHeaderHandler(Version))
        {
            Timeout = timeout,
        };
    }

    private sealed class AppHeaderHandler : DelegatingHandler
    {
        private readonly string _version;

        /// <summary>
        /// Each client gets its own HttpClientHandler, so clients made by Create share no
        /// connection pool.
        /// </summary>
        public AppHeaderHandler(string version) : base(new HttpClientHandler())
        {
            _version = version;
        }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            // TryAddWithoutValidation adds the header alongside any X-App-Version already set on
            // the request; it does not replace it.
            request.Headers.TryAddWithoutValidation("X-App-Version", _version);
            return base.SendAsync(request, ct);
        }
    }
}
