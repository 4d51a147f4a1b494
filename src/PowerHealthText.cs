/*
 * Displays a power or health number and keeps its Animator parameters in step with public values
 * set by the caller. Callers fill CurrentValue, BaseValue, MaxValue and the flags, then call
 * Rebuild. Rebuild writes the text at once and runs rebuild when the Animator is initialized,
 * otherwise after a fixed update. rebuild compares a private snapshot against the values derived
 * now and sends only changes, so each bool parameter is set on a transition rather than on every
 * call.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Moona;
using Text = UnityEngine.UI.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PowerHealthText : MonoBehaviour
	{
		public Animator Animator;
		public global::TypogenicText Text;

		public int BaseValue;
		public int CurrentValue;
		public int MaxValue;
		public float AnimationTime;

		public bool HealthChange;
		public bool LifeSupport;
		public bool HasStealthAndHidden;

		/// <summary>
		/// All three derived states are false while HasStealthAndHidden is set; for example
		/// BaseValue 4, MaxValue 6 and CurrentValue 3 give Buffed and Damaged.
		/// </summary>
		public bool Buffed => !HasStealthAndHidden && MaxValue > BaseValue;
		public bool Debuffed => !HasStealthAndHidden && MaxValue < BaseValue;
		public bool Damaged => !HasStealthAndHidden && CurrentValue < MaxValue;
		public bool SpecialBuffed { get; set; }

		private bool pendingRebuild = false;

		private static readonly int ParamBuffed = Animator.StringToHash( "Buffed" );
		private static readonly int ParamDebuffed = Animator.StringToHash( "Debuffed" );
		private static readonly int ParamSpecialBuffed = Animator.StringToHash( "SpecialBuff" );
		private static readonly int ParamLifeSupport = Animator.StringToHash( "LifeSupport" );
		private static readonly int ParamDamaged = Animator.StringToHash( "Damaged" );
		private static readonly int ParamChanged = Animator.StringToHash( "Changed" );
		private static readonly int ParamDelta = Animator.StringToHash( "Delta" );
		private static readonly int ParamCurrentValue = Animator.StringToHash( "CurrentValue" );
		private static readonly int ParamHealthChange = Animator.StringToHash( "HealthChange" );

		/// <summary>
		/// Snapshot from the previous rebuild; it starts at 0 and false, so the first rebuild sends
		/// only true values and a delta equal to CurrentValue.
		/// </summary>
		private int currentValue;
		private bool	buffed;
		private bool	debuffed;
		private bool specialBuffed;
		private bool	damaged;
		private bool	lifeSupport;

		public void Rebuild()
		{
			if ( Animator.isInitialized )
			{
				rebuild();
			}
			else if ( !pendingRebuild && gameObject != null && gameObject.activeInHierarchy )
			{
				// pendingRebuild keeps a single delayed rebuild queued; an inactive object gets
				// none, so its Animator is left unchanged while the text is still updated below.
				StartCoroutine( rebuildDelayed() );
				pendingRebuild = true;
			}

			if ( HasStealthAndHidden )
			{
				Text.Text = '*'.ToString();
			}
			else
			{
				Text.Text = CurrentValue.ToString();
			}
		}

		void rebuild()
		{
			// These locals hold the old snapshot and shadow the properties, so this.X below means
			// the freshly derived value.
			var SpecialBuffed = specialBuffed;
			var Buffed = buffed;
			var Debuffed = debuffed;
			var Damaged = damaged;

			// For example, a cached 3 and a CurrentValue of 5 give delta 2, which sends
			// CurrentValue 5, Delta 2 and the Changed trigger.
			var delta = CurrentValue - currentValue;
			if ( delta != 0 )
			{
				Animator.SetInteger( ParamCurrentValue, CurrentValue );
				Animator.SetInteger( ParamDelta, delta );
				Animator.SetTrigger( ParamChanged );
			}

			buffed = this.Buffed;
			debuffed = this.Debuffed;
			specialBuffed = this.SpecialBuffed;
			damaged = this.Damaged;
			currentValue = CurrentValue;

			if ( HealthChange )
			{
				Animator.SetTrigger( ParamHealthChange );
			}
			// HealthChange is one-shot: it is cleared whether or not it fired.
			HealthChange = false;

			var lifeSupport = LifeSupport && !HasStealthAndHidden;
			if ( this.lifeSupport != lifeSupport )
			{
				this.lifeSupport = lifeSupport;
				Animator.SetBool( ParamLifeSupport, this.lifeSupport );
			}

			if ( !Damaged && this.Damaged )
			{
				Animator.SetBool( ParamDamaged, true );
			}
			else if ( Damaged && !this.Damaged )
			{
				Animator.SetBool( ParamDamaged, false );
			}

			if ( !SpecialBuffed && this.SpecialBuffed )
			{
				Animator.SetBool( ParamSpecialBuffed, true );
			}
			else if ( SpecialBuffed && !this.SpecialBuffed )
			{
				Animator.SetBool( ParamSpecialBuffed, false );
			}

			if ( !Buffed && this.Buffed )
			{
				Animator.SetBool( ParamBuffed, true );
			}
			else if ( Buffed && !this.Buffed )
			{
				Animator.SetBool( ParamBuffed, false );
			}

			if ( !Debuffed && this.Debuffed )
			{
				Animator.SetBool( ParamDebuffed, true );
			}
			else if ( Debuffed && !this.Debuffed )
			{
				Animator.SetBool( ParamDebuffed, false );
			}
		}

		/// <summary>
		/// Clears the pending flag after a fixed update and runs Rebuild again.
		/// </summary>
		IEnumerator rebuildDelayed()
		{
			yield return BrisaTec.Util.TempObject.WaitForFixedUpdate;
			
			// Cleared before calling Rebuild so that, if the Animator is still not initialized,
			// another delayed attempt can be queued.
			pendingRebuild = false;
			Rebuild();
		}
	}
}
