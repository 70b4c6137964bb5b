using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dalek;

/// <summary>
/// Every cross-mod hook calls through this, so a single mod's bad day never kills the Dalek's own think loop.
/// Errors are throttled to one line per ten seconds per call site.
/// </summary>
internal static class Safe
{
    private static readonly Dictionary<string, float> lastLogged = [];

    internal static void Run(string key, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            float now = Time.realtimeSinceStartup;
            // A key that has never logged always logs. After that, a repeat within ten seconds of
            // its last line is dropped. The exception is swallowed either way.
            if (!lastLogged.TryGetValue(key, out float last) || now - last > 10f)
            {
                lastLogged[key] = now;
                Plugin.Log.LogError($"{key}: {e}");
            }
        }
    }
}
