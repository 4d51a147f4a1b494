/*
 * Builds a horizontally scrolling schedule of Period days starting today and keeps its header and
 * scroll buttons in step with the scroll position. Awake runs init once. init wires the scroll
 * buttons, gives both side buttons the same fixed width and sizes the content to fit them plus
 * every day. It then splits the period into the rest of this month and the next month, and creates
 * a subtitle and two track cells per day. OnScroll repositions the month labels and toggles the
 * buttons. Button clicks push velocity into the ScrollRect.
 */
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace BrisaTec.Ccg
{
	public class TournamentSchedulePanel : XBandPanel<TournamentSchedulePanel>
	{
		public ScrollRect ScrollRect;
		public LerpToggleBase ScrollLeftButtonLerpToggle;
		public LerpToggleBase ScrollRightButtonLerpToggle;
		public RectTransform ButtonLeft;
		public RectTransform ButtonRight;
		public LayoutElement MonthYear1;
		public LayoutElement MonthYear2;
		public TMP_Text MonthYearText1;
		public TMP_Text MonthYearText2;
		public HorizontalLayoutGroup SubTitle;
		public HorizontalLayoutGroup TrackA;
		public HorizontalLayoutGroup TrackB;
		public GameObject DaySubTitlePrefab;
		public GameObject DayPrefab;
		public TournamentScheduleEvent EventPrefab;

		/// <summary>
		/// Distance in pixels the content must pass an edge before that edge's scroll button is
		/// shown.
		/// </summary>
		public float ScrollButtonFadeThreshold = 30f;
		public float PageScrollVelocity = 2000f;
		public float MaxPageScrollVelocity = 10000f;
		public float DayWidth = 200f;

		/// <summary>
		/// Number of days shown; the content width, the month split and the day loop all use it.
		/// </summary>
		public const int Period = 30;

		protected RectTransform Content
		{
			get
			{
				return ScrollRect.content;
			}
		}

		/// <summary>
		/// Taken from the left button's preferredWidth in init; both buttons are locked to it.
		/// </summary>
		protected float ButtonLeftRightWidth { get; set; }
		protected int Month1Days { get; set; }
		protected int Month2Days { get; set; }
		protected float Month1Width { get; set; }
		protected float Month2Width { get; set; }

		protected override void Awake()
		{
			base.Awake();

			init();
		}

		protected void init()
		{
			// Set up scroll buttons.
			if (XDebug.Verify(ScrollLeftButtonLerpToggle != null && ScrollRightButtonLerpToggle != null))
			{
				// Hook up button presses.
				var buttonLeft = ScrollLeftButtonLerpToggle.GetComponentInChildren<Button>();
				var buttonRight = ScrollRightButtonLerpToggle.GetComponentInChildren<Button>();
				if (XDebug.Verify(buttonLeft != null && buttonRight != null))
				{
					// Clearing first keeps a repeated init from adding a second handler.
					buttonLeft.onClick.RemoveAllListeners();
					// Positive x velocity moves the content right and shows earlier days, so left
					// passes +1 and right passes -1.
					buttonLeft.onClick.AddListener(() => { onClickScrollButton(1.0f); });
					buttonRight.onClick.RemoveAllListeners();
					buttonRight.onClick.AddListener(() => { onClickScrollButton(-1.0f); });
				}
			}

			if (XDebug.Verify(ButtonLeft != null && ButtonRight != null))
			{
				var layoutElement = ButtonLeft.GetComponent<LayoutElement>();
				if (XDebug.Verify(layoutElement != null))
				{
					ButtonLeftRightWidth = layoutElement.preferredWidth;

					layoutElement.minWidth = ButtonLeftRightWidth;
					layoutElement.flexibleWidth = 0;
				}

				layoutElement = ButtonRight.GetComponent<LayoutElement>();
				if (XDebug.Verify(layoutElement != null))
				{
					layoutElement.preferredWidth = ButtonLeftRightWidth;
					layoutElement.minWidth = ButtonLeftRightWidth;
					layoutElement.flexibleWidth = 0;
				}
			}

			if (XDebug.Verify(ScrollRect != null && ScrollRect.viewport != null && ScrollRect.content != null))
			{
				// E.g. 100-wide buttons and DayWidth 200 give 100*2 + 30*200 = 6200.
				ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ButtonLeftRightWidth * 2 + Period * DayWidth);
			}

			var date = DateTime.Now;

			if (XDebug.Verify(MonthYear1 != null && MonthYear2 != null))
			{
				// Days from today to the month's end, inclusive: the 20th of a 31-day month gives
				// 31-20+1 = 12.
				Month1Days = DateTime.DaysInMonth(date.Year, date.Month) - date.Day + 1;
				MonthYear1.minWidth = MonthYear1.preferredWidth = Month1Width = Month1Days * DayWidth;
				if (XDebug.Verify(MonthYearText1 != null))
				{
					MonthYearText1.text = date.ToString("MMMM yyyy");
				}

				// With 12 days, the second month gets 30-12 = 18 days. On the 1st of a 31-day
				// month Month1Days is 31, so the second label is hidden.
				if (Month1Days < Period)
				{
					MonoBehaviourUtil.SetGameObjectActive(MonthYear2, true);
					Month2Days = Period - Month1Days;
					MonthYear2.minWidth = MonthYear2.preferredWidth = Month2Width = Month2Days * DayWidth;
					if (XDebug.Verify(MonthYearText2 != null))
					{
						MonthYearText2.text = date.AddDays(Period).ToString("MMMM yyyy");
					}
				}
				else
				{
					Month2Days = 0;
					Month2Width = 0;
					MonoBehaviourUtil.SetGameObjectActive(MonthYear2, false);
				}
			}

			if (XDebug.Verify(SubTitle != null && DaySubTitlePrefab != null && TrackA != null && TrackB != null && DayPrefab != null))
			{
				for (var i = 0;i < Period;i++)
				{
					var text = Instantiate(DaySubTitlePrefab, SubTitle.transform).GetComponentInChildren<TMP_Text>();
					if (XDebug.Verify(text != null))
					{
						// Abbreviated weekday and day number, formatted with the current culture.
						text.text = date.ToString("ddd d");
					}

					Instantiate(DayPrefab, TrackA.transform);
					Instantiate(DayPrefab, TrackB.transform);
					
					date = date.AddDays(1);
				}

				if (XDebug.Verify(EventPrefab != null))
				{
					var rect = Instantiate(EventPrefab, TrackA.transform).GetComponent<RectTransform>();
					if (XDebug.Verify(rect != null))
					{
						rect.localPosition = new Vector2(400, 0);
					}

					rect = Instantiate(EventPrefab, TrackB.transform).GetComponent<RectTransform>();
					if (XDebug.Verify(rect != null))
					{
						rect.localPosition = new Vector2(500, 0);
					}
				}
			}
		}

		public virtual void OnScroll(Vector2 delta)
		{
			updateScrollButtonVisibility();
			positionMonthYearText();
		}

		private void positionMonthYearText()
		{
			if (!XDebug.Verify(ScrollRect != null && ScrollRect.viewport != null && ScrollRect.content != null))
			{
				return;
			}

			// Before layout the viewport can be zero wide, so nothing can be placed yet.
			if (ScrollRect.viewport.rect.width <= 0)
			{
				return;
			}

			// Content x where the first month starts; the left button's width counts only while
			// that button is active.
			var left1 = ButtonLeft != null && ButtonLeft.gameObject.activeSelf ? ButtonLeftRightWidth : 0;

			var x = positionMonthYearText(left1, left1 + Month1Width);
			if (XDebug.Verify(MonthYearText1 != null))
			{
				// x is in content coordinates; subtracting the month's centre gives the label's
				// shift from that centre.
				MonthYearText1.transform.localPosition = new Vector2(x - (left1 + Month1Width / 2), MonthYearText1.transform.localPosition.y);
			}

			// Second month runs from the first month's end; when it is hidden Month2Width is 0 and
			// the span is empty.
			x = positionMonthYearText(left1 + Month1Width, left1 + Month1Width + Month2Width);
			if (XDebug.Verify(MonthYearText2 != null))
			{
				MonthYearText2.transform.localPosition = new Vector2(x - (left1 + Month1Width + Month2Width / 2), MonthYearText2.transform.localPosition.y);
			}
		}

		// The text position is limited to the extents of the respective month.
		private float positionMonthYearText(float left, float right)
		{
			var width = ScrollRect.viewport.rect.width;
			// Content moves left as it scrolls, so its negated x is the viewport's left edge in
			// content coordinates.
			var viewportLeft = -ScrollRect.content.localPosition.x;
			var viewportRight = viewportLeft + width;

			float x;
			if (left <= viewportLeft && right >= viewportRight)
			{
				// The entire viewport is inside the month's bounds.
				x = viewportLeft + width / 2;
			}
			else if (left >= viewportLeft && right <= viewportRight)
			{
				// The month is inside the viewport, and yet the entire viewport is not inside the month's bounds, so the left edge of the month is on-screen and we center based on the width of the month.
				x = left + (right - left) / 2;
			}
			else if (left < viewportLeft)
			{
				// The month still spans the viewport, so we center based on the whole width of the viewport. Math.min() here is to handle the extra extended day at the end of the extra second month, shorter than a regular month.
				x = XMath.Max(viewportLeft + DayWidth / 2, right - XMath.Min(width, right - left) / 2);
			}
			else
			{
				// The month starts inside the viewport and runs past its right edge. E.g. viewport
				// 0–1000, month 600–3000, width 1000: min(1000-100, 600+500) = 900.
				x = XMath.Min(viewportRight - DayWidth / 2, left + XMath.Min(width, right - left) / 2);
			}

			// Keeps the label centre at least half a day inside the month, e.g. month 0–2400 with
			// DayWidth 200 limits x to 100..2300.
			return XMath.Clamp(x, left + DayWidth / 2, right - DayWidth / 2);
		}

		private void updateScrollButtonVisibility()
		{
			// While a card zoom is open the toggles keep their current state.
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && ScrollLeftButtonLerpToggle != null && ScrollRightButtonLerpToggle != null)
			{
				// E.g. with threshold 30, content at x=-31 shows the left button.
				ScrollLeftButtonLerpToggle.IsOn = Content.localPosition.x < -ScrollButtonFadeThreshold;
				// The right button shows while the content's right edge is more than the threshold
				// beyond the viewport's right edge.
				ScrollRightButtonLerpToggle.IsOn = Content.localPosition.x + Content.rect.width > ScrollRect.viewport.rect.width + ScrollButtonFadeThreshold;
			}
		}
		private float pageScrollVelocity
		{
			get
			{
				// Scales with viewport height against 500, e.g. height 1000 gives 2000*1000/500 =
				// 4000.
				return PageScrollVelocity * ScrollRect.viewport.rect.height / 500;
			}
		}

		private void setScrollRectVelocity(float velocity)
		{
			if (XDebug.Verify(ScrollRect != null))
			{
				// Have to bump up against boundaries for 'OnPointerDown'/'OnPointerUp' to get called.
				ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);

				ScrollRect.velocity = new Vector2(velocity, 0);
			}
		}

		private void onClickScrollButton(float direction)
		{
			// Any current leftward velocity is dropped before adding one page. E.g. 3000 plus
			// -2000 gives 1000, and -3000 plus -2000 gives -2000. The result is clamped to
			// ±MaxPageScrollVelocity.
			var velocity = XMath.Clamp(XMath.Max(0, ScrollRect.velocity.x) + pageScrollVelocity * direction, -MaxPageScrollVelocity, MaxPageScrollVelocity);
			setScrollRectVelocity(velocity);
		}

	}

}
