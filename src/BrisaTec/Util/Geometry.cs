using BrisaTec.Ccg;
using UnityEngine;

namespace BrisaTec.Util
{
	/// <summary>
	/// Rectangles, rect transforms and camera projections.
	/// </summary>
	public static class Geometry
	{
		private static readonly Vector3[] worldCorners = new Vector3[4];

		/// <summary>
		/// A point given in the local space of from, as a local point of to.
		/// </summary>
		public static Vector2 TransformPoint(RectTransform from, Camera camera, Vector2 localPoint, RectTransform to)
		{
			Vector3 world = from.TransformPoint(localPoint);
			Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, world);
			Vector2 result;
			if (RectTransformUtility.ScreenPointToLocalPointInRectangle(to, screen, camera, out result))
			{
				return result;
			}
			return to.InverseTransformPoint(world);
		}

		public static Margin Scale(Margin margin, float scale)
		{
			return new Margin(margin.Left * scale, margin.Right * scale, margin.Top * scale, margin.Bottom * scale);
		}

		/// <summary>
		/// inner lies wholly inside outer.
		/// </summary>
		public static bool Contains(Rect outer, Rect inner)
		{
			return inner.xMin >= outer.xMin && inner.xMax <= outer.xMax && inner.yMin >= outer.yMin && inner.yMax <= outer.yMax;
		}

		/// <summary>
		/// The screen rectangle a rect transform of a screen space canvas covers.
		/// </summary>
		public static Rect RectTransformToScreenSpace(RectTransform transform)
		{
			transform.GetWorldCorners(worldCorners);
			return new Rect(worldCorners[0].x, worldCorners[0].y, worldCorners[2].x - worldCorners[0].x, worldCorners[2].y - worldCorners[0].y);
		}

		/// <summary>
		/// The four corners of the rect transform in screen coordinates (bottom left, top left,
		/// top right, bottom right); a null camera is for an overlay canvas.
		/// </summary>
		public static void GetScreenCorners(this RectTransform transform, Camera camera, Vector3[] corners)
		{
			transform.GetWorldCorners(corners);
			if (camera == null)
			{
				return;
			}
			for (int i = 0; i < 4; i++)
			{
				corners[i] = camera.WorldToScreenPoint(corners[i]);
			}
		}

		/// <summary>
		/// The point where the line from the camera through position meets the plane facing the
		/// camera at distance in front of it.
		/// </summary>
		public static Vector3 ProjectToCameraPlane(this Camera camera, Vector3 position, float distance)
		{
			Vector3 origin = camera.transform.position;
			Vector3 forward = camera.transform.forward;
			Vector3 direction = position - origin;
			float depth = Vector3.Dot(direction, forward);
			if (Mathf.Approximately(depth, 0f))
			{
				return origin + forward * distance;
			}
			return origin + direction * (distance / depth);
		}

		/// <summary>
		/// The rotation has finite components and a non-zero length (a NaN angle gives neither).
		/// </summary>
		public static bool IsValid(this Quaternion rotation)
		{
			float lengthSquared = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
			return float.IsFinite(lengthSquared) && lengthSquared > 0f;
		}
	}
}
