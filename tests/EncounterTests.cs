/*
 * Checks GauntletEncounterGate, which admits one encounter at a time. TryBegin opens a pending
 * horde or boss for a cycle and round, the first wave attached is the only one it owns, Commit
 * makes it running, and Clear or Fail closes it. Also checks GauntletQuotaLedger, which counts
 * unique spawns and defeats against a target.
 */
using Xunit;

namespace BazaarGauntlet.Tests;

public class EncounterGateTests
{
    sealed class Wave { }
    const GauntletPhase H = GauntletPhase.Horde, B = GauntletPhase.Boss;

    static (GauntletEncounterGate<Wave>, Wave) Running(GauntletEncounterGate<Wave> gate = null, GauntletPhase phase = H)
    {
        gate ??= new(); var wave = new Wave();
        Assert.True(gate.TryBegin(1, 3, phase) && gate.Attach(wave) && gate.Commit(wave));
        return (gate, wave);
    }

    /// <summary>
    /// On a fresh gate, cycle 0, rounds outside 1 to 10 and any phase but Horde are refused.
    /// </summary>
    [Theory]
    [InlineData(0, 1, GauntletPhase.Horde)]
    [InlineData(1, 0, GauntletPhase.Horde)]
    [InlineData(1, 11, GauntletPhase.Horde)]
    [InlineData(1, 1, GauntletPhase.Shopping)]
    [InlineData(1, 1, GauntletPhase.Boss)] // the first begin must be a horde
    public void FirstBeginRefused(int cycle, int round, object phase) =>
        Assert.False(new GauntletEncounterGate<Wave>().TryBegin(cycle, round, (GauntletPhase)phase));

    [Fact]
    public void HordeClearOpensOnlyThatRoundsBossOnce()
    {
        // A horde clear opens only the boss of the same cycle and round, and that boss opens once.
        // NativeIndex for the cycle 1, round 3 boss is 6.
        var (gate, wave) = Running();
        Assert.False(gate.TryBegin(1, 3, B)); // attached wave not cleared
        Assert.True(gate.Clear(wave));
        Assert.False(gate.Clear(wave) || gate.Fail(wave));
        Assert.False(gate.TryBegin(1, 3, H) || gate.TryBegin(1, 4, H) || gate.TryBegin(2, 3, B));
        var (_, boss) = Running(gate, B);
        Assert.Equal(6, gate.NativeIndex);
        Assert.True(gate.Clear(boss));
        Assert.False(gate.TryBegin(1, 3, B));
    }

    [Fact]
    public void PendingBeginOwnsOnlyItsFirstAttachedWave()
    {
        // Attach needs a pending begin and a non-null wave. Once a wave is attached, other waves
        // can neither attach nor commit, and Commit succeeds once. NativeIndex is 21 for the cycle
        // 2, round 1 horde.
        var gate = new GauntletEncounterGate<Wave>(); Wave a = new(), b = new();
        Assert.False(gate.Attach(a));
        Assert.True(gate.TryBegin(2, 1, H));
        Assert.Equal(21, gate.NativeIndex);
        Assert.False(gate.Attach(null) || gate.Clear(a));
        Assert.True(gate.Attach(a));
        Assert.False(gate.Attach(b) || gate.Commit(b));
        Assert.True(gate.Commit(a));
        Assert.False(gate.Commit(a));
    }

    [Fact]
    public void FailReopensTheSamePhaseAndDisownsTheWave()
    {
        // After Fail the wave is no longer owned, the boss stays shut, and the same horde can
        // begin again.
        var (gate, wave) = Running();
        Assert.False(gate.Fail(new Wave()));
        Assert.True(gate.Fail(wave));
        Assert.False(gate.Clear(wave) || gate.Commit(wave) || gate.TryBegin(1, 3, B));
        Assert.True(gate.TryBegin(1, 3, H));
    }

    [Fact]
    public void FailWithoutAWaveNeedsAPendingBeginAndNull()
    {
        // Fail(null) withdraws a begin that never got a wave; with nothing pending it is refused.
        var gate = new GauntletEncounterGate<Wave>();
        Assert.False(gate.Fail(null));
        Assert.True(gate.TryBegin(1, 1, H));
        Assert.False(gate.Fail(new Wave()));
        Assert.True(gate.Fail(null));
        Assert.True(gate.TryBegin(1, 1, H));
    }

    [Fact]
    public void ResetStartsOverAtAnyRound()
    {
        // Reset returns to Idle and forgets the round, so round 5 can open, but only as a horde.
        var (gate, _) = Running();
        gate.Reset();
        Assert.Equal(GauntletPhase.Idle, gate.Phase);
        Assert.False(gate.TryBegin(1, 5, B));
        Assert.True(gate.TryBegin(1, 5, H));
    }
}

public class QuotaLedgerTests
{
    [Fact]
    public void SpawnsAreUniqueAndCapped()
    {
        // With target 2, a duplicate id and a third id are both refused.
        var ledger = new GauntletQuotaLedger<int>(2);
        Assert.True(ledger.Spawn(1));
        Assert.False(ledger.Spawn(1));
        Assert.True(ledger.Spawn(2));
        Assert.False(ledger.Spawn(3));
    }

    [Fact]
    public void UnknownDefeatsAndDespawnsAreRejected()
    {
        // Defeat and Despawn accept only ids spawned and not yet defeated. Spawned still counts a
        // defeated id.
        var ledger = new GauntletQuotaLedger<int>(2);
        ledger.Spawn(1);
        Assert.False(ledger.Defeat(9) || ledger.Despawn(9));
        Assert.True(ledger.Defeat(1));
        Assert.False(ledger.Defeat(1) || ledger.Despawn(1));
        Assert.Equal((1, 1), (ledger.Spawned, ledger.Defeated));
    }

    [Fact]
    public void DespawnFreesASlotWithoutCountingADefeat()
    {
        // Despawn lowers Spawned, which frees the one slot under target 1.
        var ledger = new GauntletQuotaLedger<int>(1);
        ledger.Spawn(1);
        Assert.True(ledger.Despawn(1));
        Assert.Equal((0, 0), (ledger.Spawned, ledger.Defeated));
        Assert.True(ledger.Spawn(2));
    }

    [Fact]
    public void CompleteOnlyWhenEveryTargetSpawnedAndFell()
    {
        // Complete needs Spawned and Defeated both at the target.
        var ledger = new GauntletQuotaLedger<int>(0); // a target below 1 is 1
        Assert.False(ledger.Complete);
        ledger.Spawn(1);
        Assert.False(ledger.Complete);
        ledger.Defeat(1);
        Assert.True(ledger.Complete);
    }
}
