using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Account field rules shared by the client forms and the server. Each validator yields
	/// localization keys, one per broken rule, and nothing when the value is acceptable.
	/// </summary>
	public static class AccountDataShared
	{
		public const int PlayerNameMinLength = 3;
		public const int PlayerNameMaxLength = 15;
		public const int PasswordMinLength = 8;

		/// <summary>
		/// The only characters a player name may contain.
		/// </summary>
		public const string PlayerNameChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_";

		public static IEnumerable<string> ValidatePlayerName(ChatFilter chatFilter, string playerName)
		{
			if (string.IsNullOrEmpty(playerName))
			{
				yield return Globals.FieldRequiredKey;
				yield break;
			}

			if (playerName.Length < PlayerNameMinLength || playerName.Length > PlayerNameMaxLength)
			{
				yield return "ErrorPlayerNameLength";
			}

			foreach (char ch in playerName)
			{
				if (PlayerNameChars.IndexOf(ch) < 0)
				{
					yield return "ErrorPlayerNameChars";
					break;
				}
			}

			if (chatFilter != null && chatFilter.ContainsFilterable(playerName))
			{
				yield return "ErrorPlayerNameFiltered";
			}
		}

		public static IEnumerable<string> ValidateEmail(string email)
		{
			if (string.IsNullOrEmpty(email))
			{
				yield return Globals.FieldRequiredKey;
				yield break;
			}

			// One '@' with text before it, and a dot inside the part after it.
			int at = email.IndexOf('@');
			int dot = email.LastIndexOf('.');
			if (at <= 0 || at != email.LastIndexOf('@') || dot < at + 2 || dot == email.Length - 1 || email.IndexOf(' ') >= 0)
			{
				yield return "ErrorEmailInvalid";
			}
		}

		public static IEnumerable<string> ValidatePassword(string password)
		{
			if (string.IsNullOrEmpty(password))
			{
				yield return Globals.FieldRequiredKey;
				yield break;
			}

			if (password.Length < PasswordMinLength)
			{
				yield return "ErrorPasswordLength";
			}
		}
	}
}
