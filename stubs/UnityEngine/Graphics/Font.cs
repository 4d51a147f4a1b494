// Engine stand-in: a font asset; only its name (no glyphs are available).
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}
