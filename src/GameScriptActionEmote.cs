/*
 * Script action that shows a localized emote for a player as a step in the presentation.
 * Initialize turns the Player expression into an entity evaluator for Player. Execute gets the
 * text, anchors the step to the player's IID when the player can be found, and reserves
 * EmoteShowSec + EmoteFadeSec on the emote channel. When the step runs, it picks one of four Emote
 * calls depending on whether explicit timings and a font size are set.
 */
using UnityEngine;
using Mathf = UnityEngine.Mathf;

namespace BrisaTec.Ccg
{
	public class GameScriptActionEmote : IGameScriptAction
	{
		public string Player;
		public string LocalizationKey;
		public bool ExplicitShowFadeSec;
		public float EmoteShowSec;
		public float EmoteFadeSec;
		public float EmoteFontSize;

		private IEval<Player> PlayerEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			IEval<ISEntity> sEntityEval;
			if (GameScriptEval.ParseOrLog(Player, out sEntityEval))
			{
				PlayerEval = new EvalSEntityToEntity<Player>(sEntityEval);
			}
		}

		public void Execute(ref GameScriptContext context)
		{
			if (XDebug.Verify(PlayerEval != null))
			{
				string localizedText = Localization.Get(LocalizationKey);
				if (XDebug.Verify(localizedText != null))
				{
					GameScriptContext contextCopy = context;
					Player player = GameScriptEval.Evaluate(PlayerEval, ref contextCopy);
					// When the player cannot be found now, the step is queued with a default IID.
					IID anchorIid = default(IID);
					if (player != null)
					{
						anchorIid = player.Iid;
					}
					context.Presentation.Sequence(anchorIid, PresentationChannel.Emote, 0f, EmoteShowSec + EmoteFadeSec, () =>
					{
						if (!player) // getting player at time of emote in case previous entity in presentation sequence was destroyed
						{
							player = GameScriptEval.Evaluate(PlayerEval, ref contextCopy);
						}

						if (XDebug.Verify(player))
						{
							// A font size of 0 means "not set". For example, ExplicitShowFadeSec
							// false with size 0 falls through to the plain Emote call.
							if (ExplicitShowFadeSec && !Mathf.Approximately(EmoteFontSize, 0))
							{
								player.Emote(localizedText, EmoteShowSec, EmoteFadeSec, EmoteFontSize, Color.white);
								return;
							}
							if (ExplicitShowFadeSec && Mathf.Approximately(EmoteFontSize, 0))
							{
								player.EmoteSpecificTime(localizedText, EmoteShowSec, EmoteFadeSec);
								return;
							}
							if (!ExplicitShowFadeSec && !Mathf.Approximately(EmoteFontSize, 0))
							{
								player.EmoteSpecificSize(localizedText, EmoteFontSize);
								return;
							}
							player.Emote(localizedText);
						}
					});
				}
			}
		}
	}
}
