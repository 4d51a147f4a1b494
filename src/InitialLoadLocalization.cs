using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Proto-postload-Localization for the InitialLoad scene.
	/// Just have one system handle both and allow it to survive AssetBundle load.
	/// Currently only has English, has monolithic dictionaries in this file
	/// </summary>
	class InitialLoadLocalization
	{
		public const string LocaleEnglish = "English";

		/// <summary>
		/// Created on first use and kept for the process, independent of scenes and asset bundles.
		/// </summary>
		private static InitialLoadLocalization instance;
		public static InitialLoadLocalization Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new InitialLoadLocalization();
				}
				return instance;
			}
		}

		// [LocaleName][StringName] == String
		// ex InitialLoadController: LocaleToStringTable[English]["Downloading"]
		private Dictionary<string, Dictionary<string, string>> LocaleToStringTable = new Dictionary<string, Dictionary<string, string>>();
		/// <summary>
		/// Only English is filled in. A locale with no table makes every lookup miss.
		/// </summary>
		private string CurrentLocale = LocaleEnglish;

		//docblock InitialLoadLocalization  Localized strings. 
		public InitialLoadLocalization()
		{
			LocaleToStringTable[LocaleEnglish] = new Dictionary<string, string>
			{
				{ "Downloading", "Downloading..." },
				{ "NetworkError", "Network Error." },
				{ "NetworkErrorHttp", "Network Error (Http {0})." },
				{ "InternalError", "Internal Error." },
				{ "Retry", "Retry" },
				{ "Quit", "Quit" },
			};
		}

		/// <summary>
		/// Get a localized string for the current locale.
		/// Keys for unimplemented locale should just return the english.
		/// Alternatively, our systems should be loading up English if there's no Locale module loading.
		/// </summary>
		public string Get(string key)
		{
			// A missing key returns a visible marker rather than null. Get("Foo") gives "missing
			// string[Foo]". Callers passing error messages as keys get this marker for unknown
			// ones.
			if (!tryGetKeyInternal(key, out string localizedString))
			{
				localizedString = "missing string[" + key + "]";
			}
			return localizedString;
		}

		/// <summary>
		/// Get a localized string for the current locale, and use the arguments.
		/// </summary>
		public string GetFormatted(string key, params object[] args)
		{
			string localizedString;
			if (tryGetKeyInternal(key, out string formatString))
			{
				try
				{
					// A bad pattern or too few arguments is caught here.
					// GetFormatted("NetworkErrorHttp", 404) gives "Network Error (Http 404)."
					localizedString = string.Format(formatString, args);
				}
				catch
				{
					localizedString = "format error[" + key + "]";
				}
			}
			else
			{
				localizedString = "missing string[" + key + "]";
			}
			return localizedString;
		}

		private bool tryGetKeyInternal(string key, out string localizedString)
		{
			bool keyExists = false;
			localizedString = null;
			if (LocaleToStringTable.TryGetValue(CurrentLocale, out Dictionary<string, string> stringTable))
			{
				keyExists = stringTable.TryGetValue(key, out localizedString);
			}
			return keyExists;
		}
	}
}
