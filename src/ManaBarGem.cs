/*
 * Drives the visuals of one mana gem. Init resets it to a blank gem. Set stores the new mana type
 * and gem state and, from the old and new values, picks one animation: flare, discharge when a
 * cost is paid, recharge on refresh, or appear when an empty slot fills; otherwise it falls back
 * to idle. The appear, discharge and recharge steps colour the main gem transparent or clear and
 * show the LerpGem overlay, and animation events call the OnEnd methods, which return to idle.
 * idle recolours the gem from State and plays either the still pose or a glow, which Threaten can
 * swap for a threatening pulse. displayState records which visual is showing, and Set and Threaten
 * read it to decide what may play next.
 */
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ManaBarGem : MonoBehaviour
	{
		public Image Gem;
		public Image Glow;
		public Image LerpGem;
		public ManaType ManaType;
		/// <summary>
		/// Logical state set by Set; setGem and idle choose the gem colour from it.
		/// </summary>
		public GemState State;
		/// <summary>
		/// The visual currently showing, which is separate from State because one-shot animations
		/// run before the gem settles.
		/// </summary>
		public DisplayState displayState;
		public Animator Animator;

		private int index;
		private ManaBar manaBar;
		private Color blankColor;

		public enum DisplayState
		{
			Empty = 0,
			Spent,
			Glow,
			Flare,
			Threaten,
			Appear,
			Recharge,
			Discharge,
			Die,
		}

		public enum GemState
		{
			Empty = 0,
			Unused,
			Temp,
			Used
		}


		static readonly int AnimatorIdle = Animator.StringToHash("ManaBarGemIdle");
		static readonly int AnimatorGlow = Animator.StringToHash("ManaBarGemGlowing");
		static readonly int AnimatorThreaten = Animator.StringToHash("ManaBarGemThreaten");
		static readonly int AnimatorFlare = Animator.StringToHash("ManaBarGemFlare");
		static readonly int AnimatorAppear = Animator.StringToHash("ManaBarGemAppear");
		static readonly int AnimatorRecharge = Animator.StringToHash("ManaBarGemRecharge");
		static readonly int AnimatorDischarge = Animator.StringToHash("ManaBarGemDischarge");

		/// <summary>
		/// Length in seconds of the glow clip; it stays 0 if no clip is found, and glow() then
		/// always starts the clip from its beginning.
		/// </summary>
		private float glowLength = 0;

		void Start()
		{
			// A clip counts as the glow clip only if its name hashes to the same value as the
			// glowing state's name.
			if(XDebug.Verify(Animator!=null,"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarGem.cs",64))
			{
				foreach (var anim in Animator.runtimeAnimatorController.animationClips)
				{
					if(Animator.StringToHash(anim.name)==AnimatorGlow)
						glowLength = anim.length;
				}
				Animator.Play(AnimatorIdle);
			}
			XDebug.Verify((glowLength> 0.1f),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarGem.cs",76);
		}

		public void Init(ManaBar manaBar, int index)
		{
			this.index = index;
			this.manaBar = manaBar;

			transform.localPosition = Vector3.zero;
			transform.localRotation = Quaternion.identity;
			transform.localScale = Vector3.one;

			// ManaType.Count stands for no mana type, and setGem maps it to the blank sprite.
			ManaType = ManaType.Count;
			State = GemState.Empty;

			if (Gem != null)
			{
				// The prefab's starting gem colour is kept so that Empty gems can be restored to
				// it later.
				blankColor = Gem.color;
				if (XDebug.Verify((GameDatabase.Instance.uiData.BlankManaGem != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarGem.cs",92))
				{
					Gem.sprite = GameDatabase.Instance.uiData.BlankManaGem;
					Gem.color = blankColor;
				}
			}
			displayState = DisplayState.Empty;
			
			if (XDebug.Verify((LerpGem != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarGem.cs",99))
			{
				LerpGem.gameObject.SetActive(false);
			}
		}

		void setGemColor(Color color)
		{
			if (Gem != null)
			{
				Gem.color = color;
			}
		}

		void setGem(ManaType manaType)
		{
			if (Gem != null)
			{
				// Count selects the blank sprite. A type at or beyond the end of manaSymbols keeps
				// whatever sprite is already set.
				if (manaType == ManaType.Count)
				{
					Gem.sprite = GameDatabase.Instance.uiData.BlankManaGem;
				}
				else if ((int)manaType < GameDatabase.Instance.uiData.manaSymbols.Length)
				{
					Gem.sprite = GameDatabase.Instance.uiData.manaSymbols[(int)ManaType];
				}

				// The colour comes from State rather than from the manaType argument, so State
				// must already be updated, as Set does.
				switch (State)
				{
					case GemState.Empty:
						setGemColor(blankColor);
						break;

					case GemState.Unused:
						setGemColor(GameDatabase.Instance.uiData.UnspentManaGemColor);
						break;

					case GemState.Temp:
						setGemColor(GameDatabase.Instance.uiData.TempManaGemColor);
						break;

					case GemState.Used:
						setGemColor(GameDatabase.Instance.uiData.SpentManaGemColor);
						break;
				}
			}
		}

		void setLerpGem(Color color, float alpha)
		{
			if (XDebug.Verify((LerpGem != null && (int)ManaType< GameDatabase.Instance.uiData.manaSymbols.Length),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarGem.cs",152))
			{
				LerpGem.gameObject.SetActive(true);
				LerpGem.sprite = GameDatabase.Instance.uiData.manaSymbols[(int)ManaType];
				// Multiplying by (1,1,1,alpha) keeps the RGB values and scales only the alpha; for
				// example, alpha 0 makes the overlay fully transparent while keeping its hue.
				LerpGem.color = color * new Color(1, 1, 1, alpha);
			}
		}

		public void Set(ManaBarBase.RefreshCause refreshCause, ManaType manaType, GemState state, bool flare = false)
		{
			// The previous type and state are saved before being overwritten so the transition can
			// be classified below.
			var prevType = ManaType;
			ManaType = manaType;
			var prevState = State;
			State = state;

			// A flare outranks every other transition and skips setGem entirely.
			if (flare)
			{
				setFlare();
				return;
			}

			// Paying a cost plays the discharge only when the same type goes from Unused to Used;
			// any other pay change falls through to the later cases.
			if (refreshCause == ManaBarBase.RefreshCause.PayCost &&
			    prevType == manaType &&
			    prevState == GemState.Unused &&
			    state == GemState.Used)
			{
				setGem(ManaType);
				spend();
				return;
			}

			// The mirror case: a refresh that turns a Used gem of the same type back to Unused
			// plays the recharge.
			if (refreshCause == ManaBarBase.RefreshCause.Refresh &&
			    prevType == manaType &&
			    prevState == GemState.Used &&
			    state == GemState.Unused)
			{
				setGem(ManaType);
				recharge();
				return;
			}

			// While a flare is showing, a newly filled gem goes straight to idle instead of
			// appearing.
			if (prevState == GemState.Empty
			    && state != GemState.Empty
			    && Gem != null
			    && displayState != DisplayState.Flare)
			{
				setGem(ManaType);
				appear();
				return;
			}

			setGem(ManaType);
			idle();
		}

		void glow()
		{
			if (XDebug.Verify((Glow != null && manaBar!=null
			                                                && manaBar.GlowSprite
			                                                && GameDatabase.UiData.ManaGlowColors != null 
			                                                &&(int)ManaType < GameDatabase.UiData.ManaGlowColors.Length),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarGem.cs",197))
			{
				Glow.sprite = manaBar.GlowSprite;
				Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
			}
			float normalizedTime = 0f; 
			if (glowLength > 0)
			{
				// The phase is taken from the global clock, so gems that start glowing at
				// different moments pulse together. For example, with glowLength 2 and Time.time
				// 5.5, the phase is 1.5 / 2 = 0.75.
				normalizedTime = (Time.time % glowLength) / glowLength;
			}
			Animator.Play(AnimatorGlow, 0, normalizedTime);
			displayState = DisplayState.Glow;
		}

		void threaten()
		{
			if (XDebug.Verify((Glow != null && manaBar!=null
			                                && manaBar.GlowSprite
			                                && GameDatabase.UiData.ManaGlowColors != null
			                                && (int)ManaType < GameDatabase.UiData.ManaGlowColors.Length),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarGem.cs",215))
			{
				Glow.sprite = manaBar.GlowSprite;
				Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
			}

			// Unlike glow, the threaten clip starts from its default time rather than a phase
			// synced to the clock.
			Animator.Play(AnimatorThreaten);
			displayState = DisplayState.Threaten;
		}

		/// <summary>
		/// Maps State to the resting displayState without touching the animator or colours.
		/// </summary>
		void setIdleState()
		{
			switch (State)
			{
				case GemState.Empty:
					displayState = DisplayState.Empty;
					break;

				case GemState.Used:
					displayState = DisplayState.Spent;
					break;

				case GemState.Unused:
				case GemState.Temp:
					displayState = DisplayState.Glow;
					break;
			}
		}

		void idle()
		{
			if (XDebug.Verify((LerpGem != null),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarGem.cs",241))
			{
				// The overlay left on by appear, spend, recharge or flare is hidden whenever the
				// gem settles.
				LerpGem.gameObject.SetActive(false);
			}
			setGem(ManaType);

			// Empty and Used gems rest still, while Unused and Temp gems glow.
			if (State == GemState.Empty || State == GemState.Used)
			{
				if (State == GemState.Empty)
				{
					setGemColor(blankColor);
				}
				else
				{
					setGemColor(GameDatabase.UiData.SpentManaGemColor);
				}
				Animator.Play(AnimatorIdle);
				displayState = State == GemState.Empty ? DisplayState.Empty : DisplayState.Spent;
			}
			else
			{
				if (Gem != null)
				{		
					if (State == GemState.Unused)
					{
						setGemColor(GameDatabase.UiData.UnspentManaGemColor);
					}
					else if (State == GemState.Temp)
					{
						setGemColor(GameDatabase.UiData.TempManaGemColor);
					}
				}
				glow();
			}
		}

		void appear()
		{
			if (Gem != null)
			{
				// The main gem and the overlay both start invisible, and the Appear clip takes
				// over from there; OnEndAppear's idle then restores the real colour and hides the
				// overlay.
				setGemColor(Gem.color * new Color(1, 1, 1, 0));
				setLerpGem(Gem.color, 0);
			}

			if (Glow != null)
			{
				Glow.sprite = manaBar.GlowSprite;
				Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
			}

			Animator.Play(AnimatorAppear);

			displayState = DisplayState.Appear;
		}
		
		// Called by animation event.
		public void OnEndAppear()
		{
			idle();
		}

		void spend()
		{
			if (Glow != null)
			{
				Glow.sprite = manaBar.GlowSprite;
			}

			// The overlay shows the full unspent colour while the main gem is cleared, so the
			// discharge starts from the unspent look. OnEndSpend later clears the glow, and idle
			// shows the spent colour.
			setLerpGem(GameDatabase.UiData.UnspentManaGemColor, 1);

			if (Gem != null)
			{
				setGemColor(Color.clear);
			}
			Animator.Play(AnimatorDischarge);
			displayState = DisplayState.Discharge;
		}

		// Called by animation event.
		public void OnEndSpend()
		{
			if (Glow != null)
			{
				Glow.color = Color.clear;
			}
			idle();
		}

		void recharge()
		{
			if (Glow != null)
			{
				Glow.sprite = manaBar.GlowSprite;
			}

			// The overlay starts at the spent colour, the reverse of spend.
			setLerpGem(GameDatabase.UiData.SpentManaGemColor, 1);

			if (Gem != null)
			{
				setGemColor(Color.clear);
			}
			Animator.Play(AnimatorRecharge);
			displayState = DisplayState.Recharge;
		}

		// Called by animation event.
		public void OnEndRecharge()
		{
			if (Glow != null)
			{
				// The glow sprite and colour are restored before idle restarts the glow.
				Glow.sprite = manaBar.GlowSprite;
				Glow.color = GameDatabase.UiData.ManaGlowColors[(int)ManaType];
			}
			idle();
		}

		public void Kill(ManaType manaType)
		{
		}

		public void setFlare()
		{
			// A flare uses the bar's own flare sprite and per-type colours instead of the shared
			// glow colours.
			if (XDebug.Verify((Glow != null && manaBar != null
			                                && manaBar.FlareSprite
			                                && manaBar.FlareColors != null
			                                && (int)ManaType < manaBar.FlareColors.Length),"D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ManaBarGem.cs",360))
			{
				Glow.sprite = manaBar.FlareSprite;
				Glow.color = manaBar.FlareColors[(int)ManaType];
			}

			setLerpGem(GameDatabase.Instance.uiData.UnspentManaGemColor, 0);			
			Animator.Play(AnimatorFlare);
			displayState = DisplayState.Flare;
		}

		//Called in animation event.
		public void OnEndFlare()
		{
			idle();
		}

		public void Threaten(bool value)
		{
			if (value)
			{
				// Only a glowing gem can become threatened, and only a threatened gem returns to
				// idle; calls made in any other display state are ignored.
				if (displayState == DisplayState.Glow)
				{
					threaten();
				}
			}
			else
			{
				if (displayState == DisplayState.Threaten)
				{
					idle();
				}
			}
		}

		public override string ToString()
		{
			// Reads manaBar.Owner, so Init must have run first.
			return string.Format("{0} Mana Gem {1}", manaBar.Owner, index);
		}
	}
}
