/*
 * A server-side component on the gauntlet controller that hands free dropped items to players and
 * keeps unclaimed ones for a later arrival. Collect first turns droplets still in flight into
 * pickups. It then offers each unconsumed free pickup to living players in rotation, and in full
 * mode it records and destroys pickups no one took and open choice pickers. RoundCleared runs a
 * non-destructive pass at once and repeats it on a timer while the round is unchanged. Arrived
 * later re-creates the recorded entries around a player or the safe ward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BazaarGauntlet {
    // Carries unclaimed drops through the portal to the next arrival.
    internal sealed class GauntletPortalLoot : MonoBehaviour {
        /// <summary>
        /// Entries waiting to be placed by Restore. Collect adds to this list in full mode, and
        /// only Restore empties it.
        /// </summary>
        private readonly List<GenericPickupController.CreatePickupInfo> carried=new List<GenericPickupController.CreatePickupInfo>();
        /// <summary>
        /// nextPlayer is where the next offer rotation starts. optionPrefab is loaded once, the
        /// first time a non-command picker is kept. clearWarning keeps a failing collection from
        /// logging more than once per clear.
        /// </summary>
        private int nextPlayer; private static GameObject optionPrefab; private bool clearWarning;
        // Native service completions may also expose pickup controllers. Never harvest,
        // vaporize, or retain those paid services as a round/bazaar reward.
        private static bool PaidStock(Component item) {
            // The checks include parent objects, so pickups that sit under a terminal or purchase
            // interaction are also treated as paid.
            return item.GetComponent<GauntletPaidLoot>() ||
                item.GetComponentInParent<FortressServiceTag>() ||
                item.GetComponentInParent<PurchaseInteraction>() ||
                item.GetComponentInParent<ShopTerminalBehavior>();
        }
        internal void Collect() { Collect(false); }

        // Grant free grounded drops to living players in turn. Unless choices are
        // left in place, whatever no one can take is carried to the next arrival.
        private void Collect(bool leaveChoicesInPlace) {
            var owner=GetComponent<GauntletController>();
            // Collection needs the server, a controller inside the castle, and a loot policy that
            // allows a sweep for the current scene kind.
            if (!NetworkServer.active || !owner || !owner.Fortress.InCastle ||
                !GauntletLootPolicy.Sweep(GauntletRounds.IsBazaar)) return;
            // Forcing initialization turns droplets that are still falling into pickup objects, so
            // the loop below can see them.
            foreach (var drop in InstanceTracker.GetInstancesList<PickupDropletController>().ToArray())
                if (drop && !PaidStock(drop)) drop.ForcePickupInitialization();
            // Only connected players with a living body and an inventory take part, and this set
            // is taken once for the whole pass.
            var bodies=PlayerCharacterMasterController.instances
                .Where(player=>player && player.isConnected && player.master)
                .Select(player=>player.master.GetBody())
                .Where(value=>value && value.healthComponent && value.healthComponent.alive && value.inventory)
                .ToArray();
            // The tracker list is copied because granting or destroying a pickup can change it
            // during the loop.
            foreach (GenericPickupController controller in InstanceTracker.GetInstancesList<GenericPickupController>().ToArray()) {
                if (!controller || PaidStock(controller) ||
                    controller.GetComponent<PickupPickerController>() || NativeAccess.Get<bool>(controller,"consumed")) continue;
                PickupDef definition=PickupCatalog.GetPickupDef(controller.pickup.pickupIndex);
                bool granted=false;
                if (definition!=null) {
                    // Skip the per-player wait while granting, then restore it.
                    float savedWait=controller.waitDuration;
                    try {
                        controller.waitDuration=0f;
                        for (int offset=0; offset<bodies.Length; offset++) {
                            // Example: with 3 bodies and nextPlayer at 2, the offers go to bodies
                            // 2, 0 and 1 in that order. If body 0 takes the pickup, nextPlayer
                            // becomes 1.
                            int index=(nextPlayer+offset)%bodies.Length; var body=bodies[index];
                            // An equipment pickup skips any player who already holds equipment, so
                            // this pass never replaces a held item.
                            if (definition.equipmentIndex!=EquipmentIndex.None &&
                                body.inventory.currentEquipmentIndex!=EquipmentIndex.None) continue;
                            var interactor=body.GetComponent<Interactor>();
                            if (!interactor || controller.GetInteractability(interactor)!=Interactability.Available) continue;
                            controller.OnInteractionBegin(interactor);
                            // A grant counts as made if the interaction destroyed the controller
                            // or marked it consumed.
                            if (!controller || NativeAccess.Get<bool>(controller,"consumed")) {
                                nextPlayer=(index+1)%bodies.Length; granted=true; break;
                            }
                        }
                    }
                    finally { if (controller) controller.waitDuration=savedWait; }
                    // An ungranted drop is carried to the next arrival.
                    if (!granted && !leaveChoicesInPlace) {
                        // The record keeps the pickup, its rotation and its duplicated and
                        // recycled flags, but not its position, because Restore assigns a new one.
                        carried.Add(new GenericPickupController.CreatePickupInfo {
                            pickup=controller.pickup,
                            rotation=controller.transform.rotation,
                            duplicated=controller.Duplicated,
                            recycled=controller.Recycled
                        });
                        NetworkServer.Destroy(controller.gameObject);
                    }
                }
            }
            // In-place passes stop here and leave choice pickers untouched.
            if (leaveChoicesInPlace) return;
            foreach (var picker in InstanceTracker.GetInstancesList<PickupPickerController>().ToArray()) {
                if (!picker || PaidStock(picker) || !picker.available || !picker.pickupThatGeneratedOptions.HasValue) continue;
                // PickupPickerController owns the authoritative remaining slot count.
                int remaining=NativeAccess.Get<int>(picker,"_grabNumbers")-NativeAccess.Get<int>(picker,"numberOfPickUpsSelected");
                // A name containing "CommandCube", in any case, selects the command cube prefab.
                // Any other picker uses the option pickup prefab.
                bool command=picker.name.IndexOf("CommandCube",StringComparison.OrdinalIgnoreCase)>=0;
                if (remaining<=0) continue;
                // WaitForCompletion blocks until the asset has loaded, and the static cache means
                // it loads only once.
                if (!command && !optionPrefab) optionPrefab=Addressables.LoadAssetAsync<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_OptionPickup.OptionPickup_prefab).WaitForCompletion();
                GameObject source=command ? CommandArtifactManager.commandCubePrefab : optionPrefab;
                // When no prefab is available, the picker stays where it is and is not recorded.
                if (!source) { GauntletPlugin.Log.LogWarning("Unable to preserve a choice pickup: its native prefab is unavailable."); continue; }
                carried.Add(new GenericPickupController.CreatePickupInfo {
                    pickup=picker.pickupThatGeneratedOptions.Value,
                    pickerOptions=(PickupPickerController.Option[])picker.options.Clone(),
                    maxOptionCount=remaining,
                    prefabOverride=source,
                    rotation=Quaternion.identity
                });
                // The picker is destroyed only after its record has been added.
                NetworkServer.Destroy(picker.gameObject);
            }
        }

        /// <summary>
        /// A new clear resets the warning flag, runs one immediate in-place pass, and then starts
        /// the timed retries.
        /// </summary>
        internal void RoundCleared() {
            if (!NetworkServer.active) return;
            clearWarning=false;
            CollectInPlace();
            StartCoroutine(CollectAfterClear());
        }

        // Purchase effects and cleanup callbacks are asynchronous. Repeat briefly
        // after clear instead of trusting one snapshot while the arena is occupied.
        private void CollectInPlace() {
            // Exceptions are caught so the round can still progress, and only the first failure in
            // each clear is logged.
            try { Collect(true); }
            catch (Exception exception) {
                if (!clearWarning) GauntletPlugin.Log.LogWarning("A free-drop grant failed; round progression continues and collection will retry. "+exception);
                clearWarning=true;
            }
        }
        private IEnumerator CollectAfterClear() {
            // Round and cycle are captured so that the retries stop once the flow has moved on.
            var owner=GetComponent<GauntletController>(); int round=owner.Flow.Round; int cycle=owner.Flow.Cycle;
            // There are 24 attempts, the first after 0.6 s and each later one after 1 s, which
            // covers about 23.6 s in total.
            for (int attempt=0; attempt<24; attempt++) {
                yield return new WaitForSeconds(attempt==0?0.6f:1f);
                // Retries stop on shutdown, when loot collection is turned off, when the round or
                // cycle changes, or when the fortress can no longer be managed.
                if (!owner || owner.ShuttingDown || !owner.CollectLoot || owner.Flow.Round!=round ||
                    owner.Flow.Cycle!=cycle || !owner.Fortress.CanManage) yield break;
                CollectInPlace();
            }
        }

        internal void Arrived() {
            // Restoring happens only on the server, only when the policy allows it for this scene
            // kind, and only when something has been carried.
            if (!NetworkServer.active || !GauntletLootPolicy.Restore(GauntletRounds.IsBazaar) || carried.Count==0) return;
            StartCoroutine(Restore());
        }

        private IEnumerator Restore() {
            // Give the arrival scene a moment to settle before placing carried rewards.
            yield return new WaitForSeconds(1f);
            var owner=GetComponent<GauntletController>();
            // The checks are made again after the wait. If the arrival is in the bazaar, the
            // carried list stays intact.
            if (!owner || !SceneInfo.instance || !owner.Fortress.InCastle || GauntletRounds.IsBazaar) yield break;
            CharacterBody referencePlayer=null;
            // A player's master can exist before its body; wait briefly for one.
            for (int frame=0; frame<40 && !referencePlayer; frame++) {
                referencePlayer=PlayerCharacterMasterController.instances
                    .Where(player=>player && player.isConnected && player.master)
                    .Select(player=>player.master.GetBody())
                    .FirstOrDefault(value=>value);
                if (!referencePlayer) yield return new WaitForSeconds(0.25f);
            }
            // The run's safe ward, read from a private field, is the fallback origin when no
            // player body is found.
            var ward=NativeAccess.Get<InfiniteTowerSafeWardController>(owner.Run,"safeWardController");
            if (!referencePlayer && !ward) {
                // Never place rewards at a zero origin; keep them for the next arrival.
                GauntletPlugin.Log.LogWarning("Choice rewards retained for the next arrival: no valid player/ward spawn position yet.");
                yield break;
            }
            // A player's feet are preferred as the origin over the ward position.
            Vector3 origin=referencePlayer ? referencePlayer.footPosition : ward.transform.position;
            // The list is copied and cleared before placement, so each entry is placed once, and
            // anything collected later goes into the fresh list.
            var items=carried.ToArray(); carried.Clear();
            for (int i=0; i<items.Length; i++) {
                var info=items[i];
                // Each item turns a further 2.399963 radians, about 137.5 degrees. The radius
                // starts at 2 and grows by 0.12 per item, so item 0 lands 2 units along +x and
                // item 10 lands 3.2 units out, all 0.5 units above the origin.
                float angle=i*2.399963f;
                info.position=origin+new Vector3(Mathf.Cos(angle),0.5f,Mathf.Sin(angle))*(2f+0.12f*i);
                GenericPickupController.CreatePickup(ref info);
            }
        }
    }
}
