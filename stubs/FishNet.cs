/*
 * Stand-in for the FishNet network library: the live NetworkManager with its list of spawnable
 * prefabs, NetworkObject with its prefab id, and NetworkBehaviour's ownership flag, which the host
 * sets. No network is rebuilt: nothing is sent anywhere.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>The NetworkManager of the scene, or null when none is live.</summary>
        public static NetworkManager NetworkManager => UnityEngine.Object.FindObjectsOfType<NetworkManager>().FirstOrDefault();
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public PrefabObjects SpawnablePrefabs = new PrefabObjects();
    }
}

namespace FishNet.Managing.Object
{
    /// <summary>The prefabs a network can spawn; a prefab's id is its place in the list.</summary>
    public class PrefabObjects : UnityEngine.Object
    {
        public readonly List<NetworkObject> Prefabs = new List<NetworkObject>();

        public int GetObjectCount() => Prefabs.Count;

        public void AddObject(NetworkObject networkObject, bool checkForDuplicates = false)
        {
            if (checkForDuplicates && Prefabs.Contains(networkObject)) return;
            networkObject.PrefabId = (ushort)Prefabs.Count;
            Prefabs.Add(networkObject);
        }
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public ushort PrefabId { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Set by the host for the objects that the local client owns.</summary>
        public bool IsOwner { get; set; }
    }
}
