/*
 * Shop-side rules and helpers for the run. Loot made during a purchase, or scrap dropped at the
 * scrapper, is marked as paid through its droplet and what the droplet becomes. Each player's
 * purchases are counted per slot against limits and grouped limits, and a 3 s countdown starts
 * once every connected player is ready. Other helpers lay out the 25 slot positions, show trade
 * slots as scrap costs, roll tiers and prices, and move the shutters and lamps by phase. They also
 * choose reachable, distant spawn nodes for ground enemies and hand out starter items one
 * confirmed grant at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace BazaarGauntlet
{
    /// <summary>
    /// Empty marker; its presence on a droplet, pickup or picker is what Land and other code test
    /// for paid loot.
    /// </summary>
    internal sealed class GauntletPaidLoot : MonoBehaviour
    {
    }
    internal static class GauntletShopLoot
    {
        /// <summary>
        /// While above zero, every droplet created on the server during a run is treated as paid
        /// loot.
        /// </summary>
        internal static int PurchaseDepth;

        internal static void Install()
        {
            On.RoR2.PickupDropletController.CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 += Droplet;
            On.RoR2.PickupDropletController.CreatePickup += Land;
        }

        /// <summary>
        /// Loot counts as paid on the server during a run when a purchase is in progress, or when
        /// scrap is dropped within 6 m of the scrapper slot (36 is 6 squared). Unpaid drops go
        /// straight through to the game.
        /// </summary>
        private static void Droplet(On.RoR2.PickupDropletController.orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 original,
            GenericPickupController.CreatePickupInfo info, Vector3 position, Vector3 velocity)
        {
            GauntletController game = GauntletController.Current;
            PickupDef pickup = PickupCatalog.GetPickupDef(info.pickup.pickupIndex);
            ItemDef item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
            bool paid = NetworkServer.active && game && (PurchaseDepth > 0 ||
                item &&
                item.ContainsTag(ItemTag.Scrap) &&
                (position - GauntletShop.Position(
                    GauntletShopPlan.Scrapper)).sqrMagnitude <
                36f);
            if (!paid)
            {
                original.Invoke(info, position, velocity);
                return;
            }
            // The game's method does not return the droplet, so droplets are snapshotted before
            // the call and every new live one after it gets the marker.
            PickupDropletController[] before = InstanceTracker
                .GetInstancesList<PickupDropletController>()
                .ToArray();
            original.Invoke(info, position, velocity);
            foreach (PickupDropletController created in InstanceTracker
                         .GetInstancesList<PickupDropletController>()
                         .Where(value =>
                             value &&
                             !before.Contains(value)))
            {
                created.gameObject.AddComponent<GauntletPaidLoot>();
            }
        }

        /// <summary>
        /// When a marked droplet lands, the same before-and-after comparison passes the marker on
        /// to each new pickup and pickup picker it created.
        /// </summary>
        private static void Land(On.RoR2.PickupDropletController.orig_CreatePickup original,
            PickupDropletController droplet)
        {
            if (!droplet.GetComponent<GauntletPaidLoot>())
            {
                original.Invoke(droplet);
                return;
            }
            GenericPickupController[] pickups = InstanceTracker
                .GetInstancesList<GenericPickupController>()
                .ToArray();
            PickupPickerController[] pickers = InstanceTracker
                .GetInstancesList<PickupPickerController>()
                .ToArray();
            original.Invoke(droplet);
            foreach (GenericPickupController value in InstanceTracker
                         .GetInstancesList<GenericPickupController>()
                         .Where(value =>
                             value &&
                             !pickups.Contains(value)))
            {
                value.gameObject.AddComponent<GauntletPaidLoot>();
            }
            foreach (PickupPickerController value in InstanceTracker
                         .GetInstancesList<PickupPickerController>()
                         .Where(value =>
                             value &&
                             !pickers.Contains(value)))
            {
                value.gameObject.AddComponent<GauntletPaidLoot>();
            }
        }
    }
    /// <summary>
    /// Per-run shop bookkeeping keyed by player network id; it holds no game objects, so it can be
    /// driven and tested without a scene.
    /// </summary>
    internal sealed class GauntletShopPlan
    {
        private readonly HashSet<uint> ready = new HashSet<uint>();
        /// <summary>
        /// Player id to a map of slot to number bought. A player appears here only after their
        /// first successful Buy.
        /// </summary>
        private readonly Dictionary<uint, Dictionary<int, int>> bought = new Dictionary<uint, Dictionary<int, int>>();
        /// <summary>
        /// Connected ids from the last Tick, distinct and sorted so SequenceEqual detects any
        /// change in who is present.
        /// </summary>
        private uint[] party = Array.Empty<uint>();
        /// <summary>
        /// Fixed time at which the shop may close; -1 means no countdown is running.
        /// </summary>
        private float startAt = -1f;

        /// <summary>
        /// Slot layout: 0-5 items, 6-11 lunar, 12-17 equipment, 18-20 drones, 21 green trade, 22
        /// red trade, 23 scrapper, 24 the ready brazier.
        /// </summary>
        internal const int ItemChoices = 6;
        internal const int LunarChoices = 6;
        internal const int EquipmentChoices = 6;
        internal const int LunarStart = 6;
        internal const int EquipmentStart = 12;
        internal const int DroneStart = 18;
        internal const int GreenTrade = 21;
        internal const int RedTrade = 22;
        internal const int Scrapper = 23;
        internal const int Ready = 24;
        internal const int SlotCount = 25;
        /// <summary>
        /// One bit per slot: with 25 slots this is (1 &lt;&lt; 25) - 1 = 33554431, all bits set.
        /// </summary>
        internal const int MaxPurchaseMask = (1 << SlotCount) - 1;
        internal static bool ValidMask(int mask)
        {
            return mask >= 0 && mask <= MaxPurchaseMask;
        }
        /// <summary>
        /// Per-tier item limit: tier 0 allows 3, tier 1 allows 2, and any other tier, red included,
        /// allows 1.
        /// </summary>
        internal static int ItemLimit(int tier)
        {
            switch (tier)
            {
                case 1:
                    return 2;
                case 0:
                    return 3;
                default:
                    return 1;
            }
        }
        /// <summary>
        /// Slots below 18 form three counters of six, 12 m apart in x, with two rows of three 3.5 m
        /// apart. For example, slot 10 is counter 1, item 4, giving x = -24 + 12 + 0 = -12 and z =
        /// -177 - 4 = -181. Drone 19 sits at x 12 but 5 m further back, at z -184; drones 18 and 20
        /// sit at x 8.5 and 15.5.
        /// </summary>
        internal static (float X, float Y, float Z) Position(int slot)
        {
            if (slot < 0 || slot >= SlotCount)
            {
                throw new ArgumentOutOfRangeException(nameof(slot));
            }
            if (slot < DroneStart)
            {
                int counter = slot / 6;
                int item = slot % 6;
                return (-24 + counter * 12 + (item % 3 - 1) * 3.5f,
                    0f,
                    -177 - (item / 3) * 4);
            }
            if (slot < GreenTrade)
            {
                int drone = slot - DroneStart;
                return (12 + (drone - 1) * 3.5f,
                    0f,
                    -179 - (drone == 1 ? 5 : 0));
            }
            if (slot == GreenTrade)
            {
                return (21f, 0f, -179f);
            }
            if (slot == RedTrade)
            {
                return (27f, 0f, -179f);
            }
            if (slot == Scrapper)
            {
                return (24f, 0f, -186f);
            }
            return (0f, 2.4f, -171f);
        }
        internal void Reset()
        {
            ready.Clear();
            bought.Clear();
            party = Array.Empty<uint>();
            startAt = -1f;
        }
        /// <summary>
        /// Flips the player's ready state and returns the new state. Any toggle, on or off, cancels
        /// a running countdown.
        /// </summary>
        internal bool Toggle(uint player)
        {
            startAt = -1f;
            if (ready.Remove(player))
            {
                return false;
            }
            ready.Add(player);
            return true;
        }
        internal bool IsReady(uint player)
        {
            return ready.Contains(player);
        }
        /// <summary>
        /// Cancels the countdown only when the player really was ready.
        /// </summary>
        internal void Unready(uint player)
        {
            if (ready.Remove(player))
            {
                startAt = -1f;
            }
        }
        internal int Count(uint player, int slot)
        {
            return bought.TryGetValue(player, out Dictionary<int, int> counts) &&
                counts.TryGetValue(slot, out int count)
                    ? count
                    : 0;
        }
        /// <summary>
        /// With a group function, counts every bought slot that maps to the same key as this one.
        /// For example, with group slot / 6 and purchases {0: 1, 3: 2}, asking about slot 4 gives
        /// 3.
        /// </summary>
        private int GroupCount(uint player, int slot, Func<int, int> group)
        {
            if (group == null)
            {
                return Count(player, slot);
            }
            if (!bought.TryGetValue(player, out Dictionary<int, int> counts))
            {
                return 0;
            }
            int key = group(slot);
            return counts.Sum(purchase => group(purchase.Key) == key ? purchase.Value : 0);
        }
        /// <summary>
        /// An out-of-range slot is never buyable, and a limit of zero or less blocks the slot
        /// entirely.
        /// </summary>
        internal bool CanBuy(
            uint player,
            int slot,
            int limit = 1,
            Func<int, int> group = null)
        {
            return slot >= 0 && slot < SlotCount && GroupCount(player, slot, group) < Math.Max(0, limit);
        }
        /// <summary>
        /// A set bit marks a slot the player can no longer buy. A player with no purchase record
        /// gets 0 at once, without limit being called.
        /// </summary>
        internal int Mask(
            uint player,
            Func<int, int> limit,
            Func<int, int> group = null)
        {
            if (!bought.ContainsKey(player))
            {
                return 0;
            }
            return Enumerable.Range(0, SlotCount).Aggregate(0, (mask, slot) =>
                CanBuy(player, slot, limit(slot), group) ? mask : mask | (1 << slot));
        }
        /// <summary>
        /// The count is recorded under the slot itself even when a group decides the limit, so
        /// Count stays per slot while GroupCount sums.
        /// </summary>
        internal bool Buy(
            uint player,
            int slot,
            int limit = 1,
            Func<int, int> group = null)
        {
            if (!CanBuy(player, slot, limit, group))
            {
                return false;
            }
            if (!bought.TryGetValue(player, out Dictionary<int, int> counts))
            {
                bought[player] = counts = new Dictionary<int, int>();
            }
            counts[slot] = Count(player, slot) + 1;
            return true;
        }
        /// <summary>
        /// A change in the connected set drops ready votes from absent players and restarts the
        /// countdown. When play is allowed and every present player is ready, the first tick sets
        /// the countdown end 3 s ahead and later ticks report when it has passed. For example, all
        /// ready at 10 gives a start at 13, so a tick at 12.9 returns false and a tick at 13
        /// returns true. An empty party never starts.
        /// </summary>
        internal bool Tick(float now, IEnumerable<uint> connected, bool allowed)
        {
            uint[] next = connected.Distinct().OrderBy(id => id).ToArray();
            if (!party.SequenceEqual(next))
            {
                party = next;
                ready.IntersectWith(party);
                startAt = -1f;
            }
            if (!allowed || party.Length == 0 || !party.All(ready.Contains))
            {
                startAt = -1f;
                return false;
            }
            if (startAt < 0f)
            {
                startAt = now + 3f;
                return false;
            }
            return now >= startAt;
        }
        internal int ReadyCount =>
            party.Count(ready.Contains);
        internal int PlayerCount =>
            party.Length;
    }
    /// <summary>
    /// Only the two trade slots change presentation: their prompt and hologram show a scrap cost
    /// instead of the game's own.
    /// </summary>
    internal static class GauntletShopPresentation
    {
        internal static void Install()
        {
            On.RoR2.PurchaseInteraction.GetContextString += Context;
            On.RoR2.PurchaseInteraction.UpdateHologramContent += Hologram;
        }
        internal static bool IsTrade(GauntletShopTag tag)
        {
            return tag && (tag.Slot == GauntletShopPlan.GreenTrade ||
                tag.Slot == GauntletShopPlan.RedTrade);
        }
        internal static string CostLabel(bool red)
        {
            return red ? "1 Red Scrap" : "1 Green Scrap";
        }
        internal static Color CostColor(bool red)
        {
            return red ? new Color(1f, .4f, .4f) : new Color(.47f, .9f, .47f);
        }
        /// <summary>
        /// The trade prompt keeps the game's context text and appends the scrap label in its tier
        /// colour as a hex rich-text tag.
        /// </summary>
        private static string Context(
            On.RoR2.PurchaseInteraction.orig_GetContextString original,
            PurchaseInteraction purchase,
            Interactor actor)
        {
            GauntletShopTag tag = purchase.GetComponent<GauntletShopTag>();
            if (!IsTrade(tag))
            {
                return original(purchase, actor);
            }
            bool red = tag.Slot == GauntletShopPlan.RedTrade;
            return Language.GetString(purchase.contextToken) +
                " (<color=#" + ColorUtility.ToHtmlStringRGB(CostColor(red)) + ">" +
                CostLabel(red) + "</color>)";
        }
        /// <summary>
        /// The game updates the hologram first. For a non-trade purchase, a scrap overlay left
        /// enabled is switched off and the content is forced to redraw its own value: setting
        /// oldDisplayValue to int.MinValue makes the next FixedUpdate treat the value as changed.
        /// For a trade, the overlay is added once and reused.
        /// </summary>
        private static void Hologram(
            On.RoR2.PurchaseInteraction.orig_UpdateHologramContent original,
            PurchaseInteraction purchase,
            GameObject hologram,
            Transform viewer)
        {
            original(purchase, hologram, viewer);
            GauntletShopTag tag = purchase.GetComponent<GauntletShopTag>();
            GauntletScrapHologram cost = hologram.GetComponent<GauntletScrapHologram>();
            if (!IsTrade(tag))
            {
                if (cost && cost.enabled)
                {
                    cost.enabled = false;
                    if (cost.Content)
                    {
                        NativeAccess.Set(cost.Content, "oldDisplayValue", int.MinValue);
                        NativeAccess.Call(cost.Content, "FixedUpdate");
                    }
                }
                return;
            }
            var content = hologram.GetComponent<CostHologramContent>();
            if (!content)
            {
                return;
            }
            if (!cost)
            {
                cost = hologram.AddComponent<GauntletScrapHologram>();
            }
            cost.Content = content;
            cost.Red = tag.Slot == GauntletShopPlan.RedTrade;
            cost.enabled = true;
            cost.Refresh();
        }
    }
    internal sealed class GauntletScrapHologram : MonoBehaviour
    {
        internal CostHologramContent Content;
        internal bool Red;

        /// <summary>
        /// Rewrites the label every frame after other updates, so the content's own refresh never
        /// leaves its number showing.
        /// </summary>
        private void LateUpdate()
        {
            Refresh();
        }

        internal void Refresh()
        {
            if (!Content || !Content.targetTextMesh)
            {
                return;
            }
            Content.targetTextMesh.text = GauntletShopPresentation.CostLabel(Red);
            Content.targetTextMesh.color = GauntletShopPresentation.CostColor(Red);
        }
    }
    internal static class GauntletShopPricing
    {
        /// <summary>
        /// Weights .55, .30 and .15 apply only to tiers that have stock and are scaled by their
        /// sum. For example, with no red stock and roll .7, target = .7 × .85 = .595, which exceeds
        /// white's .55; the remainder .045 falls within green, giving tier 1. If the target passes
        /// every band, the highest stocked tier is returned, and -1 when nothing is stocked.
        /// </summary>
        internal static int RollTier(double roll, int whiteCount, int greenCount, int redCount)
        {
            float white = whiteCount > 0 ? .55f : 0;
            float green = greenCount > 0 ? .30f : 0;
            float red = redCount > 0 ? .15f : 0;
            double target = roll * (white + green + red);
            if (white > 0 && target <= white)
            {
                return 0;
            }
            target -= white;
            if (green > 0 && target <= green)
            {
                return 1;
            }
            target -= green;
            return red > 0 ? 2 : green > 0 ? 1 : white > 0 ? 0 : -1;
        }
        /// <summary>
        /// Price multiplier by tier: red ×16, green ×2, anything else ×1. A negative chest cost
        /// becomes 0 and the result is capped at int.MaxValue; a chest of 25 gives a red price of
        /// 400.
        /// </summary>
        internal static int Price(int smallChest, int tier)
        {
            float multiplier = tier == 2 ? 16f : tier == 1 ? 2f : 1f;
            return (int)Math.Min(
                int.MaxValue,
                Math.Max(0d, Math.Max(0, smallChest) * multiplier));
        }

        /// <summary>
        /// Passes the same tier weights and multipliers as RollTier and Price, so the expected
        /// reward matches what the shop rolls.
        /// </summary>
        internal static uint ExpectedReward(int smallChest, int items)
        {
            return GauntletEconomyPolicy.WeightedBasket(
                smallChest,
                new[] { .55f, .30f, .15f },
                new[] { 1f, 2f, 16f },
                items);
        }

        /// <summary>
        /// Adds the mean item price times the budget, half the mean equipment price and a quarter
        /// of the mean drone price, then rounds half away from zero. For example, items [25, 50]
        /// with budget 2 give 75, equipment [100] gives 50 and no drones give 0, a total of 125. A
        /// budget of zero or less pays nothing.
        /// </summary>
        internal static uint ClearReward(
            IEnumerable<int> items,
            IEnumerable<int> equipment,
            IEnumerable<int> drones,
            int itemBudget)
        {
            if (itemBudget <= 0)
            {
                return 0;
            }
            double value = Mean(items) * itemBudget + Mean(equipment) * .5 + Mean(drones) * .25;
            return (uint)Math.Min(uint.MaxValue, Math.Round(value, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Negative prices are skipped as absent, and an empty or all-negative list has mean 0.
        /// </summary>
        private static double Mean(IEnumerable<int> prices)
        {
            long sum = 0;
            long count = 0;
            foreach (int value in prices)
            {
                if (value < 0)
                {
                    continue;
                }
                sum += value;
                count++;
            }
            return count > 0 ? (double)sum / count : 0;
        }
    }
    internal sealed class GauntletShopVisuals : MonoBehaviour
    {
        private readonly List<Transform> shutters = new List<Transform>();
        private readonly List<Light> lights = new List<Light>();
        private float lift;

        /// <summary>
        /// Collects every renderer whose name starts with MerchantShutters. The five bay colliders
        /// are parented to the first shutter so they move with it, blocking the bays while it is
        /// down. Bays sit at x -24 to 24 in 12 m steps, the same spacing as the item counters.
        /// Lamps get one colour per bay, and the brazier glow sits just above the ready slot.
        /// </summary>
        internal static void Build(GameObject root)
        {
            var visuals = root.AddComponent<GauntletShopVisuals>();
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer.name.StartsWith("MerchantShutters", StringComparison.Ordinal))
                {
                    visuals.shutters.Add(renderer.transform);
                }
            }
            if (visuals.shutters.Count > 0)
            {
                for (int bay = 0; bay < 5; bay++)
                {
                    var door = new GameObject("Merchant shutter collision",
                        typeof(BoxCollider))
                    {
                        layer = LayerIndex.world.intVal
                    };
                    door.transform.SetParent(visuals.shutters[0], false);
                    door.transform.localPosition = new Vector3(
                        -24 + bay * 12, 3.2f, -174.7f);
                    door.GetComponent<BoxCollider>().size =
                        new Vector3(9f, 6.3f, .25f);
                }
            }
            Color[] colours =
            {
                new Color(.94f, .78f, .42f),
                new Color(.42f, .72f, 1f),
                new Color(1f, .65f, .30f),
                new Color(.60f, 1f, .70f),
                new Color(.95f, .55f, .65f)
            };
            for (int bay = 0; bay < 5; bay++)
            {
                var lamp = new GameObject(
                    "Merchant alcove lamp",
                    typeof(Light));
                lamp.transform.SetParent(root.transform, false);
                lamp.transform.localPosition = new Vector3(
                    -24 + bay * 12, 5f, -180f);
                var light = lamp.GetComponent<Light>();
                light.type = LightType.Point;
                light.color = colours[bay];
                light.range = 13f;
                light.intensity = 1.3f;
                light.shadows = LightShadows.None;
                visuals.lights.Add(light);
            }
            var brazier = new GameObject(
                "Ready brazier glow",
                typeof(Light));
            brazier.transform.SetParent(root.transform, false);
            brazier.transform.localPosition = new Vector3(0f, 2.8f, -171f);
            var glow = brazier.GetComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, .53f, .16f);
            glow.range = 10f;
            glow.intensity = 2f;
            glow.shadows = LightShadows.None;
        }

        /// <summary>
        /// Open means the AwaitingExit phase, read from the flow on the server and from RemotePhase
        /// on clients. Shutters move at 5 m per second of unscaled time, so the 7.5 m lift takes
        /// 1.5 s and still moves when time is scaled to zero.
        /// </summary>
        private void Update()
        {
            GauntletController current = GauntletController.Current;
            bool open = (NetworkServer.active
                ? current?.Flow.Phase
                : current?.RemotePhase) == GauntletPhase.AwaitingExit;
            lift = Mathf.MoveTowards(
                lift,
                open ? -7.5f : 0f,
                Time.unscaledDeltaTime * 5f);
            foreach (Transform shutter in shutters)
            {
                if (shutter)
                {
                    shutter.localPosition = Vector3.up * lift;
                }
            }
            foreach (Light light in lights)
            {
                if (light)
                {
                    light.intensity = open ? 1.3f : .15f;
                }
            }
        }

    }
    /// <summary>
    /// Chooses enemy spawn points in a ring around the fortress, caching per hull size which ground
    /// nodes can be walked to from the centre.
    /// </summary>
    internal sealed class GauntletSpawnRoutes
    {
        private readonly GauntletController owner;
        private NodeGraph graph;
        private int nodeCount;
        private readonly Dictionary<HullClassification, bool[]> reachable =
            new Dictionary<HullClassification, bool[]>();
        private readonly HashSet<string> warned = new HashSet<string>();

        internal GauntletSpawnRoutes(GauntletController owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// The inner ring is arena radius minus 10, kept between 30 and 80: radius 100 gives 80 and
        /// radius 35 gives 30. Cards that do not use the ground graph get a loose placement
        /// anywhere in that ring.
        /// </summary>
        internal bool Place(SpawnCard card, out DirectorPlacementRule placement)
        {
            placement = null;
            if (!card || !SceneInfo.instance)
            {
                return false;
            }
            Vector3 center = owner.Fortress.Center;
            float arenaRadius = owner.ArenaRadius;
            float minimum = Mathf.Min(80f, Mathf.Max(30f, arenaRadius - 10f));
            if (card.nodeGraphType != MapNodeGroup.GraphType.Ground)
            {
                placement = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = center,
                    minDistance = minimum,
                    maxDistance = arenaRadius
                };
                return true;
            }
            NodeGraph active = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
            if (!active)
            {
                return false;
            }
            // The reach cache is cleared whenever the graph object or its node count changes, so a
            // rebuilt graph is never read through stale indexes.
            if (active != graph || active.GetNodeCount() != nodeCount)
            {
                graph = active;
                nodeCount = graph.GetNodeCount();
                reachable.Clear();
            }
            HullMask hullMask = (HullMask)(1 << (int)card.hullSize);
            if (!reachable.TryGetValue(card.hullSize, out bool[] reaches))
            {
                // Only links that suit the hull and need no jump are kept. Reaches then marks
                // every node walkable from the node closest to the centre.
                var links = new List<(int From, int To)>();
                foreach (NodeGraph.NodeIndex from in graph.GetActiveNodesForHullMask(hullMask))
                {
                    foreach (NodeGraph.LinkIndex link in graph.GetActiveNodeLinks(from))
                    {
                        if (graph.IsLinkSuitableForHull(link, card.hullSize) &&
                            !graph.GetLinkNeedsJump(link, hullMask))
                        {
                            links.Add((from.nodeIndex, graph.GetLinkEndNode(link).nodeIndex));
                        }
                    }
                }
                NodeGraph.NodeIndex start = graph.FindClosestNode(
                    center,
                    card.hullSize,
                    float.PositiveInfinity);
                reaches = GauntletRoutePlan.Reaches(nodeCount, start.nodeIndex, links);
                reachable[card.hullSize] = reaches;
            }
            // Candidates must be in the ring, meet the card's flags and be reachable. Each
            // preference that follows, nodes more than 8 m below the centre and then nodes at
            // least 30 m from every living player, narrows the list only when it leaves at least
            // one node.
            List<NodeGraph.NodeIndex> candidates = graph.FindNodesInRangeWithFlagConditions(
                    center,
                    minimum,
                    arenaRadius,
                    hullMask,
                    card.requiredFlags,
                    card.forbiddenFlags,
                    false)
                .Where(node => node.nodeIndex >= 0 && node.nodeIndex < reaches.Length && reaches[node.nodeIndex])
                .ToList();
            List<NodeGraph.NodeIndex> preferred = candidates.Where(node =>
                    graph.GetNodePosition(node, out Vector3 point) &&
                    point.y < center.y - 8f)
                .ToList();
            if (preferred.Count > 0)
            {
                candidates = preferred;
            }
            CharacterBody[] players = PlayerCharacterMasterController.instances
                .Where(player => player && player.isConnected && player.master)
                .Select(player => player.master.GetBody())
                .Where(body => body && body.healthComponent && body.healthComponent.alive)
                .ToArray();
            List<NodeGraph.NodeIndex> distant = candidates.Where(node =>
                    graph.GetNodePosition(node, out Vector3 point) &&
                    players.All(player => (player.corePosition - point).sqrMagnitude >= 30f * 30f))
                .ToList();
            if (distant.Count > 0)
            {
                candidates = distant;
            }
            // With no candidate, the warning is logged once per card name and the caller gets
            // false.
            if (candidates.Count == 0)
            {
                if (warned.Add(card.name))
                {
                    GauntletPlugin.Log.LogWarning(
                        "No distant connected approach for " + card.name + " / " +
                        card.hullSize + ". Retrying without a close or disconnected spawn.");
                }
                return false;
            }
            // The pick uses the run's arena RNG, and the 0.1 m placement pins the spawn to the
            // chosen node.
            NodeGraph.NodeIndex chosen = candidates[
                owner.ArenaRng.RangeInt(0, candidates.Count)];
            graph.GetNodePosition(chosen, out Vector3 spawn);
            placement = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                position = spawn,
                minDistance = 0f,
                maxDistance = .1f
            };
            return true;
        }

    }
    internal static class GauntletStarterPolicy
    {
        internal const int Items = 3;

        /// <summary>
        /// With both white and green stock, a roll below .8 gives white, so 80% white and 20%
        /// green. With one kind only, that tier is used; with neither, the result is -1.
        /// </summary>
        internal static int Tier(double roll, int whites, int greens)
        {
            return whites > 0
                ? greens > 0 ? roll < .8 ? 0 : 1 : 0
                : greens > 0 ? 1 : -1;
        }
    }
    /// <summary>
    /// Hands each key up to slots items, one at a time: an item rolled by Next stays pending and is
    /// returned again on every call until Confirm counts it.
    /// </summary>
    internal sealed class GauntletStarterPlan<TKey, TItem>
    {
        private sealed class Grant
        {
            internal int Given;
            internal bool Pending;
            internal TItem Item;
        }

        private readonly Dictionary<TKey, Grant> grants = new Dictionary<TKey, Grant>();
        private readonly HashSet<TKey> announced = new HashSet<TKey>();

        internal int Given(TKey key)
        {
            return grants.TryGetValue(key, out Grant grant) ? grant.Given : 0;
        }

        /// <summary>
        /// Returns false once the key has all its slots, or when a fresh roll fails valid; that
        /// invalid roll is not kept, so the next call rolls again. A pending item is returned
        /// without rolling, so a grant that could not be delivered is retried with the same item.
        /// </summary>
        internal bool Next(
            TKey key,
            Func<TItem> roll,
            Func<TItem, bool> valid,
            out TItem item,
            int slots)
        {
            item = default(TItem);
            if (!grants.TryGetValue(key, out Grant grant))
            {
                grant = new Grant();
                grants.Add(key, grant);
            }
            if (grant.Given >= slots)
            {
                return false;
            }
            if (!grant.Pending)
            {
                TItem chosen = roll();
                if (!valid(chosen))
                {
                    return false;
                }
                grant.Item = chosen;
                grant.Pending = true;
            }
            item = grant.Item;
            return true;
        }

        /// <summary>
        /// Only a pending grant can be confirmed, so a second Confirm without a new Next returns
        /// false and does not count twice.
        /// </summary>
        internal bool Confirm(TKey key)
        {
            if (!grants.TryGetValue(key, out Grant grant) || !grant.Pending)
            {
                return false;
            }
            grant.Pending = false;
            grant.Given++;
            return true;
        }

        /// <summary>
        /// Returns true when every distinct participant has received all its slots and at least one
        /// of them was not yet announced, then marks them all. An empty list, or a set fully
        /// announced before, gives false.
        /// </summary>
        internal bool Announce(IEnumerable<TKey> participants, Func<TKey, int> slots)
        {
            TKey[] keys = participants.Distinct().ToArray();
            if (keys.Length == 0 ||
                keys.Any(key => Given(key) < slots(key)) ||
                keys.All(announced.Contains))
            {
                return false;
            }
            foreach (TKey key in keys)
            {
                announced.Add(key);
            }
            return true;
        }
    }
}
