// Engine stand-in: a material; keeps the colours, floats, vectors, textures (with offset and scale) and keywords
// set on it. Nothing is drawn with it. Properties are kept in lists so that Instantiate copies them.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        // kind 0: the value (colour, float, vector or texture); 1: texture offset; 2: texture scale.
        class Property
        {
            internal int id;
            internal int kind;
            internal object value;
        }

        List<Property> m_Properties = new List<Property>();
        List<string> m_Keywords = new List<string>();
        internal Renderer m_Owner;

        static readonly int s_Color = Shader.PropertyToID("_Color");
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        Material() { }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (Property p in source.m_Properties) m_Properties.Add(new Property { id = p.id, kind = p.kind, value = p.value });
            m_Keywords.AddRange(source.m_Keywords);
        }

        public Shader shader { get; set; }

        object Get(int id, int kind)
        {
            foreach (Property p in m_Properties)
                if (p.id == id && p.kind == kind) return p.value;
            return null;
        }

        void Set(int id, int kind, object value)
        {
            foreach (Property p in m_Properties)
                if (p.id == id && p.kind == kind) { p.value = value; return; }
            m_Properties.Add(new Property { id = id, kind = kind, value = value });
        }

        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(s_MainTex); set => SetTextureOffset(s_MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(s_MainTex); set => SetTextureScale(s_MainTex, value); }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Set(nameID, 0, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            object v = Get(nameID, 0);
            return v is Color c ? c : v is Vector4 w ? new Color(w.x, w.y, w.z, w.w) : Color.white;
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Set(nameID, 0, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get(nameID, 0) is float f ? f : 0f;

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Set(nameID, 0, value);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID)
        {
            object v = Get(nameID, 0);
            return v is Vector4 w ? w : v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : Vector4.zero;
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, 0, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get(nameID, 0) as Texture;

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) => Set(nameID, 1, value);
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) => Get(nameID, 1) is Vector2 v ? v : Vector2.zero;

        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) => Set(nameID, 2, value);
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => Get(nameID, 2) is Vector2 v ? v : Vector2.one;

        public void EnableKeyword(string keyword)
        {
            if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }
}
