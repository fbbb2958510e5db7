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
            if (scene.name == "SampleSceneRelay") StartCoroutine(Initialize());
        };

        // As the round starts: a frame later, once every object of the ship is there.
        System.Collections.IEnumerator Initialize()
        {
            yield return null;
            Utilities.MonitorsHelper.InitializeMonitors();
        }
    }
}
