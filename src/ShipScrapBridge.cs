/*
 * Adds the value and count of items held in the ship's storage hatch to the ship scrap monitor
 * text. Patch looks up private members of the monitor helper and the inventory by reflection, then
 * installs a prefix on the generic text-list updater. The prefix changes the text only when the
 * list being written is the ship scrap monitor's. On its first matching call, it also subscribes
 * to the stored-items list's change event. After that, each change in the hatch triggers a monitor
 * recalculation, which runs back through the prefix with fresh totals.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace TrucTweaks
{
    /// GeneralImprovements sait ajouter au panneau de la cabine (« SHIP SCRAP ») la
    /// valeur du butin, mais ignore celui que ShipInventory range sous la grille BUY.
    /// On la lui rajoute au moment où il réécrit l'écran, et on le fait réécrire quand
    /// le contenu de la trappe change.
    internal static class ShipScrapBridge
    {
        private static FieldInfo _shipTexts;          // MonitorsHelper._shipScrapMonitorTexts
        private static MethodInfo _giUpdate;          // MonitorsHelper.UpdateCalculatedScrapMonitors(bool)

        private static FieldInfo _invInstance;        // Inventory._instance
        private static FieldInfo _storedItems;        // Inventory._storedItems (liste réseau, OnListChanged)
        private static MethodInfo _getItems;          // Inventory.Items
        private static FieldInfo _scrapValue;         // ItemData.SCRAP_VALUE

        private static object _subscribedList;        // liste abonnée à OnListChanged (pour ne le faire qu'une fois)
        private static bool _updating;                // garde-fou contre les appels réentrants

        private static readonly Regex Money = new Regex(@"\$(\d+)");
        private static readonly Regex Items = new Regex(@"\((\d+) ITEMS\)");

        internal static void Patch(Harmony h)
        {
            // Both soft dependencies must be loaded, or nothing is patched at all.
            if (!SoftDeps.GeneralImprovements || !SoftDeps.ShipInventory) return;
            try
            {
                var monitors = AccessTools.TypeByName("GeneralImprovements.Utilities.MonitorsHelper");
                var inventory = AccessTools.TypeByName("ShipInventoryUpdated.Scripts.Inventory");
                var item = AccessTools.TypeByName("ShipInventoryUpdated.Objects.ItemData");

                var updateTextList = monitors == null ? null : AccessTools.Method(monitors, "UpdateGenericTextList");
                _shipTexts = monitors == null ? null : AccessTools.Field(monitors, "_shipScrapMonitorTexts");
                _giUpdate = monitors == null ? null : AccessTools.Method(monitors, "UpdateCalculatedScrapMonitors",
                                                                         new[] { typeof(bool) });
                _invInstance = inventory == null ? null : AccessTools.Field(inventory, "_instance");
                _storedItems = inventory == null ? null : AccessTools.Field(inventory, "_storedItems");
                _getItems = inventory == null ? null : AccessTools.PropertyGetter(inventory, "Items");
                _scrapValue = item == null ? null : AccessTools.Field(item, "SCRAP_VALUE");

                // Only these four members are required. If the update method, instance or
                // stored-items members are missing, the totals are still added, but the monitor is
                // not refreshed when the hatch changes.
                if (updateTextList == null || _shipTexts == null || _getItems == null || _scrapValue == null)
                {
                    Plugin.Log.LogWarning("Écran SHIP SCRAP : version de GeneralImprovements ou ShipInventory "
                                          + "inattendue, ajout de la trappe désactivé.");
                    return;
                }
                h.Patch(updateTextList, prefix: new HarmonyMethod(typeof(ShipScrapBridge), nameof(Prefix)));
                Plugin.Log.LogInfo("Écran SHIP SCRAP : la valeur de la trappe sera ajoutée.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Écran SHIP SCRAP : patch impossible : " + e.Message); }
        }

        /// <summary>
        /// Harmony passes the first two arguments of the patched method by position. Because the
        /// text is a ref parameter, rewriting it changes what gets displayed. Other text lists are
        /// skipped by comparing references with the static ship scrap field.
        /// </summary>
        private static void Prefix(object __0, ref string __1)
        {
            try
            {
                if (__0 == null || __1 == null || __0 != _shipTexts.GetValue(null)) return;
                // The subscription happens here instead of in Patch, because the inventory
                // instance may not exist yet when patching runs.
                Subscribe();

                Totals(out int value, out int count);
                // An empty hatch, or one holding only zero-value items, leaves the text unchanged.
                if (count == 0) return;

                // Only the first "$<digits>" is replaced. For example, "$120" with a hatch value
                // of 80 becomes "$200". If the digits do not fit in an int, TryParse fails and the
                // amount is left as is.
                var m = Money.Match(__1);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int amount))
                    __1 = __1.Substring(0, m.Index) + "$" + (amount + value) + __1.Substring(m.Index + m.Length);

                // For example, "(3 ITEMS)" with 2 items in the hatch becomes "(5 ITEMS)". Text
                // without this pattern keeps its count.
                var i = Items.Match(__1);
                if (i.Success && int.TryParse(i.Groups[1].Value, out int inside))
                    __1 = __1.Substring(0, i.Index) + $"({inside + count} ITEMS)" + __1.Substring(i.Index + i.Length);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Écran SHIP SCRAP : " + e.Message); }
        }

        /// <summary>Valeur et nombre de butins gardés dans la trappe réfrigérée.</summary>
        private static void Totals(out int value, out int count)
        {
            value = 0;
            count = 0;
            // Items is read as a static getter. A result that is not an array yields zero totals.
            if (!(_getItems.Invoke(null, null) is Array items)) return;
            foreach (var it in items)
            {
                // Items whose value is zero or negative are neither summed nor counted.
                int v = (int)_scrapValue.GetValue(it);
                if (v > 0)
                {
                    value += v;
                    count++;
                }
            }
        }

        /// <summary>On réécrit l'écran dès que le contenu de la trappe change.</summary>
        private static void Subscribe()
        {
            if (_invInstance == null || _storedItems == null) return;
            // The cast and null test use Unity's object equality, so a destroyed inventory is
            // treated the same as a missing one.
            var inv = _invInstance.GetValue(null) as UnityEngine.Object;
            if (inv == null) return;
            var list = _storedItems.GetValue(inv);
            // Comparing against the last subscribed list stops the handler from being attached
            // again on every rewrite. A new list instance gets its own subscription.
            if (list == null || list == _subscribedList) return;

            // The event's delegate type is only known at runtime. An expression tree therefore
            // builds a lambda with matching parameters that ignores them and calls
            // OnInventoryChanged.
            var ev = list.GetType().GetEvent("OnListChanged");
            if (ev == null) return;
            var invoke = ev.EventHandlerType.GetMethod("Invoke");
            var ps = Array.ConvertAll(invoke.GetParameters(), p => Expression.Parameter(p.ParameterType, p.Name));
            var call = Expression.Call(typeof(ShipScrapBridge).GetMethod(nameof(OnInventoryChanged), BindingFlags.NonPublic | BindingFlags.Static));
            var handler = Expression.Lambda(ev.EventHandlerType, call, ps).Compile();
            ev.AddEventHandler(list, handler);
            _subscribedList = list;
        }

        private static void OnInventoryChanged()
        {
            if (_updating || _giUpdate == null) return;       // bouclage infini sinon
            // The flag is cleared in finally, so a failed recalculation does not block every later
            // update.
            _updating = true;
            // Reflection wraps exceptions thrown by the target, which is why the log prefers the
            // inner message.
            try { _giUpdate.Invoke(null, new object[] { false }); }
            catch (Exception e) { Plugin.Log.LogWarning("Écran SHIP SCRAP : mise à jour impossible : "
                                                        + (e.InnerException?.Message ?? e.Message)); }
            finally { _updating = false; }
        }
    }
}
