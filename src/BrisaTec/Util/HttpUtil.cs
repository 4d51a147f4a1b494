using System;
using System.Globalization;
using System.Net;
using System.Text;

namespace BrisaTec.Util
{
    public static class HttpUtil
    {
        /// <summary>
        /// Appends "key=value" to a URL query, escaped, with "&amp;" before it unless the query is
        /// empty.
        /// </summary>
        public static void AppendUrlKeyValue(this StringBuilder builder, string key, string value)
        {
            if (builder.Length > 0)
            {
                builder.Append('&');
            }
            builder.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value ?? ""));
        }

        /// <summary>
        /// Appends "key=value" to an application/x-www-form-urlencoded body.
        /// </summary>
        public static void AppendFormKeyValue(this StringBuilder builder, string key, string value)
        {
            if (builder.Length > 0)
            {
                builder.Append('&');
            }
            builder.Append(WebUtility.UrlEncode(key)).Append('=').Append(WebUtility.UrlEncode(value ?? ""));
        }

        /// <summary>
        /// A URL without "http://" or "https://" gets "https://" in front.
        /// </summary>
        public static string PrefixWithHttpOrHttpsIfMissing(this string url)
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            return "https://" + url;
        }

        /// <summary>
        /// Joins two parts of a URL with exactly one "/" between them.
        /// </summary>
        public static string JoinPath(string left, string right)
        {
            return left.TrimEnd('/') + "/" + right.TrimStart('/');
        }

        /// <summary>
        /// Reads a Last-Modified header value (RFC 1123, e.g. "Wed, 21 Oct 2015 07:28:00 GMT") as
        /// UTC.
        /// </summary>
        public static bool TryParseLastModified(string value, out DateTime lastModified)
        {
            return DateTime.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastModified);
        }
    }
}
