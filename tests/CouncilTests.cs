/*
 * Exercises the commander roster rules and the GauntletWarCouncil ledger without loading the game.
 * The council keeps a per-player account of renown and companies. The tests drive it through
 * Award, Hire, Grant, Fall, Recover, Dismiss and EnforceCapacity, passing the current time
 * explicitly so the per-player throttle can be traced. Refused calls are checked to leave renown
 * and companies untouched, and Revision is checked to move only on real changes.
 */
using System.Linq;
using Xunit;

namespace BazaarGauntlet.Tests;

public class CommandRosterTests
{
    /// <summary>
    /// Tiers above those the roster unlocks by round still map to round 8.
    /// </summary>
    [Theory]
    [InlineData(0, 1)]
    [InlineData(2, 2)]
    [InlineData(3, 4)]
    [InlineData(4, 6)]
    [InlineData(9, 8)]
    public void UnlockRound(int tier, int round) => Assert.Equal(round, GauntletCommandRoster.UnlockRound(tier));

    /// <summary>
    /// Tier 5 opens at round 8 of the first cycle, and from cycle 2 the round no longer matters.
    /// </summary>
    [Theory]
    [InlineData(5, 7, 1, false)]
    [InlineData(5, 8, 1, true)]
    [InlineData(5, 1, 2, true)] // later cycles unlock every tier
    public void Unlocked(int tier, int round, int cycle, bool expected) => Assert.Equal(expected, GauntletCommandRoster.Unlocked(tier, round, cycle));

    [Fact]
    public void CommanderCostsFollowTierAndTheFreeOnesAreTierOne()
    {
        // Costs for tiers 1 to 5, indexed by Tier - 1. The first two commanders, which Grant hands
        // out free, are tier 1.
        int[] cost = { 20, 40, 80, 140, 220 };
        Assert.All(GauntletCommandRoster.Commanders, c => Assert.Equal(cost[c.Tier - 1], c.Cost));
        Assert.Equal(new[] { 1, 1 }, GauntletCommandRoster.Commanders.Take(2).Select(c => c.Tier));
    }
}

public class WarCouncilTests
{
    static GauntletWarCouncil Rich(long renown = 1000)
    {
        var council = new GauntletWarCouncil();
        council.Award(1, renown);
        return council;
    }
    static long Renown(GauntletWarCouncil council) => council.Get(1).Renown;
    static CommandResult Hire(GauntletWarCouncil council, int commander, int capacity, double now, bool available = true) =>
        council.Hire(1, commander, 1, 1, capacity, available, now);

    [Fact]
    public void AwardRejectsNonPositiveWithoutAnAccountAndSaturates()
    {
        var council = new GauntletWarCouncil();
        Assert.False(council.Award(1, 0));
        Assert.Equal(0UL, council.Revision);
        Assert.True(council.Award(1, long.MaxValue - 1) && council.Award(1, 5));
        Assert.Equal((long.MaxValue, long.MaxValue), (Renown(council), council.Get(1).Earned));
    }

    [Theory]
    [InlineData(10, 10, true, 1000, CommandResult.Unknown)]
    [InlineData(0, 10, false, 1000, CommandResult.Unavailable)]
    [InlineData(8, 7, true, 1000, CommandResult.Locked)]
    [InlineData(8, 8, true, 219, CommandResult.Unaffordable)]
    public void HireRefusals(int commander, int round, bool available, long renown, object expected)
    {
        var council = Rich(renown);
        Assert.Equal(expected, council.Hire(1, commander, round, 1, 3, available, 0));
        Assert.Equal((0, renown), (council.Get(1).Companies.Count, Renown(council)));
    }

    [Fact]
    public void RequestsAreThrottledPerPlayerFromTheLastAcceptedCall()
    {
        var council = Rich();
        Assert.Equal(CommandResult.Unavailable, Hire(council, 0, 3, 10.0, false)); // still uses the interval
        Assert.Equal(CommandResult.Throttled, Hire(council, 0, 3, 10.1));
        Assert.Equal(CommandResult.Throttled, council.Dismiss(1, 0, 10.14));
        Assert.Equal(CommandResult.Unavailable, council.Hire(2, 0, 1, 1, 3, false, 10.1));
        Assert.Equal(CommandResult.Hired, Hire(council, 0, 3, 10.2));
    }

