// Engine stand-in: what receives the body of a web request, and what sends one.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Receive hands over the whole body as one byte array and sets isDone. Unlike Unity, text
    /// always decodes as UTF-8 instead of using a charset from the response's Content-Type, and
    /// Dispose frees nothing. The asset-bundle handler also exposes its raw data, where Unity
    /// throws NotSupportedException.
    /// </summary>
    public abstract class DownloadHandler : IDisposable
    {
        byte[] m_Data;
        volatile bool m_Done;
        internal volatile bool m_Started;

        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public bool isDone => m_Done;

        // Called on the request's thread when the whole body is in.
        internal virtual void Receive(byte[] bytes)
        {
            m_Data = bytes;
            m_Done = true;
        }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D m_Texture;

        // A blank texture of the image's size (no pixels are decoded here).
        public Texture2D texture
        {
            get
            {
                if (m_Texture == null && data != null)
                {
                    ImageSize(data, out int width, out int height);
                    m_Texture = new Texture2D(width, height);
                }
                return m_Texture;
            }
        }

        // PNG: width and height in the IHDR chunk; otherwise 2x2.
        static void ImageSize(byte[] bytes, out int width, out int height)
        {
            width = height = 2;
            if (bytes.Length >= 24 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G')
            {
                width = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
                height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
            }
        }
    }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        readonly string m_Name;
        AssetBundle m_Bundle;

        public DownloadHandlerAssetBundle(string uri) { m_Name = System.IO.Path.GetFileName(uri); }

        public AssetBundle assetBundle
        {
            get
            {
                if (m_Bundle == null && data != null) m_Bundle = AssetBundle.FromBytes(m_Name, data);
                return m_Bundle;
            }
        }

        public static AssetBundle GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAssetBundle)?.assetBundle;
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
            contentType = "application/octet-stream";
        }
    }
}
