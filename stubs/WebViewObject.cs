// Stand-in for gree's unity-webview plugin (WebViewObject): a browser without a screen. LoadURL GETs
// http(s) URLs and reads android_asset files (StreamingAssets, as on Android); success calls ld and adds
// the URL to a history that back and forward move in, failure calls err; EvaluateJS prints and is recorded;
// SetMargins prints too.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
    private const string ANDROID_ASSET = "file:///android_asset/";

    private Action<string> _callFromJS, _onError, _onLoaded;
    private readonly List<string> _history = new List<string>();
    private int _index = -1;
    private WWW _loading;
    private string _loadingURL;
    private bool _isHistoryMove;

    /// <summary>Stand-in only: the code given to EvaluateJS, in order.</summary>
    public readonly List<string> EvaluatedJS = new List<string>();
    /// <summary>Stand-in only: the top margin last set.</summary>
    public int MarginTop;

    /// <summary>Stand-in only: the page shown now.</summary>
    public string URL { get { return _index < 0 ? null : _history[_index]; } }

    public void Init(Action<string> cb, bool transparent, string ua, Action<string> err, Action<string> ld, bool enableWKWebView)
    {
        _callFromJS = cb;
        _onError = err;
        _onLoaded = ld;
    }

    public void SetMargins(int left, int top, int right, int bottom)
    {
        Console.WriteLine(name + ": SetMargins(" + left + ", " + top + ", " + right + ", " + bottom + ")");
        MarginTop = top;
    }
    public void SetVisibility(bool v) { }
    public void SetBounceEnable(bool enable) { }
    public void SetScrollEnable(bool enable) { }

    public void LoadURL(string url) { Load(url, false); }

    public void EvaluateJS(string js)
    {
        Console.WriteLine(name + ": " + js);
        EvaluatedJS.Add(js);
    }

    public bool CanGoBack() { return _index > 0; }
    public bool CanGoForward() { return _index < _history.Count - 1; }

    public void GoBack()
    {
        if (!CanGoBack()) return;
        _index--;
        Load(_history[_index], true);
    }

    public void GoForward()
    {
        if (!CanGoForward()) return;
        _index++;
        Load(_history[_index], true);
    }

    /// <summary>A post from the page (the plugin's own name for it): handed to Init's first callback.</summary>
    public void CallFromJS(string message)
    {
        if (_callFromJS != null) _callFromJS(message);
    }

    private void Load(string url, bool isHistoryMove)
    {
        _loadingURL = url;
        _isHistoryMove = isHistoryMove;
        var source = url.StartsWith(ANDROID_ASSET) ? new Uri(System.IO.Path.Combine(Application.streamingAssetsPath, url.Substring(ANDROID_ASSET.Length))).AbsoluteUri : url;
        _loading = new WWW(source);
    }

    // The callbacks run on the engine's frame.
    void Update()
    {
        if (_loading == null || !_loading.isDone) return;
        var error = _loading.error;
        _loading = null;
        if (!string.IsNullOrEmpty(error))
        {
            if (_onError != null) _onError(error);
            return;
        }
        if (!_isHistoryMove)
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(_loadingURL);
            _index = _history.Count - 1;
        }
        if (_onLoaded != null) _onLoaded(_loadingURL);
    }
}
