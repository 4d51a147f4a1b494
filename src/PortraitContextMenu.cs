/*
 * Builds a context menu beside a player portrait, with buttons for emotes, viewpoint switching,
 * the profile, following, blocking and muting. Which buttons appear depends on whose portrait it
 * is and whether a live game is running. Instantiate spawns the prefab under the portrait's target
 * and sets Portrait, which Show then relies on. Show rebuilds the rows each time and registers a
 * context-menu modal state that hides the menu when released. Most click handlers do their action
 * and then clear that modal state, which closes the menu.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
	public class PortraitContextMenu : XPanel
	{
		public PlayerProfileDetailsPanel PlayerProfileDetailsPanelPrefab;

		public XButton ItemPrefab;

		public GameObject BreakPrefab;

		public RectTransform Content;

		public Color DefaultTextColor = new Color(0f, 0.8235294f, 0.8509804f);

		public Color EmoteTextColor = new Color(0.882353f, 0.8588236f, 0.5372549f);

		/// <summary>
		/// Every button and separator spawned into Content, kept so clearItems can destroy them
		/// before the next rebuild.
		/// </summary>
		private List<GameObject> items = new List<GameObject>();

		private Portrait Portrait
		{
			get;
			set;
		}

		/// <summary>
		/// Returns null when the portrait, its menu prefab or its menu target is missing. The new
		/// menu copies the target's pivot and anchors and sits at zero offset, so it lines up with
		/// the target rect.
		/// </summary>
		public static PortraitContextMenu Instantiate(Portrait portrait)
		{
			if (!XDebug.Verify(portrait != null && portrait.ContextMenuPrefab != null && portrait.ContextMenuTarget != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitContextMenu.cs", 37))
			{
				return null;
			}
			PortraitContextMenu portraitContextMenu = UnityEngine.Object.Instantiate(portrait.ContextMenuPrefab, portrait.ContextMenuTarget);
			portraitContextMenu.Portrait = portrait;
			RectTransform component = portraitContextMenu.GetComponent<RectTransform>();
			component.pivot = portrait.ContextMenuTarget.pivot;
			component.anchorMin = portrait.ContextMenuTarget.anchorMin;
			component.anchorMax = portrait.ContextMenuTarget.anchorMax;
			component.anchoredPosition = Vector3.zero;
			return portraitContextMenu;
		}

		/// <summary>
		/// Row order: emotes plus a separator for the front player in a live game, or Switch POV
		/// for another player in a non-live game. Profile always follows. Then come follow/block
		/// toggles for any other account when social features exist, and mute/unmute for other
		/// players in a live game. Rows acting on a mob are added but not interactable.
		/// </summary>
		public override void Show(bool immediate = false)
		{
			base.Show(immediate);
			clearItems();
			ModalStates.Instance.Set(ModalState.ContextMenu, null, delegate
			{
				Hide(immediate: true);
			});
			// While a tutorial is active the menu is still built, but the whole panel is made
			// non-interactive.
			Interactable = !TutorialController.IsTutorialActive();
			if (Portrait.Player.IsFrontPlayer)
			{
				if (Portrait.Player.EmoteControl != null && GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsLive)
				{
					foreach (Emote.EmoteInfo emoteClass in Emote.EmoteClasses)
					{
						// Each emote label is the localized class name wrapped in quotation marks.
						// Each foreach iteration captures its own emoteClass, so every button
						// sends its own emote.
						addItem("\"" + Localization.Get($"EmoteClass_{emoteClass.Key}") + "\"", delegate
						{
							clickEmote(emoteClass);
						}, interactable: true, EmoteTextColor);
					}
					addBreak();
				}
			}
			else if (GameController.IsGameValid && !SceneSingleton<GameController>.Instance.IsLive)
			{
				addItem(Localization.Get("ContextMenu_SwitchPOV"), clickSwitchPov, interactable: true, DefaultTextColor);
			}
			addItem(Localization.Get("ContextMenu_Profile"), clickProfile, interactable: true, DefaultTextColor);
			if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
			{
				// No follow or block rows appear on the local player's own portrait.
				if (GlobalSingleton<ClientController>.Instance.Social != null && Portrait.Player.AccountId != GlobalSingleton<ClientController>.Instance.AccountId)
				{
					bool interactable = !Portrait.Player.IsMob;
					if (GlobalSingleton<ClientController>.Instance.Social.IsFollowing(Portrait.Player.AccountId))
					{
						addItem(Localization.Get("ContextMenu_Unfollow"), clickUnfollow, interactable, DefaultTextColor);
					}
					else
					{
						addItem(Localization.Get("ContextMenu_Follow"), clickFollow, interactable, DefaultTextColor);
					}
					if (GlobalSingleton<ClientController>.Instance.Social.IsBlocking(Portrait.Player.AccountId))
					{
						addItem(Localization.Get("ContextMenu_Unblock"), clickUnblock, interactable, DefaultTextColor);
					}
					else
					{
						addItem(Localization.Get("ContextMenu_Block"), clickBlock, interactable, DefaultTextColor);
					}
				}
			}
			if (!Portrait.Player.IsFrontPlayer && Portrait.Player.EmoteControl != null && GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsLive)
			{
				if (Portrait.Player.EmoteControl.Muted)
				{
					// The mute toggle only affects emotes received from this portrait's player and
					// is disabled for mobs.
					addItem(Localization.Get("ContextMenu_Unmute"), clickUnmute, !Portrait.Player.IsMob, DefaultTextColor);
				}
				else
				{
					addItem(Localization.Get("ContextMenu_Mute"), clickMute, !Portrait.Player.IsMob, DefaultTextColor);
				}
			}
		}

		private void addBreak()
		{
			ParamGuard guard = default(ParamGuard);
			// The Verify guards mean that a missing prefab or a failed instantiation simply leaves
			// the row out instead of throwing.
			if (XDebug.Verify(BreakPrefab != null, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitContextMenu.cs", 124))
			{
				GameObject gameObject = UnityEngine.Object.Instantiate(BreakPrefab, Content);
				guard = default(ParamGuard);
				if (XDebug.Verify(gameObject != null, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitContextMenu.cs", 127))
				{
					items.Add(gameObject);
				}
			}
		}

		private void addItem(string label, UnityAction onClick, bool interactable, Color textColor)
		{
			ParamGuard guard = default(ParamGuard);
			if (XDebug.Verify(ItemPrefab != null, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitContextMenu.cs", 137))
			{
				XButton xButton = UnityEngine.Object.Instantiate(ItemPrefab, Content);
				guard = default(ParamGuard);
				if (XDebug.Verify(xButton != null, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitContextMenu.cs", 140))
				{
					xButton.SetText(label);
					xButton.SetClickAction(onClick);
					xButton.Interactable = interactable;
					xButton.SetTextColor(textColor);
					items.Add(xButton.gameObject);
				}
			}
		}

		private void clearItems()
		{
			foreach (GameObject item in items)
			{
				UnityEngine.Object.Destroy(item);
			}
			items.Clear();
		}

		private void clickMute()
		{
			Portrait.Player.EmoteControl.Muted = true;
			ModalStates.Instance.Clear(ModalState.ContextMenu);
		}

		private void clickUnmute()
		{
			Portrait.Player.EmoteControl.Muted = false;
			ModalStates.Instance.Clear(ModalState.ContextMenu);
		}

		private void clickFollow()
		{
			GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(SocialAction.Follow, Portrait.Player.Name, Portrait.Player.AccountId, Portrait.Player.SetupData.portrait, DateTime.UtcNow);
			ModalStates.Instance.Clear(ModalState.ContextMenu);
		}

		private void clickUnfollow()
		{
			GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(SocialAction.Unfollow, Portrait.Player.Name, Portrait.Player.AccountId, Portrait.Player.SetupData.portrait, DateTime.UtcNow);
			ModalStates.Instance.Clear(ModalState.ContextMenu);
		}

		private void clickBlock()
		{
			GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(SocialAction.Block, Portrait.Player.Name, Portrait.Player.AccountId, Portrait.Player.SetupData.portrait, DateTime.UtcNow);
			ModalStates.Instance.Clear(ModalState.ContextMenu);
		}

		private void clickUnblock()
		{
			GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(SocialAction.Unblock, Portrait.Player.Name, Portrait.Player.AccountId, Portrait.Player.SetupData.portrait, DateTime.UtcNow);
			ModalStates.Instance.Clear(ModalState.ContextMenu);
		}

		/// <summary>
		/// Asks Localization for an index into the emote string for this portrait and emote class,
		/// then performs an EmoteEvent carrying player index, class and that index. If validation
		/// fails, no event is sent, but the menu is still closed.
		/// </summary>
		private void clickEmote(Emote.EmoteInfo emoteInfo)
		{
			ParamGuard guard = default(ParamGuard);
			if (XDebug.Verify(Portrait != null && Portrait.Player != null && Portrait.Player.PortraitGuid != GUID.Invalid, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitContextMenu.cs", 206))
			{
				int weightedIndex = Localization.GetWeightedIndex(Emote.GetEmoteStringKey(Portrait.Player.PortraitGuid, emoteInfo.Class));
				guard = default(ParamGuard);
				if (XDebug.Verify(weightedIndex >= 0, guard, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitContextMenu.cs", 210))
				{
					GamePerformer.Instance.Perform(new EmoteEvent(Portrait.Player.Index, (int)emoteInfo.Class, weightedIndex), true);
				}
			}
			ModalStates.Instance.Clear(ModalState.ContextMenu);
		}

		private void clickProfile()
		{
			showPlayerProfile();
			ModalStates.Instance.Clear(ModalState.ContextMenu);
		}

		/// <summary>
		/// Does not clear the context-menu modal state itself, unlike the other click handlers, and
		/// acts only outside a live game.
		/// </summary>
		private void clickSwitchPov()
		{
			if (SceneSingleton<GameController>.IsInstantiated && !SceneSingleton<GameController>.Instance.IsLive && Portrait != null && Portrait.Player != null)
			{
				GameController.SwitchViewpoint(Portrait.Player.Index);
			}
		}

		/// <summary>
		/// For mobs, profile data is generated locally and its Id replaces the portrait's account
		/// id. Other players pass null data with their own account id. The panel opens with history
		/// cleared, pushed, and at scroll position 1.
		/// </summary>
		private void showPlayerProfile()
		{
			if (XDebug.Verify(GameController.IsGameValid && Portrait != null && Portrait.Player != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\PortraitContextMenu.cs", 237))
			{
				PlayerProfileData playerProfileData = null;
				DBID id = Portrait.Player.AccountId;
				if (Portrait.Player.IsMob)
				{
					playerProfileData = PlayerProfileDetailsPanel.GenerateMobProfileData(Portrait.Player);
					id = playerProfileData.Id;
				}
				GlobalSingleton<ClientController>.Instance.ShowPlayerProfile(PlayerProfileDetailsPanelPrefab, SceneSingleton<GameController>.Instance, SceneSingleton<GameController>.Instance.LoadInPanelParent, id, EPanel.PlayerProfileDetails, ModalState.CombatLoadInPanel, clearHistory: true, pushed: true, immediate: false, null, 1f, playerProfileData);
			}
		}
	}
}
