using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Password is the UTF-8 bytes of the password.
	/// </summary>
	[Readable(MaxLen = 1000)]
	public class LoginWithPasswordMessage : NetMessage
	{
		public string Email;
		[PasswordField]
		public byte[] Password;
		public bool RememberMe;
		public string GameBuildPlatform;

		LoginWithPasswordMessage() : base(EMessage.LoginWithPassword) { }

		public LoginWithPasswordMessage(string email, byte[] password, bool rememberMe, string gameBuildPlatform)
			: this()
		{
			Email = email;
			Password = password;
			RememberMe = rememberMe;
			GameBuildPlatform = gameBuildPlatform;
		}
	}

	[Readable(MaxLen = 1000)]
	public class LoginWithTokenMessage : NetMessage
	{
		public DBID AccountId;
		[PasswordField]
		public string Token;
		public string GameBuildPlatform;

		LoginWithTokenMessage() : base(EMessage.LoginWithToken) { }

		public LoginWithTokenMessage(DBID accountId, string token, string gameBuildPlatform)
			: this()
		{
			AccountId = accountId;
			Token = token;
			GameBuildPlatform = gameBuildPlatform;
		}
	}

	[Readable(MaxLen = 1000)]
	public class LoginWithOAuth_ClFe : NetMessage
	{
		public OAuthProvider OAuthProvider;
		public string OAuthUserId;
		[PasswordField]
		public string Token;
		public string GameBuildPlatform;

		LoginWithOAuth_ClFe() : base(EMessage.LoginWithOAuth) { }

		public LoginWithOAuth_ClFe(OAuthProvider oauthProvider, string oauthUserId, string token, string gameBuildPlatform)
			: this()
		{
			OAuthProvider = oauthProvider;
			OAuthUserId = oauthUserId;
			Token = token;
			GameBuildPlatform = gameBuildPlatform;
		}
	}

	/// <summary>
	/// The second factor, sent after a "Login TFA" reply.
	/// </summary>
	[Readable(MaxLen = 50)]
	public class LoginWithTwoFactorMessage : NetMessage
	{
		public int Code;

		LoginWithTwoFactorMessage() : base(EMessage.LoginWithTwoFactor) { }

		public LoginWithTwoFactorMessage(int code)
			: this()
		{
			Code = code;
		}
	}

	/// <summary>
	/// Resumes the session after a dropped connection. ActionCount and Checksum describe the game in
	/// progress (0 outside a game); LastRecvSeq is the last reliable message the client got, so the
	/// server resends the ones after it.
	/// </summary>
	[Readable(MaxLen = 300)]
	public class LoginWithReconnectTokenMessage : NetMessage
	{
		public DBID AccountId;
		public ulong ReconnectToken;
		public DBID GameId;
		public int ActionCount;
		public uint Checksum;
		public ulong LastRecvSeq;

		LoginWithReconnectTokenMessage() : base(EMessage.LoginWithReconnectToken) { }

		public LoginWithReconnectTokenMessage(DBID accountId, ulong reconnectToken, DBID gameId, int actionCount, uint checksum, ulong lastRecvSeq)
			: this()
		{
			AccountId = accountId;
			ReconnectToken = reconnectToken;
			GameId = gameId;
			ActionCount = actionCount;
			Checksum = checksum;
			LastRecvSeq = lastRecvSeq;
		}
	}

	[Readable(MaxLen = 50)]
	public class LogoutMessage : NetMessage
	{
		public LogoutMessage() : base(EMessage.Logout) { }
	}
}
