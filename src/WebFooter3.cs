/*
 * Shows a bottom footer as a WebView page and routes the strings it posts to assignable callbacks
 * for my page, party, equip, training, gacha and menu. Start attaches a WebViewObject to a new
 * GameObject, installs the message handler, disables bounce and scrolling, positions the view and
 * loads FOOTER3_URL. Incoming strings are looked up in commandName, and the resulting COMMAND_LIST
 * value picks which callback to invoke. setEnableAllButton, together with the base-class my page
 * and menu setters, drives button state in the page by evaluating JavaScript.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// フッター3
/// </summary>
public class WebFooter3 : WebFooterBase
{
    /// <summary>
    /// 受信コマンド
    /// </summary>
    private static Dictionary<string, COMMAND_LIST> commandName = new Dictionary<string, COMMAND_LIST>
    {
        { "gotomypage", COMMAND_LIST.GOTO_MYPAGE }, //マイページへ遷移
        { "gotoparty", COMMAND_LIST.GOTO_PARTY }, //編成へ遷移
        { "gotoequip", COMMAND_LIST.GOTO_EQUIP }, //装備へ遷移
        { "gototraining", COMMAND_LIST.GOTO_TRAINING }, //育成へ遷移
        { "gotogacha", COMMAND_LIST.GOTO_GACHA }, //ガチャへ遷移
		{ "openmenu", COMMAND_LIST.OPEN_MENU }, //メニュー開く
	};

    /// <summary>
    /// マイページボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback gotoMyPage;

    /// <summary>
    /// 編成ページボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback gotoParty;

    /// <summary>
    /// 装備ページボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback gotoEquip;

    /// <summary>
    /// 育成ページボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback gotoTraining;

    /// <summary>
    /// ガチャページボタンコールバック
    /// </summary>
    public WebFooterBase.buttonCallback gotoGacha;

	/// <summary>
	/// メニューを開くボタンコールバック
	/// </summary>
	public WebFooterBase.buttonCallback openMenu;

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
        /// Each member needs a matching commandName key and a switch case in Start; a command
        /// missing from the dictionary is rejected before the switch is reached.
        /// </summary>
        GOTO_MYPAGE = 0, //マイページへ遷移
        GOTO_PARTY = 1, //編成へ遷移
        GOTO_EQUIP = 2, //装備へ遷移
        GOTO_TRAINING = 3, //育成へ遷移
        GOTO_GACHA = 4, //ガチャへ遷移
		OPEN_MENU = 5, //メニュー開く
    }

    /// <summary>
    /// 初期化
    /// </summary>
    private void Start()
    {
        // publishJsCode dereferences webViewObject, so any setter called before this assignment
        // would throw a NullReferenceException.
        GameObject gameObject = new GameObject("Footer3");
        webViewObject = gameObject.AddComponent<WebViewObject>();

        webViewObject.Init(
            (msg) =>
            {
                // The log line runs for every message, including ones then discarded by the exact,
                // case-sensitive key check.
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
                        // A null callback leaves the press without effect instead of raising an
                        // exception.
                        if (this.gotoMyPage != null)
                        {
                            this.gotoMyPage();
                        }
                        break;

                    case COMMAND_LIST.GOTO_PARTY:
                        if (this.gotoParty != null)
                        {
                            this.gotoParty();
                        }
                        break;

                    case COMMAND_LIST.GOTO_EQUIP:
                        if (this.gotoEquip != null)
                        {
                            this.gotoEquip();
                        }
                        break;

                    case COMMAND_LIST.GOTO_TRAINING:
                        if (this.gotoTraining != null)
                        {
                            this.gotoTraining();
                        }
                        break;

                    case COMMAND_LIST.GOTO_GACHA:
                        if (this.gotoGacha != null)
                        {
                            this.gotoGacha();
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
        // setVisible(isVisible) runs with the default false, giving a top margin equal to
        // Screen.height. The footer stays off-screen until setVisible(true) pulls it up by 118
        // units scaled by Screen.width / 720.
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
        webViewObject.LoadURL(AppCommonDef.FOOTER3_URL);
    }

	/// <summary>
	/// 全般のイベントONOFF切り換え
	/// </summary>
	/// <param name="enable">アクセス許可or禁止か</param>
	public void setEnableAllButton(bool enable)
	{
		// When enabling, my page and menu are re-sent from isEnableMyPage and isEnableMenu, so a
		// button turned off individually stays off. Party, equip, training and gacha are forced
		// on.
		isEnableAllButton = enable;
		if (enable)
		{
			//マイページとメニューは無効時ないものだけ切り替える
			setEnableMypage(isEnableMyPage);
			setEnableMenu(isEnableMenu);
			publishJsCode("setEnableParty(1);");
			publishJsCode("setEnableEquip(1);");
			publishJsCode("setEnableTraining(1);");
			publishJsCode("setEnableGacha(1);");
		}
		else
		{
			// One call switches the whole page off, and the stored my page and menu flags are not
			// changed, so re-enabling can restore them.
			publishJsCode("setEnableAllButton(0);");
		}
	}
}
