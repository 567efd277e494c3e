/// <summary>
/// アプリ内で共通で使用するデータを外部化する
/// </summary>
class AppCommonDef {

    #region フッターURL
    /// <summary>
    /// Android asset URLs in the file scheme, pointing at pages packaged inside the app.
    /// </summary>
    public static string FOOTER1_URL = "file:///android_asset/footer/footer1.html";
    public static string FOOTER2_URL = "file:///android_asset/footer/footer2.html";
    public static string FOOTER3_URL = "file:///android_asset/footer/footer3.html";
    #endregion

    #region Adjust
    /// <summary>
    /// Passed to AdjustConfig in AppManager.Start; the SDK environment is chosen there from
    /// currentEnvironment.
    /// </summary>
    public static string ADJUST_APP_TOKEN = "YOUR_ADJUST_APP_TOKEN";
    #endregion

    #region 課金
    /// <summary>
    /// ストアに登録する商品ID（すべて消費型）
    /// </summary>
    public static string[] PURCHASE_PRODUCT_ID_LIST = {
        "jp.co.company.applicationname.item001",
        "jp.co.company.applicationname.item002",
        "jp.co.company.applicationname.item003",
    };
    #endregion

    #region アプリ起動時エラー
    public static string WEBVIEW_LOAD_ERROR = "読み込みに失敗しました\nトップページへ戻ります";
    /// <summary>
    /// AppManager.appVersionCheck shows these three with quitting enabled, so the app exits once
    /// the dialog closes.
    /// </summary>
    public static string APP_VERSION_CHECK_URL_ERROR = "エラーが発生しました\nアプリを終了します";
    public static string APP_VERSION_CHECK_NETWORK_ERROR = "通信エラーが発生しました\nアプリを終了します";
    public static string APP_VERSION_CHECK_CONVERT_ERROR = "エラーが発生しました\nアプリを終了します";
    /// <summary>
    /// A yes answer opens the store URL, but either answer ends in Application.Quit.
    /// </summary>
    public static string APP_UPDATE_MESSAGE = "アプリ更新が必要です\nストアへ移動しますか？";
    public static string APP_UPDATE_CANCEL_MESSAGE = "アプリを終了します";
    /// <summary>
    /// Shown without quitting; startup continues after it closes.
    /// </summary>
    public static string APP_UPDATE_RECOMMENDATION_MESSAGE = "アプリが最新ではありません\nおはやめの更新をお願いいたします";
    #endregion

    #region 共通ダイアログ

    /// <summary>
    /// Passed to DialogManager.SetLabel at startup as the yes, no and close labels.
    /// </summary>
    public static string DIALOG_YES = "はい";                   // Webクライアントからのダイアログ
    public static string DIALOG_NO = "いいえ";
    public static string DIALOG_CLOSE = "OK";
    #endregion

    #region DB ファイルのロードでエラー
    public static string APP_DBFILE_NOT_FOUND = "DBファイルの読み込みに失敗しました\nアプリを終了します"; 
    #endregion
}
