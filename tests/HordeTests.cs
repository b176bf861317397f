/*
 * Checks GauntletHordeMix, which picks the next enemy card so spawn counts track the weights. Also
 * checks GauntletDropBudget, which turns a desired drop count into a whole target and pays it out
 * across per-enemy rolls.
 */
using System.Linq;
using Xunit;

namespace BazaarGauntlet.Tests;

public class HordeMixTests
{
    static readonly bool[] Both = { true, true }, All3 = { true, true, true };
    static readonly int[] Cheap = { 1, 1, 1 };

    /// <summary>
    /// Every card is available at cost 1 under a budget of 10, and every pick is recorded as
    /// spawned.
    /// </summary>
    static int[] Spawn(GauntletHordeMix mix, int picks)
    {
        var counts = new int[3];
        for (int i = 0; i < picks; i++) { int pick = mix.Pick(All3, Cheap, 10f, i); counts[pick]++; mix.Record(pick); }
        return counts;
    }

    [Fact]
    public void SpawnCountsFollowTheWeights() => Assert.Equal(new[] { 10, 20, 30 }, Spawn(new GauntletHordeMix(new[] { 1, 2, 3 }), 60));

    [Fact]
    public void NonPositiveWeightsCountAsOne() => Assert.Equal(new[] { 10, 10, 20 }, Spawn(new GauntletHordeMix(new[] { 0, -5, 2 }), 40));

    [Fact]
    public void TheLastSpawnedCardIsNotRepeatedWhileAnotherIsEligible()
    {
        var mix = new GauntletHordeMix(new[] { 1, 100 });
        mix.Record(0); mix.Record(1); // card 1 has the lowest ratio but just spawned
        Assert.Equal(0, mix.Pick(Both, Cheap, 10f, 0));
    }

    [Fact]
    public void OnlyAffordableCardsArePicked()
    {
        var mix = new GauntletHordeMix(new[] { 1, 100, 1 });
        mix.Record(0); mix.Record(2); // card 1 has the lowest ratio but costs too much
        Assert.Equal(0, mix.Pick(All3, new[] { 5, 50, 5 }, 10f, 0));
    }

    [Fact]
    public void WhenNothingIsAffordableTheCheapestAvailableIsPicked() =>
        Assert.Equal(1, new GauntletHordeMix(new[] { 1, 1, 1 }).Pick(new[] { false, true, true }, new[] { 1, 20, 30 }, 5f, 7));

    [Fact]
    public void NoAvailableCardPicksNothing() =>
        Assert.Equal(-1, new GauntletHordeMix(new[] { 1, 1 }).Pick(new[] { false, false }, Cheap, 10f, 0));

    /// <summary>
    /// Picks are numbered internally. Card 0 is picked as serial 1 but never recorded, so serials 2
    /// to 4 go to card 1 and card 0 returns at 5.
    /// </summary>
    [Fact]
    public void APickThatDidNotSpawnSitsOutThreePicks()
    {
        var mix = new GauntletHordeMix(new[] { 1, 1 });
        mix.Record(1);
        Assert.Equal(0, mix.Pick(Both, Cheap, 10f, 0)); // serial 1, not recorded
        var picks = Enumerable.Range(0, 4).Select(_ => { int p = mix.Pick(Both, Cheap, 10f, 0); mix.Record(p); return p; });
        Assert.Equal(new[] { 1, 1, 1, 0 }, picks); // card 0 back at serial 5
    }
}

public class DropBudgetTests
{
    /// <summary>
    /// Desired 1.72 gives 2 when the roll 0.5 is below the fraction 0.72, and 1 when the roll is
    /// 0.8. NaN or negative enemies give 0.
    /// </summary>
    [Theory]
    [InlineData(10, 1.72, 0.5, 2)]
    [InlineData(10, 1.72, 0.8, 1)]
    [InlineData(3, 10.0, 0.0, 3)]       // capped at the enemies
    [InlineData(10, double.NaN, 0.0, 0)]
    [InlineData(-2, 5.0, 0.0, 0)]
    public void TargetRoundsByTheRoll(int enemies, double desired, double roll, int expected) =>
        Assert.Equal(expected, new GauntletDropBudget(enemies, desired, roll).Target);

    [Theory]
    [InlineData(0.0)]
    [InlineData(0.99)]
    public void RollingOncePerEnemyPaysExactlyTheTarget(double roll)
    {
        // Ten rolls with target 4 pay exactly 4 at either roll value, and an eleventh pays
        // nothing.
        var budget = new GauntletDropBudget(10, 4, 0);
        Assert.Equal(4, Enumerable.Range(0, 10).Count(_ => budget.Roll(false, roll)));
        Assert.False(budget.Roll(false, 0));
    }

    [Fact]
    public void ElitesGetBetterOdds() // 2 drops over 5 enemies: weight 0.4, elite 0.5
    {
        // A roll of 0.45 misses the 0.4 plain chance but hits the 0.5 elite chance.
        Assert.False(new GauntletDropBudget(5, 2, 0).Roll(false, 0.45));
        Assert.True(new GauntletDropBudget(5, 2, 0).Roll(true, 0.45));
    }
}
