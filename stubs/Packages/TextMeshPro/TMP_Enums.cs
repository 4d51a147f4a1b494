// Package stand-in for TextMeshPro (TMPro): the text settings' enums.
using System;

namespace TMPro
{
    public enum TextOverflowModes
    {
        Overflow,
        Truncate,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Underline = 4,
    }
}
