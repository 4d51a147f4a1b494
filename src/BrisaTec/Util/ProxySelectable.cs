using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// Sits on a proxy so that navigation can point at it before its instance exists; selecting it
	/// selects the widget of the instance instead.
	/// </summary>
	public class ProxySelectable<T> : Selectable where T : Selectable {
		public T Target {
			get { return ProxySelectable.FindTarget(this) as T; }
		}

		public override void OnSelect(BaseEventData eventData) {
			base.OnSelect(eventData);
			T target = Target;
			if (target != null && EventSystem.current != null)
				EventSystem.current.SetSelectedGameObject(target.gameObject, eventData);
		}
	}

	public static class ProxySelectable {
		/// <summary>
		/// The widget of the proxy's instance: the first Selectable below the proxy that is not a
		/// proxy selectable itself.
		/// </summary>
		public static Selectable FindTarget(Component proxy) {
			if (proxy == null)
				return null;
			foreach (Selectable selectable in proxy.GetComponentsInChildren<Selectable>(true)) {
				if (!isProxySelectable(selectable))
					return selectable;
			}
			return null;
		}

		/// <summary>
		/// Points the instance's navigation down/right at next and up/left at previous; a proxy
		/// selectable stands for its own instance's widget.
		/// </summary>
		public static void UpdateNavigation(Component proxy, Selectable next, Selectable previous) {
			Selectable target = FindTarget(proxy);
			if (target == null)
				return;
			next = resolve(next);
			previous = resolve(previous);
			Navigation navigation = target.navigation;
			navigation.mode = Navigation.Mode.Explicit;
			navigation.selectOnDown = next;
			navigation.selectOnRight = next;
			navigation.selectOnUp = previous;
			navigation.selectOnLeft = previous;
			target.navigation = navigation;
		}

		static Selectable resolve(Selectable selectable) {
			if (selectable != null && isProxySelectable(selectable))
				return FindTarget(selectable) ?? selectable;
			return selectable;
		}

		static bool isProxySelectable(Selectable selectable) {
			for (System.Type type = selectable.GetType(); type != null; type = type.BaseType) {
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ProxySelectable<>))
					return true;
			}
			return false;
		}
	}
}
