/*
 * Starts each encounter as a native wave and ties it to its budget. StartRound begins the horde
 * after arrival or the brazier, and Tick begins the champions once the horde has cleared, retries
 * a failed start when it comes due, and fails a wave that vanished. The installed hooks refuse
 * native wave starts that the mode did not request, route the director's card choice and spawn
 * placement through the active budget, and hold live enemies at the concurrent limit.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    /// <summary>
    /// State lives on the controller that is passed in or found through GauntletController.Current.
    /// The one exception is the placing field, which is set only while a hooked spawn is running.
    /// </summary>
    internal static class GauntletWaves
    {
        /// <summary>
        /// These are seconds added to Time.fixedTime to get RetryWaveAt. For example, a failure at
        /// fixed time 120 makes Tick call Begin again at 123 or later.
        /// </summary>
        const float RetryDelay = 3f;
        /// <summary>
        /// The budget whose director is placing a spawn right now, read by the spawn hook.
        /// </summary>
        static GauntletWaveBudget placing;

        /// <summary>
        /// Each call adds the four hooks again, so a second call would make every hook run twice
        /// per native call.
        /// </summary>
        internal static void Install()
        {
            On.RoR2.InfiniteTowerRun.BeginNextWave += BeginWave;
            On.RoR2.CombatDirector.PrepareNewMonsterWave += ChooseCard;
            On.RoR2.CombatDirector.Spawn += Spawn;
            On.RoR2.DirectorCore.TrySpawnObject += Place;
            GauntletEnemyIndicators.Install();
            GauntletAggression.Install();
        }

        /// <summary>
        /// Only the default wave remains, so every wave is a plain combat wave with its own
        /// director and squad.
        /// </summary>
        internal static void ConfigurePrefab(InfiniteTowerRun run)
        {
            // With no categories, defaultWavePrefab is the only wave source. The check below
            // requires it to carry a CombatDirector and a CombatSquad, because Begin and Tick
            // later read the director from the spawned wave.
            run.waveCategories = Array.Empty<InfiniteTowerWaveCategory>();
            if (!run.defaultWavePrefab || !run.defaultWavePrefab.GetComponent<CombatDirector>() || !run.defaultWavePrefab.GetComponent<CombatSquad>())
                throw new InvalidOperationException("Native combat wave prefab could not be loaded.");
        }

        internal static void HideWard(GameObject ward)
        {
            // The ward object itself stays active. Only its renderers are turned off and its
            // purchases made unavailable.
            foreach (var renderer in ward.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
            foreach (var purchase in ward.GetComponentsInChildren<PurchaseInteraction>()) purchase.SetAvailable(false);
        }

        /// <summary>
        /// This returns false either when the encounter refuses to begin or when setup throws. In
        /// the second case Begin has already scheduled a retry.
        /// </summary>
        internal static bool StartRound(GauntletController owner) => Begin(owner, GauntletPhase.Horde);

        internal static void Tick(GauntletController owner)
        {
            // This runs only on the server, and only once the arena is ready and the fortress is
            // no longer waiting for a start.
            if (!NetworkServer.active || !owner || owner.ShuttingDown || !owner.ArenaReady || owner.Fortress.WaitingForStart) return;
            var encounter = owner.Encounter;
            var phase = owner.Flow.Phase;
            if (phase is not (GauntletPhase.Horde or GauntletPhase.Boss)) return;
            // Current is not null, yet it tests false as a Unity object. That means the wave
            // object was destroyed before the encounter cleared.
            if (encounter.Current != null && !encounter.Current && !encounter.Cleared)
            {
                GauntletPlugin.Log.LogWarning("The encounter wave vanished; it will be started again.");
                encounter.Fail(encounter.Current);
                Retire(owner);
                // The restart is not done here. It is left to the timer check in a later Tick.
                owner.RetryWaveAt = Time.fixedTime + RetryDelay;
                return;
            }
            // The flow has moved to Boss while the encounter still holds the cleared horde, so the
            // champion wave starts now.
            if (phase == GauntletPhase.Boss && encounter.Phase == GauntletPhase.Horde && encounter.Cleared) { Begin(owner, phase); return; }
            // A RetryWaveAt of -1 means no retry is pending. Begin sets that value after a
            // successful start.
            if (encounter.CanRetry && owner.RetryWaveAt >= 0 && Time.fixedTime >= owner.RetryWaveAt) { Begin(owner, phase); return; }
            var budget = owner.ActiveBudget;
            // Credit goes only to the horde director owned by the active budget. The boss phase
            // gets none here.
            var director = phase == GauntletPhase.Horde && budget && owner.Run.waveController ? owner.Run.waveController.GetComponent<CombatDirector>() : null;
            // Credit per step is the rate times fixedDeltaTime. For example, a rate of 10 with a
            // 0.02 s step adds 0.2 per tick, which is 10 per second.
            if (director && director.enabled && budget.Owns(director))
                director.monsterCredit += GauntletBalance.CreditRate(owner.Flow.Round, owner.Run.participatingPlayerCount, owner.Run.difficultyCoefficient, owner.Flow.Cycle) * Time.fixedDeltaTime;
        }

        static bool Begin(GauntletController owner, GauntletPhase phase)
        {
            // If TryBegin refuses, nothing is cleaned up and no retry is scheduled.
            if (!owner.Encounter.TryBegin(owner.Flow.Cycle, owner.Flow.Round, phase)) return false;
            GauntletWaveBudget budget = null;
            try
            {
                if (owner.Run.waveController) NativeAccess.Call(owner.Run, "CleanUpCurrentWave");
                // The run index is set one below the encounter's NativeIndex before the native
                // call. For NativeIndex 5, it becomes 4.
                owner.Run.Network_waveIndex = owner.Encounter.NativeIndex - 1;
                // This flag lets BeginWave pass the call through to the original. The finally
                // clears it even if the native call throws, so later unrequested starts stay
                // refused.
                owner.RequestingWave = true;
                try { NativeAccess.Call(owner.Run, "BeginNextWave"); }
                finally { owner.RequestingWave = false; }
                var wave = owner.Run.waveController;
                if (!wave) throw new InvalidOperationException("The run started no wave.");
                // The budget is built and initialized before Attach, but committed only after
                // Attach accepts the wave.
                budget = wave.gameObject.AddComponent<GauntletWaveBudget>();
                budget.Initialize(owner, wave, wave.GetComponent<CombatDirector>());
                if (!owner.Encounter.Attach(wave)) throw new InvalidOperationException("The encounter refused its wave.");
                budget.Commit();
                owner.Encounter.Commit(wave);
            }
            catch (Exception e)
            {
                // Any throw from cleanup, the native start, Attach or either commit lands here.
                // The encounter is failed, any budget already added is retired and destroyed, and
                // a retry is scheduled.
                owner.Encounter.Fail(owner.Encounter.Current);
                if (budget) { budget.Retire(); UnityEngine.Object.Destroy(budget); }
                owner.RetryWaveAt = Time.fixedTime + RetryDelay;
                // The status text names the phase being retried and goes out through
                // GauntletNetwork.Broadcast.
                owner.ThemeName = "Retrying " + (phase == GauntletPhase.Boss ? "champion" : "horde") + " setup";
                GauntletPlugin.Log.LogWarning("Encounter setup failed; retrying. " + e);
                GauntletNetwork.Broadcast(owner);
                return false;
            }
            // Success clears the retry timer and the fortress wait.
            owner.RetryWaveAt = -1f;
            owner.Fortress.WaitingForStart = false;
            GauntletNetwork.Broadcast(owner);
            return true;
        }

        static void Retire(GauntletController owner)
        {
            // Unlike the failure path in Begin, this retires the budget but leaves its component
            // on the wave.
            if (owner.ActiveBudget) owner.ActiveBudget.Retire();
            owner.ActiveBudget = null;
        }

        static GauntletWaveBudget Budget(CombatDirector director)
        {
            var owner = GauntletController.Current;
            // This returns null for any director the active budget does not own, or when no
            // controller exists. The hooks then behave natively.
            return owner && owner.ActiveBudget && owner.ActiveBudget.Owns(director) ? owner.ActiveBudget : null;
        }

        static void BeginWave(On.RoR2.InfiniteTowerRun.orig_BeginNextWave original, InfiniteTowerRun run)
        {
            var owner = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
            // Outside the mode, the native start always runs. Inside the mode, it runs only while
            // Begin has RequestingWave set.
            if (!owner || owner.RequestingWave) original(run);
        }

        static void ChooseCard(On.RoR2.CombatDirector.orig_PrepareNewMonsterWave original, CombatDirector director, DirectorCard card)
        {
            var budget = Budget(director);
            // The budget may pass a different card to the native method than the one the director
            // chose.
            original(director, budget ? budget.NextHordeCard(director, card) : card);
        }

        /// <summary>
        /// Spawns beyond the live limit are refused, so the rest of the quota waits for space.
        /// </summary>
        static bool Spawn(On.RoR2.CombatDirector.orig_Spawn original, CombatDirector director, SpawnCard card, EliteDef elite, Transform target,
            DirectorCore.MonsterSpawnDistance distance, bool preventOverhead, float valueMultiplier, DirectorPlacementRule.PlacementMode mode, bool single)
        {
            var budget = Budget(director);
            if (!budget) return original(director, card, elite, target, distance, preventOverhead, valueMultiplier, mode, single);
            // The limit counts every monster-team member, not just this wave's enemies. At the
            // limit, the spawn reports failure without calling the native method.
            if (TeamComponent.GetTeamMembers(TeamIndex.Monster).Count >= GauntletController.Current.ConcurrentEnemyLimit) return false;
            // This field is set only for the duration of the original call, so that Place, reached
            // from inside it, knows which budget to ask.
            placing = budget;
            try { return original(director, card, elite, target, distance, preventOverhead, valueMultiplier, mode, single); }
            finally { placing = null; }
        }

        static GameObject Place(On.RoR2.DirectorCore.orig_TrySpawnObject original, DirectorCore core, DirectorSpawnRequest request)
        {
            // Outside a budget-owned spawn, placing is null and the request passes unchanged. The
            // rule is replaced only when the budget returns true with a non-null placement.
            if (placing && request.spawnCard && placing.Place(request.spawnCard, out var placement) && placement != null) request.placementRule = placement;
            return original(core, request);
        }
    }
}
