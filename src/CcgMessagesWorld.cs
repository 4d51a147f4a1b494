/*
 * Defines the network messages exchanged in the game's account, settings and player-data flows,
 * each a NetMessage subclass that hands its EMessage code to the base constructor. Request and
 * reply classes often share one code, as ClientHelloMessage and GreetingsMessage both use Hello,
 * so the class type is what tells them apart. Most classes pair a private parameterless
 * constructor, which sets only the code, with a public one that fills the fields. Public
 * constructors that chain to this() instead of base(code, token) set no token. Readable and
 * PasswordField attributes mark classes and fields, and this code does not act on them.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace BrisaTec.Ccg
{
	[Readable(MaxLen = 80)]
	public class ClientHelloMessage : NetMessage
	{
		public string ClientVersion;

		/// <summary>
		/// Sets only the Hello code, leaving the token at its default and ClientVersion null.
		/// </summary>
		ClientHelloMessage() : base(EMessage.Hello) { }

		public ClientHelloMessage(ulong token, string clientVersion)
			: base(EMessage.Hello, token)
		{
			ClientVersion = clientVersion;
		}
	}


	[Readable(MaxLen = 150)]
	public class GreetingsMessage : NetMessage
	{
		public string Name;
		public string Version;
		public string LoginAlert;
		public TitleTextPair ServerAnnouncement;

		/// <summary>
		/// The date-time of the server.
		/// Note the time zone should be "UTC".
		/// Do not let the server's time zone add confusion.
		/// </summary>
		public DateTime ServerTimeUtc;
		

		/// <summary>
		/// Uses the same Hello code as ClientHelloMessage, so code alone cannot separate the
		/// greeting from the hello.
		/// </summary>
		GreetingsMessage() : base(EMessage.Hello) { }

		public GreetingsMessage(ulong token, string name, string version, string loginAlert, TitleTextPair serverAnnouncement, DateTime serverTimeUtc)
			: base(EMessage.Hello, token)
		{
			Name = name;
			Version = version;
			LoginAlert = loginAlert;
			ServerAnnouncement = serverAnnouncement;
			ServerTimeUtc = serverTimeUtc;
		}
	}

	[Readable(MaxLen=50)]
	public class CreateGuestAccountMessage_ClFe : NetMessage
	{
		CreateGuestAccountMessage_ClFe() : base(EMessage.CreateGuestAccount) { }
		
		public CreateGuestAccountMessage_ClFe(ulong token)
			: base(EMessage.CreateGuestAccount, token)
		{ }
	}


	/// <summary>
	/// Carries no Readable attribute, unlike the request it answers, and both use the
	/// CreateGuestAccount code.
	/// </summary>
	public class CreateGuestAccountResponseMessage_FeCl : NetMessage
	{
		public DBID AccountId;

		[PasswordField]
		public string Password;

		CreateGuestAccountResponseMessage_FeCl() : base(EMessage.CreateGuestAccount) { }

		public CreateGuestAccountResponseMessage_FeCl(ulong token, DBID accountId, string password)
			: base(EMessage.CreateGuestAccount, token)
		{
			AccountId = accountId;
			Password = password;
		}
	}


	public class GuestAccountRegisterPendingMessage : NetMessage
	{
		public DBID AccountId;
		public string PendingEmail;
		public string PlayerName;
		[PasswordField]
		public string PasswordHash;

		GuestAccountRegisterPendingMessage() : base(EMessage.GuestAccountRegisterPending) { }
		/// <summary>
		/// Chains to this(), so the base receives no token; the same holds for every public
		/// constructor here that calls this() without a later Token assignment.
		/// </summary>
		public GuestAccountRegisterPendingMessage(DBID accountId, string pendingEmail, string playerName, string passwordHash) : this()
		{
			AccountId = accountId;
			PendingEmail = pendingEmail;
			PlayerName = playerName;
			PasswordHash = passwordHash;
		}
	}


	public class GuestAccountRegisteredMessage : NetMessage
	{
		public DBID AccountId;
		public string VerifiedEmail;

		GuestAccountRegisteredMessage() : base(EMessage.GuestAccountRegistered) { }
		public GuestAccountRegisteredMessage(DBID accountId, string verifiedEmail) : this()
		{
			AccountId = accountId;
			VerifiedEmail = verifiedEmail;
		}
	}


	/// <summary>
	/// Readable allows 5000 here against 500 for the browser request, and the class carries the
	/// provider with a code string.
	/// </summary>
	[Readable(MaxLen=5000)]
	public class LinkOAuthProvider_ClFe : NetMessage
	{
		public OAuthProvider OAuthProvider;
		public string OAuthCode;

		LinkOAuthProvider_ClFe() : base(EMessage.LinkOAuthProvider) { }
		
		public LinkOAuthProvider_ClFe(ulong token, OAuthProvider oauthProvider, string oauthCode)
			: base(EMessage.LinkOAuthProvider, token)
		{
			this.OAuthProvider = oauthProvider;
			OAuthCode = oauthCode;
		}
	}

	[Readable(MaxLen=500)]
	public class LinkOAuthProviderBrowser_ClFe : NetMessage
	{
		LinkOAuthProviderBrowser_ClFe() : base(EMessage.LinkOAuthProviderBrowser) { }
		
		/// <summary>
		/// Carries only the token; the reply comes back as LinkOAuthProviderBrowserResponse_FeCl
		/// under the same LinkOAuthProviderBrowser code.
		/// </summary>
		public LinkOAuthProviderBrowser_ClFe(ulong token)
			: base(EMessage.LinkOAuthProviderBrowser, token)
		{ }
	}

	[Readable(MaxLen=500)]
	public class LinkRegisterRhinoAccount_ClFe : NetMessage
	{
		public string Email;
		[PasswordField]
		public string Password;
		
		LinkRegisterRhinoAccount_ClFe() : base(EMessage.LinkRegisterRhinoAccount) { }
		
		public LinkRegisterRhinoAccount_ClFe(ulong token, string email, string password)
			: base(EMessage.LinkRegisterRhinoAccount, token)
		{
			Email = email;
			Password = password;
		}
	}

	[Readable(MaxLen=5000)]
	public class LinkOAuthProviderBrowserResponse_FeCl : NetMessage
	{
		public string LinkCode;

		/// <summary>
		/// Shares LinkOAuthProviderBrowser with the request, while the later linked notice uses its
		/// own LinkOAuthProviderBrowserLinked code.
		/// </summary>
		LinkOAuthProviderBrowserResponse_FeCl() : base(EMessage.LinkOAuthProviderBrowser) { }
		
		public LinkOAuthProviderBrowserResponse_FeCl(ulong token, string linkCode)
			: base(EMessage.LinkOAuthProviderBrowser, token)
		{
			LinkCode = linkCode;
		}
	}

	[Readable(MaxLen=5000)]
	public class LinkOAuthProviderBrowserLinked_FeCl : NetMessage
	{
		public DBID AccountId;
		public OAuthProvider OAuthProvider;
		public string LinkCode;
 
		LinkOAuthProviderBrowserLinked_FeCl() : base(EMessage.LinkOAuthProviderBrowserLinked) { }
		
		/// <summary>
		/// Takes no token and chains to this(), so the linked notice is not tied to the request's
		/// token, only to AccountId and LinkCode.
		/// </summary>
		public LinkOAuthProviderBrowserLinked_FeCl(DBID accountId, OAuthProvider oauthProvider, string linkCode)
			: this()
		{
			AccountId = accountId;
			this.OAuthProvider = oauthProvider;
			LinkCode = linkCode;
		}
	}


	[Readable(MaxLen=500)]
	public class UnlinkOAuthProvider_FeCl : NetMessage
	{
		public DBID AccountId;
		public OAuthProvider OAuthProvider;

		UnlinkOAuthProvider_FeCl() : base(EMessage.UnlinkOAuthProvider) { }
		
		/// <summary>
		/// Like the linked notice, this carries an account and provider but no token.
		/// </summary>
		public UnlinkOAuthProvider_FeCl(DBID accountId, OAuthProvider oauthProvider) : this()
		{
			AccountId = accountId;
			this.OAuthProvider = oauthProvider;
		}
	}

	[Readable(MaxLen=1000)]
	public class ChangeEmailMessage_ClFe : NetMessage
	{
		public string Email;
		public string Locale;

		ChangeEmailMessage_ClFe() : base(EMessage.ChangeEmail) { }
		
		public ChangeEmailMessage_ClFe(ulong token, string email, string locale)
			: base(EMessage.ChangeEmail, token)
		{
			Email = email;
			Locale = locale;
		}
	}

	[Readable(MaxLen=1000)]
	public class LoginAsGuestMessage_ClFe : NetMessage
	{
		public DBID AccountId;
		[PasswordField]
		public string Password;
		public string GameBuildPlatform;

		LoginAsGuestMessage_ClFe() : base(EMessage.LoginAsGuest) { }
		/// <summary>
		/// Passes the token to the base, while the account, password and build platform string are
		/// stored as given.
		/// </summary>
		public LoginAsGuestMessage_ClFe(ulong token, DBID accountId, string password, string gameBuildPlatform) : base(EMessage.LoginAsGuest, token)
		{
			AccountId = accountId;
			Password = password;
			GameBuildPlatform = gameBuildPlatform;
		}
	}


	[Readable(MaxLen=80)]
	public class EmailValidation_ClFe : NetMessage
	{
		public string Locale;

		EmailValidation_ClFe() : base(EMessage.EmailValidation) { }

		/// <summary>
		/// Stores the locale alone, and the target address is not part of this message.
		/// </summary>
		public EmailValidation_ClFe(ulong token, string locale) : base(EMessage.EmailValidation, token)
			{ Locale = locale; }
	}


	public class ClosedBetaAccessRequiredMessage_FeCl : NetMessage
	{
		/// <summary>
		/// Public parameterless constructor, so this message has no token and no payload.
		/// </summary>
		public ClosedBetaAccessRequiredMessage_FeCl() : base(EMessage.ClosedBetaAccessRequired) { }
	}


	[Readable(MaxLen=5000)]
	public class GameSettingsMessage : NetMessage
	{
		public GameSettings GameSettings;
		
		private GameSettingsMessage() : base(EMessage.GameSettings) { }

		/// <summary>
		/// Assigns Token after chaining to the private constructor instead of passing it to base,
		/// and leaves GameSettings null.
		/// </summary>
		public GameSettingsMessage(ulong token) : this()
		{
			this.Token = token;
		}

		/// <summary>
		/// Same Token handling as the one-argument form, and here GameSettings is stored as given.
		/// </summary>
		public GameSettingsMessage(ulong token, GameSettings gameSettings) : this()
		{
			this.Token = token;
			GameSettings = gameSettings;
		}
	}


	[Readable(MaxLen=5000)]
	public class GameSettingsChangedMessage : NetMessage
	{
		/// <summary>
		/// The list is stored by reference and stays null when the token-only constructor is used.
		/// </summary>
		public List<SettingChanged> SettingChanged;
		
		private GameSettingsChangedMessage() : base(EMessage.GameSettingsChanged) { }

		/// <summary>
		/// Leaves SettingChanged null, so a reader must handle a missing list.
		/// </summary>
		public GameSettingsChangedMessage(ulong token) : this()
		{
			this.Token = token;
		}

		public GameSettingsChangedMessage(ulong token, List<SettingChanged> settingChanged) : this()
		{
			this.Token = token;
			this.SettingChanged = settingChanged;
		}
	}


	[Readable(MaxLen=50)]
	public class GetPlayerDataMessage : NetMessage
	{
		GetPlayerDataMessage() : base(EMessage.GetPlayerData) { }
		public GetPlayerDataMessage(ulong token) : base(EMessage.GetPlayerData, token) { }
	}

	public class PlayerDataMessage : NetMessage
	{
		public PlayerData Data;

		/// <summary>
		/// The reply reuses the GetPlayerData code of the request, and Data is stored as given.
		/// </summary>
		PlayerDataMessage() : base(EMessage.GetPlayerData) { }
		public PlayerDataMessage(ulong token, PlayerData data) : base(EMessage.GetPlayerData, token) { Data = data; }
	}


	[Readable(MaxLen=80)]
	public class GetPlayerProfile_ClFe : NetMessage
	{
		public DBID Account;

		GetPlayerProfile_ClFe() : base(EMessage.GetPlayerProfile) { }
		public GetPlayerProfile_ClFe(ulong token, DBID accountId) : base(EMessage.GetPlayerProfile, token) { Account = accountId; }
	}


	public class GetPlayerProfile_FeCl : NetMessage
	{
		public PlayerProfileData Data;

		/// <summary>
		/// Shares GetPlayerProfile with the request, and the suffix on the class name is the only
		/// difference.
		/// </summary>
		GetPlayerProfile_FeCl() : base(EMessage.GetPlayerProfile) { }
		public GetPlayerProfile_FeCl(ulong token, PlayerProfileData profile) : base(EMessage.GetPlayerProfile, token) { Data = profile; }
	}


	[Readable(MaxLen=80)]
	public class GetMatchHistoryMessage_ClFe : NetMessage
	{
		public DBID Account;

		GetMatchHistoryMessage_ClFe() : base(EMessage.GetMatchHistory) { }
		/// <summary>
		/// The request has no token because it chains to this(), while the reply below takes a
		/// token and repeats Account.
		/// </summary>
		public GetMatchHistoryMessage_ClFe(DBID accountId) : this() { Account = accountId; }
	}


	public class GetMatchHistoryMessage_FeCl : NetMessage
	{
		public DBID Account;
		public MatchHistory MatchHistory;

		GetMatchHistoryMessage_FeCl() : base(EMessage.GetMatchHistory) { }
		/// <summary>
		/// Account is repeated next to MatchHistory, so a receiver can match the history to an
		/// account without a token.
		/// </summary>
		public GetMatchHistoryMessage_FeCl(ulong token, DBID accountId, MatchHistory matchHistory) : base(EMessage.GetMatchHistory, token)
		{
			this.Account = accountId;
			this.MatchHistory = matchHistory;
		}
	}


	[Readable(MaxLen=80)]
	public class SetDifficultyMessage : NetMessage
	{
		public GameDifficulty Difficulty;

		SetDifficultyMessage() : base(EMessage.SetDifficulty) { }
		/// <summary>
		/// No token is set, and the message carries only the difficulty value.
		/// </summary>
		public SetDifficultyMessage(GameDifficulty difficulty) : this() { Difficulty = difficulty; }
	}
}
