// Spectator: fog and light on death, mobs on the left trigger (SpectateEnemy's [Enemies]
// filter), the right trigger, revive. Death and revive go through the game's player; the triggers
// are LCVR's methods, called as its input does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using LCVR.Managers;
using UnityEngine;
using Xunit;

public class SpectatorTests
{
    static SpectatingManager Mgr => UnityEngine.Object.FindObjectOfType<SpectatingManager>();
    static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;
    static string Label => HUDManager.Instance.spectatingPlayerText.text;
    static int Spc => Host.SessionLog().Split('\n').Count(l => l.StartsWith("SPC"));

    static void Call(string method, params object[] args) =>
        typeof(SpectatingManager).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(Mgr, args);

    static void Die() { Me.KillPlayer(Vector3.zero); Engine.Frame(); }
    static void Revive() { Me.isPlayerDead = false; Engine.Frame(); }

    /// <summary>A mob of that type at that place, facing +z; with a wall 1.25 m behind it when walled.</summary>
    static EnemyAI Mob(List<GameObject> made, string type, float x, bool dead = false, bool walled = false)
    {
        var go = new GameObject(type);
        made.Add(go);
        go.transform.position = new Vector3(x, 0, 40);
        var e = go.AddComponent<EnemyAI>();
        e.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        e.enemyType.enemyName = type;
        e.isEnemyDead = dead;
        RoundManager.Instance.SpawnedEnemies.Add(e);
        if (walled)
        {
            var wall = new GameObject("Wall") { layer = 8 };
            made.Add(wall);
            wall.transform.position = new Vector3(x, 1, 38.75f);
            wall.AddComponent<BoxCollider>().size = new Vector3(2, 2, 0.5f);
        }
        return e;
    }

    /// <summary>Runs the body in a world of its own objects, then revives and removes them.</summary>
    static void World(Action<List<GameObject>> body)
    {
        _ = Host.Game;
        var made = new List<GameObject>();
        var pos = Me.transform.position;
        try { body(made); }
        finally
        {
            if (Me.isPlayerDead) Revive();
            Me.transform.position = pos;
            RoundManager.Instance.SpawnedEnemies.RemoveAll(e => made.Contains(e.gameObject));
            foreach (var go in made) UnityEngine.Object.Destroy(go);
            Engine.Frame();
        }
    }

    [Fact]
    public void DeathClearsFogAndLightsTheLampOncePerDeath() => World(_ =>
    {
        var m = Mgr;
        int before = Spc;
        Die();
        Assert.False(m.FogEnabled);
        Assert.True(m.LightEnabled);
        Assert.Equal(before + 1, Spc);
        Assert.Contains("mort : brouillard coupé, lampe allumée", Host.SessionLog());

        // The lamp switched off by hand stays off when the death hook fires again.
        Call("ToggleLights", (object)null);
        Call("PlayerDeath");
        Assert.False(m.LightEnabled);
        Assert.Equal(before + 1, Spc);

        // After a revive the next death clears the view again.
        Revive();
        Assert.True(m.FogEnabled);
        Die();
        Assert.False(m.FogEnabled);
        Assert.True(m.LightEnabled);
        Assert.Equal(before + 2, Spc);
    });

    [Fact]
    public void LeftTriggerCyclesLivingMobsAndRightTriggerGivesPlayersBack() => World(made =>
    {
        var other = new GameObject("Other").AddComponent<PlayerControllerB>();
        made.Add(other.gameObject);
        other.isPlayerControlled = true;
        Mob(made, "Crawler", 100);
        Mob(made, "Jester", 110, dead: true);
        var blob = Mob(made, "Blob", 120, walled: true);
        var node = new GameObject("ScanNode").AddComponent<ScanNodeProperties>();
        node.headerText = "Hygrodere";
        node.transform.SetParent(blob.transform, false);

        // Alive: LCVR's own action (the view goes to the other player), no label.
        Call("OnSpectatePrevious");
        Assert.Same(other, Mgr.SpectatedPlayer);
        Assert.DoesNotContain("Mob", Label);

        Die();
        Assert.Same(other, Mgr.SpectatedPlayer);
        Call("OnSpectatePrevious");
        Assert.Null(Mgr.SpectatedPlayer);
        Assert.True(Vector3.Distance(new Vector3(100, 0.3f, 37.5f), Me.transform.position) < 1e-3f);
        Assert.Equal("Mob : Crawler  (1/2)", Label);
        // The wall behind the blob: the view goes above it.
        Call("OnSpectatePrevious");
        Assert.True(Vector3.Distance(new Vector3(120, 0.2f, 40), Me.transform.position) < 1e-3f);
        Assert.Equal("Mob : Hygrodere  (2/2)", Label);
        Call("OnSpectatePrevious");
        Assert.Equal("Mob : Crawler  (1/2)", Label);

        // Right trigger: label cleared, LCVR spectates the player again.
        Call("OnSpectateNext");
        Assert.Equal("", Label);
        Assert.Same(other, Mgr.SpectatedPlayer);

        // Spectating menu open: LCVR's own action, the view stays.
        var at = Me.transform.position;
        Call("StopSpectatingPlayer");
        VRSession.Instance.HUD.SpectatingMenu.IsOpen = true;
        try { Call("OnSpectatePrevious"); }
        finally { VRSession.Instance.HUD.SpectatingMenu.IsOpen = false; }
        Assert.Same(other, Mgr.SpectatedPlayer);
        Assert.Equal("", Label);
        Assert.True(Vector3.Distance(at, Me.transform.position) < 1e-3f);

        // Revive resets: the label goes, and the next death starts from the first mob.
        Call("OnSpectatePrevious");
        Call("OnSpectatePrevious");
        Assert.Equal("Mob : Crawler  (1/2)", Label);
        Revive();
        Assert.Equal("", Label);
        Die();
        Call("OnSpectatePrevious");
        Assert.Equal("Mob : Crawler  (1/2)", Label);
    });

    [Fact]
    public void EnemiesSetFalseInSpectateEnemyConfigAreSkipped() => World(made =>
    {
        var cfg = BepInEx.Bootstrap.Chainloader.PluginInfos["SpectateEnemy"].Instance.Config;
        var bug = cfg.First(kv => kv.Key.Section == "Enemies" && kv.Key.Key == "Hoarding bug").Value;
        Mob(made, "Hoarding bug", 100);
        Mob(made, "Crawler", 110, dead: true);
        bug.BoxedValue = false;
        try
        {
            Die();
            var at = Me.transform.position;
            Call("OnSpectatePrevious");
            Assert.Equal("Aucun mob à regarder", Label);
            Assert.True(Vector3.Distance(at, Me.transform.position) < 1e-3f);
            bug.BoxedValue = true;
            Call("OnSpectatePrevious");
            Assert.Equal("Mob : Hoarding bug  (1/1)", Label);
        }
        finally { bug.BoxedValue = true; }
    });
}
