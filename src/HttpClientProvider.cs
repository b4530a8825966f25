using System;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;

namespace VPNClient
{
    /// <summary>
    /// Shared HttpClient instances to avoid socket exhaustion and timer accumulation
    /// from creating a new <c>HttpClient</c> for every request.
    /// </summary>
    internal static class HttpClientProvider
    {
        private static readonly object _sync = new object();

        private static HttpClient _client;
        private static HttpClientHandler _handler;

        private static HttpClient _directClient;
        private static HttpClientHandler _directHandler;

        /// <summary>
        /// Process-wide HttpClient that uses the system proxy. All new code should
        /// use this instead of creating its own <c>new HttpClient()</c>.
        /// </summary>
        public static HttpClient Client
        {
            get
            {
                lock (_sync)
                {
                    // Created lazily on first use under the lock. Every caller after that gets the
                    // same instance.
                    if (_client != null) return _client;

                    try
                    {
                        // If building the configured handler throws, a default handler is used
                        // instead, without the connection cap or decompression settings.
                        _handler = new HttpClientHandler
                        {
                            UseProxy = true,
                            Proxy = WebRequest.GetSystemWebProxy(),
                            MaxConnectionsPerServer = 4,
                            // Enable decompress support so we never get raw bytes.
                            AutomaticDecompression =
                                DecompressionMethods.GZip
                                | DecompressionMethods.Deflate
                        };
                    }
                    catch (Exception)
                    {
                        _handler = new HttpClientHandler();
                    }

                    // disposeHandler is false, so the client does not own the handler. Dispose
                    // below releases both separately.
                    _client = new HttpClient(_handler, false)
                    {
                        Timeout = TimeSpan.FromSeconds(15)
                    };
                    // Default headers set once; they cost nothing per request.
                    _client.DefaultRequestHeaders.Add("User-Agent", "VPNClient/4.2.9");
                    // Only this client sends an Accept header. DirectClient sets User-Agent alone.
                    _client.DefaultRequestHeaders.Add("Accept", "application/json, text/plain, */*");

                    return _client;
                }
            }
        }

        /// <summary>
        /// Client that ignores the system proxy, for requests that must go out
        /// directly.
        /// </summary>
        public static HttpClient DirectClient
        {
            get
            {
                lock (_sync)
                {
                    if (_directClient != null) return _directClient;

                    try
                    {
                        _directHandler = new HttpClientHandler
                        {
                            UseProxy = false,
                            AutomaticDecompression =
                                DecompressionMethods.GZip
                                | DecompressionMethods.Deflate
                        };
                    }
                    catch (Exception)
                    {
                        _directHandler = new HttpClientHandler();
                    }

                    _directClient = new HttpClient(_directHandler, false)
                    {
                        Timeout = TimeSpan.FromSeconds(15)
                    };
                    _directClient.DefaultRequestHeaders.Add(
                        "User-Agent", "VPNClient/4.2.9");

                    return _directClient;
                }
            }
        }

        /// <summary>
        /// Return a newly created client that goes through an explicit proxy.
        /// This is the one case where a new client is needed.
        /// </summary>
        public static HttpClient CreateWithProxy(string proxyAddress)
        {
            // Returns a new client on success, or the shared Client if the proxy address cannot be
            // turned into a handler.
            try
            {
                var handler = new HttpClientHandler
                {
                    UseProxy = true,
                    Proxy = new WebProxy(proxyAddress),
                    AutomaticDecompression =
                        DecompressionMethods.GZip
                        | DecompressionMethods.Deflate
                };

                // disposeHandler is true, so disposing this client also disposes its handler.
                var client = new HttpClient(handler, true);
                client.Timeout = TimeSpan.FromSeconds(15);
                client.DefaultRequestHeaders.Add("User-Agent", "VPNClient/4.2.9");
                return client;
            }
            catch (Exception)
            {
                // Invalid proxy address → fall back to the process-level client.
                return Client;
            }
        }

        /// <summary>Dispose everything at app shutdown.</summary>
        public static void Dispose()
        {
            // Fields are nulled after disposal, so a later read of Client or DirectClient builds
            // fresh instances.
            lock (_sync)
            {
                try { _client?.Dispose(); } catch { }
                try { _handler?.Dispose(); } catch { }
                try { _directClient?.Dispose(); } catch { }
                try { _directHandler?.Dispose(); } catch { }
                _client = null;
                _handler = null;
                _directClient = null;
                _directHandler = null;
            }
        }
    }
}
