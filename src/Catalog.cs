/*
 * Reads what the terminal offers straight from its own data, for the panel's tabs: the moons of
 * the route verb, the goods of the buy verb, and the door and trap codes of the current level.
 * Nothing is cached; each call reads the terminal as it is now, so sales, this week's
 * decorations and purchases show at once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TrucTweaks;

/// <summary>
/// Rayons du magasin du terminal.
/// </summary>
internal enum ShopKind { Item, Upgrade, Decor, Vehicle }

/// <summary>
/// Catalogue du terminal : lunes, magasin et codes, lus dans les données du jeu.
/// </summary>
internal static class Catalog
{
    internal class Moon { public string Word; public int Cost; public SelectableLevel Level; public bool Hidden; }
    internal class Good { public ShopKind Kind; public string Word, Name; public int Price, SalePercent; }
    internal class CodeEntry { public string Code; public string Type, State; public float Distance; }

    /// <summary>
    /// Each noun of the route verb whose node asks for confirmation (buyRerouteToMoon -2). A
    /// moon missing from the catalogue list is a hidden one.
    /// </summary>
    internal static List<Moon> Moons(Terminal t)
    {
        var list = new List<Moon>();
        var levels = StartOfRound.Instance?.levels;
        if (levels == null) return list;
        foreach (var n in Nouns(t, "route"))
        {
            var node = n.result;
            if (node == null || node.buyRerouteToMoon != -2 || node.displayPlanetInfo < 0 || node.displayPlanetInfo >= levels.Length)
                continue;
            var level = levels[node.displayPlanetInfo];
            list.Add(new Moon
            {
                Word = n.noun.word,
                Cost = node.itemCost,
                Level = level,
                Hidden = t.moonsCatalogueList == null || !t.moonsCatalogueList.Contains(level),
            });
        }
        return list;
    }

    /// <summary>
    /// The nouns of the buy verb, sorted into items, vehicles, upgrades and this week's
    /// decorations. Unlockables already owned are left out.
    /// </summary>
    internal static List<Good> Shop(Terminal t)
    {
        var list = new List<Good>();
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        foreach (var n in Nouns(t, "buy"))
        {
            var node = n.result;
            if (node == null) continue;
            var g = new Good { Word = n.noun.word, Price = node.itemCost };
            if (node.buyItemIndex >= 0 && node.buyItemIndex < t.buyableItemsList.Length)
            {
                // Le pourcentage est ce qu'on paie : 80 = 20 % de remise, 100 = pas de solde.
                var item = t.buyableItemsList[node.buyItemIndex];
                int pct = t.itemSalesPercentages != null && node.buyItemIndex < t.itemSalesPercentages.Length ? t.itemSalesPercentages[node.buyItemIndex] : 100;
                g.Kind = ShopKind.Item;
                g.Name = item.itemName;
                g.Price = item.creditsWorth * pct / 100;
                g.SalePercent = 100 - pct;
            }
            else if (node.buyVehicleIndex >= 0 && node.buyVehicleIndex < t.buyableVehicles.Length)
            {
                g.Kind = ShopKind.Vehicle;
                g.Name = t.buyableVehicles[node.buyVehicleIndex].vehicleDisplayName;
            }
            else if (node.shipUnlockableID >= 0 && unlockables != null && node.shipUnlockableID < unlockables.Count)
            {
                var u = unlockables[node.shipUnlockableID];
                if (u.hasBeenUnlockedByPlayer || u.alreadyUnlocked) continue;
                // Une déco n'est en vente que la semaine où le jeu l'a tirée.
                bool decor = u.shopSelectionNode != null && !u.alwaysInStock;
                if (decor && (t.ShipDecorSelection == null || !t.ShipDecorSelection.Contains(u.shopSelectionNode))) continue;
                g.Kind = decor ? ShopKind.Decor : ShopKind.Upgrade;
                g.Name = u.unlockableName;
            }
            else continue;
            list.Add(g);
        }
        return list;
    }

    /// <summary>
    /// Every object that answers a terminal code in the scene, nearest to <paramref name="from"/>
    /// first.
    /// </summary>
    internal static List<CodeEntry> Codes(Transform from)
    {
        var list = new List<CodeEntry>();
        foreach (var o in Object.FindObjectsOfType<TerminalAccessibleObject>())
        {
            if (string.IsNullOrEmpty(o.objectCode)) continue;
            var turret = o.GetComponent<Turret>();
            var mine = o.GetComponent<Landmine>();
            string type = o.isBigDoor ? "Porte" : turret != null ? "Tourelle" : mine != null ? "Mine" : "Piège";
            string state = o.inCooldown ? "en recharge"
                : o.isBigDoor ? (o.isDoorOpen ? "ouverte" : "fermée")
                : turret != null ? (turret.turretActive ? "active" : "coupée")
                : mine != null ? (mine.mineActivated ? "armée" : "coupée")
                : (o.isPoweredOn ? "actif" : "coupé");
            list.Add(new CodeEntry
            {
                Code = o.objectCode,
                Type = type,
                State = state,
                Distance = from != null ? Vector3.Distance(from.position, o.transform.position) : 0f,
            });
        }
        return list.OrderBy(c => c.Distance).ToList();
    }

    /// <summary>
    /// Nouns of the verb keyword with this word, or none.
    /// </summary>
    private static IEnumerable<CompatibleNoun> Nouns(Terminal t, string verb)
    {
        var keywords = t?.terminalNodes?.allKeywords;
        var v = keywords?.FirstOrDefault(k => k != null && k.isVerb && k.word == verb);
        return v?.compatibleNouns?.Where(n => n?.noun != null) ?? Enumerable.Empty<CompatibleNoun>();
    }
}
