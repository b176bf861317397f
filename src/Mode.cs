/*
 * Defines the ten-round plan and the server-side phase machine that drives a run. GauntletPlan is
 * pure arithmetic: which boss kind a round gets, how many bosses appear, how far enemy level is
 * raised above the players, and how rounds map onto a twenty-stage scale. GauntletFlow changes
 * phase only through guarded transitions, so each step succeeds only from its expected phase and
 * bumps Revision.
 */
using System;
using System.Linq;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BazaarGauntlet
{
    // Ten named arena rounds; shopping is an endpoint-owned bazaar arrival between rounds.
    internal static class GauntletPlan
    {
        internal const int RoundsPerCycle = 10;
        // Maps a round onto the original 1-20 stage progression.
        internal static double OriginalRound(int round) => 1d + (19d * (Math.Max(1, Math.Min(RoundsPerCycle, round)) - 1) / 9d);
        /// <summary>
        /// The inverse of OriginalRound, rounded up: stage 10 gives 1 + ceil(81/19) = 6, and stage
        /// 20 gives 10.
        /// </summary>
        internal static int UnlockRound(int originalRound) => 1 + (int)Math.Ceiling((Math.Max(1, Math.Min(20, originalRound)) - 1) * 9 / 19d);
        /// <summary>
        /// Ordinary rounds after round 5 (rounds 6-9) get two bosses; every other round gets one.
        /// </summary>
        internal static int BossCount(int round) => BossAt(round) != GauntletBossKind.Ordinary || round <= 5 ? 1 : 2;
        internal static bool ShouldMarkEnemies(int living, bool allSpawned) => allSpawned && living > 0 && living <= 5;

        internal static GauntletBossKind BossAt(int round)
        {
            if (round is < 1 or > RoundsPerCycle) throw new ArgumentOutOfRangeException(nameof(round));
            return round == RoundsPerCycle ? GauntletBossKind.Final : round % 5 == 0 ? GauntletBossKind.Great : GauntletBossKind.Ordinary;
        }

        // Linear gradient for Rounds 1-10.
        internal static int LevelAdvantage(int round, int starting = 0, int ending = 5)
        {
            int capped = Math.Max(1, Math.Min(RoundsPerCycle, round));
            starting = Math.Max(0, starting);
            ending = Math.Max(starting, ending);
            // The long product avoids overflow, and integer division rounds down. With the default
            // 0 to 5, round 4 gives 5*3/9 = 1 and round 10 gives 5. An ending below starting is
            // raised to match it.
            return starting + (int)((long)(ending - starting) * (capped - 1) / 9);
        }

        internal static int EnemyLevelFloor(int nativeLevel, int playerTeamLevel, int round, int starting = 0, int ending = 5)
        {
            // The floor never drops below the native level. Players at level 12 in round 10 give
            // 17, but a native level of 20 stays 20.
            long intended = (long)Math.Max(1, playerTeamLevel) + LevelAdvantage(round, starting, ending);
            return (int)Math.Min(int.MaxValue, Math.Max(Math.Max(1, nativeLevel), intended));
        }
    }

    // One server-owned sequence per run. A stale delayed scene callback cannot complete a later round.
    internal sealed class GauntletFlow
    {
        internal int Round { get; private set; }
        internal int Cycle { get; private set; }
        internal ulong Revision { get; private set; }
        internal GauntletPhase Phase { get; private set; }
        internal GauntletBossKind BossKind => GauntletPlan.BossAt(Round);

        /// <summary>
        /// The one place phases change during play. A call from the wrong phase returns false and
        /// leaves Round, Cycle and Revision untouched.
        /// </summary>
        bool Transition(GauntletPhase expected, GauntletPhase next)
        {
            if (Phase != expected) return false;
            Phase = next;
            ++Revision;
            return true;
        }

        /// <summary>
        /// Only an idle flow can start, and starting resets to round 1 of cycle 1.
        /// </summary>
        internal bool Start() { if (Phase != GauntletPhase.Idle) return false; Round = 1; Cycle = 1; return Transition(GauntletPhase.Idle, GauntletPhase.LoadingArena); }
        internal bool ArenaLoaded() => Transition(GauntletPhase.LoadingArena, GauntletPhase.Horde);
        internal bool HordeCleared() => Transition(GauntletPhase.Horde, GauntletPhase.Boss);
        /// <summary>
        /// Round 10 leads to FinalDecision; every other round waits for the exit.
        /// </summary>
        internal bool BossCleared() => Transition(GauntletPhase.Boss, Round == GauntletPlan.RoundsPerCycle ? GauntletPhase.FinalDecision : GauntletPhase.AwaitingExit);
        internal bool EnterBazaar() => Transition(GauntletPhase.AwaitingExit, GauntletPhase.LoadingBazaar);
        internal bool BazaarLoaded() => Transition(GauntletPhase.LoadingBazaar, GauntletPhase.Shopping);

        // Deliberately starts a new Cycle, never an endless intra-round ascent.
        internal bool ReturnToArena()
        {
            if (Phase != GauntletPhase.Shopping) return false;
            // Round 10 wraps to round 1 and opens the next Cycle. The round changes before the
            // transition, which cannot fail because the phase was just checked.
            if (Round == GauntletPlan.RoundsPerCycle) { Round = 1; ++Cycle; } else ++Round;
            return Transition(GauntletPhase.Shopping, GauntletPhase.LoadingArena);
        }
        internal bool ClaimVictory() => Transition(GauntletPhase.FinalDecision, GauntletPhase.Won);
        /// <summary>
        /// Continuing after round 10 returns to AwaitingExit. From there, the bazaar or NextInPlace
        /// begins round 1 of the next cycle.
        /// </summary>
        internal bool ContinueThroughBazaar() => Transition(GauntletPhase.FinalDecision, GauntletPhase.AwaitingExit);
        internal bool NextInPlace()
        {
            if (Phase != GauntletPhase.AwaitingExit) return false;
            if (Round == GauntletPlan.RoundsPerCycle) { Round = 1; ++Cycle; } else ++Round;
            return Transition(GauntletPhase.AwaitingExit, GauntletPhase.Horde);
        }
        /// <summary>
        /// Any active phase can be lost; idle, won and already-lost flows refuse.
        /// </summary>
        internal bool Lose() { if (Phase is GauntletPhase.Idle or GauntletPhase.Won or GauntletPhase.Lost) return false; Phase = GauntletPhase.Lost; ++Revision; return true; }
    }
}
