/// <summary>
/// フッター系のベースクラス
/// </summary>
public class WebFooterBase : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// webViewオブジェクト
    /// </summary>
    protected WebViewObject webViewObject;

    /// <summary>
    /// 可視か否か
    /// </summary>
    protected bool isVisible = false;

	/// <summary>
	/// マイページボタンが有効か否か
	/// </summary>
	protected bool isEnableMyPage = true;

	/// <summary>
	/// メニューボタンが有効か否か
	/// </summary>
	protected bool isEnableMenu = true;

    /// <summary>
    /// 各ボタンコールバック
    /// </summary>
    public delegate void buttonCallback();

    /// <summary>
    /// 初期化
    /// </summary>
    private void Start()
    {
    }

    /// <summary>
    /// 毎フレーム実行
    /// </summary>
    private void Update()
    {
    }

    /// <summary>
    /// iOSでjsからのイベント受信を有効にする
    /// </summary>
    protected void setiOSjsEvent()
    {
    }

    /// <summary>
    /// 第一引数で指示されたコードをWebView側で実行する。
    /// </summary>
    /// <param name="code">実行するコード</param>
    protected void publishJsCode(string code)
    {
        // Throws if called before Start has created webViewObject.
        webViewObject.EvaluateJS(code);
    }

    /// <summary>
    /// 可視状態を切り替える。
    /// 可視=画面下部に表示している状態。不可視＝画面外に移動させて場所をとらないようにしている状態
    /// </summary>
    /// <param name="isVisible">可視か否か</param>
    public void setVisible(bool isVisible)
    {
        // The value is saved even without a web view, so openWebView can apply it once the view
        // exists.
        this.isVisible = isVisible;

        if(webViewObject == null)
        {
            return;
        }

        // Hidden means the top margin equals the screen height, pushing the bar fully below the
        // screen.
        float topPos = UnityEngine.Screen.height;

        // The bar is laid out 118 units tall on a 720 wide page; on a 1080 by 1920 screen the
        // scale is 1.5 and the top is 1920 minus 177, which is 1743.
        if(this.isVisible)
        {
            //スケーリング比を計算
            float scaleRate = UnityEngine.Screen.width / 720.0f;

            //換算してWebView側に割り当てた高さ（118）だけ戻す
            topPos = UnityEngine.Screen.height - (118 * scaleRate);
        }

        //一旦横方向に最大幅に敷き詰めた上で縦方向はトップの位置を算出して押し込む
        webViewObject.SetMargins(0, (int)topPos, 0, 0);
    }

    /// <summary>
    /// マイページボタンON/OFF
    /// </summary>
    /// <param name="enable">アクセス許可or禁止か</param>
    public void setEnableMypage(bool enable)
    {
        isEnableMyPage = enable;
        // The page receives 1 or 0, not true or false.
        publishJsCode(string.Format("setEnableMypage({0});", enable? "1" : "0"));
    }

    /// <summary>
    /// メニューボタンON/OFF
    /// </summary>
    /// <param name="enable">アクセス許可or禁止か</param>
    public void setEnableMenu(bool enable)
    {
        isEnableMenu = enable;
        // The saved flag is what setEnableAllButton restores later.
        publishJsCode(string.Format("setEnableMenu({0});", enable? "1" : "0"));
    }
}
