// Load, muted spam, session log, hitches, round markers, ghost items.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TrucTweaks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Most tests share the game booted by Host.Game; the two that need their own config or session
/// folder run a separate process through Host.Run.
/// </summary>
public class CoreTests
{
    [Fact]
    public void LoadWritesEveryEntryAndTheSummary()
    {
        string cfg = Host.Read(Path.Combine(Host.Game, "BepInEx", "config", "truc.tweaks.cfg"));
        // Every config entry of the loaded plugin must appear in the file with its section header
        // and a "key = " line.
        foreach (var entry in Chainloader.PluginInfos[TrucTweaks.Plugin.Guid].Instance.Config)
        {
            Assert.Contains($"[{entry.Key.Section}]", cfg);
            Assert.Contains($"{entry.Key.Key} = ", cfg);
        }
        Assert.Contains("[Info   :TrucTweaks] TrucTweaks 1.5.1 chargé (filtre=True, gels=True", Host.BepInExLog());
        Assert.Contains("[TrucTweaks] filtre actif", Host.PlayerLog);
        // The whole line "Targetable A" must be absent from Player.log, since it is muted by
        // default.
        Assert.DoesNotMatch(@"(?m)^Targetable A\r?$", Host.PlayerLog);
    }

    [Fact]
    public void SwitchesReadFromTheConfigFileDecideThePatches()
    {
        // A fresh folder and its own process, so these switches do not touch the shared game's
        // patches.
        string game = Directory.CreateTempSubdirectory("truc").FullName;
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "truc.tweaks.cfg"),
            "[Logs]\nMuteVanillaSpam = false\n\n[Hitches]\nEnabled = false\n");
        Host.Run(game, "lcvr");
        // With the filter off the vanilla line reaches Player.log.
        Assert.Matches(@"(?m)^Targetable A\r?$", Host.Read(Path.Combine(game, "Player.log")));
        Assert.Contains("chargé (filtre=False, gels=False, objets=True", Host.BepInExLog(game));
        // With hitch tracking off no EVT line is written.
        Assert.DoesNotMatch("(?m)^EVT", Host.SessionLog(game));
        Assert.Contains("MutedPrefixes = Targetable A;", Host.Read(Path.Combine(game, "BepInEx", "config", "truc.tweaks.cfg")));
    }

    [Fact]
    public void OnlyInfoMessagesStartingWithAPrefixAreMuted()
    {
        _ = Host.Game;
        // Read before logging, since earlier tests may already have muted messages.
        long muted = LogFilter.Muted;
        // Both info messages that begin with the test text are muted, through Debug.Log and
        // through the logger; the warning and the message with that text in the middle pass, so
        // the counter rises by 2.
        Debug.Log("Puma test muet");
        Debug.unityLogger.Log(LogType.Log, "Puma test muet avec contexte", null);
        Debug.LogWarning("Puma test avertissement");
        Debug.Log("Le Puma test au milieu");
        string log = Host.PlayerLog;
        Assert.DoesNotContain("Puma test muet", log);
        Assert.Contains("Puma test avertissement", log);
        Assert.Contains("Le Puma test au milieu", log);
        Assert.Equal(muted + 2, LogFilter.Muted);
    }

    [Fact]
    public void SessionLogKeepsTheFifteenNewestAndEndsWithFin()
    {
        string game = Directory.CreateTempSubdirectory("truc").FullName;
        string dir = Path.Combine(game, "BepInEx", "TrucTweaks");
        Directory.CreateDirectory(dir);
        // Twenty empty session files with dated names, whose sorted order is their time order.
        for (int i = 0; i < 20; i++)
            File.WriteAllText(Path.Combine(dir, $"session_2020-01-01_00-00-{i:00}.log"), "");
        Host.Run(game, "lcvr");
        var names = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToList();
        // Of 20 old files the 15 newest (-05 to -19) are kept, plus the new session, so 16; -00 to
        // -04 are deleted.
        Assert.Equal(16, names.Count);
        Assert.Equal("session_2020-01-01_00-00-05.log", names[0]);
        string log = Host.SessionLog(game);
        // The file may begin with a byte order mark, so it is trimmed first.
        Assert.StartsWith("# TrucTweaks 1.5.1", log.TrimStart('\uFEFF'));
        Assert.Matches(@"FIN  [\d:]+  gels 100-250 ms: \d+, 250-500 ms: \d+, 0,5-1 s: \d+, >1 s: \d+ \| messages coupés au total : \d+", log);
    }

    [Fact]
    public void HitchLinesNameTheLastEvent()
    {
        _ = Host.Game;
        // The additive load is logged as an event; a 160 ms sleep between two frames makes a frame
        // long enough for a GEL line, which must name that event and how long ago it happened.
        SceneManager.LoadScene("Essai", LoadSceneMode.Additive);
        Engine.Frame();
        Thread.Sleep(160);
        Engine.Frame();
        string log = Host.SessionLog();
        Assert.Contains("EVT", log);
        Assert.Contains("scène chargée : Essai (Additive)", log);
        Assert.Matches(@"GEL  [\d:.]+ +\d+ ms \| GC:(OUI|non) \| \d+ Mo \| scène chargée : Essai \(Additive\) \(il y a 0\.\d s\)", log);
        // Unloading is logged as its own event.
        SceneManager.UnloadSceneAsync("Essai");
        Assert.Contains("scène déchargée : Essai", Host.SessionLog());
    }

    [Fact]
    public void RoundMarkersNameTheMoon()
    {
        _ = Host.Game;
        var round = StartOfRound.Instance;
        try
        {
            round.StartGame();
            round.ShipHasLeft();
            string log = Host.SessionLog();
            Assert.Contains("levier tiré (départ vers la lune) : " + round.currentLevel.PlanetName, log);
            Assert.Contains("vaisseau parti (fin du round)", log);
        }
        finally { round.inShipPhase = true; round.shipHasLanded = false; }
    }

    [Fact]
    public void ConsumedItemsAreTracedAndGhostsHidden()
    {
        _ = Host.Game;
        var player = GameNetworkManager.Instance.localPlayerController;
        float delay = TrucTweaks.Plugin.GhostDelaySeconds.Value;
        // A 0.2 s delay, so each 0.4 s run below passes the point where a despawned item still
        // present is reported.
        TrucTweaks.Plugin.GhostDelaySeconds.Value = 0.2f;
        try
        {
            // A normal despawn: the host's confirmation RPC arrives and the key is logged as
            // destroyed normally.
            var key = Hold(player, "Clé normale");
            player.DespawnHeldObject();
            player.DespawnHeldObjectClientRpc();
            // No confirmation RPC follows, so after 0.2 s the key is reported as a ghost and its
            // renderer is disabled.
            var ghost = Hold(player, "Clé fantôme");
            player.DespawnHeldObject();
            Engine.RunFor(0.4);
            // With GhostFix off the ghost is still reported but its renderer stays enabled.
            TrucTweaks.Plugin.GhostFix.Value = false;
            var shown = Hold(player, "Clé visible");
            player.DespawnHeldObject();
            Engine.RunFor(0.4);
            string log = Host.SessionLog();
            Assert.Contains("confirmation de l'hôte reçue", log);
            Assert.Matches(@"Clé normale#-?\d+ détruit normalement", log);
            Assert.Matches(@"FANTÔME : Clé fantôme#-?\d+ existe encore 0[.,]2 s après, hors inventaire", log);
            Assert.Matches(@"FANTÔME : Clé visible#-?\d+ existe", log);
            Assert.False(ghost.GetComponent<MeshRenderer>().enabled);
            Assert.True(shown.GetComponent<MeshRenderer>().enabled);
            // Both ghost keys are left in the scene by the plugin, so the test removes them.
            UnityEngine.Object.Destroy(ghost.gameObject);
            UnityEngine.Object.Destroy(shown.gameObject);
        }
        finally
        {
            TrucTweaks.Plugin.GhostDelaySeconds.Value = delay;
            // Set back to true, not to a saved value.
            TrucTweaks.Plugin.GhostFix.Value = true;
        }
    }

    /// <summary>
    /// Puts a new item in the current slot and marks it held on both the server and local fields,
    /// so the despawn calls find a held item.
    /// </summary>
    static GrabbableObject Hold(PlayerControllerB player, string name)
    {
        var go = new GameObject(name);
        go.AddComponent<MeshRenderer>();
        var item = go.AddComponent<GrabbableObject>();
        item.itemProperties = new Item { itemName = name };
        item.isHeld = true;
        item.playerHeldBy = player;
        player.ItemSlots[player.currentItemSlot] = item;
        player.currentlyHeldObjectServer = item;
        player.currentlyHeldObject = item;
        player.isHoldingObject = true;
        return item;
    }
}
