/*
 * Drives the War Council in a live arena: renown from kills, hiring, rehiring and discharging
 * companies through the council card, Barracks capacity, commander abilities, the company damage
 * profile and unit targeting. Play registers a single local user whose stored career carries the
 * Barracks rank, fixes the run seed and starts an arena; Done ends the run, removes the users and
 * clears the seed. Earn, Card and Click act as the player would: they kill foes, press the command
 * key and press row buttons. Unit spawns beetles through the director far above the player, so the
 * lower-level tests can place allies and foes at exact distances.
 */
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BazaarGauntlet.Tests;

/// <summary>The War Council played through the council card, and the company rules it rests on.</summary>
[Collection("game")]
public class CompanyTests
{
    // A run with a local user (so the HUD and its council card exist) whose career has the given Barracks rank.
    static GauntletController Play(int players, int barracks = 0)
    {
        // Earlier users are cleared first so the career edited below belongs to the only local
        // user.
        LocalUserManager.RemoveAll();
        // The user name carries the Barracks rank, so each rank gets its own career record.
        var career = GauntletMetaStore.For(LocalUserManager.AddUser("company-tests-" + barracks));
        career.Earned = 100000; career.Barracks = barracks;
        // A fixed seed makes the run repeatable; Done sets it back to null for the tests that
        // follow.
        StubGame.nextSeed = 7;
        return Game.Arena(players);
    }

    static void Done() { Game.End(); LocalUserManager.RemoveAll(); StubGame.nextSeed = null; }

    /// <summary>
    /// Accounts are keyed by the player master's network id, the same key Award takes in the rehire
    /// test.
    /// </summary>
    static GauntletWarCouncil.Account Account(GauntletController owner) => owner.Companies.Council.Get(Game.Player().master.netId.Value);

