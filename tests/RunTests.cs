/*
 * Integration tests run against the loaded plugin inside a live game. LoadTests check that loading
 * writes the config, registers a user-pickable game mode and its name, and adds settings only when
 * the options plugin is present. RoundTests play one full round on a two-player arena, through
 * horde, champion and shop. EndingTests drive ten rounds to victory, then start a fresh arena and
 * lose it.
 */
using System.IO;
using System.Linq;
using RoR2;
using Xunit;

namespace BazaarGauntlet.Tests;

[Collection("game")]
public class LoadTests
{
    [Fact]
    public void LoadWritesTheConfigAndRegistersASelectableMode()
    {
        // The config file is named after the plugin Guid under BepInEx's config path.
        var config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, GauntletPlugin.Guid + ".cfg"));
        Assert.Contains("AllowEndlessContinuation", config);
        Assert.True(GameModeCatalog.GetGameModePrefabComponent(GameModeCatalog.FindGameModeIndex(GauntletMode.PrefabName)).userPickable);
        Assert.Equal("ArenaGauntlet", Language.GetString("BAZAAR_GAUNTLET_NAME"));
        Assert.True(RiskOfOptions.ModSettingsManager.Mods.ContainsKey(GauntletPlugin.Guid));
    }

    [Fact]
    public void SettingsEntriesWaitForTheOptionsPlugin()
    {
        var options = BepInEx.Bootstrap.Chainloader.PluginInfos["com.rune580.riskofoptions"];
        var entries = RiskOfOptions.ModSettingsManager.Mods[GauntletPlugin.Guid];
        // Removing both the plugin entry and the registered settings simulates a missing options
        // plugin. The finally block restores both, so later tests in the shared collection still
        // find them.
        BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
        RiskOfOptions.ModSettingsManager.Mods.Remove(GauntletPlugin.Guid);
        try
        {
            GauntletOptions.Register();
            Assert.False(RiskOfOptions.ModSettingsManager.Mods.ContainsKey(GauntletPlugin.Guid));
        }
        finally
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos["com.rune580.riskofoptions"] = options;
            RiskOfOptions.ModSettingsManager.Mods[GauntletPlugin.Guid] = entries;
        }
    }
}

[Collection("game")]
public class RoundTests
{
    [Fact]
    public void ARunReachesTheArenaFightsRoundOneAndOpensTheShop()
    {
        var owner = Game.Arena(2);
        Assert.Equal("golemplains", SceneInfo.instance.sceneDef.cachedName);
        Assert.Equal(GauntletPhase.Horde, owner.Flow.Phase);
        Assert.True(owner.Fortress.IsCombat);
        Assert.All(PlayerCharacterMasterController.instances, p => Assert.True(p.master.money >= (uint)owner.StartingGold));
        // God mode keeps players alive during twenty seconds of horde spawning. The cap and quota
        // checks below can then run without a death ending the round.
        foreach (var player in PlayerCharacterMasterController.instances) player.master.GetBody().healthComponent.godMode = true;
        for (int i = 0; i < 40; i++)
        {
            Game.Step(0.5f);
            // At every half-second step, the number of living monsters must stay within the
            // concurrent limit.
            Assert.InRange(TeamComponent.GetTeamMembers(TeamIndex.Monster).Count(t => t.body.healthComponent.alive), 0, owner.ConcurrentEnemyLimit);
        }
        // After twenty seconds, spawning must have reached at least the concurrent limit without
        // exceeding the round's quota.
        Assert.InRange(owner.Spawned, owner.ConcurrentEnemyLimit, owner.SpawnQuota);
        Game.ClearPhase(owner);
        Assert.Equal(GauntletPhase.Boss, owner.Flow.Phase);
        Game.Step(2f);
        // Two seconds into the boss phase, the boss AI must have locked onto one of the two
        // players.
        Assert.Contains(owner.BossMaster.GetComponent<RoR2.CharacterAI.BaseAI>().currentEnemy.characterBody, new[] { Game.Player(0), Game.Player(1) });
        Game.ClearPhase(owner);
        Assert.Equal(GauntletPhase.AwaitingExit, owner.Flow.Phase);
        // Slot 24 is the entry the ending test uses to start the next round.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<GauntletShopTag>(), tag => tag.Slot == 24);
        Game.End();
    }
}

[Collection("game")]
public class EndingTests
{
    [Fact]
    public void RoundTenEndsInVictoryAndALostRunEndsTheFlow()
    {
        var owner = Game.Arena();
        Game.Player().healthComponent.godMode = true;
        // Rounds 1 to 9 each clear the horde, then the champion, use slot 24 and wait four
        // seconds. For round 3, the next state must be round 4 in Horde.
        for (int round = 1; round < 10; round++)
        {
            Game.ClearPhase(owner);
            Game.ClearPhase(owner);
            Play.Use(0, Play.Slot(24));
            Game.Step(4f);
            Assert.Equal((round + 1, GauntletPhase.Horde), (owner.Flow.Round, owner.Flow.Phase));
        }
        Game.ClearPhase(owner);
        Game.ClearPhase(owner);
        // Clearing round 10's two phases and waiting five seconds must end in Won with the run
        // over on the server.
        Game.Step(5f);
        Assert.Equal(GauntletPhase.Won, owner.Flow.Phase);
        Assert.True(owner.Run.isGameOverServer);

        owner = Game.Arena();
        // The second arena starts fresh. A suicide must turn the flow to Lost within one second.
        Game.Player().healthComponent.Suicide();
        Game.Step(1f);
        Assert.Equal(GauntletPhase.Lost, owner.Flow.Phase);
        Game.End();
    }
}
