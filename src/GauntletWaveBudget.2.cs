/*
 * Runs the spawn quota for one horde or boss wave on top of the wave's combat director and combat
 * squad. Initialize must come first and configures the director: boss waves disable it and spawn
 * the boss card by hand once a second, while hordes get a custom deck and a weighted mix. Commit,
 * allowed once, publishes the budget as the owner's ActiveBudget, resets the owner's counters and
 * starts spawning. Director spawn events and squad defeat or loss events feed the ledger; spawning
 * stops once the ledger is full and reopens when a counted member is lost outside teardown. Retire
 * and OnDestroy stop the director and unhook every listener.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal sealed class GauntletWaveBudget:MonoBehaviour
{
	private GauntletController owner;
	private InfiniteTowerWaveController wave;
	private CombatDirector director;
	private CharacterSpawnCard boss;
	private CombatSquad squad;
	private float nextBossAttempt;
	private float started;
	private int target,targetPlayer;
	private float nextPlayerTarget;
	private bool isBoss,finishedSpawning,retired,initialized;
	private GauntletQuotaLedger<CharacterMaster> ledger;
	private GauntletDropBudget drops;
	internal static event Action<GauntletController,CharacterMaster,DamageReport,bool> QuotaDefeated;
	private bool committed;
	/// <summary>
	/// Parallel arrays indexed by the card's position in the flattened horde deck.
	/// </summary>
	private DirectorCard[] hordeCards;GameObject[] hordeBodies;int[] hordeCosts;GauntletHordeMix mix;
	private GauntletSpawnRoutes routes;
	internal bool Committed=>committed&&!retired;
	/// <summary>
	/// Cleared needs both a complete ledger and an empty squad, so enemies still alive keep the
	/// wave open.
	/// </summary>
	internal bool Cleared=>Committed&&ledger!=null&&ledger.Complete&&squad&&squad.memberCount==0;
	internal bool Owns(CombatDirector source)=>source==director&&Committed;
	/// <summary>
	/// Placement is offered only while committed and still spawning; routes are created on first
	/// use.
	/// </summary>
	internal bool Place(SpawnCard card,out DirectorPlacementRule placement){placement=null;if(!Committed||finishedSpawning)return false;routes??=new GauntletSpawnRoutes(owner);return routes.Place(card,out placement);}
	internal float Progress=>ledger==null?0:Mathf.Clamp01(ledger.Defeated/(float)ledger.Target);

	internal void Initialize(GauntletController controller,InfiniteTowerWaveController current,CombatDirector combat)
	{
		owner=controller;wave=current;director=combat;started=Time.fixedTime;
		if(!director)throw new InvalidOperationException("Encounter combat director missing.");
		isBoss=owner.Flow.Phase==GauntletPhase.Boss;
		target=isBoss?GauntletPlan.BossCount(owner.Flow.Round):GauntletBalance.HordeSize(owner.Flow.Round,owner.Flow.Cycle,owner.Run.participatingPlayerCount);
		ledger=new GauntletQuotaLedger<CharacterMaster>(target);
		// Read from the wave's private field; a missing squad throws before initialized is set, so
		// Commit cannot run.
		squad=NativeAccess.Get<CombatSquad>(wave,"combatSquad");if(!squad)throw new InvalidOperationException("Encounter combat squad missing.");
		squad.onMemberDefeatedServer+=Defeated;squad.onMemberLost+=Despawned;
		// The event object may be absent, so it is created before the listener is added.
		director.onSpawnedServer??=new CombatDirector.OnSpawnedServer();
		director.onSpawnedServer.AddListener(Spawned);
		// The director stays off for bosses; FixedUpdate spawns the chosen boss card directly.
		if(isBoss){director.enabled=false;boss=GauntletCatalogue.Boss(owner,false);}
		else
		{
			director.monsterCards=GauntletCatalogue.HordeDeck(owner);
			hordeCards=director.monsterCards.categories.SelectMany(category=>category.cards).ToArray();
			// Body prefabs let Spawned map a spawned master back to its card index for the mix.
			hordeBodies=hordeCards.Select(card=>card.GetSpawnCard().prefab.GetComponent<CharacterMaster>().bodyPrefab).ToArray();
			hordeCosts=hordeCards.Select(card=>card.cost).ToArray();
			mix=new GauntletHordeMix(hordeCards.Select(card=>card.selectionWeight).ToArray());
			director.maximumNumberToSpawnBeforeSkipping=2;director.skipSpawnIfTooCheap=false;director.resetMonsterCardIfFailed=true;
			director.targetPlayers=false;NativeAccess.Set(director,"currentMonsterCard",null);
			// Credit stays zero until Commit, and stage monster cards are never used as a
			// fallback.
			director.shouldSpawnOneWave=false;director.fallBackToStageMonsterCards=false;director.monsterCredit=0;
		}
		// Picks an initial spawn target; initialized is what lets Commit proceed.
		AimSpawnsAtPlayer();initialized=true;
	}

	internal void Commit()
	{
		if(!initialized||retired||committed)throw new InvalidOperationException("Encounter budget cannot be committed twice or before setup.");
		owner.ActiveBudget=this;owner.Spawned=owner.Defeated=0;owner.SpawnQuota=target;owner.BossMaster=null;owner.LastBossDropTable=null;
		// Only hordes get a drop budget, with its random offset taken from the run's treasure RNG.
		committed=true;if(!isBoss)drops=new GauntletDropBudget(target,GauntletDropBudget.Expected(owner.Flow.Round,owner.Run.participatingPlayerCount,owner.DropMultiplier),owner.Run.treasureRng.nextNormalizedFloat);
		GauntletPlugin.Log.LogInfo($"Cycle {owner.Flow.Cycle} round {owner.Flow.Round}: {(isBoss?"boss":"horde")}, quota {target}, live cap {owner.ConcurrentEnemyLimit}, enemy level {owner.Run.ambientLevelFloor}.");
		// Horde credits are granted and the director enabled only here, so nothing spawns before
		// commit.
		if(!isBoss){director.monsterCredit=GauntletBalance.InitialCredits(owner.Flow.Round,owner.Run.participatingPlayerCount);director.enabled=true;}
	}

	internal DirectorCard NextHordeCard(CombatDirector source,DirectorCard fallback)
	{
		if(source!=director||isBoss||retired||finishedSpawning||mix==null)return fallback;
		// The availability mask lets the mix skip cards that cannot currently spawn.
		bool[] available=hordeCards.Select(card=>card!=null&&card.IsAvailable()).ToArray();
		// A negative pick, meaning nothing suitable, falls back to the director's own card.
		int chosen=mix.Pick(available,hordeCosts,director.monsterCredit,owner.ArenaRng.RangeInt(0,int.MaxValue));
		return chosen<0?fallback:hordeCards[chosen];
	}

	/// <summary>
	/// Round-robin from targetPlayer to the first connected living player, then moves targetPlayer
	/// past them. With three players, targetPlayer 2 and player 2 dead, candidate (2+1)%3 = 0 is
	/// chosen and targetPlayer becomes 1. With no living player it returns null and leaves the old
	/// target.
	/// </summary>
	private Transform AimSpawnsAtPlayer()
	{
		ReadOnlyCollection<PlayerCharacterMasterController> players=PlayerCharacterMasterController.instances;
		for(int index=0;index<players.Count;index++)
		{
			int candidate=(targetPlayer+index)%players.Count;
			PlayerCharacterMasterController controller=players[candidate];
			CharacterBody body=controller&&controller.isConnected&&controller.master?controller.master.GetBody():null;
			if(body&&body.healthComponent&&body.healthComponent.alive)
			{
				targetPlayer=(candidate+1)%players.Count;
				director.currentSpawnTarget=body.gameObject;return body.transform;
			}
		}
		return null;
	}

	private void Spawned(GameObject instance)
	{
		if(!Committed||finishedSpawning)return;
		CharacterMaster master=instance?instance.GetComponent<CharacterMaster>():null;
		// Masters the ledger does not accept are ignored entirely.
		if(!master||!ledger.Spawn(master))return;
		owner.Spawned=ledger.Spawned;
		if(!isBoss&&mix!=null)for(int kind=0;kind<hordeBodies.Length;kind++)if(master.bodyPrefab==hordeBodies[kind]){mix.Record(kind);break;}
		if(isBoss){owner.BossMaster=master;CharacterBody body=master.GetBody();DeathRewards rewards=body?body.GetComponent<DeathRewards>():null;if(rewards&&rewards.bossDropTable)owner.LastBossDropTable=rewards.bossDropTable;}
		if(master)master.gameObject.AddComponent<GauntletAggression>();
		// Non-normal bosses get extra BoostHp stacks: 10 for the final boss, 5 otherwise.
		if(master&&isBoss&&owner.Flow.BossKind!=GauntletBossKind.Normal)master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp,owner.Flow.BossKind==GauntletBossKind.Final?10:5);
		// Until the quota is full, a boss wave picks its next boss (given the previous one) and
		// restarts the retry timer; once full, the director is shut down.
		if(!ledger.Full){if(isBoss){boss=GauntletCatalogue.Boss(owner,false,boss);started=Time.fixedTime;}return;}
		finishedSpawning=true;director.enabled=false;director.monsterCredit=0;
	}

	private void Defeated(CharacterMaster master,DamageReport report)
	{
		if(!Committed||!ledger.Defeat(master))return;
		owner.Defeated=ledger.Defeated;
		// Loot and the defeat event are isolated so a failure in either still counts the kill.
		try{GauntletLoot.EnemyDied(owner,master,report,isBoss,drops);}catch(Exception exception){GauntletPlugin.Log.LogWarning("An item drop failed; round progress continues. "+exception);}
		try{QuotaDefeated?.Invoke(owner,master,report,isBoss);}catch(Exception exception){GauntletPlugin.Log.LogWarning("A renown award failed; round progress continues. "+exception);}
	}

	private void Despawned(CharacterMaster master)
	{
		// Losses during teardown, after the wave finished or for a superseded budget do not reopen
		// spawning.
		if(!Committed||!owner||owner.ShuttingDown||!owner.ArenaReady||!wave||wave.isFinished||owner.Run.NetworkinSceneTransition||owner.ActiveBudget!=this||!ledger.Despawn(master))return;
		owner.Spawned=ledger.Spawned;
		// While spawning, the wave's total credits are kept far above what the director spent;
		// FixedUpdate pins them back to the spent amount once spawning finishes.
		finishedSpawning=false;wave.Network_totalWaveCredits=Mathf.Max(10000000,director.totalCreditsSpent+10000000);
		director.enabled=!isBoss;
	}

	private void FixedUpdate()
	{
		if(!Committed||!owner||owner.ShuttingDown||!owner.ArenaReady||!wave||!director)return;
		// The boss drop table may be missing at spawn time, so it is polled until found.
		if(isBoss&&!owner.LastBossDropTable&&owner.BossMaster)
		{
			CharacterBody body=owner.BossMaster.GetBody();DeathRewards rewards=body?body.GetComponent<DeathRewards>():null;if(rewards)owner.LastBossDropTable=rewards.bossDropTable;
		}
		if(Time.fixedTime>=nextPlayerTarget){nextPlayerTarget=Time.fixedTime+1f;AimSpawnsAtPlayer();}
		if(finishedSpawning){director.monsterCredit=0;if(wave.totalWaveCredits!=director.totalCreditsSpent)wave.Network_totalWaveCredits=director.totalCreditsSpent;return;}
		// Boss spawns are tried once per second and need the safe ward as a fallback anchor.
		if(!isBoss||Time.fixedTime<nextBossAttempt)return;
		nextBossAttempt=Time.fixedTime+1f;InfiniteTowerSafeWardController safeWard=NativeAccess.Get<InfiniteTowerSafeWardController>(owner.Run,"safeWardController");if(!safeWard)return;
		// After 20 seconds without a boss spawn, switch to a compatible fallback boss; Spawned
		// resets the timer on each success.
		if(Time.fixedTime-started>20){boss=GauntletCatalogue.Boss(owner,true);started=Time.fixedTime;GauntletPlugin.Log.LogWarning("Major boss placement failed; retrying with a compatible champion.");}
		director.Spawn(boss,null,AimSpawnsAtPlayer()??safeWard.transform,DirectorCore.MonsterSpawnDistance.Standard,true);
	}

	internal void Retire(){retired=true;enabled=false;if(director){director.enabled=false;director.monsterCredit=0;}}

	private void OnDestroy()
	{
		if(director&&director.onSpawnedServer!=null)director.onSpawnedServer.RemoveListener(Spawned);
		if(squad){squad.onMemberDefeatedServer-=Defeated;squad.onMemberLost-=Despawned;}
		// Clears ActiveBudget only if a newer budget has not already replaced this one.
		if(owner&&owner.ActiveBudget==this)owner.ActiveBudget=null;
	}
}
