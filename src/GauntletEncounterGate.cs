/*
 * Walks one encounter through TryBegin, Attach, Commit and Clear. Fail reopens the same phase for
 * retry, and Reset returns to idle. The first begin must be a horde. After that only the same
 * cycle and round are accepted, as a retry of the same phase or as the boss after that round's
 * horde clears. Moving to another round needs Reset.
 */
namespace BazaarGauntlet {
// Tracks the one wave that owns the current encounter; stale wave callbacks
// cannot advance the round after a retry or reset.
internal sealed class GauntletEncounterGate<T> where T : class {
    internal int Cycle { get; private set; } internal int Round { get; private set; }
    internal GauntletPhase Phase { get; private set; } internal T Current { get; private set; }
    internal bool Pending { get; private set; } internal bool Committed { get; private set; }
    internal bool Cleared { get; private set; } internal bool CanRetry { get; private set; }
    /// <summary>
    /// Cycle 1, round 3 gives 6 for the boss and 5 for the horde. The result is clamped below
    /// int.MaxValue.
    /// </summary>
    internal int NativeIndex => (int)System.Math.Min(int.MaxValue - 1, (long)(Cycle - 1) * GauntletPlan.RoundsPerCycle * 2 + (Round - 1) * 2 + (Phase == GauntletPhase.Boss ? 2 : 1));
    internal bool TryBegin(int cycle, int round, GauntletPhase phase) {
        // Refused while a begin is pending or while an attached wave has not cleared.
        if (cycle < 1 || round < 1 || round > GauntletPlan.RoundsPerCycle || phase is not (GauntletPhase.Horde or GauntletPhase.Boss) || Pending || (Current != null && !Cleared)) return false;
        if (Cycle == 0) { if (phase != GauntletPhase.Horde) return false; }
        else if (cycle != Cycle || round != Round || ((!CanRetry || phase != Phase) && (!Cleared || Phase != GauntletPhase.Horde || phase != GauntletPhase.Boss))) return false;
        Cycle = cycle; Round = round; Phase = phase; Current = null; Pending = true; Committed = false; Cleared = false; CanRetry = false; return true;
    }
    internal bool Attach(T wave) { if (!Pending || Current != null || wave == null) return false; Current = wave; return true; }
    internal bool Owns(T wave) => wave != null && Current == wave;
    internal bool Commit(T wave) { if (!Pending || !Owns(wave)) return false; Pending = false; Committed = true; return true; }
    internal bool Clear(T wave) { if (!Committed || Cleared || !Owns(wave)) return false; Cleared = true; return true; }
    /// <summary>
    /// With no wave attached, only a pending begin can fail, and only when called with null.
    /// </summary>
    internal bool Fail(T wave) { if (Cleared || (Current != null && !Owns(wave)) || (Current == null && (!Pending || wave != null))) return false; Current = null; Pending = false; Committed = false; CanRetry = true; return true; }
    internal void Reset() { Cycle = Round = 0; Current = null; Pending = Committed = Cleared = CanRetry = false; Phase = GauntletPhase.Idle; }
}
}
