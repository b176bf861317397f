/*
 * Checks the pure rules of GauntletPlan (unlocks, bosses, enemy marking, level scaling), then
 * GauntletFlow, the phase machine of a run. Each accepted flow step moves the phase and raises
 * Revision by one. A step called in the wrong phase returns false and changes nothing.
 */
using System;
using Xunit;

namespace BazaarGauntlet.Tests;

public class PlanTests
{
    [Theory]
    [InlineData(0, 1)]
    [InlineData(10, 6)]
    [InlineData(25, 10)]
    public void UnlockRoundInvertsOriginalRound(int stage, int expected) => Assert.Equal(expected, GauntletPlan.UnlockRound(stage));

    [Theory]
    [InlineData(3, GauntletBossKind.Ordinary, 1)]
    [InlineData(5, GauntletBossKind.Great, 1)]
    [InlineData(6, GauntletBossKind.Ordinary, 2)]
    [InlineData(10, GauntletBossKind.Final, 1)]
    public void BossesPerRound(int round, object kind, int count) =>
        Assert.Equal((kind, count), ((object)GauntletPlan.BossAt(round), GauntletPlan.BossCount(round)));

    [Theory]
    [InlineData(0)]
    [InlineData(11)]
    public void BossAtRefusesRoundsOutsideTheCycle(int round) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => GauntletPlan.BossAt(round));

    /// <summary>
    /// Marking needs every enemy spawned: 5 alive marks, while 6 or 0 do not.
    /// </summary>
    [Theory]
    [InlineData(5, true, true)]
    [InlineData(6, true, false)]
    [InlineData(0, true, false)]
    [InlineData(3, false, false)]
    public void ShouldMarkEnemies(int living, bool allSpawned, bool expected) => Assert.Equal(expected, GauntletPlan.ShouldMarkEnemies(living, allSpawned));

    /// <summary>
    /// Round 4 going from 0 to 5 gives 1, and round 15 gives the full 5. An ending below the start
    /// is raised to it, and a negative start is taken as 0.
    /// </summary>
    [Theory]
    [InlineData(4, 0, 5, 1)]
    [InlineData(15, 0, 5, 5)]
    [InlineData(10, 3, 1, 3)]   // ending raised to starting
    [InlineData(10, -2, 5, 5)]  // negative starting counts as 0
    public void LevelAdvantage(int round, int start, int end, int expected) => Assert.Equal(expected, GauntletPlan.LevelAdvantage(round, start, end));

    /// <summary>
    /// The result is the higher of the native level and a floor from team level and round, at least
    /// 1. It saturates at int.MaxValue instead of overflowing.
    /// </summary>
    [Theory]
    [InlineData(1, 12, 10, 17)]
    [InlineData(20, 12, 10, 20)]
    [InlineData(0, 0, 1, 1)]
    [InlineData(1, int.MaxValue, 10, int.MaxValue)]
    public void EnemyLevelFloor(int native, int team, int round, int expected) => Assert.Equal(expected, GauntletPlan.EnemyLevelFloor(native, team, round));
}

public class FlowTests
{
    /// <summary>
    /// Starts the flow and loads the arena, then plays each earlier round as horde, boss and an
    /// in-place next round. It then clears the horde of the given round, so the flow waits on that
    /// round's boss.
    /// </summary>
    static GauntletFlow AtBoss(int round)
    {
        var flow = new GauntletFlow();
        Assert.True(flow.Start() && flow.ArenaLoaded());
        for (int r = 1; r < round; r++) Assert.True(flow.HordeCleared() && flow.BossCleared() && flow.NextInPlace());
        Assert.True(flow.HordeCleared());
        return flow;
    }

    [Fact]
    public void RoundRunsThroughTheBazaarToTheNextRound()
    {
        var flow = AtBoss(1);
        Assert.True(flow.BossCleared() && flow.EnterBazaar() && flow.BazaarLoaded() && flow.ReturnToArena());
        // Revision 7 counts the seven accepted steps, from Start through ReturnToArena.
        Assert.Equal((GauntletPhase.LoadingArena, 2, 1, 7UL), (flow.Phase, flow.Round, flow.Cycle, flow.Revision));
    }

    [Fact]
    public void WrongPhaseCallsChangeNothing()
    {
        var flow = new GauntletFlow();
        Func<bool>[] steps = { flow.ArenaLoaded, flow.HordeCleared, flow.BossCleared, flow.EnterBazaar, flow.BazaarLoaded,
            flow.ReturnToArena, flow.ClaimVictory, flow.ContinueThroughBazaar, flow.NextInPlace, flow.Lose };
        foreach (var step in steps) Assert.False(step());
        Assert.Equal((GauntletPhase.Idle, 0, 0, 0UL), (flow.Phase, flow.Round, flow.Cycle, flow.Revision));
        Assert.True(flow.Start());
        // HordeCleared is refused in LoadingArena, before ArenaLoaded.
        Assert.False(flow.HordeCleared());
        Assert.Equal((GauntletPhase.LoadingArena, 1, 1, 1UL), (flow.Phase, flow.Round, flow.Cycle, flow.Revision));
    }

    [Fact]
    public void RoundTenDecidesAndVictoryEnds()
    {
        var flow = AtBoss(10);
        Assert.True(flow.BossCleared());
        // At round 10 there is no next round in place; the run must be claimed or continued.
        Assert.False(flow.NextInPlace());
        Assert.True(flow.ClaimVictory());
        Assert.False(flow.Lose());
        Assert.Equal(GauntletPhase.Won, flow.Phase);
    }

    [Fact]
    public void ContinuingAfterRoundTenOpensTheNextCycle()
    {
        var flow = AtBoss(10);
        // Continuing after round 10 goes to round 1 of cycle 2, either in place or through the
        // bazaar.
        Assert.True(flow.BossCleared() && flow.ContinueThroughBazaar() && flow.NextInPlace());
        Assert.Equal((GauntletPhase.Horde, 1, 2), (flow.Phase, flow.Round, flow.Cycle));
        flow = AtBoss(10);
        Assert.True(flow.BossCleared() && flow.ContinueThroughBazaar() && flow.EnterBazaar() && flow.BazaarLoaded() && flow.ReturnToArena());
        Assert.Equal((GauntletPhase.LoadingArena, 1, 2), (flow.Phase, flow.Round, flow.Cycle));
    }

    [Fact]
    public void LoseEndsAnActiveFlowOnceAndItCannotRestart()
    {
        var flow = AtBoss(2);
        ulong revision = flow.Revision;
        Assert.True(flow.Lose());
        Assert.False(flow.Lose());
        Assert.False(flow.Start());
        // Round stays where the run was lost, and a lost flow refuses Start.
        Assert.Equal((GauntletPhase.Lost, 2, revision + 1), (flow.Phase, flow.Round, flow.Revision));
    }
}
