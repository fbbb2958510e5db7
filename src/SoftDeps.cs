/*
 * Tells which optional mods BepInEx has loaded, by GUID, from the chainloader's plug-in list. The
 * named properties cover the soft dependencies that several classes test; the GUIDs are those of
 * the BepInDependency attributes on Plugin.
 */
using BepInEx.Bootstrap;

namespace TrucTweaks;

/// <summary>
/// Mods optionnels présents dans la partie.
/// </summary>
internal static class SoftDeps
{
    internal static bool GeneralImprovements => Has("ShaosilGaming.GeneralImprovements");
    internal static bool ShipInventory => Has("org.lethalcompanymodding.shipinventoryupdated");
    internal static bool SellMyScrap => Has("com.github.zehsteam.SellMyScrap");
    internal static bool LateGameUpgrades => Has("com.malco.lethalcompany.moreshipupgrades");

    /// <summary>
    /// True when a plug-in with this GUID is in the chainloader's list.
    /// </summary>
    internal static bool Has(string guid) => Chainloader.PluginInfos.ContainsKey(guid);
}
