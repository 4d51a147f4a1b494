// Engine stand-in: sorting layer names. "Default" is 0; there are no project settings here, so another name gets
// the next id when it is first asked for (layers sort in that order).
using System.Collections.Generic;

namespace UnityEngine
{
    public struct SortingLayer
    {
        static readonly List<string> s_Names = new List<string> { "Default" };

        public static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int id = s_Names.IndexOf(name);
            if (id >= 0) return id;
            s_Names.Add(name);
            return s_Names.Count - 1;
        }

        public static string IDToName(int id) => id >= 0 && id < s_Names.Count ? s_Names[id] : "<unknown layer>";
    }
}
