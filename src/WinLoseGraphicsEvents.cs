/*
 * Animation events on the win/lose screen call these public methods: one fires the defeat trigger
 * on losing players' portraits, one plays a screen-shake effect, and one forces the full-screen
 * overlay to blur and darken.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
public class WinLoseGraphicsEvents : MonoBehaviour
{
	///////////////////////////////////////////////////////////////////////////
	// ANIMATION EVENTS

	public FxRoot ScreenShakeFxPrefab;
	public void TriggerPortraitDefeated(int winningSide)
	{
		for (int i = 0; i < GameController.Instance.SGame.players.Count; ++i)
		{
			var player = GameController.GetPlayer(i);
			// Each player's side is 1 if hostile to the front player, else 0; a side differing
			// from winningSide counts as lost. With winningSide 0, a hostile player is defeated.
			if (XDebug.Verify(player != null))
			{
				// only start defeat if this player has lost
				if ((GlobalExt.IsRelationHostile(GameController.Instance.GetRelation(player.Index, GameController.Instance.FrontPlayerIdx)) ? 1 : 0) != winningSide)
				{
					var animator = player.Portrait.GetComponent<Animator>();
					if (XDebug.Verify(animator != null))
					{
						animator.SetTrigger(PortraitDefeatedTrigger);
					}
				}
			}
		}
	}

	public string PortraitDefeatedTrigger = "Defeated";

	public void TriggerScreenShake(AnimationEvent animationEvent)
	{
		// With no prefab assigned, the event does nothing.
		if (ScreenShakeFxPrefab != null)
		{
			FxRoot.PlayFromPrefab(ScreenShakeFxPrefab,new FxParams());
		}
	}

	public void TriggerBlurDarken()
	{
		SceneSingleton<FullScreenOverlay>.Instance.ForceBlur = true;
		SceneSingleton<FullScreenOverlay>.Instance.ForceDarken = true;
		// Darkness comes from the game database's UI level-one alpha.
		SceneSingleton<FullScreenOverlay>.Instance.ForceDarkenAlpha = GameDatabase.UiData.DarkAlphaLvl1;
	}
}
}
