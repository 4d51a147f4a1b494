/*
 * Scroll view that lays a CardWheel's cards along a horizontal strip and bends cards past the
 * visible edges back along a quarter-circle arc. Init links the wheel and subscribes to scroll
 * changes. Each scroll, or a Rearrange call, animates every card that isn't zoom-locked to the
 * pose GetCardPosition derives from its index and the normalized scroll position. Layout settings
 * come from the CardWheel, with fixed defaults when none is set.
 */
using System.Collections.Generic;
using UnityEngine;
using UI = UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CardWheelScroll : UI.ScrollRect
	{
		public CardWheel CardWheel;

		public float		Interval	{get { return (CardWheel != null) ? CardWheel.Interval : 100f; }}
		public Vector3		CardScale	{get { return (CardWheel != null) ? CardWheel.CardScale : Vector3.one; }}
		public float		Side		{get { return (CardWheel != null) ? CardWheel.Side : 1f; }}
		public float		RMult		{get { return (CardWheel != null) ? CardWheel.RMult : 1f; }}
		public float		XSplay		{get { return (CardWheel != null) ? CardWheel.XSplay : 1f; }}
		public float		ZSplay		{get { return (CardWheel != null) ? CardWheel.ZSplay : 1f; }}

		public List<Card>	Cards
		{
			get
			{
				if (!XDebug.Verify(CardWheel != null && CardWheel.cards != null))
				{
					return null;
				}

				return CardWheel.cards;
			}
		}

		public int	Count
		{
			get
			{
				if (!XDebug.Verify(CardWheel != null && CardWheel.cards != null))
				{
					return 0;
				}

				return CardWheel.cards.Count;
			}
		}

		internal void Init(CardWheel cardWheel)
		{
			CardWheel = cardWheel;
			onValueChanged.AddListener(onScroll);
		}

		public void SetSize()
		{
			if (XDebug.Verify(content != null) && CardWheel != null)
			{
				float viewportWidth = (viewport != null) ? viewport.rect.width : 0f;
				// Example: 10 cards at interval 100 give 1000; in an 800-wide viewport that
				// exceeds it, so half the viewport is added for 1400.
				float wheelWidth = Count * Interval;
				if (wheelWidth > viewportWidth)
				{
					wheelWidth += viewportWidth * 0.5f;
				}

				content.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Horizontal, wheelWidth);
			}
		}

		void onScroll(Vector2 scrollDelta)
		{
			onScroll(scrollDelta, false);
		}

		internal void RepositionCard(Card card, int index, float animationTime, bool isInitialAnimation, System.Action action)
		{
			// The returned flag is applied only once the move finishes: cards clamped at the arc's
			// end get their face disabled.
			bool visible = GetCardPosition(index, out Vector3 pos, out Quaternion rot, out Vector3 sca);
			card.SetActive(true, true);

			if (isInitialAnimation)
			{
				card.BeginAnimating();
			}

			AnimPath.Animate(card.gameObject, pos, rot, animationTime, delegate {
				card.IsFaceDisabled = !visible;
				card.UpdateFaceActive();

				if (action != null)
				{
					action();
				}
			}, AnimPath.PathFlags.Default);
		}

		public void Rearrange()
		{
			if (CardWheel != null && CardWheel.cards != null)
			{
				onScroll(Vector2.zero);
			}
		}

		protected void onScroll(Vector2 scrollDelta, bool immediate)
		{
			if (!XDebug.Verify(CardWheel != null && CardWheel.cards != null))
			{
				return;
			}

			// An active wheel uses the rearrange duration; otherwise the longer-named animate-in
			// time is used.
			float animateTime = CardWheel.Active ? CardWheel.RearrangeTime : CardWheel.AnimateInTime;

			for (int c = 0; c < CardWheel.cards.Count; ++c)
			{
				Card card = CardWheel.cards[c];

				if (card != null && !card.ZoomLocked)
				{
					RepositionCard(card, c, animateTime, false, null);
				}
			}
		}

		public bool GetCardPosition(int index, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			//	Account for differences between the intervals on the defined contents and the minimum by centering
			float wheelPadding;
			int cardWheelCount = Count;
			// The wheel is at least as wide as the content rect, so a content sized by SetSize
			// dominates.
			float wheelWidth = XMath.Max(Interval * cardWheelCount, content.rect.width);

			float viewWidth = viewport.rect.width;
			float viewHalfWidth = viewWidth * 0.5f;
			// Scroll shift of the wheel: with wheel 1400 and view 800, position 0 gives -300, 0.5
			// gives 0 and 1 gives +300.
			float wheelOffset = XMath.Max((wheelWidth - viewWidth), 0f) * (horizontalNormalizedPosition - 0.5f);

			//	Figure out how many pixels we want to "gut" between each card
			wheelPadding = XMath.Min(Interval * Side, viewWidth / 4f);
			if (wheelWidth <= viewWidth)
			{
				// When the wheel fits in the view, every card already lies between the markers, so
				// the arc branches and their division by padding are not reached.
				wheelPadding = 0f;
			}

			//	Compute useful markers that follow the wheel
			float markLeft = wheelOffset - viewHalfWidth + wheelPadding;
			float markMid = 0f;
			float markRigh = wheelOffset + viewHalfWidth - wheelPadding;

			//	Get linear position
			float markPos = Interval * (index - (cardWheelCount - 1) * 0.5f);

			//	Get half-ring position for each marker
			bool useCardRotation = true;
			if (markPos < markLeft - 2f)
			{
				//	We're off the left side
				//	Guide midpoint of arc
				float theta = ((markLeft - markPos) * RMult) / wheelPadding;
				if (theta > Mathf.PI / 2.0f)
				{
					//	clamp rotation
					theta = Mathf.PI / 2.0f;
					useCardRotation = false;
				}
				markPos = markLeft - wheelPadding * Mathf.Sin(theta) * XSplay;
				markMid = wheelPadding * Mathf.Sin(theta) * ZSplay;
			}
			else if (markPos > markRigh + 2f)
			{
				//	We're off the right side
				//	Guide midpoint of arc
				float theta = ((markPos - markRigh) * RMult) / wheelPadding;
				if (theta > Mathf.PI / 2.0f)
				{
					//	clamp rotation
					theta = Mathf.PI / 2.0f;
					useCardRotation = false;
				}
				markPos = markRigh + wheelPadding * Mathf.Sin(theta) * XSplay;
				markMid = wheelPadding * Mathf.Sin(theta) * ZSplay;
			}

			// Position is computed in content space and converted to world space; scale is always
			// CardScale and rotation is the scroll's own.
			pos = content.TransformPoint(new Vector3(markPos, 0f, markMid));
			sca = CardScale;
			rot = transform.rotation;

			return useCardRotation;
		}
	}
}
