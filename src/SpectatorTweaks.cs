/*
 * For a dead VR player, turns fog off and lights on once per death, using postfixes on the
 * spectating manager's death and revive methods. Optionally, the previous-spectate input is taken
 * over to cycle through living enemies. Patch resolves the manager's members by reflection and
 * gates each feature on its config entry and on the soft dependency being present. The left
 * trigger teleports the spectator next to the chosen enemy and writes a label into the HUD's
 * spectating text. The right trigger clears that label and lets the original method run. Revive
 * resets the per-death flag, the enemy index and the label.
 */
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TrucTweaks
{
    /// Quand on meurt en VR, le spectateur voit un brouillard épais et un monde à peine
    /// éclairé. LCVR a deux réglages pour ça (SpectatingManager.ToggleFog / ToggleLights) —
    /// on les appelle au moment de la mort.
    internal static class SpectatorTweaks
    {
        private static Type _mgrType;
        /// <summary>
        /// Any of these can be null. The toggles are checked before the death hooks are installed,
        /// and teleport is checked before the trigger hooks. The stop method and the
        /// spectated-player property are called null-conditionally.
        /// </summary>
        private static MethodInfo _toggleFog, _toggleLights, _stopSpectating, _teleport;
        private static PropertyInfo _spectatedPlayer;
        private static bool _appliedThisDeath;       // brouillard coupé, lampe allumée une seule fois
        private static bool _showingMobText;         // notre libellé est à l'écran

        internal static void Patch(Harmony h)
        {
            if (!SoftDeps.Has("io.daxcess.lcvr")) return;
            try
            {
                _mgrType = AccessTools.TypeByName("LCVR.Managers.SpectatingManager");
                if (_mgrType == null)
                {
                    Plugin.Log.LogWarning("Spectateur : SpectatingManager de LCVR introuvable.");
                    return;
                }
                _toggleFog = AccessTools.Method(_mgrType, "ToggleFog");
                _toggleLights = AccessTools.Method(_mgrType, "ToggleLights");
                _stopSpectating = AccessTools.Method(_mgrType, "StopSpectatingPlayer");
                _teleport = AccessTools.Method(_mgrType, "TeleportLocalPlayer");
                _spectatedPlayer = AccessTools.Property(_mgrType, "SpectatedPlayer");
                var died = AccessTools.Method(_mgrType, "PlayerDeath");
                var revived = AccessTools.Method(_mgrType, "PlayerRevive");

                // The death and revive hooks are installed together, and only when both toggles
                // exist, so AfterDeath can invoke them without null checks.
                if (Plugin.SpectatorClearView.Value && died != null && revived != null
                    && _toggleFog != null && _toggleLights != null)
                {
                    h.Patch(died, postfix: new HarmonyMethod(typeof(SpectatorTweaks), nameof(AfterDeath)));
                    h.Patch(revived, postfix: new HarmonyMethod(typeof(SpectatorTweaks), nameof(AfterRevive)));
                }

                // Gâchettes gauche/droite : spectateur avec choix du mob (SpectateEnemies).
                // Gâchette gauche = mob suivant, droite = lâcher le mob (les joueurs reviennent dans la rotation).
                if (Plugin.SpectatorMobsOnLeftTrigger.Value && SoftDeps.Has("SpectateEnemy"))
                {
                    var prev = AccessTools.Method(_mgrType, "OnSpectatePrevious");
                    var next = AccessTools.Method(_mgrType, "OnSpectateNext");
                    // The next hook is optional. Without it, the enemy label stays on screen until
                    // revive.
                    if (prev != null && _teleport != null)
                    {
                        h.Patch(prev, prefix: new HarmonyMethod(typeof(SpectatorTweaks), nameof(LeftTrigger)));
                        if (next != null)
                            h.Patch(next, prefix: new HarmonyMethod(typeof(SpectatorTweaks), nameof(RightTrigger)));
                        Plugin.Log.LogInfo("Spectateur : gâchette gauche = mobs (SpectateEnemies présent).");
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Spectateur : patch impossible : " + e.Message); }
        }

        private static PlayerControllerB Local
        {
            // Any exception while reading the local player counts as having no player.
            get { try { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; }
                  catch { return null; } }
        }

        private static void AfterDeath(object __instance)
        {
            var me = Local;
            // The flag stops the settings from being applied again if the death hook fires a
            // second time before a revive. Nothing happens while the local player is alive.
            if (_appliedThisDeath || me == null || !me.isPlayerDead) return;
            _appliedThisDeath = true;
            try
            {
                _toggleFog.Invoke(__instance, new object[] { false });
                _toggleLights.Invoke(__instance, new object[] { true });
                SessionLog.Write($"SPC  {DateTime.Now:HH:mm:ss}  mort : brouillard coupé, lampe allumée");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Spectateur : réglage brouillard/lampe impossible : "
                                      + (e.InnerException?.Message ?? e.Message));
            }
        }

        private static void AfterRevive()
        {
            _appliedThisDeath = false;
            _mobIndex = -1;
            ClearMobText();
        }

        /// <summary>
        /// Starts at -1 so that the first press selects index 0.
        /// </summary>
        private static int _mobIndex = -1;

        /// Gâchette gauche : saute au mob vivant suivant, caméra posée à côté de lui.
        private static bool LeftTrigger(object __instance)
        {
            try
            {
                var me = Local;
                // Returning true lets the original previous-spectate method run. This happens
                // while alive, without a local player, or with the spectate menu open.
                if (me == null || !me.isPlayerDead || SpectateMenuOpen()) return true;
                var mobs = SpectatableMobs();
                if (mobs.Count == 0)
                {
                    SetMobText("Aucun mob à regarder");
                    return false;
                }
                // The enemy list is rebuilt on every press, so the index can jump when enemies
                // die. For example, index 4 with 2 enemies left gives (4+1)%2=1.
                _mobIndex = (_mobIndex + 1) % mobs.Count;
                var mob = mobs[_mobIndex];

                var cur = _spectatedPlayer?.GetValue(__instance) as PlayerControllerB;
                // Any spectated player is released before the camera is teleported.
                if (cur != null) _stopSpectating?.Invoke(__instance, null);

                var at = ViewpointNear(mob);
                // The second argument is true when the enemy is not outside.
                _teleport.Invoke(__instance, new object[] { at, !mob.isOutside, false, false });
                // The position shown is one-based, for example "(1/3)".
                SetMobText($"Mob : {MobName(mob)}  ({_mobIndex + 1}/{mobs.Count})");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Spectateur : mob suivant impossible : "
                                      + (e.InnerException?.Message ?? e.Message));
            }
            // Once the enemy path is taken, the original method never runs, even after an
            // exception.
            return false;
        }

        /// Gâchette droite : on lâche le mob — le spectateur retourne dans la rotation joueurs.
        private static void RightTrigger()
        {
            // A void prefix, so the original next-spectate method still runs. The enemy index is
            // kept, so the next left press continues from where it was.
            ClearMobText();
        }

        private static System.Collections.Generic.List<EnemyAI> SpectatableMobs()
        {
            var list = new System.Collections.Generic.List<EnemyAI>();
            var rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null) return list;
            var cfg = SpectateEnemyConfig();
            foreach (var e in rm.SpawnedEnemies)
            {
                if (e == null || e.isEnemyDead || e.enemyType == null) continue;
                // Only types explicitly set to false are skipped. Unlisted names, and every type
                // when no config is found, stay allowed. The lookup ignores case because of the
                // dictionary's comparer.
                if (cfg != null && cfg.TryGetValue(e.enemyType.enemyName ?? "", out bool allowed) && !allowed) continue;
                list.Add(e);
            }
            return list;
        }

        /// <summary>Liste des types de mobs regardables (section [Enemies] de SpectateEnemies).</summary>
        private static System.Collections.Generic.Dictionary<string, bool> SpectateEnemyConfig()
        {
            try
            {
                // The plugin is found by GUID among the loaded plugins.
                var plugin = BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                    .FirstOrDefault(i => i.Metadata.GUID == "SpectateEnemy")?.Instance;
                var cfg = plugin?.Config;
                if (cfg == null) return null;
                var dict = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in cfg)
                {
                    if (kv.Key.Section != "Enemies") continue;
                    // Entries that are not bool are ignored, and a later duplicate key overwrites
                    // an earlier one.
                    if (kv.Value.BoxedValue is bool on) dict[kv.Key.Key] = on;
                }
                return dict;
            }
            catch { return null; }
        }

        /// Point de vue du spectateur à côté d'un mob : 2,5 m derrière lui, légèrement
        /// surélevé, ramené sur le mob si un obstacle s'interpose.
        private static Vector3 ViewpointNear(EnemyAI mob)
        {
            var t = mob.transform;
            Vector3 c = t.position;
            // For an enemy at the origin facing +z, this gives (0, 0.3, -2.5).
            Vector3 pos = c - t.forward * 2.5f + Vector3.up * 0.3f;
            // When no round instance exists, a fixed mask is used instead.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            // The line is cast between points 1 m above the enemy and the viewpoint, ignoring
            // triggers. If it is blocked, the camera sits 0.2 m above the enemy.
            if (Physics.Linecast(c + Vector3.up, pos + Vector3.up, mask, QueryTriggerInteraction.Ignore)) pos = c + Vector3.up * 0.2f;
            return pos;
        }

        private static string MobName(EnemyAI mob)
        {
            try
            {
                string type = mob.enemyType?.enemyName;
                var node = mob.GetComponentInChildren<ScanNodeProperties>();
                // The scan node header is preferred, then the enemy type name, then the GameObject
                // name. Any exception gives "?".
                if (node != null && !string.IsNullOrEmpty(node.headerText)) return node.headerText;
                return string.IsNullOrEmpty(type) ? mob.name : type;
            }
            catch { return "?"; }
        }

        /// Vrai si le menu spectateur de LCVR est ouvert.
        private static bool SpectateMenuOpen()
        {
            try
            {
                // The menu is looked up on every press. Any missing link in the chain reads as
                // closed, so the enemy path proceeds.
                var vrType = AccessTools.TypeByName("LCVR.Managers.VRSession");
                var inst = vrType == null ? null : AccessTools.Property(vrType, "Instance")?.GetValue(null);
                var hud = inst == null ? null : AccessTools.Property(inst.GetType(), "HUD")?.GetValue(inst);
                var menu = hud == null ? null : AccessTools.Property(hud.GetType(), "SpectatingMenu")?.GetValue(hud);
                return menu != null && AccessTools.Property(menu.GetType(), "IsOpen")?.GetValue(menu) is bool b && b;
            }
            catch { return false; }
        }

        private static void SetMobText(string s)
        {
            var hud = HUDManager.Instance;
            if (hud == null || hud.spectatingPlayerText == null) return;
            // This writes into the same HUD text the game uses for the spectated player's name.
            hud.spectatingPlayerText.text = s;
            _showingMobText = true;
        }

        private static void ClearMobText()
        {
            // The text is only blanked if this code wrote it, so the game's own player name is
            // left untouched.
            if (!_showingMobText) return;
            _showingMobText = false;
            var hud = HUDManager.Instance;
            if (hud != null && hud.spectatingPlayerText != null) hud.spectatingPlayerText.text = "";
        }
    }
}
