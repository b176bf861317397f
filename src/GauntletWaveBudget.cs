/*
 * Tracks a single wave's spawn quota and ties it to the game's combat director and combat squad.
 * Initialize reads the quota from the round and phase, hooks the squad's defeat and loss events
 * and the director's spawn event, and prepares either a horde deck or a manually spawned boss.
 * Commit publishes the budget to the controller and starts horde spawning. From then on the hooks
 * update the ledger and copy its counts onto the controller. FixedUpdate retargets spawns, spawns
 * bosses and holds the director at zero credit once the quota is filled. Hooks ignore events until
 * Commit has run and after Retire.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace BazaarGauntlet
{
    /// <summary>
    /// One encounter's accounting.
    /// </summary>
    sealed class GauntletWaveBudget : MonoBehaviour
    {
        GauntletController owner;
        InfiniteTowerWaveController wave;
        CombatDirector director;
        CharacterSpawnCard boss;
        CombatSquad squad;
        GauntletQuotaLedger<CharacterMaster> ledger;
        GauntletDropBudget drops;
        GauntletHordeRewards hordeRewards;
        /// <summary>
        /// Fixed time of the next boss spawn attempt; attempts run at most once per second.
        /// </summary>
        float nextBossAttempt;
        /// <summary>
        /// Time the current boss card was chosen; after 20 seconds without a spawn, FixedUpdate
        /// switches to a fallback boss.
        /// </summary>
        float started;
        int target;
        /// <summary>
        /// Round-robin index of the player the next spawn-target search starts from.
        /// </summary>
        int targetPlayer;
        float nextPlayerTarget;
        bool isBoss;
        /// <summary>
        /// Set once the ledger is full; a despawn that frees quota clears it again.
        /// </summary>
        bool finishedSpawning;
        bool retired;
        bool initialized;
        bool committed;
        /// <summary>
        /// Raised after loot for each counted defeat; the last argument tells whether it was a
        /// boss.
        /// </summary>
        internal static event Action<GauntletController, CharacterMaster, DamageReport, bool> QuotaDefeated;
        internal bool Committed => committed && !retired;
        /// <summary>
        /// A wave is cleared only when the ledger has counted every defeat and the squad also has
        /// no members left.
        /// </summary>
        internal bool Cleared => Committed && ledger != null && ledger.Complete && squad && squad.memberCount == 0;
        /// <summary>
        /// hordeCards, hordeBodies and hordeCosts are parallel arrays that share one index, which
        /// is also the index the mix records and picks.
        /// </summary>
        DirectorCard[] hordeCards;
        GameObject[] hordeBodies;
        int[] hordeCosts;
        GauntletHordeMix mix;
        GauntletSpawnRoutes routes;
        internal bool Owns(CombatDirector source) => source == director && Committed;
        /// <summary>
        /// Routes are created on first use; false is returned before commit or once the quota is
        /// spawned.
        /// </summary>
        internal bool Place(SpawnCard card, out DirectorPlacementRule placement)
        {
            placement = null;
            if (!Committed || finishedSpawning) return false;
            if (routes == null) routes = new GauntletSpawnRoutes(owner);
            return routes.Place(card, out placement);
        }
        internal float Progress => ledger == null ? 0 : Mathf.Clamp01((float)ledger.Defeated / ledger.Target);

        internal void Initialize(GauntletController controller, InfiniteTowerWaveController current, CombatDirector combat)
        {
            owner = controller;
            wave = current;
            director = combat;
            // Starts the boss fallback timer from setup time.
            started = Time.fixedTime;
            if (!director) throw new InvalidOperationException("Encounter combat director missing.");
            isBoss = owner.Flow.Phase == GauntletPhase.Boss;
            // Boss waves count bosses from the round and ascension; horde waves size the quota by
            // round, cycle and player count.
            target = isBoss
                ? GauntletMetaPolicy.Bosses(GauntletPlan.BossCount(owner.Flow.Round), owner.Flow.BossKind == GauntletBossKind.Ordinary, owner.Meta.Ascension)
                : GauntletBalance.HordeSize(owner.Flow.Round, owner.Flow.Cycle, owner.Run.participatingPlayerCount);
            if (!isBoss) hordeRewards = new GauntletHordeRewards(GauntletBalance.HordeRewardSlots(owner.Flow.Round, owner.Flow.Cycle, owner.Run.participatingPlayerCount), target);
            ledger = new GauntletQuotaLedger<CharacterMaster>(target);
            // The wave keeps its combat squad in a private field, read here by name.
            squad = NativeAccess.Get<CombatSquad>(wave, "combatSquad");
            if (!squad) throw new InvalidOperationException("Encounter combat squad missing.");
            squad.onMemberDefeatedServer += Defeated;
            squad.onMemberLost += Despawned;
            if (director.onSpawnedServer == null) director.onSpawnedServer = new CombatDirector.OnSpawnedServer();
            director.onSpawnedServer.AddListener(Spawned);
            if (isBoss)
            {
                // The director stays off during boss waves because FixedUpdate spawns each boss
                // directly.
                director.enabled = false;
                boss = GauntletCatalogue.Boss(owner, false);
            }
            else
            {
                director.monsterCards = GauntletCatalogue.HordeDeck(owner);
                hordeCards = director.monsterCards.categories.SelectMany(category => category.cards).ToArray();
                hordeBodies = hordeCards.Select(card => card.GetSpawnCard().prefab.GetComponent<CharacterMaster>().bodyPrefab).ToArray();
                hordeCosts = hordeCards.Select(card => card.cost).ToArray();
                mix = new GauntletHordeMix(hordeCards.Select(card => card.selectionWeight).ToArray());
                // Clearing the current card makes the director draw its first card from the new
                // deck, and zero credit keeps it from spawning before Commit.
                director.maximumNumberToSpawnBeforeSkipping = 2;
                director.skipSpawnIfTooCheap = false;
                director.resetMonsterCardIfFailed = true;
                director.targetPlayers = false;
                NativeAccess.Set(director, "currentMonsterCard", null);
                director.shouldSpawnOneWave = false;
                director.fallBackToStageMonsterCards = false;
                director.monsterCredit = 0f;
            }
            AimSpawnsAtPlayer();
            initialized = true;
        }

        /// <summary>
        /// Claims that no other encounter exists and spawning is legal. Until
        /// this point the prepared wave is disposable; after it, its quota is
        /// the one true source for HUD, drops, defeat, and next-round progress.
        /// </summary>
        internal void Commit()
        {
            // Commit must follow a successful Initialize and can run only once per budget.
            if (!initialized || retired || committed)
                throw new InvalidOperationException("Encounter budget cannot be committed twice or before setup.");
            owner.ActiveBudget = this;
            // Counters on the controller are reset before it is marked committed, so displays
            // start from zero for this wave.
            owner.Spawned = owner.Defeated = 0;
            owner.SpawnQuota = target;
            owner.BossMaster = null;
            owner.LastBossDropTable = null;
            committed = true;
            if (!isBoss)
            {
                // Drop pacing exists only for hordes and is seeded from the run's treasure
                // generator.
                drops = new GauntletDropBudget(target,
                    GauntletDropBudget.Expected(owner.Flow.Round, owner.Run.participatingPlayerCount, owner.DropMultiplier, owner.Flow.Cycle), owner.Run.treasureRng.nextNormalizedFloat);
            }
            GauntletPlugin.Log.LogInfo(string.Format("Cycle {0} round {1}: {2}, quota {3}, live cap {4}, enemy level {5}.",
                owner.Flow.Cycle, owner.Flow.Round, isBoss ? "boss" : "horde", target, owner.ConcurrentEnemyLimit, owner.Run.ambientLevelFloor));
            // Horde spawning begins only here, with the opening credit grant and the director
            // switched on.
            if (!isBoss) { director.monsterCredit = GauntletBalance.InitialCredits(owner.Flow.Round, owner.Run.participatingPlayerCount, owner.Flow.Cycle); director.enabled = true; }
        }
        internal DirectorCard NextHordeCard(CombatDirector source, DirectorCard fallback)
        {
            // Any other director, a boss wave, or a finished or retired budget keeps the game's
            // own card.
            if (source != director || isBoss || retired || finishedSpawning || mix == null) return fallback;
            // Only available cards can be picked; Pick also gets each card's cost, the director's
            // current credit and a random seed, and a negative result keeps the fallback.
            bool[] available = hordeCards.Select(card => card != null && card.IsAvailable()).ToArray();
            int pick = mix.Pick(available, hordeCosts, director.monsterCredit, owner.ArenaRng.RangeInt(0, int.MaxValue));
            return pick < 0 ? fallback : hordeCards[pick];
        }

        Transform AimSpawnsAtPlayer()
        {
            // Searches from targetPlayer and skips disconnected or dead players, then moves the
            // start past the chosen one. With 3 players, targetPlayer 2 and player 2 dead, index 0
            // is chosen and targetPlayer becomes 1. With no players the loop never runs, so the
            // modulo never divides by zero.
            ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
            for (int offset = 0; offset < players.Count; offset++)
            {
                int index = (targetPlayer + offset) % players.Count;
                var controller = players[index];
                var body = controller && controller.isConnected && controller.master ? controller.master.GetBody() : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                targetPlayer = (index + 1) % players.Count;
                director.currentSpawnTarget = body.gameObject;
                return body.transform;
            }
            return null;
        }

        void Spawned(GameObject instance)
        {
            if (!Committed || finishedSpawning) return;
            var master = instance ? instance.GetComponent<CharacterMaster>() : null;
            // Only masters the ledger accepts are counted; everything below runs once for each
            // counted spawn.
            if (!master || !ledger.Spawn(master)) return;
            owner.Spawned = ledger.Spawned;
            if (!isBoss && hordeRewards != null)
            {
                var body = master.GetBody();
                var rewards = body ? body.GetComponent<DeathRewards>() : null;
                // Horde rewards rescale the experience each counted enemy gives.
                if (rewards) rewards.expReward = hordeRewards.Experience(rewards.expReward);
            }
            if (!isBoss && mix != null)
            {
                // Records which horde card this spawn matches by body prefab, so the mix can weigh
                // later picks.
                for (int i = 0; i < hordeBodies.Length; i++) if (master.bodyPrefab == hordeBodies[i]) { mix.Record(i); break; }
            }
            if (isBoss)
            {
                owner.BossMaster = master;
                CharacterBody body = master.GetBody();
                DeathRewards rewards = body ? body.GetComponent<DeathRewards>() : null;
                // The body may not exist yet; FixedUpdate fills in a missing drop table later.
                if (rewards && rewards.bossDropTable) owner.LastBossDropTable = rewards.bossDropTable;
            }
            if (master) master.gameObject.AddComponent<GauntletAggression>();
            GauntletAscension.Apply(owner, master, isBoss);
            if (master && isBoss && owner.Flow.BossKind != GauntletBossKind.Ordinary)
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, owner.Flow.BossKind == GauntletBossKind.Final ? 10 : 5);
            if (!ledger.Full)
            {
                // While bosses remain, a new boss card is chosen and the 20-second fallback timer
                // restarts.
                if (isBoss) { boss = GauntletCatalogue.Boss(owner, false, boss); started = Time.fixedTime; }
                return;
            }
            // Once the quota is met, the director is stopped and drained so no extra enemies
            // appear.
            finishedSpawning = true;
            director.enabled = false;
            director.monsterCredit = 0;
        }

        /// <summary>
        /// Outside a committed horde wave, the renown amount passes through unchanged.
        /// </summary>
        internal long Renown(ulong player, long amount)
            => Committed && !isBoss && hordeRewards != null ? hordeRewards.Renown(player, amount) : amount;

        void Defeated(CharacterMaster master, DamageReport report)
        {
            // Only defeats the ledger accepts are counted, and progress is stored before loot runs
            // so a failing drop cannot lose it.
            if (!Committed || !ledger.Defeat(master)) return;
            owner.Defeated = ledger.Defeated;
            try { GauntletLoot.EnemyDied(owner, master, report, isBoss, drops); }
            catch (Exception exception) { GauntletPlugin.Log.LogWarning("An item drop failed; round progress continues. " + exception); }
            try { QuotaDefeated?.Invoke(owner, master, report, isBoss); }
            catch (Exception exception) { GauntletPlugin.Log.LogWarning("A renown award failed; round progress continues. " + exception); }
        }

        void Despawned(CharacterMaster master)
        {
            // A lost member is returned to the quota only while the wave is live and this budget
            // is active; shutdowns, scene changes and finished waves leave counts alone.
            if (!Committed || !owner || owner.ShuttingDown || !owner.ArenaReady || !wave || wave.isFinished || owner.Run.NetworkinSceneTransition ||
                owner.ActiveBudget != this || !ledger.Despawn(master)) return;
            owner.Spawned = ledger.Spawned;
            finishedSpawning = false;
            // Raises the wave's credit total above the director's spend, in contrast to the
            // finished state where FixedUpdate pins it to the spend.
            wave.Network_totalWaveCredits = Mathf.Max(10000000f, director.totalCreditsSpent + 10000000);
            // Hordes resume through the director; bosses resume through FixedUpdate now that
            // spawning is open again.
            director.enabled = !isBoss;
        }

        void FixedUpdate()
        {
            if (!Committed || !owner || owner.ShuttingDown || !owner.ArenaReady || !wave || !director) return;
            if (isBoss && !owner.LastBossDropTable && owner.BossMaster)
            {
                CharacterBody body = owner.BossMaster.GetBody();
                DeathRewards rewards = body ? body.GetComponent<DeathRewards>() : null;
                if (rewards) owner.LastBossDropTable = rewards.bossDropTable;
            }
            // Spawns are retargeted at the next living player once per second.
            if (Time.fixedTime >= nextPlayerTarget)
            {
                nextPlayerTarget = Time.fixedTime + 1;
                AimSpawnsAtPlayer();
            }
            if (finishedSpawning)
            {
                director.monsterCredit = 0;
                // After the quota is spawned, the wave's total credits are kept equal to what the
                // director has spent.
                if (wave.totalWaveCredits != director.totalCreditsSpent) wave.Network_totalWaveCredits = director.totalCreditsSpent;
                return;
            }
            if (!isBoss || Time.fixedTime < nextBossAttempt) return;
            nextBossAttempt = Time.fixedTime + 1;
            // Boss spawns wait until the run's safe ward exists, which is also used as the anchor
            // when no player is alive.
            var ward = NativeAccess.Get<InfiniteTowerSafeWardController>(owner.Run, "safeWardController");
            if (!ward) return;
            // If no boss has spawned within 20 seconds, a fallback boss replaces the chosen one.
            if (Time.fixedTime - started > 20)
            {
                boss = GauntletCatalogue.Boss(owner, true);
                started = Time.fixedTime;
                GauntletPlugin.Log.LogWarning("Major boss placement failed; retrying with a compatible champion.");
            }
            director.Spawn(boss, null, AimSpawnsAtPlayer() ?? ward.transform, DirectorCore.MonsterSpawnDistance.Standard, true, 1f, DirectorPlacementRule.PlacementMode.Approximate, false);
        }

        internal void Retire()
        {
            // Retiring turns Committed false, so every hook ignores later events, and disabling
            // the component stops FixedUpdate.
            retired = true;
            enabled = false;
            if (director) { director.enabled = false; director.monsterCredit = 0; }
        }

        void OnDestroy()
        {
            // Unhooks every listener added in Initialize; the controller's active budget is
            // cleared only if it still points here.
            if (director && director.onSpawnedServer != null) director.onSpawnedServer.RemoveListener(Spawned);
            if (squad) { squad.onMemberDefeatedServer -= Defeated; squad.onMemberLost -= Despawned; }
            if (owner && owner.ActiveBudget == this) owner.ActiveBudget = null;
        }
    }
}
