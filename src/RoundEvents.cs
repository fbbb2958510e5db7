/*
 * Writes an EVT marker to the session log whenever key game methods finish, by attaching one
 * shared Harmony postfix to each of them. Each target's label is stored under 'Type.Method' before
 * patching. The postfix finds the label again from the patched method that Harmony passes in. A
 * missing or failing target only logs a warning, so the other markers still go in.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TrucTweaks;

/// <summary>
/// Repères dans le journal de session pour relier un gel, un son ou un message
/// à la partie en cours : levier, génération de l'intérieur, atterrissage,
/// décollage, fin de journée, réinitialisation du vaisseau.
/// </summary>
internal static class RoundEvents
{
    /// <summary>
    /// Keys are the declaring type's short name plus the method name, the same form that Postfix
    /// rebuilds.
    /// </summary>
    static readonly Dictionary<string, string> Labels = new();

    internal static void Patch(Harmony h)
    {
        Add(h, typeof(StartOfRound), "StartGame", "levier tiré (départ vers la lune)");
        Add(h, typeof(RoundManager), "FinishGeneratingLevel", "intérieur généré");
        Add(h, typeof(StartOfRound), "openingDoorsSequence", "atterrissage terminé, portes ouvertes");
        Add(h, typeof(StartOfRound), "ShipLeave", "décollage demandé");
        Add(h, typeof(StartOfRound), "ShipHasLeft", "vaisseau parti (fin du round)");
        Add(h, typeof(RoundManager), "DespawnPropsAtEndOfRound", "nettoyage des objets de fin de round");
        Add(h, typeof(StartOfRound), "EndOfGame", "écran de fin de journée");
        Add(h, typeof(StartOfRound), "PassTimeToNextDay", "jour suivant");
        Add(h, typeof(StartOfRound), "ResetShip", "vaisseau réinitialisé (virés)");
    }

    static void Add(Harmony h, Type type, string method, string label)
    {
        try
        {
            var m = AccessTools.Method(type, method);
            if (m == null)
            {
                Plugin.Log.LogWarning($"Repère ignoré, méthode introuvable : {type.Name}.{method}");
                return;
            }
            // Stored before patching, so the label exists by the time the postfix can first run.
            Labels[$"{type.Name}.{method}"] = label;
            h.Patch(m, postfix: new HarmonyMethod(typeof(RoundEvents), nameof(Postfix)));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Repère {type.Name}.{method} non posé : {ex.Message}");
        }
    }

    static void Postfix(MethodBase __originalMethod)
    {
        // Harmony supplies __originalMethod with the method being patched, which lets one postfix
        // serve every target.
        var name = __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name;
        if (!Labels.TryGetValue(name, out var label))
        {
            return;
        }
        if (name == "StartOfRound.StartGame")
        {
            // The planet name is added only to the lever marker; any failure while reading it
            // leaves the plain label.
            try { label += " : " + StartOfRound.Instance?.currentLevel?.PlanetName; } catch { }
        }
        HitchMonitor.Event(label);
    }
}
