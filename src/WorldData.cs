using System;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// World map scrolling settings assigned on the GameDatabase in the scene.
	/// </summary>
	[Serializable]
	public class WorldData
	{
		public float MaxWorldScrollSpeedX;
		public float MaxWorldScrollSpeedZ;
		public float WorldScrollSenstivityX;
		public float WorldScrollSenstivityZ;
	}
}
