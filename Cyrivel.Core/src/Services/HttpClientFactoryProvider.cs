/*
 * Exposes one settable, process-wide static IHttpClientFactory that callers assign and read.
 */
using System.Net.Http;

namespace Cyrivel.Core.Services
{
    public static class HttpClientFactoryProvider
    {
        public static IHttpClientFactory HttpClientFactory { get; set; }
    }
}
