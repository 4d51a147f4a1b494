/*
 * Exposes a received HTTP response: status code, multi-valued headers and raw body bytes.
 */
using System.Collections.Generic;
using System.Net;

namespace BrisaTec.Util
{
    public interface IHttpResponse
    {
        HttpStatusCode StatusCode { get; }
        Dictionary<string, IEnumerable<string>> Headers { get; }
        byte[] Content { get; }
    }
}
