/*
 * Builds the main-menu Play panel. At Awake it sets a left-to-right order of game-mode panels,
 * appends the tournament schedule when tournaments are on, and moves Story and then Puzzle toward
 * the middle when each has something pending. It then creates one proxy button per entry. Each
 * Show calls Refresh, which resets the info header, re-validates every mode through
 * MainMenu2.MenuValidate to set its art, lock state and info text, updates the cue markers, and
 * centers the horizontal scroll. The update helpers skip null buttons, so a mode that got no
 * button is simply passed over.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{

	public class PlayBuffetPanel 
		: MainMenuBuffetPanel<PlayBuffetPanel>
	{
		public ScrollRect ScrollRect;
		
		public Texture2D StoryArt;
		public Texture2D StoryHighlightArt;
		public Texture2D GauntletArt;
		public Texture2D GauntletHighlightArt;
		public Texture2D ArenaArt;
		public Texture2D ArenaHighlightArt;
		public Texture2D BrawlArt;
		public Texture2D BrawlHighlightArt;
		public Texture2D PuzzleArt;
		public Texture2D PuzzleHighlightArt;
		public Texture2D Casual1v1Art;
		public Texture2D Casual1v1HighlightArt;
		public Texture2D Casual2v2Art;
		public Texture2D Casual2v2HighlightArt;
		public Texture2D RankedArt;
		public Texture2D RankedHighlightArt;
		public Texture2D EventArt;
		public Texture2D EventHighlightArt;
		public Texture2D TourneyArt;
		public Texture2D TourneyHighlightArt;

		public TextMeshProUGUI InfoTitle;
		public TextMeshProUGUI InfoText;
		public Color DisabledTitleColor = Color.gray;

		MainMenuProxyButton StoryButton;
		MainMenuProxyButton Casual1v1Button;
		MainMenuProxyButton RankedButton;
		MainMenuProxyButton Casual2v2Button;
		MainMenuProxyButton BrawlButton;
		MainMenuProxyButton TrialsButton;
		MainMenuProxyButton TourneyButton;
		MainMenuProxyButton PuzzleButton;
		MainMenuProxyButton GauntletButton;
		MainMenuProxyButton ArenaButton;
		MainMenuProxyButton EventButton;

		protected override void Awake()
		{
			base.Awake();

			// Base left-to-right order before any entry is moved.
			List<EPanel> order = new List<EPanel>() {
				EPanel.Story,
				EPanel.Casual2v2,
				EPanel.Ranked,
				EPanel.Casual1v1,
				EPanel.Brawl,
				EPanel.Gauntlet,
				EPanel.Arena,
				EPanel.Puzzle,
			};

			if (ClientController.Instance.TournamentsEnabled)
			{
				// Appended last, which makes nine entries instead of eight; that changes where
				// moveToCenter inserts.
				order.Add(EPanel.TourneySchedule);
			}

			// move story to middle when player is on combat mission
			if (ClientController.Instance.HasMissionState
				&& ClientController.Instance.MissionState.HasCombatMission)
			{
				// With eight entries, Story goes from index 0 to index 3: centerIndex is 8/2-1 =
				// 3, and after removal seven remain, an odd count, so there is no shift.
				moveToCenter(order, EPanel.Story);
			}

			if (Puzzle.PuzzleHasCue(ClientController.Instance.PuzzleProgress, ClientController.Instance.PlayerLevel))
			{
				// Puzzle comes from the right end. With eight entries it goes from index 7 to
				// index 3, pushing an already moved Story to index 4. With nine entries, eight
				// remain after removal, an even count, and 7 > 3 shifts the target to index 4.
				moveToCenter(order, EPanel.Puzzle);
			}

			//fill the layout in the order set above
			foreach (EPanel panel in order)
			{
				// Each created button is stored in its mode's field so that Refresh can reach it
				// by name.
				switch (panel)
				{
					case EPanel.Story:
						StoryButton = addButton(panel);
						break;
					case EPanel.Casual1v1:
						Casual1v1Button = addButton(panel);
						break;
					case EPanel.Ranked:
						RankedButton = addButton(panel);
						break;
					case EPanel.Casual2v2:
						Casual2v2Button = addButton(panel);
						break;
					case EPanel.Brawl:
						BrawlButton = addButton(panel);
						break;
					case EPanel.Trials:
						TrialsButton = addButton(panel);
						break;
					case EPanel.Puzzle:
						PuzzleButton = addButton(panel);
						break;
					case EPanel.Gauntlet:
						GauntletButton = addButton(panel);
						break;
					case EPanel.Arena:
						ArenaButton = addButton(panel);
						break;
					case EPanel.TourneySchedule:
						TourneyButton = addButton(panel);
						break;
				}
			}
		}

		static void moveToCenter(List<EPanel> list, EPanel ii)
		{
			int count = list.Count;
			int centerIndex = XMath.Max(count / 2 - 1, 0);    // For odd numbers of items, center one is index count/2. For evens, it's the one before that.

			int index = list.FindIndex(jj => jj == ii);		// search/remove
			// An item that is not in the list skips removal and is still inserted below, so the
			// list grows by one.
			if (index >= 0)
			{
				list.RemoveAt(index);

				if (list.Count % 2 == 0)					// if even number of items, moving item to first even position doesn't change
				{											// anything so move one more slot to the right
					// Only an item coming from the right of centerIndex moves one slot further;
					// one coming from the left keeps the original target.
					if (index > centerIndex)
					{
						++centerIndex;
					}
				}
			}

			list.Insert(centerIndex, ii);					// move item
		}

		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);

			Refresh();
		}

		MainMenuProxyButton addButton(EPanel panel, object param = null)
		{
			// The click closure captures panel and param, so each button routes its own mode to
			// MainMenu2.MenuClick.
			var button = AddItem(() => MainMenu2.Instance.MenuClick(panel, param: param));
			// Hovering makes the enclosing XButton the EventSystem's selected object, so mouse
			// hover and keyboard or gamepad selection both run the select action set in
			// updateItem.
			button.Instance.SetPointerEnterAction(args => {
				var xbutton = args.pointerEnter.GetComponentInParent<XButton>();
				if (xbutton != null)
				{
					EventSystem.current.SetSelectedGameObject(xbutton.gameObject);
				}
			});
			return button;
		}

		void setInfoText(bool enabled, string titleKey, string tooltip, string tooltip2, Color tooltip2Color)
		{
			if (XDebug.Verify(InfoTitle != null))
			{
				string title = Localization.Get(titleKey);
				// Only the first line of the localized title is kept, so "Story\nsubtitle" shows
				// as "Story".
				title = title.Split('\n')[0];
				InfoTitle.text = title;
			}

			if (XDebug.Verify(InfoText != null))
			{
				if (string.IsNullOrEmpty(tooltip2))
				{
					InfoText.text = tooltip;
				}
				else
				{
					// The second tooltip goes on its own line inside a TextMeshPro color tag;
					// ToHtmlStringRGB gives six hex digits without alpha, so pure red becomes
					// "FF0000".
					InfoText.text = string.Format("{0}\n<color=#{1}>{2}</color>",
													tooltip,
													ColorUtility.ToHtmlStringRGB(tooltip2Color),
													tooltip2);
				}
			}
		}

		void updateCue(MainMenuProxyButton button, bool enableCue)
		{
			if (button != null)
			{
				button.SetCueEnabled(enableCue);
			}
		}

		void updateItem(MainMenuProxyButton button, EPanel panel, string titleKey, Texture2D artTexture, Texture2D highlightTexture)
		{
			if (button != null)
			{
				// Validation runs once per Refresh, and the lambda below captures these results,
				// so the info text shows the state as of the last Refresh rather than the moment
				// of selection.
				bool itemEnabled = MainMenu2.Instance.MenuValidate(panel, out string tooltip, out string tooltip2, out Color tooltip2Color);
				button.UpdateItem(titleKey, artTexture, highlightTexture, tooltip2, tooltip2Color, Tooltip2Size);
				// A mode that fails validation is shown locked.
				button.SetLocked(!itemEnabled);
				button.Instance.SetSelectAction(args => setInfoText(itemEnabled, titleKey, tooltip, tooltip2, tooltip2Color));
			}
		}

		public void Refresh()
		{
			// The general Play text stays in the header until a button's select action replaces it
			// with that mode's text.
			if (XDebug.Verify(InfoTitle != null))
			{
				InfoTitle.text = Localization.Get("Menu_PlayTitle");
			}

			if (XDebug.Verify(InfoText != null))
			{
				InfoText.text = Localization.Get("Menu_PlayDescription");
			}
			updateItem(StoryButton, EPanel.Story, "Menu_Story", StoryArt, StoryHighlightArt);
			updateItem(BrawlButton, EPanel.Brawl, "Menu_Brawl", BrawlArt, BrawlHighlightArt);
			updateItem(TourneyButton, EPanel.TourneySchedule, "Menu_Tourney", TourneyArt, TourneyHighlightArt);
			updateItem(PuzzleButton, EPanel.Puzzle, "Menu_Puzzle", PuzzleArt, PuzzleHighlightArt);
			updateItem(Casual1v1Button, EPanel.Casual1v1, "Menu_Casual1v1", Casual1v1Art, Casual1v1HighlightArt);
			updateItem(Casual2v2Button, EPanel.Casual2v2, "Menu_Casual2v2", Casual2v2Art, Casual2v2HighlightArt);
			updateItem(RankedButton, EPanel.Ranked, "Menu_Ranked", RankedArt, RankedHighlightArt);
			updateItem(GauntletButton, EPanel.Gauntlet, "Menu_Gauntlet", GauntletArt, GauntletHighlightArt);
			updateItem(ArenaButton, EPanel.Arena, "Menu_Arena", ArenaArt, ArenaHighlightArt);
			updateItem(EventButton, EPanel.Casual1v1, "Event", EventArt, EventHighlightArt);

			updateCue(StoryButton, MainMenu2.Instance.StoryHasCue());
			updateCue(BrawlButton, MainMenu2.Instance.BrawlHasCue());
			updateCue(TrialsButton, MainMenu2.Instance.TrialsHasCue());
			updateCue(TourneyButton, MainMenu2.Instance.TourneyHasCue());
			updateCue(PuzzleButton, MainMenu2.Instance.PuzzleHasCue());
			updateCue(GauntletButton, MainMenu2.Instance.GauntletHasCue());
			updateCue(ArenaButton, MainMenu2.Instance.ArenaHasCue());
			updateCue(Casual1v1Button, MainMenu2.Instance.Casual1v1HasCue());
			updateCue(Casual2v2Button, MainMenu2.Instance.Casual2v2HasCue());
			updateCue(RankedButton, MainMenu2.Instance.RankedHasCue());
			updateCue(EventButton, false);


			if (XDebug.Verify(ScrollRect != null))
			{
				// A value of 0.5 scrolls to the horizontal middle, where Awake placed Story or
				// Puzzle when they need attention.
				ScrollRect.horizontalNormalizedPosition = 0.5f;
			}
		}
	};
}
