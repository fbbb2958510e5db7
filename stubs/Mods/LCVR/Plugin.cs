// Stand-in for the LCVR mod: its BepInEx plug-in, which starts the VR session when the ship scene loads.
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LCVR
{
    [BepInPlugin("io.daxcess.lcvr", "LCVR", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == "SampleSceneRelay")
                    new GameObject("VR Session").AddComponent<Managers.VRSession>();
            };
        }
    }
}
