/*
 * Sweeps free, unclaimed drops while the party is in the castle arena. Droplets still in flight
 * are forced to become pickups, and each pickup is offered round-robin to living players. In carry
 * mode, whatever nobody can take is recorded with its owner and destroyed, along with the unchosen
 * remainder of option pickers. The carried records sit in two index-aligned lists and are
 * respawned in a spiral about a second after the next arena arrival. A round clear runs a
 * grant-only sweep at once and then retries on a timer while the same round and cycle stay
 * current; portal travel runs the carrying sweep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using RoR2BepInExPack;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal sealed class GauntletPortalLoot : MonoBehaviour
{
    /// <summary>
    /// Pickup records waiting for the next arena; carriedOwners holds the owner for the record at
    /// the same index, so both lists are always added to and cleared together.
    /// </summary>
    private readonly List<GenericPickupController.CreatePickupInfo> carried = new();
    private readonly List<NetworkInstanceId> carriedOwners = new();
    /// <summary>
    /// Round-robin cursor kept across sweeps; it is reduced modulo the current player count before
    /// use, so a shrinking party cannot push it out of range.
    /// </summary>
    private int nextPlayer;
    /// <summary>
    /// Shared by all instances and loaded at most once, on the first non-command-cube picker that
    /// needs preserving.
    /// </summary>
    private static GameObject optionPrefab;
    /// <summary>
    /// Limits the grant-failure warning to one log line per round clear.
    /// </summary>
    private bool clearWarning;

    /// <summary>
    /// True when the item or a parent belongs to a shop, purchase or paid-loot setup; such items
    /// are never granted, carried or destroyed by the sweep.
    /// </summary>
    private static bool PaidStock(Component item) =>
        item.GetComponent<GauntletPaidLoot>() ||
        item.GetComponentInParent<FortressServiceTag>() ||
        item.GetComponentInParent<PurchaseInteraction>() ||
        item.GetComponentInParent<ShopTerminalBehavior>();

    internal void Collect() => Collect(false);

    // Leave an item choice in place when requested; otherwise carry it to the next arrival.
    private void Collect(bool leaveChoicesInPlace)
    {
        GauntletController owner = GetComponent<GauntletController>();
        // Only the server sweeps, and only inside the castle when the loot policy allows sweeping
        // for the current scene type.
        if (!NetworkServer.active || !owner || !owner.Fortress.InCastle ||
            !GauntletLootPolicy.Sweep(GauntletRounds.IsBazaar))
            return;

        // Droplets still in flight are turned into pickups now so the scan below sees them; the
        // tracker list is copied because initialization changes it.
        foreach (PickupDropletController droplet in InstanceTracker.GetInstancesList<PickupDropletController>().ToArray())
            if (droplet && !PaidStock(droplet)) droplet.ForcePickupInitialization();

        // Snapshot of connected players with a living body and an inventory; if it is empty,
        // nothing is granted and every pickup falls through to carrying.
        CharacterBody[] players = RoR2.PlayerCharacterMasterController.instances
            .Where(static player => player && player.isConnected && player.master)
            .Select(static player => player.master.GetBody())
            .Where(static body => body && body.healthComponent && body.healthComponent.alive && body.inventory)
            .ToArray();

        // Iterates a copy because granting and destroying pickups change the tracker list.
        foreach (GenericPickupController pickup in InstanceTracker.GetInstancesList<GenericPickupController>().ToArray())
        {
            // Command/Lunar/Elite-equipment picker spheres can contain another GenericPickupController.
            // They are preserved later as the unchosen arena reward, not stolen here as ordinary pickups.
            if (pickup && !PaidStock(pickup) && !pickup.GetComponent<PickupPickerController>() &&
                !NativeAccess.Get<bool>(pickup, "consumed"))
            {
                // Pickups with no catalog definition are skipped entirely: neither granted nor
                // carried.
                PickupDef definition = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex);
                if (definition != null)
                {
                    float originalWait = pickup.waitDuration;
                    bool taken = false;
                    try
                    {
                        // A zero wait lets a fresh drop be interacted with at once; the finally
                        // block puts the original wait back whenever the pickup still exists.
                        pickup.waitDuration = 0f;
                        for (int attempt = 0; attempt < players.Length; attempt++)
                        {
                            // Starts at the cursor and wraps; with 3 players and nextPlayer 2, the
                            // attempts visit indexes 2, 0, 1.
                            int playerIndex = (nextPlayer + attempt) % players.Length;
                            CharacterBody body = players[playerIndex];
                            // Equipment is only offered to players whose equipment slot is empty,
                            // so the grant never swaps out held equipment.
                            if (definition.equipmentIndex != RoR2.EquipmentIndex.None &&
                                body.inventory.currentEquipmentIndex != RoR2.EquipmentIndex.None)
                                continue;
                            Interactor interactor = body.GetComponent<Interactor>();
                            if (!interactor || pickup.GetInteractability(interactor) != Interactability.Available) continue;
                            pickup.OnInteractionBegin(interactor);
                            // The grant counts as successful only if the pickup was destroyed or
                            // marked consumed by the interaction.
                            if (!pickup || NativeAccess.Get<bool>(pickup, "consumed"))
                            {
                                // The next pickup starts with the following player; a grant to
                                // index 2 of 3 sets the cursor to 0.
                                nextPlayer = (playerIndex + 1) % players.Length;
                                taken = true;
                                break;
                            }
                        }
                    }
                    finally { if (pickup) pickup.waitDuration = originalWait; }

                    // In grant-only mode, ungranted pickups stay on the ground so a later retry
                    // can try them again.
                    if (!taken && !leaveChoicesInPlace)
                    {
                        carried.Add(new GenericPickupController.CreatePickupInfo
                        {
                            pickup = pickup.pickup, rotation = pickup.transform.rotation,
                            duplicated = pickup.Duplicated, recycled = pickup.Recycled
                        });
                        carriedOwners.Add(owner.Loot.OwnerOf(pickup));
                        // The record already holds everything needed to recreate the pickup, so
                        // the original is removed from every client.
                        NetworkServer.Destroy(pickup.gameObject);
                    }
                }
            }
        }

        // Grant-only mode never touches option pickers.
        if (leaveChoicesInPlace) return;

        // Keep only the genuinely unclaimed option remainder.
        foreach (PickupPickerController picker in InstanceTracker.GetInstancesList<PickupPickerController>().ToArray())
        {
            if (!picker || PaidStock(picker) || !picker.available || !picker.pickupThatGeneratedOptions.HasValue) continue;
            // Unclaimed choices equal allowed grabs minus grabs made; 3 allowed and 1 made leaves
            // 2, which becomes the carried record's maxOptionCount.
            int remaining = NativeAccess.Get<int>(picker, "_grabNumbers") - NativeAccess.Get<int>(picker, "numberOfPickUpsSelected");
            if (remaining <= 0) continue;
            bool commandCube = picker.name.IndexOf("CommandCube", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!commandCube && !optionPrefab)
                optionPrefab = Addressables.LoadAssetAsync<GameObject>(
                    RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_OptionPickup.OptionPickup_prefab).WaitForCompletion();
            // Command-cube pickers are recreated with the command cube prefab and all others with
            // the option pickup prefab; if the chosen prefab is missing, the picker is left in
            // place.
            GameObject prefab = commandCube ? RoR2.Artifacts.CommandArtifactManager.commandCubePrefab : optionPrefab;
            if (!prefab)
            {
                GauntletPlugin.Log.LogWarning("Unable to preserve a choice pickup: its native prefab is unavailable.");
                continue;
            }
            // The options array is cloned so the record does not depend on the picker that is
            // destroyed next.
            carried.Add(new GenericPickupController.CreatePickupInfo
            {
                pickup = picker.pickupThatGeneratedOptions.Value, pickerOptions = (PickupPickerController.Option[])picker.options.Clone(),
                maxOptionCount = remaining, prefabOverride = prefab, rotation = Quaternion.identity
            });
            carriedOwners.Add(owner.Loot.OwnerOf(picker));
            NetworkServer.Destroy(picker.gameObject);
        }
    }

    internal void RoundCleared()
    {
        if (!NetworkServer.active) return;
        clearWarning = false;
        // The first in-place sweep runs synchronously, and the coroutine then keeps retrying.
        CollectInPlace();
        StartCoroutine(CollectAfterClear());
    }

    // The arena round result must progress even if a grant fails; collection retries after the clear.
    private void CollectInPlace()
    {
        // Failures are caught so the caller's round progression is never interrupted by a grant
        // error.
        try { Collect(true); }
        catch (Exception e) {
            if (!clearWarning) GauntletPlugin.Log.LogWarning("A free-drop grant failed; round progression continues and collection will retry. " + e);
            clearWarning = true;
        }
    }

    // Retry the sweep while the same round is still being managed.
    private System.Collections.IEnumerator CollectAfterClear()
    {
        GauntletController owner = GetComponent<GauntletController>();
        // Round and cycle are captured so retries stop as soon as the flow moves on.
        int round = owner.Flow.Round, cycle = owner.Flow.Cycle;
        // Up to 24 attempts: the first after 0.6 s, then one per second, which is about 23.6 s in
        // all.
        for (int attempt = 0; attempt < 24; attempt++)
        {
            yield return new WaitForSeconds(attempt == 0 ? .6f : 1f);
            if (!owner || owner.ShuttingDown || !owner.CollectLoot || owner.Flow.Round != round ||
                owner.Flow.Cycle != cycle || !owner.Fortress.CanManage) break;
            CollectInPlace();
        }
    }

    internal void Arrived()
    {
        // Restoring is skipped when the policy forbids it or nothing is carried.
        if (!NetworkServer.active || !GauntletLootPolicy.Restore(GauntletRounds.IsBazaar) || carried.Count == 0) return;
        StartCoroutine(Restore());
    }

    private System.Collections.IEnumerator Restore()
    {
        yield return new WaitForSeconds(1f);
        GauntletController owner = GetComponent<GauntletController>();
        // Exiting here keeps the carried lists for a later arrival, for example while the party is
        // in the bazaar.
        if (!owner || !SceneInfo.instance || !owner.Fortress.InCastle || GauntletRounds.IsBazaar) yield break;

        // The destination spawn/ward is not guaranteed before the first update after scene load.
        // Retain the carried definitions until a concrete valid point exists.
        CharacterBody body = null;
        // Waits up to 40 × 0.25 s, about 10 s, for any player body; the body only has to exist,
        // not be alive.
        for (int attempt = 0; attempt < 40 && !body; attempt++)
        {
            body = RoR2.PlayerCharacterMasterController.instances
                .Where(static player => player && player.isConnected && player.master)
                .Select(static player => player.master.GetBody())
                .FirstOrDefault(static value => value);
            if (!body) yield return new WaitForSeconds(.25f);
        }

        InfiniteTowerSafeWardController ward = NativeAccess.Get<InfiniteTowerSafeWardController>(owner.Run, "safeWardController");
        if (!body && !ward)
        {
            GauntletPlugin.Log.LogWarning("Choice rewards retained for the next arrival: no valid player/ward spawn position yet.");
            yield break;
        }

        // The player's feet are preferred, and the run's safe ward is used only when no body was
        // found.
        Vector3 origin = body ? body.footPosition : ward.transform.position;
        GenericPickupController.CreatePickupInfo[] drops = carried.ToArray();
        NetworkInstanceId[] dropOwners = carriedOwners.ToArray();
        // The lists are cleared only once a position is known, so every early exit above keeps the
        // records.
        carried.Clear();
        carriedOwners.Clear();
        for (int index = 0; index < drops.Length; index++)
        {
            GenericPickupController.CreatePickupInfo info = drops[index];
            // Each drop turns about 2.4 rad further and moves 0.12 further out. Index 0 lands at
            // origin + (2, 1, 0), and index 1 lands at radius 2.12, so drops do not stack.
            float angle = index * 2.399963f;
            info.position = origin + new Vector3(Mathf.Cos(angle), .5f, Mathf.Sin(angle)) * (2f + .12f * index);
            // The record is copied into a local for each iteration, so each creation callback
            // given to owner.Loot.Claim along with the recorded owner builds its own drop.
            owner.Loot.Claim(dropOwners[index], () => GenericPickupController.CreatePickup(ref info));
        }
    }
}
