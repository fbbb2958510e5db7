// Stand-in for the ShipInventoryUpdated mod: its BepInEx plug-in; it puts the storage hatch in the ship as it loads.
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ShipInventoryUpdated
{
    [BepInPlugin("org.lethalcompanymodding.shipinventoryupdated", "ShipInventoryUpdated", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (scene.name == "SampleSceneRelay") new GameObject("ShipInventory").AddComponent<Scripts.Inventory>();
        };
    }
}
