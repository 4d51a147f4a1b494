// Package stand-in for TextMeshPro (TMPro.TextMeshProUGUI): text on a UI canvas; see TMP_Text.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
