/*
 * Runs the between-round gauntlet merchant area: 25 fixed slots around the battlefield origin,
 * each a networked clone of a native terminal, broken drone or scrapper prefab marked with
 * GauntletShopTag. Register prepares prefabs and text, and Install hooks purchase,
 * interactability, affordability, pickers and scrap payment so that tagged objects follow shop
 * rules while untagged ones fall through to native code. On the server, Open resets the round's
 * plan and builds stock through Restock, which Tick keeps retrying until every slot exists. Tick
 * also tallies Ready brazier votes and, once GauntletShopPlan reports a start and the gates hold,
 * clears the wave and begins the next round. Per-player purchase limits live in the plan, are
 * mirrored to clients as bitmasks in FortressState, and sold terminals re-arm so every player buys
 * from the same offers.
 */
using BepInEx.Logging;
using BepInEx.Configuration;
using RoR2.Orbs;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;
using MonoMod.RuntimeDetour;
using R2API;
using HG;

namespace BazaarGauntlet
{
    /// <summary>Interactive awaiting-exit merchants: a small terminal loot sale, scrap trades, and a native scrapper.</summary>
    internal sealed class GauntletShop : MonoBehaviour
    {
        private static GameObject terminalPrefab;
        private static GameObject scrapperPrefab;
        /// <summary>
        /// Broken drone clones for slots 18 to 20, filled by Register in the same order as
        /// droneKeys.
        /// </summary>
        private static readonly GameObject[] dronePrefabs = new GameObject[3];
        private static readonly string[] droneKeys = { "Drone1Broken_prefab", "Drone2Broken_prefab", "MissileDroneBroken_prefab" };
        private static Hook scrapCostHook;
        private GauntletController owner;
        /// <summary>
        /// Live spawned shop objects owned by this shop; entries may be destroyed Unity objects, so
        /// every query checks them for null first.
        /// </summary>
        private readonly List<GameObject> stock = new List<GameObject>();
        /// <summary>
        /// Costs of the six money item terminals, equipment terminals and drones, recorded as
        /// Create spawns them and consumed by ClearReward.
        /// </summary>
        private readonly List<int> prices = new List<int>();
        private readonly List<int> equipmentPrices = new List<int>();
        private readonly List<int> dronePrices = new List<int>();
        private readonly GauntletShopPlan plan = new GauntletShopPlan();
        /// <summary>
        /// Per-master unscaled time before which another Ready toggle from that master is ignored.
        /// </summary>
        private readonly Dictionary<uint, float> nextVote = new Dictionary<uint, float>();
        private bool opened, complete;
        /// <summary>
        /// Unscaled times gating the next Restock attempt and the next round start attempt, each
        /// set 3 seconds ahead when an attempt begins.
        /// </summary>
        private float retryAt, nextStartAttempt;
        /// <summary>
        /// Small chest cost, sampled once per Open when stock is empty, used as the base for item
        /// terminal prices.
        /// </summary>
        private int smallChestPrice;
        /// <summary>
        /// Bumped on every Open; pending Rearm coroutines carry the value they started with and
        /// stop if it has changed.
        /// </summary>
        private long generation;
        /// <summary>
        /// Slot layout: 0 to 5 money items, 6 to 11 lunar items, 12 to 17 equipment, 18 to 20
        /// drones, then these four fixed slots.
        /// </summary>
        internal const int GreenTrade = 21, RedTrade = 22, Scrapper = 23, Ready = 24;
        private void Awake() => owner = GetComponent<GauntletController>();
        /// <summary>
        /// Slot offsets come from GauntletShopPlan and are relative to the battlefield origin, so
        /// the shop moves with it.
        /// </summary>
        internal static Vector3 Position(int slot)
        {
            (float x, float y, float z) = GauntletShopPlan.Position(slot);
            return FortressBattlefield.Origin + new Vector3(x, y, z);
        }
        /// <summary>
        /// Matches a position to a slot when it lies within one unit, since the squared distance
        /// must be under 1; for example a point 0.5 units from slot 3 gives 0.25 and returns 3, and
        /// no match gives -1.
        /// </summary>
        internal static int SlotAt(Vector3 position)
        {
            for (int slot = 0; slot <= Ready; slot++)
                if ((Position(slot) - position).sqrMagnitude < 1f) return slot;
            return -1;
        }
        /// <summary>
        /// Must run before Install and any Create, since Create instantiates these prefabs; a
        /// missing native asset throws rather than leaving a null prefab.
        /// </summary>
        internal static void Register()
        {
            LanguageAPI.Add("GAUNTLET_SHOP_READY", "Ready brazier");
            LanguageAPI.Add("GAUNTLET_SHOP_READY_CONTEXT", "Toggle ready for the next round");
            LanguageAPI.Add("GAUNTLET_SHOP_GREEN", "Green scrap exchange");
            LanguageAPI.Add("GAUNTLET_SHOP_RED", "Red scrap exchange");
            LanguageAPI.Add("GAUNTLET_SHOP_GREEN_CONTEXT", "Trade for this green item");
            LanguageAPI.Add("GAUNTLET_SHOP_RED_CONTEXT", "Trade for this red item");
            terminalPrefab = Clone("LunarShopTerminal_prefab", "ArenaGauntletMerchantTerminal");
            InteractableSpawnCard scrapper = FortressAssets.Load<InteractableSpawnCard>("iscScrapper_asset");
            if (!scrapper || !scrapper.prefab) throw new InvalidOperationException("Native scrapper prefab unavailable.");
            scrapperPrefab = PrefabAPI.InstantiateClone(scrapper.prefab, "ArenaGauntletMerchantScrapper", true);
            scrapperPrefab.AddComponent<GauntletShopTag>();
            for (int i = 0; i < dronePrefabs.Length; i++) dronePrefabs[i] = Clone(droneKeys[i], "ArenaGauntletMerchantDrone" + i);
        }
        /// <summary>
        /// Every clone gets a GauntletShopTag, which is how all the hooks below tell shop objects
        /// from native ones.
        /// </summary>
        private static GameObject Clone(string key, string name)
        {
            GameObject prefab = FortressAssets.Load<GameObject>(key);
            if (!prefab) throw new InvalidOperationException("Native merchant prefab unavailable: " + key);
            GameObject clone = PrefabAPI.InstantiateClone(prefab, name, true);
            clone.AddComponent<GauntletShopTag>();
            return clone;
        }
        /// <summary>
        /// Every hook checks for GauntletShopTag and defers to the original for other objects, so
        /// native interactables keep their behaviour.
        /// </summary>
        internal static void Install()
        {
            GauntletShopLoot.Install();
            GauntletShopPresentation.Install();
            On.RoR2.PurchaseInteraction.OnInteractionBegin += Purchase;
            On.RoR2.PurchaseInteraction.GetInteractability += Interactability;
            On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor += Affordable;
            On.RoR2.ShopTerminalBehavior.SetHasBeenPurchased += RefreshTerminal;
            On.RoR2.PickupPickerController.OnInteractionBegin += OpenPicker;
            On.RoR2.PickupPickerController.HandlePickupSelected += Choose;
            // PayCost is hooked by reflection on its two-argument overload, so the trade slots can
            // take scrap in place of the native item cost payment.
            scrapCostHook = new Hook(typeof(CostTypeDef).GetMethod("PayCost", new[] { typeof(CostTypeDef.PayCostContext), typeof(CostTypeDef.PayCostResults) }), (PayHook)PayScrap);
        }
        private delegate void PayOriginal(CostTypeDef definition, CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults result);
        private delegate void PayHook(PayOriginal original, CostTypeDef definition, CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults result);
        /// <summary>
        /// For the two trade slots the original payment is skipped entirely: exactly one permanent
        /// scrap of the matching tier is removed, with temporary and rented copies excluded, and
        /// the removal is reported through result. If the transform fails, nothing is taken and
        /// nothing is recorded.
        /// </summary>
        private static void PayScrap(PayOriginal original, CostTypeDef definition, CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults result)
        {
            GauntletShopTag tag = context.purchasedObject ? context.purchasedObject.GetComponent<GauntletShopTag>() : null;
            if (!tag || tag.Slot != GreenTrade && tag.Slot != RedTrade) { original(definition, context, result); return; }
            Inventory.ItemTransformation test = new Inventory.ItemTransformation
            {
                originalItemIndex = ScrapFor(tag.Slot), newItemIndex = ItemIndex.None,
                minToTransform = 1, maxToTransform = 1, forbidTempItems = true, forbidRentItems = true,
                transformationType = ItemTransformationTypeIndex.None
            };
            if (test.TryTransform(context.activatorInventory, out Inventory.ItemTransformation.TryTransformResult transformed))
                result.AddTakenItemsFromTransformation(ref transformed);
        }
        private static ItemIndex ScrapFor(int slot) => slot == GreenTrade ? RoR2Content.Items.ScrapGreen.itemIndex : RoR2Content.Items.ScrapRed.itemIndex;
        /// <summary>
        /// Native purchase state changes do not refresh a tagged terminal's display on their own,
        /// so the private refresh is called afterwards; Rearm depends on this when it clears the
        /// purchased flag.
        /// </summary>
        private static void RefreshTerminal(On.RoR2.ShopTerminalBehavior.orig_SetHasBeenPurchased original, ShopTerminalBehavior terminal, bool purchased)
        {
            original(terminal, purchased);
            if (terminal.GetComponent<GauntletShopTag>()) NativeAccess.Call(terminal, "UpdatePickupDisplayAndAnimations");
        }
        /// <summary>
        /// Counts only permanent scrap, matching PayScrap, which forbids temporary and rented
        /// items; a missing actor, body or inventory, a disabled inventory or a disabled item all
        /// yield false.
        /// </summary>
        private static bool HasScrap(int slot, Interactor actor)
        {
            Inventory inventory = actor ? actor.GetComponent<CharacterBody>()?.inventory : null;
            ItemIndex item = ScrapFor(slot);
            return inventory && !inventory.inventoryDisabled && !inventory.IsItemDisabled(item) && inventory.GetItemCountPermanent(item) > 0;
        }
        /// <summary>
        /// Server-only early setup that spawns just the Ready brazier, and only when nothing is
        /// stocked yet; it is not available until Open sets opened.
        /// </summary>
        internal void Prepare()
        {
            if (!NetworkServer.active || !owner || owner.ShuttingDown) return;
            if (stock.Count == 0) Create(Ready);
        }
        /// <summary>
        /// Order matters: old stock and plan are cleared first, and generation is bumped so
        /// coroutines from the previous round cannot re-arm new terminals.
        /// </summary>
        internal void Open()
        {
            if (!NetworkServer.active) return;
            DestroyStock();
            plan.Reset();
            nextVote.Clear();
            prices.Clear();
            equipmentPrices.Clear();
            dronePrices.Clear();
            generation++;
            // Runs while stock is empty, so clients receive cleared purchase masks before any new
            // offers exist.
            SyncPurchases();
            opened = true;
            complete = false;
            // Zeroing retryAt lets the Restock below run immediately instead of waiting out a
            // previous retry window.
            retryAt = 0f;
            Restock();
        }
        /// <summary>
        /// Spawns whatever slots are missing, at most once every 3 seconds, until all 25 exist. A
        /// Create failure stops this attempt, leaves complete false and is logged, so Tick retries
        /// later while already spawned slots are kept.
        /// </summary>
        private void Restock()
        {
            if (complete || Time.unscaledTime < retryAt) return;
            retryAt = Time.unscaledTime + 3f;
            if (stock.Count == 0) smallChestPrice = GauntletMerchantPrices.SmallChest(owner.Run);
            try
            {
                for (int slot = 0; slot <= Ready; slot++)
                    if (!stock.Any(go => go && go.GetComponent<GauntletShopTag>().Slot == slot)) Create(slot);
                // Complete only when every slot 0 to 24 has a live object, so a destroyed entry
                // reopens restocking.
                complete = Enumerable.Range(0, Ready + 1).All(slot => stock.Any(go => go && go.GetComponent<GauntletShopTag>().Slot == slot));
            }
            catch (Exception exception) { GauntletPlugin.Log.LogWarning("Merchant setup will retry: " + exception); }
        }
        /// <summary>
        /// Spawns one slot's object and configures its terminal, cost and labels before
        /// NetworkServer.Spawn, so clients receive the final values; any failure destroys the clone
        /// and rethrows to Restock.
        /// </summary>
        private void Create(int slot)
        {
            // Slots 18, 19 and 20 map to dronePrefabs indices 0, 1 and 2.
            bool drone = slot >= 18 && slot < GreenTrade;
            GameObject prefab = slot == Scrapper ? scrapperPrefab : drone ? dronePrefabs[slot - 18] : terminalPrefab;
            GameObject clone = Instantiate(prefab, Position(slot), Quaternion.identity);
            try
            {
                GauntletShopTag tag = clone.GetComponent<GauntletShopTag>();
                ShopTerminalBehavior terminal = clone.GetComponent<ShopTerminalBehavior>();
                PurchaseInteraction purchase = clone.GetComponent<PurchaseInteraction>();
                if (terminal)
                {
                    // Native pickup generation is turned off so the terminal shows only the offer
                    // rolled here.
                    terminal.selfGeneratePickup = false;
                    terminal.dropTable = null;
                    UniquePickup pickup = slot == Ready ? UniquePickup.none : Roll(slot);
                    // Every slot but Ready must receive a valid offer, otherwise the clone is
                    // discarded and the slot retried.
                    if (slot != Ready && !pickup.isValid) throw new InvalidOperationException("No eligible stock for merchant slot " + slot);
                    tag.Offer = pickup;
                    terminal.SetPickup(pickup, false);
                    terminal.dropAmount = 1;
                }
                if (purchase)
                {
                    purchase.automaticallyScaleCostWithDifficulty = false;
                    if (!drone)
                    {
                        // Lunar slots cost 2 lunar coins, trades cost 1 item of their tier, Ready
                        // is free, and the remaining non-drone slots pay money at the Price value.
                        purchase.NetworkcostType = slot == Ready ? CostTypeIndex.None : slot >= 6 && slot < 12 ? CostTypeIndex.LunarCoin : slot == GreenTrade ? CostTypeIndex.GreenItem : slot == RedTrade ? CostTypeIndex.RedItem : CostTypeIndex.Money;
                        purchase.Networkcost = slot == Ready ? 0 : slot >= 6 && slot < 12 ? 2 : slot == GreenTrade || slot == RedTrade ? 1 : Price(tag.Offer);
                        purchase.saleStarCompatible = false;
                    }
                    else purchase.Networkcost = owner.Run.GetDifficultyScaledCost(prefab.GetComponent<PurchaseInteraction>().cost);
                    purchase.NetworkdisplayNameToken = slot == Ready ? "GAUNTLET_SHOP_READY" : slot == RedTrade ? "GAUNTLET_SHOP_RED" : slot == GreenTrade ? "GAUNTLET_SHOP_GREEN" : purchase.displayNameToken;
                    purchase.NetworkcontextToken = slot == Ready ? "GAUNTLET_SHOP_READY_CONTEXT" : slot == RedTrade ? "GAUNTLET_SHOP_RED_CONTEXT" : slot == GreenTrade ? "GAUNTLET_SHOP_GREEN_CONTEXT" : purchase.contextToken;
                    // Objects spawned before Open, such as the brazier from Prepare, start
                    // unavailable.
                    purchase.SetAvailable(opened);
                }
                PickupPickerController picker = clone.GetComponent<PickupPickerController>();
                if (picker) picker.SetAvailable(opened);
                NetworkServer.Spawn(clone);
                stock.Add(clone);
                // Prices are recorded only after a successful spawn, so ClearReward sees exactly
                // six item prices once all money item slots exist.
                if (slot < 6) prices.Add(purchase.cost);
                else if (slot >= 12 && slot < 18) equipmentPrices.Add(purchase.cost);
                else if (drone) dronePrices.Add(purchase.cost);
            }
            catch { Destroy(clone); throw; }
        }
        /// <summary>
        /// Money item slots pick a tier through GauntletShopPricing.RollTier from the run's current
        /// tier list sizes and then a random entry, with duplicates allowed. Other slots draw from
        /// their own list after filtering, preferring pickups that no other live terminal already
        /// offers.
        /// </summary>
        private UniquePickup Roll(int slot)
        {
            InfiniteTowerRun run = owner.Run;
            List<PickupIndex> list;
            if (slot < 6)
            {
                switch (GauntletShopPricing.RollTier(owner.ArenaRng.nextNormalizedFloat, run.availableTier1DropList.Count, run.availableTier2DropList.Count, run.availableTier3DropList.Count))
                {
                    case 0: list = run.availableTier1DropList; break;
                    case 1: list = run.availableTier2DropList; break;
                    default: list = run.availableTier3DropList; break;
                }
                return list.Count == 0 ? UniquePickup.none : new UniquePickup(list[owner.ArenaRng.RangeInt(0, list.Count)]);
            }
            list = slot < 12 ? run.availableLunarItemDropList : slot < 18 ? run.availableEquipmentDropList : slot == GreenTrade ? run.availableTier2DropList : run.availableTier3DropList;
            // Keeps pickups with a definition whose item, if any, has neither of the two excluded
            // tags; equipment pickups have no ItemDef and always pass. Distinct removes duplicate
            // entries so repeats do not weigh the draw.
            List<PickupIndex> eligible = list
                .Where(index => { PickupDef def = PickupCatalog.GetPickupDef(index); ItemDef item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex); return def != null && (!item || (!item.ContainsTag((ItemTag)10) && !item.ContainsTag((ItemTag)14))); }).Distinct().ToList();
            HashSet<PickupIndex> used = new HashSet<PickupIndex>(stock.Where(go => go && go.GetComponent<ShopTerminalBehavior>()).Select(go => go.GetComponent<GauntletShopTag>().Offer.pickupIndex));
            List<PickupIndex> unique = eligible.Where(index => !used.Contains(index)).ToList();
            // If every candidate is already on display, duplicates are allowed rather than failing
            // the slot.
            if (unique.Count > 0) eligible = unique;
            return eligible.Count == 0 ? UniquePickup.none : new UniquePickup(eligible[owner.ArenaRng.RangeInt(0, eligible.Count)]);
        }
        private int Price(UniquePickup pickup)
        {
            PickupDef definition = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            ItemDef item = definition == null ? null : ItemCatalog.GetItemDef(definition.itemIndex);
            // Items are priced from the small chest cost by tier index, Tier3 as 2, Tier2 as 1 and
            // anything else as 0; pickups without an ItemDef, such as equipment, cost the
            // difficulty-scaled value of 50, at least 1.
            return item ? GauntletShopPricing.Price(smallChestPrice, item.tier == ItemTier.Tier3 ? 2 : item.tier == ItemTier.Tier2 ? 1 : 0) : Mathf.Max(1, owner.Run.GetDifficultyScaledCost(50));
        }
        /// <summary>
        /// Uses real stock prices once the shop is open with all six money item slots priced.
        /// Otherwise it estimates from the small chest cost plus default equipment and drone costs
        /// of 50, 40, 40 and 60, each difficulty-scaled.
        /// </summary>
        internal uint ClearReward(int items)
        {
            if (opened && prices.Count == 6) return GauntletShopPricing.ClearReward(prices, equipmentPrices, dronePrices, items);
            uint chest = GauntletShopPricing.ExpectedReward(GauntletMerchantPrices.SmallChest(owner.Run), items);
            uint remaining = GauntletShopPricing.ClearReward(Array.Empty<int>(), new int[] { owner.Run.GetDifficultyScaledCost(50) }, new int[] { owner.Run.GetDifficultyScaledCost(40), owner.Run.GetDifficultyScaledCost(40), owner.Run.GetDifficultyScaledCost(60) }, items);
            // The sum is taken in 64 bits and clamped, so two large rewards cannot wrap around the
            // uint range.
            return (uint)Math.Min(uint.MaxValue, chest + (ulong)remaining);
        }
        /// <summary>
        /// Non-item slots allow one purchase each, while money item slots use the plan's per-tier
        /// limit.
        /// </summary>
        private int PurchaseLimit(int slot)
        {
            int tier = PurchaseTier(slot);
            return tier < 0 ? 1 : GauntletShopPlan.ItemLimit(tier);
        }
        /// <summary>
        /// Item slots of one tier share a negative group, for example a green item in slot 2 gives
        /// tier 1 and group -2, while other slots use their own non-negative index, so the two
        /// kinds never collide.
        /// </summary>
        private int PurchaseGroup(int slot)
        {
            int tier = PurchaseTier(slot);
            return tier < 0 ? slot : -1 - tier;
        }
        /// <summary>
        /// Only money item slots 0 to 5 have a tier: Tier1 maps to 0, Tier2 to 1 and any other item
        /// tier to 2; a missing stock entry or a non-item pickup gives -1.
        /// </summary>
        private int PurchaseTier(int slot)
        {
            if (slot < 0 || slot >= 6) return -1;
            GameObject stockEntry = stock.FirstOrDefault(value => value && value.GetComponent<GauntletShopTag>().Slot == slot);
            PickupDef def = stockEntry ? PickupCatalog.GetPickupDef(stockEntry.GetComponent<GauntletShopTag>().Offer.pickupIndex) : null;
            ItemDef item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex);
            return !item ? -1 : item.tier == ItemTier.Tier1 ? 0 : item.tier == ItemTier.Tier2 ? 1 : 2;
        }
        /// <summary>
        /// Disables but keeps the stock; StopAllCoroutines cancels pending Rearm calls that would
        /// otherwise make terminals available again.
        /// </summary>
        internal void Close()
        {
            opened = false;
            StopAllCoroutines();
            foreach (GameObject go in stock)
                if (go)
                {
                    // Children and inactive components are included, so nothing in the stock stays
                    // usable after closing.
                    foreach (PurchaseInteraction purchase in go.GetComponentsInChildren<PurchaseInteraction>(true)) purchase.SetAvailable(false);
                    foreach (PickupPickerController picker in go.GetComponentsInChildren<PickupPickerController>(true)) picker.SetAvailable(false);
                }
        }
        /// <summary>
        /// Server tick while open: advances restocking, then either starts the next round or
        /// updates the ready count shown to players.
        /// </summary>
        internal void Tick()
        {
            if (!opened || !NetworkServer.active || !owner.Fortress.CanManage) return;
            Restock();
            PlayerCharacterMasterController[] players = PlayerCharacterMasterController.instances.Where(p => p && p.isConnected && p.master).ToArray();
            // The round may only start with full stock, no scene transition, every network user
            // ready and the scrapper idle.
            bool ready = complete && !owner.Run.NetworkinSceneTransition && NetworkUser.AllParticipatingNetworkUsersReady() && !ScrapperBusy();
            if (plan.Tick(Time.unscaledTime, players.Select(p => p.master.netId.Value), ready) && Time.unscaledTime >= nextStartAttempt)
            {
                int previousRound = owner.Flow.Round;
                // Set before the attempt, so failed cleanup or a failed NextInPlace is retried at
                // most every 3 seconds rather than every tick.
                nextStartAttempt = Time.unscaledTime + 3f;
                // If cleanup of the previous wave throws, the shop stays open and the start is
                // retried later.
                try { NativeAccess.Call(owner.Run, "CleanUpCurrentWave"); }
                catch (Exception exception) { GauntletPlugin.Log.LogWarning("Previous wave cleanup will retry before the next round. " + exception); return; }
                if (!owner.Flow.NextInPlace()) return;
                Close();
                // Uses the round number captured before NextInPlace advanced the flow.
                if (GauntletBalance.AdvancesDifficultyStage(previousRound)) owner.Run.NetworkstageClearCount = owner.Run.stageClearCount + 1;
                owner.Encounter.Reset();
                owner.ActiveBudget = null;
                owner.RetryWaveAt = -1f;
                owner.Fortress.WaitingForStart = true;
                owner.Fortress.BeginRound();
                GauntletNetwork.Broadcast(owner);
                return;
            }
            // Shows ready votes over connected players, for example READY 2/3; it is broadcast
            // only when the text changes, not on every tick.
            string theme = string.Format("READY {0}/{1}", plan.ReadyCount, players.Length);
            if (owner.ThemeName != theme) { owner.ThemeName = theme; GauntletNetwork.Broadcast(owner); }
        }
        /// <summary>
        /// Busy while the scrapper still has queued reward pickups or its state machine is not
        /// idle, which keeps a round from starting mid-scrap.
        /// </summary>
        private bool ScrapperBusy() => stock.Any(go => go && go.GetComponent<ScrapperController>() is ScrapperController scrapper && (!scrapper.IsRewardPickupQueueEmpty() || scrapper.esm && !(scrapper.esm.state is EntityStates.Scrapper.Idle)));
        /// <summary>
        /// Resolves the live shop only for a tagged object with a valid slot while the fortress is
        /// in its castle state; otherwise null.
        /// </summary>
        private static GauntletShop Current(GauntletShopTag tag)
        {
            GauntletController owner = GauntletController.Current;
            return tag && tag.Slot >= 0 && owner && owner.Fortress.InCastle ? owner.Shop : null;
        }
        private static bool CanShop(GauntletShop shop) => shop && shop.opened && shop.owner.Fortress.CanManage && shop.owner.Flow.Phase == GauntletPhase.AwaitingExit;
        /// <summary>
        /// Publishes per-player purchase masks for up to 64 connected players, with ShopBought
        /// aligned index for index with ShopPlayers. Limits and groups are computed once for the 25
        /// slots so plan.Mask can read them cheaply, and Revision is bumped before broadcasting.
        /// </summary>
        private void SyncPurchases()
        {
            FortressState state = owner.Fortress.State;
            state.ShopPlayers = PlayerCharacterMasterController.instances.Where(p => p && p.isConnected && p.master).Take(64).Select(p => p.master.netId.Value).ToArray();
            int[] limits = Enumerable.Range(0, 25).Select(PurchaseLimit).ToArray();
            int[] groups = Enumerable.Range(0, 25).Select(PurchaseGroup).ToArray();
            state.ShopBought = state.ShopPlayers.Select(id => plan.Mask(id, slot => limits[slot], slot => groups[slot])).ToArray();
            state.Revision++;
            GauntletNetwork.Broadcast(owner);
        }
        /// <summary>
        /// Runs on clients as well, so phase comes from RemotePhase there and purchase state from
        /// the synced FortressState masks.
        /// </summary>
        private static RoR2.Interactability Interactability(On.RoR2.PurchaseInteraction.orig_GetInteractability original, PurchaseInteraction purchase, Interactor actor)
        {
            GauntletShopTag tag = purchase.GetComponent<GauntletShopTag>();
            if (!tag) return original(purchase, actor);
            GauntletController owner = GauntletController.Current;
            if (!owner || (NetworkServer.active ? owner.Flow.Phase : owner.RemotePhase) != GauntletPhase.AwaitingExit) return RoR2.Interactability.Disabled;
            CharacterMaster actorMaster = actor ? actor.GetComponent<CharacterBody>()?.master : null;
            // Ready and Scrapper are never blocked by the mask; other slots are disabled for a
            // player whose bit for that slot is set.
            if (actorMaster && tag.Slot != Ready && tag.Slot != Scrapper)
            {
                FortressState state = owner.Fortress.State;
                int player = Array.IndexOf(state.ShopPlayers, actorMaster.netId.Value);
                if (player >= 0 && player < state.ShopBought.Length && (state.ShopBought[player] & (1 << tag.Slot)) != 0) return RoR2.Interactability.Disabled;
            }
            if ((tag.Slot == GreenTrade || tag.Slot == RedTrade) && !HasScrap(tag.Slot, actor)) return RoR2.Interactability.ConditionsNotMet;
            return original(purchase, actor);
        }
        /// <summary>
        /// For trades, affordability depends only on holding permanent scrap, matching what
        /// PayScrap takes.
        /// </summary>
        private static bool Affordable(On.RoR2.PurchaseInteraction.orig_CanBeAffordedByInteractor original, PurchaseInteraction purchase, Interactor actor)
        {
            GauntletShopTag tag = purchase.GetComponent<GauntletShopTag>();
            return tag && (tag.Slot == GreenTrade || tag.Slot == RedTrade) ? HasScrap(tag.Slot, actor) : original(purchase, actor);
        }

        /// <summary>
        /// Server-side purchase for tagged objects: the buyer must be a connected, living player
        /// within 12 units, where 144 is 12 squared, and the shop must be open. Ready toggles
        /// votes; other slots check the plan limit, scrap and cost before running the native
        /// purchase.
        /// </summary>
        private static void Purchase(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin original, PurchaseInteraction purchase, Interactor actor)
        {
            GauntletShopTag tag = purchase.GetComponent<GauntletShopTag>();
            if (!tag) { original(purchase, actor); return; }
            if (!NetworkServer.active) return;
            GauntletShop shop = Current(tag);
            CharacterBody body = actor ? actor.GetComponent<CharacterBody>() : null;
            PlayerCharacterMasterController player = body && body.master ? body.master.playerCharacterMasterController : null;
            if (!CanShop(shop) || !purchase.available || !player || !player.isConnected ||
                !body.healthComponent || !body.healthComponent.alive || (body.corePosition - purchase.transform.position).sqrMagnitude > 144f) return;
            uint id = body.master.netId.Value;
            int slot = tag.Slot;
            if (slot == Ready)
            {
                // A 0.5 second per-player cooldown keeps one press from toggling ready twice.
                if (shop.nextVote.TryGetValue(id, out float until) && Time.unscaledTime < until) return;
                shop.nextVote[id] = Time.unscaledTime + 0.5f;
                bool ready = shop.plan.Toggle(id);
                GauntletPortals.Announce(Util.GetBestMasterName(body.master) + (ready ? " is ready." : " is shopping."));
                return;
            }
            int limit = shop.PurchaseLimit(slot);
            if (slot != Scrapper && !shop.plan.CanBuy(id, slot, limit, shop.PurchaseGroup)) return;
            if ((slot == GreenTrade || slot == RedTrade) && !HasScrap(slot, actor)) return;
            if (!purchase.CanBeAffordedByInteractor(actor)) return;
            // Availability is captured before the native call so an object that was not
            // purchasable does not count as bought.
            bool available = purchase.available;
            // PurchaseDepth is raised for the duration of the native purchase so the loot code can
            // tell shop purchases apart; finally restores it even if the call throws.
            GauntletShopLoot.PurchaseDepth++;
            try { original(purchase, actor); }
            finally { GauntletShopLoot.PurchaseDepth--; }
            if (!available) return;
            // A sale counts when the object is gone, has become unavailable or its terminal is
            // marked purchased; the buyer is then unreadied, charged against the plan, and the
            // masks are resynced.
            if (!purchase || !purchase.available || tag.GetComponent<ShopTerminalBehavior>()?.NetworkhasBeenPurchased == true)
            {
                shop.plan.Unready(id);
                shop.plan.Buy(id, slot, limit, shop.PurchaseGroup);
                shop.SyncPurchases();
                // Terminals re-arm for the other players, tied to this round's generation.
                if (tag && tag.GetComponent<ShopTerminalBehavior>()) shop.StartCoroutine(shop.Rearm(tag, shop.generation));
            }
        }
        /// <summary>
        /// After 0.8 seconds, restores the same offer and makes the terminal available again,
        /// unless the tag is gone, the shop closed or Open started a new generation.
        /// </summary>
        private IEnumerator Rearm(GauntletShopTag tag, long expected)
        {
            yield return new WaitForSeconds(0.8f);
            if (!tag || !opened || expected != generation) yield break;
            ShopTerminalBehavior terminal = tag.GetComponent<ShopTerminalBehavior>();
            PurchaseInteraction purchase = tag.GetComponent<PurchaseInteraction>();
            terminal.SetHasBeenPurchased(false);
            terminal.SetPickup(tag.Offer, false);
            purchase.SetAvailable(true);
        }
        private static void OpenPicker(On.RoR2.PickupPickerController.orig_OnInteractionBegin original, PickupPickerController picker, Interactor actor)
        {
            GauntletShopTag tag = picker.GetComponent<GauntletShopTag>(); if (!tag) { original(picker, actor); return; }
            // A missing controller gives a null phase, which also blocks the picker.
            GauntletController owner = GauntletController.Current; if ((NetworkServer.active ? owner?.Flow.Phase : owner?.RemotePhase) != GauntletPhase.AwaitingExit) return;
            if (NetworkServer.active)
            {
                CharacterBody body = actor ? actor.GetComponent<CharacterBody>() : null;
                if (!CanShop(Current(tag)) || !body || !body.master || !body.healthComponent || !body.healthComponent.alive) return;
                // Opening a shop picker counts as shopping, so the server withdraws that player's
                // ready vote.
                owner.Shop.plan.Unready(body.master.netId.Value);
            }
            original(picker, actor);
        }
        /// <summary>
        /// Tagged pickers ignore selections while the shop is unusable; only GauntletPaidLoot
        /// pickers run inside the raised PurchaseDepth.
        /// </summary>
        private static void Choose(On.RoR2.PickupPickerController.orig_HandlePickupSelected original, PickupPickerController picker, int choice)
        {
            GauntletShopTag tag = picker.GetComponent<GauntletShopTag>(); if (tag && !CanShop(Current(tag))) return;
            if (!picker.GetComponent<GauntletPaidLoot>()) { original(picker, choice); return; }
            GauntletShopLoot.PurchaseDepth++;
            try { original(picker, choice); }
            finally { GauntletShopLoot.PurchaseDepth--; }
        }
        private void DestroyStock()
        {
            foreach (GameObject go in stock) if (go) NetworkServer.Destroy(go);
            stock.Clear();
        }
        /// <summary>
        /// Only the server spawned the stock, so only the server destroys it.
        /// </summary>
        private void OnDestroy() { if (NetworkServer.active) DestroyStock(); }
    }
}
