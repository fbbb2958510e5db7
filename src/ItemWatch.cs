/*
 * Logs every path by which the local player's held item is consumed or removed, then checks after
 * a delay whether the item object still exists outside the inventory, and can hide it locally.
 * Harmony prefixes on the destroy methods capture the item into __state before the game clears it.
 * The matching postfix hides it at once when the fix is on and starts CheckLater on the single
 * MonoBehaviour instance. CheckLater waits the configured delay, logs what became of the item and
 * hides a leftover again. All entries go to SessionLog with an OBJ prefix and a millisecond
 * timestamp.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace TrucTweaks
{
    /// <summary>
    /// Objets fantômes : un objet tenu que l'hôte détruit peut rester chez le client, hors inventaire.
    ///
    /// On trace tout ce qui détruit un objet tenu par le joueur local et ce qu'il est devenu après
    /// un délai. Si la correction est activée, l'objet resté est masqué localement.
    /// </summary>
    // nom neutre : les chemins internes des méthodes patchées contiennent "fantom" (français),
    // qu'un antivirus a pris pour du code malveillant
    internal class ItemWatch : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. The prefixes do nothing until a component exists, and the postfix uses it
        /// to run coroutines. Only the most recently awakened instance is kept.
        /// </summary>
        static ItemWatch _instance;

        void Awake() { _instance = this; }

        internal static void Patch(Harmony h)
        {
            // This method and DestroyItemInSlot share one postfix, which reads the item stored by
            // its own prefix. The client RPC gets only a logging prefix.
            TryPatch(h, typeof(PlayerControllerB), "DespawnHeldObject", nameof(DespawnPrefix), nameof(ConsumedPostfix));
            TryPatch(h, typeof(PlayerControllerB), "DespawnHeldObjectClientRpc", nameof(DespawnClientRpcPrefix), null);
            TryPatch(h, typeof(PlayerControllerB), "DestroyItemInSlot", nameof(DestroySlotPrefix), nameof(ConsumedPostfix));
        }

        static void TryPatch(Harmony h, Type type, string method, string prefix, string postfix)
        {
            try
            {
                // A missing method or a failed patch only skips that path, with a warning.
                var m = AccessTools.Method(type, method);
                if (m == null) { Plugin.Log.LogWarning($"Objets fantômes : méthode introuvable {type.Name}.{method}"); return; }
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(ItemWatch), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(ItemWatch), postfix));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Objets fantômes : patch {type.Name}.{method} impossible : {e.Message}"); }
        }

        static PlayerControllerB Local
        {
            get
            {
                // Any exception while reading the manager counts as having no local player.
                try { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; }
                catch { return null; }
            }
        }

        // --------------------------------------------------------------------------
        // Les chemins par lesquels l'objet tenu est détruit
        // --------------------------------------------------------------------------

        static void DespawnPrefix(PlayerControllerB __instance, out GrabbableObject __state)
        {
            __state = null;
            // Only the local player is traced. For anyone else __state stays null and the postfix
            // returns at once.
            if (_instance == null || __instance == null || __instance != Local) return;
            __state = __instance.currentlyHeldObjectServer;
            if (__state != null)
                Log($"objet consommé : {ItemName(__state)} | {State(__instance, __state)}");
        }

        static void DestroySlotPrefix(PlayerControllerB __instance, int __0, out GrabbableObject __state)
        {
            __state = null;
            if (_instance == null || __instance == null || __instance != Local) return;
            // capturé avant que le jeu ne le retire de l'inventaire et ne le détruise
            var slots = __instance.ItemSlots;
            // __0 is the slot index argument. An index out of range falls back to the utility
            // slot; for example, an index equal to ItemSlots.Length picks ItemOnlySlot.
            __state = slots != null && __0 >= 0 && __0 < slots.Length ? slots[__0] : __instance.ItemOnlySlot;
            if (__state != null)
                Log($"objet retiré de l'inventaire : {ItemName(__state)} | {State(__instance, __state)}");
        }

        static void ConsumedPostfix(PlayerControllerB __instance, GrabbableObject __state)
        {
            // The postfix runs even when the prefix returned early; a null state means there is
            // nothing to follow.
            if (__state == null || __instance == null) return;

            // Masquage immédiat, sans attendre le délai.
            // Effet visuel local seulement, sans conséquence sur le réseau.
            try
            {
                // An item that is still in a slot was kept by the game, so it is not hidden.
                if (Plugin.GhostFix.Value && !InSlots(__instance, __state))
                {
                    __state.EnableItemMeshes(false);
                    // The held reference is cleared only when the player is no longer holding
                    // anything, so a live held item is never unlinked.
                    if (__instance.currentlyHeldObject == __state && !__instance.isHoldingObject)
                        __instance.currentlyHeldObject = null;
                }
            }
            catch (Exception e) { Log("masquage immédiat impossible : " + e.Message); }

            // The name is taken now, because once the object is destroyed the Unity null check
            // turns true and ItemName would only return its placeholder.
            _instance.StartCoroutine(CheckLater(__instance, __state, ItemName(__state)));
        }

        /// <summary>Trace la demande de destruction reçue de l'hôte pour le joueur local.</summary>
        static void DespawnClientRpcPrefix(PlayerControllerB __instance)
        {
            if (__instance != null && __instance == Local)
                Log("confirmation de l'hôte reçue");
        }

        static IEnumerator CheckLater(PlayerControllerB p, GrabbableObject obj, string name)
        {
            // Real time, so Time.timeScale does not stretch or shrink the delay.
            yield return new WaitForSecondsRealtime(Plugin.GhostDelaySeconds.Value);
            // Unity's overloaded null check is true once the object has been destroyed, which is
            // the normal outcome.
            if (obj == null) { Log($"{name} détruit normalement"); yield break; }
            // dans l'inventaire = état normal (objet rangé, emplacement principal ou secondaire)
            if (p == null || InSlots(p, obj)) yield break;

            Log($"FANTÔME : {name} existe encore {Plugin.GhostDelaySeconds.Value:0.#} s après, hors inventaire | {State(p, obj)}");

            // With the fix off, the leftover is only logged.
            if (!Plugin.GhostFix.Value) yield break;

            // Hidden again even if the postfix already hid it, because the postfix may have run
            // with the fix off or failed. A failure stops here, before the held reference is
            // touched.
            try { obj.EnableItemMeshes(false); }
            catch (Exception e) { Log("masquage impossible : " + e.Message); yield break; }
            // S'il est encore désigné comme objet tenu alors que le joueur ne tient rien, on défait ce lien.
            if (p.currentlyHeldObject == obj && !p.isHoldingObject)
                p.currentlyHeldObject = null;
            // Only the meshes are turned off; the object itself is neither destroyed nor
            // unspawned.
            Log($"→ {name} masqué chez toi (pas détruit). S'il est rééquipé un jour, le jeu le réaffichera de lui-même.");
        }

        // --------------------------------------------------------------------------

        static bool InSlots(PlayerControllerB p, GrabbableObject o)
        {
            // Checks the utility slot first, then each main slot. A null ItemSlots array counts as
            // not stored.
            if (p.ItemOnlySlot == o) return true;
            var slots = p.ItemSlots;
            if (slots == null) return false;
            for (int i = 0; i < slots.Length; i++) if (slots[i] == o) return true;
            return false;
        }

        static string ItemName(GrabbableObject o)
        {
            if (o == null) return "rien";
            // Uses the item name, or the object name when itemProperties is null, followed by #
            // and the instance ID, so two items of the same kind stay distinct in the log.
            try { return (o.itemProperties?.itemName ?? o.name) + "#" + o.GetInstanceID(); }
            catch { return "?"; }
        }

        static string State(PlayerControllerB p, GrabbableObject o)
        {
            try
            {
                // The snapshot puts the client-side and server-side held references next to the
                // network spawn state, so one log line shows where the two views disagree.
                bool host = Unity.Netcode.NetworkManager.Singleton != null && Unity.Netcode.NetworkManager.Singleton.IsHost;
                bool net = o != null && o.NetworkObject != null && o.NetworkObject.IsSpawned;
                return $"emplacement={p.currentItemSlot} tenu(client)={ItemName(p.currentlyHeldObject)} tenu(serveur)={ItemName(p.currentlyHeldObjectServer)} "
                     + $"utilitaire={ItemName(p.ItemOnlySlot)} enMain={p.isHoldingObject} hôte={host}"
                     + (o == null ? "" : $" | objet: tenuPar={(o.playerHeldBy == null ? "personne" : o.playerHeldBy.playerUsername)} "
                       + $"isHeld={o.isHeld} réseau={(net ? "actif" : "inactif")} parent={(o.transform.parent ? o.transform.parent.name : "aucun")}");
            }
            catch (Exception e) { return "(état illisible : " + e.Message + ")"; }
        }

        /// <summary>
        /// Millisecond timestamps keep the prefix, RPC and delayed-check entries in order when they
        /// fall within the same second.
        /// </summary>
        static void Log(string msg) => SessionLog.Write($"OBJ  {DateTime.Now:HH:mm:ss.fff}  {msg}");
    }
}
