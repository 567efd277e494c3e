/*
 * Prepares the library in a fixed order, stopping the coroutine at the first failure. It checks
 * that the master DB exists in StreamingAssets, registers and opens it under MASTER_DB_CODE, then
 * initializes resources against that DB. Only when asset bundles are enabled does it download the
 * manifest bundle and register its manifest under MANIFEST_ID with the bundle base URL. A missing
 * DB or a failed manifest download shows an AppManager dialog instead.
 */
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// WeldaNexライブラリの初期化（マスタDB、リソース、アセットバンドルのマニフェスト）
/// </summary>
public class AppWeldaNexBridge : WeldaNex.SingletonBase<AppWeldaNexBridge>
{
    /// <summary>
    /// StreamingAssetsに同梱するマスタDB（暗号化なし）
    /// </summary>
    public const string MASTER_DB_FILE = "master.db";
    public const int MASTER_DB_CODE = 0;

    /// <summary>
    /// マスタのPARENT_BUNDLE_IDが指すマニフェスト
    /// </summary>
    public const int MANIFEST_ID = 0;

    /// <summary>
    /// 初期化
    /// </summary>
    /// <param name="bundlePath">バージョンチェックで受け取ったバンドルのパス</param>
    public IEnumerator Setup(string bundlePath)
    {
        // マスタDB
        string dbPath = Path.Combine(Application.streamingAssetsPath, MASTER_DB_FILE);
        if (!File.Exists(dbPath))
        {
            yield return AppManager.ShowSubmitDilaogEnumlator(AppCommonDef.APP_DBFILE_NOT_FOUND, true);
            yield break;
        }
        var database = WeldaNex.Database.Manager.Instance;
        database.Init(string.Empty, false);
        database.AddDBInfo(MASTER_DB_CODE, dbPath);
        database.OpenDB(MASTER_DB_CODE);

        // リソース
        var settings = AppEnvironmentSettings.Instance;
        WeldaNex.Resource.Manager.Instance.Init(MASTER_DB_CODE, settings.enableAssetBundle);
        if (!settings.enableAssetBundle)
        {
            yield break;
        }

        // マニフェストバンドルはバンドルを置いたフォルダと同じ名前
        string baseURL = settings.GetCurrentAssetBundleURL() + bundlePath;
        // If baseURL ends in "bundles/v3/", manifestName is "v3" and the request goes to
        // "bundles/v3/v3".
        string manifestName = Path.GetFileName(baseURL.TrimEnd('/'));
        using (WWW www = new WWW(baseURL.TrimEnd('/') + "/" + manifestName))
        {
            yield return www;
            // A network error, a response that is not a bundle, and a bundle without the manifest
            // asset all give null and lead to the same dialog.
            var manifest = string.IsNullOrEmpty(www.error) && www.assetBundle != null ? www.assetBundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest") : null;
            if (manifest == null)
            {
                yield return AppManager.ShowSubmitDilaogEnumlator(AppCommonDef.APP_VERSION_CHECK_NETWORK_ERROR, true);
                yield break;
            }
            WeldaNex.Resource.Manager.Instance.addAssetBundleManifest(MANIFEST_ID, manifest, baseURL);
        }
    }
}
