// Stand-in for the game's round managers: StartOfRound, TimeOfDay, RoundManager, GameNetworkManager, levels and unlockables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string PlanetName, sceneName;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public TerminalNode shopSelectionNode;
    public bool alwaysInStock, hasBeenUnlockedByPlayer, alreadyUnlocked;
    /// <summary>Stand-in only: the unlockable's object in the ship, inactive until bought (null: none).</summary>
    public GameObject shipObject;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving;
    public ManualCameraRenderer mapScreen;
    public Camera activeCamera;
    /// <summary>Layers Default, Room and Colliders.</summary>
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;
    public UnlockablesList unlockablesList;

    void Awake() { Instance = this; }

    public void ChangeLevel(int levelID) { currentLevelID = levelID; currentLevel = levels[levelID]; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame() { inShipPhase = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void openingDoorsSequence() { shipHasLanded = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { shipIsLeaving = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft() { shipHasLanded = false; shipIsLeaving = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGame() { inShipPhase = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PassTimeToNextDay() { TimeOfDay.Instance.daysUntilDeadline--; }

    /// <summary>Fired: the quota starts over and bought unlockables are lost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        // profitQuota keeps its value in this stub, while the game's ResetShip also sets the quota
        // back to its starting amount.
        TimeOfDay.Instance.quotaFulfilled = 0;
        TimeOfDay.Instance.daysUntilDeadline = 3;
        foreach (var u in unlockablesList.unlockables)
        {
            u.hasBeenUnlockedByPlayer = false;
            if (u.shipObject != null) u.shipObject.SetActive(false);
        }
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public int quotaFulfilled, profitQuota = 130, daysUntilDeadline = 3;
    void Awake() { Instance = this; }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public bool dungeonCompletedGenerating;
    static readonly System.Random Rng = new System.Random();

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingLevel() { dungeonCompletedGenerating = true; }

    /// <summary>Removes the items left outside the ship (all of them with despawnAllItems).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if (despawnAllItems || !g.isInShipRoom) Destroy(g.gameObject);
        dungeonCompletedGenerating = false;
    }

    /// <summary>Plays one of the clips (a random one when randomize) on the source; returns its index, -1 for none.</summary>
    public static int PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, bool randomize = true, float oneShotVolume = 1f, int audibleNoiseID = 0, int maxDistance = 0)
    {
        // audibleNoiseID and maxDistance are ignored in this stub, which only plays the clip; the
        // game's version also lets enemies hear the sound.
        if (audioSource == null || clipsArray == null || clipsArray.Length == 0) return -1;
        int i = randomize ? Rng.Next(clipsArray.Length) : 0;
        audioSource.PlayOneShot(clipsArray[i], oneShotVolume);
        return i;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    void Awake() { Instance = this; }
}
