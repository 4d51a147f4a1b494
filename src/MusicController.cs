using UnityEngine;

using Moona;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Plays one music track at a time: the menu, matchmaking, the match-found sting or the battle
	/// track for the battle mode, plus a tension layer while the turn timer runs low. Changing the
	/// track fades the old one out over FadeTime. MusicVolumeCap and ApplicationFocusMute scale
	/// whatever plays.
	/// </summary>
	public class MusicController : MonoBehaviour
	{
		public enum MusicModeT
		{
			None,
			Menu,
			Matchmaking,
			MatchFound,
			Battle,
		}

		public enum BattleModeT
		{
			BattleActive,
			BattlePassive,
			BattleVictory,
			BattleDefeat,
		}

		public MSound MenuMusic;
		public MSound MatchmakingMusic;
		public MSound MatchFoundMusic;
		public MSound BattleActiveMusic;
		public MSound BattlePassiveMusic;
		public MSound BattleVictoryMusic;
		public MSound BattleDefeatMusic;
		public MSound TimerWarningTension;

		public float FadeTime = 1f;

		/// <summary>
		/// Seconds of turn time left at which the tension layer starts.
		/// </summary>
		public float TimerWarningTensionStartTime = 15f;

		public MusicModeT MusicMode { get; private set; }

		/// <summary>
		/// Upper bound on the music volume, 0 to 1; lowered while voice lines play.
		/// </summary>
		public float MusicVolumeCap { get; set; } = 1f;

		/// <summary>
		/// Silences the music, e.g. while the window is minimized.
		/// </summary>
		public bool ApplicationFocusMute { get; set; }

		private MSound currentTrack;
		private MHandle currentHandle;
		private MHandle tensionHandle;

		public void PlayMenu()
		{
			play(MusicModeT.Menu, MenuMusic);
		}

		public void SetMatchmaking(bool matchmaking)
		{
			if (matchmaking)
			{
				play(MusicModeT.Matchmaking, MatchmakingMusic);
			}
			else if (MusicMode == MusicModeT.Matchmaking)
			{
				// Leaving the queue without a match goes back to the menu music.
				PlayMenu();
			}
		}

		public void PlayMatchFound()
		{
			play(MusicModeT.MatchFound, MatchFoundMusic);
		}

		public void PlayBattle(BattleModeT battleMode)
		{
			switch (battleMode)
			{
				case BattleModeT.BattleActive:
					play(MusicModeT.Battle, BattleActiveMusic);
					break;
				case BattleModeT.BattlePassive:
					play(MusicModeT.Battle, BattlePassiveMusic);
					break;
				case BattleModeT.BattleVictory:
					stopTension();
					play(MusicModeT.Battle, BattleVictoryMusic);
					break;
				case BattleModeT.BattleDefeat:
					stopTension();
					play(MusicModeT.Battle, BattleDefeatMusic);
					break;
			}
		}

		/// <summary>
		/// A negative fade time means FadeTime.
		/// </summary>
		public void Stop(float fadeTime = -1f)
		{
			fadeOut(currentHandle, fadeTime);
			currentHandle = null;
			currentTrack = null;
			stopTension();
			MusicMode = MusicModeT.None;
		}

		/// <summary>
		/// Called every frame of a match: the tension layer plays while the running turn timer is
		/// at or under TimerWarningTensionStartTime.
		/// </summary>
		public void UpdateTimerWarning(float turnTimeRemaining, bool isTurnTimerPaused)
		{
			bool tension = MusicMode == MusicModeT.Battle && !isTurnTimerPaused
				&& turnTimeRemaining > 0f && turnTimeRemaining <= TimerWarningTensionStartTime;

			if (tension && tensionHandle == null && TimerWarningTension != null)
			{
				tensionHandle = TimerWarningTension.Play2D();
				applyVolume(tensionHandle);
			}
			else if (!tension)
			{
				stopTension();
			}
		}

		void Update()
		{
			applyVolume(currentHandle);
			applyVolume(tensionHandle);
		}

		private void play(MusicModeT mode, MSound track)
		{
			MusicMode = mode;
			// The track already playing carries on rather than restarting.
			if (track == currentTrack && currentHandle != null && currentHandle.IsPlaying())
			{
				return;
			}

			fadeOut(currentHandle, -1f);
			currentTrack = track;
			currentHandle = track != null ? track.Play2D() : null;
			applyVolume(currentHandle);
		}

		private void stopTension()
		{
			fadeOut(tensionHandle, -1f);
			tensionHandle = null;
		}

		private void fadeOut(MHandle handle, float fadeTime)
		{
			if (handle != null)
			{
				handle.Stop(MUtil.StopMode.FadeOut, fadeTime < 0f ? FadeTime : fadeTime);
			}
		}

		private void applyVolume(MHandle handle)
		{
			if (handle != null)
			{
				handle.VolumeScale = ApplicationFocusMute ? 0f : Mathf.Clamp01(MusicVolumeCap);
			}
		}
	}
}
