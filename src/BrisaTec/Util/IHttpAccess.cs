/*
 * Declares a disposable HTTP requester whose Request hands its outcome, as an XResult of
 * IHttpResponse, to a callback instead of returning it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrisaTec.Util
{
    public interface IHttpAccess : IDisposable
    {
        void Request(string method, string url,
            Dictionary<string, IEnumerable<string>> headers,
            Stream body, Action<XResult<IHttpResponse>> callback);
    }
}
