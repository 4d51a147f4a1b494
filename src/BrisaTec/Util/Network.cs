using System;

namespace BrisaTec.Util
{
    public static class Network
    {
        /// <summary>
        /// Puts a server address ("host:port") into a URL format such as "name://{0}/ws/". A scheme
        /// name ending in "secure" stands for a WebSocket over TLS (wss), any other name for a plain
        /// WebSocket (ws).
        /// </summary>
        public static string GetServerUrl(string scheme, string address)
        {
            string url = string.Format(scheme, address);
            int end = url.IndexOf("://", StringComparison.Ordinal);
            if (end < 0)
            {
                return url;
            }
            string name = url.Substring(0, end);
            if (name == "ws" || name == "wss")
            {
                return url;
            }
            return (name.EndsWith("secure", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws") + url.Substring(end);
        }
    }
}
