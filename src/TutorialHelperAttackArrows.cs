/*
 * Draws a set of tutorial arrows from one creature to several lanes. Init destroys every arrow
 * left from an earlier call, creates one arrow per TargetDesc in that target's colour, and starts
 * them all hidden. Update then shows or hides the whole set each frame through tint alpha. It
 * hides them while a creature is being dragged or HideTutorial is set. No Animator show flag is
 * set anywhere in this class.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class TutorialHelperAttackArrows : TutorialHelperBase
  {
    /// <summary>
    /// Names the lane an arrow points at and the arrow's colour. The one-argument constructor takes
    /// the standard action targeting colour from the game database.
    /// </summary>
    public struct TargetDesc
    {
      public Lane lane;
      public Color color;
      public TargetDesc(Lane _lane)
      {
        lane = _lane;
        color = GlobalSingleton<GameDatabase>.Instance.uiData.StandardActionTargetingArrowColor;
      }
      public TargetDesc(Lane _lane, Color _color)
      {
        lane = _lane;
        color = _color;
      }
    };

    private List<TargetingArrowBase> CombatArrows = new List<TargetingArrowBase>();

    public void ShowArrows()
    {
      foreach (var arrow in CombatArrows)
      {
        var tintColor = arrow.TintColor;
        tintColor.a = 0.65f;
        arrow.TintColor = tintColor;
      }
    }

    public void HideArrows()
    {
      foreach (var arrow in CombatArrows)
      {
        var tintColor = arrow.TintColor;
        tintColor.a = 0f;
        arrow.TintColor = tintColor;
      }
    }

    public void Init(Player tutorialPlayer, Creature creature, TargetDesc[] targets)
    {
      foreach (var arrow in CombatArrows)
      {
        // Copied to a local because a foreach variable can't be passed by ref. The list is cleared
        // right after the loop, so it never keeps destroyed arrows.
        TargetingArrowBase arrowCopy = arrow;
        MonoBehaviourUtil.SafeDestroyGameObject(ref arrowCopy);
      }
      CombatArrows.Clear();

      gameObject.SetActive(true);
      TutorialPlayer = tutorialPlayer;
      HideTutorial = false;
      HelperAnimator = GetComponent<Animator>();

      foreach (var targetDesc in targets)
      {
        var target = targetDesc.lane;
        var newArrowObject = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.TargetingArrow, transform);
        // An arrow that fails to instantiate is skipped, so the list may hold fewer arrows than
        // there are targets.
        if (XDebug.Verify(newArrowObject != null))
        {
          newArrowObject.Begin(targetDesc.color, creature.AnimationRoot.transform, target.Transform);
          CombatArrows.Add(newArrowObject);
        }
      }

      // All new arrows start invisible, and Update decides on the next frame whether they show.
      HideArrows();
    }

    private void Update()
    {
      var hideTutorialAnimation = false;

      var cc = SceneSingleton<GameController>.Instance;
      if (cc.IsCreatureDragging())
      {
        hideTutorialAnimation = true;
      }

      hideTutorialAnimation |= HideTutorial;

      if (hideTutorialAnimation)
      {
        HideArrows();
      }
      else
      {
        ShowArrows();
      }
    }
  } // public class TutorialHelperAttackArrows : TutorialHelperBase
}
