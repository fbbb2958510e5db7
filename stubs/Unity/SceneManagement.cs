// Stand-in for the Unity engine (UnityEngine.SceneManagement): scene loads and unloads are counted and
// announced through sceneLoaded / sceneUnloaded; no object is unloaded.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static readonly List<Scene> _loaded = new List<Scene>();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static int sceneCount => _loaded.Count;

        // Single mode unloads the scenes loaded before.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in _loaded.ToArray()) UnloadSceneAsync(s.name);
            var scene = new Scene { name = sceneName };
            _loaded.Add(scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            int i = _loaded.FindIndex(s => s.name == sceneName);
            if (i >= 0)
            {
                var scene = _loaded[i];
                _loaded.RemoveAt(i);
                sceneUnloaded?.Invoke(scene);
            }
            return new AsyncOperation();
        }
    }
}
