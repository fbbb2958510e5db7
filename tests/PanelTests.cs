// VR terminal panel: opened beside LCVR's keyboard, driven by clicks on its buttons as the
// VR pointer would, checked on what the player sees (terminal screen, panel labels, credits, rays).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using InteractiveTerminalAPI.UI;
using Microsoft.MixedReality.Toolkit.Experimental.UI;
using TMPro;
using TrucTweaks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Tests share one game terminal. Each opens the panel with Open, presses buttons through Click,
/// checks labels, panel texts and the terminal screen, and restores state in finally, ending with
/// Quit so the next test starts with the terminal closed.
/// </summary>
public class PanelTests
{
    static Terminal _t;
    /// <summary>
    /// Touching T in the constructor loads the game and finds the terminal, which is cached in a
    /// static field, before any test body runs.
    /// </summary>
    public PanelTests() => _ = T;
    static Terminal T => _t ??= Init();
    static Terminal Init() { _ = Host.Game; return Object.FindObjectOfType<Terminal>(); }
    static GameObject Panel => TerminalPanel.Instance.gameObject;
    static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;
    static string Screen => T.screenText.text;

    static void Open()
    {
        T.BeginUsingTerminal();
        Engine.Frame();
        Assert.True(Panel.activeSelf);
    }

    /// <summary>
    /// Quits only while in use, so finally blocks can call it after a test already closed the
    /// terminal by death, the close button or disabling it.
    /// </summary>
    static void Quit()
    {
        if (T.terminalInUse) T.QuitTerminal(true);
        Engine.Frame();
    }

    /// <summary>
    /// The lazy .*? removes each tag on its own: "&lt;b&gt;A&lt;/b&gt; B" gives "A B", where a
    /// greedy pattern would delete everything from the first &lt; to the last &gt;.
    /// </summary>
    static string Plain(string s) => Regex.Replace(s, "<.*?>", "").Trim();
    /// <summary>
    /// GetComponentsInChildren skips inactive objects by default, so only shown buttons are found;
    /// Labels keeps their hierarchy order, which the Skip/Take checks rely on.
    /// </summary>
    static PanelClick[] Buttons => Panel.GetComponentsInChildren<PanelClick>();
    static string Label(PanelClick b) => Plain(b.GetComponentInChildren<TextMeshProUGUI>().text);
    static List<string> Labels => Buttons.Select(Label).ToList();
    /// <summary>
    /// Bars at both ends and between texts let a test match a whole text such as "|1 / 2|" rather
    /// than a piece of a longer one.
    /// </summary>
    static string Texts => "|" + string.Join("|", Panel.GetComponentsInChildren<TextMeshProUGUI>().Select(t => Plain(t.text))) + "|";
    /// <summary>
    /// An exact label wins, then the first label containing the text, so "Loud horn" finds "Loud
    /// horn  100$"; First throws when nothing matches, failing the test at the click.
    /// </summary>
    static PanelClick Btn(string label) =>
        Buttons.FirstOrDefault(b => Label(b) == label) ?? Buttons.First(b => Label(b).Contains(label));

    /// <summary>Clicks the button as the VR pointer does, past the panel's debounce.</summary>
    static void Click(string label)
    {
        // Waiting before each click lets back-to-back Click calls each clear the debounce; the
        // frame after lets the panel redraw before labels are read.
        Engine.RunFor(0.26);
        // The handler is called directly with an empty event, so no raycast or button position is
        // involved.
        Btn(label).OnPointerClick(new PointerEventData());
        Engine.Frame();
    }

    /// <summary>
    /// A button counts as orange when its normal color's red channel is above 0.5; CONFIRMER turns
    /// orange while an order awaits confirmation.
    /// </summary>
    static bool Orange(string label) => Btn(label).GetComponent<UnityEngine.UI.Button>().colors.normalColor.r > 0.5f;

    static (XRRayInteractor Ray, XRInteractorLineVisual Line) Ray(string hand)
    {
        var go = GameObject.Find(hand + " Ray Interactor");
        return (go.GetComponent<XRRayInteractor>(), go.GetComponent<XRInteractorLineVisual>());
    }

