/*
 * Sends blocking GET requests through one shared HttpClient, created on first use with the timeout
 * current at that moment.
 */
using System;
using System.Net.Http;

namespace PelbeBex.HS4Shared
{
    /// <summary>
    /// Shared, lazily created <see cref="HttpClient"/> for simple synchronous GETs.
    /// </summary>
    public static class HsJsonHttpClient
    {
        private static readonly Lazy<HttpClient> Client = new Lazy<HttpClient>(CreateClient);
        private static readonly object Gate = new object();
        private static TimeSpan _timeout = TimeSpan.FromSeconds(15);

        /// <summary>Request timeout; zero or negative values fall back to 15 seconds.</summary>
        public static TimeSpan Timeout
        {
            get
            {
                lock (Gate)
                    return _timeout;
            }
            set
            {
                lock (Gate)
                {
                    _timeout = value <= TimeSpan.Zero ? TimeSpan.FromSeconds(15) : value;
                    // Before the client exists only the field changes; CreateClient reads it
                    // through this property when it builds the client.
                    if (Client.IsValueCreated)
                        Client.Value.Timeout = _timeout;
                }
            }
        }

        private static HttpClient CreateClient()
        {
            return new HttpClient { Timeout = Timeout };
        }

        public static string GetString(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
                throw new ArgumentException("uri is required", "uri");
            // Blocks the calling thread until the body arrives; error statuses and timeouts
            // surface as exceptions from GetStringAsync.
            return Client.Value.GetStringAsync(uri).ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
