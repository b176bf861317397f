/*
 * Each test in this file boots an arena through Game.Arena and advances simulated time with
 * Game.Step. It then checks one gauntlet rule against the native run's state and closes with
 * Game.End. RunRulesTests covers the scaled run clock, kill rewards, which attackers can damage
 * structures, and the suppressed safe ward. NativeAccessTests check the reflective Get, Set and
 * Call helpers on a small nested class hierarchy, and then on the run's enemy level floor and
 * difficulty recalculation.
 */
using System;
using System.Linq;
using EntityStates.InfiniteTowerSafeWard;
using RoR2;
using Xunit;

namespace BazaarGauntlet.Tests;

/// <summary>The arena's own rules over the native run.</summary>
[Collection("game")]
public class RunRulesTests
{
    /// <summary>
    /// Picks the index-th monster body that is still alive and has a master. The first Unity null
    /// check skips destroyed team components. ElementAt throws when fewer living monsters exist,
    /// which fails the test rather than returning null.
    /// </summary>
    static CharacterBody Enemy(int index = 0) =>
        TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t ? t.body : null).Where(b => b && b.master && b.healthComponent.alive).ElementAt(index);

    /// <summary>
    /// Setting the attacker gives the damage a source. Rules that depend on who struck, such as
    /// kill rewards and structure protection, then see that source.
    /// </summary>
    static void Hit(CharacterBody target, CharacterBody attacker, float damage) =>
        target.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, position = target.corePosition, procCoefficient = 1f });

    static ulong Experience => TeamManager.instance.GetTeamExperience(TeamIndex.Player);

    [Fact]
    public void AKillPaysNoGoldButHalfAgainTheExperienceAndTheClockRunsScaled()
    {
        var owner = Game.Arena(1);
        Game.Step(3f);
        var run = owner.Run;
        float scaling = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty).scalingValue;
        // With the difficulty's scaling value and the arena's minimum scaling, the effective
        // stopwatch must equal the raw stopwatch times ClockMultiplier, to four decimal places.
        Assert.Equal(run.runStopwatch * GauntletBalance.ClockMultiplier(scaling, owner.MinimumScaling), run.GetEffectiveRunStopwatch(), 4);

        var enemy = Enemy();
        var rewards = enemy.GetComponent<DeathRewards>();
        // Money and the native death rewards are read before the kill. The later comparisons then
        // measure only what this kill paid.
        uint money = Game.Player().master.money, gold = rewards.goldReward;
        ulong exp = rewards.expReward, before = Experience;
        // A billion damage ensures the hit kills the enemy.
        Hit(enemy, Game.Player(), 1e9f);
        Assert.True(gold > 0 && exp > 0);
        Assert.Equal(money, Game.Player().master.money);
        // The range covers either rounding of the extra half. For exp = 7 the gain must lie
        // between 7 + 3 = 10 and 7 + 4 = 11.
        Assert.InRange(Experience - before, exp + exp / 2, exp + (exp + 1) / 2);
        Game.End();
    }

    [Fact]
    public void ExperienceOutsideAKillStaysNative()
    {
        Game.Arena(1);
        ulong before = Experience;
        // Awarding 10 experience directly, outside any kill, must add exactly 10 with no bonus.
        ExperienceManager.instance.AwardExperience(Game.Player().corePosition, Game.Player(), 10);
        Assert.Equal(before + 10, Experience);
        Game.End();
    }

    [Theory]
    [InlineData(false, true, false)]  // players never break structures
    [InlineData(false, false, true)]  // the enemy does, in combat
    [InlineData(true, false, false)]  // and not before the fight starts
    public void StructuresTakeDamageOnlyFromEnemiesInCombat(bool arriving, bool byPlayer, bool damaged)
    {
        var owner = Game.Arena(1);
        Game.Step(3f);
        var structure = Enemy();
        // The marker turns the first monster into a structure. Enemy(1) is then another living
        // monster that can act as the enemy attacker.
        structure.gameObject.AddComponent<FortressBodyMarker>();
        // Setting WaitingForStart to true puts the fortress in the state before the fight begins.
        owner.Fortress.WaitingForStart = arriving;
        float health = structure.healthComponent.health;
        // Five damage is small enough to lower health without killing, so the health comparison
        // detects any hit that landed.
        Hit(structure, byPlayer ? Game.Player() : Enemy(1), 5f);
        Assert.Equal(damaged, structure.healthComponent.health < health);
        Game.End();
    }

    [Fact]
    public void TheNativeWardWaveRewardsAndWardTravelStayOff()
    {
        var run = Game.Arena(1).Run;
        var ward = run.safeWardController;
        // The ward is forced into AwaitingActivation so that Activate would normally move it on.
        // Because the state is unchanged and no new droplets appear, Activate, MoveSafeWard and
        // DropRewards all did nothing.
        ward.wardStateMachine.SetState(new AwaitingActivation());
        int drops = InstanceTracker.GetInstancesList<PickupDropletController>().Count;
        ward.Activate();
        run.MoveSafeWard();
        run.waveController.DropRewards();
        Assert.IsType<AwaitingActivation>(ward.wardStateMachine.state);
        Assert.Equal(drops, InstanceTracker.GetInstancesList<PickupDropletController>().Count);
        Game.End();
    }
}

