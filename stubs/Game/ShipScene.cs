// Stand-in for the game's ship scene ("SampleSceneRelay"): the objects loading it gives, with a small terminal catalogue.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>Host side: builds the ship scene, then raises sceneLoaded for "SampleSceneRelay".</summary>
public static class ShipScene
{
    static readonly (string Planet, string Scene, string Word, int Cost, LevelWeatherType Weather, bool Hidden)[] Moons =
    {
        ("41 Experimentation", "Level1Experimentation", "experimentation", 0, LevelWeatherType.None, false),
        ("220 Assurance", "Level2Assurance", "assurance", 0, LevelWeatherType.Rainy, false),
        ("56 Vow", "Level3Vow", "vow", 0, LevelWeatherType.Foggy, false),
        ("71 Gordion", "CompanyBuilding", "company", 0, LevelWeatherType.None, false),
        ("68 Artifice", "Level9Artifice", "artifice", 1500, LevelWeatherType.None, true),
    };
    /// <summary>Pct: percent of the price paid (100: no sale).</summary>
    static readonly (string Name, string Word, int Price, int Pct)[] Items =
    {
        ("Walkie-talkie", "walkie-talkie", 12, 100), ("Flashlight", "flashlight", 15, 100),
        ("Shovel", "shovel", 30, 80), ("Pro-flashlight", "pro-flashlight", 25, 100),
    };
    /// <summary>Decor: sold through its shop selection node; Week: in this week's decor selection.</summary>
    static readonly (string Name, string Word, int Price, bool Decor, bool Week, bool AlwaysInStock)[] Unlockables =
    {
        ("Loud horn", "loud", 100, false, false, false),
        ("Signal translator", "signal", 255, false, false, false),
        ("Cozy lights", "cozy", 140, true, true, false),
        ("Disco Ball", "disco", 150, true, false, false),
        ("Welcome mat", "welcome", 40, true, false, true),
    };
    static readonly string[] Creatures = { "Snare flea", "Bracken", "Hoarding bug" };
    static readonly string[] Logs = { "First log", "Smells here!", "Swing of things" };

