// Stand-in for the InteractiveTerminalAPI mod: its BepInEx plug-in. On the ship it adds the
// registered commands to the terminal, and each frame it opens the menu of a command just typed.
using BepInEx;
using InteractiveTerminalAPI.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InteractiveTerminalAPI
{
    [BepInPlugin("WhiteSpike.InteractiveTerminalAPI", "InteractiveTerminalAPI", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == "SampleSceneRelay")
                    InteractiveTerminalManager.Attach(FindObjectOfType<Terminal>());
            };
        }

        void Update() => InteractiveTerminalManager.Watch();
    }
}
