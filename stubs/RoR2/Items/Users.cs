// Stand-in for the game's users and players (the game is not available here): network users with ids, names and lunar
// coins, local users with a profile (its file name keys per-profile saves), and the player component of a master.
// Stand-in only: NetworkUser.Create and LocalUserManager.AddUser make them (the lobby and the run start call these).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial struct NetworkUserId : IEquatable<NetworkUserId>
    {
        public ulong value;
        public byte subId;
        public NetworkUserId(ulong value, byte subId) { this.value = value; this.subId = subId; }
        public bool Equals(NetworkUserId other) => value == other.value && subId == other.subId;
        public override bool Equals(object obj) => obj is NetworkUserId o && Equals(o);
        public override int GetHashCode() => value.GetHashCode() ^ subId;
        public override string ToString() => value + ":" + subId;
    }

    public partial class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instancesList = new();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();
        static ulong nextId = 76561190000000001UL;
        public NetworkUserId id;
        public string userName = "";
        public LocalUser localUser;
        public bool isParticipating = true;
        public uint lunarCoins;
        public CharacterMaster master => PlayerCharacterMasterController.instances.FirstOrDefault(p => p && p.networkUser == this)?.master;

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        public void DeductLunarCoins(uint count) => lunarCoins -= Math.Min(lunarCoins, count);
        public static bool AllParticipatingNetworkUsersReady() =>
            instancesList.All(u => !u || !u.isParticipating || u.connectionToClient == null || u.connectionToClient.isReady);

        // Stand-in only: a spawned user that stays across scenes; a local one is bound to that LocalUser.
        public static NetworkUser Create(string userName, LocalUser local = null, NetworkConnection connection = null)
        {
            var go = new GameObject("NetworkUser", typeof(NetworkIdentity));
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.GetComponent<NetworkIdentity>().connectionToClient = connection;
            var user = go.AddComponent<NetworkUser>();
            user.userName = userName; user.id = new NetworkUserId(nextId++, 0); user.localUser = local;
            if (local != null) local.currentNetworkUser = user;
            NetworkServer.Spawn(go);
            return user;
        }
    }

    public partial class UserProfile { public string name = "", fileName = ""; }

    public partial class LocalUser
    {
        public int id;
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public MPEventSystem eventSystem;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
    }

    public static partial class LocalUserManager
    {
        static readonly List<LocalUser> users = new();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;
        // Stand-in only: signs a profile in as a local user (with its own UI event system).
        public static LocalUser AddUser(string profileName)
        {
            var user = new LocalUser { id = users.Count + 1, userProfile = new UserProfile { name = profileName, fileName = profileName } };
            var events = new GameObject("MPEventSystem " + user.id, typeof(MPEventSystem));
            UnityEngine.Object.DontDestroyOnLoad(events);
            user.eventSystem = events.GetComponent<MPEventSystem>(); user.eventSystem.localUser = user;
            users.Add(user);
            return user;
        }
        public static void RemoveAll() => users.Clear();
    }

    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public bool isConnected => networkUser;
        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);
    }
}
