// Mirage's voices go quiet on this client while a mob chases you, stands in plain sight
// or is part of a crowd; each phrase decides again.
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Voice = Mirage.Unity.MimicVoice.MimicVoice;

/// <summary>
/// xUnit makes a new instance for each test, so _spawned holds only that test's objects; the
/// constructor boots the shared game.
/// </summary>
public class MirageTests
{
    readonly List<GameObject> _spawned = new();
    static float R => TrucTweaks.Plugin.MirageQuietDistance.Value;
    /// <summary>
    /// Mobs are placed straight back from the eye along -z.
    /// </summary>
    static readonly Vector3 Dir = Vector3.back;

    public MirageTests() => _ = Host.Game;

    /// <summary>
    /// The active camera's position, or the local player's gameplay camera when none is active.
    /// </summary>
    static Vector3 Eye
    {
        get
        {
            var cam = StartOfRound.Instance.activeCamera;
            return (cam != null ? cam : GameNetworkManager.Instance.localPlayerController.gameplayCamera).transform.position;
        }
    }

    /// <summary>A mob with Mirage's voice, its eye at eye height, d metres away (side metres aside).</summary>
    AudioSource Spawn(string name, float d, bool chasing = false, bool dead = false, float side = 0)
    {
        var go = new GameObject(name);
        _spawned.Add(go);
        // The object sits one metre below the eye so that the mob's eye is at eye height; side
        // moves it along +x.
        go.transform.position = Eye + Dir * d + Vector3.right * side - Vector3.up;
        var e = go.AddComponent<EnemyAI>();
        e.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        e.enemyType.enemyName = name;
        e.isEnemyDead = dead;
        if (chasing) { e.targetPlayer = GameNetworkManager.Instance.localPlayerController; e.movingTowardsTargetPlayer = true; }
        // Registered among the spawned enemies, where Clear removes it again.
        RoundManager.Instance.SpawnedEnemies.Add(e);
        // The returned AudioSource is the one whose mute the test checks.
        return go.AddComponent<Voice>().audioStream.AudioSource;
    }

    /// <summary>A wall across the way, d metres away, on the Room layer.</summary>
    void Wall(float d)
    {
        var go = new GameObject("Mur") { layer = 8 };
        _spawned.Add(go);
        go.transform.position = Eye + Dir * d;
        go.AddComponent<BoxCollider>().size = new Vector3(20, 20, 0.2f);
    }

    /// <summary>Mirage un-mutes on every tick: each source must still be as expected after it.</summary>
    static void Ticks(bool muted, params AudioSource[] sources)
    {
        // Five frames, checking every source after each one, since a single frame could pass
        // before Mirage resets mute.
        for (int i = 0; i < 5; i++)
        {
            Engine.Frame();
            foreach (var s in sources) Assert.Equal(muted, s.mute);
        }
    }

    /// <summary>
    /// Waits one voice interval plus 0.2 s so that a new phrase starts and the decision is made
    /// again.
    /// </summary>
    static void NextPhrase() => Engine.RunFor(Voice.Interval + 0.2);

    void Clear()
    {
        foreach (var go in _spawned)
        {
            RoundManager.Instance.SpawnedEnemies.Remove(go.GetComponent<EnemyAI>());
            Object.Destroy(go);
        }
        Engine.Frame();
    }

    [Fact]
    public void ChasingMobQuietWithinTwiceTheDistanceUnlessDead()
    {
        try
        {
            // At 1.5 R a chaser is within 2 R and goes quiet; one at 2.5 R is beyond it, and a
            // dead one at 1.5 R is not muted either.
            var chaser = Spawn("Chasseur", 1.5f * R, chasing: true);
            var far = Spawn("Lointain", 2.5f * R, chasing: true);
            var dead = Spawn("Cadavre", 1.5f * R, chasing: true, dead: true);
            Ticks(true, chaser);
            Ticks(false, far, dead);
            string log = Host.SessionLog();
            Assert.Contains("Chasseur muet (te poursuit", log);
            Assert.DoesNotContain("Cadavre muet", log);

            // Once it stops moving toward the player, the next phrase un-mutes it.
            chaser.GetComponent<EnemyAI>().movingTowardsTargetPlayer = false;
            NextPhrase();
            Ticks(false, chaser);
        }
        finally { Clear(); }
    }

    [Fact]
    public void MobInPlainSightQuietUntilAWallHidesIt()
    {
        try
        {
            var seen = Spawn("Visible", 0.5f * R);
            // At 1.5 R and 1 m aside this mob is not in plain sight range, so it stays audible.
            var beyond = Spawn("Au-delà", 1.5f * R, side: 1);
            Ticks(true, seen);
            Ticks(false, beyond);
            Assert.Contains("Visible muet (à découvert", Host.SessionLog());

            // A wall at 0.25 R stands between the eye and the mob at 0.5 R.
            Wall(0.25f * R);
            NextPhrase();
            Ticks(false, seen);
        }
        finally { Clear(); }
    }

    [Fact]
    public void CrowdOfVoicedMobsQuietUnlessTheRuleIsOff()
    {
        int crowd = TrucTweaks.Plugin.MirageQuietCrowd.Value;
        try
        {
            TrucTweaks.Plugin.MirageQuietCrowd.Value = 3;
            // The wall hides the three mobs at 0.5 R, so only the crowd rule can mute them.
            Wall(0.25f * R);
            var mobs = new[] { Spawn("Foule", 0.5f * R, side: -1), Spawn("Foule", 0.5f * R), Spawn("Foule", 0.5f * R, side: 1) };
            Ticks(true, mobs);
            Assert.Contains("Foule muet (3 mobs autour)", Host.SessionLog());

            // A crowd size of 0 turns the rule off, and the next phrase un-mutes all three.
            TrucTweaks.Plugin.MirageQuietCrowd.Value = 0;
            NextPhrase();
            Ticks(false, mobs);
        }
        finally { TrucTweaks.Plugin.MirageQuietCrowd.Value = crowd; Clear(); }
    }
}
