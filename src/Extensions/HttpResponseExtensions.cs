using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Extensions
{
    internal static class HttpResponseExtensions
    {
        /// <summary>
        /// Sets the content security policy, and the older X-Content-Security-Policy header for
        /// browsers that only know that one. A header that is already set is left as it is.
        /// </summary>
        public static void AddCspHeaders(this HttpResponse response, string policy, bool addDeprecatedHeader)
        {
            if (!response.Headers.ContainsKey("Content-Security-Policy"))
            {
                response.Headers.Append("Content-Security-Policy", policy);
            }

            if (addDeprecatedHeader && !response.Headers.ContainsKey("X-Content-Security-Policy"))
            {
                response.Headers.Append("X-Content-Security-Policy", policy);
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
