using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BazaarGauntlet.Tests;

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Game> { }

/// <summary>
/// Loads the plug-in once per test process, as the loader does: its hooks are static, so every
/// test that plays goes through this one load, and each starts and ends its own run.
/// </summary>
public sealed class Game
{
    internal static readonly string Data = Path.Combine(Path.GetTempPath(), "ArenaGauntlet-tests-" + Environment.ProcessId);

    public Game()
    {
        Application.persistentDataPath = Path.Combine(Data, "persistent");
        BepInEx.Paths.BepInExRootPath = Path.Combine(Data, "BepInEx");
        Chainloader.Add("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0");
        StubGame.Boot();
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<GauntletPlugin>();
        Step(0.1f);
    }

    internal static GameObject ModePrefab => GameModeCatalog.GetGameModePrefabComponent(GameModeCatalog.FindGameModeIndex(GauntletMode.PrefabName)).gameObject;

    /// <summary>
    /// Starts a run of the mode, hands the host the careers that the players' games send, and
    /// waits out the arrival gate.
    /// </summary>
    internal static GauntletController Arena(int players = 1, params GauntletCareer[] careers)
    {
        End();
        StubGame.StartRun(ModePrefab, players);
        var owner = GauntletController.Current;
        for (int i = 0; i < careers.Length; i++) if (careers[i] != null) Assert.True(owner.Meta.Capture(NetworkUser.readOnlyInstancesList[i], careers[i]));
        return AwaitStart(owner);
    }

    internal static GauntletController AwaitStart(GauntletController owner)
    {
        for (int i = 0; i < 300 && owner.Fortress.WaitingForStart; i++) Step(0.1f);
        return owner;
    }

    internal static void End()
    {
        if (Run.instance) Object.Destroy(Run.instance.gameObject);
        foreach (var user in NetworkUser.readOnlyInstancesList.ToArray()) Object.Destroy(user.gameObject);
        Step(0.05f);
    }

    internal static void Step(float seconds)
    {
        for (float t = 0; t < seconds - 1e-4f; t += 0.05f) EngineLoop.Step(Math.Min(0.05f, seconds - t));
    }

    internal static CharacterBody Player(int index = 0) => PlayerCharacterMasterController.instances[index].master.GetBody();

    /// <summary>Kills every living enemy with a player as the attacker, until the phase moves on.</summary>
    internal static void ClearPhase(GauntletController owner, int player = 0)
    {
        var phase = owner.Flow.Phase;
        for (int i = 0; i < 200 && owner.Flow.Phase == phase; i++)
        {
            foreach (var body in TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t ? t.body : null).Where(b => b && b.master && b.healthComponent.alive).ToArray())
                body.healthComponent.TakeDamage(new DamageInfo { attacker = Player(player).gameObject, damage = 1e9f, position = body.corePosition, procCoefficient = 1f });
            Step(0.5f);
        }
    }
}
