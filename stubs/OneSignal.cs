// Stand-in for the OneSignal SDK: keeps the tags in a dictionary and prints each change.
using System;
using System.Collections.Generic;

public class OneSignal
{
    /// <summary>Stand-in only: the tags set now.</summary>
    public static readonly Dictionary<string, string> Tags = new Dictionary<string, string>();

    public static void SendTag(string key, string value)
    {
        Console.WriteLine("[OneSignal] SendTag " + key + "=" + value);
        Tags[key] = value;
    }

    public static void DeleteTag(string key)
    {
        Console.WriteLine("[OneSignal] DeleteTag " + key);
        Tags.Remove(key);
    }
}
