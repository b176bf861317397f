/*
 * Pins the GauntletBalance formulas to worked numbers: horde sizes and reward slots, concurrency
 * and cost limits, species weights, the boss cost window, great tiers, credits, difficulty stages
 * and the clock multiplier. Each case calls one method with fixed arguments, so a changed constant
 * shows up as a single failing row.
 */
using System;
using Xunit;

namespace BazaarGauntlet.Tests;

public class BalanceTests
{
    [Fact]
    public void HordeSizeUpToRoundFourIsTheRewardSchedule() =>
        Assert.Equal(GauntletBalance.HordeRewardSlots(3, 2, 3), GauntletBalance.HordeSize(3, 2, 3));

    [Theory]
    [InlineData(10, 1, 0, 80)]   // the 80-card swarm; fewer than one player counts as one
    [InlineData(10, 2, 2, 143)]  // +15 per later cycle, x1.5 for two players
    [InlineData(10, 1, 20, 500)] // capped
    public void HordeSizeFromRoundFive(int round, int cycle, int players, int expected) =>
        Assert.Equal(expected, GauntletBalance.HordeSize(round, cycle, players));

    [Theory]
    [InlineData(1, 1, 2, 34)]
    [InlineData(1, 2, 1, 38)]
    [InlineData(10, 9, 20, 500)]
    public void HordeRewardSlots(int round, int cycle, int players, int expected) =>
        Assert.Equal(expected, GauntletBalance.HordeRewardSlots(round, cycle, players));

    /// <summary>
    /// Round, cycle and players are all 1, so only the ceiling varies: 15 under a ceiling of 100,
    /// clamped to 12 under 12, and raised to the floor of 4 under 2.
    /// </summary>
    [Theory]
    [InlineData(100, 15)] // ceil(8 x 1.25) = 10, early boost 1.5
    [InlineData(12, 12)]
    [InlineData(2, 4)]
    public void ConcurrentLimitIsHeldBetweenFourAndTheCeiling(int ceiling, int expected) =>
        Assert.Equal(expected, GauntletBalance.ConcurrentLimit(1, 1, 1, ceiling));

    [Fact]
    public void HordeCostCeilingGrowsInCycleOneOnly()
    {
        // Cycle 1 starts at 40 in round 1 and reaches 40 × 1.27^19, rounded, by round 10.
        Assert.Equal((40, (int)Math.Round(40 * Math.Pow(1.27, 19))), (GauntletBalance.HordeCostCeiling(1, 1), GauntletBalance.HordeCostCeiling(10, 1)));
        // Cycle 2 has no ceiling at all.
        Assert.Equal(int.MaxValue, GauntletBalance.HordeCostCeiling(1, 2));
    }

    /// <summary>
    /// At cost 10, round 1 and cycle 1 the weight is 303; the themed flag triples it to 909, and a
    /// cost of 4,000,000 drives it down to 1.
    /// </summary>
    [Theory]
    [InlineData(10, 1, 1, false, 303)]
    [InlineData(10, 1, 1, true, 909)]
    [InlineData(1, 1, 1, false, 528)]     // costs below 5 count as 5
    [InlineData(10, 1, 2, false, 162)]    // later cycles use 0.35
    [InlineData(10, 10, 1, false, 162)]
    [InlineData(4000000, 1, 1, false, 1)]
    public void SpeciesWeight(int cost, int round, int cycle, bool themed, int expected) =>
        Assert.Equal(expected, GauntletBalance.SpeciesWeight(cost, round, cycle, themed));

