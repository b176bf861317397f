/*
 * Table-driven tests of pure policy functions that need no running game, so these classes carry no
 * game collection. They pin down the boss, loot, enemy-role and catalogue rules at their boundary
 * values, and check the structure of the fortress upgrade tree.
 */
using System;
using System.Linq;
using Xunit;

namespace BazaarGauntlet.Tests;

public class BossPolicyTests
{
    [Theory]
    [InlineData("cscGildedWurm", "X", null, "encounter-only GildedWurm")]
    [InlineData("", "titangoldbody", null, "encounter-only TitanGold")]
    [InlineData("cscBell", "BellBody", "EntityStates.Mimic.Hop, RoR2", "scripted state EntityStates.Mimic.Hop")]
    [InlineData("cscBell", "BellBody", "entitystates.mimic.Hop", null)] // the prefix is case-sensitive
    public void Reason(string card, string body, string state, string expected)
    {
        // The state list handed to Reason starts with a null, so null entries must not change the
        // result. Standalone must be true exactly when Reason gives no reason.
        Assert.Equal(expected, GauntletBossPolicy.Reason(card, body, state == null ? null : new[] { null, state }));
        Assert.Equal(expected == null, GauntletBossPolicy.Standalone(card, body, state == null ? null : new[] { state }));
    }

    /// <summary>
    /// A boss counts as released only when its token is non-null and its display name differs from
    /// the token.
    /// </summary>
    [Theory]
    [InlineData("T", "Name", true)]
    [InlineData("T", "T", false)]
    [InlineData(null, "Name", false)]
    public void Released(string token, string display, bool expected) => Assert.Equal(expected, GauntletBossPolicy.Released(token, display));
}

public class LootPolicyTests
{
    /// <summary>
    /// Only revisions 1 to 3 need migration. Revision 0 and revision 4 do not.
    /// </summary>
    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    [InlineData(3, true)]
    [InlineData(4, false)]
    public void NeedsRewardMigration(int revision, bool expected) => Assert.Equal(expected, GauntletLootPolicy.NeedsRewardMigration(revision));

    /// <summary>
    /// The cases match scaling by the 1.2 that Boost applies in the next test, then rounding to the
    /// nearest whole. For example, 3 becomes 3.6 and rounds to 4, 2 becomes 2.4 and rounds to 2,
    /// and -3 mirrors to -4.
    /// </summary>
    [Theory]
    [InlineData(3, 4)]
    [InlineData(2, 2)]
    [InlineData(-3, -4)]
    public void BoostGoldRoundsToWholeGold(int value, int expected) => Assert.Equal(expected, GauntletLootPolicy.BoostGold(value));

    [Fact]
    public void BoostAndLegacyDropChance()
    {
        Assert.Equal(1.8f, GauntletLootPolicy.Boost(1.5f), 5);
        Assert.Equal((1.6f, 0.5f), (GauntletLootPolicy.TenRoundDrops(0.72f), GauntletLootPolicy.TenRoundDrops(0.5f)));
    }
}

public class EnemyRoleTests
{
    /// <summary>
    /// Boundaries are paired across the rows. Health 249 gives Raider while 250 gives Assault, and
    /// speed 8 gives Raider while 7.9 gives Assault, all with every other input equal.
    /// </summary>
    [Theory]
    [InlineData(true, true, 100f, 20f, true, FortressEnemyRole.Commander)]
    [InlineData(false, false, 750f, 20f, true, FortressEnemyRole.Breaker)]
    [InlineData(false, true, 750f, 1f, true, FortressEnemyRole.Saboteur)]
    [InlineData(false, false, 100f, 20f, true, FortressEnemyRole.Saboteur)]
    [InlineData(false, true, 500f, 1f, false, FortressEnemyRole.Raider)]
    [InlineData(false, false, 500f, 8f, false, FortressEnemyRole.Raider)]
    [InlineData(false, false, 249f, 1f, false, FortressEnemyRole.Raider)]
    [InlineData(false, false, 250f, 7.9f, false, FortressEnemyRole.Assault)]
    public void Classify(bool champion, bool flying, float health, float speed, bool ranged, object expected) =>
        Assert.Equal(expected, GauntletEnemyRoles.Classify(champion, flying, health, speed, ranged));
}

public class CatalogueRulesTests
{
    /// <summary>
    /// The prefix match is case-sensitive. Only a name starting exactly with "BazaarGauntlet."
    /// counts as internal, so a lowercase variant is external.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("BazaarGauntlet.Relic", false)]
    [InlineData("bazaargauntlet.Relic", true)]
    public void ExternalSource(string name, bool expected) => Assert.Equal(expected, GauntletCatalogueRules.ExternalSource(name));
}

public class FortressTreeTests
{
    /// <summary>
    /// Node must map each real upgrade value to its own node. It must return null for the Count
    /// sentinel and for a value below the enum's range.
    /// </summary>
    [Fact]
    public void NodeIndexesEveryUpgradeAndNothingElse()
    {
        foreach (var id in Enum.GetValues<FortressUpgrade>().Where(id => id != FortressUpgrade.Count))
            Assert.Equal(id, FortressTree.Node(id).Id);
        Assert.Null(FortressTree.Node(FortressUpgrade.Count));
        Assert.Null(FortressTree.Node((FortressUpgrade)(-1)));
    }

    [Fact]
    public void EveryParentComesEarlierWithEnoughRanksAndModulesExist()
    {
        Assert.Equal(FortressTree.ModuleCount, FortressTree.Modules.Length);
        // A parent of Count marks a root. Every other node's parent must have a lower enum value,
        // and the required parent rank must lie between 1 and that parent's MaxRank.
        foreach (var node in FortressTree.Nodes.Where(node => node.Parent != FortressUpgrade.Count))
        {
            Assert.True(node.Parent < node.Id && node.ParentRank >= 1 && node.ParentRank <= FortressTree.Node(node.Parent).MaxRank, node.Name);
        }
        Assert.All(FortressTree.Nodes, node => Assert.InRange(node.Module, 0, FortressTree.ModuleCount - 1));
    }
}
