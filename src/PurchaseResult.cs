namespace BrisaTec.Ccg
{
	/// <summary>
	/// Outcome of a store purchase, from a store action, the game server or a payment handler.
	/// Error is a localization key unless ShowError marks it as text to show as it is.
	/// </summary>
	public class PurchaseResult
	{
		public enum ResolutionT
		{
			Succeeded,
			Failed,
			Canceled,
		}

		public ResolutionT Resolution;
		public string Error;
		public bool ShowError;
		public Rewards Rewards;
		public int Count;

		/// <summary>
		/// For the serializer.
		/// </summary>
		public PurchaseResult()
		{
		}

		public PurchaseResult(ResolutionT resolution, Rewards rewards = null)
		{
			Resolution = resolution;
			Rewards = rewards;
		}

		public PurchaseResult(ResolutionT resolution, int count)
		{
			Resolution = resolution;
			Count = count;
		}

		public static PurchaseResult Succeeded
		{
			get { return new PurchaseResult(ResolutionT.Succeeded); }
		}

		public static PurchaseResult Canceled
		{
			get { return new PurchaseResult(ResolutionT.Canceled); }
		}

		public static PurchaseResult Failed(string error = PaymentHandler.GenericError, bool showError = false)
		{
			return new PurchaseResult(ResolutionT.Failed) { Error = error, ShowError = showError };
		}
	}
}
