using System;
using System.Collections.Generic;
using System.Linq;

namespace BazaarGauntlet
{
    internal static class GauntletBalance
    {
        internal const float TyphoonScaling = 3.5f;
        internal const float CreditPressure = 1.4f;
        internal const float RewardMultiplier = .8f;
        internal const float DropMultiplier = 1.6f;
        internal const float GoldMultiplier = 3.6f;
        internal const int StartingGold = 180;
        internal const int RoundGold = 48;
        internal const float BossItemChance = .24f;
        internal const double HordeScale = 1.25;

        private static double Bounded(int round) => GauntletPlan.OriginalRound(round);

        internal static double EarlyBoost(int round) =>
            1 + .5 * Math.Max(0, 14 - Bounded(round)) / 13;

        internal static int HordeSize(int round, int cycle, int players) =>
            (int)Math.Min(500,
                Math.Ceiling((18 + 4 * (Bounded(round) - 1) + 12 * Math.Max(0, cycle - 1)) *
                             (.5 + .5 * Math.Max(1, players)) * HordeScale));

        internal static int ConcurrentLimit(int round, int cycle, int players, int ceiling) =>
            (int)Math.Max(4, Math.Min(Math.Max(4, ceiling),
                Math.Round(Math.Ceiling((8 + 4 * (Bounded(round) - 1) + 8L * Math.Max(0, cycle - 1) +
                                         2L * (Math.Max(1, players) - 1)) * HordeScale) * EarlyBoost(round))));

        internal static int HordeCostCeiling(int round, int cycle) =>
            cycle > 1 ? int.MaxValue : (int)Math.Round(40 * Math.Pow(1.27, Bounded(round) - 1));

        internal static int SpeciesWeight(int cost, int round, int cycle, bool themed)
        {
            var exponent = cycle > 1 ? .35 : .8 - .45 * (Bounded(round) - 1) / 19;
            var value = Math.Pow(40.0 / Math.Max(5, cost), exponent) * (themed ? 3 : 1);
            return (int)Math.Max(1, Math.Min(100000, Math.Round(value * 100)));
        }

        internal static int BossCostCeiling(int round, int cycle) =>
            cycle > 1 || Bounded(round) >= 16 ? int.MaxValue
                : Bounded(round) >= 11 ? 2000
                : Bounded(round) >= 6 ? 1150
                : Bounded(round) >= 3 ? 800
                : 600;

        internal static int BossCostFloor(int round, int cycle) =>
            cycle > 1 || Bounded(round) >= 11 ? 800
                : Bounded(round) >= 8 ? 700
                : 0;

        internal static int BossCost(int cardCost, float baseHealth)
        {
            if (cardCost > 0) return cardCost;
            return (int)Math.Max(600, Math.Round(Math.Max(0f, baseHealth) * .3 / 50) * 50);
        }

        internal static bool OpeningBoss(float baseHealth, float baseDamage) =>
            baseHealth <= 2800 && baseDamage <= 40;

        internal static int GreatTier(string identity)
        {
            var value = identity ?? "";
            return value.IndexOf("ScavLunar", StringComparison.OrdinalIgnoreCase) >= 0 ? 1
                : value.IndexOf("Brother", StringComparison.OrdinalIgnoreCase) >= 0 ? 3 : 2;
        }

        internal static void GreatTierRange(int round, int cycle, out int minimum, out int maximum)
        {
            if (round >= 10)
            {
                minimum = maximum = 3;
            }
            else if (cycle > 1)
            {
                minimum = 2;
                maximum = 3;
            }
            else
            {
                minimum = maximum = 1;
            }
        }

        internal static float InitialCredits(int round, int players) =>
            (float)((20 + 2 * (Bounded(round) - 1)) * (.5 + .5 * Math.Max(1, players)) * HordeScale *
                    EarlyBoost(round));

        internal static bool AdvancesDifficultyStage(int completedRound) =>
            completedRound is > 0 and <= 10 && completedRound % 2 == 0;

        internal static float ClockMultiplier(float selectedScaling, float minimumScaling) =>
            !(selectedScaling > 0) ? 1 : Math.Max(1, minimumScaling / selectedScaling);

        internal static float CreditRate(int round, int players, float difficulty) =>
            (float)((2.5 + .5 * Bounded(round)) * (.5 + .5 * Math.Max(1, players)) *
                    (1 + .4f * Math.Max(1, difficulty)) * CreditPressure * HordeScale * EarlyBoost(round));
    }

    internal static class GauntletBossPolicy
    {
        internal static readonly string[] ScriptedStates = new[]
        {
            "EntityStates.ChampRushReaper.", "EntityStates.FalseSonBoss.", "EntityStates.Providence.",
            "EntityStates.ProvidenceShadowClone.", "EntityStates.Wake.", "EntityStates.SolusWing",
            "EntityStates.SolusHeart.", "EntityStates.VoidRaidCrab.EscapeDeath",
            "EntityStates.BrotherMonster.SpellChannel", "EntityStates.BrotherMonster.TrueDeathState",
            "EntityStates.BrotherMonster.Throne.", "EntityStates.BrotherMonster.BrotherPhantom.",
            "EntityStates.BrotherMonster.KarmaSpire.", "EntityStates.BrotherHaunt.",
            "EntityStates.TitanMonster.DeathStateGold", "EntityStates.Mimic.", "EntityStates.Thruster.",
            "EntityStates.SolusMine."
        };

        internal static readonly string[] EncounterNames =
        {
            "ReaperBoss", "ChampRushReaper", "GildedWurm", "ShrineDeath", "QuestUnlock", "TitanGold",
            "FalseSonBoss", "SolusWing", "SolusHeart"
        };

        internal static bool Standalone(string cardName, string bodyName, IEnumerable<string> stateTypes) =>
            Reason(cardName, bodyName, stateTypes) == null;

        internal static string Reason(string cardName, string bodyName, IEnumerable<string> stateTypes)
        {
            foreach (var value in new[] { cardName, bodyName })
                if (!string.IsNullOrEmpty(value))
                    foreach (var name in EncounterNames)
                        if (value.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            return "encounter-only " + name;

            var script = (stateTypes ?? Array.Empty<string>()).FirstOrDefault(type =>
                !string.IsNullOrEmpty(type) &&
                ScriptedStates.Any(prefix => type.StartsWith(prefix, StringComparison.Ordinal)));
            return script == null ? null : "scripted state " + script.Split(',')[0];
        }

        internal static bool Released(string token, string display) =>
            !string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(display) && display != token;
    }
}
