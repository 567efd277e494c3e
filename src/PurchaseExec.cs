/// <summary>
/// 決済完了処理（Purchase/PurchaseExec/）のサーバ応答
/// </summary>
[System.Serializable]
public class PurchaseExec
{
    /// <summary>
    /// 0なら成功
    /// </summary>
    public int ErrorCode;
    public string Price;
    public string TransactionId;
    public int AfterUserCurrency;
    public int EnablePurchaseNum;
}
