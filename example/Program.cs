// ホスト側（Unityが最初のシーンでしていること）だけを受け持つ。
// 標準入力の1行"<GameObject名> <メッセージ>"をそのオブジェクトのWebViewにページからのpostとして渡し、
// "dialog ok" / "dialog cancel"で開いているダイアログに答える。
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// 最初のシーンが持つGameObjectを作る
    /// </summary>
    public static void CreateScene()
    {
        new GameObject("AppManager").AddComponent<AppManager>();
        new GameObject("FelloPush").AddComponent<FelloPush>();
    }

    /// <summary>
    /// 1行を渡す。相手（オブジェクトのWebView、開いているダイアログ）がまだいなければfalse
    /// </summary>
    public static bool Handle(string line)
    {
        // Split with a count of 2 keeps any spaces inside the message, so "AppManager open a b"
        // gives "AppManager" and "open a b". A blank line or one without a space reports true, so
        // it is dropped rather than retried.
        var parts = line.Trim().Split(' ', 2);
        if (parts.Length < 2)
        {
            return true;
        }
        if (parts[0] == "dialog")
        {
            // With no dialog open this returns false, and the line is retried until a dialog
            // appears. Any word other than "ok" dismisses the dialog.
            if (DialogManager.Instance.Message == null)
            {
                return false;
            }
            DialogManager.Instance.Answer(parts[1] == "ok");
            return true;
        }
        var target = GameObject.Find(parts[0]);
        var webView = (target == null) ? null : target.GetComponent<WebViewObject>();
        // A missing object, or one without a WebViewObject, returns false so the line waits for
        // its target.
        if (webView == null)
        {
            return false;
        }
        // Unityと同じく、メッセージの例外はログに出してフレームを続ける
        try
        {
            webView.CallFromJS(parts[1]);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(e);
        }
        return true;
    }
}

public static class Program
{
    // 相手を待つ長さと、入力が尽きてから動かし続ける長さ（秒）
    private const double WAIT_TARGET = 10, SETTLE = 3;

    public static void Main()
    {
        // A background thread feeds this queue, so the frame loop never blocks on
        // Console.ReadLine. At end of input, CompleteAdding lets IsCompleted end the loop.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        Host.CreateScene();
        var clock = Stopwatch.StartNew();
        string pending = null;
        double pendingSince = 0, lastHandled = 0;
        while (!Application.IsQuitting)
        {
            // Only one line is in flight at a time, so lines keep their order. The next line is
            // taken only after the current one is handled or dropped.
            if (pending == null && lines.TryTake(out pending))
            {
                pendingSince = clock.Elapsed.TotalSeconds;
            }
            // The pending line is retried every frame until it is handled or WAIT_TARGET passes.
            // For example, taken at 2.0 s, it is dropped at 12.1 s because the difference, 10.1,
            // exceeds 10.
            if (pending != null && (Host.Handle(pending) || clock.Elapsed.TotalSeconds - pendingSince > WAIT_TARGET))
            {
                pending = null;
                lastHandled = clock.Elapsed.TotalSeconds;
            }
            // After input has ended and nothing is pending, frames keep running for SETTLE seconds
            // after the last handled line, so work started by that line can go on.
            if (pending == null && lines.IsCompleted && clock.Elapsed.TotalSeconds - lastHandled > SETTLE)
            {
                break;
            }
            Engine.Frame();
            Thread.Sleep(16);
        }
        // Quitの後のOnApplicationQuit
        Engine.Frame();
    }
}
