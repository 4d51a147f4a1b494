/*
 * Drives the tutorial hint for an attack. Init shows this object and creates the targeting arrow
 * only once, as a child of this object. It aims the arrow from the creature's animation root to
 * CombatArrowTarget and starts it invisible. It also sets the lerp to run from the creature to the
 * lane at index attackLane on the opposing player's team. ShowArrow and HideArrow change only the
 * arrow's tint alpha. Each frame Update sets the Animator's show flag, hiding the hint while a
 * creature is being dragged or HideTutorial is set.
 */
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class TutorialHelperAttack : TutorialHelperBase
  {
    private TargetingArrowBase CombatArrow;
    public Transform CombatArrowTarget;

    public LerpToggleTransform lerpToggleTransform;

    public void ShowArrow()
    {
      // Only the alpha changes, so the colour given to Begin in Init is kept. 0.65 is the visible
      // level and 0 is fully hidden.
      if (XDebug.Verify(CombatArrow != null))
      {
        var tintColor = CombatArrow.TintColor;
        tintColor.a = 0.65f;
        CombatArrow.TintColor = tintColor;
      }
    }

    public void HideArrow()
    {
      if (XDebug.Verify(CombatArrow != null))
      {
        var tintColor = CombatArrow.TintColor;
        tintColor.a = 0f;
        CombatArrow.TintColor = tintColor;
      }
    }

    public void Init(Player tutorialPlayer, Creature creature, int attackLane)
    {
      gameObject.SetActive(true);
      TutorialPlayer = tutorialPlayer;
      HideTutorial = false;
      HelperAnimator = GetComponent<Animator>();
      if (XDebug.Verify(HelperAnimator != null))
      {
        HelperAnimator.SetBool(AnimatorParamShow, false);
      }

      // The arrow is built on the first Init only. Later calls reuse it and just re-aim it with
      // Begin.
      if (CombatArrow == null)
      {
        var p = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.TargetingArrow, transform);
        CombatArrow = p;
      }

      if (XDebug.Verify(CombatArrow != null && CombatArrowTarget != null))
      {
        CombatArrow.Begin(GlobalSingleton<GameDatabase>.Instance.uiData.StandardActionTargetingArrowColor, creature.AnimationRoot.transform, CombatArrowTarget);
        // The arrow is hidden straight after Begin, so it stays invisible until ShowArrow is
        // called.
        HideArrow();
      }

      if (XDebug.Verify(lerpToggleTransform != null))
      {
        lerpToggleTransform.PositionOff = creature.AnimationRoot.transform.position;
        lerpToggleTransform.PositionOn = SceneSingleton<GameController>.Instance.GetOppositePlayer(TutorialPlayer.Index).Team.GetLaneByIndex(attackLane).transform.position;
      }
    }

    private void Update()
    {
      var hideTutorialAnimation = false;

      var cc = SceneSingleton<GameController>.Instance;
      if (cc.IsCreatureDragging())
      {
        hideTutorialAnimation = true;
      }

      // HideTutorial hides the hint even when no creature is being dragged.
      hideTutorialAnimation |= HideTutorial;

      if (HelperAnimator)
      {
        HelperAnimator.SetBool(AnimatorParamShow, !hideTutorialAnimation);
      }
    }

  } // public class TutorialHelperAttack : TutorialHelperBase
}
