using UnityEngine;

namespace BrisaTec.Util
{
	/// <summary>
	/// Shared scratch objects for the main thread, so frequent calls allocate nothing; a user must
	/// be done with one before anything else may take it.
	/// </summary>
	public static class TempObject
	{
		private static MaterialPropertyBlock materialPropertyBlock;
		private static RaycastHit[] raycastHitBuffer = new RaycastHit[0];

		public static readonly Vector3[] FourCorners = new Vector3[4];
		public static readonly Vector3[] FourCorners2 = new Vector3[4];
		public static readonly WaitForFixedUpdate WaitForFixedUpdate = new WaitForFixedUpdate();

		/// <summary>
		/// An emptied property block.
		/// </summary>
		public static MaterialPropertyBlock MaterialPropertyBlock
		{
			get
			{
				if (materialPropertyBlock == null)
				{
					materialPropertyBlock = new MaterialPropertyBlock();
				}
				materialPropertyBlock.Clear();
				return materialPropertyBlock;
			}
		}

		/// <summary>
		/// A buffer of at least size hits.
		/// </summary>
		public static RaycastHit[] GetRaycastHitBuffer(int size)
		{
			if (raycastHitBuffer.Length < size)
			{
				raycastHitBuffer = new RaycastHit[size];
			}
			return raycastHitBuffer;
		}
	}
}
