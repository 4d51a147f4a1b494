/*
 * Runs one card's pack-opening animation as a small state machine, mirroring each state into
 * Animator bool parameters and reporting reveal progress and pointer events to the owning altar. A
 * card is reset, initialized with an altar and card data, pulled from the pack, waits over the
 * altar, reveals and finally hides; OnAnimatedOutOfPack and OnRevealed advance the waiting and
 * revealed steps. When the Animator is not initialized or the object is inactive, the reset is
 * deferred through pendingReset. An Initialize that arrives while a reset is pending is held in
 * pendingInitialize until resetAnimator has run.
 */
using System;
using Moona;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public class PackOpenCard : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler
	{
		/// <summary>
		/// Parameter and state hashes are computed once, so per-call Animator lookups avoid string
		/// hashing.
		/// </summary>
		private static readonly int animatorStateIdle = Animator.StringToHash("Idle");
		private static readonly int animatorParamReveal = Animator.StringToHash("Reveal");
		private static readonly int animatorParamRotateClockwise = Animator.StringToHash("RotateClockwise");
		private static readonly int animatorParamThreatenReveal = Animator.StringToHash("ThreatenReveal");
		private static readonly int animatorParamPrestige = Animator.StringToHash("Prestige");
		private static readonly int animatorParamCommon = Animator.StringToHash("Common");
		private static readonly int animatorParamUncommon = Animator.StringToHash("Uncommon");
		private static readonly int animatorParamRare = Animator.StringToHash("Rare");
		private static readonly int animatorParamEpic = Animator.StringToHash("Epic");
		private static readonly int animatorParamHide = Animator.StringToHash("Hide");
		private static readonly int animatorParamAnimatingOutOfPack = Animator.StringToHash("AnimatingOutOfPack");
		private static readonly int animatorParamHideEffects = Animator.StringToHash("HideEffects");
		private static readonly int animatorParamHoverCycleOffset = Animator.StringToHash("HoverCycleOffset");
		private static readonly int animatorParamHoverCycleSpeed = Animator.StringToHash("HoverCycleSpeed");

		/// <summary>
		/// Reveal acts only from WaitingForReveal, so a card must have been pulled from the pack
		/// before it can flip.
		/// </summary>
		public enum RevealStateT
		{
			Hidden,
			PullingFromPack,
			WaitingForReveal,
			Revealing,
			Revealed
		}


		public Animator Animator;
		public Transform CardRootMotion;
		public Transform CardDisplayTarget;
		public Transform CardParent;

		/// <summary>
		/// Null before Initialize and after ResetCard; the pointer handlers then drop their events.
		/// </summary>
		private PackOpenAltar altar;
		/// <summary>
		/// Set when the Animator could not be reset immediately; while set, Initialize defers its
		/// rarity flags.
		/// </summary>
		private bool pendingReset;
		/// <summary>
		/// Set by Initialize during a pending reset, and consumed at the end of resetAnimator.
		/// </summary>
		private bool pendingInitialize;

#region Debugging
		public EditorCard EditorCard { get; set; }
#endregion

		public RevealStateT RevealState { get; set; }

		public void SetActive(bool active)
		{
			gameObject.SetActive(active);
		}
		
		/// <summary>
		/// Finishes a reset that was deferred because the object was inactive.
		/// </summary>
		public void OnEnable()
		{
			if (pendingReset)
			{
				resetAnimator();
				pendingReset = false;
			}
		}

		public void Update()
		{
			if (EditorCard != null)
			{
				if (RevealState == RevealStateT.WaitingForReveal)	// Currently flying over altar
				{
					// With Space held, commons and uncommons flip once every card is waiting or
					// further on. Rares and epics flip only after all commons and uncommons are
					// revealed; before that, they only start the threaten effect.
					if (Input.GetKey(KeyCode.Space))
					{
						var rarity = EditorCard.CardData.rarity;
						if (rarity == CardRarity.Common || rarity == CardRarity.Uncommon)
						{
							if (altar.AreAllCardsWaitingForRevealOrFurther())	// Quick check make sure at least one full card and only common and uncommon
							{
								Reveal(true); // Clockwise is default direction for commons and uncommons
							}
						}
						else
						{
							if (altar.AreAllCommonsAndUncommonsRevealed()) // Rare and Epic
							{
								Reveal(true);
							}
							else if (altar.AreAllCardsWaitingForRevealOrFurther()) // If slowpoke player went over commons and reveal is happening...
							{
								// Just start the threaten if all in position, don't full reveal.
								ThreatenReveal(true);
							}
						}
					}
				}
			}
		}

		public void ResetCard()
		{
			RevealState = RevealStateT.Hidden;
			altar = null;
			EditorCard = null;

			// Resets now only when the Animator is initialized and the object is active; the two
			// other cases defer the reset.
			if (Animator.isInitialized && gameObject.activeInHierarchy)
			{
				resetAnimator();
			}
			else
			{
				if (!Animator.isInitialized && gameObject.activeInHierarchy)
				{
					pendingReset = true;
					// Active but with an uninitialized Animator, the reset is retried next frame.
					// pendingReset stays true until then, so an Initialize in between is deferred.
					MonoBehaviourUtil.DoNextFrame(this, () =>
					{
						resetAnimator();
						pendingReset = false;
					});
				}
				else
				{
					// Inactive object: OnEnable completes the reset.
					pendingReset = true;
				}
			}
		}

		private void resetAnimator()
		{
			Animator.SetBool(animatorParamPrestige, false);
			Animator.SetBool(animatorParamCommon, false);
			Animator.SetBool(animatorParamUncommon, false);
			Animator.SetBool(animatorParamRare, false);
			Animator.SetBool(animatorParamEpic, false);
			Animator.SetBool(animatorParamThreatenReveal, false);
			Animator.SetBool(animatorParamReveal, false);
			Animator.SetBool(animatorParamRotateClockwise, false);
			Animator.SetBool(animatorParamHide, false);
			Animator.SetBool(animatorParamAnimatingOutOfPack, false);
			Animator.SetBool(animatorParamHideEffects, false);
			// The random offset lies in [0,1] and the speed in [0.5,1]; for example, a value of
			// 0.4 gives a speed of 0.7, so cards hover out of phase.
			Animator.SetFloat(animatorParamHoverCycleOffset, UnityEngine.Random.value);
			Animator.SetFloat(animatorParamHoverCycleSpeed, 0.5f + UnityEngine.Random.value * 0.5f);
			// Idle is played only after every flag is cleared, so the card does not jump back into
			// a reveal or hide transition.
			Animator.Play(animatorStateIdle);

			// Rarity flags are applied after the clearing above; applied before it, they would be
			// wiped.
			if (pendingInitialize)
			{
				InitializeInternal();
				pendingInitialize = false;
			}
		}

		public void Initialize(PackOpenAltar altar, EditorCard editorCard)
		{
			RevealState = RevealStateT.Hidden;
			this.altar = altar;
			EditorCard = editorCard;

			// While a reset is pending, setting rarity flags now would be undone by resetAnimator,
			// so they wait.
			if (pendingReset)
			{
				pendingInitialize = true;
				return;
			}
			
			InitializeInternal();
		}

		private void InitializeInternal()
		{
			if (EditorCard != null)
			{
				// Rarity flags are set only for a valid setup GUID; otherwise the card keeps no
				// rarity flag.
				if (EditorCard.setupAsGuid.IsValid)
				{
					// A vanity card uses Prestige instead of its rarity flag, except a vanity
					// Epic, which still takes the Epic flag.
					if (EditorCard.CardData.IsVanity && EditorCard.CardData.rarity != CardRarity.Epic)
					{
						Animator.SetBool(animatorParamPrestige, true);
					}
					else
					{
						switch (EditorCard.CardData.rarity)
						{
							case CardRarity.Common:
								Animator.SetBool(animatorParamCommon, true);
								break;
							case CardRarity.Uncommon:
								Animator.SetBool(animatorParamUncommon, true);
								break;
							case CardRarity.Rare:
								Animator.SetBool(animatorParamRare, true);
								break;
							case CardRarity.Epic:
								Animator.SetBool(animatorParamEpic, true);
								break;
						}					
					}
				}
			}
		}

		public void StartAnimatingOutOfPack()
		{
			RevealState = RevealStateT.PullingFromPack;
			Animator.SetBool(animatorParamAnimatingOutOfPack, true);
		}

		public void SetHideEffects(bool hideEffects)
		{
			Animator.SetBool(animatorParamHideEffects, hideEffects);
		}
		
		public void OnAnimatedOutOfPack()
		{	
			RevealState = RevealStateT.WaitingForReveal;
			Animator.SetBool(animatorParamAnimatingOutOfPack, false);
		}
		
		public void ThreatenReveal(bool threaten)
		{
			// Acting only on a change keeps the loop sound from being restarted or stopped again
			// on repeated calls.
			if (threaten != Animator.GetBool(animatorParamThreatenReveal))
			{
				Animator.SetBool(animatorParamThreatenReveal, threaten);
				if (threaten)
				{
					AudioData.Instance.PackOpeningCardThreatenRevealLoop?.Play2D();
				}
				else
				{
					AudioData.Instance.PackOpeningCardThreatenRevealLoop?.Stop();
				}
			}
		}
		
		public void Reveal(bool clockwise = true)
		{
			// Repeated or early calls do nothing, so the reveal sound and the altar notification
			// happen once per reveal.
			if (RevealState != RevealStateT.WaitingForReveal) return;

			RevealState = RevealStateT.Revealing;
			ThreatenReveal(false);

			var g = AudioData.Instance;
			// The flip sound follows rarity, and an unlisted rarity yields no sound; a vanity
			// non-Epic card then overrides it with the prestige sound.
			MSound revealSound =
				EditorCard.Rarity == CardRarity.Common ? g.PackOpeningCardFlipCommon :
				EditorCard.Rarity == CardRarity.Uncommon ? g.PackOpeningCardFlipUncommon :
				EditorCard.Rarity == CardRarity.Rare ? g.PackOpeningCardFlipRare :
				EditorCard.Rarity == CardRarity.Epic ? g.PackOpeningCardFlipMythic :
				null;
			if (EditorCard.CardData.IsVanity && EditorCard.Rarity != CardRarity.Epic)
			{
				revealSound = g.PackOpeningCardFlipPrestige;
			}
			revealSound?.Play2D();
			
			Animator.SetBool(animatorParamRotateClockwise, clockwise);
			Animator.SetBool(animatorParamReveal, true);
			
			// The altar is notified only when the check passes, so a card revealed without
			// Initialize still animates.
			if (XDebug.Verify(altar != null))
			{
				altar.OnRevealing(this);
			}
		}

		public void OnRevealed()
		{
			RevealState = RevealStateT.Revealed;

			if (XDebug.Verify(altar != null))
			{
				altar.OnRevealed(this);
			}
		}

		public void Hide()
		{
			RevealState = RevealStateT.Hidden;
			// Hide sets the parameters only on a live Animator; otherwise it marks a full reset to
			// run once the card is enabled.
			if (Animator.isInitialized && gameObject.activeInHierarchy)
			{
				Animator.SetBool(animatorParamReveal, false);
				Animator.SetBool(animatorParamHide, true);
			}
			else
			{
				pendingReset = true;
			}
		}

		public void OnPointerEnter(PointerEventData data)
		{
			if (altar != null)
			{
				altar.OnPackOpenCardPointerEnter(data, this);
			}
		}
		
		public void OnPointerExit(PointerEventData data)
		{
			if (altar != null)
			{
				altar.OnPackOpenCardPointerExit(data, this);
			}
		}
		
		public void OnPointerDown(PointerEventData data)
		{
			if (altar != null)
			{
				altar.OnPackOpenCardPointerDown(data, this);
			}
		}

		public void OnPointerClick(PointerEventData data)
		{
			if (altar != null)
			{
				altar.OnPackOpenCardPointerClick(data, this);
			}
		}
	}
}
