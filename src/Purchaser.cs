/*
 * Initialize registers every listed product ID as a consumable and starts Unity IAP with this
 * object as its listener. OnInitialized stores the controller, which Products, GetProduct,
 * BuyProductID and ConfirmPendingPurchase all rely on. Each purchase ProcessPurchase receives is
 * recorded in pendingProducts and answered Pending, so the store keeps it open until
 * ConfirmPendingPurchase confirms it and removes it. Only one pair of callbacks is held: each
 * BuyProductID replaces it, and the first success or failure event clears both.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Purchasing;

/// <summary>
/// 課金処理（Unity IAPのストアリスナー）
/// ストアから届いた購入はサーバで処理が終わるまで保留（Pending）にしておく
/// </summary>
public class Purchaser : WeldaNex.SingletonBase<Purchaser>, IStoreListener
{
    private IStoreController storeController;
    /// <summary>
    /// Blocks a second Initialize while one is running. Because it is cleared on failure as well,
    /// Initialize can be called again after a failed attempt.
    /// </summary>
    private bool isInitializing = false;

    // 購入要求に対するコールバック
    private Action<Product> purchaseSuccess;
    private Action<Product, PurchaseFailureReason> purchaseFailure;

    // 確定待ちの購入
    private List<Product> pendingProducts = new List<Product>();

    /// <summary>
    /// ストアの商品一覧（初期化前はnull）
    /// </summary>
    public Product[] Products {
        get { return (storeController == null) ? null : storeController.products.all; }
    }

    /// <summary>
    /// 商品を登録してIAPを初期化する（一度だけ）
    /// </summary>
    public void Initialize()
    {
        if (storeController != null || isInitializing)
        {
            return;
        }
        isInitializing = true;

        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        foreach (var productId in AppCommonDef.PURCHASE_PRODUCT_ID_LIST)
        {
            builder.AddProduct(productId, ProductType.Consumable);
        }
        UnityPurchasing.Initialize(this, builder);
    }

    /// <summary>
    /// IDから商品を取得
    /// </summary>
    public Product GetProduct(string productId)
    {
        return (storeController == null) ? null : storeController.products.WithID(productId);
    }

    /// <summary>
    /// 購入開始
    /// </summary>
    public void BuyProductID(string productId, string payload, Action<Product> onSuccess, Action<Product, PurchaseFailureReason> onFailure)
    {
        // Overwrites the callbacks of any earlier request still waiting. This requires
        // OnInitialized to have already run.
        purchaseSuccess = onSuccess;
        purchaseFailure = onFailure;
        storeController.InitiatePurchase(GetProduct(productId), payload);
    }

    /// <summary>
    /// 保留中の購入を確定する
    /// </summary>
    public void ConfirmPendingPurchase(Product product)
    {
        storeController.ConfirmPendingPurchase(product);
        // Removing a product that is not in the list leaves the list unchanged.
        pendingProducts.Remove(product);
    }

    /// <summary>
    /// 確定待ちの購入一覧
    /// </summary>
    public Product[] GetPendingProducts()
    {
        return pendingProducts.ToArray();
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        storeController = controller;
        isInitializing = false;
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
        isInitializing = false;
        AppDebug.LogError("課金の初期化に失敗しました:" + error);
    }

    /// <summary>
    /// 購入が届いた（前回の未確定分も初期化後にここへ届く）
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        // Skips a product already recorded, so delivering the same purchase again does not add it
        // twice.
        if (!pendingProducts.Contains(e.purchasedProduct))
        {
            pendingProducts.Add(e.purchasedProduct);
        }
        // Both callbacks are cleared before this one is invoked, so a callback that starts another
        // purchase keeps the callbacks it just set.
        var callback = purchaseSuccess;
        purchaseSuccess = null;
        purchaseFailure = null;
        // A purchase that arrives with no request waiting, such as an earlier unconfirmed one,
        // calls nothing and is only listed by GetPendingProducts.
        if (callback != null)
        {
            callback(e.purchasedProduct);
        }
        // Pending leaves the transaction open until ConfirmPendingPurchase finishes it.
        return PurchaseProcessingResult.Pending;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
    {
        var callback = purchaseFailure;
        purchaseSuccess = null;
        purchaseFailure = null;
        if (callback != null)
        {
            callback(product, reason);
        }
    }
}
