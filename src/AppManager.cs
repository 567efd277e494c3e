/*
 * Runs app startup as a coroutine. It sets the dialog labels, starts Adjust, and checks the app
 * version against JSON fetched from the version-check URL. It then passes the bundle path from
 * that check to AppWeldaNexBridge.Setup and adds a WebDisplay. The version check can end the app
 * through a quit dialog. ShowSubmitDilaogEnumlator turns the callback-based dialog into a
 * coroutine that waits for the answer.
 */
using UnityEngine;
using System.Collections;

public class AppManager : MonoBehaviour {

    private string bundle_path = string.Empty;

    /// <summary>
    /// 初期化
    /// </summary>
    IEnumerator Start() {

        // フルスクリーンモードにしない
        Screen.fullScreen = false;
        DialogManager.Instance.SetLabel(AppCommonDef.DIALOG_YES,
                                        AppCommonDef.DIALOG_NO,
                                        AppCommonDef.DIALOG_CLOSE);

        // Adjust初期化
        var adjustEnvironment = (AppEnvironmentSettings.Instance.currentEnvironment == AppEnvironmentSettings.ENVIRONMENT_KIND.PRODUCTION)
                                ? com.adjust.sdk.AdjustEnvironment.Production : com.adjust.sdk.AdjustEnvironment.Sandbox;
        // PRODUCTION selects Adjust's production mode; SANDBOX and STAGING both use sandbox.
        com.adjust.sdk.Adjust.start(new com.adjust.sdk.AdjustConfig(AppCommonDef.ADJUST_APP_TOKEN, adjustEnvironment));

        // アプリバージョンチェック
        yield return appVersionCheck();

        // bundle_path is still empty here if the version check stopped early.
        yield return AppWeldaNexBridge.Instance.Setup(bundle_path);

        gameObject.AddComponent<WebDisplay>();
    }

    /// <summary>
    /// OS名とデバイス名称を元に文字列を作成しURLエンコードして返す
    /// </summary>
    public static string getDeviceModelName() {

        // OS and model are joined with # before escaping, so the separator arrives as %23.
        var build = SystemInfo.operatingSystem + "#" + SystemInfo.deviceModel;

        return WWW.EscapeURL(build);
    }

    /// <summary>
    /// バージョンチェック用Json結果データ
    /// </summary>
    [System.Serializable]
    class AppVersionJsonData {
        public string ios_min_version       = string.Empty;
        public string ios_current_version   = string.Empty;
        public string ios_store_url         = string.Empty;
        public string android_min_version     = string.Empty;
        public string android_current_version = string.Empty;
        public string android_store_url       = string.Empty;
        public string bundle_current_path     = string.Empty;
    }

    IEnumerator appVersionCheck() {
        string url = AppEnvironmentSettings.Instance.GetCurrentVersionCheckURL();
        if (string.IsNullOrEmpty(url)) {
            yield return ShowSubmitDilaogEnumlator(AppCommonDef.APP_VERSION_CHECK_URL_ERROR, true);
            yield break;
        }

        //キャッシュを回避するためにタイムスタンプを設定する
        url = url + "?t=" + System.DateTime.Now.ToString("yyyyMMddHHmmss");

        // The request reports back through the callback; the loop polls every frame until the
        // callback assigns result, and 10 seconds is passed as the timeout.
        AppWWW.JsonResponce<AppVersionJsonData> result = null;
        AppWWW.RequestManager.Request<AppWWW.JsonResponce<AppVersionJsonData>>(url, null, (response) => {
            result = response;
        }, 10f);
        while (result == null) {
            yield return 0;
        }

        switch (result.ErrorCode) {
            case AppWWW.ERROR_CODE.WWW_ERROR_RESULT:
            case AppWWW.ERROR_CODE.WWW_ERROR_TIMEOUT:
                yield return ShowSubmitDilaogEnumlator(AppCommonDef.APP_VERSION_CHECK_NETWORK_ERROR, true);
                yield break;
            case AppWWW.ERROR_CODE.SET_RESULT_ERROR:
                yield return ShowSubmitDilaogEnumlator(AppCommonDef.APP_VERSION_CHECK_CONVERT_ERROR, true);
                yield break;
            case AppWWW.ERROR_CODE.NONE:
                break;
        }


        // Saved before the version comparison, so Start receives it on every path that reaches
        // this line.
        bundle_path = result.Body.bundle_current_path;
        //クライアントのバージョンが最低バージョンより小さい場合にストア移動
        var clientVersion = new System.Version(AppEnvironmentSettings.Instance.BundleVersion);
        var minVersion = new System.Version(result.Body.android_min_version);
        var currentVersion = new System.Version(result.Body.android_current_version);
        var storeURL = result.Body.android_store_url;

        // For example, client 1.2.0 against current 1.2.0 compares to 0 and returns at once.
        if (0 <= clientVersion.CompareTo(currentVersion)) {
            // 最新バージョンだったら何もしない
            yield break;
        }
        
        // For example, client 1.0.0 with minimum 1.1.0 gets the forced update; client 1.1.5 with
        // minimum 1.1.0 and current 1.2.0 only gets the recommendation.
        if (clientVersion.CompareTo(minVersion) < 0) {// 最低バージョンより小さい
            bool dlgResult = false;
            yield return ShowSubmitDilaogEnumlator(AppCommonDef.APP_UPDATE_MESSAGE, false, (r) => { dlgResult = r;} );

            if (dlgResult) {
                // ストアに飛ばす
                Application.OpenURL(storeURL);
            } else {
                yield return ShowSubmitDilaogEnumlator(AppCommonDef.APP_UPDATE_CANCEL_MESSAGE, true);
            }
            // Reached after either answer, so the app quits even after it opens the store.
            Application.Quit();
            yield break;
        } else if (clientVersion.CompareTo(currentVersion) < 0) {// 現行バージョンより小さい
            //バージョンアップを推奨
            //終了はしないが、推奨ダイアログを表示する
            yield return ShowSubmitDilaogEnumlator(AppCommonDef.APP_UPDATE_RECOMMENDATION_MESSAGE, false);
        }
    }

    /// <summary>
    /// Shows one dialog and yields every frame until its callback fires; cb receives the dialog's
    /// bool, and isOnFinishAppQuit quits the app afterwards.
    /// </summary>
    public static IEnumerator ShowSubmitDilaogEnumlator(string message, bool isOnFinishAppQuit, System.Action<bool> cb = null) {
        bool isFinish = false;

        DialogManager.Instance.ShowSubmitDialog(message, (result) => {
            if (cb != null) { cb(result); }
            isFinish = true;
        });

        while (!isFinish) {
            yield return 0;
        }
        if (isOnFinishAppQuit) {
            Application.Quit();
        }
    }
}
