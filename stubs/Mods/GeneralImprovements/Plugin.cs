// Stand-in for the GeneralImprovements mod: its BepInEx plug-in; it builds the monitors as the ship loads.
using BepInEx;
using UnityEngine.SceneManagement;

namespace GeneralImprovements
{
    [BepInPlugin("ShaosilGaming.GeneralImprovements", "GeneralImprovements", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (scene.name == "SampleSceneRelay") Utilities.MonitorsHelper.InitializeMonitors();
        };
    }
}