    public static void Load()
    {
        var round = New<StartOfRound>("StartOfRound");
        New<TimeOfDay>("TimeOfDay");
        New<RoundManager>("RoundManager");
        var hud = New<HUDManager>("HUDManager");
        hud.spectatingPlayerText = New<TextMeshProUGUI>("SpectatingPlayerText", hud.transform, true);

        var player = New<PlayerControllerB>("Player");
        player.isPlayerControlled = true;
        player.grabDistance = 3.2f;
        player.gameplayCamera = New<Camera>("gameplayCamera", player.transform);
        player.gameplayCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
        player.cursorTip = New<TextMeshProUGUI>("CursorTip", hud.transform, true);
        New<GameNetworkManager>("GameNetworkManager").localPlayerController = player;
        round.activeCamera = player.gameplayCamera;

        round.levels = Moons.Select((m, i) =>
        {
            var l = So<SelectableLevel>(m.Planet);
            l.levelID = i; l.PlanetName = m.Planet; l.sceneName = m.Scene; l.currentWeather = m.Weather;
            return l;
        }).ToArray();
        round.currentLevel = round.levels[0];

        var map = round.mapScreen = New<ManualCameraRenderer>("MapScreen");
        map.cam = New<Camera>("MapCamera", map.transform);
        map.cam.targetTexture = new RenderTexture(256, 256, 24);
        map.headMountedCam = New<Camera>("HeadMountedCam", map.transform);
        map.headMountedCam.targetTexture = new RenderTexture(128, 96, 24);
        map.headMountedCamUI = New<RawImage>("HeadMountedCamUI", map.transform, true);
        map.headMountedCamUI.texture = map.headMountedCam.targetTexture;
        var booster = New<RadarBoosterItem>("RadarBooster");
        booster.itemProperties = So<Item>("Radar-booster");
        booster.itemProperties.itemName = "Radar-booster";
        booster.isInShipRoom = true;
        booster.transform.position = new Vector3(3, 0, 6);
        map.radarTargets.Add(new TransformAndName(player.transform, player.playerUsername));
        map.radarTargets.Add(new TransformAndName(booster.transform, "Radar 1", true));

        // Console -> trigger -> terminal: the console is the terminal's grandparent.
        var console = new GameObject("Terminal");
        console.transform.position = new Vector3(0, 0, 2);
        var trigger = New<InteractTrigger>("TerminalTrigger", console.transform);
        trigger.hoverTip = "Access terminal : [E]";
        trigger.gameObject.tag = "InteractTrigger";
        trigger.gameObject.layer = 9;
        trigger.transform.localPosition = new Vector3(0, 1.2f, 0);
        trigger.gameObject.AddComponent<BoxCollider>().size = new Vector3(1, 0.6f, 0.3f);
        var t = New<Terminal>("TerminalScript", trigger.transform);
        t.screenText = New<TMP_InputField>("ScreenText", t.transform, true);
        t.inputFieldText = New<TextMeshProUGUI>("InputText", t.transform, true);
        t.terminalAudio = t.gameObject.AddComponent<AudioSource>();
        // AudioClip.Create gives 2205 samples at 44100 Hz, 0.05 s each. No data is ever set, so
        // the clips stay silent, unlike the game's recorded key sounds.
        t.keyboardClips = new[] { AudioClip.Create("keyboard1", 2205, 1, 44100, false), AudioClip.Create("keyboard2", 2205, 1, 44100, false) };
        t.groupCredits = 60;
        t.moonsCatalogueList = round.levels.Where((l, i) => !Moons[i].Hidden).ToArray();
        t.buyableItemsList = Items.Select(x => { var it = So<Item>(x.Name); it.itemName = x.Name; it.creditsWorth = x.Price; return it; }).ToArray();
        t.itemSalesPercentages = Items.Select(x => x.Pct).ToArray();
        t.buyableVehicles = new[] { new BuyableVehicle { vehicleDisplayName = "Cruiser" } };

        var confirm = Word("confirm");
        var deny = Word("deny");
        var cancel = Node("Cancelled order.");
        var route = Word("route", true);
        var buy = Word("buy", true);
        var keywords = new List<TerminalKeyword> { confirm, deny, route, buy };
        var routeNouns = new List<CompatibleNoun>();
        var buyNouns = new List<CompatibleNoun>();
        // One asking node (confirm/deny) and one doing node per offer; both carry the offer's marks.
        TerminalNode Offer(List<CompatibleNoun> nouns, TerminalKeyword verb, string word, string ask, string done, int cost, Action<TerminalNode> mark)
        {
            var noun = Word(word);
            noun.defaultVerb = verb;
            keywords.Add(noun);
            TerminalNode a = Node(ask + "\n\nPlease CONFIRM or DENY."), b = Node(done);
            a.itemCost = b.itemCost = cost;
            mark(a); mark(b);
            a.isConfirmationNode = true;
            a.terminalOptions = new[] { new CompatibleNoun { noun = confirm, result = b }, new CompatibleNoun { noun = deny, result = cancel } };
            nouns.Add(new CompatibleNoun { noun = noun, result = a });
            return a;
        }
        for (int i = 0; i < Moons.Length; i++)
        {
            int id = i;
            var m = Moons[i];
            Offer(routeNouns, route, m.Word, $"The cost to route to {m.Planet} is [totalCost].", $"Routing autopilot to {m.Planet}.\nYour new balance is [playerCredits].",
                m.Cost, n => { n.buyRerouteToMoon = id; n.displayPlanetInfo = id; });
        }
        // The asking route node is marked -2; only the doing one names the level.
        foreach (var c in routeNouns) c.result.buyRerouteToMoon = -2;
        for (int i = 0; i < Items.Length; i++)
        {
            int id = i;
            Offer(buyNouns, buy, Items[i].Word, $"You have requested to order [variableAmount] {Items[i].Name}. Total cost: [totalCost].",
                $"Ordered [variableAmount] {Items[i].Name}. Your new balance is [playerCredits].", Items[i].Price, n => n.buyItemIndex = id);
        }
        round.unlockablesList = So<UnlockablesList>("UnlockablesList");
        for (int i = 0; i < Unlockables.Length; i++)
        {
            int id = i;
            var u = Unlockables[i];
            var a = Offer(buyNouns, buy, u.Word, $"You have requested to order the {u.Name}. Total cost: [totalCost].",
                $"Ordered the {u.Name}! Your new balance is [playerCredits].", u.Price, n => n.shipUnlockableID = id);
            var item = new UnlockableItem { unlockableName = u.Name, alwaysInStock = u.AlwaysInStock, shopSelectionNode = u.Decor ? a : null };
            if (u.Week) t.ShipDecorSelection.Add(a);
            round.unlockablesList.unlockables.Add(item);
        }
        var translator = New<SignalTranslator>("SignalTranslator");
        translator.gameObject.SetActive(false);
        round.unlockablesList.unlockables[1].shipObject = translator.gameObject;
        Offer(buyNouns, buy, "cruiser", "You have requested to order the Cruiser. Total cost: [totalCost].",
            "Ordered the Cruiser! Your new balance is [playerCredits].", 370, n => n.buyVehicleIndex = 0);
        route.compatibleNouns = routeNouns.ToArray();
        buy.compatibleNouns = buyNouns.ToArray();

        var view = Word("view", true);
        var monitor = Word("monitor");
        view.compatibleNouns = new[] { new CompatibleNoun { noun = monitor, result = Node("Viewing the radar map.") } };
        keywords.AddRange(new[] { view, monitor, Word("transmit", true), Word("scan") });
        var help = Node(">MOONS\n>STORE\n>BESTIARY\n>STORAGE\n>OTHER\n>SCAN");
        foreach (var (word, text) in new[]
        {
            ("moons", "MOONS\n" + string.Join("\n", Moons.Where(m => !m.Hidden).Select(m => $"* {m.Planet} [{m.Cost}]"))),
            ("store", "STORE\n" + string.Join("\n", Items.Select(x => $"* {x.Name} // ${x.Price * x.Pct / 100}"))),
            ("other", ">VIEW MONITOR\n>SWITCH\n>TRANSMIT [message]\n>SCAN"),
            ("storage", "Items in storage: none."),
            ("switch", "Switched the radar target."),
        })
            keywords.Add(Word(word, false, Node(text)));
        keywords.Add(Word("help", false, help));

        t.enemyFiles = Creatures.Select(c => { var n = Node(c.ToUpperInvariant() + "\n\nNotes on the creature."); n.creatureName = c; return n; }).ToList();
        // A new game's bestiary and logs start empty. These lines seed them so creatures 0 and 2
        // and logs 0 and 1 are unlocked, with creature 2 and log 1 still marked new.
        t.scannedEnemyIDs.AddRange(new[] { 0, 2 });
        t.newlyScannedEnemyIDs.Add(2);
        t.logEntryFiles = Logs.Select(c => { var n = Node(c.ToUpperInvariant() + "\n\nA crew member's log."); n.creatureName = c; return n; }).ToList();
        t.unlockedStoryLogs.AddRange(new[] { 0, 1 });
        t.newlyUnlockedStoryLogs.Add(1);
        t.terminalNodes = So<TerminalNodesList>("TerminalNodesList");
        t.terminalNodes.allKeywords = keywords.ToArray();
        t.screenText.text = "Welcome to the ship's terminal.\n" + help.displayText + "\n\n>";

        SceneManager.LoadScene("SampleSceneRelay");
    }

    static T New<T>(string name, Transform parent = null, bool ui = false) where T : Component
    {
        var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    static T So<T>(string name) where T : ScriptableObject
    {
        var so = ScriptableObject.CreateInstance<T>();
        so.name = name;
        return so;
    }

    static TerminalNode Node(string text)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text;
        return n;
    }

    static TerminalKeyword Word(string word, bool verb = false, TerminalNode result = null)
    {
        var k = So<TerminalKeyword>(word);
        k.word = word; k.isVerb = verb; k.specialKeywordResult = result;
        return k;
    }
}
