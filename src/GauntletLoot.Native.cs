/*
 * Gives gauntlet drops from the game's own loot tables: the small-chest table read from the chest
 * prefab, and a green-only table built at runtime. While the mode is active it replaces
 * Sacrifice's per-death drops with server-side rolls. Bosses roll an exp-adjusted 5% chance scaled
 * by the controller's multiplier, other enemies ask a drop budget, and each success spawns
 * small-chest loot. BossRewards gives every connected player one pickup.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Networking = UnityEngine.Networking;
using RoR2BepInExPack.GameAssetPathsBetter;

namespace BazaarGauntlet;

internal static class GauntletLoot {
    private static PickupDropTable normalChest;
    private static BasicPickupDropTable greenReward;
    // Sacrifice's per-death drops are skipped while the gauntlet is active; the gauntlet
    // handles its own enemy drops.
    internal static void Install() => On.RoR2.Artifacts.SacrificeArtifactManager.OnServerCharacterDeath += NativeSacrifice;
    /// <summary>
    /// The original Sacrifice handler runs only outside the gauntlet.
    /// </summary>
    private static void NativeSacrifice(On.RoR2.Artifacts.SacrificeArtifactManager.orig_OnServerCharacterDeath original, DamageReport report) {
        if (!GauntletMode.IsActive(Run.instance)) original(report);
    }
    /// <summary>
    /// Each table is made once, but both are rebuilt against the given run on every call.
    /// </summary>
    private static void EnsureTables(Run run) {
        if (!normalChest) {
            var prefab = Addressables.LoadAssetAsync<GameObject>(RoR2_Base_Chest1.Chest1_prefab).WaitForCompletion();
            if (prefab) normalChest = NativeAccess.Get<PickupDropTable>(prefab.GetComponent<ChestBehavior>(), "dropTable");
            // Throws if either the prefab or its table is missing.
            if (!normalChest) throw new InvalidOperationException("The native small-chest loot table is unavailable.");
        }
        if (!greenReward) {
            greenReward = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            greenReward.name = "BazaarGauntletBossGreen";
            greenReward.tier1Weight = 0f; greenReward.tier2Weight = 1f; greenReward.tier3Weight = 0f;
        }
        (normalChest as BasicPickupDropTable)?.RegenerateDropTable(run); greenReward.RegenerateDropTable(run);
    }
    internal static void PrepareRun(Run run) => EnsureTables(run);
    internal static UniquePickup ShopItem(Run run, bool green) { EnsureTables(run); return (green ? greenReward : normalChest).GeneratePickup(run.treasureRng); }
    internal static void EnemyDied(GauntletController owner, CharacterMaster victim, DamageReport report, bool boss, GauntletDropBudget drops) {
        // Runs on the server only, and only when the report describes this victim.
        if (!owner || !Networking.NetworkServer.active || report == null || report.victimMaster != victim || !victim || !report.victimBody) return;
        // Skips player-team deaths and minions killed by their own team.
        if (report.victimTeamIndex == TeamIndex.Player || (report.attackerTeamIndex == report.victimTeamIndex && report.victimMaster.minionOwnership.ownerMaster)) return;
        var body = report.victimBody;
        // Keeps the boss's own drop table for BossRewards.
        if (boss && victim == owner.BossMaster) { var rewards = body.GetComponent<DeathRewards>(); if (rewards) owner.LastBossDropTable = rewards.bossDropTable; }
        if (boss) {
            // An adjusted chance of 5 with a multiplier of 1.6 rolls at 8%; the roll is capped at
            // 100.
            var dropChance = Util.GetExpAdjustedDropChancePercent(5f, report.victim.gameObject) * owner.DropMultiplier;
            if (float.IsNaN(dropChance) || dropChance <= 0f || !Util.CheckRoll(Mathf.Min(100f, dropChance), 0f, null)) return;
        } else if (drops == null || !drops.Roll(body.isElite, owner.Run.treasureRng.nextNormalizedFloat)) return;
        // Enemies award vanilla small-chest loot.
        if (!normalChest) EnsureTables(owner.Run);
        var drop = normalChest.GeneratePickup(owner.Run.treasureRng);
        if (drop.isValid) PickupDropletController.CreatePickupDroplet(drop, body.corePosition, Vector3.up * 16f, false);
    }
    internal static void BossRewards(GauntletController owner, Vector3 position) {
        if (!Networking.NetworkServer.active) return;
        EnsureTables(owner.Run);
        // Tier-one bosses fall back to the white chest table; other bosses use the green table.
        var fallback = owner.Flow.BossKind == BossKind.One ? (PickupDropTable)normalChest : greenReward;
        foreach (var local in PlayerCharacterMasterController.instances) if (local.isConnected) {
            // Each player has a 24% chance of the boss's own table, if one was recorded; the
            // random draw happens only then.
            var reward = (owner.LastBossDropTable && owner.Run.treasureRng.nextNormalizedFloat < 0.24f ? owner.LastBossDropTable : fallback).GeneratePickup(owner.Run.treasureRng);
            if (reward.isValid) PickupDropletController.CreatePickupDroplet(reward, position, Vector3.up * 16f, false);
        }
        // Cleared so the next boss's table does not carry over.
        owner.LastBossDropTable = null;
    }
}
