/*
 * Carries the arguments for opening a player profile, and routes pointer input from a scroll area
 * to the profile panel that owns it. ShowPlayerProfileParams either takes every value directly or
 * derives them from a player entry, building profile data locally for mobs.
 * PlayerProfileDetailsPanelMiddleScroll must be given its panel through Init. Until then, drags
 * reach only the base ScrollRect and wheel input is dropped after a failed Verify. Wheel ticks
 * become whole-page moves on the panel, throttled by a short lockout.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ShowPlayerProfileParams
	{
		public DBID AccountId;

		public bool ClearHistory;

		public string Page;

		public float ScrollPos;

		public PlayerProfileData Profile;

		public ShowPlayerProfileParams(DBID accountId, bool clearHistory, string page, float scrollPos = 1f, PlayerProfileData profileData = null)
		{
			this.AccountId = accountId;
			this.ClearHistory = clearHistory;
			this.Page = page;
			this.ScrollPos = scrollPos;
			this.Profile = profileData;
		}

		/// <summary>
		/// For a mob entry the page argument is ignored and the lore panel is forced, with profile
		/// data generated locally. For other entries Profile stays null so the data is fetched
		/// elsewhere. ScrollPos is 1 in both cases.
		/// </summary>
		public ShowPlayerProfileParams(PlayerEntryContext playerEntry, string page, bool clearHistory)
		{
			if (playerEntry.IsMob)
			{
				this.Profile = PlayerProfileDetailsPanel.GenerateMobProfileData(playerEntry);
				this.AccountId = playerEntry.Id;
				this.ClearHistory = clearHistory;
				this.Page = "LorePanel";
				this.ScrollPos = 1f;
			}
			else
			{
				this.Profile = null;
				this.AccountId = playerEntry.Id;
				this.ClearHistory = clearHistory;
				this.Page = page;
				this.ScrollPos = 1f;
			}
		}
	}

	public class PlayerProfileDetailsPanelMiddleScroll : ScrollRect
	{
		private PlayerProfileDetailsPanel panel;

		private float lastWheelTime;

		private float lastWheelDirection;

		private const float WheelLockout = 0.3f;

		public void Init(PlayerProfileDetailsPanel panel)
		{
			this.panel = panel;
		}

		/// <summary>
		/// Each drag callback notifies the panel first and then lets the ScrollRect do its own drag
		/// handling, so both react to the same gesture.
		/// </summary>
		public override void OnBeginDrag(PointerEventData eventData)
		{
			if ((bool)panel)
			{
				panel.OnBeginDrag(eventData);
			}
			base.OnBeginDrag(eventData);
		}

		public override void OnEndDrag(PointerEventData eventData)
		{
			if ((bool)panel)
			{
				panel.OnEndDrag(eventData);
			}
			base.OnEndDrag(eventData);
		}

		public override void OnDrag(PointerEventData eventData)
		{
			if ((bool)panel)
			{
				panel.OnDrag(eventData);
			}
			base.OnDrag(eventData);
		}

		/// <summary>
		/// Reads the legacy "Mouse ScrollWheel" axis first and falls back to the horizontal part of
		/// the event's scrollDelta only when the axis reads zero. Base OnScroll is never called, so
		/// the ScrollRect's own wheel scrolling does not run.
		/// </summary>
		public override void OnScroll(PointerEventData data)
		{
			float axis = Input.GetAxis("Mouse ScrollWheel");
			if (!XMath.Approximately(axis, 0f))
			{
				handleScrollWheel(axis);
			}
			else if (!XMath.Approximately(data.scrollDelta.x, 0f))
			{
				handleScrollWheel(data.scrollDelta.x);
			}
		}

		private void handleScrollWheel(float scrollWheel)
		{
			// A new page step is taken once 0.3 s have passed since the last accepted step, or
			// straight away if IsSameSign reports a direction change. For example, two same-sign
			// ticks 0.1 s apart move one page, while a reversed tick moves back at once. Time and
			// direction are recorded only when ScrollPage reports success, so a refused step
			// starts no lockout.
			if (!(Time.time - lastWheelTime < 0.3f) || !XMath.IsSameSign(scrollWheel, lastWheelDirection))
			{
				ParamGuard guard = default(ParamGuard);
				if (XDebug.Verify((bool)panel, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanelMiddleScroll.cs", 83) && panel.ScrollPage((scrollWheel < 0f) ? (-1) : 1))
				{
					lastWheelTime = Time.time;
					lastWheelDirection = scrollWheel;
				}
			}
		}
	}
}
