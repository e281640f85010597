using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Extensions
{
    internal static class HttpResponseExtensions
    {
        /// <summary>
        /// Sets the content security policy, and the older X-Content-Security-Policy header for
        /// browsers that only know that one.
        /// </summary>
        public static void AddCspHeaders(this HttpResponse response, string policy, bool addDeprecatedHeader)
        {
            response.Headers.ContentSecurityPolicy = policy;
            if (addDeprecatedHeader)
            {
                response.Headers["X-Content-Security-Policy"] = policy;
            }
        }

        /// <summary>
        /// Keeps a page carrying a SAML message out of browser and proxy caches.
        /// </summary>
        public static void AddNoCacheHeaders(this HttpResponse response)
        {
            response.Headers.CacheControl = "no-cache, no-store";
            response.Headers.Pragma = "no-cache";
        }
    }
}
