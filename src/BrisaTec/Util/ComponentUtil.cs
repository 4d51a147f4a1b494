using UnityEngine;

namespace BrisaTec.Util
{
	public static class ComponentUtil
	{
		/// <summary>
		/// Sets the component's game object active, when there is one.
		/// </summary>
		public static void SetActiveIfNotNull(this Component component, bool active)
		{
			if (component != null)
			{
				component.gameObject.SetActive(active);
			}
		}
	}
}
