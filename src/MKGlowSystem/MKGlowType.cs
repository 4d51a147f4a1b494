using UnityEngine;

namespace MKGlowSystem
{
	/// <summary>
	/// Specifies the kind of glow rendering used for the object/ MKGlow component.
	/// </summary>
	public enum MKGlowType
	{
		/// <summary>
		/// Selective glow rendering, glow effect is only visible for that MeshRenderer that is attached to the same GameObject as the MKGlow component.
		/// </summary>
		Selective,
		/// <summary>
		/// Full glow rendering, glow effect is rendered visible full screen.
		/// </summary>
		Fullscreen
	}
}
