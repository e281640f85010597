using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace Cydetra.Saml.Extensions
{
    internal static class StringExtensions
    {
        public static string EnsureLeadingSlash(this string value)
        {
            if (value != null && !value.StartsWith('/'))
            {
                return "/" + value;
            }

            return value;
        }

        public static string EnsureTrailingSlash(this string value)
        {
            if (value != null && !value.EndsWith('/'))
            {
                return value + "/";
            }

            return value;
        }

        /// <summary>
        /// Removes one trailing slash only.
        /// </summary>
        public static string RemoveTrailingSlash(this string value)
        {
            if (value != null && value.EndsWith('/'))
            {
                return value.Substring(0, value.Length - 1);
            }

            return value;
        }

        /// <summary>
        /// Gives scheme://host[:port] of an absolute http(s) URL (the default port is left out), or
        /// null for anything else.
        /// </summary>
        public static string GetOrigin(this string url)
        {
            // Only http(s) is accepted: on Unix a bare path such as "/slo" parses as an absolute
            // file URI, which has no origin.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return uri.Scheme + "://" + uri.Authority;
            }

            return null;
        }

        /// <summary>
        /// True only for a path on this site: "/" or "/path", not "//host" or "/\host", which
        /// browsers read as another site. Control characters are refused because browsers drop some
        /// of them, which could turn "/\t/host" into "//host".
        /// </summary>
        public static bool IsLocalUrl(this string url)
        {
            return url.StartsWith('/')
                   && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'))
                   && !url.Any(char.IsControl);
        }

        /// <summary>
        /// Appends name=value, URL-encoded, with '?' or '&amp;' as the URL already needs.
        /// </summary>
        public static string AddQueryString(this string url, string name, string value)
        {
            return QueryHelpers.AddQueryString(url, name, value);
        }

        /// <summary>
        /// Base64url of the SHA-256 of the UTF-8 string, so the hash can be used as a key and in a URL
        /// like the other generated keys.
        /// </summary>
        public static string CreateSha256Hash(this string value)
        {
            return Base64UrlTextEncoder.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        }

        /// <summary>
        /// A content security policy hash source, "sha256-" and the base64 (not base64url) of the
        /// SHA-256 of the UTF-8 string, for inline scripts and styles.
        /// </summary>
        public static string CreateCspHash(this string value)
        {
            return "sha256-" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        }

        /// <summary>
        /// The SAML time format, UTC to the second. A time of unspecified kind is taken as UTC already.
        /// </summary>
        public static string ToSamlDateTimeString(this DateTime dateTime)
        {
            var utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
