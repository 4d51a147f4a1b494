using UnityEngine;

using BrisaTec.Util;

using Moona;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The game's sound bank: the sound for each UI and gameplay event, and the music controller.
	/// Created once during the initial load; a sound left unassigned stays null and plays nothing.
	/// </summary>
	public class AudioData : GlobalSingleton<AudioData>
	{
		public MusicController MusicController;

		/// <summary>
		/// Seconds music and ambience take to fade when a scene ends.
		/// </summary>
		public float MusicFadeOutTime = 1f;

		[Header("UI")]
		public MSound UiBack;
		public MSound UiHomeScreenAmbient;
		public MSound UiHomeScreenLoad;
		public MSound UiNextMissionMove;
		public MSound UiNotificationHigh;
		public MSound UiNotificationLow;
		public MSound UiOptionsClose;
		public MSound UiPanelTransition;
		public MSound UiPanelTransitionMinor;
		public MSound RewardsText;

		[Header("Deck editor")]
		public MSound DeckEditorAddCard;
		public MSound DeckEditorRemoveCard;

		[Header("Gameplay")]
		public MSound GameplayButtonClick;
		public MSound GameplayButtonHover;
		public MSound GameplayCancelTargeting;
		public MSound GameplayCardDraw;
		public MSound GameplayCardHoverOff;
		public MSound GameplayCardHoverOn;
		public MSound GameplayCardSelectOff;
		public MSound GameplayCardSelectOn;
		public MSound GameplayCardShift;
		public MSound GameplayCardSnap;
		public MSound GameplayCardToGraveyard;
		public MSound GameplayCardToHand;
		public MSound GameplayCardToPlayTarget;
		public MSound GameplayCardUnsnap;
		public MSound GameplayCardUnzoom;
		public MSound GameplayCardWheelClose;
		public MSound GameplayCardWheelOpen;
		public MSound GameplayCardZoom;
		public MSound GameplayCombatSceneAmbient;
		public MSound GameplayError;
		public MSound GameplayMatchstartDecksDown;
		public MSound GameplayTargetHover;
		public MSound GameplayUnitAttackHoverOn;
		public MSound GameplayUnitSelectOn;

		[Header("Pack opening")]
		public MSound PackOpeningCardFlipCommon;
		public MSound PackOpeningCardFlipUncommon;
		public MSound PackOpeningCardFlipRare;
		public MSound PackOpeningCardFlipMythic;
		public MSound PackOpeningCardFlipPrestige;
		public MSound PackOpeningCardThreatenRevealLoop;
		public MSound PackOpeningClickPack;
		public MSound PackOpeningDealCard;
		public MSound PackOpeningDragHoverLoop;
		public MSound PackOpeningDragHoverStart;
		public MSound PackOpeningDropPack;
		public MSound PackOpeningOpenPack;

		public override bool Awake()
		{
			if (!base.Awake())
			{
				return false;
			}

			// Music is always reachable through here, even when no controller was set up with the
			// sounds.
			if (MusicController == null)
			{
				MusicController = gameObject.AddComponent<MusicController>();
			}
			return true;
		}
	}
}
