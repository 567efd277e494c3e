// Stand-in for the push SDK's component (FelloPush) that the first scene holds: records the request for
// the overlay permission, which no device here grants.
using System;
using UnityEngine;

public class FelloPush : MonoBehaviour
{
    /// <summary>Stand-in only: the last request, or null.</summary>
    public bool? RequestedOverlayPermission;

    public void RequestOverlayPermission(bool request)
    {
        Console.WriteLine("[FelloPush] RequestOverlayPermission(" + request + ")");
        RequestedOverlayPermission = request;
    }

    public bool HasOverlayPermission() { return false; }
}
