/*
 * Resolves Unity render layer names and sorting layer names to numeric ids once, in static fields,
 * so code such as setTargetState can compare and assign layers without repeated name lookups. Each
 * name lives in a nested Names class next to the ids.
 */
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
internal class Layers
{
	/// <summary>
	/// LayerMask.NameToLayer returns -1 for a name that is not defined in the project settings.
	/// </summary>
	public static readonly int Default =        LayerMask.NameToLayer(Names.Default);
	public static readonly int ScreenCanvas =   LayerMask.NameToLayer(Names.ScreenCanvas);
	public static readonly int DragGuides =     LayerMask.NameToLayer(Names.DragGuides);
	public static readonly int UI =             LayerMask.NameToLayer(Names.UI);
	public static readonly int AboveOverlay =   LayerMask.NameToLayer(Names.AboveOverlay);
	public static readonly int IgnoreRaycast =  LayerMask.NameToLayer(Names.IgnoreRaycast);
	public static readonly int TokenLighting =  LayerMask.NameToLayer(Names.TokenLighting);

	public class Names
	{
		public const string Default = "Default";
		public const string ScreenCanvas = "ScreenCanvas";
		public const string DragGuides = "DragGuides";
		public const string UI = "UI";
		public const string AboveOverlay = "AboveOverlay";
		/// <summary>
		/// The space matches the name of Unity's built-in layer.
		/// </summary>
		public const string IgnoreRaycast = "Ignore Raycast";
		public const string TokenLighting = "TokenLighting";
	}
}

internal class SortingLayers
{
	public static readonly int Default =            SortingLayer.NameToID(Names.Default);
	public static readonly int ScreenCanvas =       SortingLayer.NameToID(Names.ScreenCanvas);
	public static readonly int FullScreenOverlay =  SortingLayer.NameToID(Names.FullScreenOverlay);
	public static readonly int AboveOverlay =       SortingLayer.NameToID(Names.AboveOverlay);

	/// <summary>
	/// Runs once, after the static initializers, and logs the resolved ScreenCanvas sorting layer
	/// id.
	/// </summary>
	static SortingLayers()
	{
		XDebug.Log(string.Format("ScreenCanvas sorting layer:{0}", ScreenCanvas));
	}

	public class Names
	{
		public const string Default = "Default";
		public const string ScreenCanvas = "ScreenCanvas";
		public const string FullScreenOverlay = "FullScreenOverlay";
		public const string AboveOverlay = "AboveOverlay";
	}
}

} // namespace BrisaTec.Ccg
