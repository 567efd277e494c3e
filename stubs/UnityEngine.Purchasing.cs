// Stand-in for Unity IAP (UnityEngine.Purchasing), a billing service: it answers unpaid (OnPurchaseFailed,
// PaymentDeclined) and gives each product a placeholder price. Only a test's own call, through
// StandInStore, makes it deliver a purchase with a receipt or hold a pending one for the next initialisation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable }
    public enum PurchaseFailureReason { PaymentDeclined, UserCancelled }
    public enum PurchaseProcessingResult { Pending }
    public enum InitializationFailureReason { PurchasingUnavailable }

    public class ProductDefinition
    {
        public string id, storeSpecificId;
        public ProductType type;
    }

    public class ProductMetadata
    {
        public decimal localizedPrice;
        public string localizedPriceString, isoCurrencyCode;
    }

    public class Product
    {
        public ProductDefinition definition;
        public ProductMetadata metadata;
        public string receipt;
        public bool hasReceipt { get { return !string.IsNullOrEmpty(receipt); } }
    }

    public class ProductCollection
    {
        public Product[] all { get; internal set; }
        public Product WithID(string id) { return all.FirstOrDefault(p => p.definition.id == id); }
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; internal set; }
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product, string payload);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IExtensionProvider { }
    public interface IPurchasingModule { }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product product, PurchaseFailureReason reason);
    }

    public class StandardPurchasingModule : IPurchasingModule
    {
        public static StandardPurchasingModule Instance() { return new StandardPurchasingModule(); }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> definitions = new List<ProductDefinition>();
        /// <summary>
        /// The module is ignored in this stub; in Unity it chooses the store the purchases go
        /// through.
        /// </summary>
        public static ConfigurationBuilder Instance(IPurchasingModule module) { return new ConfigurationBuilder(); }
        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            definitions.Add(new ProductDefinition { id = id, storeSpecificId = id, type = type });
            return this;
        }
    }

    public static class UnityPurchasing
    {
        /// <summary>Answers at once; then hands on the purchases held pending by StandInStore.</summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            var store = new StandInStore(listener, builder.definitions);
            listener.OnInitialized(store, store);
            foreach (var id in StandInStore.PendingAtNextInitialize.ToArray())
            {
                StandInStore.PendingAtNextInitialize.Remove(id);
                var product = store.products.WithID(id);
                if (product != null) store.Deliver(product, "restored");
            }
        }
    }

    /// <summary>Stand-in only: the store, and the switches only a test sets.</summary>
    public class StandInStore : IStoreController, IExtensionProvider
    {
        public const decimal PLACEHOLDER_PRICE = 120m;
        /// <summary>When true, a purchase is delivered with a receipt instead of being declined.</summary>
        public static bool DeliverPurchases;
        /// <summary>Product IDs delivered, unconfirmed, at the next initialisation.</summary>
        public static readonly List<string> PendingAtNextInitialize = new List<string>();
        /// <summary>The receipts confirmed.</summary>
        public static readonly List<string> Confirmed = new List<string>();

        private readonly IStoreListener _listener;
        public ProductCollection products { get; private set; }

        internal StandInStore(IStoreListener listener, List<ProductDefinition> definitions)
        {
            _listener = listener;
            products = new ProductCollection
            {
                all = definitions.Select(d => new Product
                {
                    definition = d,
                    metadata = new ProductMetadata { localizedPrice = PLACEHOLDER_PRICE, localizedPriceString = "¥" + PLACEHOLDER_PRICE, isoCurrencyCode = "JPY" },
                }).ToArray(),
            };
        }

        public void InitiatePurchase(Product product, string payload)
        {
            if (DeliverPurchases) Deliver(product, payload);
            else _listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
        }

        public void ConfirmPendingPurchase(Product product)
        {
            Confirmed.Add(product.receipt);
            product.receipt = null;
        }

        internal void Deliver(Product product, string payload)
        {
            product.receipt = "{\"Store\":\"StandIn\",\"TransactionID\":\"" + Guid.NewGuid().ToString("N") + "\",\"Payload\":\"" + payload + "\"}";
            // The PurchaseProcessingResult that ProcessPurchase returns is ignored here. In Unity,
            // Complete finishes the transaction, and Pending keeps it open until
            // ConfirmPendingPurchase.
            _listener.ProcessPurchase(new PurchaseEventArgs { purchasedProduct = product });
        }
    }
}
