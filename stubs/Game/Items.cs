// Stand-in for the game's items: Item properties, GrabbableObject and the radar booster.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int creditsWorth;
    public bool isScrap;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, isHeld, isInShipRoom;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<MeshRenderer>()) r.enabled = enable;
    }
}

/// <summary>Radar booster: counts the pings and flashes the radar sends it.</summary>
public class RadarBoosterItem : GrabbableObject
{
    public int pings, flashes;
}
