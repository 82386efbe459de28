/*
 * Sells consumable quanta packs through Unity IAP and applies them to the game once the store
 * confirms a purchase. Start builds a store configuration from GameData's pack IDs and begins
 * asynchronous initialization. OnInitialized then stores the controller and extension provider in
 * static fields that the other calls depend on. BuyProductID records a pair of callbacks and asks
 * the store to purchase. The store later calls ProcessPurchase, which looks up the quanta amount,
 * records spending, stats and tracking, and invokes one of the callbacks.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using System;
using System.Collections.Generic;

public class IAPController : Singleton<IAPController>, IStoreListener {
	/// <summary>
	/// Static, so they are shared by every instance; both stay null until OnInitialized runs, and
	/// IsInitialized tests exactly these two.
	/// </summary>
	private static IStoreController m_StoreController;          
    private static IExtensionProvider m_StoreExtensionProvider;

    public delegate void IAPFunction();
    /// <summary>
    /// Set by BuyProductID and read later by ProcessPurchase, because the purchase result arrives
    /// asynchronously; each new BuyProductID call overwrites the previous pair.
    /// </summary>
    IAPFunction iapSuccessFunc = null;
    IAPFunction iapFailureFunc = null;

    void Start() {
        InitializePurchasing();
    }

    void InitializePurchasing() 
    {
        // Returns early when a store connection already exists, so initialization is not started a
        // second time.
        if (IsInitialized())
        {
            Debug.Log("Error! Unity Storecontroller not initialized");
            return;
        }

        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());

        // Every pack is registered as consumable, so each one can be bought repeatedly and the
        // store does not keep ownership of it.
        List<string> ids = GameData.instance.getQuantaPackIDs();
        foreach (string id in ids)
        {
            builder.AddProduct(id, ProductType.Consumable); 
        }
        // Kick off the remainder of the set-up with an asynchrounous call, passing the configuration 
        // and this class' instance. Expect a response either in OnInitialized or OnInitializeFailed.
        UnityPurchasing.Initialize(this, builder);
    }

	private bool IsInitialized() {
        return (m_StoreController != null && m_StoreExtensionProvider != null);
	}

    public void Initialize() {

    }

	/// <summary>
	/// Needs OnInitialized to have run first; before that m_StoreController is null and the
	/// dereference throws.
	/// </summary>
	public Product GetProductByID(string productId) {
        return m_StoreController.products.WithID(productId);
	}

    public void BuyProductID(string productId, IAPFunction success, IAPFunction failure)
    {
        iapSuccessFunc = success;
        iapFailureFunc = failure;

		if (IsInitialized()) {
            Product product = m_StoreController.products.WithID(productId);
			if (product != null && product.availableToPurchase) {
				Debug.Log(string.Format("Purchasing product asychronously: '{0}'", product.definition.id));
				m_StoreController.InitiatePurchase(product);
			} else {
				Debug.Log("BuyProductID: FAIL. Not purchasing product, either is not found or is not available for purchase");
			}
		
		} else {
			Debug.Log("BuyProductID: FAIL. Initialized.");

		}
	}

	public void RestorePurchases() {
        // Restore is only attempted on iOS and macOS players, through the Apple store extension.
        if (Application.platform == RuntimePlatform.IPhonePlayer ||
            Application.platform == RuntimePlatform.OSXPlayer) {
			Debug.Log("RestorePurchases started ...");
            var apple = m_StoreExtensionProvider.GetExtension<IAppleExtensions>();
            apple.RestoreTransactions((result) => {
                Debug.Log("RestorePurchases continuing: " + result + ". If no further messages, no purchases available to restore.");
            });
		} else {
			Debug.Log("RestorePurchases FAIL. Not supported on this platform. Current = " + Application.platform);
		}
	}

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions) 
    {
        Debug.Log("OnInitialized: PASS");
        m_StoreController = controller;
        m_StoreExtensionProvider = extensions;
    }

    public void OnInitializeFailed(InitializationFailureReason error) {
        Debug.Log("OnInitializeFailed InitializationFailureReason:" + error);
    }

    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args) 
    {
        string id = args.purchasedProduct.definition.id;
        int quantaAmount = GameData.instance.getQuantaAmountByID(id);

        // A zero amount from GameData is treated as an unknown pack ID; no quanta are granted and
        // only the failure callback runs.
        if (quantaAmount == 0)
        {
            Debug.LogError("IAP: Invalid quantaPack ID: " + id);
            if (iapFailureFunc != null)
                iapFailureFunc();
        }
        else
        {
            GameStats.instance.SpendRealMoney(args.purchasedProduct.metadata.localizedPrice);
            GameStats.instance.BuyQuantaIAP(quantaAmount);
            AppsFlyerController.instance.Purchase(args.purchasedProduct.metadata.localizedPrice.ToString(), args.purchasedProduct.definition.type.ToString(), args.purchasedProduct.definition.id, args.purchasedProduct.metadata.isoCurrencyCode);
            TrackingManager.instance.BuyIAP(new TrackingManager.BuyIAPParams
            {
                Real_amount = args.purchasedProduct.metadata.localizedPrice,
                Real_currency = args.purchasedProduct.metadata.isoCurrencyCode,
                Amount_of_quanta_received = quantaAmount,
                Item_name = id,
                Actual_Player_Level = PrefabSingleton<Player>.instance.m_xpLevel
            });

            if (iapSuccessFunc != null)
                iapSuccessFunc();
        }
        // Complete is returned in both branches, which tells the store the transaction is finished
        // and need not be delivered again.
        return PurchaseProcessingResult.Complete;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason) {
        Debug.Log(string.Format("OnPurchaseFailed: FAIL. Product: '{0}', PurchaseFailureReason: {1}", product.definition.storeSpecificId, failureReason));
	}
}

public class IAPException: Exception {
	string message;

	public IAPException(string message) {
		this.message = message;
	}

    
}
