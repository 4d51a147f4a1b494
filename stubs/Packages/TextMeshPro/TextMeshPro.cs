// Package stand-in for TextMeshPro (TMPro.TextMeshPro): text in the 3D scene; see TMP_Text.
namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
    }
}
