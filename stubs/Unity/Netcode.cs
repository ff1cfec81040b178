// Stand-in for Unity Netcode for GameObjects on one host (this machine is server and local client) and for
// TextMeshPro's input field: written for this mod's stand-in host, not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public readonly NetworkSpawnManager SpawnManager = new NetworkSpawnManager();
        public bool IsServer = true;
        public ulong LocalClientId;

        void Awake() { Singleton = this; }
        void OnDestroy() { if (Singleton == this) Singleton = null; }
    }

    public class NetworkSpawnManager
    {
        internal ulong nextId = 1;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        uint GlobalObjectIdHash;
        public ulong NetworkObjectId, OwnerClientId;
        public bool IsSpawned, DestroyWithScene, AutoObjectParentSync = true;
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            var spawner = NetworkManager.Singleton.SpawnManager;
            // Spawning an already spawned object here takes a fresh id, leaves its old entry in
            // SpawnedObjects and ignores destroyWithScene, whereas Netcode for GameObjects throws
            // on a second spawn.
            NetworkObjectId = spawner.nextId++;
            spawner.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
        void OnDestroy() { if (IsSpawned) NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId); }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsOwner => NetworkObject != null ? NetworkObject.IsOwner : IsServer;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public virtual void OnDestroy() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour { }
}

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        public string text = "";
    }
}
