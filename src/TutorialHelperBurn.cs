/*
 * Shows a display-only copy of a card as the tutorial hint for burning a card. Init builds the
 * helper card once under the BurnCardTarget child of lerpToggleTransform. It re-initialises the
 * card on each call with every player's revealed flags and points both lerp endpoints at that
 * target. ShowCard, HideCard, BurnThreaten and Burn change the helper card's visibility and
 * burn-threat state. OnAnimationStart moves the lerp start to the matching card in the tutorial
 * player's hand. Update sets the Animator show flag, hiding the hint while the player drags a card
 * or HideTutorial is set.
 */
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class TutorialHelperBurn : TutorialHelperBase
  {
    private Card BurnHelperCard;

    public LerpToggleTransform lerpToggleTransform;

    /// <summary>
    /// Scans the tutorial player's hand in order and returns the first card whose CardGuid matches,
    /// or null when no card matches.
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
      // Reads BurnHelperCard without a check, so Init must have created it first. If no card in
      // hand matches, the lerp is left unchanged.
      var matchingCardInHand = findMatchingCardInHand(BurnHelperCard.CardGuid);
      if (matchingCardInHand != null)
      {
        if (XDebug.Verify(lerpToggleTransform != null))
        {
          lerpToggleTransform.PositionOff = matchingCardInHand.transform.position;
          // SnapTo is given the toggle's current ConversionProportion, so the transform is
          // re-placed at once against the new start point.
          lerpToggleTransform.SnapTo(lerpToggleTransform.ConversionProportion);
        }
      }
    }

    public void ShowCard()
    {
      if (XDebug.Verify(BurnHelperCard != null))
      {
        BurnHelperCard.ShowCard(0.65f);
      }
    }

    public void HideCard()
    {
      if (XDebug.Verify(BurnHelperCard != null))
      {
        BurnHelperCard.ThreatenBurn(false);
        BurnHelperCard.ShowCard(0f);
      }
    }

    public void BurnThreaten()
    {
      // The burn threat turns on only while the helper card is shown.
      if (XDebug.Verify(BurnHelperCard != null) && BurnHelperCard.IsCardShown)
      {
        BurnHelperCard.ThreatenBurn(true);
      }
    }


    public void Burn()
    {
      if (XDebug.Verify(BurnHelperCard != null))
      {
        // Takes the same steps as HideCard: clears the threat, then hides the card.
        BurnHelperCard.ThreatenBurn(false);
        BurnHelperCard.ShowCard(0f);
      }
    }

    public void Init(Player tutorialPlayer, CardData cardData)
    {
      gameObject.SetActive(true);
      TutorialPlayer = tutorialPlayer;
      HideTutorial = false;
      HelperAnimator = GetComponent<Animator>();
      if (XDebug.Verify(HelperAnimator != null))
      {
        HelperAnimator.SetBool(AnimatorParamShow, false);
      }
      if (XDebug.Verify(lerpToggleTransform != null))
      {
        var burnCardTarget = lerpToggleTransform.transform.Find("BurnCardTarget");
        if (XDebug.Verify(burnCardTarget != null))
        {
          // The card is created on the first Init only. Later calls re-run its Init with the new
          // card data.
          if (BurnHelperCard == null)
          {
            BurnHelperCard = Card.Instantiate(cardData);
            BurnHelperCard.transform.position = burnCardTarget.position;
            BurnHelperCard.transform.rotation = burnCardTarget.rotation;
            BurnHelperCard.transform.SetParent(burnCardTarget);
            // X and Y are multiplied by the target's local scale, and Z is fixed at 1.
            BurnHelperCard.transform.localScale = new Vector3(
              BurnHelperCard.transform.localScale.x * burnCardTarget.transform.localScale.x,
              BurnHelperCard.transform.localScale.y * burnCardTarget.transform.localScale.y,
              1.0f);
          }

          // The all-players revealed flags are passed for both flag arguments, so the helper card
          // is set up as revealed to every player.
          uint rf = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;

          BurnHelperCard.Init(
            IID.Invalid,
            cardData,
            BurnState.Available,
            0,
            CardFlags.None,
            rf,
            rf,
            false, false); // is not an IID card
          BurnHelperCard.SetDisplayOnly(null);
          BurnHelperCard.SetLayer(gameObject.layer);
          BurnHelperCard.SetActive(true);
          // The card starts fully hidden until ShowCard is called.
          BurnHelperCard.ShowCard(0.0f, false);
          BurnHelperCard.LerpToggle.TransitionSec = 0.7f;

          if (XDebug.Verify(lerpToggleTransform != null))
          {
            // Both endpoints start at the target itself. OnAnimationStart later moves the start
            // point to the real card in hand.
            lerpToggleTransform.PositionOff = burnCardTarget.position;
            lerpToggleTransform.PositionOn = burnCardTarget.position;
          }
        }
      }
    }

    private void Update()
    {
      if (BurnHelperCard != null)
      {
        var hideTutorialAnimation = false;

        var draggedCard = TutorialPlayer.SelectionController.SelectedObject as Card;
        // Only a selected card that is being dragged hides the hint. Other selected objects and
        // cards that aren't moving don't.
        if (draggedCard != null && draggedCard.Dragging)
        {
          hideTutorialAnimation = true;
        }

        hideTutorialAnimation |= HideTutorial;

        if (HelperAnimator != null)
        {
          HelperAnimator.SetBool(AnimatorParamShow, !hideTutorialAnimation);
        }
      }
    }
  } // public class TutorialHelperBurn : TutorialHelperBase
}
