/*
 * Shows one story chapter as a scroll view of episode slugs, with the chapter title, the selected
 * episode's title and synopsis, and a play button. Show picks the starting chapter and calls
 * setup, which rebuilds the slugs, selects an in-progress episode if there is one, and refreshes
 * the text, play button and chapter arrows. The chapter arrows step to the nearest chapter that is
 * not hidden, not dev-only and has episodes, then call setup again. Changing the selected slug
 * refreshes the episode text and the play button. The play button starts, replays or continues a
 * mission, each going through the coin limit warning first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;
using TMPro;

namespace BrisaTec.Ccg
{
	public class StoryPanel : XBandPanel<StoryPanel>
	{
		public XTextLabel ChapterTitle;
		public XButton PrevChapterButton, NextChapterButton;
		public TextMeshProUGUI EpisodeTitle;
		public TextMeshProUGUI EpisodeSynopsis;

		public StorySlugScrollView StorySlugScrollView;
		public StorySlug StorySlugPrefab;
		public ProxyButton Button;

		/// <summary>
		/// Position in the scroll view's slug list, which is not the index into the chapter's
		/// Episodes.
		/// </summary>
		int current { get { return StorySlugScrollView.Current; } }
		StorySlug currentSlug { get { return StorySlugScrollView.CurrentSlug; } }

		List<StorySlug> slugs = new List<StorySlug>();

		/// <summary>
		/// Index into WorldDatabase.Instance.Chapters, -1 until Show assigns one.
		/// </summary>
		int chapter = -1;

		protected override void Awake()
		{
			base.Awake();
			if (XDebug.Verify(StorySlugScrollView != null))
			{
				StorySlugScrollView.AutoSelectOnScroll = true;
				// Selecting a different slug refreshes the episode text and the play button
				// through onCurrentSlugChanged.
				StorySlugScrollView.OnCurrentChanged += onCurrentSlugChanged;

				StorySlugScrollView.AnglesY = new float[] { 0 };
				StorySlugScrollView.Scales = new float[] { 1, 0.9f };
				StorySlugScrollView.OffsetsZ = new float[] { 0 };
				StorySlugScrollView.ZTerm = 0;
				StorySlugScrollView.OffsetsX = new float[] { 0, 0.1f };

				StorySlugScrollView.Init(slugs);
			}
		}

		MissionData getCurrentMissionData()
		{
			if (!XDebug.Verify(WorldDatabase.Instance.Chapters != null && chapter < WorldDatabase.Instance.Chapters.Count))
			{
				return null;
			}

			ChapterData data = WorldDatabase.Instance.Chapters[chapter];

			// This bound uses the full Episodes list, which holds hidden and dev-only episodes as
			// well as the slugs.
			if (!XDebug.Verify(data != null && data.Episodes != null && current < data.Episodes.Count))
			{
				return null;
			}

			// Slugs leave out hidden and dev-only episodes, so the mission comes from the current
			// slug rather than from indexing Episodes with current.
			StorySlug slug = currentSlug;
			return slug != null ? slug.MissionData : null;
		}

		void setup()
		{
			// Set up the chapter title and get the missions
			if (!XDebug.Verify(WorldDatabase.Instance.Chapters != null && chapter < WorldDatabase.Instance.Chapters.Count))
			{
				return;
			}

			ChapterData data = WorldDatabase.Instance.Chapters[chapter];

			if (XDebug.Verify(ChapterTitle != null && !string.IsNullOrEmpty(data.Name)))
			{
				ChapterTitle.SetKey(data.Name);
			}


			// Clearing first keeps a chapter switch from adding slugs after the previous
			// chapter's.
			StorySlugScrollView.Clear();
			int inProgressIndex = -1;
			int slugCount = 0;

			// create the story slugs, each with the index into the mission list and the mission data itself
			if (XDebug.Verify(data.Episodes != null && data.Episodes.Count > 0))
			{
				for (int i = 0; i < data.Episodes.Count; ++i)
				{
					MissionData missionData = data.Episodes[i];
					// i counts every episode while slugCount counts only slugs: with Episodes [A,
					// hidden B, C], C keeps episode index 2 but becomes slug 1.
					if (!missionData.Hide && !missionData.DevOnly)
					{
						// Without mission state, every slug is built as neither in progress nor
						// complete.
						bool inProgress = ClientController.Instance.HasMissionState ? ClientController.Instance.MissionState.IsInProgress(missionData.Guid) : false;
						bool complete = ClientController.Instance.HasMissionState ? ClientController.Instance.MissionState.IsComplete(missionData.Guid) : false;

						if (inProgress)
						{
							// If several episodes are in progress, the last one in list order is
							// selected.
							inProgressIndex = slugCount;
						}

						addSlug(i, missionData, complete, inProgress);
						++slugCount;
					}
				}

				StorySlugScrollView.Show(immediate: true);

				if (inProgressIndex >= 0)
				{
					StorySlugScrollView.Select( inProgressIndex, immediate: true );
				}
			}

			updatePlayButton();

			// When nothing is selected, the episode text is left unchanged.
			if (current >= 0)
			{
				MissionData missionData = getCurrentMissionData();
				if (XDebug.Verify(missionData != null))
				{
					updateEpisode(missionData);
				}
			}

			// Make the chapter navigation buttons
			if (XDebug.Verify(PrevChapterButton != null))
			{
				// The arrow is disabled when no eligible chapter exists in that direction.
				PrevChapterButton.Interactable = getPrevOrNextChapter(-1) >= 0;
				PrevChapterButton.SetClickAction(onClickPrevChapter);
			}

			if (XDebug.Verify(NextChapterButton != null))
			{
				NextChapterButton.Interactable = getPrevOrNextChapter(1) >= 0;
				NextChapterButton.SetClickAction(onClickNextChapter);
			}
		}

		void updatePlayButton()
		{
			if (XDebug.Verify(Button != null))
			{
				StorySlug slug = currentSlug;
				// A missing or unavailable slug falls through to a disabled Begin button with no
				// handler.
				if (slug != null && slug.Available)
				{
					MissionData inProgressMission = ClientController.Instance.GetStoryGameInProgress();

					// Continue is offered only when the saved story game is this slug's mission.
					if (inProgressMission != null && inProgressMission.Guid == slug.MissionData.Guid)
					{
						Button.Text = "Story_Continue";
						Button.Interactable = true;
						Button.SetButtonClickHandler(continueInProgressGame);
					}
					else if (slug.Complete)
					{
						Button.Text = "Story_Replay";
						Button.Interactable = true;
						Button.SetButtonClickHandler(() => { startMission(slug.MissionData.Guid); });
					}
					else
					{
						Button.Text = "Story_Begin";
						Button.Interactable = true;
						// Begin passes GUID.Invalid, so the mission is taken from the player's
						// first in-progress mission, not from the selected slug.
						Button.SetButtonClickHandler(nextMission);
					}
				}
				else
				{
					Button.Text = "Story_Begin";
					Button.Interactable = false;
					Button.SetButtonClickHandler(null);
				}
			}
		}

		bool isFirstMissionInChapter()
		{
			if (!XDebug.Verify(WorldDatabase.Instance.Chapters != null && chapter < WorldDatabase.Instance.Chapters.Count))
			{
				return false;
			}

			// Stays true unless some visible episode is complete, so an empty Episodes list also
			// gives true.
			bool firstMission = true;

			ChapterData data = WorldDatabase.Instance.Chapters[chapter];
			if (XDebug.Verify(data.Episodes != null && data.Episodes.Count > 0))
			{
				for (int i = 0; i < data.Episodes.Count; ++i)
				{
					MissionData missionData = data.Episodes[i];

					if (!missionData.Hide && !missionData.DevOnly)
					{
						bool complete = ClientController.Instance.HasMissionState ? ClientController.Instance.MissionState.IsComplete(missionData.Guid) : false;
						if (complete)
						{
							firstMission = false;
						}
					}
				}
			}

			return firstMission;
		}

		/// <summary>
		/// Index of the first chapter that is not hidden, not dev-only and has at least one
		/// episode, or -1 if none qualifies.
		/// </summary>
		static int getFirstChapter()
		{
			for (int i = 0; i < WorldDatabase.Instance.Chapters.Count; ++i)
			{
				ChapterData data = WorldDatabase.Instance.Chapters[i];

				if (XDebug.Verify(data != null) && !data.Hide && !data.DevOnly)
				{
					if (XDebug.Verify(data.Episodes != null && data.Episodes.Count > 0))
					{
						return i;
					}
				}
			}

			return -1;
		}

		int getPrevOrNextChapter(int direction)
		{
			// Walks outward from the current chapter one step at a time: from chapter 3 going -1,
			// with 2 hidden and 1 eligible, it returns 1.
			for (int i = chapter + direction; i >= 0 && i < WorldDatabase.Instance.Chapters.Count; i += direction)
			{
				ChapterData data = WorldDatabase.Instance.Chapters[i];

				if (XDebug.Verify(data != null) && !data.Hide && !data.DevOnly)
				{
					if (XDebug.Verify(data.Episodes != null && data.Episodes.Count > 0))
					{
						return i;
					}
				}
			}
			return -1;
		}

		void onClickPrevChapter()
		{
			int newChapter = getPrevOrNextChapter(-1);
			// A click with no chapter in that direction disables the arrow and leaves the panel as
			// it is.
			if (!XDebug.Verify(newChapter >= 0))
			{
				PrevChapterButton.Interactable = false;
				return;
			}
			else
			{
				chapter = newChapter;
				setup();
			}
		}

		void onClickNextChapter()
		{
			int newChapter = getPrevOrNextChapter(1);
			if (!XDebug.Verify(newChapter >= 0))
			{
				NextChapterButton.Interactable = false;
				return;
			}
			else
			{
				chapter = newChapter;
				setup();
			}
		}

		public void Hide(bool popped, bool immediate)
		{
			ClientController.ClearOrSuppressModalStateForPanel(ModalState.MainMenuLoadInPanel, instance, popped);
			base.Hide(immediate);
		}

		// show chapter of current scene, or the first one
		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);

			// Scene values of 0 or below fall back to getFirstChapter, which may still pick 0 if
			// that chapter is eligible.
			chapter = (ClientController.Instance.CurrentScene != null ? ClientController.Instance.CurrentScene.IntValue : 0);

			if (chapter <= 0)
			{
				chapter = getFirstChapter();
			}

			setup();
		}

		/// <summary>
		/// index is the episode's position in the chapter's Episodes, not its slug position;
		/// returns null when no prefab is assigned.
		/// </summary>
		StorySlug addSlug(int index, MissionData missionData, bool complete, bool inprogress)
		{
			if (!XDebug.Verify(StorySlugPrefab != null))
			{
				return null;
			}

			StorySlug instance = StorySlugScrollView.AddSlug( StorySlugPrefab );

			instance.Init( this, index, missionData, complete, inprogress );
			return instance;
		}

		void onCurrentSlugChanged()
		{
			StorySlug slug = currentSlug;
			if (slug != null)
			{
				updateEpisode(slug.MissionData);
			}
			updatePlayButton();
		}

		void startMission(GUID missionGuid)
		{
			MainMenu2 mainMenu = SceneSingleton<MainMenu2>.Instance;
			Transform menuOverlay = mainMenu.LoadInPanelParent;

			// The mission begins only if the warning's callback reports that the player chose to
			// go ahead.
			ShowCoinLimitWarningIfNeeded(missionGuid, menuOverlay, delegate (bool continueAnyway)
			{
				if (continueAnyway)
				{
					ClientController.Instance.BeginStoryMission(missionGuid, chapter);
				}
			});
		}

		void nextMission()
		{
			startMission(GUID.Invalid);
		}

		void continueInProgressGame()
		{
			MainMenu2 mainMenu = SceneSingleton<MainMenu2>.Instance;
			var menuOverlay = mainMenu.LoadInPanelParent;

			// The in-progress MissionData is passed directly, which selects the MissionData
			// overload.
			ShowCoinLimitWarningIfNeeded(ClientController.Instance.GetStoryGameInProgress(), menuOverlay, delegate (bool continueAnyway)
			{
				if (continueAnyway)
				{
					ClientController.Instance.ContinueSavedGame( () => { updatePlayButton(); });
				}
			});
		}

		public static void ShowCoinLimitWarningIfNeeded(GUID missionGuid, Transform parent, Action<bool> callback)
		{
			MissionData missionData;

			// An invalid GUID resolves to the player's first in-progress mission, and to null when
			// player data or its missions are absent.
			if (missionGuid.IsValid)
			{
				missionData = WorldDatabase.Instance.GetMission(missionGuid);
			}
			else
			{
				missionData = ClientController.Instance.PlayerData?.Missions?.GetFirstInProgress(true);
			}

			ShowCoinLimitWarningIfNeeded(missionData, parent, callback);
		}

		public static void ShowCoinLimitWarningIfNeeded(MissionData missionData, Transform parent, Action<bool> callback)
		{
			int needToEarn = 0;

			MissionData inProgressMission = ClientController.Instance.GetStoryGameInProgress();

			// Don't show the coin limit warning if it's already complete.
			if (missionData != null && (ClientController.Instance.PlayerData?.Missions?.IsComplete(missionData.Guid) == false))
			{
				needToEarn = CoinLimitWarning.CalculateGoldRewardMax(missionData.Rewards);
			}

			// Always called, with 0 when the mission is null, already complete or its completion
			// is unknown.
			CoinLimitWarning.ShowIfNeeded(needToEarn, parent, callback);
		}

		void updateEpisode(MissionData missionData)
		{
			if (XDebug.Verify(EpisodeTitle!=null))
			{
				// A null mission blanks both texts instead of leaving the previous episode's.
				EpisodeTitle.text = (missionData != null) ? Localization.Get(missionData.Name) : string.Empty;
			}
			if (XDebug.Verify(EpisodeSynopsis!=null))
			{
				EpisodeSynopsis.text = (missionData != null) ? Localization.Get(missionData.Synopsis) : string.Empty;
			}
		}
	}
}
