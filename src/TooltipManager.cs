/*
 * Shows at most one tooltip for each GameObject and style pair, with the state for each pair kept
 * in a dictionary of nodes. The static methods forward to the scene singleton and do nothing when
 * it does not exist. A show call either refreshes a tooltip that already exists or starts a
 * coroutine that waits, instantiates the template, applies the caller's setValues callback and
 * bias, and fades the tooltip in. Hiding removes the entries, fades live tooltips out and destroys
 * them when the fade ends, and stops any pending coroutines. Whenever setValues returns false, the
 * tooltip is destroyed and its entry is dropped.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace BrisaTec.Ccg
{
	[SuppressMessage("ReSharper", "StaticMemberInGenericType")]
	public class TooltipManager<T>
		: SceneSingleton<TooltipManager<T>>
		where T : MonoBehaviour, ITooltip
	{
		/// <summary>
		/// Seconds to wait before creating a tooltip when a show call passes a negative delay,
		/// including the default of -1.
		/// </summary>
		public float TooltipDelay = 0.3f;
		public Canvas DefaultCanvas;
		public RectTransform DefaultCanvasContent;

		/// <summary>
		/// ShowTooltipEx and UpdateTooltip parent tooltips here when the root object is on the
		/// Layers.AboveOverlay layer.
		/// </summary>
		public Canvas AboveOverlayCanvas;
		public RectTransform AboveOverlayCanvasContent;

		/// <summary>
		/// Inset from the canvas edges, read through GetMargins by GetCanvasCoordinates.
		/// </summary>
		public RectOffset Margins;
		public T TooltipPrefab;

		/// <summary>
		/// State for one key: either a pending creation coroutine or a live tooltip. Bias and
		/// SetValues are stored here so the latest values are applied when the tooltip is created
		/// or refreshed.
		/// </summary>
		private class Node
		{
			public IEnumerator CreateDelayedCoroutine;
			public T Tooltip;
			public Vector3 Bias;
			public Func<T, bool> SetValues;
		}

		/// <summary>
		/// Dictionary key. Dictionary uses the IEquatable Equals below, so the same object with a
		/// different style is a separate tooltip.
		/// </summary>
		private struct Key
			: IEquatable<Key>
		{
			public GameObject gameObject;
			public string style;

			public Key(GameObject gameObject, string style = null)
			{
				this.gameObject = gameObject;
				this.style = style;
			}

			public override int GetHashCode()
			{
				// Null parts contribute 0, so a key with neither an object nor a style hashes to
				// 0.
				return (gameObject != null ? gameObject.GetHashCode() : 0) ^ (style != null ? style.GetHashCode() : 0);
			}

			public bool Equals(Key other)
			{
				return gameObject == other.gameObject && style == other.style;
			}
		}

		/// <summary>
		/// An entry exists from the first show call until it is hidden, cleared or rejected by
		/// setValues. IsTooltipVisible only checks for this entry.
		/// </summary>
		private Dictionary<Key, Node> lookup = new Dictionary<Key, Node>();
		public Camera DefaultCamera => DefaultCanvas ? DefaultCanvas.worldCamera : null;
		public Camera AboveOverlayCamera => AboveOverlayCanvas ? AboveOverlayCanvas.worldCamera : null;

		private CardTooltipCollection cardTooltipTemplate { set; get; }

		protected void Start()
		{
			XDebug.Verify(DefaultCanvas != null && DefaultCanvas.worldCamera != null && DefaultCanvasContent != null);
			XDebug.Verify(AboveOverlayCanvas != null && AboveOverlayCanvas.worldCamera != null && AboveOverlayCanvasContent != null);
		}

		public static void Clear()
		{
			if (IsInstantiated)
			{
				Instance.clearAll();
			}
		}

		public static RectOffset GetMargins()
		{
			// Falls back to 10 on every side when no instance exists.
			return IsInstantiated ? Instance.Margins : new RectOffset(10, 10, 10, 10);
		}

		/// <summary>
		/// Uses TooltipPrefab with a null style and a null parent, so the created tooltip is
		/// parented under rootObject itself.
		/// </summary>
		public static void ShowTooltip(GameObject rootObject, Vector3 bias, Func<T, bool> setValues)
		{
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				Instance.showTooltip(rootObject, null, bias, setValues);
			}
		}

		/// <summary>
		/// A null style gives the same key as the overload above, so a tooltip pending or shown
		/// through one also blocks creation through the other.
		/// </summary>
		public static void ShowTooltip(GameObject rootObject, Vector3 bias, T tooltip, Func<T, bool> setValues = null)
		{
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				Instance.showTooltip(rootObject, null, bias, tooltip, null, setValues);
			}
		}

		public static void ShowTooltip(GameObject rootObject, Vector3 bias, T tooltip, string style, Func<T, bool> setValues = null)
		{
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				Instance.showTooltip(rootObject, null, bias, tooltip, style, setValues);
			}
		}

		/// <summary>
		/// Parents the tooltip to one of the canvas contents instead of the root object. A negative
		/// delay means TooltipDelay.
		/// </summary>
		public static void ShowTooltipEx(GameObject rootObject, Vector3 bias, T tooltip, string style, float delay = -1, Func<T, bool> setValues = null)
		{
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				TooltipManager<T> instance = Instance;
				Transform parent;
				// If the root is on the overlay layer but that content is unassigned, the check
				// fails and the default content is used.
				if (rootObject.layer == Layers.AboveOverlay && XDebug.Verify(instance.AboveOverlayCanvasContent != null))
				{
					parent = instance.AboveOverlayCanvasContent;
				}
				else
				{
					parent = instance.DefaultCanvasContent;
				}
				instance.showTooltip(rootObject, parent, bias, tooltip, style, setValues, delay);
			}
		}

		/// <summary>
		/// Only changes a tooltip that already exists. A pending or absent tooltip is left alone,
		/// and a tooltip is reparented when the root has changed layer.
		/// </summary>
		public static void UpdateTooltip(GameObject rootObject, Vector3 bias, string style, Func<T, bool> setValues = null)
		{
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				TooltipManager<T> instance = Instance;
				Transform parent;
				if (rootObject.layer == Layers.AboveOverlay && XDebug.Verify(instance.AboveOverlayCanvasContent != null))
				{
					parent = instance.AboveOverlayCanvasContent;
				}
				else
				{
					parent = instance.DefaultCanvasContent;
				}
				instance.updateTooltip(rootObject, parent, bias, style, setValues);
			}
		}

		public static bool IsTooltipVisible(GameObject rootObject, string style = null)
		{
			if (!IsInstantiated)
			{
				return false;
			}
			// Also true while a tooltip is still waiting out its delay.
			return Instance.isTooltipVisible(rootObject, style);
		}

		public static void HideTooltip(GameObject rootObject)
		{
			if (!IsInstantiated)
			{
				return;
			}
			Instance.hideTooltips(rootObject);
		}

		public static void HideAll()
		{
			if (!IsInstantiated)
			{
				return;
			}
			// A null root matches every entry.
			Instance.hideTooltips((GameObject)null);
		}

		public static void HideAll(Func<T, bool> predicate)
		{
			if (!IsInstantiated)
			{
				return;
			}
			Instance.hideTooltips(predicate);
		}

		public static void HideAll(string style)
		{
			if (!IsInstantiated)
			{
				return;
			}
			Instance.hideTooltips(style);
		}

		private void showTooltip(GameObject rootObject, Transform parent, Vector3 bias, Func<T, bool> setValues, float delay = -1)
		{
			// Bias and callback are overwritten even while creation is pending, so the coroutine
			// applies the most recent ones.
			var key = new Key(rootObject);
			Node node = lookup.GetOrAdd(key);
			node.Bias = bias;
			node.SetValues = setValues;
			if (delay < 0)
			{
				delay = TooltipDelay;
			}
			if (node.Tooltip != null)
			{
				bool destroy = !setTooltipValues(node);
				if (destroy)
				{
					lookup.Remove(key);
					destroyTooltip(node);
					return;
				}
				node.Tooltip.FadeIn();
				return;
			}
			// The timer is not restarted. With a 0.3 s delay, calls at 0 s and 0.2 s create the
			// tooltip at 0.3 s.
			if (node.CreateDelayedCoroutine != null)
			{
				return;
			}
			node.CreateDelayedCoroutine = tooltipCreateDelayed(rootObject, parent, TooltipPrefab, delay);
			StartCoroutine(node.CreateDelayedCoroutine);
		}

		private void showTooltip(GameObject rootObject, Transform parent, Vector3 bias, T template, string style, Func<T, bool> setValues, float delay = -1)
		{
			if (!XDebug.Verify(rootObject != null && template != null))
			{
				return;
			}
			var key = new Key(rootObject, style);
			Node node = lookup.GetOrAdd(key);
			node.Bias = bias;
			node.SetValues = setValues;
			if (delay < 0)
			{
				delay = TooltipDelay;
			}
			if (node.Tooltip != null)
			{
				bool destroy = !setTooltipValues(node);
				if (destroy)
				{
					lookup.Remove(key);
					destroyTooltip(node);
					return;
				}
				node.Tooltip.FadeIn();
				return;
			}
			if (node.CreateDelayedCoroutine != null)
			{
				return;
			}
			node.CreateDelayedCoroutine = tooltipCreateDelayed(rootObject, parent, template, delay, style);
			StartCoroutine(node.CreateDelayedCoroutine);
		}

		/// <summary>
		/// Returns false when there is no entry, the tooltip is not created yet, or setValues
		/// rejected it.
		/// </summary>
		private bool updateTooltip(GameObject rootObject, Transform parent, Vector3 bias, string style, Func<T, bool> setValues)
		{
			if (!XDebug.Verify(rootObject != null))
			{
				return false;
			}
			var key = new Key(rootObject, style);
			if (!lookup.TryGetValue(key, out Node node))
			{
				return false;
			}
			if (node.Tooltip == null)
			{
				return false;
			}

			node.Bias = bias;
			node.SetValues = setValues;
			if (node.Tooltip.transform.parent != parent)
			{
				node.Tooltip.transform.SetParent(parent);
			}
			bool destroy = !setTooltipValues(node);
			if (destroy)
			{
				lookup.Remove(key);
				destroyTooltip(node);
				return false;
			}

			return true;
		}

		/// <summary>
		/// SetValues runs before SetBias. The bias is still applied when the callback rejects the
		/// tooltip, just before it is destroyed.
		/// </summary>
		private static bool setTooltipValues(Node node)
		{
			bool keep = true;
			if (node.SetValues != null)
			{
				keep = node.SetValues(node.Tooltip);
			}
			node.Tooltip.SetBias(node.Bias);
			return keep;
		}

		/// <summary>
		/// Creates the tooltip once the delay ends. Hiding can remove the entry during the wait, so
		/// the key is looked up again afterwards and nothing is created if it is gone.
		/// </summary>
		private IEnumerator tooltipCreateDelayed(GameObject rootObject, Transform parent, T prefab, float delay, string style = null)
		{
			if (!XDebug.Verify(prefab != null))
			{
				yield break;
			}
			yield return new WaitForSeconds(delay);

			var key = new Key(rootObject, style);
			if (lookup.ContainsKey(key))
			{
				Node node = lookup[key];
				if (node.Tooltip == null)
				{
					// Cleared first so that a later show call on this node refreshes the tooltip
					// instead of returning early.
					node.CreateDelayedCoroutine = null;
					if (parent == null)
					{
						parent = rootObject.transform;
					}
					node.Tooltip = Instantiate(prefab, parent, false);
					// Activated explicitly in case the template itself is inactive.
					node.Tooltip.gameObject.SetActive(true);
					bool destroy = !setTooltipValues(node);
					if (destroy)
					{
						lookup.Remove(key);
						destroyTooltip(node);
						yield break;
					}
					// When a fade to off completes, the tooltip is destroyed. A tooltip that fades
					// out by itself leaves its entry behind with no tooltip and no coroutine, so
					// the next show call starts a new coroutine.
					node.Tooltip.OnFade = (isOn) => { onTooltipFade(isOn, node); };
					node.Tooltip.FadeIn();
				}
			}
		}

		private static void destroyTooltip(Node node)
		{
			if (node != null && node.Tooltip != null)
			{
				node.Tooltip.Destroy();
				// Cleared so later null checks treat the node as having no tooltip.
				node.Tooltip = null;
			}
		}

		private void onTooltipFade(bool isOn, Node node)
		{
			if (!isOn)
			{
				destroyTooltip(node);
			}
		}

		private bool isTooltipVisible(GameObject rootObject, string style)
		{
			var key = new Key(rootObject, style);
			return lookup.ContainsKey(key);
		}

		private void hideTooltips(GameObject rootObject)
		{
			// Matches are collected first because removing from a Dictionary while enumerating it
			// throws. Entries whose object is destroyed or not in the scene are swept as well.
			List<KeyValuePair<Key, Node>> toRemove = null;
			foreach (KeyValuePair<Key, Node> pair in lookup)
			{
				if (rootObject == null || pair.Key.gameObject == null || !pair.Key.gameObject.ExistsInScene() || pair.Key.gameObject == rootObject)
				{
					XList.GetAndCreateIfNull(ref toRemove).Add(pair);
				}
			}
			hideTooltips(toRemove);
		}

		private void hideTooltips(string style)
		{
			List<KeyValuePair<Key, Node>> toRemove = null;
			foreach (KeyValuePair<Key, Node> pair in lookup)
			{
				// Matches equal styles. A null style on an entry only matches a null argument,
				// which matches everything.
				if (style == null || pair.Key.gameObject == null || !pair.Key.gameObject.ExistsInScene() || string.Compare(pair.Key.style, style) == 0)
				{
					XList.GetAndCreateIfNull(ref toRemove).Add(pair);
				}
			}
			hideTooltips(toRemove);
		}

		private void hideTooltips(Func<T, bool> predicate)
		{
			List<KeyValuePair<Key, Node>> toRemove = null;
			foreach (KeyValuePair<Key, Node> pair in lookup)
			{
				// Pending entries pass a null Tooltip to the predicate.
				if (predicate == null || pair.Key.gameObject == null || !pair.Key.gameObject.ExistsInScene() || predicate(pair.Value.Tooltip))
				{
					XList.GetAndCreateIfNull(ref toRemove).Add(pair);
				}
			}
			hideTooltips(toRemove);
		}

		/// <summary>
		/// Entries leave the dictionary at once, but a live tooltip is destroyed only when its fade
		/// out completes. A pending entry has its coroutine stopped instead.
		/// </summary>
		private void hideTooltips(List<KeyValuePair<Key, Node>> toRemove)
		{
			if (toRemove != null)
			{
				foreach (KeyValuePair<Key, Node> remove in toRemove)
				{
					lookup.Remove(remove.Key);
					if (remove.Value != null)
					{
						Node node = remove.Value;
						if (node.Tooltip != null)
						{
							node.Tooltip.OnFade = (isOn) => { onTooltipFade(isOn, node); };
							node.Tooltip.FadeOut();
						}
						else if (node.CreateDelayedCoroutine != null)
						{
							StopCoroutine(node.CreateDelayedCoroutine);
							node.CreateDelayedCoroutine = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// Destroys tooltips immediately with no fade, then empties the dictionary after the loop
		/// so it is not modified during enumeration.
		/// </summary>
		private void clearAll()
		{
			foreach (KeyValuePair<Key, Node> pair in lookup)
			{
				if (pair.Value != null)
				{
					Node node = pair.Value;
					if (node != null)
					{
						if (node.CreateDelayedCoroutine != null)
						{
							StopCoroutine(node.CreateDelayedCoroutine);
							node.CreateDelayedCoroutine = null;
						}
						destroyTooltip(node);
					}
				}
			}
			lookup.Clear();
		}

		/// <summary>
		/// Creates the template lazily and caches it. It is made invisible and non-interactive, and
		/// is placed one content width along x from the content's origin.
		/// </summary>
		public CardTooltipCollection GetOrCreateCardTooltipCollectionTemplate()
		{
			if (cardTooltipTemplate != null)
			{
				return cardTooltipTemplate;
			}
			if (!XDebug.Verify(GameDatabase.Instance.prefabs.CardTooltipCollection != null && DefaultCanvasContent))
			{
				return null;
			}
			cardTooltipTemplate = Instantiate(GameDatabase.Instance.prefabs.CardTooltipCollection, DefaultCanvasContent);
			if (XDebug.Verify(cardTooltipTemplate.CanvasGroup != null))
			{
				cardTooltipTemplate.CanvasGroup.alpha = 0.0f;
				cardTooltipTemplate.CanvasGroup.blocksRaycasts = false;
				cardTooltipTemplate.CanvasGroup.interactable = false;
				var rectTransform = cardTooltipTemplate.GetComponent<RectTransform>();
				if (XDebug.Verify(rectTransform != null))
				{
					rectTransform.localPosition = new Vector2(DefaultCanvasContent.rect.width, 0.0f);
				}
			}
			return cardTooltipTemplate;
		}

		/// <summary>
		/// Returns the margin-inset corners relative to the centre of the default content. For a
		/// 1920×1080 rect with 10 on each side: TR (950, 530), BL (-950, -530), width 1900, height
		/// 1060.
		/// </summary>
		public bool GetCanvasCoordinates( out Vector2 canvasTR, out Vector2 canvasBL, out float canvasWidth, out float canvasHeight ) {
			canvasTR = canvasBL = Vector2.zero;
			canvasWidth = canvasHeight = 0.0f;
			RectTransform root = DefaultCanvasContent;
			if ( !XDebug.Verify(root != null) ) {
				return false;
			}

			RectOffset margins = GetMargins( );
			canvasTR = new Vector2( root.rect.width / 2.0f - margins.right, root.rect.height / 2.0f - margins.top );
			canvasBL = new Vector2(-root.rect.width / 2.0f + margins.left, -root.rect.height / 2.0f + margins.bottom );
			canvasWidth = XMath.Max( (canvasTR.x - canvasBL.x), 0.0f );
			canvasHeight = XMath.Max( (canvasTR.y - canvasBL.y), 0.0f );

			//it is possible that the canvas isn't sized yet
			if ( !XDebug.Verify(canvasWidth > 100.0f && canvasHeight > 100.0f ) ) {
				return false;
			}
			return true;
		}

	}
}
