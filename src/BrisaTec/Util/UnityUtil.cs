using UnityEngine;

namespace BrisaTec.Util
{
	public static class UnityUtil
	{
		/// <summary>
		/// Names an object for log messages: its type and hierarchy path.
		/// </summary>
		public static string Desc(Component component)
		{
			if (component == null)
			{
				return "null";
			}
			return string.Format("{0} ({1})", component.GetType().Name, component.gameObject.HierarchyPath());
		}
	}
}
