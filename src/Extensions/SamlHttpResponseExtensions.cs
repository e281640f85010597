using System;
using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Extensions
{
    internal static class SamlHttpResponseExtensions
    {
        /// <summary>
        /// Applies a content security policy on the response to allow form auto post
        /// at the SSO endpoint back to the SP. The resulting iframe is allowed to create
        /// parent.postMessage events and display content
        /// </summary>
        public static void AddSloCspHeaders(
            this HttpResponse response,
            SamlCspOptions options,
            string frameSources,
            string iframeDisplayStyleHash,
            string autoSubmitScriptNonce)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));

            // Only CSP level 1 adds 'unsafe-inline' for styles; otherwise only the hashed style is
            // allowed.
            var unsafeInline = options.Level == SamlCspLevel.Level1
                ? "'unsafe-inline'"
                : string.Empty;

            // Scripts are limited to the nonce-bearing auto-submit script and one fixed external
            // file.
            var scriptSources = $"'nonce-{autoSubmitScriptNonce}' https://code.jquery.com/jquery-3.4.1.slim.min.js";

            var policy = "default-src 'none'; " +
                         $"style-src {unsafeInline} '{iframeDisplayStyleHash}'; " +
                         "script-src " + scriptSources;

            // frame-src is added only when sources are given; without it default-src 'none' blocks
            // all frames.
            if (!string.IsNullOrEmpty(frameSources))
            {
                policy = policy + "; frame-src " + frameSources;
            }

            response.AddCspHeaders(policy, options.AddDeprecatedHeader);
        }
    }
}
