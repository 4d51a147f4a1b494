/*
 * Shows a player's portrait health and plays damage or heal feedback, holding the new value back
 * until it is applied. ShowHealthEffect first applies any earlier held value, then holds the new
 * one, fires the animator trigger and fills the floating text. The held value reaches the label
 * through UpdatePendingHealth, which runs after a 2 second timer or when called directly. Init
 * must run before SetHealth, because SetHealth reads Player.
 */
using System.Collections;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class PortraitHealth :
		MonoBehaviour
	{
		public TextMeshProUGUI healthText;
		public Animator healthAnimator;
		public TextMeshProUGUI floatingHealthText;
		/// <summary>
		/// int.MaxValue marks that no health value is held; UpdatePendingHealth resets it to this
		/// after applying, so repeated calls do nothing.
		/// </summary>
		private int pendingHealth = int.MaxValue;
		private Coroutine pendingHealthSafetyRoutine;

		public Player Player { get; private set; }

		public void Init( Player player )
		{
			Player = player;
			SetHealth( Player.CurHealth );
		}

		public void ShowHealthEffect( int newHealth, int healthDelta )
		{
			// A zero delta counts as damage here and fires Damage, while the material below picks
			// the default one for it.
			bool damageEffect = healthDelta <= 0;

			// Expire any pending health changes that may have not been received from server for 2s
			UpdatePendingHealth();
			pendingHealth = newHealth;
			MonoBehaviourUtil.SafeStartSingleCoroutine( this, ref pendingHealthSafetyRoutine, DelayedUpdatePendingHealth() );

			if ( XDebug.Verify( healthAnimator != null ) )
			{
				healthAnimator.SetTrigger( damageEffect ? "Damage" : "Heal" );
			}
			else
			{
				// Without an animator there is no trigger to wait on, so the held value is applied
				// at once.
				UpdatePendingHealth();
			}

			if ( XDebug.Verify( floatingHealthText != null ) )
			{
				floatingHealthText.text = newHealth.ToString();
				floatingHealthText.fontSharedMaterial =
					healthDelta > 0 ? GameDatabase.UiData.FloatingHealthTextMaterialUp
					: healthDelta < 0 ? GameDatabase.UiData.FloatingHealthTextMaterialDown
					: GameDatabase.UiData.FloatingHealthTextMaterialDefault;
			}
		}

		public void SetHealth( int health )
		{
			if ( XDebug.Verify( healthText != null ) )
			{
				healthText.text = health.ToString();
			}

			// Portrait Health represents both player's unsused healths.  Make sure to update
			// the less used health whenever the player's health changes.
			if ( Player.BurnHealthIndicator != null )
			{
				Player.BurnHealthIndicator.SetHealthText( health );
			}
		}

		IEnumerator DelayedUpdatePendingHealth()
		{
			yield return new WaitForSeconds( 2f );
			UpdatePendingHealth();
		}

		public void UpdatePendingHealth()
		{
			MonoBehaviourUtil.SafeStopCoroutine( this, ref pendingHealthSafetyRoutine );
			if ( pendingHealth != int.MaxValue )
			{
				SetHealth( pendingHealth );
				pendingHealth = int.MaxValue;
			}
		}
	}
}
