using System;
using System.Collections.Generic;

using UnityEngine;

using Steamworks;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Steam provider flow. A purchase is in progress exactly while storeItemGuid is valid;
    /// endPurchase is the only place that clears it and all per-purchase state.
    /// </summary>
    public class SteamPaymentHandler : BasePaymentHandler
    {
        private Callback<MicroTxnAuthorizationResponse_t> microTxnAuthCallback;
        private Callback<GameOverlayActivated_t> gameOverlayCallback;

        private Action<PurchaseResult> resultHandler;
        /// <summary>
        /// Token of whichever server response is awaited; it is replaced when moving from the buy
        /// step to the finalize step so only one response handler is registered at a time.
        /// </summary>
        private ulong purchaseToken;

        /// <summary>
        /// The identifier of the store item selected to purchase. Ensures only one purchase active at a time.
        /// </summary>
        private GUID storeItemGuid;

        /// <summary>
        /// The identifier of the transaction being processed with Steam.
        /// </summary>
        private ulong OrderId;

        private Coroutine timeoutCoroutine;

        public override PaymentProvider GetPaymentProvider()
        {
            return PaymentProvider.Steam;
        }

        public void Start()
        {
            ClientController.Instance.MessageHandler.Register(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);

            // Steamworks.NET callbacks only fire while these Callback objects are referenced, so
            // they are kept in fields.
            microTxnAuthCallback = Callback<MicroTxnAuthorizationResponse_t>.Create(onMicroTxnAuthorization);
            gameOverlayCallback = Callback<GameOverlayActivated_t>.Create(onGameOverlayActivated);
        }

        public void OnDestroy()
        {
            if (ClientController.IsInstantiated)
            {
                // Guarded because the controller may already be destroyed during shutdown.
                ClientController.Instance.MessageHandler.Unregister(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
            }
        }

        public override bool IsPurchaseInProgress()
        {
            return storeItemGuid != GUID.Invalid;
        }

        #region IPaymentHandler Implementation

        /// <summary>
        /// Gets errors that are preventing making a purchase.
        /// </summary>
        public override IEnumerable<string> GetPaymentEnabledErrors()
        {
            // Not available when Steam layer isn't initialized.
            if (!SteamManager.Initialized)
            {
                yield return "ErrorPaymentSteamInitializing";
            }

            // Not available when the Steam player hasn't logged in, no transactions can be confirmed.
            else if (!SteamUser.BLoggedOn())
            {
                yield return "ErrorPaymentSteamNotLoggedIn";
            }

            // Not available when the overlay isn't enabled, user is unable to confirm payments.
            else if (!SteamUtils.IsOverlayEnabled())
            {
                yield return "ErrorPaymentSteamOverlayDisabled";
            }
        }

        /// <summary>
        /// Initiate a purchase of the specified store item, logic follows:
        ///   1. Sends <see cref="BuyStoreItemWithSteam_ClFe"/>
        ///   2. Handle <see cref="BuyStoreItemWithSteamResponse_FeCl"/>
        ///   3. Handle <see cref="MicroTxnAuthorizationResponse_t"/> callback
        ///   4. Sends <see cref="SteamFinalizePurchase_ClFe"/>
        ///   5. Handle <see cref="SteamFinalizePurchaseResponse_FeCl"/>
        /// </summary>
        /// <param name="storeItemGuid"></param>
        /// <param name="resultHandler"></param>
        public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
        {
            // Preconditions
            if (IsPurchaseInProgress() || !ClientController.Instance.IsLoggedIn || storeItemGuid == GUID.Invalid)
            {
                resultHandler.Invoke(PurchaseResult.Failed(PaymentHandler.GenericError));
                return;
            }

            if (!SteamManager.Initialized)
            {
                XDebug.LogError("SteamManager is not initialized");
                resultHandler.Invoke(PurchaseResult.Failed(PaymentHandler.GenericError));
                return;
            }

            if (!SteamUser.BLoggedOn())
            {
                XDebug.LogError("Steam user is not logged on");
                resultHandler.Invoke(PurchaseResult.Failed(PaymentHandler.GenericError));
                return;
            }

            // Start of a new purchase
            this.storeItemGuid = storeItemGuid;
            this.resultHandler = resultHandler;

            ulong userSteamId = SteamUser.GetSteamID().m_SteamID;
            string gameLanguage = SteamApps.GetCurrentGameLanguage();

            purchaseToken = ClientController.Instance.RegisterMessageHandler(this, handleBuyStoreItemWithSteamResponse);
            BuyStoreItemWithSteam_ClFe buyStoreItemWithSteamMessage = new BuyStoreItemWithSteam_ClFe(purchaseToken, storeItemGuid, userSteamId, gameLanguage);
            ClientController.Instance.Send(buyStoreItemWithSteamMessage);

            // Just incase the Steam store page fails to load.
            Action timeoutInitiatePurchase = () => { AbortPurchase("initiate purchase timeout"); };
            // Short timeout covering only the wait for the overlay; it is stopped when the overlay
            // opens and replaced by the long timeout once Steam authorizes.
            timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentTimeout, timeoutInitiatePurchase);
        }

        public override void AbortPurchase(string reason)
        {
            if (IsPurchaseInProgress())
            {
                ClientController.LogToServer(LogLevel.Warning, "SteamPaymentHandler.AbortPurchase: {0}", reason);
                endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError));
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Safe to call repeatedly: the handler is cleared before the state reset, and later calls
        /// return early, so the caller's handler runs at most once.
        /// </summary>
        private void endPurchase(PurchaseResult result)
        {
            if (!IsPurchaseInProgress())
            {
                return;
            }

            if (resultHandler != null)
            {
                // The caller's handler runs while storeItemGuid is still set, so
                // IsPurchaseInProgress stays true inside it and a new purchase started from it is
                // rejected.
                resultHandler(result);
                resultHandler = null;
            }

            storeItemGuid = GUID.Invalid;
            OrderId = 0;

            ClientController.Instance.UnregisterMessageHandler(purchaseToken);
            purchaseToken = 0;
            MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
        }

        #endregion

        #region Steam Callbacks

        /// <summary>
        /// Called when Start Purchase returns
        /// </summary>
        /// <param name="untypedResponse"></param>
        /// <param name="callbackContext"></param>
        private void handleBuyStoreItemWithSteamResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            if (!IsPurchaseInProgress())
            {
                return;
            }

            BuyStoreItemWithSteamResponse_FeCl response = untypedResponse as BuyStoreItemWithSteamResponse_FeCl;
            if (!XDebug.Verify(response != null))
            {
                endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError));
                return;
            }

            if (!string.IsNullOrEmpty(response.Error))
            {
                // showError marks the server's error text for display to the player, unlike the
                // generic failures.
                endPurchase(PurchaseResult.Failed(response.Error, showError: true));
                return;
            }

            OrderId = response.OrderId;
        }

        /// <summary>
        /// The overlay is activated, stop waiting for server response and wait for payment to be processed.
        /// </summary>
        /// <param name="gameOverlayActivated"></param>
        private void onGameOverlayActivated(GameOverlayActivated_t gameOverlayActivated)
        {
            if (!IsPurchaseInProgress())
            {
                return;
            }

            // Once the overlay is up the player may take any time to confirm, so no timeout runs
            // until Steam answers.
            MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
        }

        /// <summary>
        /// Steam has approved or denied the purchase.
        /// </summary>
        /// <param name="response"></param>
        private void onMicroTxnAuthorization(MicroTxnAuthorizationResponse_t response)
        {
            // Not purchasing or received a callback for a different order
            if (!IsPurchaseInProgress() || response.m_ulOrderID != this.OrderId)
            {
                return;
            }

            // Purchase was cancelled.
            if (response.m_bAuthorized == 0)
            {
                ClientController.LogToServer(LogLevel.Info, "SteamPaymentHandler payment not authorized.");
                endPurchase(PurchaseResult.Canceled);
                return;
            }

            // Signal server to finalize the purchase.
            ClientController.Instance.UnregisterMessageHandler(purchaseToken);

            purchaseToken = ClientController.Instance.RegisterMessageHandler(this, handleSteamFinalizePurchaseResponse);
            SteamFinalizePurchase_ClFe finalizePurchaseMessage = new SteamFinalizePurchase_ClFe(purchaseToken, response.m_ulOrderID);
            ClientController.Instance.Send(finalizePurchaseMessage);

            MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
            // Long timeout because fulfillment waits on the server finishing the transaction with
            // Steam.
            timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentLongTimeout, timeoutFinalizeTxn);
        }

        /// <summary>
        /// Fires if FinalizeTxn fails to come back from server after player attempts to purchase item.
        /// </summary>
        private void timeoutFinalizeTxn()
        {
            if (!IsPurchaseInProgress())
            {
                return;
            }

            ClientController.LogToServer(LogLevel.Warning, "Steam purchase timedout during FinalizeTxn phase. {0}", OrderId);
            endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError));
        }

        /// <summary>
        /// Server has processed the purchase finalization.
        /// </summary>
        /// <param name="untypedResponse"></param>
        /// <param name="callbackContext"></param>
        private void handleSteamFinalizePurchaseResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            if (!IsPurchaseInProgress())
            {
                return;
            }

            SteamFinalizePurchaseResponse_FeCl response = untypedResponse as SteamFinalizePurchaseResponse_FeCl;
            if (!XDebug.Verify(response != null))
            {
                endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError));
                return;
            }

            // Abort payment cycle on response error.
            if (!string.IsNullOrEmpty(response.Error))
            {
                endPurchase(PurchaseResult.Failed(response.Error, showError: true));
                return;
            }
        }

        private void handleExternalTxnFulfilled(NetMessage untypedMessage)
        {
            ExternalTxnFulfilledMessage_FeCl txnFulfilled = untypedMessage as ExternalTxnFulfilledMessage_FeCl;
            if (XDebug.Verify(txnFulfilled != null))
            {
                // If it's our current sku and a purchase, we can end the purchase.  Refund messages
                // will come in later from the client.
                if (txnFulfilled.Sku == storeItemGuid && !txnFulfilled.IsRefund)
                {
                    XDebug.Log("SteamPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid);
                    endPurchase(new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, txnFulfilled.Rewards));
                }
            }
        }

        #endregion
    }
}
