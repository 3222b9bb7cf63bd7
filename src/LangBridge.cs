/*
 * Looks up a static translation method and a version getter in the optional mod menu assembly by
 * reflection, and binds them as delegates once both are found. Every public call falls back to the
 * English input, or to 0, when the lookup or the call fails.
 */
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Translation helpers. Strings go through Brigade Mod Menu's Lang.T when that mod is installed
/// (recommended setup); otherwise they are returned in English. Standalone, no hard dependency.
/// </summary>
internal static class LangBridge
{
    // Stored as Func; the reflection lookup into Brigade Mod Menu is retried at most every 5 seconds until it succeeds.
    private static Func<string, string> _t;
    private static Func<int> _version;
    private static float _nextLook;
    private static bool _found;

    /// <summary>
    /// Once the cached flag is set this always returns true at once. Before that, a miss blocks
    /// further searches: a failure at unscaled time 10.0 makes every call return false without
    /// searching until 15.0.
    /// </summary>
    private static bool Find()
    {
        if (_found) return true;
        float now = Time.unscaledTime;
        if (now < _nextLook) return false;
        // The window moves forward before the search, so a search that throws also waits the full
        // 5 seconds.
        _nextLook = now + 5f;
        try
        {
            Type lang = null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name == "BrigadeModMenu")
                {
                    lang = a.GetType("BrigadeModMenu.Lang");
                    break;
                }
            }
            MethodInfo t = lang?.GetMethod("T", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            MethodInfo v = lang?.GetProperty("Version", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
            // Both members must exist; if either is missing, nothing is cached and the next
            // attempt repeats the whole search.
            if (t == null || v == null) { return false; }
            _t = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), t);
            _version = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), v);
            _found = true;
        }
        catch { }
        return _found;
    }

    /// <summary>Localize an English string.</summary>
    public static string Translate(string english)
    {
        if (string.IsNullOrEmpty(english) || !Find()) return english;
        try { return _t(english); }
        catch { return english; }
    }

    /// <summary>Localize, then format {0}, {1}... placeholders.</summary>
    public static string FormatTranslated(string englishPattern, params object[] args)
    {
        // If the translated pattern does not match the arguments, the English pattern is used
        // instead; a FormatException from the English pattern itself is not caught.
        try { return string.Format(Translate(englishPattern), args); }
        catch (FormatException) { return string.Format(englishPattern, args); }
    }

    /// <summary>Lang.Version of the active translation; 0 when only English is available.</summary>
    public static int Version { get { if (!Find()) return 0; try { return _version(); } catch { return 0; } } }
}