/// <summary>NativeAccess: the reflective reach into the native run.</summary>
[Collection("game")]
public class NativeAccessTests
{
#pragma warning disable CS0169
    /// <summary>
    /// Every member sits on the base class and none is public. Reflection on Subclass's own type
    /// does not return private base members, so the helpers must search up the hierarchy.
    /// </summary>
    class Native { int level; protected long Clock { get; set; } void Fail() => throw new InvalidOperationException("native"); }
#pragma warning restore CS0169
    sealed class Subclass : Native { }

    [Fact]
    public void SetConvertsToTheMembersTypeOnABaseType()
    {
        var target = new Subclass();
        // The value types are swapped on purpose: a long goes into the int field and an int into
        // the long property. Set must convert each value to the member's type.
        NativeAccess.Set(target, "level", 7L);
        NativeAccess.Set(target, "Clock", 3);
        Assert.Equal((7, 3L), (NativeAccess.Get<int>(target, "level"), NativeAccess.Get<long>(target, "Clock")));
    }

    [Fact]
    public void AMissingMemberNamesItselfAndACallRethrowsTheNativeError()
    {
        Assert.Contains("nowhere", Assert.Throws<MissingMemberException>(() => NativeAccess.Get<int>(new Subclass(), "nowhere")).Message);
        Assert.Contains("Nothing", Assert.Throws<MissingMemberException>(() => NativeAccess.Call(new Subclass(), "Nothing")).Message);
        // Call must surface the method's own InvalidOperationException rather than a reflection
        // wrapper.
        Assert.Equal("native", Assert.Throws<InvalidOperationException>(() => NativeAccess.Call(new Subclass(), "Fail")).Message);
    }

    [Fact]
    public void RaiseEnemyLevelNeverLowersTheFloor()
    {
        var run = Game.Arena(1).Run;
        run.ambientLevelFloor = 5;
        // The floor only rises. With 5 in place, the call with 3 leaves it at 5, and the call with
        // 8 below lifts it to 8.
        NativeAccess.RaiseEnemyLevel(run, 3, 0);
        Assert.Equal(5, run.ambientLevelFloor);
        NativeAccess.RaiseEnemyLevel(run, 4, 8); // the level before the native recalculation survives it
        Assert.Equal(8, run.ambientLevelFloor);
        NativeAccess.RaiseEnemyLevel(run, 0, 12); // no level known yet
        Assert.Equal((8, 8u), (run.ambientLevelFloor, TeamManager.instance.GetTeamLevel(TeamIndex.Monster)));
        Game.End();
    }

    /// <summary>Were the call dispatched virtually, the arena's own hook would re-enter it without end.</summary>
    [Fact]
    public void BaseDifficultySkipsTheWaveRunsOverrideAndItsHook()
    {
        var run = Game.Arena(1).Run;
        int entered = 0;
        // The probe counts every entry into the hooked override without calling orig. Any non-zero
        // count means the override was reached.
        On.RoR2.InfiniteTowerRun.hook_RecalculateDifficultyCoefficentInternal probe = (orig, self) => entered++;
        On.RoR2.InfiniteTowerRun.RecalculateDifficultyCoefficentInternal += probe;
        try
        {
            NativeAccess.BaseDifficulty(run);
            float plain = run.difficultyCoefficient;
            // Difficulty rises with wave index only through the override. An unchanged coefficient
            // shows that BaseDifficulty ran the base calculation alone.
            run.waveIndex += 40; // the override adds 30 s per wave
            NativeAccess.BaseDifficulty(run);
            Assert.Equal((0, plain), (entered, run.difficultyCoefficient));
        }
        finally { On.RoR2.InfiniteTowerRun.RecalculateDifficultyCoefficentInternal -= probe; Game.End(); }
    }
}