    [Fact]
    public void CapacityCountsLivingCompaniesAndIsAtLeastOne()
    {
        var council = Rich();
        Assert.Equal(CommandResult.Hired, Hire(council, 0, 0, 0));
        Assert.Equal(CommandResult.AlreadyCommanding, Hire(council, 0, 5, 1));
        Assert.Equal(CommandResult.NoCapacity, Hire(council, 1, 0, 2));
        Assert.True(council.Fall(1, 0));
        Assert.Equal(CommandResult.Hired, Hire(council, 1, 1, 3));
    }

    [Fact]
    public void HireChargesAndRehiringAFallenCompanyReusesItsEntryAtFullCost()
    {
        var council = Rich(100);
        Assert.Equal(CommandResult.Hired, Hire(council, 0, 2, 0));
        Assert.Equal(80, Renown(council));
        council.Fall(1, 0);
        Assert.Equal(CommandResult.Hired, Hire(council, 0, 2, 1));
        Assert.Equal((1, 60), (council.Get(1).Companies.Count, Renown(council)));
    }

    [Fact]
    public void DismissRemovesEvenFallenCompaniesWithoutRefund()
    {
        var council = Rich(100);
        Hire(council, 0, 2, 0);
        council.Fall(1, 0);
        Assert.Equal(CommandResult.Dismissed, council.Dismiss(1, 0, 1));
        Assert.Equal(CommandResult.NotCommanding, council.Dismiss(1, 0, 2));
        Assert.Equal(CommandResult.Unknown, council.Dismiss(1, 99, 3));
        Assert.Equal(80, Renown(council));
    }

    [Fact]
    public void FallAndRecoverOnlyChangeRealTransitions()
    {
        var council = new GauntletWarCouncil();
        Assert.False(council.Fall(1, 0));
        Assert.Empty(council.Accounts);
        council.Grant(1, 0, 1);
        ulong revision = council.Revision;
        Assert.False(council.Recover(1, 0));
        Assert.True(council.Fall(1, 0));
        Assert.False(council.Fall(1, 0));
        Assert.Equal(revision + 1, council.Revision);
        Assert.True(council.Recover(1, 0));
        Assert.Equal((false, 0L), (council.Get(1).Companies[0].Fallen, Renown(council)));
    }

    [Fact]
    public void GrantIsFreeForTheFirstTwoCommandersWithinCapacity()
    {
        // Unlike Hire, Grant does not raise capacity 0 to 1. It gives only commanders 0 and 1,
        // once each, for no renown.
        var council = new GauntletWarCouncil();
        Assert.False(council.Grant(1, 2, 5) || council.Grant(1, 0, 0)); // capacity used as given
        Assert.True(council.Grant(1, 0, 5));
        Assert.False(council.Grant(1, 0, 5) || council.Grant(1, 1, 1));
        Assert.True(council.Grant(1, 1, 2));
        Assert.Equal(0, Renown(council));
    }

    [Fact]
    public void EnforceCapacityRefundsNewestLivingCompaniesAndKeepsFallenOnes()
    {
        var council = Rich(1000);
        foreach (int commander in new[] { 0, 2, 4 }) council.Hire(1, commander, 10, 1, 9, true, commander);
        council.Fall(1, 4);
        Assert.Equal(new[] { (1UL, 2) }, council.EnforceCapacity(0)); // below 1 counts as 1
        Assert.Equal(new[] { 0, 4 }, council.Get(1).Companies.Select(c => c.Commander));
        Assert.Equal(1000 - 20 - 80, Renown(council));
    }

    [Fact]
    public void EnforceCapacityIsPerPlayerAndSaturatesTheRefund()
    {
        var council = new GauntletWarCouncil();
        // Both players hold the two free commanders. The capacity function allows player 2 only
        // one, so only player 2's newest company goes, and its refund cannot lift renown past
        // long.MaxValue.
        foreach (ulong player in new[] { 1UL, 2UL }) { council.Grant(player, 0, 2); council.Grant(player, 1, 2); }
        council.Award(2, long.MaxValue);
        Assert.Equal(new[] { (2UL, 1) }, council.EnforceCapacity(player => player == 1 ? 2 : 1));
        Assert.Equal(long.MaxValue, council.Get(2).Renown);
    }
}
