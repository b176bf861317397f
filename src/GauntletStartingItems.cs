/*
 * Hands out each participating player's starter items and equipment on the server, at most once
 * per second while the arena is live in the castle. Tick goes through every connected player and
 * builds tier-1 and tier-2 pools filtered for that player's inventory. It then asks the shared
 * plan for the next item until the player's slot count is reached. A loadout choice is used unless
 * it is empty or disabled, in which case a random roll fills the slot. The plan counts what each
 * player has received and decides when to announce that everyone is done. Failures are caught per
 * player and retried on a later tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    sealed class GauntletStartingItems
    {
        /// <summary>
        /// Created on the first live tick from the run seed, and shared by every player's random
        /// rolls.
        /// </summary>
        Xoroshiro128Plus rng;
        /// <summary>
        /// Unscaled time of the next allowed pass, so pausing or slow motion does not delay grants.
        /// </summary>
        float nextAttempt;
        readonly GauntletStarterPlan<NetworkUserId, UniquePickup> plan = new GauntletStarterPlan<NetworkUserId, UniquePickup>();
        /// <summary>
        /// Players already warned about a failed grant, so a failure that repeats every second is
        /// logged once until that player gets a clean pass.
        /// </summary>
        readonly HashSet<NetworkUserId> warned = new HashSet<NetworkUserId>();

        internal void Tick(GauntletController owner)
        {
            if (!NetworkServer.active || !owner || GauntletController.Current != owner || owner.ShuttingDown || !owner.ArenaReady || !owner.Fortress.InCastle || owner.Run.isGameOverServer || owner.Run.NetworkinSceneTransition || Time.unscaledTime < nextAttempt) return;
            nextAttempt = Time.unscaledTime + 1f;
            if (rng == null) rng = new Xoroshiro128Plus(owner.Run.seed ^ 23455062597846354UL);
            foreach (var controller in PlayerCharacterMasterController.instances)
            {
                NetworkUser user = controller && controller.isConnected ? controller.networkUser : null;
                CharacterMaster master = user && user.isParticipating ? user.master : null;
                CharacterBody body = master ? master.GetBody() : null;
                Inventory inventory = master ? master.inventory : null;
                if (!user || !owner.Meta.Ready(user)) continue;
                var participant = owner.Meta.For(user);
                int slots = GauntletMetaPolicy.Slots(participant.Career.Armory);
                if (!user || !body || !body.healthComponent || !body.healthComponent.alive || !inventory || inventory.inventoryDisabled) continue;
                // Players whose item slots and equipment are both done are skipped without
                // rebuilding any pools.
                if (plan.Given(user.id) >= slots && participant.EquipmentGiven) continue;
                List<PickupIndex> whites, greens;
                PickupIndex[] choices;
                try
                {
                    whites = Eligible(owner.Run.availableTier1DropList, inventory, ItemTier.Tier1);
                    greens = Eligible(owner.Run.availableTier2DropList, inventory, ItemTier.Tier2);
                    choices = owner.Meta.Loadout(user);
                    // Each pass asks the plan for another item, up to the slot count; NextChoice
                    // supplies the candidate and only valid pickups are accepted.
                    while (plan.Next(user.id, () => NextChoice(), value => value.isValid, out var item, slots))
                    {
                        var definition = PickupCatalog.GetPickupDef(item.pickupIndex);
                        long before = Count(inventory);
                        try { inventory.GiveItemPermanent(definition.itemIndex, 1); }
                        catch { if (Count(inventory) > before) plan.Confirm(user.id); throw; }
                        plan.Confirm(user.id);
                        GenericPickupController.SendPickupMessage(master, item, 1);
                    }
                    if (!participant.EquipmentGiven)
                    {
                        // The loadout holds item choices first and the equipment at index slots:
                        // with 3 slots, choices[0..2] are items and choices[3] is equipment, and a
                        // loadout of 3 or fewer entries carries no equipment.
                        var equipment = choices.Length > slots ? PickupCatalog.GetPickupDef(choices[slots]) : null;
                        // Equipment is only set when the player holds none, so it never replaces
                        // something already carried.
                        if (equipment != null && equipment.equipmentIndex != EquipmentIndex.None && inventory.currentEquipmentIndex == EquipmentIndex.None)
                        {
                            try { var location = inventory.activeEquipmentLocation; inventory.SetEquipmentIndex(equipment.equipmentIndex, ref location); }
                            finally { if (inventory.currentEquipmentIndex == equipment.equipmentIndex) participant.EquipmentGiven = true; }
                        }
                        participant.EquipmentGiven = true;
                    }
                    // A complete pass clears the warning, so a later failure for this player is
                    // logged again.
                    warned.Remove(user.id);
                }
                catch (Exception exception)
                {
                    if (warned.Add(user.id)) GauntletPlugin.Log.LogWarning("Starter items will retry for a player: " + exception);
                }

                UniquePickup NextChoice()
                {
                    // The next choice is the one at the count already given, so each confirmed
                    // grant moves on to the following loadout entry.
                    int given = plan.Given(user.id);
                    var chosen = given < choices.Length ? choices[given] : PickupIndex.none;
                    var definition = PickupCatalog.GetPickupDef(chosen);
                    // A missing, unknown or disabled choice falls back to a random white or green.
                    return chosen == PickupIndex.none || definition == null || inventory.IsItemDisabled(definition.itemIndex)
                        ? Roll(whites, greens) : new UniquePickup(chosen);
                }
            }
            // Only once every participating user is ready does the plan check everyone's progress
            // against their slot count; a null participant counts as Armory 0.
            if (NetworkUser.AllParticipatingNetworkUsersReady() && plan.Announce(NetworkUser.readOnlyInstancesList.Where(user => user && user.isParticipating).Select(user => user.id), id =>
            {
                var u = NetworkUser.readOnlyInstancesList.FirstOrDefault(x => x && x.id.Equals(id));
                return GauntletMetaPolicy.Slots(owner.Meta.For(u)?.Career.Armory ?? 0);
            }))
                try { GauntletPortals.Announce("Starting items have been granted!"); }
                catch (Exception exception) { GauntletPlugin.Log.LogWarning("Starter grant notification failed: " + exception); }
        }

        /// <summary>
        /// Keeps visible pickups of the requested tier that are not tagged CannotCopy or
        /// HoldoutZoneRelated and are not disabled for this inventory, with duplicates removed.
        /// </summary>
        static List<PickupIndex> Eligible(IEnumerable<PickupIndex> pool, Inventory inventory, ItemTier tier) =>
            pool.Where(index =>
            {
                var pickup = PickupCatalog.GetPickupDef(index);
                var item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
                return item && !item.hidden && item.tier == tier && !item.ContainsTag(ItemTag.CannotCopy) && !item.ContainsTag(ItemTag.HoldoutZoneRelated) && !inventory.IsItemDisabled(item.itemIndex);
            })
            .Distinct()
            .ToList();

        UniquePickup Roll(List<PickupIndex> whites, List<PickupIndex> greens)
        {
            // The policy returns 0 to draw from whites, another value to draw from greens, or a
            // negative value when neither pool can be used, which yields an empty pickup.
            int tier = GauntletStarterPolicy.Tier(rng.nextNormalizedFloat, whites.Count, greens.Count);
            if (tier < 0) return UniquePickup.none;
            var pool = tier == 0 ? whites : greens;
            // RangeInt excludes its upper bound, so every index of the chosen pool can be drawn.
            return new UniquePickup(pool[rng.RangeInt(0, pool.Count)]);
        }

        /// <summary>
        /// Totals permanent stacks across the whole item catalog and counts negatives as zero; Tick
        /// compares the totals from before and after a give to tell whether it landed.
        /// </summary>
        internal static long Count(Inventory inventory)
        {
            long count = 0;
            foreach (var item in ItemCatalog.allItems) count += Math.Max(0, inventory.GetItemCountPermanent(item));
            return count;
        }
    }
}
