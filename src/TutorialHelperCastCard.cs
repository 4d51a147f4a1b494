/*
 * Shows a display-only copy of a card moving toward a lane as the tutorial hint for casting. Init
 * finds the CastCardTarget child below this object, creates the helper card under it once, and
 * re-initialises it on every call with every player's revealed flags. It sets the lerp to run from
 * the toggle's current position to targetLane. OnAnimationStart moves the lerp start to the
 * matching card in the tutorial player's hand. Update hides the hint while a card is being
 * dragged, while targeting is active, or while HideTutorial is set.
 */
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class TutorialHelperCastCard : TutorialHelperBase
  {
    private Card HelperCard;

    public LerpToggleTransform lerpToggleTransform;

    /// <summary>
    /// Scans the hand in order and returns the first card with the same CardGuid, or null.
    /// </summary>
    protected Card findMatchingCardInHand(GUID cardGuid)
    {
      Card matchingCard = null;
      foreach (var card in TutorialPlayer.Hand.Cards)
      {
        if (card.CardGuid == cardGuid) { matchingCard = card; break; }
      }
      return matchingCard;
    }

    private void OnAnimationStart()
    {
      // Init must have set HelperCard before this runs. When nothing in hand matches, the lerp
      // keeps its old start.
      var matchingCardInHand = findMatchingCardInHand(HelperCard.CardGuid);
      if (matchingCardInHand != null)
      {
        if (XDebug.Verify(lerpToggleTransform != null))
        {
          lerpToggleTransform.PositionOff = matchingCardInHand.transform.position;
          lerpToggleTransform.SnapTo(lerpToggleTransform.ConversionProportion);
        }
      }
    }

    public void ShowCard()
    {
      if (XDebug.Verify(HelperCard != null))
      {
        HelperCard.ShowCard(0.65f);
      }
    }

    public void HideCard()
    {
      if (XDebug.Verify(HelperCard != null))
      {
        HelperCard.ShowCard(0f);
      }
    }

    public void Init(Player tutorialPlayer, CardData cardData, Lane targetLane)
    {
      gameObject.SetActive(true);
      TutorialPlayer = tutorialPlayer;
      HideTutorial = false;
      HelperAnimator = GetComponent<Animator>();
      if (XDebug.Verify(HelperAnimator != null))
      {
        HelperAnimator.SetBool(AnimatorParamShow, false);
      }

      // Looked up by name under this object's transform, not under the lerp toggle.
      var castCardTarget = GameObjectUtil.FindTransform(transform, "CastCardTarget");

      if (XDebug.Verify(castCardTarget != null))
      {
        // Created once only. Later Init calls reuse this card, so its parent and scale are set
        // only the first time.
        if (HelperCard == null)
        {
          HelperCard = Card.Instantiate(cardData);
          HelperCard.transform.position = castCardTarget.position;
          HelperCard.transform.rotation = castCardTarget.rotation;
          HelperCard.transform.SetParent(castCardTarget);
          // The local X and Y scale are multiplied by the target's scale, and Z stays at 1.
          HelperCard.transform.localScale = new Vector3(
            HelperCard.transform.localScale.x * castCardTarget.transform.localScale.x,
            HelperCard.transform.localScale.y * castCardTarget.transform.localScale.y,
            1.0f);
        }

        uint rf = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;

        HelperCard.Init(
          IID.Invalid,
          cardData,
          BurnState.Available,
          0,
          CardFlags.None,
          rf,
          rf,
          false, false); // is not an IID card
        HelperCard.SetDisplayOnly(null);
        HelperCard.SetLayer(gameObject.layer);
        HelperCard.SetActive(true);
        HelperCard.ShowCard(0.0f, false);
        HelperCard.LerpToggle.TransitionSec = 0.7f;

        if (XDebug.Verify(lerpToggleTransform != null))
        {
          // The start point is where the toggle's transform is right now, and the end point is the
          // target lane.
          lerpToggleTransform.PositionOff = lerpToggleTransform.transform.position;
          lerpToggleTransform.PositionOn = targetLane.transform.position;
        }
      }
    }

    private void Update()
    {
      if (HelperCard != null)
      {
        var hideTutorialAnimation = false;

        var draggedCard = TutorialPlayer.SelectionController.SelectedObject as Card;
        if (draggedCard != null && draggedCard.Dragging)
        {
          hideTutorialAnimation = true;
        }

        var tc = SceneSingleton<TargetingController>.Instance;
        // Active targeting also hides the hint, even when no card is being dragged.
        if (tc.IsTargeting)
        {
          hideTutorialAnimation = true;
        }

        hideTutorialAnimation |= HideTutorial;

        if (HelperAnimator)
        {
          HelperAnimator.SetBool(AnimatorParamShow, !hideTutorialAnimation);
        }
      }
    }
  }// public class TutorialHelperCastCard : TutorialHelperBase
}
