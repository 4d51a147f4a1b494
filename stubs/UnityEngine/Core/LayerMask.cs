// Engine stand-in: layer names. The built-in layers have their fixed numbers; there are no project settings here,
// so another name gets the next free user layer (8 to 31) when it is first asked for, and -1 once they run out.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly Dictionary<string, int> s_Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 }
        };
        static int s_NextUserLayer = 8;

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            if (s_Layers.TryGetValue(layerName, out int layer)) return layer;
            if (s_NextUserLayer > 31) return -1;
            s_Layers[layerName] = s_NextUserLayer;
            return s_NextUserLayer++;
        }
    }
}
