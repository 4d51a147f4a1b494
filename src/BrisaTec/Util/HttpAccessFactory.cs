/*
 * Get returns a new HttpAccess on each call, and all of them share one static HttpClient. Request
 * hands the work to the thread pool and passes send's XResult to the callback. send builds the
 * request from the method, URL, optional body stream and headers, then awaits the response. It
 * reads the whole body into bytes and copies every header into a dictionary keyed by lower-case
 * name. Any exception thrown along the way becomes an error result that carries only its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BrisaTec.Util
{
    public static class HttpAccessFactory
    {
        /// <summary>
        /// This single client serves every HttpAccess, and their Dispose leaves it alone.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// An IHttpAccess over the process's shared HttpClient.
        /// </summary>
        public static IHttpAccess Get()
        {
            return new HttpAccess();
        }

        /// <summary>
        /// Sends each request in the background and calls back on a worker thread. Any HTTP status
        /// is a result; only a failure to get a response is an error. Header names in the response
        /// are lower case.
        /// </summary>
        private class HttpAccess : IHttpAccess
        {
            public void Request(string method, string url, Dictionary<string, IEnumerable<string>> headers, Stream body, Action<XResult<IHttpResponse>> callback)
            {
                // Request returns at once, and the callback runs on a pool thread, not the
                // caller's thread.
                Task.Run(async () => callback(await send(method, url, headers, body)));
            }

            private static async Task<XResult<IHttpResponse>> send(string method, string url, Dictionary<string, IEnumerable<string>> headers, Stream body)
            {
                try
                {
                    using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                    {
                        if (body != null)
                        {
                            request.Content = new StreamContent(body);
                        }
                        if (headers != null)
                        {
                            foreach (var header in headers)
                            {
                                // A name that the request headers refuse, such as Content-Type, is
                                // retried on the content headers, but only when there is a body;
                                // otherwise it is dropped.
                                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                                {
                                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                                }
                            }
                        }
                        using (var response = await client.SendAsync(request).ConfigureAwait(false))
                        {
                            // The body is read in full here, while the response is still
                            // undisposed.
                            byte[] content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            var responseHeaders = new Dictionary<string, IEnumerable<string>>();
                            foreach (var header in response.Headers.Concat(response.Content.Headers))
                            {
                                // Content headers follow the response headers, so a name in both,
                                // or one differing only by case, keeps the later values; ToList
                                // copies them out before disposal.
                                responseHeaders[header.Key.ToLowerInvariant()] = header.Value.ToList();
                            }
                            return XResult.FromResult<IHttpResponse>(new HttpResponseMessageBasic(response.StatusCode, responseHeaders, content));
                        }
                    }
                }
                catch (Exception e)
                {
                    return XResult<IHttpResponse>.FromError(e.Message);
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
