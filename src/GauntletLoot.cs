/*
 * Hands out gauntlet loot on the server, all drawn from the run's treasure RNG: random drops when
 * enemies die, one reward per connected player after a boss, and shop items. The small-chest table
 * comes from the game's chest prefab, while a green-only table is built in code. Both are cached
 * statically and regenerated for the current run by EnsureTables. While the mode is active, the
 * sacrifice artifact's death handler is bypassed. The snapshot message carries pairs of object and
 * owner network ids for a run, along with a seed and sequence number.
 */
using System;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    internal sealed class GauntletLootSnapshot : MessageBase
    {
        internal const int MaxEntries = 256;
        internal NetworkInstanceId Run;
        internal ulong Seed;
        internal ulong Sequence;
        internal NetworkInstanceId[] Objects = Array.Empty<NetworkInstanceId>();
        /// <summary>
        /// Parallel to Objects; Serialize indexes both arrays by Objects' length.
        /// </summary>
        internal NetworkInstanceId[] Owners = Array.Empty<NetworkInstanceId>();
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Run);
            writer.Write(Seed);
            writer.Write(Sequence);
            // The count goes before the pairs, and Deserialize reads the same order: run, seed,
            // sequence, count, then interleaved object/owner pairs.
            writer.WritePackedUInt32((uint)Objects.Length);
            for (var i = 0; i < Objects.Length; i++) { writer.Write(Objects[i]); writer.Write(Owners[i]); }
        }
        public override void Deserialize(NetworkReader reader)
        {
            Run = reader.ReadNetworkId();
            Seed = reader.ReadUInt64();
            Sequence = reader.ReadUInt64();
            var count = reader.ReadPackedUInt32();
            // Counts over 256 are rejected before any array is allocated.
            if (count > MaxEntries) throw new FormatException("Oversized loot ownership packet.");
            Objects = new NetworkInstanceId[count];
            Owners = new NetworkInstanceId[count];
            for (uint i = 0; i < count; i++) { Objects[i] = reader.ReadNetworkId(); Owners[i] = reader.ReadNetworkId(); }
        }
    }

    internal static class GauntletLoot
    {
        /// <summary>
        /// The game's small-chest table, cached across runs. The green table below is created once
        /// and reused.
        /// </summary>
        private static PickupDropTable normalChest;
        private static BasicPickupDropTable greenReward;

        internal static void Install()
        {
            On.RoR2.Artifacts.SacrificeArtifactManager.OnServerCharacterDeath += NativeSacrifice;
        }

        // The sacrifice artifact's own kill drops are skipped while the gauntlet runs.
        private static void NativeSacrifice(On.RoR2.Artifacts.SacrificeArtifactManager.orig_OnServerCharacterDeath original, DamageReport report)
        {
            if (!GauntletMode.IsActive(Run.instance)) original(report);
        }

        // Native small-chest table plus a green-only reward table, both regenerated for the run.
        private static void EnsureTables(Run run)
        {
            if (!normalChest)
            {
                // The blocking load happens only on the first call; a table that can't be read
                // throws.
                var prefab = Addressables.LoadAssetAsync<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Chest1.Chest1_prefab).WaitForCompletion();
                if (prefab) normalChest = NativeAccess.Get<PickupDropTable>(prefab.GetComponent<ChestBehavior>(), "dropTable");
                if (!normalChest) throw new InvalidOperationException("The native small-chest loot table is unavailable.");
            }
            if (!greenReward)
            {
                greenReward = ScriptableObject.CreateInstance<BasicPickupDropTable>();
                greenReward.name = "BazaarGauntletBossGreen";
                greenReward.tier1Weight = 0;
                greenReward.tier2Weight = 1;
                greenReward.tier3Weight = 0;
            }
            // Only a BasicPickupDropTable can be regenerated; any other table type is used as
            // loaded.
            if (normalChest is BasicPickupDropTable normalBasic) normalBasic.RegenerateDropTable(run);
            greenReward.RegenerateDropTable(run);
        }

        internal static void PrepareRun(Run run) { EnsureTables(run); }
        /// <summary>
        /// Passing green draws only tier-2 items; otherwise it draws from the small-chest table.
        /// </summary>
        internal static UniquePickup ShopItem(Run run, bool green) { EnsureTables(run); return (green ? greenReward : normalChest).GeneratePickup(run.treasureRng); }

        internal static void EnemyDied(GauntletController owner, CharacterMaster victim, DamageReport report, bool boss, GauntletDropBudget drops)
        {
            // Server only, and the report must match the victim and have a body.
            if (!owner || !NetworkServer.active || report == null || report.victimMaster != victim || !victim || !report.victimBody) return;
            // Player-team victims yield nothing. Neither do minions with an owner killed by their
            // own team.
            if (report.victimTeamIndex == TeamIndex.Player || (report.attackerTeamIndex == report.victimTeamIndex && report.victimMaster.minionOwnership.ownerMaster)) return;
            // Remembers the tracked boss's own drop table so BossRewards can use it.
            if (boss && victim == owner.BossMaster && report.victimBody.GetComponent<DeathRewards>() is DeathRewards rewards)
                owner.LastBossDropTable = rewards.bossDropTable;
            if (boss)
            {
                // Base 5% is adjusted by the game, then multiplied; an adjusted 5 with multiplier
                // 2 gives a 10% roll. The chance is capped at 100, and NaN or zero means no drop.
                var dropChance = Util.GetExpAdjustedDropChancePercent(5f, report.victim.gameObject) * owner.DropMultiplier;
                if (float.IsNaN(dropChance) || dropChance <= 0 || !Util.CheckRoll(Mathf.Min(100, dropChance))) return;
            }
            else if (drops == null || !drops.Roll(report.victimBody.isElite, owner.Run.treasureRng.nextNormalizedFloat)) return;
            if (!normalChest) EnsureTables(owner.Run);
            var pickup = normalChest.GeneratePickup(owner.Run.treasureRng);
            // Ownership goes to whichever player owner.Loot.NextPlayer() returns.
            if (pickup.isValid) owner.Loot.Drop(pickup, report.victimBody.corePosition, owner.Loot.NextPlayer());
        }

        internal static void BossRewards(GauntletController owner, Vector3 position)
        {
            if (!NetworkServer.active) return;
            EnsureTables(owner.Run);
            foreach (var player in PlayerCharacterMasterController.instances)
            {
                if (!player.isConnected) continue;
                // Generic bosses pay from the small-chest table, other boss kinds in greens.
                var table = owner.Flow.BossKind == GauntletBossKind.Ordinary ? normalChest : greenReward;
                // Each player separately has a 24% chance to draw from the boss's own table when
                // one was recorded. A roll of .2 uses it, and .3 keeps the tier table. Every
                // player consumes RNG draws, so player order changes results.
                var drawTable = owner.LastBossDropTable && owner.Run.treasureRng.nextNormalizedFloat < .24f ? owner.LastBossDropTable : table;
                var pickup = drawTable.GeneratePickup(owner.Run.treasureRng);
                if (pickup.isValid) owner.Loot.Drop(pickup, position, player.master);
            }
            // Cleared so the next boss does not inherit this table.
            owner.LastBossDropTable = null;
        }
    }
}
