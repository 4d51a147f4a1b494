using System;
using System.Collections.Generic;

using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Common shape of the payment handlers: one store purchase at a time, reported back through
	/// the result handler. Every provider asks the game server, which grants the purchase.
	/// </summary>
	public abstract class BasePaymentHandler : MonoBehaviour
	{
		/// <summary>
		/// The server's payment config for this handler's provider; null until it has answered.
		/// </summary>
		public PaymentConfig_FeCl PaymentConfig;

		public abstract PaymentProvider GetPaymentProvider();

		/// <summary>
		/// Localization keys of whatever prevents a purchase now; empty when purchases can be made.
		/// </summary>
		public abstract IEnumerable<string> GetPaymentEnabledErrors();

		public abstract bool IsPurchaseInProgress();

		public abstract void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler);

		public abstract void AbortPurchase(string reason);
	}
}
