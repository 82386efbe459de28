// Stand-in for Unity IAP (UnityEngine.Purchasing): initialises with the products asked for; every purchase fails as unpaid unless a test pays it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable, Subscription }
    public enum PurchaseProcessingResult { Complete, Pending }
    public enum PurchaseFailureReason { PaymentDeclined }
    public enum InitializationFailureReason { NoProductsAvailable }

    public class StandardPurchasingModule
    {
        static readonly StandardPurchasingModule s_instance = new StandardPurchasingModule();
        internal static bool s_payNextPurchase;

        public static StandardPurchasingModule Instance() => s_instance;

        /// <summary>Test hook: the next purchase is paid (ProcessPurchase) instead of declined (OnPurchaseFailed).</summary>
        public static void TestPayNextPurchase() => s_payNextPurchase = true;
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> m_products = new List<ProductDefinition>();

        public static ConfigurationBuilder Instance(StandardPurchasingModule module) => new ConfigurationBuilder();

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            m_products.Add(new ProductDefinition { id = id, storeSpecificId = id, type = type });
            return this;
        }
    }

    public class ProductDefinition
    {
        public string id { get; internal set; }
        public string storeSpecificId { get; internal set; }
        public ProductType type { get; internal set; }
    }

    // What Unity IAP's editor store (FakeStore) answers for every product.
    public class ProductMetadata
    {
        public string localizedPriceString { get; } = "$0.01";
        public decimal localizedPrice { get; } = 0.01m;
        public string isoCurrencyCode { get; } = "USD";
    }

    public class Product
    {
        public ProductDefinition definition { get; internal set; }
        public ProductMetadata metadata { get; } = new ProductMetadata();
        /// <summary>
        /// Fixed true; Unity IAP takes this from the store's product data.
        /// </summary>
        public bool availableToPurchase => true;
    }

    public class ProductCollection
    {
        internal ProductCollection(Product[] products) { all = products; }
        public Product[] all { get; }
        public Product WithID(string id) => all.FirstOrDefault(p => p.definition.id == id);
    }

    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product product) { purchasedProduct = product; }
        public Product purchasedProduct { get; }
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
    }

    public interface IStoreExtension { }

    public interface IAppleExtensions : IStoreExtension
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>() where T : IStoreExtension;
    }

    public static class UnityPurchasing
    {
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            if (builder.m_products.Count == 0)
            {
                listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
                return;
            }
            var store = new Store(listener, builder.m_products.Select(d => new Product { definition = d }).ToArray());
            // OnInitialized arrives before Initialize returns here, while Unity IAP reports
            // initialisation later, asynchronously.
            listener.OnInitialized(store, store);
        }

        class Store : IStoreController, IExtensionProvider, IAppleExtensions
        {
            readonly IStoreListener m_listener;

            public Store(IStoreListener listener, Product[] products)
            {
                m_listener = listener;
                this.products = new ProductCollection(products);
            }

            public ProductCollection products { get; }

            public void InitiatePurchase(Product product)
            {
                // The outcome comes back inside InitiatePurchase, and the result of
                // ProcessPurchase is dropped, so Pending never holds a purchase open as it does in
                // Unity IAP.
                bool paid = StandardPurchasingModule.s_payNextPurchase;
                StandardPurchasingModule.s_payNextPurchase = false;
                if (paid)
                    m_listener.ProcessPurchase(new PurchaseEventArgs(product));
                else
                    m_listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
            }

            public T GetExtension<T>() where T : IStoreExtension => (T)(object)this;
            /// <summary>
            /// Always answers false, whereas Unity IAP passes whether the restore succeeded.
            /// </summary>
            public void RestoreTransactions(Action<bool> callback) => callback?.Invoke(false);
        }
    }
}
