// Stand-in for the item side of the game's content (the game is not available here): the interactable and pickup
// prefabs the plug-in loads by asset key (lunar shop terminal, scrapper and its spawn card, broken drones, small chest,
// option pickup, command cube, the run info HUD panel), content packs, expansions, the artifacts the plug-in touches,
// and the network manager's start events (stand-in only: NetworkManagerSystem.StartHost / StartClient raise them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class DLC3Content
    {
        static DLC3Content() => ItemsContent.Boot();
        public static ExpansionDef DLC3;
    }

    // Buys an ally: the purchase is spent, the master (masterPrefab, else the catalog's masterName) spawns on the buyer's
    // team and the broken drone is removed.
    public partial class SummonMasterBehavior : NetworkBehaviour, IPurchaseListener
    {
        public GameObject masterPrefab;
        public string masterName;
        public void OnPurchased(Interactor activator)
        {
            GetComponent<PurchaseInteraction>()?.SetAvailable(false);
            if (!masterPrefab && !string.IsNullOrEmpty(masterName)) masterPrefab = MasterCatalog.FindMasterPrefab(masterName);
            var owner = activator && activator.GetComponent<CharacterBody>() is CharacterBody b && b ? b.master : null;
            if (masterPrefab && owner) OpenSummon(owner);
            // The stub always removes the broken drone after a purchase, while the game's
            // SummonMasterBehavior does so only when its destroyAfterSummoning field is set.
            NetworkServer.Destroy(gameObject);
        }
        public CharacterMaster OpenSummon(CharacterMaster owner)
        {
            var master = Instantiate(masterPrefab, transform.position, transform.rotation).GetComponent<CharacterMaster>();
            NetworkServer.Spawn(master.gameObject);
            master.teamIndex = owner.teamIndex; master.minionOwnership.SetOwner(owner);
            master.SpawnBody(transform.position, transform.rotation);
            return master;
        }
    }

    public static partial class ItemsContent
    {
        static string Key(string field) => typeof(ItemsContent).Assembly.GetTypes().Where(t => t.Namespace == "RoR2BepInExPack.GameAssetPathsBetter")
            .Select(t => t.GetField(field, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string).FirstOrDefault(k => !string.IsNullOrEmpty(k)) ?? field;
        static T Register<T>(string field, T asset) where T : UnityEngine.Object { Addressables.Register(Key(field), asset); return asset; }
        static GameObject Purchasable(string name, string nameToken, string title, string contextToken, string context, CostTypeIndex costType, int cost, params Type[] parts)
        {
            var go = GameObject.CreatePrefab(name, new[] { typeof(NetworkIdentity), typeof(PurchaseInteraction), typeof(HologramProjector) }.Concat(parts).ToArray());
            var purchase = go.GetComponent<PurchaseInteraction>();
            purchase.displayNameToken = nameToken; purchase.contextToken = contextToken; purchase.costType = costType; purchase.cost = cost;
            purchase.automaticallyScaleCostWithDifficulty = costType == CostTypeIndex.Money;
            Language.Strings.TryAdd(nameToken, title); Language.Strings.TryAdd(contextToken, context);
            return go;
        }

        // The item side's prefabs and assets, registered under the game's asset keys.
        static void BootContent()
        {
            DLC3Content.DLC3 = ScriptableObject.CreateInstance<ExpansionDef>();
            DLC3Content.DLC3.name = "DLC3"; DLC3Content.DLC3.nameToken = "DLC3_NAME";
            Language.Strings.TryAdd("DLC3_NAME", "Alloyed Collective");

            var lunarTable = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            lunarTable.name = "dtLunarChest"; lunarTable.tier1Weight = lunarTable.tier2Weight = lunarTable.tier3Weight = 0f; lunarTable.lunarItemWeight = 1f;
            var terminal = Purchasable("LunarShopTerminal", "LUNAR_TERMINAL_NAME", "Lunar Bud", "LUNAR_TERMINAL_CONTEXT", "Open Lunar Bud", CostTypeIndex.LunarCoin, 2, typeof(ShopTerminalBehavior));
            terminal.GetComponent<ShopTerminalBehavior>().dropTable = lunarTable;
            Register("LunarShopTerminal_prefab", terminal);

            var chestTable = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            chestTable.name = "dtChest1";
            var chest = Purchasable("Chest1", "CHEST1_NAME", "Chest", "CHEST1_CONTEXT", "Open chest", CostTypeIndex.Money, 25, typeof(ChestBehavior));
            chest.GetComponent<ChestBehavior>().dropTable = chestTable;
            Register("Chest1_prefab", chest);

            foreach (var (name, master, title, cost) in new[] { ("Drone1Broken", "Drone1Master", "Broken Gunner Drone", 40), ("Drone2Broken", "Drone2Master", "Broken Healing Drone", 40), ("MissileDroneBroken", "DroneMissileMaster", "Broken Missile Drone", 60) })
            {
                var drone = Purchasable(name, name.ToUpperInvariant() + "_NAME", title, "DRONE_CONTEXT", "Repair drone", CostTypeIndex.Money, cost, typeof(SummonMasterBehavior));
                drone.GetComponent<SummonMasterBehavior>().masterName = master;
                Register(name + "_prefab", drone);
            }

            var scrapper = GameObject.CreatePrefab("Scrapper", typeof(NetworkIdentity), typeof(EntityStateMachine), typeof(PickupPickerController), typeof(ScrapperController));
            var machine = scrapper.GetComponent<EntityStateMachine>();
            machine.customName = "Main"; machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Scrapper.Idle));
            scrapper.GetComponent<ScrapperController>().esm = machine;
            scrapper.GetComponent<PickupPickerController>().contextString = "SCRAPPER_CONTEXT";
            Language.Strings.TryAdd("SCRAPPER_CONTEXT", "Use Scrapper");
            var scrapperCard = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            scrapperCard.name = "iscScrapper"; scrapperCard.prefab = scrapper;
            Register("iscScrapper_asset", scrapperCard);

            var option = GameObject.CreatePrefab("OptionPickup", typeof(NetworkIdentity), typeof(PickupPickerController));
            option.GetComponent<PickupPickerController>().contextString = "OPTION_PICKUP_CONTEXT";
            Language.Strings.TryAdd("OPTION_PICKUP_CONTEXT", "Choose an item");
            Register("OptionPickup_prefab", option);
            Artifacts.CommandArtifactManager.commandCubePrefab = GameObject.CreatePrefab("CommandCube", typeof(NetworkIdentity), typeof(PickupPickerController));
            Artifacts.CommandArtifactManager.commandCubePrefab.GetComponent<PickupPickerController>().contextString = "OPTION_PICKUP_CONTEXT";

            Register("ClassicRunInfoHudPanel_prefab", GameObject.CreatePrefab("ClassicRunInfoHudPanel", typeof(RectTransform)));

            Artifacts.SacrificeArtifactManager.dropTable = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            GlobalEventManager.onCharacterDeathGlobal += report => Artifacts.SacrificeArtifactManager.OnServerCharacterDeath(report);
            Run.onRunStartGlobal += run => { foreach (var user in LocalUserManager.readOnlyLocalUsersList) UI.HUD.Create(user); };
            Run.onRunDestroyGlobal += run => UI.HUD.DestroyAll();
        }
    }
}

