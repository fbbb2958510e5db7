/*
 * Drives the menus of InteractiveTerminalAPI (a library other mods use to draw cursor menus on the
 * terminal screen) by reflection, so the panel's pad can move the cursor, turn pages, change
 * counters, submit, go back and leave. The open menu is the manager's static Instance; its
 * application holds the actions, some of them private or declared on a base type.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace TrucTweaks;

/// <summary>
/// Pont vers InteractiveTerminalAPI : le menu ouvert sur l'écran du terminal.
/// </summary>
internal static class Itapi
{
    private static FieldInfo _instance, _application;
    private static bool _looked;

    /// <summary>
    /// True while a menu of the library is open on the terminal.
    /// </summary>
    internal static bool IsActive => Manager() != null;

    /// <summary>
    /// Calls the parameterless method of that name on the open application. A method that hands
    /// back an Action (PreviousScreen) has that action run too; a name the application lacks does
    /// nothing.
    /// </summary>
    internal static void Do(string name)
    {
        try
        {
            var manager = Manager();
            var app = manager == null ? null : _application?.GetValue(manager);
            if (app == null) return;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // On remonte les types de base : les actions sont déclarées à différents niveaux.
            for (Type t = app.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, all, null, Type.EmptyTypes, null);
                if (m == null) continue;
                if (m.Invoke(app, null) is Action then) then();
                return;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Menu ITAPI : {name} impossible : " + (e.InnerException?.Message ?? e.Message));
        }
    }

    /// <summary>
    /// The open manager, or null without the mod, without a menu, or once its object is destroyed.
    /// </summary>
    private static UnityEngine.Object Manager()
    {
        if (!SoftDeps.Has("WhiteSpike.InteractiveTerminalAPI")) return null;
        if (!_looked)
        {
            _looked = true;
            var type = AccessTools.TypeByName("InteractiveTerminalAPI.UI.InteractiveTerminalManager");
            _instance = type == null ? null : AccessTools.Field(type, "Instance");
            _application = type == null ? null : AccessTools.Field(type, "mainApplication");
        }
        // Unity's null check: a manager whose object was destroyed counts as closed.
        var manager = _instance?.GetValue(null) as UnityEngine.Object;
        return manager != null ? manager : null;
    }
}
