/*
 * Drives the merchant phase end to end on the host. Play acts for players at the shop terminals.
 * MerchantTests and LootTests start runs with Game.Arena and clear horde and boss to reach
 * AwaitingExit. They then check purchases, trades, scrapping, careers and drop ownership.
 * LootRuleTests and MerchantRuleTests check the drop budget, starter plan and round income without
 * the game. The game-backed classes share the "game" collection, so they run one at a time on the
 * one loaded plug-in, and each ends its own run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BazaarGauntlet.Tests;

/// <summary>Plays the players' part at the merchant: slots, stock, interaction as the host does it.</summary>
static class Play
{
    /// <summary>
    /// Finds a slot by its GauntletShopTag number; First throws if no tag has it.
    /// </summary>
    internal static GameObject Slot(int slot) => Object.FindObjectsOfType<GauntletShopTag>().First(t => t.Slot == slot).gameObject;
    internal static PickupIndex Pickup(ItemDef item) => PickupCatalog.FindPickupIndex(item.itemIndex);
    internal static int Count(int player, ItemDef item) => Game.Player(player).inventory.GetItemCountPermanent(item);
    internal static Interactor Hands(int player) => Game.Player(player).GetComponent<Interactor>();
    internal static uint Money(int player) => Game.Player(player).master.money;

    /// <summary>
    /// Sets both the tag's Offer and the terminal's shown pickup, so the two agree on what the slot
    /// sells.
    /// </summary>
    internal static void Stock(int slot, ItemDef item)
    {
        var tag = Slot(slot).GetComponent<GauntletShopTag>();
        tag.Offer = new UniquePickup(Pickup(item));
        tag.GetComponent<ShopTerminalBehavior>().SetPickup(tag.Offer, false);
    }

    /// <summary>
    /// Places the body just above the target and interacts as that player. It then runs 0.1 s of
    /// engine time so the host processes the interaction.
    /// </summary>
    internal static void Use(int player, GameObject target)
    {
        var body = Game.Player(player);
        body.transform.position = target.transform.position + Vector3.up;
        body.GetComponent<Interactor>().AttemptInteraction(target);
        Game.Step(0.1f);
    }
}

[Collection("game")]
public class MerchantTests
{
    /// <summary>
    /// The first ClearPhase kills the horde and the second the boss, leaving the flow at
    /// AwaitingExit.
    /// </summary>
    static GauntletController Shop(int players, params GauntletCareer[] careers)
    {
        var owner = Game.Arena(players, careers);
        Game.ClearPhase(owner);
        Game.ClearPhase(owner);
        Assert.Equal(GauntletPhase.AwaitingExit, owner.Flow.Phase);
        return owner;
    }

    [Fact]
    public void APlayerBuysAnItemAndTheReadyBrazierStartsTheNextRoundInPlace()
    {
        var owner = Shop(2);
        var scene = SceneInfo.instance;
        // The shop has 25 tagged slots numbered 0 to 24; slot 24 is the ready brazier used below.
        Assert.Equal(Enumerable.Range(0, 25), Object.FindObjectsOfType<GauntletShopTag>().Select(t => t.Slot).OrderBy(s => s));
        Play.Stock(0, RoR2Content.Items.Behemoth);
        uint money = Play.Money(0);
        int cost = Play.Slot(0).GetComponent<PurchaseInteraction>().cost, had = Play.Count(0, RoR2Content.Items.Behemoth);
        Play.Use(0, Play.Slot(0));
        Game.Step(2f);
        Assert.Equal((money - (uint)cost, had + 1), (Play.Money(0), Play.Count(0, RoR2Content.Items.Behemoth)));
        Play.Use(0, Play.Slot(24));
        Game.Step(4f);
        // With two players one brazier use is not enough; the phase waits for both.
        Assert.Equal(GauntletPhase.AwaitingExit, owner.Flow.Phase); // one of two is ready
        Play.Use(1, Play.Slot(24));
        Game.Step(4f);
        // Both are ready, so round 2 begins as a horde in the same scene instance, and the bought
        // slot stays unavailable.
        Assert.Equal((GauntletPhase.Horde, 2), (owner.Flow.Phase, owner.Flow.Round));
        Assert.Same(scene, SceneInfo.instance);
        Assert.False(Play.Slot(0).GetComponent<PurchaseInteraction>().available);
        Game.Step(2f);
        Assert.True(owner.Fortress.IsCombat && owner.Spawned > 0);
        Game.End();
    }

    [Theory]
    [InlineData("Syringe", "Feather", 3)]
    [InlineData("Feather", "Syringe", 2)]
    [InlineData("Clover", "Syringe", 1)]
    public void EachPlayerBuysUpToTheTierLimitAcrossSlotsAndSoldSlotsAreSynced(string item, string other, int limit)
    {
        var owner = Shop(2);
        var tier = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(item));
        for (int slot = 0; slot < 6; slot++) Play.Stock(slot, slot < 2 ? tier : ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(other)));
        Game.Player(0).master.money = Game.Player(1).master.money = 100000;
        for (int i = 0; i < limit; i++) { Play.Use(0, Play.Slot(i % 2)); Game.Step(1f); }
        uint money = Play.Money(0);
        Play.Use(0, Play.Slot(limit % 2));
        Assert.Equal(money, Play.Money(0));
        var state = owner.Fortress.State;
        int index = Array.IndexOf(state.ShopPlayers, Game.Player(0).master.netId.Value);
        // ShopBought is a per-player bit set indexed like ShopPlayers: 0b11 marks slots 0 and 1
        // for player 0, and the other player has none.
        Assert.Equal(0b11, state.ShopBought[index]);
        Assert.Equal(0, state.ShopBought[1 - index]);
        var terminal = Play.Slot(0).GetComponent<PurchaseInteraction>();
        // A bought slot is disabled only for its buyer; the other player still buys it at full
        // cost.
        Assert.Equal((Interactability.Disabled, Interactability.Available), (terminal.GetInteractability(Play.Hands(0)), terminal.GetInteractability(Play.Hands(1))));
        Play.Use(1, Play.Slot(0));
        Assert.Equal(100000u - (uint)terminal.cost, Play.Money(1));
        Game.End();
    }

    [Fact]
    public void TheGreenTradeTakesOnlyGreenScrapOncePerPlayer()
    {
        Shop(1);
        var trade = Play.Slot(21);
        // Slot 21 is the green trade. kept is whichever of Feather and Missile it is not offering,
        // so the plain green item never matches the offer.
        var offer = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(trade.GetComponent<GauntletShopTag>().Offer.pickupIndex).itemIndex);
        var kept = new[] { RoR2Content.Items.Feather, RoR2Content.Items.Missile }.First(i => i != offer);
        var inventory = Game.Player(0).inventory;
        inventory.GiveItemPermanent(kept, 1);
        int keptCount = Play.Count(0, kept), offered = Play.Count(0, offer);
        // A plain green item is no payment for the trade.
        Assert.Equal(Interactability.ConditionsNotMet, trade.GetComponent<PurchaseInteraction>().GetInteractability(Play.Hands(0)));
        Play.Use(0, trade);
        // Forcing OnInteractionBegin past the interactability check still takes and gives nothing.
        trade.GetComponent<PurchaseInteraction>().OnInteractionBegin(Play.Hands(0));
        Game.Step(2f);
        Assert.Equal((keptCount, offered), (Play.Count(0, kept), Play.Count(0, offer)));
        inventory.GiveItemPermanent(RoR2Content.Items.ScrapGreen, 2);
        Play.Use(0, trade);
        Game.Step(2f);
        // With two green scrap, one is taken for the offer and the plain green item stays.
        Assert.Equal((1, keptCount, offered + 1), (Play.Count(0, RoR2Content.Items.ScrapGreen), Play.Count(0, kept), Play.Count(0, offer)));
        Play.Use(0, trade);
        Game.Step(2f);
        // A second trade by the same player changes neither count.
        Assert.Equal((1, offered + 1), (Play.Count(0, RoR2Content.Items.ScrapGreen), Play.Count(0, offer)));
        Game.End();
    }

    [Fact]
    public void TheScrapperMakesScrapThatStaysShopLootAndHoldsTheStartUntilDone()
    {
        var owner = Shop(1);
        var scrapper = Play.Slot(23);
        Game.Player(0).inventory.GiveItemPermanent(RoR2Content.Items.Syringe, 2);
        int syringes = Play.Count(0, RoR2Content.Items.Syringe), scrap = Play.Count(0, RoR2Content.Items.ScrapWhite);
        Play.Use(0, scrapper);
        var picker = scrapper.GetComponent<PickupPickerController>();
        picker.SubmitChoice(Array.FindIndex(picker.options, o => o.pickup.pickupIndex == Play.Pickup(RoR2Content.Items.Syringe)));
        Assert.Equal(0, Play.Count(0, RoR2Content.Items.Syringe));
        Play.Use(0, Play.Slot(24));
        // The brazier is used and the player waits by the scrapper, yet the phase holds while the
        // scrap droplets are in flight.
        Game.Player(0).transform.position = scrapper.transform.position + Vector3.up; // waits by the scrapper
        Game.Step(1.5f);
        // Each droplet carries GauntletPaidLoot, the tag LootTests uses to tell shop loot from
        // enemy drops.
        Assert.NotEmpty(InstanceTracker.GetInstancesList<PickupDropletController>());
        Assert.All(InstanceTracker.GetInstancesList<PickupDropletController>(), d => Assert.NotNull(d.GetComponent<GauntletPaidLoot>()));
        Game.Step(2.3f);
        // Once the scrap lands the phase is still AwaitingExit, and white scrap has risen by the
        // syringes scrapped, at most 10. Only after more time does the next horde start.
        Assert.Equal((GauntletPhase.AwaitingExit, scrap + Math.Min(10, syringes)), (owner.Flow.Phase, Play.Count(0, RoR2Content.Items.ScrapWhite)));
        Game.Step(3f);
        Assert.Equal(GauntletPhase.Horde, owner.Flow.Phase);
        Game.End();
    }

    [Fact]
    public void PatronageGivesOneFreeWhiteARoundOutsideTheAllowance()
    {
        Shop(2, null, new GauntletCareer { Earned = 1000, Patronage = 1 });
        for (int slot = 0; slot < 6; slot++) Play.Stock(slot, slot < 2 ? RoR2Content.Items.Syringe : RoR2Content.Items.Feather);
        var white = Play.Slot(0).GetComponent<PurchaseInteraction>();
        // The free claim shows for the Patronage player on a white slot only; green slot 2 keeps
        // its usual prompt.
        Assert.Equal("Claim free item (Patronage)", white.GetContextString(Play.Hands(1)));
        Assert.NotEqual("Claim free item (Patronage)", Play.Slot(2).GetComponent<PurchaseInteraction>().GetContextString(Play.Hands(1)));
        Game.Player(1).master.money = 100000;
        int had = Play.Count(1, RoR2Content.Items.Syringe);
        Play.Use(1, Play.Slot(0));
        Assert.Equal((100000u, had + 1), (Play.Money(1), Play.Count(1, RoR2Content.Items.Syringe)));
        // The claim is spent for this round; the three whites of the allowance are all still there.
        for (int i = 0; i < 3; i++) { Play.Use(1, Play.Slot(i % 2)); Game.Step(1f); }
        // The three paid buys on slots 0, 1, 0 cost twice slot 0's price plus slot 1's. The fourth
        // is refused without charge, so the claim did not use up the limit of 3.
        uint paid = 100000u - (uint)(2 * white.cost + Play.Slot(1).GetComponent<PurchaseInteraction>().cost);
        Assert.Equal(paid, Play.Money(1));
        Play.Use(1, Play.Slot(1));
        Assert.Equal(paid, Play.Money(1));
        Game.End();
    }

    [Fact]
    public void ArmoryRankSixGrantsFiveLoadoutStartersAndOneAnnouncementForAll()
    {
        var lines = new List<string>();
        Action<string> listen = line => lines.Add(line);
        Chat.onMessage += listen;
        try
        {
            var career = new GauntletCareer { Earned = 1000, Armory = 6, Items = new[] { "Hoof", "Crowbar", "Feather", "Bear", "Tooth" }, Equipment = "Fruit" };
            Game.Arena(2, new GauntletCareer(), career);
            var second = Game.Player(1).inventory;
            Assert.Equal(5, GauntletStartingItems.Count(second));
            Assert.All(career.Items, name => Assert.Equal(1, second.GetItemCountPermanent(ItemCatalog.FindItemIndex(name))));
            Assert.Equal(RoR2Content.Equipment.Fruit.equipmentIndex, second.currentEquipmentIndex);
            Assert.Equal(3, GauntletStartingItems.Count(Game.Player(0).inventory)); // a blank career: three random ones
            Assert.Single(lines, line => line.Contains("Starting items have been granted!"));
        }
        finally { Chat.onMessage -= listen; Game.End(); }
    }
}

[Collection("game")]
public class LootTests
{
    /// <summary>
    /// Pickups without GauntletPaidLoot, which are the enemy drops rather than shop loot.
    /// </summary>
    static GenericPickupController[] Free() => InstanceTracker.GetInstancesList<GenericPickupController>().Where(p => p && !p.GetComponent<GauntletPaidLoot>()).ToArray();

    [Fact]
    public void EnemyDropsBelongToOnePlayerEachOnlyTheOwnerTakesThemAndTheClearCollectsTheRest()
    {
        float multiplier = GauntletConfig.DropMultiplier.Value;
        // A drop multiplier of 12 makes both players' drops appear within the loop; the previous
        // value is put back in finally.
        GauntletConfig.DropMultiplier.Value = 12f;
        try
        {
            var owner = Game.Arena(2);
            Game.Step(3f);
            var masters = new[] { Game.Player(0).master.netId, Game.Player(1).master.netId };
            // Kills up to three monsters per pass with player 0 as attacker, for at most 40
            // passes, until free pickups have two distinct owners. So drops go to both players
            // regardless of who landed the kill.
            for (int i = 0; i < 40 && !Free().Select(owner.Loot.OwnerOf).Distinct().Count().Equals(2); i++)
            {
                foreach (var body in TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t.body).Where(b => b && b.healthComponent.alive).Take(3).ToArray())
                    body.healthComponent.TakeDamage(new DamageInfo { attacker = Game.Player(0).gameObject, damage = 1e9f, position = body.corePosition });
                Game.Step(2f);
            }
            Assert.Equal(GauntletPhase.Horde, owner.Flow.Phase);
            Assert.Equal(masters.OrderBy(m => m.Value), Free().Select(owner.Loot.OwnerOf).Distinct().OrderBy(m => m.Value));
            var loot = Free().First(p => owner.Loot.OwnerOf(p) == masters[1]);
            var item = PickupCatalog.GetPickupDef(loot.pickup.pickupIndex).itemIndex;
            int had1 = Game.Player(1).inventory.GetItemCountPermanent(item);
            // Player 1's drop is disabled for player 0, and standing on it does not take it;
            // player 1 then collects it.
            Assert.Equal(Interactability.Disabled, loot.GetInteractability(Play.Hands(0)));
            Game.Player(0).transform.position = loot.transform.position;
            Game.Step(0.5f);
            Assert.True(loot && !loot.consumed);
            Assert.Equal(Interactability.Available, loot.GetInteractability(Play.Hands(1)));
            Game.Player(1).transform.position = loot.transform.position;
            Game.Step(0.5f);
            Assert.True(!loot && Game.Player(1).inventory.GetItemCountPermanent(item) > had1);
            // Clearing horde and boss gathers the remaining drops, leaving no free pickups or
            // droplets.
            Game.ClearPhase(owner);
            Game.ClearPhase(owner);
            Game.Step(2f);
            Assert.Empty(Free());
            Assert.Empty(InstanceTracker.GetInstancesList<PickupDropletController>());
        }
        finally { GauntletConfig.DropMultiplier.Value = multiplier; Game.End(); }
    }

    [Fact]
    public void ADownedOwnersDropWaitsForThemAndReachesThemOnceTheyAreBack()
    {
        var owner = Game.Arena(2);
        // GoldOnHit is in no drop table, so any gain must come from this one drop.
        var crown = RoR2Content.Items.GoldOnHit; // in no drop table
        int had0 = Play.Count(0, crown), had1 = Play.Count(1, crown);
        // The drop belongs to player 1, who dies before reaching it.
        owner.Loot.Drop(new UniquePickup(Play.Pickup(crown)), owner.Fortress.Center + new Vector3(20f, 1f, 20f), Game.Player(1).master);
        Game.Player(1).healthComponent.Suicide();
        Game.Step(2f);
        Game.ClearPhase(owner);
        Game.ClearPhase(owner);
        Game.Step(2f);
        // After horde and boss are cleared, player 1, back in play, holds the crown, and player 0
        // has gained none.
        Assert.Equal((had0, had1 + 1), (Play.Count(0, crown), Play.Count(1, crown)));
        Game.End();
    }
}

public class LootRuleTests
{
    [Theory]
    [InlineData(34, 1.72, 0.5, 2)]
    [InlineData(34, 1.72, 0.8, 1)]
    [InlineData(3, 10.0, 0.0, 3)]   // never more drops than enemies
    [InlineData(10, double.NaN, 0.0, 0)]
    public void AHordePaysExactlyItsPlannedDrops(int enemies, double desired, double rounding, int target)
    {
        foreach (double roll in new[] { 0.0, 0.999 })
        {
            var budget = new GauntletDropBudget(enemies, desired, rounding);
            Assert.Equal(target, budget.Target);
            Assert.Equal(target, Enumerable.Range(0, enemies + 2).Count(i => budget.Roll(i % 2 == 0, roll)));
        }
    }
}

public class MerchantRuleTests
{
    [Fact]
    public void StarterPlanAnnouncesOnlyOnceEveryPlayerHasTheirOwnCount()
    {
        // Key 2 gets 5 starter slots and the others 3; Give rolls and confirms one grant at a
        // time.
        var plan = new GauntletStarterPlan<int, int>();
        int Slots(int key) => key == 2 ? 5 : 3;
        void Give(int key, int count)
        {
            for (int i = 0; i < count; i++) { Assert.True(plan.Next(key, () => 7, v => v > 0, out _, Slots(key))); plan.Confirm(key); }
        }
        Give(1, 3);
        Give(2, 3);
        // Key 2 has only 3 of its 5, so there is no announcement yet.
        Assert.False(plan.Announce(new[] { 1, 2 }, Slots));
        // A grant that was not confirmed is offered again, not rolled anew.
        Assert.True(plan.Next(2, () => 8, v => v > 0, out int pending, 5));
        Assert.True(plan.Next(2, () => 9, v => v > 0, out int again, 5) && pending == again);
        plan.Confirm(2);
        Give(2, 1);
        // At 5 of 5, Next refuses.
        Assert.False(plan.Next(2, () => 7, v => v > 0, out _, 5));
        // Duplicate keys do not matter, and the announcement happens once, so repeating it returns
        // false.
        Assert.True(plan.Announce(new[] { 2, 1, 2 }, Slots));
        Assert.False(plan.Announce(new[] { 1, 2 }, Slots));
    }

    [Fact]
    public void RoundIncomePaysEachRecordedPlayerOncePerRisingKey()
    {
        var income = new GauntletRoundIncome();
        // Players 1 and 2 are recorded for key 3. Only the first Price after it counts, so 900 is
        // ignored. Each recorded player claims 100 once, and the unrecorded player 3 gets 0.
        Assert.True(income.Complete(3, new ulong[] { 1, 2 }));
        income.Price(100);
        income.Price(900);
        Assert.Equal((100u, 0u, 0u), (income.Claim(1), income.Claim(1), income.Claim(3)));
        Assert.False(income.Complete(3, new ulong[] { 1, 2 }));
        // The same key or a lower one does not complete again.
        Assert.False(income.Complete(2, new ulong[] { 1, 2 }));
        Assert.Equal(100u, income.Claim(2));
        // Key 4 records only player 1, so player 2 gets none of the 50.
        Assert.True(income.Complete(4, new ulong[] { 1 }));
        income.Price(50);
        Assert.Equal((0u, 50u), (income.Claim(2), income.Claim(1)));
    }
}
