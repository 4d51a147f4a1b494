namespace BrisaTec.Ccg
{
	using BrisaTec;

	/// <summary>
	/// Sent from a client to the server to register a FirebaseMessaging token for our account.
	/// </summary>
	[Readable(MaxLen = 1600)]
	public class FirebaseMessagingTokenMessage_ClFe : NetMessage
	{
		// Firebase Messaging Token.  Meaninglessly short to store as byte[]
		public string FirebaseToken;

		/// <summary>
		/// Public parameterless constructor, so this message can also be built before the token is
		/// set.
		/// </summary>
		public FirebaseMessagingTokenMessage_ClFe() : base(EMessage.FirebaseMessagingToken) { }

		public FirebaseMessagingTokenMessage_ClFe(string firebaseMessagingToken)
			: this()
		{
			FirebaseToken = firebaseMessagingToken;
		}
	}

	/// <summary>
	/// Sent to the client to have it display a in-game notification of some sort.  We are not, strictly speaking,
	/// using this for push notifications, even though such notifications will usually be relayed to a client
	/// though this Msg.  The main purpose of this message is to trigger an in-game notification -- often the
	/// result of a push notification to an app that's running in the background.
	/// </summary>
	public class NotificationBroadcastMessage : NetMessage
	{
		/// <summary>
		/// When Localize is true, Message is presumably treated as a localization key rather than
		/// display text.
		/// </summary>
		public bool Localize;
		public string Message;

		private NotificationBroadcastMessage()
			: base(EMessage.NotificationBroadcast)
		{ }

		public NotificationBroadcastMessage(bool localize, string message)
			: this()
		{
			Localize = localize;
			Message = message;
		}
	}
}