    /// <summary>
    /// While the panel is open, both hand rays are limited to one layer with a softened invalid
    /// line and the spectator ray is off. Quitting, disabling the terminal, dying and the close
    /// button must each hide the panel and give the rays back.
    /// </summary>
    [Fact]
    public void OpensBesideKeyboardAndHides()
    {
        var kb = (RectTransform)Object.FindObjectOfType<NonNativeKeyboard>().transform;
        var c = new Vector3[4];
        // Unity fills the corners as bottom-left, top-left, top-right and bottom-right, so c[3] is
        // the keyboard's bottom-right and c[0] its bottom-left.
        kb.GetWorldCorners(c);
        var hands = new[] { Ray("Left"), Ray("Right") };
        var grads = hands.Select(h => h.Line.invalidColorGradient).ToArray();
        var spectator = Ray("Spectator");
        // A mask of -1 has every bit set, so the rays hit all layers again; the gradients are
        // compared by reference.
        void Restored()
        {
            Assert.False(Panel.activeSelf);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(-1, hands[i].Ray.raycastMask.value);
                Assert.Same(grads[i], hands[i].Line.invalidColorGradient);
            }
        }
        try
        {
            Open();
            Assert.Equal(0.0009f, Panel.transform.lossyScale.x, 6);
            // The panel's centre lies more than 0.3 along the keyboard's right from its
            // bottom-right corner.
            Assert.True(Vector3.Dot(Panel.transform.position - c[3], kb.right) > 0.3f);   // à droite
            foreach (var h in hands)
            {
                // 1 << 5 = 32 leaves only layer 5, Unity's built-in UI layer.
                Assert.Equal(1 << 5, h.Ray.raycastMask.value);
                Assert.Equal(0.6f, h.Line.invalidColorGradient.alphaKeys[0].alpha);
            }
            Assert.False(spectator.Ray.enabled || spectator.Line.enabled);
            Assert.DoesNotContain("pas de VR active", Host.BepInExLog());
            Quit();
            Restored();

            Plugin.PanelSide.Value = "Left";
            Plugin.PanelYaw.Value = 20f;
            Plugin.PanelOffsetY.Value = 0.1f;
            var bottom = Vector3.Dot(c[0], kb.up);
            Open();
            Assert.True(Vector3.Dot(Panel.transform.position - c[0], kb.right) < -0.3f);
            Assert.Equal(20f, Vector3.Angle(kb.forward, Panel.transform.forward), 1);
            // Expected height: keyboard bottom + 0.1 offset + 500 * 0.0009 = bottom + 0.55.
            Assert.Equal(bottom + 0.1f + 500 * 0.0009f, Vector3.Dot(Panel.transform.position, kb.up), 3);

            // Disabling the terminal's object runs its OnDisable without QuitTerminal; the panel
            // must close and the rays return all the same.
            T.gameObject.SetActive(false);                 // OnDisable du terminal
            T.gameObject.SetActive(true);
            Restored();
            Open();
            Player.KillPlayer(Vector3.zero);
            Restored();
            // Clearing the dead flag and running a frame brings the player back so the panel can
            // open again.
            Player.isPlayerDead = false;
            Engine.Frame();
            Open();
            Click("FERMER X");
            Assert.False(T.terminalInUse);
            Restored();
        }
        finally
        {
            // The config values set above and the spectator ray are put back even when an assert
            // fails.
            Plugin.PanelSide.Value = "Right";
            Plugin.PanelYaw.Value = Plugin.PanelOffsetY.Value = 0f;
            Player.isPlayerDead = false;
            spectator.Ray.enabled = spectator.Line.enabled = true;
            Quit();
        }
    }

    /// <summary>
    /// A terminal nested as console, trigger, terminal with no LCVR keyboard under the console must
    /// log that VR is absent and leave TerminalPanel.Instance null after two frames.
    /// </summary>
    [Fact]
    public void NoPanelWithoutVr()
    {
        // Un terminal sans clavier LCVR sous sa console : pas de panneau.
        var console = new GameObject("Console sans VR");
        var trigger = new GameObject("Trigger");
        trigger.transform.SetParent(console.transform, false);
        var bare = new GameObject("Terminal sans VR").AddComponent<Terminal>();
        bare.transform.SetParent(trigger.transform, false);
        bare.BeginUsingTerminal();
        Engine.Frame();
        Engine.Frame();
        Assert.Contains("pas de VR active", Host.BepInExLog());
        Assert.Null(TerminalPanel.Instance);
        bare.QuitTerminal();
        UnityEngine.Object.Destroy(console);
        Engine.Frame();
    }

    /// <summary>
    /// Catalog rules are checked straight against game data: moon order and hidden flag, cost,
    /// price and sale percent, the week's decor choice, and that owned entries leave the shop.
    /// </summary>
    [Fact]
    public void CatalogRules()
    {
        var moons = Catalog.Moons(T);
        Assert.Equal(new[] { "experimentation", "assurance", "vow", "company", "artifice" }, moons.Select(m => m.Word));
        Assert.Equal(new[] { "artifice" }, moons.Where(m => m.Hidden).Select(m => m.Word));
        Assert.Equal(1500, moons[4].Cost);
        Assert.Same(StartOfRound.Instance.levels[2], moons[2].Level);
        var shop = Catalog.Shop(T);
        var shovel = shop.Single(g => g.Word == "shovel");
        Assert.Equal((ShopKind.Item, 24, 20), (shovel.Kind, shovel.Price, shovel.SalePercent));
        Assert.Equal(0, shop.Single(g => g.Word == "flashlight").SalePercent);
        string Of(ShopKind k) => string.Join(",", Catalog.Shop(T).Where(g => g.Kind == k).Select(g => g.Name));
        Assert.Equal("Cozy lights", Of(ShopKind.Decor));                  // la boule disco n'est pas de la semaine
        Assert.Equal("Loud horn,Signal translator,Welcome mat", Of(ShopKind.Upgrade));
        Assert.Equal("Cruiser", Of(ShopKind.Vehicle));
        var u = StartOfRound.Instance.unlockablesList.unlockables;
        try
        {
            // Adding the Disco Ball's node to ShipDecorSelection puts it in the decor list; the
            // two unlock flags drop owned entries, Loud horn from upgrades and Cozy lights from
            // decor.
            T.ShipDecorSelection.Add(u[3].shopSelectionNode);
            u[0].alreadyUnlocked = true;
            u[2].hasBeenUnlockedByPlayer = true;
            Assert.Equal("Disco Ball", Of(ShopKind.Decor));
            Assert.Equal("Signal translator,Welcome mat", Of(ShopKind.Upgrade));
        }
        finally
        {
            T.ShipDecorSelection.Remove(u[3].shopSelectionNode);
            u[0].alreadyUnlocked = u[2].hasBeenUnlockedByPlayer = false;
        }
    }

    /// <summary>
    /// Moon labels mark the current moon with "&gt; " and a hidden one with "* " and add the
    /// weather. Choosing a moon writes the route prompt and lights CONFIRMER; confirming changes
    /// the level, and ANNULER cancels without moving.
    /// </summary>
    [Fact]
    public void MoonsTab()
    {
        var round = StartOfRound.Instance;
        try
        {
            Open();
            Click("LUNES");
            Assert.Contains($"{T.groupCredits} $  ·  En orbite  ·  Quota", Texts);
            Assert.Contains("> 41 Experimentation  0$", Labels);
            Assert.Contains("220 Assurance  0$  Pluie", Labels);
            Assert.Contains("* 68 Artifice  1500$", Labels);
            Plugin.PanelShowHiddenMoons.Value = false;
            Click("LUNES");
            Assert.DoesNotContain(Labels, l => l.Contains("Artifice"));
            Click("56 Vow");
            Assert.Contains("The cost to route to 56 Vow is 0.", Screen);
            Assert.True(Orange("CONFIRMER"));
            Click("CONFIRMER");
            Assert.Same(round.levels[2], round.currentLevel);
            Assert.Contains("Routing autopilot to 56 Vow.", Screen);
            Assert.Contains("> 56 Vow  0$  Brouillard", Labels);
            Click("220 Assurance");
            Click("ANNULER");
            Assert.Contains("Cancelled order.", Screen);
            Assert.False(Orange("CONFIRMER"));
            Assert.Same(round.levels[2], round.currentLevel);
        }
        finally
        {
            Plugin.PanelShowHiddenMoons.Value = true;
            round.ChangeLevel(0);
            Quit();
        }
    }

    /// <summary>
    /// The quantity set with + or - before picking an item joins the order: from the default 1, one
    /// + gives 2 Shovel at 24 = 48, and + while the order waits sends it again with 3 for 72.
    /// </summary>
    [Fact]
    public void ShopTab()
    {
        int credits = T.groupCredits;
        var horn = StartOfRound.Instance.unlockablesList.unlockables[0];
        try
        {
            Open();
            Click("SHOP");
            Click("Objets");
            Assert.Contains("Shovel  24$  -20%", Labels);
            Assert.Contains("Flashlight  15$", Labels);
            Click("+");
            Click("Shovel");
            Assert.Contains("You have requested to order 2 Shovel. Total cost: 48.", Screen);
            Click("+");                                    // l'achat en attente est renvoyé avec 3
            Assert.Contains("You have requested to order 3 Shovel. Total cost: 72.", Screen);
            Assert.Contains("> buy shovel 3 : CONFIRMER pour valider", Texts);
            Click("ANNULER");
            Assert.Contains("Cancelled order.", Screen);
            Click("-");
            Click("-");
            Click("Shovel");
            Assert.Contains("You have requested to order 1 Shovel. Total cost: 24.", Screen);
            Click("ANNULER");
            Click("Déco");
            Assert.Equal("Cozy lights  140$", Labels.Single(l => l.EndsWith("$")));
            Click("Véhicules");
            // Credits are raised only after this, so the Cruiser order is refused here.
            Click("Cruiser  370$");
            Click("CONFIRMER");
            Assert.Contains("You could not afford this!", Screen);
            T.groupCredits = 1000;
            Click("Amélio.");
            Assert.Equal(new[] { "Loud horn  100$", "Signal translator  255$", "Welcome mat  40$" }, Labels.Where(l => l.EndsWith("$")));
            Click("Loud horn");
            Click("CONFIRMER");
            Assert.Equal(900, T.groupCredits);
            Assert.True(horn.hasBeenUnlockedByPlayer);
            Assert.DoesNotContain("Loud horn  100$", Labels);
        }
        finally
        {
            T.groupCredits = credits;
            horn.hasBeenUnlockedByPlayer = false;
            Quit();
        }
    }

    /// <summary>
    /// Codes are listed nearest first from the radar target, each with its type, whole meters and
    /// state; switching the target to the booster changes both distances and order.
    /// </summary>
    [Fact]
    public void CodesTab()
    {
        var spawned = new List<GameObject>();
        // Without a kind the object is a big door; otherwise the given component makes it a mine
        // or a turret.
        TerminalAccessibleObject Coded(string code, float z, Type kind = null)
        {
            var go = new GameObject("Code " + code);
            go.transform.position = new Vector3(0, 0, z);
            var o = go.AddComponent<TerminalAccessibleObject>();
            o.objectCode = code;
            o.isBigDoor = kind == null;
            if (kind != null) go.AddComponent(kind);
            spawned.Add(go);
            return o;
        }
        var door = Coded("a1", 5);
        var mine = Coded("c3", 3, typeof(Landmine));
        var turrets = new[] { Coded("b2", 10, typeof(Turret)), Coded("d4", 20, typeof(Turret)) };
        var map = StartOfRound.Instance.mapScreen;
        List<string> Codes() => Labels.Where(l => l.Contains(" m ")).ToList();
        try
        {
            Open();
            Click("CODES");
            Assert.Equal(new[] { "C3  Mine  3 m  armée", "A1  Porte  5 m  fermée", "B2  Tourelle  10 m  active", "D4  Tourelle  20 m  active" }, Codes());
            Click("Tourelles OFF");
            // Turrets are checked only after 0.7 s; switching them off leaves the mine armed.
            Engine.RunFor(0.7);
            Assert.All(turrets, x => Assert.False(x.GetComponent<Turret>().turretActive));
            Assert.True(mine.GetComponent<Landmine>().mineActivated);
            Click("Mines OFF");
            Assert.False(mine.GetComponent<Landmine>().mineActivated);
            Click("A1");
            Assert.True(door.isDoorOpen);
            Click("Près de Player  >>");                  // la cible radar passe au booster (3, 0, 6)
            Assert.Equal(1, map.targetTransformIndex);
            Engine.RunFor(0.4);
            Assert.Contains("Près de Radar 1  >>", Labels);
            // From (3, 0, 6): A1 at z 5 is sqrt(9+1) ≈ 3.2, C3 at z 3 is sqrt(9+9) ≈ 4.2, B2 at z
            // 10 is 5 and D4 at z 20 is sqrt(9+196) ≈ 14.3, shown as 3, 4, 5 and 14 m.
            Assert.Equal(new[] { "A1  Porte  3 m  ouverte", "C3  Mine  4 m  coupée", "B2  Tourelle  5 m  coupée", "D4  Tourelle  14 m  coupée" }, Codes());
        }
        finally
        {
            map.targetTransformIndex = 0;
            spawned.ForEach(Object.Destroy);
            Quit();
        }
    }

    /// <summary>
    /// Labels 9 to 12 are the follow, booster, ping and flash buttons, with the booster at radar
    /// index 1. Ping and flash each raise the booster's counters by one, and Cible suivante goes
    /// from index 1 back to 0.
    /// </summary>
    [Fact]
    public void RadarTab()
    {
        var map = StartOfRound.Instance.mapScreen;
        var booster = map.radarTargets[1].transform.GetComponent<RadarBoosterItem>();
        int pings = booster.pings, flashes = booster.flashes;
        try
        {
            Open();
            Click("RADAR");
            Assert.Equal(new[] { "> Suivre Player", "Booster Radar 1", "PING Radar 1", "FLASH Radar 1" }, Labels.Skip(9).Take(4));
            Click("Booster Radar 1");
            Assert.Equal(1, map.targetTransformIndex);
            Engine.RunFor(0.45);
            Assert.Contains("> Booster Radar 1", Labels);
            Click("PING Radar 1");
            Click("FLASH Radar 1");
            Assert.Equal((pings + 1, flashes + 1), (booster.pings, booster.flashes));
            Click("Cible suivante");
            Assert.Equal(0, map.targetTransformIndex);
            Assert.Contains("Switched the radar target.", Screen);
            Click("Carte sur l'écran");
            Assert.Contains("Viewing the radar map.", Screen);
        }
        finally
        {
            map.targetTransformIndex = 0;
            Quit();
        }
    }

    [Fact]
    public void MessagesTabAndPaging()
    {
        // Passing true finds the translator even while its object is inactive, which the tab reads
        // as not bought.
        var translator = Object.FindObjectOfType<SignalTranslator>(true);
        string messages = Plugin.PanelMessages.Value;
        try
        {
            Open();
            Click("MSG");
            Assert.Contains("Signal translator pas acheté (SHOP > Amélio.)", Texts);
            Assert.DoesNotContain("HELP", Labels);
            translator.gameObject.SetActive(true);          // acheté
            Click("MSG");
            Assert.Contains("BRING KEY", Labels);
            Assert.Contains("|1 / 2|", Texts);
            Click("HELP");
            Assert.Equal("HELP", translator.lastMessage);
            Assert.Contains("Transmitted message.", Screen);
            Click("page >>");
            Assert.Contains("|2 / 2|", Texts);
            Assert.Equal(new[] { "NO", "YES", "NICE", "LOL" }, Labels.Skip(7).Take(4));
            // A one-page set whose first entry is cut to ten characters, so "HELLO WORLD" is shown
            // and sent as "HELLO WORL".
            Plugin.PanelMessages.Value = "HELLO WORLD, ,OK";
            Click("MSG");
            Assert.DoesNotContain("/ 2|", Texts);
            Click("HELLO WORL");
            Assert.Equal("HELLO WORL", translator.lastMessage);
        }
        finally
        {
            Plugin.PanelMessages.Value = messages;
            translator.lastMessage = null;
            translator.gameObject.SetActive(false);
            Quit();
        }
    }

    [Fact]
    public void InfosTab()
    {
        // The list is copied because opening an entry clears its NEW mark in the terminal's list.
        var newEnemies = T.newlyScannedEnemyIDs.ToList();
        try
        {
            Open();
            Click("INFOS");
            Click("Bestiaire");
            // NEW marks an entry in newlyScannedEnemyIDs; opening Hoarding bug prints its entry
            // and drops the mark.
            Assert.Equal(new[] { "NEW Hoarding bug", "Snare flea" }, Labels.Skip(10).Take(2));
            Click("Hoarding bug");
            Assert.Contains("HOARDING BUG", Screen);
            Assert.Equal(new[] { "Hoarding bug", "Snare flea" }, Labels.Skip(10).Take(2));
            Click("Journaux");
            Assert.Equal(new[] { "First log", "NEW Smells here!" }, Labels.Skip(10).Take(2));
            Click("Commandes");
            Assert.Equal(new[] { "Ferraille restante (scan)", "Objets rangés (storage)", "Liste des lunes (texte)", "Magasin (texte)",
                "Autres commandes (other)", "Aide (help)", "Inventaire du vaisseau (trappe)", "Améliorations Lategame (lgu)" }, Labels.Skip(10).Take(8));
            // Each command button runs the named terminal command, and its output lands on the
            // screen.
            Click("Ferraille restante (scan)");
            Assert.Contains("There are 0 objects outside the ship", Screen);
            Click("Magasin (texte)");
            Assert.Contains("* Shovel // $24", Screen);
            Click("Aide (help)");
            Assert.Contains(">STORAGE", Screen);
        }
        finally
        {
            T.newlyScannedEnemyIDs.Clear();
            T.newlyScannedEnemyIDs.AddRange(newEnemies);
            Quit();
        }
    }

    /// <summary>
    /// In orbit the tab explains the steps and offers a free route to the Company. Once landed
    /// there, it shows four sell buttons, and Tout vendre queues the sell all command.
    /// </summary>
    [Fact]
    public void SellTab()
    {
        var round = StartOfRound.Instance;
        try
        {
            Open();
            Click("VENTE");
            Assert.Contains("1. Va à la Company  2. Tire le levier  3. Reviens ici", Texts);
            Click("Aller à la Company  0$");
            Assert.Contains("The cost to route to 71 Gordion is 0.", Screen);
            Click("ANNULER");
            // Level 3 with inShipPhase false and shipHasLanded true makes the ship count as landed
            // at Gordion for the tab.
            round.ChangeLevel(3);
            round.inShipPhase = false;
            round.shipHasLanded = true;
            Click("VENTE");
            Assert.Contains("71 Gordion (posé)", Texts);
            Assert.Equal(new[] { "Vendre juste le quota", "Tout vendre", "Quota depuis la trappe", "Tout vendre (trappe)" }, Labels.Skip(7).Take(4));
            Click("Tout vendre");
            Assert.Contains("> sell all", Texts);
        }
        finally
        {
            round.ChangeLevel(0);
            round.inShipPhase = true;
            round.shipHasLanded = false;
            Quit();
        }
    }

    /// <summary>
    /// Opening the Lategame Upgrades menu swaps the panel for a pad whose buttons move the menu
    /// cursor and change pages and levels.
    /// </summary>
    [Fact]
    public void ItapiPad()
    {
        int credits = T.groupCredits;
        T.groupCredits = 300;
        try
        {
            Open();
            Click("INFOS");
            Click("Commandes");
            Click("Améliorations Lategame (lgu)");
            Engine.RunFor(0.5);                              // le menu s'ouvre, le panneau passe au pavé
            Assert.Equal(new[] { "HAUT", "BAS", "<< Page", "Page >>", "MOINS -", "PLUS +", "VALIDER", "Retour", "Quitter le menu", "CONFIRMER", "ANNULER", "FERMER X" }, Labels);
            Assert.Contains("Lategame Upgrades  (page 1/2)\n\n> Bigger Lungs  [0]", Screen);
            Click("BAS");
            Click("PLUS +");
            Click("PLUS +");
            Click("PLUS +");
            Click("MOINS -");
            Assert.Contains("> Running Shoes  [2]", Screen);
            Click("VALIDER");
            // Three + then one - left 2 levels, which cost 300 - 100 = 200 credits, and the
            // pending count goes back to [0].
            Assert.Equal(100, T.groupCredits);
            Assert.Contains("> Running Shoes  [0]", Screen);
            Click("Page >>");
            Assert.Contains("(page 2/2)\n\n> Night Vision", Screen);
            Click("<< Page");
            Click("HAUT");
            Click("VALIDER");
            // VALIDER on Bigger Lungs with no count set opens its detail view; Retour goes back to
            // the list, and leaving the menu brings back the normal tabs.
            Assert.StartsWith("\nBigger Lungs\n\n> Level 1", Screen);
            Click("Retour");
            Assert.Contains("> Bigger Lungs  [0]", Screen);
            Click("Quitter le menu");
            Assert.Contains("LUNES", Labels);
            Assert.DoesNotContain("Lategame Upgrades", Screen);
        }
        finally { T.groupCredits = credits; Quit(); }
    }
}
