/*
 * Audio volumes and mutes are cached in arrays indexed by EAudio and filled by Init; before Init
 * runs, volumes read 0 and mutes read false. Each audio value is stored under its key plus the
 * enum name, such as "AudioVolumeMusic". The on/off options are not cached: every get and set goes
 * straight to PlayerPrefs.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// The player's local settings: audio volumes and mutes, closed captions and the layout
	/// choices of the deck editor and collection. Values live in PlayerPrefs; setters apply at once
	/// and Save writes them to disk.
	/// </summary>
	public class SettingsController : GlobalSingleton<SettingsController> {
		/// <summary>
		/// The names form the PlayerPrefs keys and the slider names, so renaming a value loses its
		/// saved setting.
		/// </summary>
		public enum EAudio {
			Master,
			Music,
			Effects,
			Voice,
			Ambience,
		}

		const float DefaultVolume = 1f;
		const string VolumeKey = "AudioVolume";
		const string MuteKey = "AudioMute";
		const string ClosedCaptionKey = "ClosedCaption";
		const string EditorShowVariantsKey = "EditorShowVariants";
		const string EditorSlugModeKey = "EditorSlugMode";
		const string EditorCollectionSlugModeKey = "EditorCollectionSlugMode";
		const string CollectionShowVariantsKey = "CollectionShowVariants";
		const string HistogramVisibleKey = "HistogramVisible";

		/// <summary>
		/// Sized by the enum's value count and indexed by (int)audio, which holds while the values
		/// stay 0 to n-1.
		/// </summary>
		readonly float[] volumes = new float[Enum.GetValues(typeof(EAudio)).Length];
		readonly bool[] mutes = new bool[Enum.GetValues(typeof(EAudio)).Length];

		public static string GetAudioSliderName(EAudio audio) {
			// For example, Music gives Options_Audio_Music.
			return "Options_Audio_" + audio;
		}

		/// <summary>
		/// Reads every setting from PlayerPrefs.
		/// </summary>
		public void Init() {
			foreach (EAudio audio in Enum.GetValues(typeof(EAudio))) {
				volumes[(int)audio] = PlayerPrefs.GetFloat(VolumeKey + audio, DefaultVolume);
				mutes[(int)audio] = PlayerPrefs.GetInt(MuteKey + audio, 0) != 0;
			}
		}

		/// <summary>
		/// With effective set, the volume heard: 0 when muted, and scaled by the master volume.
		/// </summary>
		public float GetVolume(EAudio audio, bool effective) {
			if (!effective)
				return volumes[(int)audio];
			// A muted master silences every channel.
			if (mutes[(int)audio] || mutes[(int)EAudio.Master])
				return 0f;
			float volume = volumes[(int)audio];
			// For example, Music at 0.5 with Master at 0.8 gives 0.4; Master alone is not scaled
			// by itself.
			if (audio != EAudio.Master)
				volume *= volumes[(int)EAudio.Master];
			return volume;
		}

		public void SetVolume(EAudio audio, float value) {
			// Out-of-range input is clamped, so 1.5 is stored as 1.
			volumes[(int)audio] = Mathf.Clamp01(value);
			PlayerPrefs.SetFloat(VolumeKey + audio, volumes[(int)audio]);
		}

		public bool GetMute(EAudio audio) {
			return mutes[(int)audio];
		}

		public void SetMute(EAudio audio, bool value) {
			mutes[(int)audio] = value;
			PlayerPrefs.SetInt(MuteKey + audio, value ? 1 : 0);
		}

		/// <summary>
		/// Goes through the setters, so PlayerPrefs is updated too, though nothing reaches disk
		/// until Save.
		/// </summary>
		public void RestoreVolumeDefaults() {
			foreach (EAudio audio in Enum.GetValues(typeof(EAudio))) {
				SetVolume(audio, DefaultVolume);
				SetMute(audio, false);
			}
		}

		public void Save() {
			PlayerPrefs.Save();
		}

		public bool ClosedCaption {
			get { return getBool(ClosedCaptionKey, false); }
			set { setBool(ClosedCaptionKey, value); }
		}

		public bool EditorShowVariants {
			get { return getBool(EditorShowVariantsKey, false); }
			set { setBool(EditorShowVariantsKey, value); }
		}

		public bool EditorSlugMode {
			get { return getBool(EditorSlugModeKey, false); }
			set { setBool(EditorSlugModeKey, value); }
		}

		public bool EditorCollectionSlugMode {
			get { return getBool(EditorCollectionSlugModeKey, false); }
			set { setBool(EditorCollectionSlugModeKey, value); }
		}

		public bool CollectionShowVariants {
			get { return getBool(CollectionShowVariantsKey, false); }
			set { setBool(CollectionShowVariantsKey, value); }
		}

		public bool HistogramVisible {
			// The only option here that defaults to on.
			get { return getBool(HistogramVisibleKey, true); }
			set { setBool(HistogramVisibleKey, value); }
		}

		/// <summary>
		/// Stored as int 1 or 0; any nonzero value reads as true.
		/// </summary>
		static bool getBool(string key, bool defaultValue) {
			return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0;
		}

		static void setBool(string key, bool value) {
			PlayerPrefs.SetInt(key, value ? 1 : 0);
		}
	}
}
