// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): the network manager singleton, network
// objects and network behaviours, holding their state only.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsHost { get; }
        private void Awake() => Singleton = this;
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        public void Spawn(bool destroyWithScene = false) => IsSpawned = true;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
    }
}
