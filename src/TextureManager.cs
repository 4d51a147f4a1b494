/*
 * Auto-instantiated global singleton that loads textures through the AssetBundleLoader singleton.
 * For low quality it first tries a pre-generated low-resolution variant and falls back to the
 * requested asset path.
 */
using System.Linq;
using UnityEngine;
using System.IO;
using BrisaTec.Util;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg {
    public class TextureManager : GlobalSingleton<TextureManager> {
        public const string GeneratedFolderNameLow = "GeneratedLow";
        public const string GeneratedFolderNameSlugs = "GeneratedSlugs";
        public const string GeneratedTextureSuffixLow = "_low";
        public const long HighQualityTextureLoadInterval = 100;

        public static new CreationParams GetCreationParams() {
            return new CreationParams {
                AutoInstantiate = true,
            };
        }

        public long LastTextureLoadTime {
            get;
            set;
        }

        public Texture2D LoadTexture(string assetPath, ArtTextureQuality textureQuality) {
            switch (textureQuality) {
                case ArtTextureQuality.Low:
                    // first attempt to load the low quality texture from <asset directory>/GeneratedLow/<asset file name>_low
                    var lowQualityTexturePath = Path.Combine(BrisaTec.Util.FileSystem.GetDirectoryFromFilePath(assetPath), GeneratedFolderNameLow, Path.GetFileName(assetPath) + GeneratedTextureSuffixLow).Replace('\\', '/');

                    var lowQualityTexture =
                        GlobalSingleton<AssetBundleLoader>.Instance.Load<Texture2D>(lowQualityTexturePath);

                    // No generated low variant exists, so the requested asset is loaded as it is.
                    if (lowQualityTexture == null) {
                        return
                            GlobalSingleton<AssetBundleLoader>.Instance.Load<Texture2D>(
                                assetPath);
                    }
                    return lowQualityTexture;
            }

            // Every quality other than Low loads the given path unchanged.
            return GlobalSingleton<AssetBundleLoader>.Instance.Load<Texture2D>(assetPath);
        }
    }
}
