/*
 * Shows a single scrollable achievements panel that is reused after it is first built. Show
 * instantiates the panel from a prefab the first time, fills it with one slug per enabled
 * achievement that has player state, and fades it in through the lerp toggle. Slugs are sorted and
 * placed one fixed update later. Hide fades the panel out or snaps it shut; once a fade-out
 * finishes, Closed is raised and the object is deactivated. While the panel is enabled it holds
 * the Achievements modal state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{



	public class AchievementPanel: MonoBehaviour
	{
		#region Members

			public ScrollRect ScrollRect ;
			public LerpToggleBase CanvasGroupLerpToggle;
			public float SlugSpacing;

			public float SlugSpacingInitial;

		#endregion

		/// <summary>
		/// Filled only by refresh, which runs once per created instance; a duplicate achievement
		/// GUID would make Add throw.
		/// </summary>
		private Dictionary<GUID,AchievementSlug> guidToSlugs = new Dictionary<GUID, AchievementSlug>();

		public static AchievementPanel Instance;


		#region Unity Messages

		private void Awake (
			)
		{
			XDebug.Verify(CanvasGroupLerpToggle != null);

			if (CanvasGroupLerpToggle != null)
			{
				// Lets the panel deactivate itself only after the fade-out has finished, rather
				// than as soon as Hide is called; OnDestroy removes this handler.
				CanvasGroupLerpToggle.OnLerpComplete += onCloseFadeOut;
			}
		}

		void OnEnable ()
		{
			ModalStates.Instance.Set (ModalState.Achievements);
		}

		void OnDisable ()
		{
			ModalStates.Instance.Clear (ModalState.Achievements);
		}

		void OnDestroy (
			)
		{
			if (CanvasGroupLerpToggle != null)
			{
				CanvasGroupLerpToggle.OnLerpComplete -= onCloseFadeOut;
			}
		}

		#endregion


		#region Accessors

		public static bool IsInstantiated
		{
			get { return Instance != null; }
		}

		#endregion


		#region Static Methods

		public static AchievementPanel Show(Transform parent)
		{
			// A new panel is built only when none exists in the scene, so slugs are created once
			// and later calls reuse them.
			if (!Instance.ExistsInScene() )
			{
				Instance = (AchievementPanel)Instantiate (
						GameDatabase.Instance.prefabs.AchievementPanel,
						parent,
						false);
				Instance.setActive (true);
				Instance.refresh();
			}

			Instance.setActive (true);
			// Starts the fade-in on every Show, including when an existing panel is reused.
			Instance.CanvasGroupLerpToggle.IsOn = true;

			return Instance;
		}

		#endregion


		#region Methods

		public bool IsActive(
			)
		{
			if (!gameObject.activeSelf)
			{
				return false;
			}

			if (!CanvasGroupLerpToggle.IsOn)
			{
				return false;
			}

			return true;
		}

		public void Hide(
				bool immediate = false
			)
		{
			// The panel is already hidden or fading out, so Closing is not raised again; an
			// immediate request only snaps an unfinished fade to zero.
			if (!IsActive())
			{
				if (immediate && !CanvasGroupLerpToggle.IsLerpComplete)
				{
					CanvasGroupLerpToggle.SnapTo (0f);
				}

				return;
			}

			Closing?.Invoke (this, EventArgs.Empty);

			if (!immediate)
			{
				CanvasGroupLerpToggle.IsOn = false;
			}
			else
			{
				CanvasGroupLerpToggle.SnapTo (0f);
			}
		}

		private void onCloseFadeOut (
				object sender,
				LerpCompleteArgs args
			)
		{
			// Fade-in completions also arrive here; only a finished fade-out raises Closed and
			// deactivates the panel.
			if (!args.IsOn)
			{
				Closed?.Invoke (this, EventArgs.Empty);
				setActive (false);
			}
		}

		private void setActive(
				bool active
			)
		{
			gameObject.SetActive (active);
		}

		private SAchievementState get (
				GUID guid
			)
		{
			// Returns null when client or achievement data is missing; refresh then reports each
			// achievement through Verify and makes no slug for it.
			if (!ClientController.IsInstantiated ||
					ClientController.Instance.PlayerData == null ||
					ClientController.Instance.AchievementCollection == null)
			{
				return null;
			}

			return ClientController.Instance.AchievementCollection.Get (guid);
		}

		private void refresh (
			)
		{
			foreach (var eachAchievement in AchievementDatabase.Instance.ByGuid.Values)
			{
				if (!eachAchievement.Enabled)
				{
					continue;
				}

				var state = get (eachAchievement.Guid);

				if (state != null)
				{
					var slug = Instantiate (
							GameDatabase.Instance.prefabs.AchievementSlug,
							ScrollRect.content.transform);
					slug.Initialize (eachAchievement, state);
					guidToSlugs.Add (eachAchievement.Guid, slug);
				}
				else
				{
					XDebug.Verify (
							false,
							"Failed to find achievement state: {0}",
							eachAchievement.Guid);
				}
			}

			StartCoroutine (delayedInitializeScrollRect());

		}

		private IEnumerator delayedInitializeScrollRect(
				)
		{
			// wait for CanvasGroupLerpToggle init
			yield return TempObject.WaitForFixedUpdate;


			// Example: with 10 slugs and SlugSpacing 80 the content height is 800; the slug at
			// index 2 with SlugSpacingInitial 20 is placed at y = -20 - 160 = -180.
			var neededHeight = SlugSpacing * guidToSlugs.Count;

			ScrollRect.content.sizeDelta = new Vector2 (0f, neededHeight);

			var sortedList = new List<AchievementSlug> (guidToSlugs.Values);

			sortedList.Sort (compareSortOrder);            

			for (var index = 0; index < sortedList.Count; index++)
			{
				var e = sortedList [index];
				var rect = e.GetComponent<RectTransform>();

				if (XDebug.Verify (
						rect != null))
				{
					rect.localPosition = new Vector3 (
							rect.localPosition.x,
							-SlugSpacingInitial - SlugSpacing * index);
				}
			}

			InputNormalizer.Normalize (ScrollRect, 1f);
		}


		public void UpdateProgress (
				GUID achievementGuid
			)
		{
			// Works on the static Instance rather than this panel, and returns quietly when the
			// panel or client data is absent.
			if (!AchievementPanel.Instance.ExistsInScene() ||
					!ClientController.IsInstantiated ||
					ClientController.Instance.AchievementCollection == null)
			{
				return;
			}

			if (!XDebug.Verify (
					ClientController.Instance.AchievementCollection.Get (achievementGuid) != null))
			{
				return;
			}

			AchievementSlug achievementSlug;

			// An achievement that had no state during refresh has no slug, so nothing is updated
			// for it.
			if (AchievementPanel.Instance.guidToSlugs.TryGetValue (achievementGuid, out achievementSlug))
			{
				achievementSlug.UpdateDisplay();
			}

		}


		private static int compareSortOrder(
				AchievementSlug a,
				AchievementSlug b
			)
		{
			// An achievement counts as claimed once its claimed reward level reaches its completed
			// level. Since false sorts before true, unclaimed achievements come first, and ties
			// fall back to SortOrder.
			var claimedA =
					a.AchievementState.RewardClaimed >= a.AchievementState.LevelCompleted;
			var claimedB =
					 b.AchievementState.RewardClaimed >= b.AchievementState.LevelCompleted;

		   	int primaryComparison = 
					claimedA.CompareTo (claimedB);

			if (primaryComparison == 0)
			{
				return a.AchievementSpec.SortOrder.CompareTo (
						b.AchievementSpec.SortOrder);
			}

			return primaryComparison;
		}

		#endregion

		// Update is called once per frame
		void Update()
		{

		}


		public event EventHandler Closing;

		public event EventHandler Closed;


	}  // class AchievementPanel : MonoBehaviour

}  // namespace BrisaTec.Ccg
