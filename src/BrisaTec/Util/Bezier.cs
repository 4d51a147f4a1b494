using UnityEngine;

namespace BrisaTec.Util
{
	public static class Bezier
	{
		/// <summary>
		/// The point at t (0 to 1) of the cubic Bezier curve from p0 to p3 with control points p1, p2.
		/// </summary>
		public static Vector3 Bezier3(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
		{
			float u = 1f - t;
			return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
		}
	}
}
