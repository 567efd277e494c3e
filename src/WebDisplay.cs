/*
 * Bridges an in-app web view and native game features: the page sends query-string-like command
 * messages, and the native side answers by running JavaScript in the page. Each message goes
 * through CommandExecution, which uses getKeyValueDictionaryFromQueryString and the two lookup
 * tables to pick a command and check its parameters. The command then drives audio, the three
 * footer bars, the purchaser, Adjust, OneSignal or the stored user context. Purchases are a
 * two-step round trip: the store callback posts the receipt to the server, and only a success
 * reply confirms the pending purchase and tells the page. Awake must run before Start so the
 * purchaser exists when the page asks for products.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using WeldaNex;
using AppWWW;

public class WebDisplay : MonoBehaviour
{

    /// <summary>
    /// Parameter keys a command message can carry. COMMAND_DIV holds the text before the first '?',
    /// meaning the command name; it has no key in commandParamID, so a page can only set it by
    /// position.
    /// </summary>
    private enum COMMAND_PARAM_LIST
    {
        COMMAND_DIV = 0,
        PRODUCT_ID,
        FILE_ID,
        FOOTER_ID,
        ENABLE,
        CREDENTICAL_STRING,
        URL,
        EVENT_CODE,
        REVENUE,
        HASH,
        VOLUME,
        CALLBACK,
        USER_TAG_KEY,
        USER_TAG_VALUE
    }

    /// <summary>
    /// Native actions the page can request; each one is reached through a name in commandParam.
    /// </summary>
    private enum COMMAND_LIST
    {
        PURCHASE_GET_ITEM_LIST = 0,  // 購入可能なアイテム一覧を取得する
        PURCHASE_EXECUTE,            // 課金処理を起動する
        PLAY_BGM,                    // BGM再生
        PLAY_SE,                     // SE再生
        STOP_SE,                     // 再生中のSEを止める
        CHANGE_FOOTER,               // フッター表示切り替え
        SET_ENABLE_FOOTER_MYPAGE,    // フッターマイページ有効/無効切り替え
        SET_ENABLE_FOOTER_MENU,      // フッターメニュー有効/無効切り替え
        SET_ENABLE_FOOTER,           // フッター全体有効/無効切り替え
        GET_DEVICE_TYPE,             // デバイスタイプを取得
        GET_DEVICE_NAME,             // デバイス名を取得
        SAVE_USER_CREDENTIAL,        // ユーザー認証情報を保存
        GO_TO_START_PAGE,            // 開始ページを更新する
        OPEN_BROWSER,                // ブラウザを起動する
        ADJUST_EVENT,                // Adjustイベント発行
        GET_CLIENT_DATA,             // クライアントデータを取得
        SET_SOUND_ENABLE,             // SE,BGMのオン/オフ
        SEND_USER_TAG,                // OneSignalTag送信処理
        DELETE_USER_TAG,             // OneSignalTag削除処理
    }

    /// <summary>
    /// Answer to getclientdata. JsonUtility writes its public fields, giving for example
    /// {"devicename":"…","devicetype":2,"clientversion":"…"}.
    /// </summary>
    [Serializable]
    private class ClientData
    {
        public string devicename;
        public int devicetype;
        public string clientversion;
        public ClientData() { }
    }

    /// <summary>
    /// One table entry: the action to run, plus the parameters that must be in the message before
    /// it runs. Optional parameters such as VOLUME for playbgm or CALLBACK for playse are not
    /// listed.
    /// </summary>
    private class Command
    {
        public COMMAND_LIST id;
        public COMMAND_PARAM_LIST[] paramList;
    }

    private class WebViewSender
    {
        public string title { get; set; }
        public string url { get; set; }
        public Action<string> callbackAction { get; set; }
    }

    /// <summary>
    /// Maps a lowercase key from the message to its parameter slot. Keys not in this table are
    /// dropped while parsing.
    /// </summary>
    private Dictionary<string, COMMAND_PARAM_LIST> commandParamID;
    /// <summary>
    /// Maps a lowercase command name from the message to its action and required parameters.
    /// </summary>
    private Dictionary<string, Command> commandParam;

    public WebDisplay()
    {
        commandParamID = new Dictionary<string, COMMAND_PARAM_LIST>()
        {
            {"productid",COMMAND_PARAM_LIST.PRODUCT_ID},
            {"fileid",COMMAND_PARAM_LIST.FILE_ID},
            {"footerid",COMMAND_PARAM_LIST.FOOTER_ID},
            {"enable",COMMAND_PARAM_LIST.ENABLE},
            {"credenticalstring",COMMAND_PARAM_LIST.CREDENTICAL_STRING},
            {"url",COMMAND_PARAM_LIST.URL},
            {"eventcode",COMMAND_PARAM_LIST.EVENT_CODE},
            {"revenue",COMMAND_PARAM_LIST.REVENUE},
            {"hash",COMMAND_PARAM_LIST.HASH},
            {"volume",COMMAND_PARAM_LIST.VOLUME},
            {"callback",COMMAND_PARAM_LIST.CALLBACK},
            {"usertagkey",COMMAND_PARAM_LIST.USER_TAG_KEY},
            {"usertagvalue",COMMAND_PARAM_LIST.USER_TAG_VALUE}
        };

        // An unknown name is logged as an error and ignored. A command whose listed parameters are
        // not all present does nothing.
        commandParam = new Dictionary<string, Command>()
        {
            {"purchasegetitemlist" , new Command(){ id=COMMAND_LIST.PURCHASE_GET_ITEM_LIST, paramList=new COMMAND_PARAM_LIST[]{} }},
            {"purchaseexecute" , new Command(){ id=COMMAND_LIST.PURCHASE_EXECUTE , paramList=new COMMAND_PARAM_LIST[]{COMMAND_PARAM_LIST.PRODUCT_ID} }},
            {"playbgm" , new Command(){ id=COMMAND_LIST.PLAY_BGM , paramList=new COMMAND_PARAM_LIST[]{} }},
            {"playse" , new Command(){ id=COMMAND_LIST.PLAY_SE , paramList=new COMMAND_PARAM_LIST[]{COMMAND_PARAM_LIST.FILE_ID, COMMAND_PARAM_LIST.VOLUME} }},
            {"stopse" , new Command(){ id=COMMAND_LIST.STOP_SE , paramList=new COMMAND_PARAM_LIST[]{} }},
            {"changefooter" , new Command(){ id=COMMAND_LIST.CHANGE_FOOTER , paramList=new COMMAND_PARAM_LIST[]{ COMMAND_PARAM_LIST.FOOTER_ID } }},
            {"setenablefootermypage" , new Command(){ id=COMMAND_LIST.SET_ENABLE_FOOTER_MYPAGE , paramList=new COMMAND_PARAM_LIST[]{ COMMAND_PARAM_LIST.ENABLE } }},
            {"setenablefootermenu" , new Command(){ id=COMMAND_LIST.SET_ENABLE_FOOTER_MENU , paramList=new COMMAND_PARAM_LIST[]{ COMMAND_PARAM_LIST.ENABLE } }},
            {"setenablefooter" , new Command(){ id=COMMAND_LIST.SET_ENABLE_FOOTER , paramList=new COMMAND_PARAM_LIST[]{ COMMAND_PARAM_LIST.ENABLE } }},
            {"getdevicetype" , new Command(){ id=COMMAND_LIST.GET_DEVICE_TYPE , paramList=new COMMAND_PARAM_LIST[]{} }},
            {"getdevicename" , new Command(){ id=COMMAND_LIST.GET_DEVICE_NAME , paramList=new COMMAND_PARAM_LIST[]{} }},
            {"saveusercredential" , new Command(){ id=COMMAND_LIST.SAVE_USER_CREDENTIAL , paramList=new COMMAND_PARAM_LIST[]{ COMMAND_PARAM_LIST.CREDENTICAL_STRING } }},
            {"gotostartpage" , new Command(){ id=COMMAND_LIST.GO_TO_START_PAGE , paramList=new COMMAND_PARAM_LIST[]{} }},
            {"openbrowser" , new Command(){ id=COMMAND_LIST.OPEN_BROWSER , paramList=new COMMAND_PARAM_LIST[]{COMMAND_PARAM_LIST.URL} }},
            {"adjustevent" , new Command(){ id=COMMAND_LIST.ADJUST_EVENT , paramList=new COMMAND_PARAM_LIST[]{COMMAND_PARAM_LIST.EVENT_CODE} }},
            {"getclientdata" , new Command(){ id=COMMAND_LIST.GET_CLIENT_DATA , paramList=new COMMAND_PARAM_LIST[]{} }},
            {"setsoundsetting" , new Command(){ id=COMMAND_LIST.SET_SOUND_ENABLE , paramList=new COMMAND_PARAM_LIST[]{COMMAND_PARAM_LIST.ENABLE} }},
            {"sendusertag" , new Command(){ id=COMMAND_LIST.SEND_USER_TAG , paramList=new COMMAND_PARAM_LIST[]{COMMAND_PARAM_LIST.USER_TAG_KEY , COMMAND_PARAM_LIST.USER_TAG_VALUE} }},
            {"deleteusertag" , new Command(){ id=COMMAND_LIST.DELETE_USER_TAG , paramList=new COMMAND_PARAM_LIST[]{COMMAND_PARAM_LIST.USER_TAG_KEY} }}

        };

    }

    /// <summary>
    /// Top page address plus an optional token query; setAppTopURL rebuilds it and LoadURL reads
    /// it.
    /// </summary>
    string url = string.Empty;
    /// <summary>
    /// True while a load-error dialog may be shown. It is cleared while one is open, so further
    /// errors only reload the top page instead of stacking dialogs.
    /// </summary>
    bool loadErrorDisp = true;

    /// <summary>
    /// Set by the error callback and cleared by the next load-finished callback, so that callback
    /// can tell whether the load that just ended had failed.
    /// </summary>
    private bool isLoadError;

    // webview系のobject
    WebViewObject webViewObject = null;

    // Web側を動かすフッター3種類
    WebFooter1 footer1;
    /// <summary>
    /// Only one footer is meant to be visible at a time. footer2 is the one shown at start, and
    /// changefooter switches between them.
    /// </summary>
    WebFooter2 footer2;
    WebFooter3 footer3;

    // ローディング表示物
    GameObject loading;

    // リアルタイム通知拡張ライブラリオブジェクト
    private FelloPush _felloPushObj = null;
    /// <summary>
    /// Looks the object up in the scene on first use and caches it. While none is found, each
    /// access searches again.
    /// </summary>
    public FelloPush felloPushObj
    {
        get
        {
            if (_felloPushObj == null)
            {
                _felloPushObj = FindObjectOfType<FelloPush>();
            }

            return _felloPushObj;
        }
    }

    // 購入時に役立つpaymentEvent系のhash値
    string paymentEventHash = string.Empty;
    /// <summary>
    /// File id of the looping BGM started by playbgm, or empty when none is playing. It lets a
    /// repeated playbgm leave the same track running.
    /// </summary>
    string duringPlayBGM = string.Empty;


    // 課金IDに対する処理まとめ
    private Purchaser purchaser;

    // Clientデータのデバイス名を渡す
    ClientData clientData = new ClientData();

    /// <summary>
    /// Gets and initializes the shared purchaser before Start, so purchase commands from the first
    /// page find it ready. The null check stops a second initialization if Awake runs again.
    /// </summary>
    void Awake()
    {
        if (purchaser == null)
        {
            purchaser = Purchaser.Instance;
            purchaser.Initialize();
        }
    }

    // Use this for initialization
    void Start()
    {

        // app_top URLを環境から取得
        setAppTopURL();

        // Clientデータを保存
        clientData.devicetype = 2;  // iPhone
        // Start first builds url with setAppTopURL, because LoadURL reads that field. The device
        // type is fixed at 2, the iPhone value in the GET_DEVICE_TYPE mapping.
        clientData.devicename = AppManager.getDeviceModelName();
        clientData.clientversion = AppEnvironmentSettings.Instance.BundleVersion;
        
        // WebViewオブジェクト作成
        GameObject webViewGameObject = new GameObject("WebViewObject");
        webViewObject = webViewGameObject.AddComponent<WebViewObject>();
        // The first callback sends every message posted by the page to CommandExecution, so each
        // page request runs on this component.
        webViewObject.Init((msg) =>
        {
            CommandExecution(msg);
        },
        // cb parameters
        false,
        "Mozilla/5.0 (iPhone; CPU iPhone OS 7_1_2 like Mac OS X) AppleWebKit/537.51.2 (KHTML, like Gecko) Version/7.0 Mobile/11D257 Safari/9537.53",
        (msg) =>
        {
            AppDebug.Log(string.Format("CallOnError[{0}]", msg));
            // First error: show the dialog and block more dialogs until it is dismissed, then
            // reload the top page. Errors while the dialog is open reload the top page at once.
            isLoadError = true;
            if (loadErrorDisp)
            {
                loadErrorDisp = false;
                DialogManager.Instance.ShowSubmitDialog(AppCommonDef.WEBVIEW_LOAD_ERROR, (result) => {
                    loadErrorDisp = true;
                    OpenTopPage();
                });
            }
            else
            {
                OpenTopPage();
            }
        },
        (msg) =>
        {
            // A clean load re-allows the error dialog. A load that ends after an error leaves it
            // blocked until the dialog is dismissed.
            if (!isLoadError)
            {
                loadErrorDisp = true;
            }
            isLoadError = false;
            setiOSjsEvent();
            setDebugEvent();

            // 戻る、進むボタンが発動した場合は通知を受けて、
            // 「進む」ボタンの処理を活性化する
            if (null != footer2)
            {
                // Refreshes the back and forward buttons after each load, so footer2 reflects
                // browser history, including history the page itself changed.
                footer2.updateBackForwardButton(webViewObject);
            }
        },
        true
        );


        webViewObject.SetMargins(0, 0, 0, 0);
        webViewObject.SetVisibility(true);
        // The argument is not read; the page loaded is the url field set just above by
        // setAppTopURL.
        LoadURL(url);

        // ここでフッター初期化
        footer1 = this.gameObject.AddComponent<WebFooter1>();
        // All three footers share the same button handlers. Each handler calls a JavaScript
        // function in the page and plays the click sound.
        footer1.gotoMyPage = new WebFooterBase.buttonCallback(btnGotoMyPage);
        footer1.gotoParty = new WebFooterBase.buttonCallback(btnGotoParty);
        footer1.gotoEquip = new WebFooterBase.buttonCallback(btnGotoEquip);
        footer1.gotoTraining = new WebFooterBase.buttonCallback(btnGotoTraining);
        footer1.gotoGacha = new WebFooterBase.buttonCallback(btnGotoGacha);
        footer1.openMenu = new WebFooterBase.buttonCallback(btnOpenMenu);
        footer1.setVisible(false);

        footer2 = this.gameObject.AddComponent<WebFooter2>();
        footer2.gotoMyPage = new WebFooterBase.buttonCallback(btnGotoMyPage);
        footer2.goBack = new WebFooterBase.buttonCallback(btnGoBack);
        footer2.pageReload = new WebFooterBase.buttonCallback(btnPageReload);
        footer2.goFoward = new WebFooterBase.buttonCallback(btnGoForward);
        footer2.openMenu = new WebFooterBase.buttonCallback(btnOpenMenu);
        // footer2, the back/reload/forward bar, starts visible; footers 1 and 3 start hidden until
        // the page sends changefooter.
        footer2.setVisible(true);

        footer3 = this.gameObject.AddComponent<WebFooter3>();
        footer3.gotoMyPage = new WebFooterBase.buttonCallback(btnGotoMyPage);
        footer3.gotoParty = new WebFooterBase.buttonCallback(btnGotoParty);
        footer3.gotoEquip = new WebFooterBase.buttonCallback(btnGotoEquip);
        footer3.gotoTraining = new WebFooterBase.buttonCallback(btnGotoTraining);
        footer3.gotoGacha = new WebFooterBase.buttonCallback(btnGotoGacha);
        footer3.openMenu = new WebFooterBase.buttonCallback(btnOpenMenu);
        footer3.setVisible(false);

        // リアルタイム通知初期化
        felloPushObj.RequestOverlayPermission(true);
        // Requests overlay permission and logs whether it is granted, through the lazily found
        // property.
        AppDebug.Log("プッシュ通知許可：" + felloPushObj.HasOverlayPermission());
    }

    private void setDebugEvent()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    private void setiOSjsEvent()
    {
    }

    /// <summary>
    /// Handles one message from the page, or a synthetic one from a footer button. For
    /// "playse?fileid=system_1&amp;volume=30" it parses name "playse", looks it up, checks that
    /// FILE_ID and VOLUME are present, then plays the sound.
    /// </summary>
    private void CommandExecution(string msg)
    {
        AppDebug.Log("【コマンド処理】" + msg);
        Dictionary<COMMAND_PARAM_LIST, string> keyValueDic = getKeyValueDictionaryFromQueryString(msg);
        // Parsing always adds COMMAND_DIV, so this check never stops a parsed message.
        if (!keyValueDic.ContainsKey(COMMAND_PARAM_LIST.COMMAND_DIV)) { return; }

        // An empty message parses to the name "", which is not in the table and is logged here as
        // unknown.
        if (!commandParam.ContainsKey(keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV])) { Debug.LogError("不明なコマンドを受け取りました:" + keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV]); return; }
        Command targetCommand = commandParam[keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV]];

        int paramNum = targetCommand.paramList.Length;
        if (0 < paramNum)
        {
            // 指定コマンドに対するパラメータの不足を確認
            for (int iLoop = 0; iLoop < paramNum; ++iLoop)
            {
                // Every listed parameter must be present; the first one missing logs the command
                // name and abandons it.
                if (!keyValueDic.ContainsKey(targetCommand.paramList[iLoop]))
                {
                    Debug.LogError("command : " + keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV] + " データ不足です");
                    return;
                }
            }
        }

        switch (targetCommand.id)
        {
            case COMMAND_LIST.PURCHASE_GET_ITEM_LIST:  // 課金アイテムの一覧を取りに行く
                if (purchaser.Products != null)
                {
                    // Before listing products, sends any unfinished consumable receipts to the
                    // server again so they can be completed.
                    restoreAndroidPurchase();

                    string listString = "[";
                    int iLoop = 0;
                    foreach (var item in purchaser.Products)
                    {
                        iLoop++;
                        // Builds a JSON array by hand, adding a comma after each item except the
                        // last. With two products the result is "[{…},{…}]", and price is written
                        // without quotes as a number.
                        listString += "{" + string.Format("\"productId\":\"{0}\", \"price\":{1}, \"localizedPriceString\":\"{2}\"", item.definition.id, item.metadata.localizedPrice, item.metadata.localizedPriceString) + "}";
                        if (iLoop < purchaser.Products.Length)
                        {
                            listString += ",";
                        }
                    }
                    listString += "]";
                    // Hands the array to the page function getPurchaseList. Nothing is sent while
                    // purchaser.Products is null.
                    this.publishJsCode("getPurchaseList(" + listString + ")");
                }
                break;
            case COMMAND_LIST.PURCHASE_EXECUTE:  // 課金リクエストを起こす
                string productID = keyValueDic[COMMAND_PARAM_LIST.PRODUCT_ID];
                AppDebug.Log("課金処理を行います。購入ProductId : " + productID);
                Product p = purchaser.GetProduct(productID);
                // The second argument joins user id, product id and local price with dashes, for
                // example "42-gem_100-120". The store result comes back through
                // PurchaseSuccessEvent or PurchaseFailureEvent.
                purchaser.BuyProductID(
                    productID,
                    string.Format("{0}-{1}-{2}", AccountManager.UserID, productID, p.metadata.localizedPrice),
                    this.PurchaseSuccessEvent,
                    this.PurchaseFailureEvent
                    );

                break;

            case COMMAND_LIST.PLAY_BGM:  // BGM再生
                        // ※◆Audio再生はUnity側でやれば良い。特に制御することはない
                if (!AccountManager.SoundSetting) { return; }
                // When the sound setting is off, the command returns without touching audio.
                // VOLUME is optional here: without it the value stays 1 and becomes 0.01 after
                // scaling, and a value that fails to parse becomes 0.
                float paramVolume = 1;
                bool bgmIDexists = keyValueDic.ContainsKey(COMMAND_PARAM_LIST.FILE_ID);
                if (keyValueDic.ContainsKey(COMMAND_PARAM_LIST.VOLUME)) { float.TryParse(keyValueDic[COMMAND_PARAM_LIST.VOLUME], out paramVolume); }
                // The page sends volume as a percentage, so "30" becomes 0.3 for the audio
                // manager.
                paramVolume *= 0.01f;
                // Stops the remembered track when the message has no file id or names a different
                // one. Sending playbgm with no fileid therefore just stops the BGM.
                if (!bgmIDexists || keyValueDic[COMMAND_PARAM_LIST.FILE_ID] != this.duringPlayBGM)
                {
                    WeldaNex.Audio.Manager.Stop(string.Format("RES_ID_{0}", this.duringPlayBGM).ToUpper(), true, 1f);
                    this.duringPlayBGM = string.Empty;
                }
                // Sound names are "RES_ID_" plus the file id, upper-cased, so "bgm_1" plays
                // "RES_ID_BGM_1". The id is remembered for the next comparison.
                if (bgmIDexists)
                {
                    WeldaNex.Audio.Manager.Play(string.Format("RES_ID_{0}", keyValueDic[COMMAND_PARAM_LIST.FILE_ID]).ToUpper(), volume: paramVolume, loop: true, fadeTime: 1f, onComplete: null);
                    this.duringPlayBGM = keyValueDic[COMMAND_PARAM_LIST.FILE_ID];
                }
                break;
            case COMMAND_LIST.PLAY_SE:  // SE再生
                // ※◆Audio再生はUnity側でやれば良い。特に制御することはない
                if (!AccountManager.SoundSetting) { return; }
                // Unlike playbgm, VOLUME is required and must parse; otherwise the sound is
                // skipped.
                float seVolume = 1;
                int callbackid = 0;
                if (!float.TryParse(keyValueDic[COMMAND_PARAM_LIST.VOLUME], out seVolume)) { break; }
                seVolume *= 0.01f;

                // A CALLBACK value that is absent, not an integer, or zero or below means no
                // completion notice. A positive value makes the page's isPlaySeSuccessed(true,
                // '<fileid>') run when playback ends.
                if (!keyValueDic.ContainsKey(COMMAND_PARAM_LIST.CALLBACK) || !int.TryParse(keyValueDic[COMMAND_PARAM_LIST.CALLBACK], out callbackid) || 0 >= callbackid)
                {
                    WeldaNex.Audio.Manager.Play(string.Format("RES_ID_{0}", keyValueDic[COMMAND_PARAM_LIST.FILE_ID]).ToUpper(), volume: seVolume, loop: false, fadeTime: 2f, onComplete: null);
                }
                else
                {
                    Action playFinishedAction = new Action(() =>
                    {
                        this.publishJsCode(string.Format("isPlaySeSuccessed(true, '{0}')", keyValueDic[COMMAND_PARAM_LIST.FILE_ID]));
                    }
                    );

                    WeldaNex.Audio.Manager.Play(string.Format("RES_ID_{0}", keyValueDic[COMMAND_PARAM_LIST.FILE_ID]).ToUpper(), volume: seVolume, loop: false, fadeTime: 2f, onComplete: playFinishedAction);
                }

                break;

            case COMMAND_LIST.STOP_SE:  // SE再生停止
                // With a file id, stops only that sound with a 2-second fade. Without one, stops
                // every SE and VOICE sound with a 0.5-second fade.
                bool fileIdFlag = keyValueDic.ContainsKey(COMMAND_PARAM_LIST.FILE_ID);
                if (fileIdFlag)
                {
                    WeldaNex.Audio.Manager.Stop(string.Format("RES_ID_{0}", keyValueDic[COMMAND_PARAM_LIST.FILE_ID]).ToUpper(), false, 2f);
                }
                else
                {
                    WeldaNex.Audio.Manager.StopAllAtType(WeldaNex.Audio.AUDIO_TYPE.SE, true, 0.5f);
                    WeldaNex.Audio.Manager.StopAllAtType(WeldaNex.Audio.AUDIO_TYPE.VOICE, true, 0.5f);
                }
                break;

            case COMMAND_LIST.SAVE_USER_CREDENTIAL:  // ユーザー認証情報引き渡し
                AppDebug.Log("command : " + keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV]);
                bool isSavedUserCredential = AccountManager.SetUserContext(keyValueDic[COMMAND_PARAM_LIST.CREDENTICAL_STRING]);
                // bool.ToString gives "True" or "False", so lower-casing turns it into a
                // JavaScript literal such as isSaveUserCredentialFinish(true).
                this.publishJsCode("isSaveUserCredentialFinish(" + isSavedUserCredential.ToString().ToLower() + ")");
                break;

            case COMMAND_LIST.GET_DEVICE_TYPE:      // デバイスタイプ（1:Android 2:iPhone）
                this.publishJsCode("setDeviceType(" + clientData.devicetype + ")");
                break;

            case COMMAND_LIST.GET_DEVICE_NAME:      // デバイス名（機種名）
                // The model name is placed between single quotes, so the page receives it as a
                // string argument.
                this.publishJsCode("setDeviceName('" + clientData.devicename + "')");
                break;

            case COMMAND_LIST.CHANGE_FOOTER:  // フッターの表示制御
                int ftid;
                if (!int.TryParse(keyValueDic[COMMAND_PARAM_LIST.FOOTER_ID], out ftid))
                {
                    AppDebug.Log("command : " + keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV] + " footeridの内容が不正です " + keyValueDic[COMMAND_PARAM_LIST.FOOTER_ID]);
                    return;
                }
                // Footer ids 0 to 3 choose none, footer1, footer2 or footer3. Any other number
                // leaves the current footer state as it is.
                switch (ftid)
                {
                    case 0:  // フッター消す
                        if (null != footer1) { footer1.setVisible(false); }
                        if (null != footer2) { footer2.setVisible(false); }
                        if (null != footer3) { footer3.setVisible(false); }
                        break;
                    case 1:  // フッター1（星操予定）
                        if (null != footer1) { footer1.setVisible(true); }
                        if (null != footer2) { footer2.setVisible(false); }
                        if (null != footer3) { footer3.setVisible(false); }
                        break;
                    case 2:  // フッター2（ブラウザ）
                        if (null != footer1) { footer1.setVisible(false); }
                        if (null != footer2) { footer2.setVisible(true); }
                        if (null != footer3) { footer3.setVisible(false); }
                        break;
                    case 3:  // フッター3（ガシャ画面）
                        if (null != footer1) { footer1.setVisible(false); }
                        if (null != footer2) { footer2.setVisible(false); }
                        if (null != footer3) { footer3.setVisible(true); }
                        break;
                }
                break;

            case COMMAND_LIST.SET_ENABLE_FOOTER_MYPAGE:  // フッター（マイページボタン）有効/無効切り替え
                int enableMypage;
                if (!int.TryParse(keyValueDic[COMMAND_PARAM_LIST.ENABLE], out enableMypage))
                {
                    AppDebug.Log("command : " + keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV] + " enableの内容が不正です " + keyValueDic[COMMAND_PARAM_LIST.ENABLE]);
                    return;
                }
                // Any non-zero integer enables, so "1", "2" or "-1" all give true and only "0"
                // gives false.
                footer1.setEnableMypage((enableMypage == 0) ? false : true);
                footer2.setEnableMypage((enableMypage == 0) ? false : true);
                footer3.setEnableMypage((enableMypage == 0) ? false : true);
                break;
            case COMMAND_LIST.SET_ENABLE_FOOTER_MENU:  // フッター（メニューボタン）有効/無効切り替え
                int enableMenu;
                if (!int.TryParse(keyValueDic[COMMAND_PARAM_LIST.ENABLE], out enableMenu))
                {
                    AppDebug.Log("command : " + keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV] + " enableの内容が不正です " + keyValueDic[COMMAND_PARAM_LIST.ENABLE]);
                    return;
                }
                footer1.setEnableMenu((enableMenu == 0) ? false : true);
                footer2.setEnableMenu((enableMenu == 0) ? false : true);
                footer3.setEnableMenu((enableMenu == 0) ? false : true);
                break;
            case COMMAND_LIST.SET_ENABLE_FOOTER:  // フッター有効/無効切り替え
                int enableAll;
                if (!int.TryParse(keyValueDic[COMMAND_PARAM_LIST.ENABLE], out enableAll))
                {
                    AppDebug.Log("command : " + keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV] + " enableの内容が不正です " + keyValueDic[COMMAND_PARAM_LIST.ENABLE]);
                    return;
                }
                footer1.setEnableAllButton((enableAll == 0) ? false : true);
                // footer2 also gets the web view, which it uses for its back and forward buttons.
                footer2.setEnableAllButton((enableAll == 0) ? false : true, webViewObject);
                footer3.setEnableAllButton((enableAll == 0) ? false : true);
                break;

            case COMMAND_LIST.GO_TO_START_PAGE:  // 開始ページに戻るボタン
                OpenTopPage();
                break;

            case COMMAND_LIST.OPEN_BROWSER:  // ブラウザ起動
                // The page sends the URL percent-encoded, so it is decoded before the system
                // browser opens it.
                string decodedUrlString = WWW.UnEscapeURL(keyValueDic[COMMAND_PARAM_LIST.URL]);
                AppDebug.Log("ブラウザ起動 : " + decodedUrlString);
                Application.OpenURL(decodedUrlString);
                break;

            case COMMAND_LIST.ADJUST_EVENT:
                AppDebug.Log("Adjustイベント発行");
                // A REVENUE or HASH key makes this a payment event. That needs a parsable revenue
                // and a hash; otherwise it is logged as lacking data and not sent.
                if (keyValueDic.ContainsKey(COMMAND_PARAM_LIST.REVENUE) || keyValueDic.ContainsKey(COMMAND_PARAM_LIST.HASH))
                {
                    // 課金イベント
                    double paramRevenue;
                    if (!double.TryParse(keyValueDic[COMMAND_PARAM_LIST.REVENUE], out paramRevenue) || !keyValueDic.ContainsKey(COMMAND_PARAM_LIST.HASH))
                    {
                        Debug.LogError("command : " + keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV] + " データ不足です");
                        return;
                    }

                    string Hash = keyValueDic[COMMAND_PARAM_LIST.HASH];
                    // Compares the hash with the one from the previous payment event and logs a
                    // duplicate; the event is still sent afterwards.
                    if (paymentEventHash == Hash)
                    {
                        AppDebug.Log("課金イベント：同一ハッシュの2重呼び出しです");
                    }

                    var adjustEvent = new com.adjust.sdk.AdjustEvent(keyValueDic[COMMAND_PARAM_LIST.EVENT_CODE]);
                    // Revenue is always recorded in JPY, whatever currency the store used.
                    adjustEvent.setRevenue(paramRevenue, "JPY");
                    com.adjust.sdk.Adjust.trackEvent(adjustEvent);
                    // Remembers the hash for the duplicate check on the next payment event.
                    paymentEventHash = Hash;
                }
                else
                {
                    // 通常イベント
                    var adjustEvent = new com.adjust.sdk.AdjustEvent(keyValueDic[COMMAND_PARAM_LIST.EVENT_CODE]);
                    com.adjust.sdk.Adjust.trackEvent(adjustEvent);
                }
                break;

            case COMMAND_LIST.GET_CLIENT_DATA:
                string json = JsonUtility.ToJson(this.clientData);
                // The JSON is wrapped in single quotes, so setClientData receives it as a string
                // for the page to parse.
                this.publishJsCode("setClientData('" + json + "')");
                break;

            case COMMAND_LIST.SET_SOUND_ENABLE:
                int soundsetting;
                if (!int.TryParse(keyValueDic[COMMAND_PARAM_LIST.ENABLE], out soundsetting))
                {
                    AppDebug.Log("command : " + keyValueDic[COMMAND_PARAM_LIST.COMMAND_DIV] + " enableの内容が不正です " + keyValueDic[COMMAND_PARAM_LIST.ENABLE]);
                    return;
                }
                // Changes the stored sound flag that playbgm and playse check. Sounds already
                // playing are not stopped.
                AccountManager.SoundSetting = (soundsetting == 0) ? false : true;
                break;

            case COMMAND_LIST.SEND_USER_TAG:
                string UTKey = keyValueDic[COMMAND_PARAM_LIST.USER_TAG_KEY];
                string UTValue = keyValueDic[COMMAND_PARAM_LIST.USER_TAG_VALUE];
                // Sends the key/value pair as a OneSignal tag; both keys are required by the
                // command table.
                OneSignal.SendTag(UTKey, UTValue);
                break;

            case COMMAND_LIST.DELETE_USER_TAG:
                string deleteKey = keyValueDic[COMMAND_PARAM_LIST.USER_TAG_KEY];

                OneSignal.DeleteTag(deleteKey);
                break;

            default:
                break;
        }

    }

    /// <summary>
    /// Splits "name?key=value&amp;key2=value2" into slots. Example:
    /// "playse?fileid=system_1&amp;volume=30" gives COMMAND_DIV "playse", FILE_ID "system_1" and
    /// VOLUME "30".
    /// </summary>
    private Dictionary<COMMAND_PARAM_LIST, string> getKeyValueDictionaryFromQueryString(string msg)
    {

        Dictionary<COMMAND_PARAM_LIST, string> ret = new Dictionary<COMMAND_PARAM_LIST, string>();

        /// スレシュホールドで分割 パラメータの先頭は必ずコマンド
        string[] param = msg.Split('?');
        // Text after a second '?' lands in later array elements and is ignored.
        ret.Add(COMMAND_PARAM_LIST.COMMAND_DIV, param[0]);
        if (1 < param.Length)
        {
            // パラメータ分割
            string[] keyValueParam = param[1].Split('&');
            for (int idx = 0; idx < keyValueParam.Length; ++idx)
            {
                // パラメータパース
                string[] pn = keyValueParam[idx].Split('=');
                // A key with no '=', such as "enable", is stored with the value "none". A piece
                // with two or more '=', such as "a=b=c", is skipped entirely.
                if (pn.Length == 1)
                {
                    if (commandParamID.ContainsKey(pn[0]))
                    {
                        ret.Add(commandParamID[pn[0]], "none");
                    }
                }
                else if (2 < pn.Length)
                {
                    continue;
                }
                else
                {
                    // コマンドパラメータが対象なら
                    if (commandParamID.ContainsKey(pn[0]))
                    {
                        // Values are stored as received, with no decoding. A key that appears
                        // twice makes Dictionary.Add throw.
                        ret.Add(commandParamID[pn[0]], pn[1]);
                    }
                }

            }
        }

        return ret;
    }

    private void setAppTopURL()
    {
        url = AppEnvironmentSettings.Instance.GetCurrentAppTopURL();
        // Appends the token query when a user context is stored, so a base address plus context
        // "abc" becomes base + "?token=abc".
        url = url + appendUserInfo();
    }

    /// <summary>
    /// Rebuilds the address before loading, so a credential saved since Start is included in the
    /// new request.
    /// </summary>
    private void OpenTopPage(){
        setAppTopURL();
        LoadURL(url);
    }

    private void LoadURL(string url)
    {
        webViewObject.LoadURL(this.url);
    }

    /// <summary>
    /// Returns "?token=&lt;context&gt;", or an empty string when the stored context is null or
    /// empty.
    /// </summary>
    private string appendUserInfo()
    {
        string userContext = AccountManager.GetUserContext();
        if (!string.IsNullOrEmpty(userContext))
        {
            return "?token=" + userContext;
        }

        return string.Empty;
    }

    private void btnGotoMyPage()
    {
        publishJsCode("gotoMypage()");
        // Goes through the normal command path, so the click sound obeys the sound setting and
        // uses volume 0.3.
        CommandExecution("playse?fileid=system_1&volume=30");
    }

    private void btnGotoParty()
    {
        publishJsCode("gotoParty()");
        CommandExecution("playse?fileid=system_1&volume=30");
    }

    private void btnGotoEquip()
    {
        publishJsCode("gotoEquip()");
        CommandExecution("playse?fileid=system_1&volume=30");
    }

    private void btnGotoTraining()
    {
        publishJsCode("gotoTraining()");
        CommandExecution("playse?fileid=system_1&volume=30");
    }

    private void btnGotoGacha()
    {
        publishJsCode("gotoGacha()");
        CommandExecution("playse?fileid=system_1&volume=30");
    }

    private void btnOpenMenu()
    {
        publishJsCode("showMenu()");
        CommandExecution("playse?fileid=system_1&volume=30");
    }

    private void btnGoBack()
    {
        // Plays the click sound only when there is history to go back to; otherwise the tap does
        // nothing.
        if (webViewObject.CanGoBack())
        {
            webViewObject.GoBack();
            CommandExecution("playse?fileid=system_1&volume=30");
        }
    }

    private void btnPageReload()
    {
        // Reloads by running location.reload() inside the page rather than calling a native web
        // view reload.
        publishJsCode("location.reload()");
        CommandExecution("playse?fileid=system_1&volume=30");
    }

    private void btnGoForward()
    {
        if (webViewObject.CanGoForward())
        {
            webViewObject.GoForward();
            CommandExecution("playse?fileid=system_1&volume=30");
        }
    }

    /// <summary>
    /// Runs the given JavaScript in the current page. Every answer from native code to the page
    /// goes through here.
    /// </summary>
    private void publishJsCode(string code)
    {
        webViewObject.EvaluateJS(code);
    }

    void setLocalTestURL()
    {
    }

    /// <summary>
    /// 購入完了通知（成功）
    /// </summary>
    /// <param name="product"></param>
    public void PurchaseSuccessEvent(Product product)
    {
        // Store-initiated purchases use backend value 0; restored pending purchases use 1 through
        // PurchaseSuccessBackend.
        this.purchaseSuccessEvent(product);
    }

    public void PurchaseSuccessBackend(Product product)
    {
        this.purchaseSuccessEvent(product, 1);
    }

    /// <summary>
    /// Posts the receipt to the server with a 10-second limit. Only ErrorCode 0 in a non-null body
    /// confirms the pending purchase and reports success to the page; any other reply leaves the
    /// purchase pending and calls purchaseFailed().
    /// </summary>
    private void purchaseSuccessEvent(Product product, int backend = 0)
    {
        Debug.Log("[決済完了]サーバへ決済完了処理をリクエスト receipt:" + string.Format("{0}", product.receipt));

        // Form fields sent to Purchase/PurchaseExec/: the user token, store-specific product id,
        // receipt, local price as text and ISO currency code.
        var formData = new[] {
            new { key="token", value=AccountManager.GetUserContext()},
            new { key="productId", value=product.definition.storeSpecificId},
            new { key="receiptData", value=product.receipt},
            new { key="price", value=product.metadata.localizedPrice.ToString()},
            new { key="isoCurrencyCode", value=product.metadata.isoCurrencyCode}
        };

        var form = new System.Collections.Generic.Dictionary<string, string>();
        foreach (var item in formData)
        {
            form.Add(item.key, item.value);
        }

        RequestManager.RequestApiBaseURL<JsonResponce<PurchaseExec>>(
            @"Purchase/PurchaseExec/", form, (response) =>
            {
                bool isSuccess = false;

                if (response.Body != null && response.Body.ErrorCode == 0)
                {
                    isSuccess = true;
                }

                if (isSuccess)
                {
                    // Confirms only after the server accepts, so a failed request leaves the
                    // purchase pending for restoreAndroidPurchase to send again later.
                    purchaser.ConfirmPendingPurchase(product);
                    adjustTrackPurchaseEvent(response.Body, backend);
                }
                else
                {
                    Debug.Log("[決済失敗]PurchaseSuccessEvent ErrorCd:" + (response.Body != null ? response.Body.ErrorCode.ToString() : "null"));
                    this.publishJsCode("purchaseFailed()");
                }
            }, 10.0f);


    }

    public void PurchaseFailureEvent(Product product, PurchaseFailureReason reason)
    {
        AppDebug.Log("[決済失敗]PurchaseFailureReason:" + reason);
        // A purchase the user cancels is not reported to the page; every other failure reason
        // calls purchaseFailed().
        if (reason != PurchaseFailureReason.UserCancelled)
        {
            this.publishJsCode("purchaseFailed()");
        }
    }

    private void adjustTrackPurchaseEvent(PurchaseExec parseData, int backend = 0)
    {
        string eventCode = "YOUR_ADJUST_EVENT_TOKEN";
        // Builds a JSON object with price, event code, transaction id as "hash", and the backend
        // flag. The page gets it together with the currency after purchase and the purchase count.
        string parameter = "{\"price\":" + parseData.Price + ", \"eventCd\":\"" + eventCode + "\", \"hash\":\"" + parseData.TransactionId + "\", \"backend\":" + backend + "}";
        AppDebug.Log("publishJsCode:purchaseSuccess(" + parameter + "," + parseData.AfterUserCurrency + "," + parseData.EnablePurchaseNum + ")");
        this.publishJsCode("purchaseSuccess(" + parameter + "," + parseData.AfterUserCurrency + "," + parseData.EnablePurchaseNum + ")");
    }

    /// <summary>
    /// AndroidデバイスのみPendingしているトランザクションを復活させ
    /// 購入完了処理に導く。
    /// </summary>
    private void restoreAndroidPurchase()
    {
        // A null list means there is nothing to resume.
        var pendingList = purchaser.GetPendingProducts();
        if (pendingList == null)
        {
            return;
        }
        var purchaseNum = pendingList.Length;
        for (int iLoop = 0; iLoop < purchaseNum; iLoop++)
        {
            var p = pendingList[iLoop];
            // Only consumable products that still hold a receipt are sent through the server round
            // trip again, marked with backend value 1.
            if (p.hasReceipt && p.definition.type == UnityEngine.Purchasing.ProductType.Consumable)
            {
                PurchaseSuccessBackend(p);
            }
        }
    }
}
