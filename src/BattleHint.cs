using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Hint control for fights (loaded by Hints in place of the zoom hint): shows the panel for one
	/// hint for DisplayTime seconds, or until the overlay is clicked, once per hint (the hint is
	/// then recorded as set). It does not block play (ModalState.BattleHint leaves selection on).
	/// </summary>
	public class BattleHint : MonoBehaviour
	{
		[Serializable]
		public class HintPanel
		{
			public Hint Hint;
			public GameObject Panel;
		}

		public List<HintPanel> Panels = new List<HintPanel>();
		public float DisplayTime = 5f;

		private Coroutine hideCoroutine;

		/// <summary>
		/// On a summon: when the front player's new creature stands in front of an enemy creature,
		/// explains that it blocks it. False when no hint was shown.
		/// </summary>
		public static bool Show(Creature creature)
		{
			if (creature == null || creature.Controller == null || !GameController.IsInstantiated)
				return false;
			Player controller = creature.Controller;
			if (controller.Index != GameController.Instance.FrontPlayerIdx || creature.Lane < 0)
				return false;
			return controller.EnemyTeam.Lanes.GetCreature(creature.Lane) != null && Show(Hint.BlockEnemy);
		}

		/// <summary>
		/// Shows the hint unless hints are off or it was shown before. False when nothing was shown.
		/// </summary>
		public static bool Show(Hint hint)
		{
			if (!GameController.IsInstantiated)
				return false;
			Hints hints = GameController.Instance.Hints;
			if (hints == null || !hints.Enabled || hints.IsSet(hint) || !TutorialController.AllowHints)
				return false;
			BattleHint control = hints.LoadBattleHint();
			if (control == null || !control.show(hint))
				return false;
			hints.Add(hint);
			return true;
		}

		private bool show(Hint hint)
		{
			HintPanel shown = Panels.Find(entry => entry.Hint == hint && entry.Panel != null);
			if (shown == null)
				return false;
			foreach (HintPanel entry in Panels)
				if (entry.Panel != null)
					entry.Panel.SetActive(entry == shown);
			gameObject.SetActive(true);

			ModalStates.Instance.Set(ModalState.BattleHint, this, hide);
			ModalStates.Instance.EnableClickToClear(ModalState.BattleHint);
			this.SafeStopCoroutine(ref hideCoroutine);
			hideCoroutine = this.DoAfterDelay(DisplayTime, () => ModalStates.Instance.Clear(ModalState.BattleHint, this));
			return true;
		}

		private void hide()
		{
			if (this == null)
				return;
			this.SafeStopCoroutine(ref hideCoroutine);
			gameObject.SetActive(false);
		}
	}
}
