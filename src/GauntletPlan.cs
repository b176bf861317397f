using System;

namespace BazaarGauntlet {
    // Quantitative plan. Ten rounds per cycle re-trace the source game's
    // 1..20 span of monster strength.
    internal static class GauntletPlan {
        internal const int RoundsPerCycle = 10;

        internal static double OriginalRound(int round) {
            return 1 + 19.0 * (Math.Max(1, Math.Min(RoundsPerCycle, round)) - 1) / (RoundsPerCycle - 1);
        }

        // Which round grants each original-difficulty unlock. The table ends at
        // original round 20.
        internal static int UnlockRound(int originalRound) {
            int r = Math.Max(1, Math.Min(20, originalRound));
            return 1 + (int)Math.Ceiling((r - 1) * (RoundsPerCycle - 1) / 19.0);
        }

        internal static int BossCount(int round) {
            bool fixedBoss = BossAt(round) != GauntletBossKind.Ordinary;
            return fixedBoss || round <= 5 ? 1 : 2;
        }

        internal static bool ShouldMarkEnemies(int living, bool allSpawned) {
            return allSpawned && living > 0 && living <= 5;
        }

        internal static GauntletBossKind BossAt(int round) {
            if (round < 1 || round > RoundsPerCycle) throw new ArgumentOutOfRangeException(nameof(round));
            if (round == RoundsPerCycle) return GauntletBossKind.Final;
            if (round % 5 == 0) return GauntletBossKind.Great;
            return GauntletBossKind.Ordinary;
        }

        // Integer linear interpolation from the host's starting advantage to its
        // ending advantage over exactly ten rounds.
        internal static int LevelAdvantage(int round, int starting = 0, int ending = 5) {
            int clampedRound = Math.Max(1, Math.Min(RoundsPerCycle, round));
            starting = Math.Max(0, starting);
            ending = Math.Max(starting, ending);
            return starting + (int)((long)(ending - starting) * (clampedRound - 1) /
                (RoundsPerCycle - 1));
        }

        // The live target is the higher of the native level and the player-team
        // level plus the round's advantage.
        internal static int EnemyLevelFloor(int nativeLevel, int playerTeamLevel, int round,
            int starting = 0, int ending = 5) {
            long dynamicLevel = Math.Max(1, playerTeamLevel) +
                LevelAdvantage(round, starting, ending);
            return (int)Math.Min(int.MaxValue, Math.Max(Math.Max(1, nativeLevel), dynamicLevel));
        }

    }
}
