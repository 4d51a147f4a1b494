using System;
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Module that initiates and handles purchases from the store. Persist across
    /// scene loads for the entire session. One-off payment handlers can be created
    /// under the object to initialize the payment flow in a specific way for the
    /// provider.
    /// </summary>
    public class PaymentHandler : BasePaymentHandler
    {
        /// <summary>
        /// Error keys are localization keys, not display text; the test handler passes this one
        /// through Localization.Get before showing it.
        /// </summary>
        public const string GenericError = "PaymentGenericError";
        public const string ExternalError = "PaymentExternalError";
        public const string DisabledError = "PaymentDisabledError";

        public SteamPaymentHandler SteamPaymentHandlerPrefab;

        /// <summary>
        /// Gets whether the payment provider appears online and able to process payments.
        /// </summary>
        public bool IsPaymentProviderAvailable { get; private set; }

        /// <summary>
        /// Created lazily from a prefab on the first matching config reply while logged in, and
        /// never replaced afterwards, so every null check below guards the window before that reply
        /// arrives.
        /// </summary>
        private BasePaymentHandler RealPaymentHandler;

        public override PaymentProvider GetPaymentProvider()
        {
            return PaymentProvider.Steam;
        }

        /// <summary>
        /// Returns null for any provider without a prefab; the caller logs an error and leaves
        /// RealPaymentHandler null, which keeps purchases unavailable.
        /// </summary>
        private BasePaymentHandler getPaymentHandlerPrefab(PaymentProvider paymentProvider)
        {
            switch (paymentProvider)
            {
                case PaymentProvider.Steam:
                    return SteamPaymentHandlerPrefab;
            }
            return null;
        }

        /// <summary>
        /// Called when the object is created. Register with connection state events.
        /// </summary>
        public void Start()
        {
            // Registration happens only when the controller already exists, so a handler started
            // earlier never hears connection changes and never sends its config probe.
            if (GlobalSingleton<ClientController>.IsInstantiated)
            {
                GlobalSingleton<ClientController>.Instance.ConnectionStateChangedEvent += onConnectionStateChanged;
            }
        }

        /// <summary>
        /// Called when the object is destroyed. Unregister from connection state events.
        /// </summary>
        public void OnDestroy()
        {
            if (GlobalSingleton<ClientController>.IsInstantiated)
            {
                GlobalSingleton<ClientController>.Instance.ConnectionStateChangedEvent -= onConnectionStateChanged;
            }
        }

        /// <summary>
        /// Called when the connection state for the client controller changes.
        /// </summary>
        /// <param name="newConnectionState"></param>
        /// <param name="oldConnectionState"></param>
        private void onConnectionStateChanged(ConnectionState newConnectionState, ConnectionState oldConnectionState)
        {
            // Later lines use ClientController.Instance directly, so this early return is the only
            // guard against a torn-down controller.
            if (GlobalSingleton<ClientController>.Instance == null)
            {
                return;
            }

            // Cancel if trying to purchase and no longer logged in.
            if (!ClientController.Instance.IsLoggedIn && IsPurchaseInProgress())
            {
                // Runs on every state change once the client is not logged in, not just on the
                // transition out of LoggedIn; AbortPurchase is a no-op when nothing is pending.
                AbortPurchase("lost connection to server");
            }

            // Probe for payment availability as soon as possible.
            if (newConnectionState == ConnectionState.LoggedIn)
            {
                // Each fresh login sends a new config query, so IsPaymentProviderAvailable is
                // refreshed after every reconnect.
                UpdatePaymentConfig();
            }
        }

        /// <summary>
        /// Gets errors that are preventing making a purchase.
        /// </summary>
        public override IEnumerable<string> GetPaymentEnabledErrors()
        {
            // Not available when playing in standalone, no purchases possible.
            if (ClientController.Instance.IsStandAlone)
            {
                yield return "ErrorPaymentStandalone";
            }

            // Not available for guest accounts, Steam MTX doesn't even know about the user.
            if (ClientController.Instance.PlayerData.IsGuestAccount)
            {
                yield return "ErrorPaymentGuestAccount";
            }

            // Not available if the payment online tests failed.
            if (!IsPaymentProviderAvailable)
            {
                yield return DisabledError;
            }

            // Include errors reported by the provider's payment handler.
            if (RealPaymentHandler != null)
            {
                foreach (string paymentEnabledError in RealPaymentHandler.GetPaymentEnabledErrors())
                {
                    yield return paymentEnabledError;
                }
            }
        }

        #region IPaymentHandler Implementation

        public override bool IsPurchaseInProgress()
        {
            // Standalone play reports no purchase in progress even if the provider handler holds
            // state.
            return !ClientController.Instance.IsStandAlone && (RealPaymentHandler != null) && RealPaymentHandler.IsPurchaseInProgress();
        }

        /// <summary>
        /// Every failure path below reports through resultHandler before returning, so callers
        /// always hear back, synchronously on early failure.
        /// </summary>
        public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
        {          
            // Error if not able to purchase store items.
            foreach (string paymentEnabledError in GetPaymentEnabledErrors())
            {
                // Only the first error is reported; the loop returns immediately, so later errors
                // from the iterator are never evaluated.
                resultHandler.Invoke(PurchaseResult.Failed(paymentEnabledError));
                return;
            }

            // Preconditions
            if (IsPurchaseInProgress() || !ClientController.Instance.IsLoggedIn || storeItemGuid == GUID.Invalid)
            {
                resultHandler.Invoke(PurchaseResult.Failed(GenericError));
                return;
            }

            // Disable top bar while purchasing
            TopBar.Instance.SetInteractable(false);

            // Send initiated metrics event inside of PurchaseStoreItem in case of failure or null RealPaymentHandler.
            SendPaymentMetricsEvent(storeItemGuid, PaymentStep.Initiated);
            // Wraps the caller's handler so every outcome sends exactly one closing metrics step
            // and re-enables the top bar, whatever path the provider takes to finish.
            Action<PurchaseResult> resultHandlerWithMetrics = (purchaseResult) =>
            {
                PaymentStep currentPaymentStep;
                switch (purchaseResult.Resolution)
                {
                    case PurchaseResult.ResolutionT.Canceled:
                        currentPaymentStep = PaymentStep.UserCancel;
                        break;
                    case PurchaseResult.ResolutionT.Succeeded:
                        currentPaymentStep = PaymentStep.ClientSuccess;
                        break;
                    case PurchaseResult.ResolutionT.Failed:
                    // Failed and any unknown resolution both count as Failure in metrics.
                    default:
                        currentPaymentStep = PaymentStep.ClientError;
                        break;
                }

                SendPaymentMetricsEvent(storeItemGuid, currentPaymentStep);
                resultHandler(purchaseResult);
                // Reenable top bar when finished
                TopBar.Instance.SetInteractable(true);
            };
            // The provider call is deferred one frame; RealPaymentHandler is dereferenced there
            // without a null check, relying on the DisabledError check above having passed.
            MonoBehaviourUtil.DoNextFrame(this, () =>
            {
                RealPaymentHandler.PurchaseStoreItem(storeItemGuid, resultHandlerWithMetrics);
            });
        }

        public override void AbortPurchase(string reason)
        {
            // IsPurchaseInProgress already requires a non-null RealPaymentHandler, so the second
            // test only restates it.
            if (IsPurchaseInProgress() && (RealPaymentHandler != null))
            {
                RealPaymentHandler.AbortPurchase(reason);
            }
        }

        #endregion

        #region Payment Config

        /// <summary>
        /// Update the payment configuration including whether the provider is available.
        /// </summary>
        public void UpdatePaymentConfig()
        {
            PaymentProvider paymentProvider = GetPaymentProvider();

            // If no payment provider;
            if (paymentProvider == PaymentProvider.None)
            {
                // This prevents trying to initiate the purchase flow.
                IsPaymentProviderAvailable = false;
                return;
            }

            // Query whether the payment provider is available.
            if (ClientController.IsInstantiated && ClientController.Instance.IsLoggedIn)
            {
                // The first argument is a zero response token: the reply arrives as a general
                // message handled by HandlePaymentConfigMessage rather than through a registered
                // response callback.
                GetPaymentConfig_ClFe getPaymentConfigMessage = new GetPaymentConfig_ClFe(0, paymentProvider);
                ClientController.Instance.Send(getPaymentConfigMessage);
            }
        }

        /// <summary>
        /// Always returns true, including for a reply meant for another provider, which is ignored
        /// without changing availability.
        /// </summary>
        public bool HandlePaymentConfigMessage(PaymentConfig_FeCl message)
        {
            PaymentProvider currentPaymentProvider = GetPaymentProvider();
            if (message.PaymentProvider != currentPaymentProvider)
            {
                return true;
            }

            // Store; Check if available.
            IsPaymentProviderAvailable = message.Available;
            // Config and availability are updated on every matching reply, but an already created
            // RealPaymentHandler keeps the PaymentConfig from the first reply.
            PaymentConfig = message;

            if (ClientController.Instance.IsLoggedIn && RealPaymentHandler == null)
            {
                BasePaymentHandler paymentHandlerPrefab = getPaymentHandlerPrefab(currentPaymentProvider);
                if (paymentHandlerPrefab == null)
                {
                    XDebug.LogError("No payment handler prefab for {0}.", currentPaymentProvider);
                    return true;
                }

                XDebug.Log("Creating payment handler {0} ({1})", paymentHandlerPrefab.GetType(), currentPaymentProvider);
                // Parented under this object so the provider handler shares its session lifetime
                // across scene loads.
                RealPaymentHandler = Instantiate(paymentHandlerPrefab, this.transform);
                RealPaymentHandler.PaymentConfig = message;
            }
            return true;
        }

        #endregion Payment Config

        #region Metrics

        /// <summary>
        /// Sends a <see cref="PaymentMetricsEvent_ClFe"/> message
        /// </summary>
        /// <param name="sku">The Sku of the item purchased</param>
        /// <param name="paymentStep">The current payment step the user is on</param>
        protected void SendPaymentMetricsEvent(GUID sku, PaymentStep paymentStep)
        {
            // No metrics are sent in standalone play, matching that purchases are refused there.
            if (!ClientController.Instance.IsStandAlone)
            {
                DBID accountId = ClientController.Instance.AccountId;
                PaymentMetricsEvent_ClFe metricsEvent = new PaymentMetricsEvent_ClFe(GetPaymentProvider(), accountId, sku, paymentStep);

                ClientController.Instance.Send(metricsEvent);
            }
        }

        #endregion Metrics
    }
}
