/*
 * Hooks the wave-survival run so that every stage is the same plains arena and portal travel
 * alternates between it and the bazaar. Start sets a one-scene starting collection, and next-stage
 * picks are overridden to that scene. Scene population either tears down the arena on bazaar
 * arrival or prepares it with no native monster credit or teleporter. Wave clears move the horde
 * and champion phases forward, and exit begins are rewritten to target the arena or the bazaar
 * once per trip.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal static class GauntletRounds
{
    /// <summary>
    /// Must run once, before a run starts, since every hook depends on it.
    /// </summary>
    internal static void Install()
    {
        On.RoR2.InfiniteTowerRun.Start += StartRun;
        On.RoR2.InfiniteTowerRun.OnPrePopulateSceneServer += Populate;
        On.RoR2.InfiniteTowerRun.OnWaveAllEnemiesDefeatedServer += WaveCleared;
        On.RoR2.InfiniteTowerRun.ShouldUpdateRunStopwatch += Stopwatch;
        On.RoR2.Run.PickNextStageScene += NextStage;
        On.RoR2.SceneExitController.Begin += Exit;
        On.RoR2.BazaarController.Start += BazaarReady;
        SceneDirector.onPostPopulateSceneServer += AfterPopulate;
    }

    internal static bool IsBazaar => SceneInfo.instance && SceneInfo.instance.sceneDef &&
        SceneInfo.instance.sceneDef.cachedName == "bazaar";

    private static SceneDef CastleScene(Run run)
    {
        SceneDef scene = SceneCatalog.FindSceneDef("golemplains");
        if (scene && run.CanPickStage(scene)) return scene;
        // Runs cannot continue without the plains scene, so the caller gets an exception instead
        // of a fallback map.
        throw new InvalidOperationException("Titanic Plains is unavailable; the custom battlefield requires its base-game scene.");
    }

    private static void StartRun(On.RoR2.InfiniteTowerRun.orig_Start original, InfiniteTowerRun run)
    {
        GauntletController owner = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
        if (owner && NetworkServer.active)
        {
            owner.InitializeHost();
            SceneDef arenaScene = CastleScene(run);
            // A one-entry collection with weight 1 makes the run always start on the plains scene.
            SceneCollection collection = ScriptableObject.CreateInstance<SceneCollection>();
            collection.name = "BazaarGauntletFixedCastleMap";
            NativeAccess.Set(collection, "_sceneEntries", new[] { new SceneCollection.SceneEntry { sceneDef = arenaScene, weight = 1f } });
            run.startingSceneGroup = collection;
            owner.StartingSceneCollection = collection;
            GauntletPlugin.Log.LogInfo(
                "Gladiator arena: " + arenaScene.cachedName + ". Combat begins automatically after players arrive.");
        }
        // Host setup must happen before the native start, while currency and loot preparation need
        // the run it initializes.
        original(run);
        if (owner && NetworkServer.active)
        {
            GauntletCurrency.Ensure(run);
            GauntletLoot.PrepareRun(run);
        }
    }

    private static void NextStage(On.RoR2.Run.orig_PickNextStageScene original, Run run, WeightedSelection<SceneDef> choices)
    {
        if (!(GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null) || !NetworkServer.active)
        {
            original(run, choices);
            return;
        }
        // The native picker is skipped, so every later stage is the plains scene too.
        run.nextStageScene = CastleScene(run);
    }

    private static void Populate(On.RoR2.InfiniteTowerRun.orig_OnPrePopulateSceneServer original, InfiniteTowerRun run,
        SceneDirector director)
    {
        if (!GauntletMode.IsActive(run))
        {
            original(run, director);
            return;
        }
        GauntletController owner = run.GetComponent<GauntletController>();
        // Each scene load clears the committed exit, so the new scene's portal can commit again.
        owner.CommittedExit = null;
        if (IsBazaar)
        {
            // On bazaar arrival, arena leftovers are torn down and carried loot is restored; the
            // native population is skipped.
            NativeAccess.Call(run, "PerformStageCleanUp");
            GauntletArena.CleanUp(owner);
            owner.Fortress.Leaving = true;
            owner.Flow.BazaarLoaded();
            owner.PortalLoot.Arrived();
            GauntletNetwork.Broadcast(owner);
            return;
        }
        owner.Flow.ArenaLoaded();
        Vector3? spot = GauntletArena.Prepare(owner);
        // The arena is prepared before native population and marked ready after it, with the spot
        // from preparation.
        original(run, director);
        GauntletArena.Ready(owner, spot);
        owner.Fortress.Arrive(owner.ArenaWard);
        // Zero monster credit and no teleporter card leave enemy spawning to the mod's own waves.
        NativeAccess.Set(director, "monsterCredit", 0);
        director.teleporterSpawnCard = null;
        owner.UpdateLevelFloor(-1);
        owner.PortalLoot.Arrived();
        GauntletNetwork.Broadcast(owner);
    }

    private static void AfterPopulate(SceneDirector director)
    {
        if (!GauntletController.Current || IsBazaar) return;
        FortressBattlefield.Ensure(GauntletController.Current)?.RefreshScenery();
        // Interactables in this scene are removed, except those on characters or under the arena
        // ward: networked ones are destroyed for every client, and the rest are only hidden.
        foreach (PurchaseInteraction purchase in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
        {
            if (purchase.gameObject.scene != director.gameObject.scene ||
                purchase.GetComponentInParent<CharacterBody>()) continue;
            InfiniteTowerSafeWardController ward = GauntletController.Current.ArenaWard;
            if (ward && purchase.transform.IsChildOf(ward.transform)) continue;
            NetworkIdentity identity = purchase.GetComponentInParent<NetworkIdentity>();
            if (identity)
            {
                NetworkServer.Destroy(identity.gameObject);
                continue;
            }
            purchase.gameObject.SetActive(false);
        }
        foreach (CombatDirector combat in CombatDirector.instancesList.ToArray())
        {
            // Only directors belonging to a wave controller keep running.
            if (combat && !combat.GetComponentInParent<InfiniteTowerWaveController>())
                combat.enabled = false;
        }
        GauntletController.Current.Shop.Prepare();
    }

    private static void BazaarReady(On.RoR2.BazaarController.orig_Start original, BazaarController bazaar)
    {
        original(bazaar);
        if (!NetworkServer.active || !GauntletController.Current) return;
        foreach (SeerStationController seer in UnityEngine.Object.FindObjectsOfType<SeerStationController>())
        {
            PurchaseInteraction purchase = seer.GetComponent<PurchaseInteraction>();
            // Seer stations in the bazaar are made unavailable, so players cannot choose a
            // different destination.
            if (purchase) purchase.SetAvailable(false);
        }
    }

    private static bool Stopwatch(On.RoR2.InfiniteTowerRun.orig_ShouldUpdateRunStopwatch original, InfiniteTowerRun run)
    {
        GauntletController owner = GauntletMode.IsActive(run) ? run.GetComponent<GauntletController>() : null;
        // The run stopwatch advances only during combat while the mode is active.
        return owner ? owner.Fortress.IsCombat : original(run);
    }

    private static void WaveCleared(On.RoR2.InfiniteTowerRun.orig_OnWaveAllEnemiesDefeatedServer original,
        InfiniteTowerRun run, InfiniteTowerWaveController wave)
    {
        if (!GauntletMode.IsActive(run))
        {
            original(run, wave);
            return;
        }
        GauntletController owner = run.GetComponent<GauntletController>();
        // Only the current wave of a ready arena counts, and only when its budget reports it
        // cleared and the encounter agrees for this phase.
        if (!owner || owner.ShuttingDown || !owner.ArenaReady || run.waveController != wave) return;
        GauntletWaveBudget budget = wave.GetComponent<GauntletWaveBudget>();
        if (!budget || !budget.Cleared) return;
        if (owner.Encounter.Phase != owner.Flow.Phase || !owner.Encounter.Clear(wave)) return;
        if (owner.Flow.Phase == GauntletPhase.Horde)
        {
            // A cleared horde announces how many champions enter next. The count comes from the
            // round's boss plan, whether the boss is ordinary, and the ascension level.
            if (owner.Flow.HordeCleared())
            {
                int champions = GauntletMetaPolicy.Bosses(GauntletPlan.BossCount(owner.Flow.Round),
                    owner.Flow.BossKind == GauntletBossKind.Ordinary, owner.Meta.Ascension);
                GauntletPortals.Announce(champions > 1 ? "Horde defeated. " + champions + " champions enter the arena." :
                    "Horde defeated. The next champion enters the arena.");
            }
            return;
        }
        // Champion rewards are wrapped so a failed drop cannot stop the round from ending.
        if (!owner.Flow.BossCleared()) return;
        try { GauntletLoot.BossRewards(owner, owner.Fortress.Center + Vector3.up * 3f); }
        catch (Exception e) { GauntletPlugin.Log.LogWarning("A champion reward drop failed; the round still ends. " + e); }
        owner.Fortress.RoundEnded();
    }

    private static void Exit(On.RoR2.SceneExitController.orig_Begin original, SceneExitController exit)
    {
        GauntletController owner = GauntletController.Current;
        if (!owner || owner.Run.isGameOverServer)
        {
            original(exit);
            return;
        }
        // A committed portal must not be rewritten by a later wave callback or fall through to native
        // victory when the server is not in a transferable post-boss phase.
        if (!NetworkServer.active || owner.CommittedExit) return;
        // Only an idle exit can be retargeted, which keeps a transition already in progress from
        // restarting.
        if (NativeAccess.Get<SceneExitController.ExitState>(exit, "exitState") != SceneExitController.ExitState.Idle) return;
        SceneDef destination;
        if (IsBazaar)
        {
            destination = CastleScene(owner.Run);
            // The round is read before ReturnToArena can change it, and the difficulty stage count
            // rises only if that cleared round calls for it.
            int clearedRound = owner.Flow.Round;
            if (!owner.Flow.ReturnToArena()) return;
            if (GauntletBalance.AdvancesDifficultyStage(clearedRound))
                owner.Run.NetworkstageClearCount = owner.Run.stageClearCount + 1;
        }
        else
        {
            // In the arena, only the mod's own portal leads on, and it always goes to the bazaar.
            if (!GauntletPortals.Owns(exit)) return;
            destination = SceneCatalog.FindSceneDef("bazaar");
            if (!destination || !owner.Flow.EnterBazaar()) return;
        }
        // The commit happens before recovery and loot sweeps, so a re-entrant begin during them is
        // ignored.
        owner.CommittedExit = exit;
        try { GauntletRecovery.RestorePlayers(); }
        catch (Exception e) { GauntletPlugin.Log.LogWarning("A player recovery callback failed; portal travel continues. " + e); }
        if (owner.CollectLoot)
        {
            // Leftover loot is carried only when collection is enabled.
            try { owner.PortalLoot.Collect(); }
            catch (Exception e) { GauntletPlugin.Log.LogWarning("A free-loot callback failed; portal travel continues. " + e); }
        }
        owner.Fortress.Leaving = true;
        owner.ArenaReady = false;
        // These settings override whatever the exit had, so travel never advances the stage number
        // through the native path.
        exit.useRunNextStageScene = false;
        exit.isAlternatePath = false;
        exit.destinationScene = destination;
        exit.doNotIncrementStageNumber = true;
        GauntletCurrency.Ensure(owner.Run);
        GauntletNetwork.Broadcast(owner);
        original(exit);
    }
}
