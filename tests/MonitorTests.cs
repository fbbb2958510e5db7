// GeneralImprovements monitors: SHIP SCRAP with the hatch (ShipScrapBridge), the helmet cam (HelmetCamMirror).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GeneralImprovements.API;
using GeneralImprovements.Utilities;
using ShipInventoryUpdated.Scripts;
using TMPro;
using TrucTweaks;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test changes the hatch Inventory or the helmet-cam settings, checks what
/// GeneralImprovements' MonitorsHelper shows, and undoes its changes in finally so later tests see
/// the same game.
/// </summary>
public class MonitorTests
{
    /// <summary>
    /// Scrap made with inShip true counts toward the ship total at once; scrap made with false only
    /// adds to the monitor once it is stored in the hatch.
    /// </summary>
    static GrabbableObject Scrap(string name, int value, bool inShip)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name; item.isScrap = true;
        var g = new GameObject(name).AddComponent<GrabbableObject>();
        g.itemProperties = item; g.scrapValue = value; g.isInShipRoom = inShip;
        return g;
    }

    /// <summary>Takes every item out of the hatch and removes it and the given items from the world.</summary>
    static void CleanUp(params GrabbableObject[] spawned)
    {
        // Takes slot 0 until Inventory.Items is empty and destroys each returned object, so the
        // hatch empties however many items a test stored. A frame then passes because
        // Object.Destroy is deferred, and the recount runs last so the monitor drops the removed
        // scrap.
        var inv = Object.FindObjectOfType<Inventory>();
        while (Inventory.Items.Length > 0) Object.Destroy(inv.Take(0).gameObject);
        foreach (var g in spawned) if (g != null) Object.Destroy(g.gameObject);
        Engine.Frame();
        MonitorsHelper.UpdateCalculatedScrapMonitors(false);
    }

    static string ShipScrap => MonitorsHelper._shipScrapMonitorTexts[0].text;

    [Fact]
    public void ShipScrapAddsTheHatchAndFollowsItsChanges()
    {
        _ = Host.Game;
        var inv = Object.FindObjectOfType<Inventory>();
        var bar = Scrap("Gold bar", 80, true);
        GrabbableObject[] loot = { Scrap("Cash register", 50, false), Scrap("Bottles", 25, false) };
        try
        {
            MonitorsHelper.UpdateCalculatedScrapMonitors(false);   // GI recompte : un lingot de plus à bord
            // The baseline depends on scrap already aboard, so value and count are parsed instead
            // of fixed; the second argument below prints the actual text on failure.
            var m = System.Text.RegularExpressions.Regex.Match(ShipScrap, @"^SHIP SCRAP\n\$(\d+)\n\((\d+) ITEMS\)$");
            Assert.True(m.Success, ShipScrap);
            int value = int.Parse(m.Groups[1].Value), count = int.Parse(m.Groups[2].Value);

            // No recount is called after storing, so the hatch change alone must rewrite the
            // monitor.
            foreach (var g in loot) inv.Store(g);
            // The two loose items add 50 + 25 = $75 and 2 items, e.g. a baseline of $300 (4 ITEMS)
            // becomes $375 (6 ITEMS).
            string both = $"SHIP SCRAP\n${value + 75}\n({count + 2} ITEMS)";
            Assert.Equal(both, ShipScrap);

            // Sorti de la trappe, l'objet revient à bord : même total, écran réécrit aussitôt.
            MonitorsHelper._shipScrapMonitorTexts[0].text = "";
            // The text was blanked just before, so this passes only if taking rewrites it; the
            // taken object goes into loot[0] so CleanUp destroys it.
            loot[0] = inv.Take(0);
            Assert.Equal(both, ShipScrap);
        }
        finally { CleanUp(loot.Append(bar).ToArray()); }
    }

    /// <summary>
    /// Worthless scrap adds neither value nor count: $10 and 1 item, plus Teeth at 30, give $40 and
    /// 2 items, and the duck is ignored. A list other than the ship-scrap one keeps the text it was
    /// given.
    /// </summary>
    [Fact]
    public void ShipScrapLeavesOtherListsAndAnEmptyHatchAlone()
    {
        _ = Host.Game;
        var inv = Object.FindObjectOfType<Inventory>();
        var texts = MonitorsHelper._shipScrapMonitorTexts;
        var other = new List<TextMeshProUGUI> { new GameObject("Other", typeof(RectTransform)).AddComponent<TextMeshProUGUI>() };
        const string gi = "SHIP SCRAP\n$10\n(1 ITEMS)";
        try
        {
            MonitorsHelper.UpdateGenericTextList(texts, gi);
            Assert.Equal(gi, ShipScrap);                        // trappe vide
            inv.Store(Scrap("Rubber duck", 0, false));
            MonitorsHelper.UpdateGenericTextList(texts, gi);
            Assert.Equal(gi, ShipScrap);                        // rien qui vaille quelque chose
            inv.Store(Scrap("Teeth", 30, false));
            MonitorsHelper.UpdateGenericTextList(texts, gi);
            Assert.Equal("SHIP SCRAP\n$40\n(2 ITEMS)", ShipScrap);
            MonitorsHelper.UpdateGenericTextList(other, gi);
            Assert.Equal(gi, other[0].text);
        }
        finally { Object.Destroy(other[0].gameObject); CleanUp(); }
    }

    /// <summary>
    /// HelmetCamMonitor is one-based and GetMonitorAtIndex zero-based, hence the minus one; the
    /// screen is the shared material at the monitor's screen index.
    /// </summary>
    static Material ScreenOf(out Monitor monitor)
    {
        monitor = MonitorsAPI.GetMonitorAtIndex(Plugin.HelmetCamMonitor.Value - 1);
        return monitor.MeshRenderer.sharedMaterials[monitor.ScreenMaterialIndex];
    }

    /// <summary>
    /// Every texture property is compared, so the check holds whichever property carries the
    /// texture.
    /// </summary>
    static bool Shows(Material m, Texture t) => m.GetTexturePropertyNames().Any(p => m.GetTexture(p) == t);

    /// <summary>
    /// With default settings the monitor's screen material is its overwritten one and shows the
    /// head cam's render texture, which is also the game's UI texture while the radar thumbnail is
    /// collapsed.
    /// </summary>
    [Fact]
    public void HelmetCamShowsSharpOnItsMonitor()
    {
        _ = Host.Game;
        var map = StartOfRound.Instance.mapScreen;
        MonitorsHelper.InitializeMonitors();
        Engine.RunFor(0.3);
        var rt = map.headMountedCam.targetTexture;
        var mat = ScreenOf(out var monitor);
        Assert.Same(mat, monitor.OverwrittenMaterial);
        Assert.True(Shows(mat, rt));
        int h = Plugin.HelmetCamHeight.Value;
        // Multiplying before dividing keeps the 128:96 ratio in integers, e.g. a height of 480
        // gives 480 * 128 / 96 = 640.
        Assert.Equal((h * 128 / 96, h), (rt.width, rt.height));   // 128x96 du jeu, même format
        Assert.Same(rt, map.headMountedCamUI.texture);
        Assert.Equal(Vector3.zero, map.headMountedCamUI.rectTransform.localScale);
        Assert.Contains("\nCAM ", Host.SessionLog());
    }

    /// <summary>
    /// Height 0 and a height equal to the existing 96 both leave the game's own texture in place,
    /// and with HideRadarHelmetCam false the thumbnail scale, set to one first, stays untouched.
    /// </summary>
    [Fact]
    public void HelmetCamKeepsTheGameTextureAndThumbnailWhenAsked()
    {
        _ = Host.Game;
        var map = StartOfRound.Instance.mapScreen;
        int keep = Plugin.HelmetCamHeight.Value;
        try
        {
            Plugin.HideRadarHelmetCam.Value = false;
            map.headMountedCamUI.rectTransform.localScale = Vector3.one;
            foreach (int height in new[] { 0, 96 })             // 0 = taille du jeu ; 96 = déjà assez haute
            {
                Plugin.HelmetCamHeight.Value = height;
                // A new texture each pass keeps Assert.Same from matching the previous pass's
                // texture.
                var rt = new RenderTexture(128, 96, 24);
                map.headMountedCam.targetTexture = rt;
                map.headMountedCamUI.texture = rt;
                MonitorsHelper.InitializeMonitors();
                Engine.RunFor(0.3);
                Assert.Same(rt, map.headMountedCam.targetTexture);
                Assert.True(Shows(ScreenOf(out _), rt));
                Assert.Equal(Vector3.one, map.headMountedCamUI.rectTransform.localScale);
            }
        }
        finally
        {
            // The defaults are restored and applied again so later tests see the usual mirror.
            Plugin.HideRadarHelmetCam.Value = true;
            Plugin.HelmetCamHeight.Value = keep;
            MonitorsHelper.InitializeMonitors();
            Engine.RunFor(0.3);
        }
    }

    /// <summary>
    /// A separate game directory with OpenBodyCams loaded: the mirror must log that it stands down
    /// and write no CAM line to that session's log.
    /// </summary>
    [Fact]
    public void HelmetCamStepsAsideForOpenBodyCams()
    {
        var game = Directory.CreateTempSubdirectory("truc").FullName;
        Host.Run(game, "generalimprovements", "openbodycams");
        Assert.Contains("OpenBodyCams est installé, il s'en charge déjà. Miroir désactivé.", Host.BepInExLog(game));
        Assert.DoesNotContain("\nCAM ", Host.SessionLog(game));
    }
}
