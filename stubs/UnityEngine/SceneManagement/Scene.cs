// Engine stand-in: a loaded scene (a handle with a name and a path).
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal static readonly Dictionary<int, (string name, string path)> s_Info = new Dictionary<int, (string, string)>();
        static int s_NextHandle;

        readonly int m_Handle;

        Scene(int handle) { m_Handle = handle; }

        internal static Scene Create(string name, string path)
        {
            var scene = new Scene(++s_NextHandle);
            s_Info[scene.m_Handle] = (name, path);
            return scene;
        }

        public string name => s_Info.TryGetValue(m_Handle, out var info) ? info.name : null;
        public string path => s_Info.TryGetValue(m_Handle, out var info) ? info.path : null;

        public bool IsValid() => m_Handle != 0;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }
}