    // Kills horde foes as player 1, one at a time, until its renown reaches the amount.
    static void Earn(GauntletController owner, long amount)
    {
        // At most 200 half-second steps, about 100 seconds of game time, run before the assert
        // reports a shortfall.
        for (int i = 0; i < 200 && Account(owner).Renown < amount; i++)
        {
            var foe = TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t.body).FirstOrDefault(b => b && b.healthComponent.alive);
            // The kill is credited to the player's body so renown goes to player 1; a step with no
            // living foe simply waits for the next spawn.
            if (foe) foe.healthComponent.TakeDamage(new DamageInfo { attacker = Game.Player().gameObject, damage = 1e9f, position = foe.corePosition });
            Game.Step(0.5f);
        }
        Assert.True(Account(owner).Renown >= amount);
    }

    /// <summary>
    /// One press opens the card and a second would close it, so each test calls Card once and then
    /// reads Texts.
    /// </summary>
    static string Card() { Input.Press(GauntletConfig.CommandMenuKey.Value.MainKey); Game.Step(0.1f); return Texts(); }
    static string Texts() => string.Join(" | ", UIQuery.VisibleTexts());

    // Clicks the visible button of a commander's row on the council card.
    static bool Click(string commander, string label)
    {
        // Rows are told apart by their parent object name, so a label such as Hire 20 only matches
        // within the named commander's row.
        var button = UIQuery.VisibleButtons().FirstOrDefault(b => b.transform.parent.name == "Commander " + commander && UIQuery.LabelOf(b) == label);
        // A missing button counts as not pressed; the step afterwards lets the card redraw before
        // the next query.
        bool pressed = button && button.Press();
        Game.Step(0.1f);
        return pressed;
    }

    /// <summary>
    /// Only living company units count, so fallen or withdrawn members drop out of the result.
    /// </summary>
    static CharacterMaster[] Units() => CharacterMaster.readOnlyInstancesList.Where(m => m.GetComponent<GauntletCompanyUnit>() && m.GetBody() && m.GetBody().healthComponent.alive).ToArray();

    // A beetle of the team at the point, placed by the director as a spawn request would.
    static CharacterBody Unit(TeamIndex team, Vector3 at)
    {
        var card = FortressAssets.Load<CharacterSpawnCard>("cscBeetle_asset");
        var rule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = at };
        // Direct placement puts the beetle at the given point, and ignoring the team member limit
        // keeps a full team from refusing it.
        var obj = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, rule, new Xoroshiro128Plus(1)) { teamIndexOverride = team, ignoreTeamMemberLimit = true });
        return obj.GetComponent<CharacterMaster>().GetBody();
    }

    /// <summary>
    /// 500 units above the player keeps test bodies away from the arena's own fighting.
    /// </summary>
    static Vector3 Aside => Game.Player().corePosition + Vector3.up * 500f;

    [Fact]
    public void KillsEarnRenownAndTheCouncilCardRaisesACompanyThatFightsBesideItsOwner()
    {
        var owner = Play(1);
        var player = Game.Player();
        // Twenty renown is the hire price used below.
        Earn(owner, 20);
        long renown = Account(owner).Renown;
        Assert.Contains("WAR COUNCIL | Renown", Card());
        Assert.True(Click("Chitin Phalanx", "Hire 20"));
        Assert.Equal(renown - 20, Account(owner).Renown);
        var units = Units();
        Assert.Equal(5, units.Length); // the Beetle Guard and four beetles
        // Every unit arrives between 2 and 21 units from its owner.
        Assert.All(units, unit => Assert.InRange((unit.GetBody().corePosition - player.corePosition).magnitude, 2f, 21f));
        Assert.True(player.healthComponent.barrier > 0f); // Carapace pulsed on arrival
        Game.Step(8f);
        // After eight seconds each unit is targeting a member of the Monster team.
        Assert.All(Units(), unit => Assert.Equal(TeamIndex.Monster, unit.GetComponent<BaseAI>().currentEnemy.characterBody.teamComponent.teamIndex));
        Assert.True(Account(owner).Renown > renown - 20); // the company's kills credit its owner
        Assert.Contains("Carapace: Barrier for nearby allies  ·  In the field", Texts());
        Done();
    }

    [Fact]
    public void AFallenLeaderIsRehiredFromTheCardAndADischargeWithdrawsTheCompany()
    {
        var owner = Play(1);
        Earn(owner, 20);
        Card();
        Assert.True(Click("Cinder Warband", "Hire 20"));
        // Killing the Lemurian Bruiser, the Cinder Warband's leader, marks the company fallen
        // without removing it from the account.
        Units().Single(m => m.name.StartsWith("LemurianBruiser")).GetBody().healthComponent.TakeDamage(new DamageInfo { damage = 1e9f });
        Game.Step(0.5f);
        Assert.True(Account(owner).Companies.Single().Fallen);
        Assert.Contains("Commander fallen", Texts());
        Assert.DoesNotContain(Units(), m => m.name.StartsWith("LemurianBruiser"));
        // The hire spent the earned renown, so 20 is awarded directly to pay for the rehire.
        owner.Companies.Council.Award(Game.Player().master.netId.Value, 20);
        Game.Step(0.2f);
        Assert.True(Click("Cinder Warband", "Rehire 20"));
        Assert.False(Account(owner).Companies.Single().Fallen);
        Game.Step(3f); // leader spawn tries are three seconds apart
        Assert.Single(Units(), m => m.name.StartsWith("LemurianBruiser"));
        // Discharge asks for confirmation; only the second click withdraws the company and its
        // units.
        Assert.True(Click("Cinder Warband", "Discharge"));
        Assert.True(Click("Cinder Warband", "Confirm discharge"));
        Assert.Empty(Account(owner).Companies);
        Assert.Empty(Units());
        Done();
    }

    [Fact]
    public void BarracksTwoRaisesTheCapacityTheCouncilCardHiresUpTo()
    {
        var owner = Play(4, barracks: 2); // four players: one company each, one more with Barracks 2
        Game.Step(1.5f);
        Assert.Single(Account(owner).Companies); // the opening company of Barracks 1
        Earn(owner, 20);
        // Before hiring, the card shows one of two places in use.
        Assert.Contains("Companies 1/2", Card());
        Assert.True(Click("Chitin Phalanx", "Hire 20"));
        Assert.Equal(2, Account(owner).Companies.Count);
        Assert.Contains("COMPANIES 2/2", Texts());
        Done();
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    [InlineData(5)]
    [InlineData(6)]
    [InlineData(7)]
    [InlineData(8)]
    [InlineData(9)]
    public void AnAbilityReachesOnlyItsSideWithinItsRadius(int commander)
    {
        Game.Arena(1);
        var def = GauntletCommandRoster.Commanders[commander];
        // Index 0 is the leader, 1 and 2 are allies one unit inside and one unit outside the
        // radius, and 3 and 4 are foes placed the same way.
        var leader = Unit(TeamIndex.Player, Aside);
        var bodies = new[]
        {
            leader,
            Unit(TeamIndex.Player, Aside + Vector3.right * (def.Radius - 1f)), Unit(TeamIndex.Player, Aside - Vector3.right * (def.Radius + 1f)),
            Unit(TeamIndex.Monster, Aside + Vector3.forward * (def.Radius - 1f)), Unit(TeamIndex.Monster, Aside - Vector3.forward * (def.Radius + 1f)),
        };
        // Half health leaves room for a heal to show.
        foreach (var body in bodies) body.healthComponent.health = body.maxHealth / 2f;
        BuffDef[] marks = { RoR2Content.Buffs.WarCryBuff, RoR2Content.Buffs.Slow50, RoR2Content.Buffs.Weak, RoR2Content.Buffs.Pulverized, RoR2Content.Buffs.Entangle, RoR2Content.Buffs.OnFire };
        // The state joins health, barrier and the six mark counts, so any heal, shield, buff or
        // debuff counts as reaching the body.
        string State(CharacterBody b) => $"{b.healthComponent.health}/{b.healthComponent.barrier}/{string.Join(",", marks.Select(b.GetBuffCount))}";
        var before = bodies.Select(State).ToArray();
        // Pulse is private and static, so it is called through reflection with the commander
        // definition and the leader.
        typeof(GauntletCompanies).GetMethod("Pulse", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { def, leader });
        var reached = Enumerable.Range(0, bodies.Length).Where(i => State(bodies[i]) != before[i]).ToArray();
        // Ally abilities must reach the leader and the ally inside the radius; every other ability
        // reaches only the foe inside it.
        Assert.Equal(def.TargetsAllies ? new[] { 0, 1 } : new[] { 3 }, reached);
        Game.End();
    }

    [Fact]
    public void ADamageProfileStampsTheMarkerAndScalesOnlyPlayerTeamDamage()
    {
        Game.Arena(1);
        var marker = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("BazaarGauntletCompanyDamage"));
        CharacterBody plain = Unit(TeamIndex.Player, Aside), templar = Unit(TeamIndex.Player, Aside), foe = Unit(TeamIndex.Monster, Aside), plainFoe = Unit(TeamIndex.Monster, Aside);
        GauntletCompanyDamage.Apply(templar.master, 4, true); // the Clay Templar's profile 1 (x0.4) at three natural slots (x1)
        GauntletCompanyDamage.Apply(foe.master, 4, true);
        GauntletCompanyDamage.Apply(plain.master, 3, true);  // commanders below 4 keep their damage
        // Apply with 4 stamps 27 markers on the templar; with 3 it stamps none.
        Assert.Equal((27, 0), (templar.inventory.GetItemCountPermanent(marker), plain.inventory.GetItemCountPermanent(marker)));
        Assert.Equal(0.4f * plain.damage, templar.damage, 3);
        // The same profile on a Monster-team foe leaves its damage equal to an untouched foe's.
        Assert.Equal(plainFoe.damage, foe.damage, 3);
        GauntletCompanyDamage.RefreshAll(1); // one slot: x2.25
        // Refreshing for one slot rewrites the count to a single marker and the damage to 0.4 ×
        // 2.25 = 0.9 of the plain unit's.
        Assert.Equal(1, templar.inventory.GetItemCountPermanent(marker));
        Assert.Equal(0.9f * plain.damage, templar.damage, 3);
        Game.End();
    }

    [Fact]
    public void ACompanyUnitTurnsToTheNearestVisibleFoeOnceItsTargetIsOutOfReach()
    {
        Game.Arena(1);
        var unit = Unit(TeamIndex.Player, Aside);
        // The current target sits 100 units away, a cloaked foe 10 units away and a visible foe 30
        // units away.
        var far = Unit(TeamIndex.Monster, Aside + Vector3.forward * 100f);
        Unit(TeamIndex.Monster, Aside + Vector3.right * 10f).AddBuff(RoR2Content.Buffs.Cloak);
        var near = Unit(TeamIndex.Monster, Aside - Vector3.right * 30f);
        var brain = unit.master.GetComponent<BaseAI>();
        // The brain starts locked on the far foe with attention time left, so the switch has to
        // come from the component added next.
        brain.currentEnemy.gameObject = far.gameObject; brain.enemyAttention = 5f;
        unit.master.gameObject.AddComponent<GauntletCompanyUnit>();
        Game.Step(0.05f);
        Assert.True(brain.fullVision);
        // The cloaked foe is nearer but skipped; the unit picks the visible one at 30 units.
        Assert.Same(near.gameObject, brain.currentEnemy.gameObject);
        Game.End();
    }
}
