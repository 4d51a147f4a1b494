namespace BrisaTec.Ccg
{
	using BrisaTec;

	public class LoginNotificationMessage_FeCl : NetMessage
	{
		/// <summary>
		/// The client echoes this guid in LoginNotificationAcknowledged_ClFe.
		/// </summary>
		public GUID LoginNotificationDataGuid;

		private LoginNotificationMessage_FeCl()
			: base(EMessage.LoginNotification)
		{ }

		public LoginNotificationMessage_FeCl(GUID loginNotificationDataGuid)
			: this()
		{
			LoginNotificationDataGuid = loginNotificationDataGuid;
		}
	}

	[Readable(MaxLen = 250)]
	public class LoginNotificationAcknowledged_ClFe : NetMessage
	{
		public GUID LoginNotificationDataGuid;

		/// <summary>
		/// Uses the same EMessage.LoginNotification id as the server's notification.
		/// </summary>
		private LoginNotificationAcknowledged_ClFe() : base(EMessage.LoginNotification) { }

		public LoginNotificationAcknowledged_ClFe(GUID loginNotificationDataGuid)
			: this()
		{
			LoginNotificationDataGuid = loginNotificationDataGuid;
		}
	}

	/// <summary>
	/// Sent from client to server to explicitly set their AccountData IsSignedUpForMobileNotifications according to the supplied value.
	/// </summary>
	[Readable(MaxLen = 80)]
	public class SetIsSignedUpForMobileNotifications_ClFe : NetMessage
	{
		public bool IsEnabled;
		private SetIsSignedUpForMobileNotifications_ClFe() : base(EMessage.SetIsSignedUpForMobileNotifications) { }

		/// <summary>
		/// Sets the flag to the given value explicitly rather than toggling it, so repeating the
		/// message has the same effect.
		/// </summary>
		public SetIsSignedUpForMobileNotifications_ClFe(ulong token, bool isEnabled) : base(EMessage.SetIsSignedUpForMobileNotifications, token)
		{
			IsEnabled = isEnabled;
		}
	}

	/// <summary>
	/// Sent from client to server supplying the locale for that client.
	/// </summary>
	[Readable(MaxLen = 250)]
	public class SetLocale_ClFe : NetMessage
	{
		public string Locale; // the locale
		private SetLocale_ClFe() : base(EMessage.SetLocale) { }

		/// <summary>
		/// The 250-byte readable limit on this message bounds the locale string.
		/// </summary>
		public SetLocale_ClFe(string locale) : base(EMessage.SetLocale)
		{
			Locale = locale;
		}
	}

	/// <summary>
	/// Sent from client to server supplying the time zone for that client.
	/// </summary>
	[Readable(MaxLen = 100)]
	public class SetTimeZone_ClFe : NetMessage
	{
		/// <summary>
		/// Example: a client at UTC+2 would send 7200000.
		/// </summary>
		public long UtcOffsetMs; // the offset from the user's timezone to UTC in milliseconds

		private SetTimeZone_ClFe() : base(EMessage.SetTimeZone) { }

		public SetTimeZone_ClFe(long utcOffsetMs) : base(EMessage.SetTimeZone)
		{
			UtcOffsetMs = utcOffsetMs;
		}
	}
}
