using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BazaarGauntlet.Tests;

/// <summary>The Arena Career and its Ascensions, played from the lobby's career menu.</summary>
[Collection("game")]
public class CareerTests : IDisposable
{
    static string FileName(string profile) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profile))) + ".json";
    static string Saved(string profile) => Path.Combine(Application.persistentDataPath, "ArenaGauntlet", "careers", FileName(profile));
    static string LegacyPath(string profile) => Path.Combine(BepInEx.Paths.ConfigPath, "ArenaGauntlet", "careers", FileName(profile));
    /// <summary>What a restarted game would read: the file on disk, not the store's cache.</summary>
    static GauntletCareer Disk(string path) => JsonUtility.FromJson<GauntletCareer>(File.ReadAllText(path));
    static NetworkUserId Me => LocalUserManager.GetFirstLocalUser().currentNetworkUser.id;

    /// <summary>Opens the lobby for a new profile, whose career is first written to a file at `path(profile)` if given.</summary>
    static string Lobby(string json = null, Func<string, string> path = null)
    {
        Game.End(); LocalUserManager.RemoveAll();
        string profile = "career-" + Guid.NewGuid().ToString("N");
        if (json != null) { string file = (path ?? LegacyPath)(profile); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, json); }
        return Open(profile);
    }
    static string Open(string profile)
    {
        CharacterSelectController.Open(GameModeCatalog.FindGameModeIndex(GauntletMode.PrefabName), 1, profile);
        Game.Step(1.1f); // the menu attaches within a second
        Assert.True(UIQuery.Click("ARENA CAREER"));
        return profile;
    }
    static GauntletController Ready()
    {
        Assert.True(UIQuery.Click("READY"));
        return Game.AwaitStart(GauntletController.Current);
    }
    static bool Shows(string text) => UIQuery.VisibleTexts().Any(t => t.Contains(text));
    static bool ShowsExactly(string text) => UIQuery.VisibleTexts().Contains(text);

    public void Dispose()
    {
        GlobalEventManager.onServerDamageDealt -= Struck;
        Game.End();
        foreach (var select in Object.FindObjectsOfType<CharacterSelectController>()) Object.Destroy(select.gameObject);
        if (PreGameController.instance) NetworkServer.Destroy(PreGameController.instance.gameObject);
        LocalUserManager.RemoveAll();
        Game.Step(0.05f);
    }

    [Fact]
    public void GloryWonInARunBuysAnUpgradeInTheLobbyAndTheSaveKeepsIt()
    {
        string profile = Lobby();
        var owner = Ready();
        Game.Step(3f);
        Game.ClearPhase(owner); // the horde
        Game.ClearPhase(owner); // the champion, by the player's own hand
        owner.Meta.RoundCleared(); // a second call in the same round banks nothing
        Game.Step(2.1f); // status is re-sent every second
        // Round 1 pays 1 Glory, First Blood 5 and Giant-Slayer 10: the client received it and saved it.
        Assert.Equal(16, Disk(Saved(profile)).Earned);
        Game.End();

        Open(profile);
        Assert.True(UIQuery.Click("UNLOCK\n15 Glory"));
        var saved = Disk(Saved(profile));
        Assert.Equal((1, 16L, 15L), (saved.Armory, saved.Earned, saved.Paid));
        Assert.True(GauntletMetaPolicy.Valid(saved)); // a restarted store accepts it
        Assert.Equal(0, Disk(Saved(profile) + ".bak").Armory);
        Assert.Equal(1, GauntletMetaNetwork.Lobby[Me].Armory); // sent to the host
        Assert.True(UIQuery.Click("FEATS"));
        Assert.True(Shows("COMPLETE   Giant-Slayer") && Shows("+20 Glory   Victor of the Arena"));
    }

    [Fact]
    public void ALegacyCareerIsImportedAndTheLoadoutChosenInTheMenuStartsTheRun()
    {
        string profile = Lobby("{\"Earned\":40,\"Armory\":1,\"Paid\":15}");
        Assert.Equal(40, Disk(Saved(profile)).Earned); // imported into the new place
        Assert.True(UIQuery.Click("STARTING LOADOUT"));
        Assert.True(UIQuery.Click("Crowbar\n1 point"));
        Assert.Equal("Crowbar", Disk(Saved(profile)).Items[0]);
        Ready();
        Game.Step(2f);
        var inventory = Game.Player().master.inventory;
        Assert.Equal("Crowbar", ItemCatalog.GetItemDef(inventory.itemAcquisitionOrder[0]).name); // slot 1 of the loadout
        Assert.Equal(3, inventory.itemAcquisitionOrder.Sum(inventory.GetItemCountPermanent)); // the other slots roll
    }

    [Fact]
    public void ATreasurySkinIsBoughtSavedAndTheCopySentToTheHostStaysValid()
    {
        string profile = Lobby("{\"Earned\":60}");
        Assert.True(UIQuery.Click("TREASURY"));
        Assert.True(UIQuery.Click("Marble Colosseum\nBUY 50 Glory"));
        var saved = Disk(Saved(profile));
        Assert.Equal(new[] { "marble" }, saved.Cosmetics);
        Assert.Equal(("marble", 50L), (saved.Skin, saved.Paid));
        var sent = GauntletMetaNetwork.Lobby[Me]; // the host keeps only a valid career
        Assert.Equal((50L, 0), (sent.Paid, sent.Cosmetics.Length));
        Assert.Equal("marble", Ready().Meta.Skin); // the host shows its own choice in the run
    }

    [Fact]
    public void AnUnreadableSaveIsKeptAndTheMenuSaysSo()
    {
        string profile = Lobby("{ not a career", Saved);
        Assert.True(Shows("Career save unavailable"));
        Assert.False(Shows("UNLOCK"));
        Game.Step(1.1f);
        Assert.Equal("{ not a career", File.ReadAllText(Saved(profile)));
        Assert.False(GauntletMetaNetwork.Lobby.ContainsKey(Me)); // nothing sent for it
    }

    [Theory]
    [InlineData("{}", true)] // a fresh career
    [InlineData("{\"Earned\":100,\"Paid\":100,\"Cosmetics\":[\"marble\",\"banners\"],\"Skin\":\"marble\",\"Decor\":[\"banners\"]}", true)]
    [InlineData("{\"Earned\":1000,\"Armory\":7}", false)] // above the Armory table
    [InlineData("{\"Barracks\":-1}", false)] // below the table
    [InlineData("{\"Earned\":5,\"Armory\":1}", false)] // a rank it never paid for
    [InlineData("{\"Earned\":100,\"Paid\":50,\"Skin\":\"marble\"}", false)] // a cosmetic it does not own
    [InlineData("{\"Earned\":100,\"Paid\":50,\"Cosmetics\":[\"marble\"],\"Decor\":[\"banners\"]}", false)]
    [InlineData("{\"Labors\":[\"unknown\"]}", false)]
    public void ValidTakesOnlyCareersTheMenuAndRunCanIndex(string json, bool valid)
    {
        var career = new GauntletCareer();
        JsonUtility.FromJsonOverwrite(json, career);
        Assert.Equal(valid, GauntletMetaPolicy.Valid(career));
    }

    [Fact]
    public void TheCommandKeyOpensAndClosesTheCouncil()
    {
        Lobby();
        Ready();
        Assert.False(ShowsExactly("WAR COUNCIL"));
        Input.Press(GauntletConfig.CommandMenuKey.Value.MainKey);
        Game.Step(0.05f);
        Assert.True(ShowsExactly("WAR COUNCIL"));
        Input.Press(GauntletConfig.CommandMenuKey.Value.MainKey);
        Game.Step(0.05f);
        Assert.False(ShowsExactly("WAR COUNCIL"));
    }

    [Fact]
    public void AscensionChosenInTheMenuBoostsMonstersAddsAChampionAndStrikesAfterAWarning()
    {
        Lobby("{\"HighestClear\":6}");
        Assert.True(UIQuery.Click("ASCENSION"));
        Assert.True(UIQuery.Click("ASCENSION 4"));
        var owner = Ready();
        Assert.Equal(4, owner.Meta.Ascension);
        var player = Game.Player();
        player.master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 500); // lives through the wait
        GlobalEventManager.onServerDamageDealt += Struck;
        Game.Step(3f);
        var foe = TeamComponent.GetTeamMembers(TeamIndex.Monster).First(t => t.body && t.body.master).body;
        var items = foe.master.inventory; // Ascension 4: hordes +40% health, all +40% damage
        Assert.Equal((4, 4), (items.GetItemCountPermanent(RoR2Content.Items.BoostHp), items.GetItemCountPermanent(RoR2Content.Items.BoostDamage)));
        Assert.Equal(1.4f * (foe.baseMaxHealth + foe.levelMaxHealth * (foe.level - 1)), foe.maxHealth, 0.01f);

        for (int i = 0; i < 300 && !Object.FindObjectsOfType<LineRenderer>().Any(); i++) Game.Step(0.1f);
        var rings = Object.FindObjectsOfType<LineRenderer>();
        Assert.Equal(2, rings.Length); // two marked strikes at Ascension 4
        Assert.Equal(0, strikes); // a warning first
        player.transform.position = rings[0].GetPosition(0) + new Vector3(-7f, 1f, 0f); // inside the first ring
        Game.Step(2.6f);
        Assert.Equal(1, strikes);
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());

        Game.ClearPhase(owner);
        Assert.Equal(GauntletPhase.Boss, owner.Flow.Phase);
        Assert.Equal(GauntletPlan.BossCount(1) + 1, owner.SpawnQuota);
    }
    int strikes;
    void Struck(DamageReport report) { if (report.victimBody == Game.Player() && !report.damageInfo.attacker && report.damageInfo.damageColorIndex == DamageColorIndex.Item) strikes++; }
}
