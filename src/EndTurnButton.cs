/*
 * Drives the end-turn button for one player. Init binds the player and sets the label, and Start
 * caches the Animator and XButton on the same GameObject. Every frame, Update re-derives
 * interactability, visibility and the turn-timer visuals from GameController state, then pushes
 * them into Animator parameters. OnButtonClick applies the same enable rules again before ending
 * the turn, sending puzzle matches to Puzzle instead. Update does nothing until the game is valid
 * and Init has supplied a player.
 */
using BrisaTec;

using BrisaTec.Util;

using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class EndTurnButton : MonoBehaviour
	{
		private Player player;
		public Player Player { get {return player; } }

		public Transform ClockRotationTransform;
		public Image BonusFillImage;
		public TextMeshProUGUI Text;
		public Image TimerRing;

		//Animator
		private Animator animator;
		private readonly static int AnimatorParamTimeRemaining = Animator.StringToHash("Time Remaining");
		private readonly static int AnimatorParamOwnersTurn = Animator.StringToHash("Owners Turn");
		private readonly static int AnimatorParamVisible = Animator.StringToHash("Visible");
		private readonly static int AnimatorParamSoftEndTurn = Animator.StringToHash("Soft EndTurn");
		private readonly static int AnimatorParamHasTurnTimer = Animator.StringToHash("Has Turn Timer");

		private XButton button;

		public void Init(Player player)
		{
			this.player = player;
			if( XDebug.Verify(Text != null) )
			{
				// In puzzle matches the button reads RETRY, matching OnButtonClick's routing to
				// Puzzle.OnClickEndTurn.
				string endTurn = (GameController.Instance.MatchType == MatchType.Puzzle) ? "RETRY" : "END TURN";
				Text.text = Localization.Get(endTurn);
			}
		}

		public void Start()
		{
			animator = GetComponent<Animator>();
			button = GetComponent<XButton>();
		}

		public void Update()
		{
			if (!GameController.IsGameValid || Player == null)
			{
				return;
			}

			button.interactable = shouldAppearEnabled();
			bool visible = shouldBeVisible();

			//Timer
			bool hasTurnTimer = GameController.Instance.GetTurnTimeInfo(player.PlayerIdx, out float turnSec, out float bonusTurnSec, out _);
			float totalTurnSec = turnSec + bonusTurnSec;
			if (visible && hasTurnTimer)
			{
				if (player.IsCurrentTurn)
				{
					float turnTimeElapsed = GameController.Instance.GetTurnTimeElapsed();
					float turnTimeRemaining = GameController.Instance.GetTurnTimeRemaining();
					// Bonus time only starts being used once elapsed time passes the base time.
					// With turnSec 30, bonusTurnSec 10 and 35 seconds elapsed, bonusTimeSec is 5
					// and bonusTimeRemaining is 5. At 20 seconds elapsed, bonusTimeSec is 0 and
					// all 10 remain.
					float bonusTimeSec = Mathf.Clamp(turnTimeElapsed - turnSec, 0, bonusTurnSec);
					float bonusTimeRemaining = Mathf.Max(0, bonusTurnSec - bonusTimeSec);

					if (TimerRing != null)
					{
						TimerRing.fillAmount = XMath.LerpRef(1, 0, turnTimeElapsed, 0, totalTurnSec);
					}

					if (BonusFillImage != null)
					{
						BonusFillImage.fillAmount = XMath.LerpRef(0, 1, bonusTimeRemaining, 0, totalTurnSec);
					}

					if (ClockRotationTransform != null)
					{
						float rotation = XMath.LerpRef(0, 360, turnTimeRemaining, 0, totalTurnSec);
						ClockRotationTransform.localEulerAngles = new Vector3(ClockRotationTransform.localEulerAngles.x, ClockRotationTransform.localEulerAngles.y, rotation);
					}

					animator.SetFloat(AnimatorParamTimeRemaining, turnTimeRemaining);
				}
				else // has timer, other player's turn
				{
					if (TimerRing != null)
					{
						TimerRing.fillAmount = 1;
					}

					if (BonusFillImage != null)
					{
						// Outside this player's turn the bonus fill shows the player's whole bonus
						// share of the total span, because none of it is being used.
						BonusFillImage.fillAmount = XMath.LerpRef(0, 1, bonusTurnSec, 0, totalTurnSec);
					}
					animator.SetFloat(AnimatorParamTimeRemaining, 1000);
				}
			}
			else // no timer
			{
				// without a turn timer we don't want to show the timer ui
				if (TimerRing != null)
				{
					TimerRing.fillAmount = 1;
				}

				if (BonusFillImage != null)
				{
					BonusFillImage.fillAmount = 0;
				}

				if (ClockRotationTransform != null)
				{
					ClockRotationTransform.localEulerAngles = new Vector3(ClockRotationTransform.localEulerAngles.x, ClockRotationTransform.localEulerAngles.y, 0);
				}
				animator.SetFloat(AnimatorParamTimeRemaining, 1000);
			}

			animator.SetBool(AnimatorParamVisible, visible);
			// The timer flag is also cleared while the button is hidden, so the Animator never
			// shows a timer on an invisible button.
			animator.SetBool(AnimatorParamHasTurnTimer, visible && hasTurnTimer );
			animator.SetBool(AnimatorParamOwnersTurn, player.IsCurrentTurn);
			animator.SetBool(AnimatorParamSoftEndTurn, player.EndTurnReady);
		}

		public void OnButtonClick()
		{
			// The interactable flag is only refreshed in Update, so the enable rules are checked
			// again here before the turn is ended.
			if (shouldAppearEnabled() && GameController.Instance.CanEndTurn() )
			{
				// When the tutorial shows its reminder, the click is consumed and the turn does
				// not end.
				if ( TutorialController.ShowEndTurnReminder())
				{
					return;
				}

				if( GameController.Instance.MatchType == MatchType.Puzzle )
				{
					Puzzle.OnClickEndTurn(player.PlayerIdx);
				}
				else
				{
					GameController.Instance.EndTurn(player.PlayerIdx);
				}
			}
		}

		private bool shouldBeVisible()
		{
			// Visible if the player has a turn timer, has UI enabled, or the game is a valid
			// four-player match. Always false without a player.
			return player != null && (GameController.Instance.HasTurnTimer(player.Index) ||
				player.IsUiEnabled ||
				(GameController.IsGameValid && GameController.Instance.IsFourPlayer));
		}

		private bool shouldAppearEnabled()
		{
			// Returns false at the first failing rule: global permission to end the turn, tutorial
			// permission, the turn having begun, it being this player's turn with UI enabled, and
			// no end-turn stage set.
			if (player == null)
			{
				return false;
			}

			if (!GameController.Instance.CanEndTurn())
			{
				return false;
			}

			if (!TutorialController.CanEndTurn())
			{
				return false;
			}

			if (!GameController.Instance.HasTurnBegun)
			{
				return false;
			}

			if (!player.IsCurrentTurn || !player.IsUiEnabled)
			{
				return false;
			}

			// Once EndTurnStage leaves None, the button stays disabled until it is None again.
			if (player.EndTurnStage != EndTurnStage.None)
			{
				return false;
			}

			return true;
		}
	}
}
