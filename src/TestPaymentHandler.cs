using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Special <see cref="IPaymentHandler"/> for debugging and testing use. Payment
    /// results are simulated by pressing buttons on a form.
    /// </summary>
    public class TestPaymentHandler : BasePaymentHandler
    {
        /// <summary>
        /// Possible simulated outcomes for a purchase request
        /// </summary>
        private enum PurchaseRequestT
        {
            PaySuccess,
            PayError,
            PayRefund,
        };

        public Canvas PaymentCanvas;
        public Text SkuText;
        public Text ResultText;

        public Button PaySuccessButton;
        public Button PayErrorButton;
        public Button PayRefundButton;
        public Button CancelButton;

        public InputField PayDelayInputField;
        public InputField RefundDelayInputField;

        private GUID storeItemGuid;
        private Action<PurchaseResult> resultHandler;

        private Coroutine timeoutCoroutine;

        private ulong purchaseToken;

        /// <summary>
        /// Represents form display mode. Forms states are configured so that only changed values need to be set; All other elements remain the same.
        /// </summary>
        private enum FormStateT
        {
            Hidden,
            Ready,
            Waiting,
        };

        private FormStateT formState;

        public override PaymentProvider GetPaymentProvider()
        {
            return PaymentProvider.Test;
        }

        public void Awake()
        {
            // Hides the form before first use so no purchase appears to be in progress at
            // start-up.
            updateFormState(FormStateT.Hidden);
        }

        /// <summary>
        /// Gets errors that are preventing making a purchase.
        /// </summary>
        public override IEnumerable<string> GetPaymentEnabledErrors()
        {
            // Never reports an error; the test flow is always considered available.
            yield break;
        }

        public override bool IsPurchaseInProgress()
        {
            return formState != FormStateT.Hidden;
        }

        public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
        {
            StoreSkuData storeSkuData = MTSingleton<StoreSkuDatabase>.Instance.Get(storeItemGuid);
            if (!XDebug.Verify(storeSkuData != null))
            {
                // Exit early if storeSkuData is invalid.
                return;
            }

            this.storeItemGuid = storeItemGuid;
            this.resultHandler = resultHandler;

            // {1:C} formats the USD price using the current culture's currency symbol.
            SkuText.text = string.Format("{0} - {1:C}", Localization.Get(storeSkuData.Description), storeSkuData.PriceUsd);
            updateFormState(FormStateT.Ready);
        }

        public override void AbortPurchase(string reason)
        {
            if (IsPurchaseInProgress())
            {
                ClientController.LogToServer(LogLevel.Warning, "TestPaymentHandler.AbortPurchase: {0}", reason);
                endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError));
            }
        }

        /// <summary>
        /// End the purchase flow by resetting all the state. Called for success, failure, cancel, or aborting.
        /// </summary>
        /// <param name="result"></param>
        private void endPurchase(PurchaseResult result)
        {
            updateFormState(FormStateT.Hidden);
            MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);

            // The fulfillment listener is added per request in sendPurchaseRequest and removed
            // here so stale listeners do not pile up.
            ClientController.Instance.MessageHandler.Unregister(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
            ClientController.Instance.UnregisterMessageHandler(purchaseToken);
            purchaseToken = 0;
            // Invoked after the reset, so a handler that starts a new purchase sees the form
            // hidden and clean.
            resultHandler(result);
        }

        #region Gui

        public void OnPressPaySuccess()
        {
            updateFormState(FormStateT.Waiting);
            sendPurchaseRequest(PurchaseRequestT.PaySuccess);
        }

        public void OnPressPayError()
        {
            updateFormState(FormStateT.Waiting);
            sendPurchaseRequest(PurchaseRequestT.PayError);
        }

        public void OnPressPayRefund()
        {
            updateFormState(FormStateT.Waiting);
            sendPurchaseRequest(PurchaseRequestT.PayRefund);
        }

        public void OnPressCancel()
        {
            // Unlike endPurchase, cancel only hides the form and reports; no request has been sent
            // yet, so nothing else needs unregistering.
            updateFormState(FormStateT.Hidden);
            resultHandler(PurchaseResult.Canceled);
        }

        /// <summary>
        /// Change the gui form state.
        /// </summary>
        /// <param name="formState"></param>
        private void updateFormState(FormStateT formState)
        {
            PaymentCanvas.gameObject.SetActive(formState != FormStateT.Hidden);
            ResultText.text = formState == FormStateT.Waiting ? "Payment in progress..." : "";

            // Buttons are usable only in Ready, so a second request cannot be sent while one is
            // waiting.
            bool canInteract = formState == FormStateT.Ready;
            PaySuccessButton.interactable = canInteract;
            PayErrorButton.interactable = canInteract;
            PayRefundButton.interactable = canInteract;
            CancelButton.interactable = canInteract;

            this.formState = formState;
        }

        #endregion

        /// <summary>
        /// Send purchase request to the server with settings provided via GUI. Handle the
        /// purchase response from the server. Register to handle the fulfill txn response.
        /// </summary>
        /// <param name="purchaseRequest"></param>
        private void sendPurchaseRequest(PurchaseRequestT purchaseRequest)
        {
            float paymentTime;
            // A field that fails to parse leaves the delay at 0, so an empty field means no delay.
            float.TryParse(PayDelayInputField.text, out paymentTime);

            bool returnError = (purchaseRequest == PurchaseRequestT.PayError);
            bool doRefund = (purchaseRequest == PurchaseRequestT.PayRefund);
            float refundTime;
            float.TryParse(RefundDelayInputField.text, out refundTime);

            purchaseToken = ClientController.Instance.RegisterMessageHandler(this, handlePurchaseResponse);
            ClientController.Instance.Send(new BuyStoreItemWithTestPayment_ClFe(purchaseToken, storeItemGuid, paymentTime, returnError, doRefund, refundTime));

            // Register for external txn fulfilled message. This is received once when payment is approved
            // and may be received a 2nd time later if the payment is refunded.
            ClientController.Instance.MessageHandler.Register(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);

            // Just incase something goes wrong and the fulfill txn doesn't come through.
            Action timeoutPurchase = () => { AbortPurchase("purchase timeout"); };
            // Converts the TimeSpan to whole seconds, truncating any fraction.
            timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, (int)Globals.PaymentLongTimeout.TotalSeconds, timeoutPurchase);
        }

        private void handlePurchaseResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            BuyStoreItemPurchaseResponse_FeCl purchaseResponse = untypedResponse as BuyStoreItemPurchaseResponse_FeCl;
            if (XDebug.Verify(purchaseResponse != null))
            {
                // Only a non-success ends the purchase here; success still waits for the
                // fulfillment message.
                if (purchaseResponse.Result.Resolution != PurchaseResult.ResolutionT.Succeeded)
                {
                    endPurchase(purchaseResponse.Result);
                    return;
                }
                //Wait for Fulfill Message
            }
            else
            {
                endPurchase(PurchaseResult.Failed(Localization.Get(PaymentHandler.GenericError), showError: true));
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
                    XDebug.Log("TestPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid);
                    endPurchase(new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, txnFulfilled.Rewards));
                }
            }
        }
    }
}
