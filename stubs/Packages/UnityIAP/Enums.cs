// Package stand-in for Unity IAP (UnityEngine.Purchasing): the enums the game uses.
namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Unity IAP lists more stores; this stub declares only these four.
    /// </summary>
    public enum AppStore
    {
        NotSpecified,
        GooglePlay,
        AppleAppStore,
        fake,
    }

    public enum ProductType
    {
        Consumable,
        NonConsumable,
        Subscription,
    }

    public enum InitializationFailureReason
    {
        PurchasingUnavailable,
        NoProductsAvailable,
        AppNotKnown,
    }

    public enum PurchaseFailureReason
    {
        PurchasingUnavailable,
        ExistingPurchasePending,
        ProductUnavailable,
        SignatureInvalid,
        UserCancelled,
        PaymentDeclined,
        DuplicateTransaction,
        Unknown,
    }

    public enum PurchaseProcessingResult
    {
        Complete,
        Pending,
    }
}
