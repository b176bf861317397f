/*
 * Runs the arena merchant: Register clones native prefabs once at load, Install hooks the native
 * purchase, picker and cost methods, and Open rebuilds 25 numbered slots (0–5 items, 6–11 lunar,
 * 12–17 equipment, 18–20 drones, then the two scrap trades, the scrapper and the ready brazier).
 * Tick keeps retrying Restock for slots that failed to spawn, and starts the next round when the
 * plan reports everyone ready. On the server, the Purchase hook checks the plan's per-player
 * limits, calls the native purchase, and records the buy. SyncPurchases then writes per-player
 * bitmasks into the fortress state, which the client-side Interactability hook reads.
 */
using BepInEx;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BazaarGauntlet {
    /// <summary>
    /// Builds the arena merchant. Ready and purchase requests are resolved on the
    /// server, and the owning controller broadcasts the resulting state.
    /// </summary>
    internal sealed class GauntletShop : MonoBehaviour {
        /// <summary>
        /// Cloned once in Register and shared by every terminal slot: items, lunar, equipment, both
        /// trades and the ready brazier.
        /// </summary>
        private static GameObject terminalPrefab;
        private static GameObject scrapperPrefab;
        /// <summary>
        /// Indexed by slot minus 18 and parallel to droneKeys, so its three entries cover slots 18,
        /// 19 and 20, just below GreenTrade.
        /// </summary>
        private static readonly GameObject[] dronePrefabs = new GameObject[3];
        private static readonly string[] droneKeys = {
            "Drone1Broken_prefab", "Drone2Broken_prefab", "MissileDroneBroken_prefab" };
        /// <summary>
        /// Ready is the highest slot, so loops running from 0 to Ready visit all 25 slots.
        /// </summary>
        internal const int GreenTrade = GauntletShopPlan.GreenTrade, RedTrade = GauntletShopPlan.RedTrade, Scrapper = GauntletShopPlan.Scrapper, Ready = GauntletShopPlan.Ready;
        /// <summary>
        /// Server-side list of spawned shop objects. Entries can be destroyed Unity objects, which
        /// is why every query tests go before using it.
        /// </summary>
        private readonly List<GameObject> stock = new List<GameObject>();
        /// <summary>
        /// Costs of the six item slots, in creation order. ClearReward uses real prices only once
        /// all six are present.
        /// </summary>
        private readonly List<int> prices = new List<int>();
        private readonly List<int> equipmentPrices = new List<int>();
        private readonly List<int> dronePrices = new List<int>();
        private GauntletController owner;
        private readonly GauntletShopPlan plan = new GauntletShopPlan();
        /// <summary>
        /// Keyed by master netId. Holds the earliest unscaled time at which that player's next
        /// ready toggle is accepted.
        /// </summary>
        private readonly Dictionary<uint, float> nextVote = new Dictionary<uint, float>();
        private bool opened, complete;
        /// <summary>
        /// retryAt limits Restock passes to one every 3 seconds, and nextStartAttempt limits
        /// round-start attempts the same way.
        /// </summary>
        private float retryAt, nextStartAttempt;
        /// <summary>
        /// Captured only when stock is empty, so item slots created by later retry passes are
        /// priced from the same base.
        /// </summary>
        private int smallChestPrice;
        /// <summary>
        /// Bumped on every Open. Rearm coroutines carry the value they started with and do nothing
        /// if it has changed.
        /// </summary>
        private long generation;

        /// <summary>
        /// These delegates match the instance method CostTypeDef.PayCost as the Hook sees it: the
        /// original call first, then the instance and the method's two arguments.
        /// </summary>
        private delegate void PayOriginal(CostTypeDef definition, CostTypeDef.PayCostContext context,
            CostTypeDef.PayCostResults result);
        private delegate void PayHook(PayOriginal original, CostTypeDef definition,
            CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults result);
        private static Hook scrapCostHook;

        private void Awake() { owner = GetComponent<GauntletController>(); }
        /// <summary>
        /// Adds the plan's local offset tuple to the battlefield origin.
        /// </summary>
        internal static Vector3 Position(int slot) {
            var p = GauntletShopPlan.Position(slot);
            return FortressBattlefield.Origin + new Vector3(p.Item1, p.Item2, p.Item3);
        }
        internal static int SlotAt(Vector3 position) {
            // Returns the first slot, in ascending order, whose position lies within 1 unit
            // (squared distance under 1), or -1 if none does.
            for (int slot = 0; slot <= Ready; slot++) if ((Position(slot) - position).sqrMagnitude < 1f) return slot;
            return -1;
        }

        /// <summary>
        /// Adds the language tokens and builds networked clones, each tagged with GauntletShopTag
        /// so the hooks can tell shop objects from native ones. A missing native asset throws here
        /// instead of failing later.
        /// </summary>
        internal static void Register() {
            LanguageAPI.Add("GAUNTLET_SHOP_READY", "Ready brazier");
            LanguageAPI.Add("GAUNTLET_SHOP_READY_CONTEXT", "Toggle ready for the next round");
            LanguageAPI.Add("GAUNTLET_SHOP_GREEN", "Green scrap exchange");
            LanguageAPI.Add("GAUNTLET_SHOP_RED", "Red scrap exchange");
            LanguageAPI.Add("GAUNTLET_SHOP_GREEN_CONTEXT", "Trade for this green item");
            LanguageAPI.Add("GAUNTLET_SHOP_RED_CONTEXT", "Trade for this red item");
            terminalPrefab = Clone("LunarShopTerminal_prefab", "ArenaGauntletMerchantTerminal");
            var scrapperCard = FortressAssets.Load<InteractableSpawnCard>("iscScrapper_asset");
            if (!scrapperCard || !scrapperCard.prefab)
                throw new InvalidOperationException("Native scrapper prefab unavailable.");
            // The scrapper is cloned from the spawn card's prefab, not loaded directly by key like
            // the other prefabs.
            scrapperPrefab = PrefabAPI.InstantiateClone(scrapperCard.prefab,
                "ArenaGauntletMerchantScrapper", true);
            scrapperPrefab.AddComponent<GauntletShopTag>();
            for (int i = 0; i < dronePrefabs.Length; i++)
                dronePrefabs[i] = Clone(droneKeys[i], "ArenaGauntletMerchantDrone" + i);
        }

        private static GameObject Clone(string key, string name) {
            var source = FortressAssets.Load<GameObject>(key);
            if (!source) throw new InvalidOperationException("Native merchant prefab unavailable: " + key);
            var clone = PrefabAPI.InstantiateClone(source, name, true);
            clone.AddComponent<GauntletShopTag>();
            return clone;
        }

        /// <summary>
        /// These hooks are static and see every PurchaseInteraction and PickupPickerController in
        /// the game. Each one passes straight through to the original when the object has no
        /// GauntletShopTag, except Choose, which also counts paid-loot picks as purchases.
        /// </summary>
        internal static void Install() {
            GauntletShopLoot.Install();
            GauntletShopPresentation.Install();
            On.RoR2.PurchaseInteraction.OnInteractionBegin += Purchase;
            On.RoR2.PurchaseInteraction.GetInteractability += Interactability;
            On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor += Affordable;
            On.RoR2.PurchaseInteraction.GetContextString += Context;
            On.RoR2.ShopTerminalBehavior.SetHasBeenPurchased += RefreshTerminal;
            On.RoR2.PickupPickerController.OnInteractionBegin += OpenPicker;
            On.RoR2.PickupPickerController.HandlePickupSelected += Choose;
            scrapCostHook = new Hook(typeof(CostTypeDef).GetMethod("PayCost", new[] {
                typeof(CostTypeDef.PayCostContext), typeof(CostTypeDef.PayCostResults) }), new PayHook(PayScrap));
        }

        private static void PayScrap(PayOriginal original, CostTypeDef definition,
            CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults result) {
            // Replaces the native cost payment only for the two trade slots. Everything else,
            // including the other shop slots, pays through the original.
            var tag = context.purchasedObject ? context.purchasedObject.GetComponent<GauntletShopTag>() : null;
            if (!tag || tag.Slot != GreenTrade && tag.Slot != RedTrade) { original(definition, context, result); return; }
            // Takes exactly one permanent green or red scrap, with no item given in exchange.
            // Temporary and rented copies are excluded, which matches the count HasScrap checks.
            var transformation = new Inventory.ItemTransformation {
                originalItemIndex = ScrapFor(tag.Slot),
                newItemIndex = ItemIndex.None,
                minToTransform = 1,
                maxToTransform = 1,
                forbidTempItems = true,
                forbidRentItems = true,
                transformationType = (ItemTransformationTypeIndex)(-1)
            };
            // If the inventory lacks the scrap, TryTransform fails and nothing is recorded as
            // taken.
            if (transformation.TryTransform(context.activatorInventory, out var transform))
                result.AddTakenItemsFromTransformation(ref transform);
        }
        private static ItemIndex ScrapFor(int slot) { return slot == GreenTrade ? RoR2Content.Items.ScrapGreen.itemIndex : RoR2Content.Items.ScrapRed.itemIndex; }
        /// <summary>
        /// After the native purchased state changes, shop terminals get an extra display refresh.
        /// Rearm depends on this when it clears the purchased flag.
        /// </summary>
        private static void RefreshTerminal(On.RoR2.ShopTerminalBehavior.orig_SetHasBeenPurchased original,
            ShopTerminalBehavior terminal, bool purchased) {
            original(terminal, purchased);
            if (terminal.GetComponent<GauntletShopTag>()) NativeAccess.Call(terminal, "UpdatePickupDisplayAndAnimations");
        }
        private static bool HasScrap(int slot, Interactor actor) {
            // True only with an enabled inventory, the scrap item not disabled, and at least one
            // permanent copy.
            var inventory = actor ? actor.GetComponent<CharacterBody>()?.inventory : null;
            var item = ScrapFor(slot);
            return inventory && !inventory.inventoryDisabled && !inventory.IsItemDisabled(item)
                && inventory.GetItemCountPermanent(item) > 0;
        }

        internal void Prepare() {
            // Server only. Spawns just the ready brazier ahead of time, and only when nothing is
            // stocked; it starts unavailable because opened is still false.
            if (!NetworkServer.active || !owner || owner.ShuttingDown) return;
            if (stock.Count == 0) Create(Ready);
        }
        internal void Open() {
            if (!NetworkServer.active) return;
            // Open discards the previous stock and all per-opening state. The plan is reset before
            // SyncPurchases, so the broadcast masks start empty.
            DestroyStock();
            plan.Reset(); nextVote.Clear(); prices.Clear(); equipmentPrices.Clear();
            dronePrices.Clear();
            generation++; SyncPurchases(); opened = true; complete = false; retryAt = 0f;
            Restock();
        }
        private void Restock() {
            // retryAt is set before creating anything, so one slot that throws does not stop the
            // other missing slots in the same pass.
            if (complete || Time.unscaledTime < retryAt) return;
            retryAt = Time.unscaledTime + 3f;
            if (stock.Count == 0) smallChestPrice = GauntletMerchantPrices.SmallChest(owner.Run);
            for (int slot = 0; slot <= Ready; slot++)
                if (!stock.Any(go => go && go.GetComponent<GauntletShopTag>().Slot == slot)) {
                    try { Create(slot); }
                    catch (Exception e) { GauntletPlugin.Log.LogWarning("Merchant setup will retry: " + e); }
                }
            // complete becomes true once all 25 slots have a live object. After that, Restock
            // returns at once until the next Open resets it.
            complete = Enumerable.Range(0, GauntletShopPlan.SlotCount).All(slot =>
                stock.Any(go => go && go.GetComponent<GauntletShopTag>().Slot == slot));
        }
        /// <summary>
        /// Any exception destroys the new instance and rethrows, so Restock logs it and retries
        /// that slot on a later pass.
        /// </summary>
        private void Create(int slot) {
            bool drone = slot >= GauntletShopPlan.DroneStart && slot < GreenTrade;
            var source = slot == Scrapper ? scrapperPrefab : drone ? dronePrefabs[slot - GauntletShopPlan.DroneStart] : terminalPrefab;
            var go = UnityEngine.Object.Instantiate(source, Position(slot), Quaternion.identity);
            try {
                var tag = go.GetComponent<GauntletShopTag>();
                var terminal = go.GetComponent<ShopTerminalBehavior>();
                var purchase = go.GetComponent<PurchaseInteraction>();
                if (terminal) {
                    // Self-generation is switched off so the terminal shows only the offer rolled
                    // here.
                    terminal.selfGeneratePickup = false; terminal.dropTable = null;
                    // The brazier has no pickup. Any other slot with no eligible pickup throws,
                    // which leaves the slot empty so Restock retries it.
                    var pickup = slot == Ready ? UniquePickup.none : Roll(slot);
                    if (slot != Ready && !pickup.isValid)
                        throw new InvalidOperationException("No eligible stock for merchant slot " + slot);
                    tag.Offer = pickup;
                    terminal.SetPickup(pickup, false);
                    terminal.dropAmount = 1;
                }
                if (purchase) {
                    purchase.automaticallyScaleCostWithDifficulty = false;
                    if (!drone) {
                        // Item slots 0–5 fall through to the last branch and pay Money, the same
                        // as equipment.
                        purchase.NetworkcostType =
                            slot == Ready ? CostTypeIndex.None :
                            slot >= GauntletShopPlan.LunarStart && slot < GauntletShopPlan.EquipmentStart ? CostTypeIndex.LunarCoin :
                            slot >= GauntletShopPlan.EquipmentStart && slot < GauntletShopPlan.DroneStart ? CostTypeIndex.Money :
                            slot == GreenTrade ? CostTypeIndex.GreenItem :
                            slot == RedTrade ? CostTypeIndex.RedItem :
                            CostTypeIndex.Money;
                        // Lunar slots cost 2 coins, trades cost 1 item (taken by PayScrap), and
                        // items and equipment cost whatever Price gives.
                        purchase.Networkcost = slot == Ready ? 0 :
                            slot >= GauntletShopPlan.LunarStart && slot < GauntletShopPlan.EquipmentStart ? 2 :
                            slot == GreenTrade || slot == RedTrade ? 1 :
                            Price(tag.Offer);
                        purchase.saleStarCompatible = false;
                    } else
                        purchase.Networkcost = owner.Run.GetDifficultyScaledCost(
                            source.GetComponent<PurchaseInteraction>().cost);
                    purchase.NetworkdisplayNameToken = slot == Ready ? "GAUNTLET_SHOP_READY" :
                        slot == GreenTrade ? "GAUNTLET_SHOP_GREEN" :
                        slot == RedTrade ? "GAUNTLET_SHOP_RED" : purchase.displayNameToken;
                    purchase.NetworkcontextToken = slot == Ready ? "GAUNTLET_SHOP_READY_CONTEXT" :
                        slot == GreenTrade ? "GAUNTLET_SHOP_GREEN_CONTEXT" :
                        slot == RedTrade ? "GAUNTLET_SHOP_RED_CONTEXT" : purchase.contextToken;
                    // Objects created while the shop is closed (such as by Prepare) start
                    // unavailable.
                    purchase.SetAvailable(opened);
                }
                var picker = go.GetComponent<PickupPickerController>();
                if (picker) picker.SetAvailable(opened);
                NetworkServer.Spawn(go);
                stock.Add(go);
                // Lists are filled in creation order, not slot order. A slot that failed once is
                // appended later, when a retry creates it.
                if (slot < GauntletShopPlan.ItemChoices) prices.Add(purchase.cost);
                else if (slot >= GauntletShopPlan.EquipmentStart && slot < GauntletShopPlan.DroneStart) equipmentPrices.Add(purchase.cost);
                else if (drone)
                    dronePrices.Add(purchase.cost);
            } catch {
                UnityEngine.Object.Destroy(go);
                throw;
            }
        }
        private UniquePickup Roll(int slot) {
            var run = owner.Run;
            List<PickupIndex> source;
            // Item slots pick a tier with RollTier from the three list sizes, then a uniform entry
            // from that list. Duplicates across item slots are allowed.
            if (slot < GauntletShopPlan.ItemChoices) {
                var tier = GauntletShopPricing.RollTier(owner.ArenaRng.nextNormalizedFloat,
                    run.availableTier1DropList.Count, run.availableTier2DropList.Count,
                    run.availableTier3DropList.Count);
                source = tier == 0 ? run.availableTier1DropList :
                    tier == 1 ? run.availableTier2DropList : run.availableTier3DropList;
                return source.Count == 0 ? UniquePickup.none
                    : new UniquePickup(source[owner.ArenaRng.RangeInt(0, source.Count)]);
            }
            // Other slots drop scrap-tagged items. This keeps the trade slots from offering scrap
            // for scrap.
            source = slot < GauntletShopPlan.EquipmentStart ? run.availableLunarItemDropList :
                slot < GauntletShopPlan.DroneStart ? run.availableEquipmentDropList :
                slot == GreenTrade ? run.availableTier2DropList : run.availableTier3DropList;
            var candidates = source.Distinct().Where(index => {
                var pickup = PickupCatalog.GetPickupDef(index);
                var item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
                return pickup != null && (!item || (!item.ContainsTag(ItemTag.Scrap)
                    && !item.ContainsTag(ItemTag.PriorityScrap)));
            }).ToList();
            // Pickups already shown by any terminal are avoided. For example, with 8 lunar
            // candidates and 5 already on display, the roll picks among the other 3; if all were
            // in use, it falls back to the full list.
            var used = new HashSet<PickupIndex>(stock.Where(go => go &&
                go.GetComponent<ShopTerminalBehavior>())
                .Select(go => go.GetComponent<GauntletShopTag>().Offer.pickupIndex));
            var unique = candidates.Where(index => !used.Contains(index)).ToList();
            if (unique.Count > 0) candidates = unique;
            return candidates.Count == 0 ? UniquePickup.none
                : new UniquePickup(candidates[owner.ArenaRng.RangeInt(0, candidates.Count)]);
        }
        private int Price(UniquePickup pickup) {
            // Item tier index: Tier3 gives 2, Tier2 gives 1, anything else 0. Non-items, such as
            // equipment, cost a difficulty-scaled 50, never less than 1.
            var pickupDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            var item = pickupDef == null ? null : ItemCatalog.GetItemDef(pickupDef.itemIndex);
            return item ? GauntletShopPricing.Price(smallChestPrice, item.tier == ItemTier.Tier3 ? 2 :
                item.tier == ItemTier.Tier2 ? 1 : 0) :
                Mathf.Max(1, owner.Run.GetDifficultyScaledCost(50));
        }
        internal uint ClearReward(int items) {
            // With the shop open and all six item prices known, the reward comes from the real
            // prices.
            if (opened && prices.Count == GauntletShopPlan.ItemChoices)
                return GauntletShopPricing.ClearReward(
                    prices, equipmentPrices, dronePrices, items);
            // Otherwise the reward is estimated: an expected item reward from the current small
            // chest price, plus one scaled-50 equipment price and scaled 40, 40 and 60 drone
            // prices.
            uint itemReward = GauntletShopPricing.ExpectedReward(GauntletMerchantPrices.SmallChest(owner.Run), items);
            uint equipmentAndDroneReward = GauntletShopPricing.ClearReward(Array.Empty<int>(),
                new[] { owner.Run.GetDifficultyScaledCost(50) },
                new[] { owner.Run.GetDifficultyScaledCost(40), owner.Run.GetDifficultyScaledCost(40),
                    owner.Run.GetDifficultyScaledCost(60) }, items);
            // The sum is taken in 64-bit arithmetic and clamped to uint.MaxValue instead of
            // wrapping around.
            return (uint)Math.Min(uint.MaxValue, (ulong)itemReward + equipmentAndDroneReward);
        }

        // Item slots share one claim group per item tier; every other slot is
        // its own group with a single purchase.
        private int PurchaseLimit(int slot) {
            int tier = PurchaseTier(slot);
            // The limit for slots that are not items is 1. Item slots use the plan's per-tier
            // limit.
            return tier < 0 ? 1 : GauntletShopPlan.ItemLimit(tier);
        }
        private int PurchaseGroup(int slot) {
            int tier = PurchaseTier(slot);
            // Item groups are negative (-1, -2, -3 for tiers 0, 1, 2) so they never collide with
            // slot numbers. For example, a green in slot 3 maps to -2, the same group as every
            // other green slot.
            return tier < 0 ? slot : -1 - tier;
        }
        private int PurchaseTier(int slot) {
            // Returns -1 for slots outside 0–5, a missing object, or a non-item. Tier1 gives 0,
            // Tier2 gives 1, and every other tier gives 2.
            if (slot < 0 || slot >= GauntletShopPlan.ItemChoices) return -1;
            var offerSource = stock.FirstOrDefault(value => value &&
                value.GetComponent<GauntletShopTag>().Slot == slot);
            var offer = offerSource
                ? PickupCatalog.GetPickupDef(offerSource.GetComponent<GauntletShopTag>().Offer.pickupIndex)
                : null;
            var item = offer == null ? null : ItemCatalog.GetItemDef(offer.itemIndex);
            return item == null ? -1
                : item.tier == ItemTier.Tier1 ? 0
                : item.tier == ItemTier.Tier2 ? 1
                : 2;
        }

        internal void Close() {
            // Objects stay spawned until the next Open or OnDestroy. StopAllCoroutines also
            // cancels pending Rearm calls.
            opened = false;
            StopAllCoroutines();
            foreach (var go in stock) {
                if (!go) continue;
                // Disable child interactions too, not only the root object.
                foreach (var purchase in go.GetComponentsInChildren<PurchaseInteraction>(true))
                    purchase.SetAvailable(false);
                foreach (var picker in go.GetComponentsInChildren<PickupPickerController>(true))
                    picker.SetAvailable(false);
            }
        }

        internal void Tick() {
            // Runs only on the server, only while the shop is open, and only while the fortress
            // can be managed.
            if (!opened || !NetworkServer.active || !owner.Fortress.CanManage) return;
            Restock();
            // Only connected players with a living body count toward the ready total.
            var players = PlayerCharacterMasterController.instances
                .Where(p => p && p.isConnected && p.master && p.master.GetBody() != null
                    && p.master.GetBody().healthComponent && p.master.GetBody().healthComponent.alive)
                .ToArray();
            // Readiness is held back during a scene transition, while any participating network
            // user is not ready, and while a scrapper is working.
            bool ready = !owner.Run.NetworkinSceneTransition
                && NetworkUser.AllParticipatingNetworkUsersReady() && !ScrapperBusy();
            if (plan.Tick(Time.unscaledTime, players.Select(p => p.master.netId.Value), ready)
                && Time.unscaledTime >= nextStartAttempt) {
                // The round is read before NextInPlace, so the difficulty-stage decision uses the
                // round being left.
                int previousRound = owner.Flow.Round;
                // The throttle is set before the attempt, so a failure in cleanup or in
                // NextInPlace is retried 3 seconds later instead of on every tick.
                nextStartAttempt = Time.unscaledTime + 3f;
                try { NativeAccess.Call(owner.Run, "CleanUpCurrentWave"); }
                catch (Exception e) {
                    GauntletPlugin.Log.LogWarning("Previous wave cleanup will retry before the next round. " + e);
                    return;
                }
                // If the flow declines to advance, the shop stays open and the votes are kept.
                if (!owner.Flow.NextInPlace()) return;
                Close();
                // Only some round transitions advance the difficulty stage.
                if (GauntletBalance.AdvancesDifficultyStage(previousRound))
                    owner.Run.NetworkstageClearCount = owner.Run.stageClearCount + 1;
                owner.Encounter.Reset();
                owner.ActiveBudget = null;
                owner.RetryWaveAt = -1f;
                owner.Fortress.WaitingForStart = true;
                owner.Fortress.BeginRound();
                GauntletNetwork.Broadcast(owner);
            } else {
                // For example, "READY 2/3". It is broadcast only when the text changes, not on
                // every tick.
                string readyText = $"READY {plan.ReadyCount}/{players.Length}";
                if (owner.ThemeName != readyText) {
                    owner.ThemeName = readyText;
                    GauntletNetwork.Broadcast(owner);
                }
            }
        }
        private bool ScrapperBusy() {
            // True while any scrapper still has queued reward pickups or its state machine is not
            // in Idle.
            return stock.Any(go => go && go.GetComponent<ScrapperController>() is { } controller &&
                (!controller.IsRewardPickupQueueEmpty() ||
                    (controller.esm && !(controller.esm.state is EntityStates.Scrapper.Idle))));
        }

        private static GauntletShop Current(GauntletShopTag tag) {
            var owner = GauntletController.Current;
            // Resolves to a shop only when the tag has a real slot and the current controller is
            // inside the castle.
            return tag && tag.Slot >= 0 && owner && owner.Fortress.InCastle ? owner.Shop : null;
        }
        private static bool CanShop(GauntletShop shop) {
            return shop && shop.opened && shop.owner.Fortress.CanManage
                && shop.owner.Flow.Phase == GauntletPhase.AwaitingExit;
        }

        // At most 64 connected players are tracked; each gets a bitmask of the
        // slots they can no longer buy.
        private void SyncPurchases() {
            // The order of ShopPlayers sets the index into ShopBought, and Interactability looks
            // players up by that index.
            var state = owner.Fortress.State;
            state.ShopPlayers = PlayerCharacterMasterController.instances
                .Where(p => p && p.isConnected && p.master).Take(64)
                .Select(p => p.master.netId.Value).ToArray();
            // Limits and groups are computed once from the current stock, so every player's mask
            // uses the same tiers.
            int[] limits = Enumerable.Range(0, GauntletShopPlan.SlotCount).Select(PurchaseLimit).ToArray();
            int[] groups = Enumerable.Range(0, GauntletShopPlan.SlotCount).Select(PurchaseGroup).ToArray();
            state.ShopBought = state.ShopPlayers.Select(id =>
                plan.Mask(id, slot => limits[slot], slot => groups[slot])).ToArray();
            // Revision is bumped so receivers can detect that the masks changed.
            state.Revision++;
            GauntletNetwork.Broadcast(owner);
        }

        private static RoR2.Interactability Interactability(On.RoR2.PurchaseInteraction.orig_GetInteractability original,
            PurchaseInteraction purchase, Interactor actor) {
            // Runs on the server and on clients alike. Off the server, the phase comes from the
            // last broadcast (RemotePhase).
            var tag = purchase.GetComponent<GauntletShopTag>();
            if (!tag) return original(purchase, actor);
            var owner = GauntletController.Current;
            if (!owner || (NetworkServer.active ? owner.Flow.Phase : owner.RemotePhase) != GauntletPhase.AwaitingExit)
                return RoR2.Interactability.Disabled;
            var master = actor ? actor.GetComponent<CharacterBody>()?.master : null;
            // The ready brazier and the scrapper are never blocked by the purchase mask.
            if (master && tag.Slot != Ready && tag.Slot != Scrapper) {
                var state = owner.Fortress.State;
                // A player missing from ShopPlayers (index -1) is not blocked here. The server's
                // Purchase hook still enforces the plan.
                int index = Array.IndexOf(state.ShopPlayers, master.netId.Value);
                if (index >= 0 && index < state.ShopBought.Length &&
                    (state.ShopBought[index] & (1 << tag.Slot)) != 0 &&
                    !Patronage(owner, master, tag))
                    return RoR2.Interactability.Disabled;
            }
            // Trades with no permanent scrap show as ConditionsNotMet instead of running the
            // native cost check.
            if (tag.Slot == GreenTrade || tag.Slot == RedTrade)
                return HasScrap(tag.Slot, actor) ? original(purchase, actor) : RoR2.Interactability.ConditionsNotMet;
            return original(purchase, actor);
        }

        // A pending Patronage claim is always affordable; OnInteractionBegin
        // revalidates it before granting anything.
        private static bool Affordable(On.RoR2.PurchaseInteraction.orig_CanBeAffordedByInteractor original,
            PurchaseInteraction purchase, Interactor actor) {
            var tag = purchase.GetComponent<GauntletShopTag>();
            var body = actor ? actor.GetComponent<CharacterBody>() : null;
            if (tag && body && Patronage(GauntletController.Current, body.master, tag))
                return true;
            // Trade slots replace the native cost check with HasScrap, which matches what PayScrap
            // actually takes.
            if (!tag || tag.Slot != GreenTrade && tag.Slot != RedTrade) return original(purchase, actor);
            return HasScrap(tag.Slot, actor);
        }

        private static int PatronageTier(GauntletShopTag tag) {
            // Only Tier1 (0) and Tier2 (1) items in slots 0–5 qualify. Red items return -1, so
            // they are never free.
            if (!tag || tag.Slot < 0 || tag.Slot >= GauntletShopPlan.ItemChoices) return -1;
            var pickup = PickupCatalog.GetPickupDef(tag.Offer.pickupIndex);
            var item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
            return item == null ? -1 : item.tier == ItemTier.Tier1 ? 0
                : item.tier == ItemTier.Tier2 ? 1 : -1;
        }
        // The persistence mutation happens only in OnInteractionBegin.
        private static string Context(On.RoR2.PurchaseInteraction.orig_GetContextString original,
            PurchaseInteraction purchase, Interactor actor) {
            // The prompt text changes only while a Patronage claim applies to this player and
            // slot.
            var tag = purchase.GetComponent<GauntletShopTag>();
            var body = actor ? actor.GetComponent<CharacterBody>() : null;
            if (!tag || !body || !Patronage(GauntletController.Current, body.master, tag))
                return original(purchase, actor);
            return "Claim free item (Patronage)";
        }

        // The server asks the meta state directly; clients use the last status
        // the server broadcast for that player.
        private static bool Patronage(GauntletController owner, CharacterMaster master, GauntletShopTag tag) {
            if (!owner || !master) return false;
            int tier = PatronageTier(tag);
            if (tier < 0) return false;
            if (NetworkServer.active) return owner.Meta.Free(master, tier);
            // For example, a broadcast Patronage value of 1 allows tier 0 only, and 2 allows tiers
            // 0 and 1.
            return owner.Meta.Remote.TryGetValue(master.netId.Value, out var status)
                && status.Patronage > tier;
        }

        // Costs, grants and purchase bookkeeping happen only on the server.
        private static void Purchase(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin original,
            PurchaseInteraction purchase, Interactor actor) {
            // Non-shop objects pass through on both sides. On a client, a shop interaction does
            // nothing locally.
            var tag = purchase.GetComponent<GauntletShopTag>();
            if (!tag) { original(purchase, actor); return; }
            if (!NetworkServer.active) return;
            var shop = Current(tag);
            var body = actor ? actor.GetComponent<CharacterBody>() : null;
            var player = body && body.master ? body.master.playerCharacterMasterController : null;
            // The player must be connected, alive and within 12 units (144 is 12 squared) of the
            // shop object.
            if (!CanShop(shop) || !purchase.available || !player || !player.isConnected
                || !body.healthComponent || !body.healthComponent.alive
                || (body.corePosition - purchase.transform.position).sqrMagnitude > 144f) return;
            var id = body.master.netId.Value;
            if (tag.Slot == Ready) {
                // Toggles are limited to one per 0.5 seconds per player, so a repeated interaction
                // cannot flip the vote twice.
                if (shop.nextVote.TryGetValue(id, out var allowed) && Time.unscaledTime < allowed) return;
                shop.nextVote[id] = Time.unscaledTime + 0.5f;
                bool on = shop.plan.Toggle(id);
                GauntletPortals.Announce(RoR2.Util.GetBestMasterName(body.master) + (on ? " is ready." : " is shopping."));
            } else {
                int patronageTier = PatronageTier(tag);
                // Claim is taken before the grant. If the inventory cannot take the item, or the
                // grant throws without increasing the item count, the claim is refunded.
                if (patronageTier >= 0 && shop.owner.Meta.Claim(body.master, patronageTier)) {
                    // Patronage is a free item, not a counted purchase: it does not
                    // use the player's purchase allowance.
                    var inventory = body.inventory;
                    var pickupDef = PickupCatalog.GetPickupDef(tag.Offer.pickupIndex);
                    if (inventory && !inventory.inventoryDisabled && pickupDef != null
                        && !inventory.IsItemDisabled(pickupDef.itemIndex)) {
                        long before = GauntletStartingItems.Count(inventory);
                        try { inventory.GiveItemPermanent(pickupDef.itemIndex, 1); }
                        catch (Exception e) {
                            if (GauntletStartingItems.Count(inventory) <= before)
                                shop.owner.Meta.Refund(body.master);
                            GauntletPlugin.Log.LogWarning("Patronage grant callback failed: " + e);
                            return;
                        }
                        // Shopping clears the player's ready vote, so they must vote again.
                        // SyncPurchases rebroadcasts the state even though no purchase was
                        // counted.
                        shop.plan.Unready(id); shop.SyncPurchases();
                        try {
                            GenericPickupController.SendPickupMessage(body.master, tag.Offer, 1);
                            GauntletPortals.Announce("Patronage granted a free item. Your normal purchase allowance is unchanged.");
                        } catch (Exception e) {
                            GauntletPlugin.Log.LogWarning("Patronage notification failed after a committed grant: " + e);
                        }
                    } else shop.owner.Meta.Refund(body.master);
                } else {
                    int limit = shop.PurchaseLimit(tag.Slot);
                    // The scrapper skips the per-player limit check, but a completed use is still
                    // recorded by Buy below.
                    if (tag.Slot != Scrapper && !shop.plan.CanBuy(id, tag.Slot, limit,
                        shop.PurchaseGroup)) return;
                    if (tag.Slot == GreenTrade || tag.Slot == RedTrade) {
                        if (!HasScrap(tag.Slot, actor)) return;
                    }
                    // Affordability is checked first so the native purchase is never started when
                    // it cannot succeed.
                    if (!purchase.CanBeAffordedByInteractor(actor)) return;
                    bool wasAvailable = purchase.available;
                    // The raised depth lets GauntletShopLoot treat loot created during this call
                    // as shop loot. The finally block keeps the count balanced if the original
                    // throws.
                    GauntletShopLoot.PurchaseDepth++;
                    try { original(purchase, actor); } finally { GauntletShopLoot.PurchaseDepth--; }
                    // A purchase counts only if the object was available before and the native
                    // call then left it unavailable, destroyed, or a purchased terminal.
                    if (wasAvailable && (!purchase || !purchase.available
                        || (tag.GetComponent<ShopTerminalBehavior>()?.NetworkhasBeenPurchased ?? false))) {
                        shop.plan.Unready(id);
                        shop.plan.Buy(id, tag.Slot, limit, shop.PurchaseGroup);
                        if (tag.Slot != Scrapper) shop.owner.Meta.Bought(body.master);
                        shop.SyncPurchases();
                        // Terminals are rearmed so the same offer stays for other players. Each
                        // player's limit still comes from the plan.
                        if (tag && tag.GetComponent<ShopTerminalBehavior>())
                            shop.StartCoroutine(shop.Rearm(tag, shop.generation));
                    }
                }
            }
        }
        private IEnumerator Rearm(GauntletShopTag tag, long expected) {
            // After 0.8 seconds, the terminal is restored with the same offer. This is skipped if
            // the tag is gone, the shop is closed, or Open has run since.
            yield return new WaitForSeconds(0.8f);
            if (!tag || !opened || expected != generation) yield break;
            var terminal = tag.GetComponent<ShopTerminalBehavior>();
            var purchase = tag.GetComponent<PurchaseInteraction>();
            terminal.SetHasBeenPurchased(false);
            terminal.SetPickup(tag.Offer, false);
            purchase.SetAvailable(true);
        }
        private static void OpenPicker(On.RoR2.PickupPickerController.orig_OnInteractionBegin original,
            PickupPickerController picker, Interactor actor) {
            var tag = picker.GetComponent<GauntletShopTag>();
            if (!tag) { original(picker, actor); return; }
            var owner = GauntletController.Current;
            // A missing controller gives a null phase, which also blocks opening the picker.
            if ((NetworkServer.active ? owner?.Flow.Phase : owner?.RemotePhase) != GauntletPhase.AwaitingExit)
                return;
            if (NetworkServer.active) {
                var body = actor ? actor.GetComponent<CharacterBody>() : null;
                if (!CanShop(Current(tag)) || !body || !body.master
                    || !body.healthComponent || !body.healthComponent.alive) return;
                // Opening a picker clears the player's ready vote.
                owner.Shop.plan.Unready(body.master.netId.Value);
            }
            original(picker, actor);
        }
        // Paid loot picks are counted as shop purchases while the picker resolves.
        private static void Choose(On.RoR2.PickupPickerController.orig_HandlePickupSelected original,
            PickupPickerController picker, int choice) {
            var tag = picker.GetComponent<GauntletShopTag>();
            // Shop pickers ignore selections while the shop cannot be used. Pickers without
            // GauntletPaidLoot pass through without raising PurchaseDepth.
            if (tag && !CanShop(Current(tag))) return;
            if (!picker.GetComponent<GauntletPaidLoot>()) { original(picker, choice); return; }
            GauntletShopLoot.PurchaseDepth++;
            try { original(picker, choice); } finally { GauntletShopLoot.PurchaseDepth--; }
        }
        private void DestroyStock() {
            // Destroys each live object across the network, then empties the list so the price and
            // slot lookups see no stock.
            foreach (var go in stock) if (go) NetworkServer.Destroy(go);
            stock.Clear();
        }
        private void OnDestroy() {
            if (NetworkServer.active) DestroyStock();
        }
    }
}
