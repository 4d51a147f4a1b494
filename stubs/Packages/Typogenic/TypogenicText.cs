// Package stand-in for Typogenic (TypogenicText): a text mesh that keeps its text and settings; there is no renderer.
using UnityEngine;

public enum TTextAlignment
{
    Left,
    Center,
    Right,
}

public class TypogenicText : MonoBehaviour
{
    public string Text = "";
    public float Size = 16f;

    /// <summary>
    /// Line width at which text wraps; 0 or less keeps each line whole.
    /// </summary>
    public float WordWrap;
    public TTextAlignment Alignment = TTextAlignment.Left;
    public Color ColorTopLeft = Color.white;

    public void SetColor(Color color)
    {
        ColorTopLeft = color;
    }

    /// <summary>
    /// No mesh is drawn here, so there is nothing to rebuild.
    /// </summary>
    public void RebuildMesh()
    {
    }
}
