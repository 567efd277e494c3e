/*
 * Loads assets by resource ID. Each ID is looked up in RES_ID_INFO_MST through ParsedResourceMST
 * and then loaded from Resources, or from an AssetBundle for rows that have a bundle and either
 * FORCE_BUNDLE or the manager's forced mode. Bundle loads share AssetBundleLoadObject entries in
 * loadQue, keyed by bundle name. Every successful lookup increments an entry and LoadBundleMain
 * releases it through Parge, so while an entry exists, later requests reuse its download. Init
 * sets the database code that every lookup uses, and a bundle load returns null unless its
 * manifest was added through addAssetBundleManifest.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

namespace WeldaNex.Resource {
	public sealed class Manager : WeldaNex.SingletonBase<Manager> {
        /// <summary>
        /// Minutes between passes of Resources.UnloadUnusedAssets; the interval is checked only
        /// when GetObject is called.
        /// </summary>
        public const int UNLOAD_INTERVAL_MIN = 10;

        // 強制バンドル読み込みモード
        bool _isForceBundleLoadMode;

		int _dbCode;

        //ロードキュー
        Dictionary<string, AssetBundleLoadObject> loadQue = new Dictionary<string, AssetBundleLoadObject>();

        //バンドルのキャッシュチェック
        public delegate void getBundleIscachedCallback(string bundleName, bool result);
		//リソース取得のコールバック
		public delegate void getObjectCallback(string resID, UnityEngine.Object newObj);

		//管理用マニフェスト情報
		private Dictionary<int, ManifestInfo> _assetBundleManifestDic = new Dictionary<int, ManifestInfo>();

        private DateTime _unloadIntervalTime = DateTime.Now;
        #region LoadQueue

        /// <summary>
        /// Releases one reference; the entry leaves loadQue only when decrement() returns true, so
        /// a bundle still held by another request keeps its entry.
        /// </summary>
        private void Parge(AssetBundleLoadObject bInfo) {
            //インクリメントマジックで切った回数()
            if (bInfo.decrement()) {
                //Queueに入っていたら削除。
                //ダウンロード開始中の場合でもインクリメントマジックがきくから。
                if (loadQue.ContainsKey(bInfo.BundleName)) {
                    loadQue.Remove(bInfo.BundleName);
                }
            }
        }

        /// <summary>
        /// Iterates over a copy of the keys because entries are removed inside the loop.
        /// </summary>
        private void PargeForceAll() {
            //キーコンテナのコピー(ループ中に削除をかける可能性があるため)
            var keyArray = loadQue.Keys.ToArray();
            
            foreach (var key in keyArray) {
                if (loadQue.ContainsKey(key)) {
                    loadQue[key].ForceRemove();
                    loadQue.Remove(key);
                }
            }
        }
        
        public string StaticLoadingLog {
            get {
                var log = "[LoadEndQue=" + loadQue.Count + "]";
                foreach (var item in loadQue.Values) {
                    log += "\n" + item.Log;
                }
                return log;
            }
        }

        public float GetProgress(string bundleName) {
            return loadQue.ContainsKey(bundleName) ? loadQue[bundleName].Progress : 0;
        }

        /// <summary>
        /// Counts unfinished entries and shows the progress of the last NOWLOADING entry in
        /// enumeration order; for example, two pending at 0.456 give "FILE LOADING...\n2File(s)
        /// 045%", and none pending gives an empty string.
        /// </summary>
        public string StaticGetProgress() {
            int loadCount = 0;
            float loadProgress = 0;
            foreach (var item in loadQue.Values) {
                if (item.State != AssetBundleLoadObject.STATE.LOAD_COMPLETE) {
                    loadCount++;
                }
                if (item.State == AssetBundleLoadObject.STATE.NOWLOADING) {
                    loadProgress = item.Progress;
                }
            }
            if (loadCount == 0) {
                return string.Empty;
            }
            var percent = (int)(loadProgress * 100);
            return "FILE LOADING...\n" + loadCount + "File(s) " + percent.ToString("000") + "%";
        }

        /// <summary>
        /// Returns the shared entry, creating it and starting its download on the first request.
        /// Each successful call increments it once, to be matched by one Parge. A failed parse or a
        /// missing manifest returns null without changing the count.
        /// </summary>
        private AssetBundleLoadObject getAssetBundleLoadObject(string bundleName, ParsedBundleMST bMst = null) {

            if (!loadQue.ContainsKey(bundleName)) {
                //wwwLoadObjが登録されていなかった場合

                //bmstを与えられなかった場合はここでパースする
                if (bMst == null) {
                    bMst = new ParsedBundleMST(_dbCode);
                    bool isResult = bMst.Parse(bundleName);
                    if (!isResult) {
                        return null;
                    }
                }

                //追加時にここのパスがおちる
                var manifestInfo = getAssetBundleManifest(bMst.ParentBundleID);
                if (manifestInfo == null) {
                    Debug.LogErrorFormat("[WeldaNex.Resource]bundlename is not found in manifestHeader. resID={0}", bMst.BundleName);
                    return null;
                }

                // Dependency names come from the manifest of the parent bundle ID, and the
                // download URL is that manifest's BaseURL followed by the bundle name.
                var loadObj = new AssetBundleLoadObject(bMst.BundleName, manifestInfo.GetAllDependencies(bMst.BundleName));
                loadQue.Add(bMst.BundleName, loadObj);
                var url = manifestInfo.BaseURL + bMst.BundleName;
                var hash = manifestInfo.GetAssetBundleHash(bMst.BundleName);
                StartCoroutine(loadObj.LoadMain(url, hash));

            }
            loadQue[bundleName].increment();

            return loadQue[bundleName];
        }

        /// <summary>
        /// 指定したバンドルを読み込む
        /// </summary>
        void LoadAssetBundle(string bundleName, Action<AssetBundle> callback) {

            StartCoroutine(LoadBundleMain(getAssetBundleLoadObject(bundleName), callback));
        }

        /// <summary>
        /// A failed primary-key lookup returns null through the callback at once, without starting
        /// a coroutine.
        /// </summary>
        void LoadAssetBundle(int bundleID, Action<AssetBundle> callback) {

            ParsedBundleMST bMst = new ParsedBundleMST(_dbCode);
            bool isResult = bMst.ParseByPK(bundleID.ToString());
            if (!isResult) {
                callback(null);
                return;
            }
            StartCoroutine(LoadBundleMain(getAssetBundleLoadObject(bMst.BundleName, bMst), callback));
        }

        /// <summary>
        /// LoadAssetBundleから呼ばれる読み込み開始コルーチン
        /// </summary>
        IEnumerator LoadBundleMain(AssetBundleLoadObject abLoadObj, Action<AssetBundle> callback) {
            // バンドルが見つからない場合はnullを返す
            if (abLoadObj == null) {
                callback(null);
                yield break;
            }
            // The main bundle and each found dependency each add one to LoadEndCount when they
            // finish; for example, two dependencies found give a list of three, and the wait ends
            // at three.
            int LoadEndCount = 0;
            bool isDependencyMissing = false;
            var abLoadList = new List<AssetBundleLoadObject>();
            foreach (var fName in abLoadObj.Dependencies) {
                var abDepObj = getAssetBundleLoadObject(fName);
                if (abDepObj == null) {
                    // A dependency that can't be found gives null, after the other loads end and
                    // their references are released below.
                    isDependencyMissing = true;
                    continue;
                }
                abLoadList.Add(abDepObj);
                StartCoroutine(abDepObj.LoadEndWait(() => { LoadEndCount++; }));
            }
            abLoadList.Add(abLoadObj);
            StartCoroutine(abLoadObj.LoadEndWait(() => { LoadEndCount++; }));

            while (LoadEndCount != abLoadList.Count) {
                yield return 0;
            }

            //ここにきたら終わっている
            callback(isDependencyMissing ? null : abLoadObj.BundleBody);

            // Releases every reference taken above, whether or not a dependency was missing, after
            // the callback has run.
            foreach (var abObj in abLoadList) {
                Parge(abObj);
            }
        }
        #endregion LoadQueue

		/// <summary>
		/// The database code is passed to every ParsedResourceMST and ParsedBundleMST created here.
		/// </summary>
		public void Init(int dbCode, bool isForceBundleLoadMode) {
			_dbCode = dbCode;
			_isForceBundleLoadMode = isForceBundleLoadMode;
		}
        
        public bool HasResourceID(string resID) {
			ParsedResourceMST rMst = new ParsedResourceMST(_dbCode);
			return rMst.ParseByPK(resID);
        }

        public void GetObject<T>(string resID, getObjectCallback callback) where T : UnityEngine.Object {
            // IDs are matched in upper case, so res_id_a and RES_ID_A find the same row.
            resID = resID.ToUpper();
            
			//MST解析
			ParsedResourceMST rMst = new ParsedResourceMST(_dbCode);
			if (!rMst.ParseByPK(resID)) {
				Debug.LogErrorFormat("[WeldaNex.Resource]resourceID is not found. resID={0}", resID);
				if (callback != null) { callback(resID, null); }
				return;
			}
			// アセットのUnload
            var now = DateTime.Now;
            // For example, if the last unload was 12 minutes ago, this unloads unused assets, runs
            // a collection and restarts the 10-minute interval; it runs just before the load, not
            // on a timer.
            if ((now - _unloadIntervalTime).TotalMinutes >= UNLOAD_INTERVAL_MIN) {
                Resources.UnloadUnusedAssets();
                GC.Collect();
                _unloadIntervalTime = now;
            }

            // BundleID -1 means Resources only; a row that has a bundle still loads from Resources
            // unless FORCE_BUNDLE or forced mode applies.
            if (rMst.BundleID != -1) {
                // ファイル名以外はAssetBundleとして扱う
                if (rMst.LoadMode == WeldaNex.Resource.ParsedResourceMST.LOAD_MODE.FORCE_BUNDLE || _isForceBundleLoadMode) {
                    GetObjectBundle<T>(rMst, callback);
                    return;
                } else {
                    GetObject<T>(rMst, callback);
                }
            } else {
                GetObject<T>(rMst, callback);
            }
        }

        private void GetObject<T>(ParsedResourceMST resMst, getObjectCallback callback) where T : UnityEngine.Object {
            T result = null;
            string resourcePath = resMst.ResourcesRelativePath + resMst.ResourceName;
            switch (resMst.PackType) {
                case WeldaNex.Resource.ParsedResourceMST.PACK_TYPE.SPRITE:
                    // A SPRITE row names a sprite sheet at the path; all its sprites are loaded
                    // and the one named ResourceSubName is chosen, which requires T to be Sprite.
                    if (typeof(Sprite).Equals(typeof(T))) {
                        var spriteObjectList = Resources.LoadAll<T>(resourcePath);
                        if (spriteObjectList.Length == 0) {
                            Debug.LogErrorFormat("[SALiib.Resource]Can't find resource file. path={0} resID={1}", resourcePath, resMst.ResourceID);
                            break;
                        }
                        result = spriteObjectList.FirstOrDefault(obj => obj.name == resMst.ResourceSubName);
                        if (result == null) {
                            Debug.LogErrorFormat("[SALiib.Resource]Can't find sprite name in sprite file. path={0} spriteName={1} resID={2}", resourcePath, resMst.ResourceSubName , resMst.ResourceID);
                        }
                    } else {
                        Debug.LogErrorFormat("[SALiib.Resource]Pack type is [SPRITE] but Type isn't Sprite. path={0} resID={1}", resourcePath, resMst.ResourceID);
                    }
                    break;
                default:
                    try {
                        result = Resources.Load<T>(resourcePath);
                    }
                    catch (Exception e) {
                        Debug.LogErrorFormat("[WeldaNex.Resource]Resources.load was call exception. MSG={0} path={1} resID={2}", e.Message, resourcePath, resMst.ResourceID);
                        // The exception is logged with the path and ID, then thrown on to the
                        // caller.
                        throw e;
                    }
                    break;
            }
            // On this path the callback is not called, unlike the not-found case in the public
            // GetObject, which passes null.
            if (result == null) {
                Debug.LogErrorFormat("[WeldaNex.Resource]Can't load resource. path={0} resID={1}", resourcePath, resMst.ResourceID);
				return;
            }

			// リソースを取得
			if (callback != null) { callback(resMst.ResourceID, result); }

        }
        
        /// <summary>
        /// The asset is looked up by ResourceName inside the bundle; a null bundle, which includes
        /// the missing-dependency case, passes null to the callback.
        /// </summary>
        private void GetObjectBundle<T>(ParsedResourceMST resMst, getObjectCallback callback) where T : UnityEngine.Object {
            LoadAssetBundle(resMst.BundleID, (assetBundle)=> {
                //AssetBundleオブジェクトを渡してアセットを取得
                T result = (assetBundle == null) ? null : assetBundle.LoadAsset<T>(resMst.ResourceName);
                if (callback != null) { callback(resMst.ResourceID, result); }
            });
        }


        /// <summary>
        /// A repeated manifest ID is ignored, so the first registration keeps its manifest and base
        /// URL.
        /// </summary>
        public void addAssetBundleManifest(int manifestID, AssetBundleManifest manifest, string baseURL) {
            if (_assetBundleManifestDic.ContainsKey(manifestID)) {
                return;
            }
            _assetBundleManifestDic.Add(manifestID, new ManifestInfo(manifestID, manifest, baseURL));
        }

        /// <summary>
        /// Logs and returns null for an unknown code; getAssetBundleLoadObject then returns null
        /// too.
        /// </summary>
        public ManifestInfo getAssetBundleManifest(int manifestCode) {
            if (_assetBundleManifestDic.ContainsKey(manifestCode)) {
                return _assetBundleManifestDic[manifestCode];
            }
            Debug.LogErrorFormat("[WeldaNex.Resource]manifestCode not found in manifesDic. Code={0}", manifestCode);
            return null;
        }

    }
}
