/*
 * Runs a browser-style footer: a WebView page whose my page, back, reload, forward and menu
 * buttons post strings. Start's handler maps those strings through commandName to optional
 * callbacks. Start also builds a dedicated GameObject with a WebViewObject, positions it via
 * setVisible and loads FOOTER2_URL. Back and forward availability is mirrored from a separate
 * contents WebView: updateBackForwardButton reads CanGoBack and CanGoForward and pushes the
 * results into the page as JavaScript calls. isEnableAllButton gates that sync, and
 * setEnableAllButton re-runs it when buttons are switched back on.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// フッター2
/// </summary>
public class WebFooter2 : WebFooterBase
{
    /// <summary>
    /// 受信コマンド
    /// </summary>
    private static Dictionary<string, COMMAND_LIST> commandName = new Dictionary<string, COMMAND_LIST>
    {
        { "gotomypage", COMMAND_LIST.GOTO_MYPAGE }, //マイページへ遷移
        { "goback", COMMAND_LIST.GO_BACK }, //戻るボタン
        { "pagereload", COMMAND_LIST.PAGE_RELOAD }, //更新ボタン
        { "goforward", COMMAND_LIST.GO_FORWARD }, //進むボタン
		{ "openmenu", COMMAND_LIST.OPEN_MENU }, //メニュー開く
	};

    /// <summary>
    /// マイページボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback gotoMyPage;

    /// <summary>
    /// 戻るボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback goBack;

    /// <summary>
    /// 更新ボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback pageReload;

    /// <summary>
    /// 進むボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback goFoward;

    /// <summary>
    /// メニューを開くボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback openMenu;

    /// <summary>
    /// 戻るボタン押下可能か
    /// </summary>
    private bool isEnableGoBack = false;

    /// <summary>
    /// 進むボタン押下可能か
    /// </summary>
    private bool isEnableGoForward = false;

    /// <summary>
    /// 全般のボタンOFF中かどうか
    /// </summary>
    private bool isEnableAllButton = true;

    /// <summary>
    /// 受信コマンド
    /// </summary>
    private enum COMMAND_LIST
    {
        /// <summary>
        /// COMMAND_LIST, commandName and the switch in Start must stay in step. The GO_FORWARD case
        /// calls the goFoward field, spelled as declared.
        /// </summary>
        GOTO_MYPAGE = 0, //マイページへ遷移
        GO_BACK = 1, //戻るボタン
        PAGE_RELOAD = 2, //更新
        GO_FORWARD = 3, //進むボタン
		OPEN_MENU = 4, //メニュー開く
	}

    /// <summary>
    /// 初期化
    /// </summary>
    private void Start()
    {
        // webViewObject is assigned only here, so setEnableGoBack, setEnableForward and every
        // other JavaScript sender work only after Start has run.
        GameObject gameObject = new GameObject("Footer2");
        webViewObject = gameObject.AddComponent<WebViewObject>();

        webViewObject.Init(
            (msg) =>
            {
                // Logging comes before the registered-command check, so ignored strings stay
                // visible in the log. Keys are compared ordinally and case-sensitively.
                AppDebug.Log(string.Format("フッターコールバック : {0}", msg));
                   
                //登録コマンドかどうかチェック
                if (!commandName.ContainsKey(msg))
                {
                    // 未登録はNG
                    return;
                }

                //指定のコマンドポストが来たら対応するスクリプト呼び出し
                switch (commandName[msg])
                {
                    case COMMAND_LIST.GOTO_MYPAGE:
                        if (this.gotoMyPage != null)
                        {
                            this.gotoMyPage();
                        }
                        break;

                    case COMMAND_LIST.GO_BACK:
                        // An unassigned callback simply swallows the press.
                        if (this.goBack != null)
                        {
                            this.goBack();
                        }
                        break;

                    case COMMAND_LIST.PAGE_RELOAD:
                        if (this.pageReload != null)
                        {
                            this.pageReload();
                        }
                        break;

                    case COMMAND_LIST.GO_FORWARD:
                        if (this.goFoward != null)
                        {
                            this.goFoward();
                        }
                        break;

                    case COMMAND_LIST.OPEN_MENU:
                        if (this.openMenu != null)
                        {
                            this.openMenu();
                        }
                        break;
                }
            },
            true,
			"Mozilla/5.0 (iPhone; CPU iPhone OS 7_1_2 like Mac OS X) AppleWebKit/537.51.2 " +
			"(KHTML, like Gecko) Version/7.0 Mobile/11D257 Safari/9537.53",
            (msg) =>
            {
            },
            (msg) =>
            {
            },
            true);

        webViewObject.SetVisibility(true);
        webViewObject.SetBounceEnable(false);
        webViewObject.SetScrollEnable(false);
        // With isVisible still at its default false, setVisible moves the view off the bottom
        // edge. A later setVisible(true) on a screen 720 wide and 1280 high moves the top to 1280
        // - 118 = 1162.
        openWebView();
        
        setiOSjsEvent();
    }

    /// <summary>
    /// 毎フレーム実行
    /// </summary>
    private void Update()
    {
    }

    /// <summary>
    /// WebView展開
    /// </summary>
    private void openWebView()
    {
        // 画面サイズ調整
        setVisible(isVisible);
        
        // WebView読み込み
        webViewObject.LoadURL(AppCommonDef.FOOTER2_URL);
    }

    /// <summary>
    /// ボタンのON/OFF切り替え
    /// </summary>
    /// <param name="enable">ONかOFFか</param>
    public void setEnableGoBack(bool enable)
    {
        // Unlike updateBackForwardButton, this setter does not consult isEnableAllButton, so a
        // direct call changes the page's button even while all buttons are off.
        isEnableGoBack = enable;
        publishJsCode(string.Format("setEnableGoBack({0});", enable? "1" : "0"));
    }

    /// <summary>
    /// ボタンのON/OFF切り替え
    /// </summary>
    /// <param name="enable">ONかOFFか</param>
    public void setEnableForward(bool enable)
    {
        isEnableGoForward = enable;
        // The page-side function is named setEnableGoForward, so true becomes
        // "setEnableGoForward(1);".
        publishJsCode(string.Format("setEnableGoForward({0});", enable? "1" : "0"));
    }

	/// <summary>
	/// 全般のイベントONOFF切り換え
	/// </summary>
	/// <param name="enable">アクセス許可or禁止か</param>
	/// <param name="contentsWebView">コンテンツWebオブジェクト</param>
	public void setEnableAllButton(bool enable, WebViewObject contentsWebView)
	{
		// The flag must be set before the enable branch calls updateBackForwardButton, which
		// returns early while the flag is false.
		isEnableAllButton = enable;
		// Enabling rebuilds button states from the stored flags and the contents view. Disabling
		// sends one setEnableAllButton(0) and leaves the stored flags as they were, so the next
		// enable can restore my page and menu.
		if (enable)
		{
			//マイページとメニューは無効時ないものだけ切り替える
			setEnableMypage(isEnableMyPage);
			setEnableMenu(isEnableMenu);

			//更新ボタンは無条件に有効化
			publishJsCode("setEnablePageReload(1);");

			// With a null contents view, the back and forward buttons are not re-sent here; a
			// later updateBackForwardButton call with a real view does that.
			if (contentsWebView != null)
			{
				updateBackForwardButton(contentsWebView);
			}
		}
		else
		{
			// 親子全部無効化する！
			publishJsCode("setEnableAllButton(0);");
		}
	}

	/// <summary>
	/// 戻る・進むボタンを同期する(Contentsから呼ばれる)
	/// </summary>
	/// <param name="contentsWebView">コンテンツWebオブジェクト</param>
	public void updateBackForwardButton(WebViewObject contentsWebView)
	{
		// The early return while all buttons are off keeps a navigation in the contents view from
		// switching back or forward on under a disabled footer.
		if (contentsWebView == null || isEnableAllButton == false)
		{
			//オブジェクトなし or 全般ボタン無効ならなにもしない
			return;
		}

		//戻る・進む両ボタンの状態を取得してボタンに反映する
		isEnableGoBack = contentsWebView.CanGoBack();
		// Both values are read fresh from the contents view, and the fields only cache them. For
		// example, after moving from a first page to a second, CanGoBack is true and CanGoForward
		// is false, so the page receives setEnableGoBack(1) and setEnableGoForward(0).
		isEnableGoForward = contentsWebView.CanGoForward();

		//更新はいつでも有効にする
		publishJsCode("setEnablePageReload(1);");

		setEnableGoBack(isEnableGoBack);
		setEnableForward(isEnableGoForward);
	}
}