    /// <summary>
    /// The floor stays 0 through round 4, becomes 700 at round 5 and 800 from round 6; the ceiling
    /// climbs from 600 and is int.MaxValue by round 9 and in cycle 2.
    /// </summary>
    [Theory]
    [InlineData(1, 1, 600, 0)]
    [InlineData(2, 1, 800, 0)]
    [InlineData(4, 1, 1150, 0)]
    [InlineData(5, 1, 1150, 700)]
    [InlineData(6, 1, 2000, 800)]
    [InlineData(9, 1, int.MaxValue, 800)]
    [InlineData(1, 2, int.MaxValue, 800)]
    public void BossCostWindow(int round, int cycle, int ceiling, int floor) =>
        Assert.Equal((ceiling, floor), (GauntletBalance.BossCostCeiling(round, cycle), GauntletBalance.BossCostFloor(round, cycle)));

    /// <summary>
    /// A positive card cost is used as is; without one the health decides, 2600 giving 800 and
    /// negative values falling back to 600.
    /// </summary>
    [Theory]
    [InlineData(300, 5000f, 300)]
    [InlineData(0, 2600f, 800)]
    [InlineData(-1, -50f, 600)]
    public void BossCost(int card, float health, int expected) => Assert.Equal(expected, GauntletBalance.BossCost(card, health));

    /// <summary>
    /// Both limits are inclusive: 2800 health and 40 damage still qualify, but one more of either
    /// does not.
    /// </summary>
    [Theory]
    [InlineData(2800f, 40f, true)]
    [InlineData(2801f, 10f, false)]
    [InlineData(100f, 41f, false)]
    public void OpeningBoss(float health, float damage, bool expected) => Assert.Equal(expected, GauntletBalance.OpeningBoss(health, damage));

    /// <summary>
    /// Identities map to tiers, with null falling to tier 2.
    /// </summary>
    [Theory]
    [InlineData("ScavLunarBrother", 1)]
    [InlineData("brotherBody", 3)]
    [InlineData(null, 2)]
    public void GreatTier(string identity, int expected) => Assert.Equal(expected, GauntletBalance.GreatTier(identity));

    /// <summary>
    /// The out values are the lowest and highest tier allowed; round 5 of cycle 1 allows only tier
    /// 1.
    /// </summary>
    [Theory]
    [InlineData(10, 2, 3, 3)]
    [InlineData(5, 2, 2, 3)]
    [InlineData(5, 1, 1, 1)]
    public void GreatTierRange(int round, int cycle, int min, int max)
    {
        GauntletBalance.GreatTierRange(round, cycle, out int a, out int b);
        Assert.Equal((min, max), (a, b));
    }

    [Fact]
    public void CreditsFollowTheHordePopulationRatio()
    {
        // Round 1 opens with 37.5 credits; round 10 scales 72.5 by 80 over 118.
        Assert.Equal(37.5f, GauntletBalance.InitialCredits(1, 1), 3);
        Assert.Equal(72.5 * 80 / 118, GauntletBalance.InitialCredits(10, 1), 3);
        // Difficulty 2 raises the rate from 11.025 to 14.175, and 11.025 is also what difficulty 0
        // gives.
        Assert.Equal(14.175f, GauntletBalance.CreditRate(1, 1, 2f), 3);
        Assert.Equal(11.025f, GauntletBalance.CreditRate(1, 1, 0f), 3); // difficulty below 1 counts as 1
    }

    /// <summary>
    /// Among these rounds only 10 advances the difficulty stage; 0, 3 and 12 do not.
    /// </summary>
    [Theory]
    [InlineData(0, false)]
    [InlineData(3, false)]
    [InlineData(10, true)]
    [InlineData(12, false)]
    public void AdvancesDifficultyStage(int round, bool expected) => Assert.Equal(expected, GauntletBalance.AdvancesDifficultyStage(round));

    /// <summary>
    /// With the second argument at 3.5, a selection of 2 gives 3.5 / 2 = 1.75, while 5 and 0 both
    /// give 1.
    /// </summary>
    [Theory]
    [InlineData(2f, 1.75f)]
    [InlineData(5f, 1f)]
    [InlineData(0f, 1f)]
    public void ClockMultiplier(float selected, float expected) => Assert.Equal(expected, GauntletBalance.ClockMultiplier(selected, 3.5f), 4);
}