namespace RoR2.Artifacts
{
    public static partial class SacrificeArtifactManager
    {
        /// <summary>
        /// In this stub a plain flag gates the drop, and the death handler stays subscribed from
        /// boot on. In the game, the manager subscribes and unsubscribes its handler as the run's
        /// artifact is turned on and off.
        /// </summary>
        public static bool artifactEnabled;
        public static PickupDropTable dropTable;
        // With the artifact on, a killed monster may drop an item where it died.
        public static void OnServerCharacterDeath(DamageReport damageReport) => On.RoR2.Artifacts.SacrificeArtifactManager.Call_OnServerCharacterDeath(OnServerCharacterDeathNative, damageReport);
        static void OnServerCharacterDeathNative(DamageReport report)
        {
            if (!artifactEnabled || !NetworkServer.active || report == null || !report.victimBody || report.victimTeamIndex == TeamIndex.Player || !Run.instance) return;
            if (!Util.CheckRoll(Util.GetExpAdjustedDropChancePercent(5f, report.victim.gameObject))) return;
            PickupDropletController.CreatePickupDroplet(dropTable.GeneratePickup(Run.instance.treasureRng), report.victimBody.corePosition, Vector3.up * 20f, false);
        }
    }
    public static partial class CommandArtifactManager { public static GameObject commandCubePrefab; }
}

namespace RoR2.ContentManagement
{
    public partial class ContentPack
    {
        public string identifier = "";
        /// <summary>
        /// A plain list in this stub, whereas the game's ContentPack keeps body prefabs in a named
        /// asset collection.
        /// </summary>
        public List<GameObject> bodyPrefabs = new();
    }
    // Stand-in: the content bootstrap adds its packs here.
    public static partial class ContentManager { public static readonly List<ContentPack> allLoadedContentPacks = new(); }
}

namespace RoR2.ExpansionManagement
{
    public partial class ExpansionDef : ScriptableObject { public string nameToken, descriptionToken; }
    public partial class ExpansionRequirementComponent : MonoBehaviour { public ExpansionDef requiredExpansion; }
}

// The plug-in imports this namespace but names nothing in it.
namespace RoR2.Items { public static partial class ContagiousItemManager { } }

namespace RoR2.Networking
{
    public static partial class NetworkManagerSystem
    {
        public static event Action onStartServerGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;
        // Stand-in only: starts the listen server with its own local client and raises the start events.
        public static NetworkClient StartHost()
        {
            NetworkServer.Listen();
            var client = ClientScene.ConnectLocalServer();
            onStartServerGlobal?.Invoke();
            onStartClientGlobal?.Invoke(client);
            return client;
        }
        // Stand-in only: a client joined to the in-process server; raises the client start event for it.
        public static NetworkClient StartClient(string address = "remote")
        {
            var client = NetworkClient.ConnectInProcess(address);
            onStartClientGlobal?.Invoke(client);
            return client;
        }
    }
}
