namespace BrisaTec.Ccg
{
	/// <summary>
	/// A line of the client's log sent to the server (ClientController.LogToServer).
	/// </summary>
	public class LogMessage : NetMessage
	{
		public string Message;

		LogMessage() : base(EMessage.Log) { }

		public LogMessage(string message)
			: this()
		{
			Message = message;
		}
	}
}
