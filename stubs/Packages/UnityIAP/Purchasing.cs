// Package stand-in for Unity IAP (UnityEngine.Purchasing): a billing stand-in that answers unpaid.
// There is no platform store here: initialisation reports purchasing unavailable, so no store
// controller is ever handed out and no purchase can succeed. Only a test's own call to its
// listener (OnInitialized / ProcessPurchase) may set it otherwise.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public class StandardPurchasingModule
    {
        public AppStore appStore { get; private set; }

        private StandardPurchasingModule(AppStore appStore)
        {
            this.appStore = appStore;
        }

        public static StandardPurchasingModule Instance(AppStore appStore)
        {
            return new StandardPurchasingModule(appStore);
        }
    }

    public class ConfigurationBuilder
    {
        public StandardPurchasingModule module { get; private set; }

        public List<ProductDefinition> products { get; private set; }

        private ConfigurationBuilder(StandardPurchasingModule module)
        {
            this.module = module;
            products = new List<ProductDefinition>();
        }

        public static ConfigurationBuilder Instance(StandardPurchasingModule module)
        {
            return new ConfigurationBuilder(module);
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            products.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public static class UnityPurchasing
    {
        /// <summary>
        /// No platform store answers here, so the listener always hears that purchasing is
        /// unavailable.
        /// </summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            listener.OnInitializeFailed(InitializationFailureReason.PurchasingUnavailable);
        }
    }
}
