// Engine stand-in: web requests over HttpClient (real status codes, headers and errors); file:// reads from disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        const string kHttpVerbGET = "GET";
        const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";

        static readonly HttpClient s_Client = new HttpClient();

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>();
        Dictionary<string, string> m_ResponseHeaders;
        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        Task m_Task;
        bool m_NetworkError;
        long m_ResponseCode;
        string m_Error;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool chunkedTransfer { get; set; }

        public bool isDone => m_Task != null && m_Task.IsCompleted;
        public bool isNetworkError => isDone && m_NetworkError;
        public bool isHttpError => isDone && !m_NetworkError && m_ResponseCode >= 400;
        public long responseCode => isDone ? m_ResponseCode : 0;
        public string error => !isDone ? null : m_NetworkError ? m_Error : m_ResponseCode >= 400 ? $"HTTP/1.1 {m_ResponseCode} {m_Error}" : null;
        /// <summary>
        /// While the body is downloading this reports a fixed 0.5, unlike Unity, which reports the
        /// fraction of the body received so far.
        /// </summary>
        public float downloadProgress => isDone ? 1f : downloadHandler != null && downloadHandler.m_Started ? 0.5f : 0f;

        public void SetRequestHeader(string name, string value) => m_RequestHeaders[name] = value;

        public string GetResponseHeader(string name)
        {
            if (m_ResponseHeaders == null) return null;
            foreach (var header in m_ResponseHeaders)
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase)) return header.Value;
            return null;
        }

        public Dictionary<string, string> GetResponseHeaders() => m_ResponseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its instance cannot be reused");
            m_Task = Send(m_Cancel.Token);
            var operation = new UnityWebRequestAsyncOperation();
            operation.m_Poll = op => isDone;
            PlayerLoop.AddOperation(operation);
            return operation;
        }

        async Task Send(CancellationToken cancel)
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    byte[] bytes = await File.ReadAllBytesAsync(uri.LocalPath, cancel);
                    m_ResponseCode = 200;
                    m_ResponseHeaders = new Dictionary<string, string>();
                    downloadHandler?.Receive(bytes);
                    return;
                }
                using (var request = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    if (uploadHandler != null)
                    {
                        request.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                        if (uploadHandler.contentType != null) request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                    }
                    foreach (var header in m_RequestHeaders)
                    {
                        if (request.Headers.TryAddWithoutValidation(header.Key, header.Value)) continue;
                        if (request.Content == null) request.Content = new ByteArrayContent(new byte[0]);
                        request.Content.Headers.Remove(header.Key);
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    if (chunkedTransfer) request.Headers.TransferEncodingChunked = true;
                    if (downloadHandler != null) downloadHandler.m_Started = true;
                    using (HttpResponseMessage response = await s_Client.SendAsync(request, cancel))
                    {
                        var headers = new Dictionary<string, string>();
                        foreach (var header in response.Headers) headers[header.Key] = string.Join(", ", header.Value);
                        foreach (var header in response.Content.Headers) headers[header.Key] = string.Join(", ", header.Value);
                        byte[] body = await response.Content.ReadAsByteArrayAsync(cancel);
                        m_ResponseHeaders = headers;
                        m_ResponseCode = (long)response.StatusCode;
                        m_Error = response.ReasonPhrase;
                        downloadHandler?.Receive(body);
                    }
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                m_NetworkError = true;
                m_Error = "Request aborted";
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UriFormatException ||
                                      e is OperationCanceledException || e is InvalidOperationException || e is UnauthorizedAccessException)
            {
                m_NetworkError = true;
                m_Error = e is UriFormatException || e is InvalidOperationException ? "Malformed URL" : e.Message;
            }
        }

        public void Abort() => m_Cancel.Cancel();

        public void Dispose()
        {
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerTexture(), null);
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerAssetBundle(uri), null);

        // The hash would pick a cached version; there is no cache here.
        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc) => GetAssetBundle(uri);
    }
}
