// Package stand-in for Unity IAP (UnityEngine.Purchasing): a store product and what describes it.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public class ProductDefinition
    {
        public string id { get; private set; }
        public ProductType type { get; private set; }

        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            this.type = type;
        }
    }

    public class ProductMetadata
    {
        /// <summary>
        /// Unity IAP's metadata also has a price string, title and description; only price and
        /// currency are kept here.
        /// </summary>
        public decimal localizedPrice { get; private set; }
        public string isoCurrencyCode { get; private set; }

        public ProductMetadata(decimal localizedPrice, string isoCurrencyCode)
        {
            this.localizedPrice = localizedPrice;
            this.isoCurrencyCode = isoCurrencyCode;
        }
    }

    public class Product
    {
        public ProductDefinition definition { get; private set; }
        public ProductMetadata metadata { get; private set; }
        public bool availableToPurchase { get; private set; }
        public string transactionID { get; private set; }
        public string receipt { get; private set; }

        /// <summary>
        /// Unity IAP's Product has no public constructor; this stub lets code build one.
        /// </summary>
        public Product(ProductDefinition definition, ProductMetadata metadata, bool availableToPurchase, string transactionID, string receipt)
        {
            this.definition = definition;
            this.metadata = metadata;
            this.availableToPurchase = availableToPurchase;
            this.transactionID = transactionID;
            this.receipt = receipt;
        }

        public override string ToString()
        {
            return definition.id;
        }
    }

    public class ProductCollection
    {
        private readonly List<Product> all;

        public ProductCollection(IEnumerable<Product> products)
        {
            all = new List<Product>(products);
        }

        /// <summary>
        /// Null when no product has that id.
        /// </summary>
        public Product WithID(string id)
        {
            return all.Find(p => p.definition.id == id);
        }
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; private set; }

        public PurchaseEventArgs(Product purchasedProduct)
        {
            this.purchasedProduct = purchasedProduct;
        }
    }
}
