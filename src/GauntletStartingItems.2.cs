/*
 * Grants each living, participating player a set of starter items on the server, checking at most
 * once per second while the arena is ready and the party is in the castle. For each player it
 * builds white and green pools filtered against that player's inventory, then lets the plan hand
 * out rolled pickups one at a time, confirming each grant after it lands. A failure for one player
 * is logged once and retried on later ticks without blocking the others. When every participating
 * user is ready, the plan decides whether to announce the grant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal sealed class GauntletStartingItems
{
	private Xoroshiro128Plus rng;
	private float nextAttempt;
	private readonly GauntletStarterPlan<NetworkUserId,UniquePickup> plan=new GauntletStarterPlan<NetworkUserId,UniquePickup>();
	private readonly HashSet<NetworkUserId> warned=new HashSet<NetworkUserId>();
	internal void Tick(GauntletController owner){
		// Only the server's current controller acts, and only in a stable, live arena; otherwise
		// nothing is granted and the throttle is left untouched.
		if(!NetworkServer.active||!owner||GauntletController.Current!=owner||owner.ShuttingDown||!owner.ArenaReady||!owner.Fortress.InCastle||owner.Run.isGameOverServer||owner.Run.NetworkinSceneTransition||Time.unscaledTime<nextAttempt)return;
		// Unscaled time keeps the one-second retry interval independent of time scale.
		nextAttempt=Time.unscaledTime+1f;
		// Created once per instance from the run seed, so the same seed gives the same sequence of
		// starter rolls.
		rng??=new Xoroshiro128Plus(owner.Run.seed^0x53544152544552ul);
		foreach(PlayerCharacterMasterController controller in PlayerCharacterMasterController.instances){
			NetworkUser user=controller&&controller.isConnected?controller.networkUser:null;
			CharacterMaster master=user&&user.isParticipating?user.master:null;
			CharacterBody body=master?master.GetBody():null;
			Inventory inventory=master?master.inventory:null;
			// Each lookup is null-guarded, so a disconnected, dead, non-participating or
			// disabled-inventory player is just skipped and picked up on a later tick; players the
			// plan already counts at three skip pool building.
			if(!user||!body||!body.healthComponent||!body.healthComponent.alive||!inventory||inventory.inventoryDisabled||plan.Given(user.id)>=3)continue;
			// Pools are built per player because eligibility depends on that player's disabled
			// items.
			try{
				List<PickupIndex> whites=Eligible(owner.Run.availableTier1DropList,inventory,ItemTier.Tier1);
				List<PickupIndex> greens=Eligible(owner.Run.availableTier2DropList,inventory,ItemTier.Tier2);
				// The predicate rejects the invalid pickup Roll returns when no tier is available,
				// and the loop ends when the plan stops handing out pickups.
				while(plan.Next(user.id,()=>Roll(whites,greens),candidate=>candidate.isValid,out UniquePickup pickup)){
					PickupDef definition=PickupCatalog.GetPickupDef(pickup.pickupIndex);
					// If the grant throws after the item was already added, the higher count still
					// confirms it so a retry cannot grant it twice; the exception is rethrown to
					// the per-player handler.
					long before=Count(inventory);
					try{inventory.GiveItemPermanent(definition.itemIndex);}
					catch{if(Count(inventory)>before)plan.Confirm(user.id);throw;}
					plan.Confirm(user.id);
					GenericPickupController.SendPickupMessage(master,pickup);
				}
				// A clean pass clears the warning flag so a later failure is logged again.
				warned.Remove(user.id);
			}catch(Exception exception){if(warned.Add(user.id))GauntletPlugin.Log.LogWarning("Starter items will retry for a player: "+exception);}
		}
		if(!NetworkUser.AllParticipatingNetworkUsersReady())return;
		// Only participating users are passed; a failed notification is logged instead of thrown.
		if(plan.Announce(NetworkUser.readOnlyInstancesList.Where(user=>user&&user.isParticipating).Select(user=>user.id)))try{GauntletPortals.Announce("Starting items have been granted!");}catch(Exception exception){GauntletPlugin.Log.LogWarning("Starter grant notification failed: "+exception);}
	}
	/// <summary>
	/// Keeps visible items of the requested tier that are not world-unique, not AI-blacklisted and
	/// not disabled for this inventory; Distinct drops duplicate pool entries.
	/// </summary>
	private static List<PickupIndex> Eligible(IEnumerable<PickupIndex> pool,Inventory inventory,ItemTier tier)=>pool.Where(index=>{
		ItemDef item=PickupCatalog.GetPickupDef(index)?.itemIndex is {} itemIndex?ItemCatalog.GetItemDef(itemIndex):null;
		return item&&!item.hidden&&item.tier==tier&&!item.ContainsTag(ItemTag.WorldUnique)&&!item.ContainsTag(ItemTag.AIBlacklist)&&!inventory.IsItemDisabled(item.itemIndex);
	}).Distinct().ToList();
	private UniquePickup Roll(List<PickupIndex> whites,List<PickupIndex> greens){
		// The policy picks a tier from one random float and both pool sizes; a negative result
		// means neither pool is usable.
		int tier=GauntletStarterPolicy.Tier(rng.nextNormalizedFloat,whites.Count,greens.Count);
		if(tier<0)return UniquePickup.none;
		List<PickupIndex> pool=tier==0?whites:greens;
		// RangeInt's upper bound is exclusive, so the index stays within the chosen pool.
		return new UniquePickup(pool[rng.RangeInt(0,pool.Count)]);
	}
	/// <summary>
	/// Sums permanent counts over every catalogued item, clamping negatives to zero; used only to
	/// tell whether a throwing grant still added the item.
	/// </summary>
	private static long Count(Inventory inventory){long count=0;foreach(ItemIndex _ in ItemCatalog.allItems)count+=Math.Max(0,inventory.GetItemCountPermanent(_));return count;}
}
