// Engine stand-in: asset bundles read from disk. A bundle here is a zip archive, or a folder, whose entries (files)
// are the asset paths (e.g. "assets/resourcebundles/cards/foo.txt"; entries ending in ".unity" make it a scene
// bundle). Asset names are given in lower case, scene paths as written. Text assets load as TextAsset; the manifest
// is the text entry "assetbundlemanifest" with one "bundleName hash" line per bundle. A prefab entry ("*.prefab")
// loads as what the start program registered for its name (EngineHost.AddPrefab). Art, sounds, scenes and other
// prefabs have no content here: they load as null (scenes load empty).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, byte[]> m_Entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        AssetBundle(string bundleName, Stream archive)
        {
            name = bundleName;
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (entry.FullName.EndsWith("/")) continue;
                    using (var stream = entry.Open())
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        m_Entries[entry.FullName] = memory.ToArray();
                    }
                }
            }
        }

        AssetBundle(string folder)
        {
            name = Path.GetFileName(folder);
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                m_Entries[Path.GetRelativePath(folder, file).Replace('\\', '/')] = File.ReadAllBytes(file);
        }

        // The bundle in the bytes, or null (with an error logged) when they are not a bundle.
        internal static AssetBundle FromBytes(string bundleName, byte[] bytes)
        {
            try
            {
                return new AssetBundle(bundleName, new MemoryStream(bytes));
            }
            catch (InvalidDataException e)
            {
                Debug.LogError($"Failed to read data for the AssetBundle '{bundleName}': {e.Message}");
                return null;
            }
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!Directory.Exists(path) && !File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            AssetBundle bundle = Directory.Exists(path) ? new AssetBundle(path) : FromBytes(Path.GetFileName(path), File.ReadAllBytes(path));
            if (bundle != null) Debug.Log($"AssetBundle '{bundle.name}' read from {path}");
            return bundle;
        }

        // Completes in a later frame.
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            request.m_Poll = op =>
            {
                request.assetBundle = LoadFromFile(path);
                return true;
            };
            PlayerLoop.AddOperation(request);
            return request;
        }

        public bool isStreamedSceneAssetBundle => m_Entries.Keys.Any(IsScene);

        static bool IsScene(string entry) => entry.EndsWith(".unity", StringComparison.OrdinalIgnoreCase);

        public string[] GetAllAssetNames() => m_Entries.Keys.Where(e => !IsScene(e)).Select(e => e.ToLowerInvariant()).ToArray();
        public string[] GetAllScenePaths() => m_Entries.Keys.Where(IsScene).ToArray();

        // By full path or by file name without extension.
        string Find(string assetName)
        {
            if (m_Entries.ContainsKey(assetName)) return assetName;
            foreach (string entry in m_Entries.Keys)
                if (string.Equals(Path.GetFileNameWithoutExtension(entry), assetName, StringComparison.OrdinalIgnoreCase)) return entry;
            return null;
        }

        Object Load(string assetName, Type type)
        {
            string entry = Find(assetName);
            if (entry == null) return null;
            if (type.IsAssignableFrom(typeof(AssetBundleManifest)) && string.Equals(Path.GetFileNameWithoutExtension(entry), "assetbundlemanifest", StringComparison.OrdinalIgnoreCase))
                return new AssetBundleManifest(Encoding.UTF8.GetString(m_Entries[entry])) { name = "AssetBundleManifest" };
            if (entry.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                return LoadPrefab(Path.GetFileNameWithoutExtension(entry), type);
            if (type.IsAssignableFrom(typeof(TextAsset)))
                return new TextAsset(m_Entries[entry]) { name = Path.GetFileNameWithoutExtension(entry) };
            return null;
        }

        internal static readonly Dictionary<string, Action<GameObject>> s_PrefabBuilders = new Dictionary<string, Action<GameObject>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, GameObject> s_Prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        static GameObject s_PrefabHolder;

        // A prefab is built once, under an inactive holder that no scene load destroys (an asset, outside the scenes:
        // its behaviours do not run, its instances do).
        static Object LoadPrefab(string name, Type type)
        {
            if (!s_PrefabBuilders.TryGetValue(name, out Action<GameObject> build)) return null;
            if (!s_Prefabs.TryGetValue(name, out GameObject prefab) || prefab == null)
            {
                if (s_PrefabHolder == null)
                {
                    s_PrefabHolder = new GameObject("Prefabs");
                    s_PrefabHolder.SetActive(false);
                    DontDestroyOnLoad(s_PrefabHolder);
                }
                prefab = new GameObject(name);
                prefab.transform.SetParent(s_PrefabHolder.transform, false);
                build(prefab);
                s_Prefabs[name] = prefab;
            }
            if (type.IsAssignableFrom(typeof(GameObject))) return prefab;
            return typeof(Component).IsAssignableFrom(type) ? prefab.GetComponent(type) : null;
        }

        public T LoadAsset<T>(string name) where T : Object => Load(name, typeof(T)) as T;

        public Object[] LoadAssetWithSubAssets(string name)
        {
            Object asset = Load(name, typeof(Object));
            return asset == null ? new Object[0] : new[] { asset };
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            m_Entries.Clear();
            m_Destroyed = true;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    // The list of bundles and their hashes.
    public class AssetBundleManifest : Object
    {
        readonly Dictionary<string, Hash128> m_Bundles = new Dictionary<string, Hash128>();

        internal AssetBundleManifest(string text)
        {
            foreach (string line in text.Split('\n'))
            {
                string[] parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0) m_Bundles[parts[0]] = parts.Length > 1 ? Hash128.Parse(parts[1]) : default;
            }
        }

        public string[] GetAllAssetBundles() => m_Bundles.Keys.ToArray();

        public Hash128 GetAssetBundleHash(string assetBundleName) => m_Bundles.TryGetValue(assetBundleName, out Hash128 hash) ? hash : default;
    }
}
