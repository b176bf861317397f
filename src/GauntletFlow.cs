/*
 * Runs one contest as a phase machine. Start sets Round and Cycle to 1 and leaves Idle, and each
 * later call moves on only if the current phase is the one it expects, returning false otherwise.
 * A boss cleared in round 10 leads to FinalDecision instead of AwaitingExit, where ClaimVictory
 * ends the run and ContinueThroughBazaar goes back into the loop. Leaving the bazaar or
 * NextInPlace advances the round, wrapping 10 to 1 and incrementing Cycle, and every successful
 * change bumps Revision.
 */
namespace BazaarGauntlet {
    internal sealed class GauntletFlow {
        internal int Round { get; private set; }
        internal int Cycle { get; private set; }
        internal GauntletPhase Phase { get; private set; } = GauntletPhase.Idle;

        // Monotonic state identity. Asynchronous UI, effects, and sound can compare
        // this value to ignore responses from an older contest.
        internal ulong Revision { get; private set; }

        // The canonical arena move is 1 -> ... -> 10 -> 1, with five/ten bosses.
        internal GauntletBossKind BossKind { get { return GauntletPlan.BossAt(Round); } }

        /// <summary>
        /// Every forward step goes through this compare-and-set, so a stale or repeated call
        /// returns false and leaves both Phase and Revision unchanged.
        /// </summary>
        private bool Transition(GauntletPhase expected, GauntletPhase next) {
            if (Phase != expected) return false;
            Phase = next; Revision++; return true;
        }
        internal bool Start() {
            if (Phase != GauntletPhase.Idle) return false;
            Round = 1; Cycle = 1;
            return Transition(GauntletPhase.Idle, GauntletPhase.LoadingArena);
        }
        internal bool ArenaLoaded() { return Transition(GauntletPhase.LoadingArena, GauntletPhase.Horde); }
        internal bool HordeCleared() { return Transition(GauntletPhase.Horde, GauntletPhase.Boss); }
        internal bool BossCleared() {
            return Transition(GauntletPhase.Boss,
                Round == 10 ? GauntletPhase.FinalDecision : GauntletPhase.AwaitingExit);
        }
        internal bool EnterBazaar() { return Transition(GauntletPhase.AwaitingExit, GauntletPhase.LoadingBazaar); }
        internal bool BazaarLoaded() { return Transition(GauntletPhase.LoadingBazaar, GauntletPhase.Shopping); }
        internal bool ReturnToArena() {
            if (Phase != GauntletPhase.Shopping) return false;
            // Example: leaving the bazaar after round 10 of cycle 1 gives round 1 of cycle 2. The
            // round changes before Transition, which cannot fail here because the phase was just
            // checked.
            if (Round == 10) { Round = 1; Cycle++; } else Round++;
            return Transition(GauntletPhase.Shopping, GauntletPhase.LoadingArena);
        }
        internal bool ClaimVictory() { return Transition(GauntletPhase.FinalDecision, GauntletPhase.Won); }
        internal bool ContinueThroughBazaar() {
            return Transition(GauntletPhase.FinalDecision, GauntletPhase.AwaitingExit);
        }

        // Keep the current run state entirely intact and draw the next native horde.
        internal bool NextInPlace() {
            // This skips LoadingBazaar, Shopping and LoadingArena and goes straight from
            // AwaitingExit to Horde.
            if (Phase != GauntletPhase.AwaitingExit) return false;
            if (Round == 10) { Round=1; Cycle++;} else Round++;
            return Transition(GauntletPhase.AwaitingExit, GauntletPhase.Horde);
        }

        internal bool Lose() {
            // A loss is accepted from any active phase, including the loading phases, but not from
            // Idle, Won or Lost.
            if (Phase == GauntletPhase.Idle || Phase == GauntletPhase.Won || Phase == GauntletPhase.Lost) return false;
            Phase = GauntletPhase.Lost; Revision++; return true;
        }
    }
}
