/*
 * Runs in-app purchases through the Unity IAP store and the game server. PurchaseStoreItem first
 * asks the server to approve the item, then starts the store purchase. The store reports back
 * through ProcessPurchase or OnPurchaseFailed. Bought products stay pending until the server
 * answers, and only then are they confirmed with the store. The purchase ends successfully when a
 * fulfilled-transaction message for the same item arrives. The store controller is static, so
 * every instance shares it. storeItemGuid both names the current item and marks a purchase as in
 * progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Purchasing;


namespace BrisaTec.Ccg
{
	public class UnityIapPaymentHandler : BasePaymentHandler , IStoreListener
	{

		/// <summary>
		/// Set only in OnInitialized; isInitialized needs both this and extensionProvider to be
		/// non-null.
		/// </summary>
		private static IStoreController storeController = null;
		private static IExtensionProvider extensionProvider = null;
		private static StandardPurchasingModule purchasingModule = null;
		
		/// <summary>
		/// Token of the outstanding check-purchase request; zero once its response has been
		/// handled.
		/// </summary>
		private ulong purchaseToken = 0;

		private Action<PurchaseResult> resultHandler = null;
		/// <summary>
		/// GUID.Invalid means no purchase is in progress, and IsPurchaseInProgress reads this field
		/// alone.
		/// </summary>
		private GUID storeItemGuid = GUID.Invalid;
		private Coroutine timeoutCoroutine = null;
		
		/// <summary>
		/// Keyed by store transaction id. Entries are added in ProcessPurchase and removed only
		/// once the server's answer lets ConfirmPendingPurchase run, so they outlive the purchase
		/// that created them.
		/// </summary>
		private readonly Dictionary<string, Product> pendingPurchaseProducts = new Dictionary<string, Product>();

		public static PaymentProvider GetPaymentProviderStatic()
		{
			return PaymentProvider.None;
		}

		public override PaymentProvider GetPaymentProvider()
		{
			return GetPaymentProviderStatic();
		}

		public override IEnumerable<string> GetPaymentEnabledErrors()
		{
			// Yields a single localization key while the store is still initializing; otherwise it
			// yields nothing.
			if (!isInitialized())
			{
				yield return "ErrorPaymentUnityIapInitializing";
			}
		}
		
		public override bool IsPurchaseInProgress()
		{
			return storeItemGuid != GUID.Invalid;
		}

		public void Start()
		{
			// The controller is static, so a later instance skips re-initialization once one
			// succeeded; the message and login registrations happen on every Start and are undone
			// in OnDestroy.
			if (storeController == null)
			{
				initializePurchasing();
            }
			
			ClientController.Instance.MessageHandler.Register( EMessage.FulfillExternalTxn, handleExternalTxnFulfilled );
			ClientController.Instance.MessageHandler.Register( EMessage.UnityIapProcessPurchase, handleProcessPurchaseResponse );
			ClientController.Instance.ConnectionStateChangedEvent += onConnectionStateChanged;
		}
		
		public void OnDestroy()
        {
	        ClientController clientController = ClientController.Instance;
	        if (clientController != null)
	        {
		        clientController.ConnectionStateChangedEvent -= onConnectionStateChanged;
		        clientController.MessageHandler.Unregister( EMessage.FulfillExternalTxn, handleExternalTxnFulfilled );
		        clientController.MessageHandler.Unregister( EMessage.UnityIapProcessPurchase, handleProcessPurchaseResponse );
	        }
        }

		private bool isInitialized()
		{
			return storeController != null && extensionProvider != null;
		}

		private void initializePurchasing()
		{
			if (isInitialized())
            {
                return;
            }

            PaymentProvider paymentProvider = GetPaymentProviderStatic();
            AppStore store;
            
				// Providers without a case here, including None, fall through to
				// AppStore.NotSpecified.
				switch (paymentProvider)
				{
					case PaymentProvider.UnityIapFake:
						store = AppStore.fake;
						break;
					case PaymentProvider.Apple:
						store = AppStore.AppleAppStore;
						break;
					case PaymentProvider.Google:
						store = AppStore.GooglePlay;
						break;
					default:
						store = AppStore.NotSpecified;
						break;
				}
			
			purchasingModule = StandardPurchasingModule.Instance(store);
			
			XDebug.Log("UnityIapPaymentHandler.initializePurchasing: ProductIdSuffix {0}", PaymentConfig.ProductIdSuffix);
			
			ConfigurationBuilder builder = ConfigurationBuilder.Instance(purchasingModule);
			// Only entries with a positive USD price become store products, under the same
			// platform id that getPlatformProductId later uses to look them up.
			foreach (StoreDisplayData displayData in MTSingleton<StoreDisplayDatabase>.Instance.Entries)
			{
				if (displayData != null && displayData.ItemLink != null && displayData.ItemLink.PriceUsd > 0.0m)
				{
					string productId = getPlatformProductId(displayData.ItemLink.Guid);
					builder.AddProduct( productId, ProductType.Consumable );
				}
			}
			
			// Initialization is asynchronous; the result arrives through OnInitialized or
			// OnInitializeFailed.
			UnityPurchasing.Initialize(this, builder);
		}
		
		public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
        {
            XDebug.Log("UnityIapPaymentHandler initialized.");
            
            storeController = controller;
            extensionProvider = extensions;
        }

		public void OnInitializeFailed(InitializationFailureReason error)
        {
            ClientController.LogToServer( LogLevel.Error, "UnityIapPaymentHandler intialization failed: {0}.", error );
        }

        private void onConnectionStateChanged(ConnectionState newConnectionState, ConnectionState oldConnectionState)
        {
	        // On each login, every pending product is sent to the server again. This covers
	        // purchases the store delivered while logged out and ones whose processing the server
	        // asked to retry.
	        if (newConnectionState == ConnectionState.LoggedIn)
	        {
		        if (pendingPurchaseProducts.Count > 0)
		        {

			        foreach (Product p in pendingPurchaseProducts.Values)
			        {
				        processPurchaseOnServer(p);
			        }
		        }
	        }

        }
        
		public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
		{
			// A failure here invokes the handler directly without touching state, so an ongoing
			// purchase is left alone.
			if (IsPurchaseInProgress() || !ClientController.Instance.IsLoggedIn || storeItemGuid == GUID.Invalid)
			{
				resultHandler.Invoke( PurchaseResult.Failed( "PaymentGenericError" ) );
				return;
			}

			if (!isInitialized())
			{
				XDebug.LogError("UnityIapPaymentHandler is not initialized");
				resultHandler.Invoke( PurchaseResult.Failed( "PaymentGenericError" ) );
				return;
			}
			
			if (MTSingleton<ClientSettings>.Instance.IsTestFlight && GetPaymentProvider() == PaymentProvider.Apple)
			{
				XDebug.LogWarning("Payment is disabled for TestFlight build.");
				resultHandler.Invoke( PurchaseResult.Failed( "PaymentDisabledError" ) );
				return;
			}

			// From here IsPurchaseInProgress is true, so every later exit must go through
			// endPurchase to reset it.
			this.storeItemGuid = storeItemGuid;
			this.resultHandler = resultHandler;
			
			// We need to cache token because PaymentHandler could be deactivated before coroutine resumes.
			ClientController.Instance.UnregisterMessageHandler(purchaseToken);
			purchaseToken = ClientController.Instance.RegisterMessageHandler(this, handleUnityIapCheckPurchaseResponse);
			UnityIapCheckPurchase_ClFe netMessage = new UnityIapCheckPurchase_ClFe(purchaseToken, GetPaymentProvider(), storeItemGuid);
			ClientController.Instance.Send(netMessage);
			
			Action timeoutAction = () =>
			{
				AbortPurchase("initiate purchase timeout");
			};
			// If the server does not answer within Globals.PaymentTimeout, AbortPurchase fails the
			// purchase.
			timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentTimeout, timeoutAction);
		}
		
		private void handleUnityIapCheckPurchaseResponse( NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext )
        {
            // Drops responses that arrive after the purchase ended or that belong to an earlier
            // request token.
            if (!IsPurchaseInProgress() || untypedResponse.Token != purchaseToken)
            {
	            return;
            }
            
            purchaseToken = 0;
            MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine );
            
            UnityIapCheckPurchaseResponse_FeCl response = untypedResponse as UnityIapCheckPurchaseResponse_FeCl;
            if (response == null || !String.IsNullOrEmpty(response.Error))
            {
	            string failureReason = (response != null) ? response.Error : Localization.Get("PaymentGenericError");
	            endPurchase(PurchaseResult.Failed(failureReason, true));
            }
            else
            {
	            // The lookup id must match the one registered in initializePurchasing, or the
	            // product is not found.
	            Product product = storeController.products.WithID( getPlatformProductId( storeItemGuid ) );
	            if (product == null || !product.availableToPurchase)
                {
					// This is when IAP products ids are not configured correctly on Apple's side.
                    ClientController.LogToServer( LogLevel.Error, "UnityIapPaymentHandler {0} sku {1} is not available for purchase. The platform store may be misconfigured. We're losing money here!", purchasingModule.appStore, storeItemGuid );
                    endPurchase( PurchaseResult.Failed( "PaymentGenericError" ) );
                }
                else
                {
                    XDebug.Log("UnityIapPaymentHandler.PurchaseStoreItem: {0}", storeItemGuid);
                    storeController.InitiatePurchase( product );
                }
            }
        }
		
		/// <summary>
		/// With suffix "dev", an item whose GUID prints as "abc" becomes "abc.dev"; with an empty
		/// suffix the GUID string is used unchanged.
		/// </summary>
		private string getPlatformProductId(GUID productId)
		{
			string result = productId.ToString();
			if (!String.IsNullOrEmpty(PaymentConfig.ProductIdSuffix))
			{
				result += "." + PaymentConfig.ProductIdSuffix;
			}
			return result;
		}

        public override void AbortPurchase(string reason)
        {
	        if (IsPurchaseInProgress())
	        {
		        ClientController.LogToServer( LogLevel.Error, "UnityIapPaymentHandler.AbortPurchase ({0}): {1}", GetPaymentProvider(), reason );
		        endPurchase(PurchaseResult.Failed("PaymentGenericError"));
	        }
        }
        
		/// <summary>
		/// Safe to call more than once: the handler runs at most once per purchase, and later calls
		/// return early because storeItemGuid is already invalid.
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
			MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
		}

		/// <summary>
		/// Unity IAP calls this for new purchases and for unconfirmed ones it replays, even when no
		/// purchase was started in this session.
		/// </summary>
		public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs purchaseEventArgs)
        {
            Product product = purchaseEventArgs.purchasedProduct;
            XDebug.Log("UnityIapPaymentHandler.ProcessPurchase: {0}", product.transactionID);

			// Check if this is a duplicate receipt.
			// We want to report it to the server, but never call ProcessPurchase twice per each transaction.
			if ( pendingPurchaseProducts.ContainsKey( product.transactionID ) )
			{
				return PurchaseProcessingResult.Pending;
			}
            
	        // Confirm on server, then in ConfirmPendingPurchase.
	        pendingPurchaseProducts[product.transactionID] = product;
	        if (ClientController.Instance.IsLoggedIn)
	        {
		        // When logged out, the product stays in the dictionary and is sent on the next
		        // login.
		        processPurchaseOnServer( product );
	        }

            // We always return Pending because we don't want to consume product until we
            // confirm that the state with the server is fine.
            // This is important to revisit when eventually moving to the server-side validation.
            return PurchaseProcessingResult.Pending;
        }
        
        public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
        {
            PurchaseResult result = PurchaseResult.Canceled;
            // A user cancel gives PurchaseResult.Canceled without logging; any other reason is
            // logged and gives a localized failure message.
            if (failureReason != PurchaseFailureReason.UserCancelled)
            {
                ClientController.LogToServer( LogLevel.Error, "UnityIapPaymentHandler.OnPurchaseFailed ({0}): {1} {2}", GetPaymentProvider(), product, failureReason );
				result = PurchaseResult.Failed(Localization.GetFormatted("PaymentExternalError", failureReason.ToString()), true);
			}

            endPurchase(result);
        }

        private void processPurchaseOnServer( Product product )
        {
	        string skuStr = product.definition.id;
	        if (!String.IsNullOrEmpty(PaymentConfig.ProductIdSuffix))
	        {
		        // This reverses getPlatformProductId. With suffix "dev", 3 + 1 = 4 characters are
		        // cut, so "abc.dev" becomes "abc".
		        int suffixLength = PaymentConfig.ProductIdSuffix.Length + 1;
		        skuStr = skuStr.Substring(0, skuStr.Length - suffixLength);
	        }

	        // On a parse failure nothing is sent, but the product stays pending and is tried again
	        // on the next login.
	        if (!GUID.TryParse(skuStr, out GUID sku))
	        {
		        ClientController.LogToServer( LogLevel.Error, "UnityIapPaymentHandler.processPurchaseOnServer ({0}): cannot parse sku {1} for product {2}", GetPaymentProvider(), skuStr, product );
		        return;
	        }

	        UnityIapProcessPurchase_ClFe netMessage = new UnityIapProcessPurchase_ClFe(
		        GetPaymentProvider(),
		        product.transactionID,
		        sku,
		        product.metadata.isoCurrencyCode,
		        product.metadata.localizedPrice,
		        product.receipt
	        );

	        ClientController.Instance.Send(netMessage);

	        Action timeoutAction = () =>
	        {
		        AbortPurchase("server process purchase timeout");
	        };

	        // This waits for Globals.PaymentLongTimeout; AbortPurchase does nothing if no purchase
	        // is in progress, which happens for replayed purchases.
	        timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay( this, Globals.PaymentLongTimeout, timeoutAction );
        }

        /// <summary>
        /// Answer to processPurchaseOnServer. It decides whether the store transaction is
        /// confirmed, and it ends the purchase only on an error.
        /// </summary>
        private void handleProcessPurchaseResponse( NetMessage untypedResponse )
        {
	        UnityIapProcessPurchaseResponse_FeCl response = untypedResponse as UnityIapProcessPurchaseResponse_FeCl;
	        if (!XDebug.Verify(response != null))
	        {
		        endPurchase(PurchaseResult.Failed("PaymentGenericError"));
		        return;
	        }
	        
	        // https://docs.unity3d.com/Manual/UnityIAPValidatingReceipts.html
	        // ConfirmPendingPurchase should be called after the purchase has been successfully processed
	        // and validated (on the server or any other related client/device).
	        
	        // Maintain the pending purchase if there's an error. The warnings at the bottom of the documentation
	        // mean that we can get server voided receipts. Logging out / logging in or restarting the
	        // app should catch those and we will retry the purchase while locking the buy button.
	        if (String.IsNullOrEmpty(response.Error) || !response.Retry)
	        {
		        if (pendingPurchaseProducts.TryGetValue(response.TransactionId, out Product p))
		        {
			        XDebug.Log("UnityIapPaymentHandler.ConfirmPendingPurchase: {0}", response.TransactionId);
			        storeController.ConfirmPendingPurchase( p );
			        pendingPurchaseProducts.Remove( response.TransactionId );
		        }
	        }
	        
	        // On success the purchase stays open until handleExternalTxnFulfilled reports the
	        // rewards.
	        if ( !String.IsNullOrEmpty(response.Error ))
	        {
		        endPurchase(PurchaseResult.Failed(response.Error, true));
	        }
	        else
	        {
		        // Purchase goes through handleExternalTxnFulfilled on success.
		        return;
	        }
        }

        private void handleExternalTxnFulfilled( NetMessage untypedMessage )
		{
			ExternalTxnFulfilledMessage_FeCl message = untypedMessage as ExternalTxnFulfilledMessage_FeCl;
			// Only a non-refund message for the item currently being bought ends the purchase; the
			// others are ignored.
			if (XDebug.Verify(message != null) && message.Sku == storeItemGuid && !message.IsRefund)
			{
				XDebug.Log( "UnityIapPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid );

				PurchaseResult result = new PurchaseResult( PurchaseResult.ResolutionT.Succeeded, message.Rewards );
				endPurchase( result );
			}
		}
	}
}
