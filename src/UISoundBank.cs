using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A set of UI sounds a widget can be given as a whole (AnimatedNumberCounter levels hold one).
	/// </summary>
	public class UISoundBank : ScriptableObject
	{
	}
}
