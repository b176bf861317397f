// Stand-in for the R2API mod library (not available here): language tokens into RoR2.Language, prefab clones that stay
// prefabs, content registration handed to the game's catalogs, the stat hook event that CharacterBody.RecalculateStats
// collects, the network-compatibility attribute and the net-message interfaces (messages travel through UNet's
// stand-in, which writes and reads them with NetworkWriter/NetworkReader).
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class LanguageAPI
    {
        public static void Add(string key, string value) { lock (Language.Strings) Language.Strings[key] = value; }
    }

    public static partial class PrefabAPI
    {
        static GameObject holder;
        // A copy of the prefab (or live object) that is itself a prefab: no Awake, never stepped; named exactly `name`.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder) holder = GameObject.CreatePrefab("PrefabAPI holder");
            var clone = UnityEngine.Object.Instantiate(g, holder.transform, false);
            clone.isPrefab = true; clone.transform.SetParent(null, false); clone.name = nameToSet;
            // Registering for the network gives the copy its own asset id (made from its name), as clients look prefabs up by it.
            if (registerNetwork && clone.GetComponent<NetworkIdentity>() is NetworkIdentity id && id)
            {
                var b = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(nameToSet));
                id.assetId = new NetworkHash128 { i0 = b[0], i1 = b[1], i2 = b[2], i3 = b[3], i4 = b[4], i5 = b[5], i6 = b[6], i7 = b[7], i8 = b[8], i9 = b[9], i10 = b[10], i11 = b[11], i12 = b[12], i13 = b[13], i14 = b[14], i15 = b[15] };
            }
            return clone;
        }
    }

    public static partial class ContentAddition
    {
        public static void AddGameMode(GameObject gameModePrefab, string description) => GameModeCatalog.AddGameMode(gameModePrefab, description);
        public static bool AddBody(GameObject bodyPrefab) { if (!bodyPrefab || !bodyPrefab.GetComponent<CharacterBody>()) return false; BodyCatalog.Register(bodyPrefab); return true; }
        public static bool AddItemDef(ItemDef itemDef) { if (!itemDef) return false; ItemCatalog.Register(itemDef); return true; }
        public static bool AddMaster(GameObject masterPrefab) { if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>()) return false; MasterCatalog.Register(masterPrefab); return true; }
    }

    public static partial class RecalculateStatsAPI
    {
        public partial class StatHookEventArgs { public float damageTotalMult = 1f; }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        public static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            if (GetStatCoefficients != null) foreach (StatHookEventHandler h in GetStatCoefficients.GetInvocationList())
                try { h(body, args); } catch (Exception e) { Console.WriteLine($"[Error  :RecalculateStatsAPI] {h.Method.DeclaringType}.{h.Method.Name}: {e}"); }
            return args;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public partial class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel; public VersionStrictness VersionStrictness;
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }
}

namespace R2API.Networking
{
    [Flags] public enum NetworkDestination : byte { Clients = 1, Server = 2 }
}

namespace R2API.Networking.Interfaces
{
    public partial interface ISerializableObject { void Serialize(NetworkWriter writer); void Deserialize(NetworkReader reader); }
    public partial interface INetMessage : ISerializableObject { void OnReceived(); }
}
