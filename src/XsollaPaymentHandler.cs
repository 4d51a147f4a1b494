/*
 * Runs purchases through the Xsolla web pay station. PurchaseStoreItem asks the server for a
 * payment token and opens the payment page in a browser. The purchase ends in one of three ways: a
 * JSON result passed to OnPaymentFormClosed, the app regaining focus after the external browser,
 * or a fulfilled-transaction message that arrives while no form is open. The flags
 * hasTxnBeenFulfilled, isPaymentFormOpen and usingExternalBrowser tie these paths together, and
 * endPurchase resets the shared state so that only the first one reports a result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;


namespace BrisaTec.Ccg
{
	/// <summary>
	/// Parsed from the JSON that OnPaymentFormClosed receives.
	/// </summary>
	class XsollaPurchaseResult
	{
		public XsollaPurchaseResultT State;
	}
	
	public class XsollaPaymentHandler : BasePaymentHandler
		{
		private const string paymentUrl = "https://secure.xsolla.com/paystation2";
		private const string sandboxPaymentUrl = "https://sandbox-secure.xsolla.com/paystation2";
		
		private Action<PurchaseResult> resultHandler = null;
		/// <summary>
		/// Token of the pending server token request; endPurchase unregisters it, and it is zeroed
		/// once the response is handled.
		/// </summary>
		private ulong rhinoToken = 0;
		private GUID storeItemGuid = GUID.Invalid;
		private Coroutine tokenRequestCoroutine = null;
		/// <summary>
		/// Set by a matching fulfilled message, so a form or focus result reports success even when
		/// the form's own state says otherwise.
		/// </summary>
		private bool hasTxnBeenFulfilled = false;
		private bool isPaymentFormOpen = false;
		private bool usingExternalBrowser = false;
		private Coroutine purchaseErrorCoroutine = null;

		public override PaymentProvider GetPaymentProvider()
		{
			return PaymentProvider.Xsolla;
		}
		
		public void Start()
		{
			ClientController.Instance.MessageHandler.Register( EMessage.FulfillExternalTxn, handleExternalTxnFulfilled );
		}
		public void OnDestroy()
		{
			if ( ClientController.IsInstantiated )
			{
				ClientController.Instance.MessageHandler.Unregister( EMessage.FulfillExternalTxn, handleExternalTxnFulfilled );
			}
		}

		public override IEnumerable<string> GetPaymentEnabledErrors()
		{
			yield break;
		}
		
		public override bool IsPurchaseInProgress()
		{
			return storeItemGuid != GUID.Invalid;
		}
		
		public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
		{
			// Storing the item makes IsPurchaseInProgress true until endPurchase resets it.
			this.storeItemGuid = storeItemGuid;
			this.resultHandler = resultHandler;
			
			rhinoToken = ClientController.Instance.RegisterMessageHandler(this, handleRequestTokenServerResponse);
			ClientController.Instance.Send( new BuyStoreItemWithXsolla_ClFe( rhinoToken, storeItemGuid ) );
			
			Action timeoutAction = () =>
			{
				AbortPurchase("xsolla token request timeout");
			};
			tokenRequestCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentTimeout, timeoutAction);
		}
        
		public override void AbortPurchase(string reason)
		{
			if (IsPurchaseInProgress())
			{
				ClientController.LogToServer( LogLevel.Error, "XsollaPaymentHandler.AbortPurchase: {0}", reason );
				endPurchase(PurchaseResult.Failed("PaymentGenericError"));
			}
		}

		public void OnApplicationFocus( bool hasFocus )
		{
			// Returning from the external browser ends the purchase: success if fulfillment was
			// already seen, otherwise a cancel.
			if ( hasFocus && IsPurchaseInProgress() && usingExternalBrowser )
			{
				isPaymentFormOpen = false;
				endPurchase(hasTxnBeenFulfilled ? PurchaseResult.Succeeded : PurchaseResult.Canceled );

			}
		}
		
		public void OnPaymentFormClosed( string jsonDataStr )
		{
			XDebug.Log( "OnPaymentFormClosed: {0}", jsonDataStr );
			isPaymentFormOpen = false;
			// If the JSON cannot be parsed, the purchase is left open for the focus, timeout or
			// fulfillment paths to end it.
			if (Json.Parse<XsollaPurchaseResult>(jsonDataStr, out var resultData, out var error))
			{
				if (hasTxnBeenFulfilled)
				{
					endPurchase(PurchaseResult.Succeeded);
					return;
				}

				switch (resultData.State)
				{
					case XsollaPurchaseResultT.Cancelled:
						endPurchase(PurchaseResult.Canceled);
						break;
					case XsollaPurchaseResultT.Failed:
						endPurchase(PurchaseResult.Failed());
						break;
					case XsollaPurchaseResultT.Succeeded:
						endPurchase(PurchaseResult.Succeeded);
						break;
					case XsollaPurchaseResultT.InProgress:
						// This gives the server Globals.PaymentTimeout to report fulfillment; if
						// none arrives, the purchase ends as canceled, and endPurchase stops this
						// coroutine if another path ends it first.
						purchaseErrorCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentTimeout,
							() => endPurchase(PurchaseResult.Canceled));
						break;
					default:
						XDebug.LogWarning( "Unhandled purchase state: {0}", resultData.State );
						endPurchase(PurchaseResult.Failed());
						break;
				}
			}
		}
		
		/// <summary>
		/// Only the first call per purchase reports a result; it also stops both timers and drops
		/// the token handler.
		/// </summary>
		private void endPurchase(PurchaseResult result)
		{
			if (!IsPurchaseInProgress())
			{
				return;
			}
			
			if (resultHandler != null)
			{
				resultHandler(result);
				resultHandler = null;
			}

			storeItemGuid = GUID.Invalid;
			hasTxnBeenFulfilled = false;
			ClientController.Instance.UnregisterMessageHandler(rhinoToken);
			rhinoToken = 0;
			MonoBehaviourUtil.SafeStopCoroutine(this, ref tokenRequestCoroutine);
			MonoBehaviourUtil.SafeStopCoroutine(this, ref purchaseErrorCoroutine);
		}
		
		private void handleRequestTokenServerResponse( NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext )
		{
			if (!IsPurchaseInProgress() || untypedResponse.Token != rhinoToken)
			{
				return;
			}
			
			rhinoToken = 0;
			MonoBehaviourUtil.SafeStopCoroutine(this, ref tokenRequestCoroutine);

			BuyStoreItemWithXsollaResponse_FeCl response = untypedResponse as BuyStoreItemWithXsollaResponse_FeCl;
			// The server's error text is used when it has one; otherwise a localized generic
			// message is shown.
			if (response == null || string.IsNullOrEmpty(response.XsollaToken))
            {
				string failureReason = (response != null && !string.IsNullOrEmpty(response.Error)) ? response.Error : Localization.Get("PaymentGenericError");
	            endPurchase(PurchaseResult.Failed(failureReason, true));
            }
            else
            {
				showPaymentForm(response.XsollaToken, response.SandboxMode);
            }
        }
		
		private void showPaymentForm(string xsollaToken, bool sandboxMode)
		{
			ClientController.LogToServer( LogLevel.Info, "Xsolla show payment form. Sandbox Mode: {0}", sandboxMode );

			// open browser
			StringBuilder sb = new StringBuilder();			
			BrisaTec.Util.HttpUtil.AppendUrlKeyValue(sb, "access_token", xsollaToken );
			
			string url = sandboxMode ? sandboxPaymentUrl : paymentUrl; 

			// The constants here contain no '?', so the token query is joined with '?'; the other
			// branches handle a base URL that already has a query string.
			if ( url.Contains("?") )
			{
				if ( url.EndsWith("?"))
				{
					url = url + sb.ToString();			
				}
				else
				{
					url = url + "&" + sb.ToString();				
				}
			}
			else
			{
				url = url + "?" + sb.ToString();								
			}
			
			ClientController.Instance.OpenUrl( url );
			usingExternalBrowser = true;
			hasTxnBeenFulfilled = false;
			isPaymentFormOpen = true;
		
		}
		private void handleExternalTxnFulfilled( NetMessage untypedMessage )
		{
			ExternalTxnFulfilledMessage_FeCl message = untypedMessage as ExternalTxnFulfilledMessage_FeCl;
			if (XDebug.Verify(message != null) && message.Sku == storeItemGuid && !message.IsRefund)
			{
				hasTxnBeenFulfilled = true;
				XDebug.Log( "XsollaPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid );

				// if we aren't wating for txn fulfillment, we should just assume it has been fulfilled and take care of it now
				if ( !isPaymentFormOpen )
				{
					PurchaseResult result = new PurchaseResult( PurchaseResult.ResolutionT.Succeeded, message.Rewards );
					endPurchase( result );
				}
			}
		}
	}
}
