// Engine stand-in: Resources.Load reads text assets from the Resources folder under Application.dataPath;
// what isn't there is null.
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml" };

        public static Object Load(string path)
        {
            string basePath = Path.Combine(Application.dataPath, "Resources", path);
            foreach (string extension in TextExtensions)
            {
                string file = basePath + extension;
                if (File.Exists(file)) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(path) };
            }
            return null;
        }
    }

    // The request of an asynchronous Resources load.
    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }
}
