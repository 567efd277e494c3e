// Stand-in for the native dialog plugin (DialogManager): prints the message with its button label and
// waits for an answer, true when closed with the button, false when dismissed.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DialogManager : MonoBehaviour
{
    private static DialogManager _instance;
    private readonly Queue<KeyValuePair<string, Action<bool>>> _open = new Queue<KeyValuePair<string, Action<bool>>>();
    private string _close;

    public static DialogManager Instance
    {
        get
        {
            if (_instance == null) _instance = new GameObject("DialogManager").AddComponent<DialogManager>();
            return _instance;
        }
    }

    /// <summary>Stand-in only: the message of the dialog open now, or null.</summary>
    public string Message { get { return _open.Count == 0 ? null : _open.Peek().Key; } }

    public void SetLabel(string decide, string cancel, string close) { _close = close; }

    public void ShowSubmitDialog(string message, Action<bool> callback)
    {
        Console.WriteLine("[dialog] " + message.Replace("\n", " ") + " [" + _close + "]");
        _open.Enqueue(new KeyValuePair<string, Action<bool>>(message, callback));
    }

    /// <summary>Stand-in only: closes the open dialog with its button (true) or dismisses it (false).</summary>
    public void Answer(bool result)
    {
        if (_open.Count == 0) return;
        var callback = _open.Dequeue().Value;
        if (callback != null) callback(result);
    }
}
