/*
 * The Log and LogWarning overloads drop their messages, and only LogError forwards to Unity's
 * Debug.LogError, so informational output never reaches the console while errors still do.
 */
using System;
using UnityEngine;

public abstract class AppDebug {

    protected AppDebug() { }
    public static void Log (object message) { }
    public static void Log (object message, UnityEngine.Object context) { }
    public static void LogWarning (object message) { }
    public static void LogWarning (object message, UnityEngine.Object context) { }
    public static void LogError (object message) { Debug.LogError(message); }
    public static void LogError (object message, UnityEngine.Object context) { Debug.LogError(message, context); }
}
