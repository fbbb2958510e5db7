/*
 * Drops info-level Unity log messages whose text starts with one of the configured prefixes. It
 * does this by adding Harmony prefixes to two Logger.Log overloads. Load must run before Patch;
 * until it runs the list is empty and nothing is muted. A running count of dropped messages feeds
 * the minute and end-of-session summaries.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace TrucTweaks;

/// <summary>
/// Coupe les messages de debug du jeu de base dont le début figure dans la
/// liste configurée. Deux surcharges de Logger.Log sont patchées :
/// Log(LogType, object) et Log(LogType, object, Object). Seuls les messages
/// d'info sont filtrés, les avertissements et erreurs passent toujours.
/// </summary>
internal static class LogFilter
{
    /// <summary>
    /// Incremented on each muted message; HitchMonitor takes differences of it per minute and
    /// prints the total on quit.
    /// </summary>
    internal static long Muted;
    internal static int Count => _prefixes.Length;

    internal static void Load(string raw)
    {
        // Null is treated as empty, empty pieces from ';;' or a trailing ';' are dropped and
        // duplicates removed. Example: 'A;;B;A;' gives A and B.
        _prefixes = (raw ?? "").Split(';').Where(p => p.Length > 0).Distinct().ToArray();
    }

    internal static void Patch(Harmony h)
    {
        var pre = new HarmonyMethod(typeof(LogFilter), nameof(Prefix));
        var preCtx = new HarmonyMethod(typeof(LogFilter), nameof(PrefixCtx));
        var m1 = AccessTools.Method(typeof(Logger), nameof(Logger.Log), new[] { typeof(LogType), typeof(object) });
        var m2 = AccessTools.Method(typeof(Logger), nameof(Logger.Log), new[] { typeof(LogType), typeof(object), typeof(UnityEngine.Object) });
        // An overload missing from this Unity build is simply skipped instead of failing the whole
        // patch.
        if (m1 != null)
        {
            h.Patch(m1, prefix: pre);
        }
        if (m2 != null)
        {
            h.Patch(m2, prefix: preCtx);
        }
    }

    private static bool Prefix(LogType logType, object message) => !ShouldMute(logType, message);
    /// <summary>
    /// Harmony binds prefix parameters by name, so the context argument of the second overload can
    /// be left out; returning false skips the original Log call.
    /// </summary>
    private static bool PrefixCtx(LogType logType, object message) => !ShouldMute(logType, message);

    private static bool ShouldMute(LogType type, object message)
    {
        if (type != LogType.Log || message == null) // Warning, Error, Exception et Assert passent toujours
        {
            return false;
        }
        // Un message qui n'est pas une chaîne est comparé par son ToString().
        var s = message as string ?? message.ToString();
        // Guards against a ToString override that returns null.
        if (s == null)
        {
            return false;
        }
        foreach (var prefix in _prefixes)
        {
            if (s.StartsWith(prefix, StringComparison.Ordinal))
            {
                Muted++;
                return true;
            }
        }
        return false;
    }

    private static string[] _prefixes = Array.Empty<string>();
}
