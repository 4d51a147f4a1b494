/*
 * Holds a status, headers and body exactly as the constructor receives them, behind getter-only
 * properties; the dictionary and array are stored as given, not copied.
 */
using System.Collections.Generic;
using System.Net;

namespace BrisaTec.Util
{
    /// <summary>
    /// A plain IHttpResponse holding what it is given.
    /// </summary>
    public class HttpResponseMessageBasic : IHttpResponse
    {
        public HttpStatusCode StatusCode { get; }
        public Dictionary<string, IEnumerable<string>> Headers { get; }
        public byte[] Content { get; }

        public HttpResponseMessageBasic(HttpStatusCode statusCode, Dictionary<string, IEnumerable<string>> headers, byte[] content)
        {
            StatusCode = statusCode;
            Headers = headers;
            Content = content;
        }
    }
}
