/*
 * Holds the balance tables for hired allied squads. They cover the round at which each tier
 * unlocks, how many health and damage stacks a squad member or leader gets by tier, and how much
 * renown a kill or a boss round pays. Renown and BossRenown both pass their raw value through
 * Scale, so one multiplier setting governs all payouts. The Commanders array is the catalogue that
 * the war council indexes by position, so a commander's id is its place in this array.
 */
using System;

namespace BazaarGauntlet
{
    internal static class GauntletCommandRoster
    {
        /// <summary>
        /// Maps a tier to a base round: tier 1 or lower gives 1, 2 gives 3, 3 gives 6, 4 gives 10,
        /// and anything above 4 gives 14. That base round is then passed through
        /// GauntletPlan.UnlockRound. For example, tier 3 hands 6 to it.
        /// </summary>
        internal static int UnlockRound(int tier)
        {
            int minimum;
            if (tier <= 1) minimum = 1;
            else
                switch (tier)
                {
                    case 2: minimum = 3; break;
                    case 3: minimum = 6; break;
                    case 4: minimum = 10; break;
                    default: minimum = 14; break;
                }
            return GauntletPlan.UnlockRound(minimum);
        }
        internal static bool Unlocked(int tier, int round, int cycle)
        {
            // Any cycle after the first unlocks every tier whatever the round. Only in the first
            // cycle does the round have to reach the tier's unlock round.
            return cycle > 1 || round >= UnlockRound(tier);
        }
        internal static int HealthStacks(int tier, bool leader)
        {
            // Tier is clamped to 1..5 before indexing, so out-of-range tiers never throw. Leaders
            // get double the table value plus 5. Tier 3 gives 6 for a squad member and 6*2+5 = 17
            // for a leader, while a tier 1 squad member gets 0.
            int[] value = { 0, 3, 6, 10, 15 };
            int t = Math.Max(1, Math.Min(5, tier));
            int multiplier = leader ? 2 : 1;
            return value[t - 1] * multiplier + (leader ? 5 : 0);
        }
        internal static int DamageStacks(int tier, bool leader)
        {
            // Uses the same clamping as HealthStacks, and leaders only double the value with no
            // flat bonus. Tier 4 gives 4 for a squad member and 8 for a leader, and tier 1 gives 0
            // either way.
            int[] value = { 0, 2, 3, 4, 5 };
            int t = Math.Max(1, Math.Min(5, tier));
            int multiplier = leader ? 2 : 1;
            return value[t - 1] * multiplier;
        }
        internal static long Renown(float baseHealth, bool elite, float multiplier)
        {
            // Health is clamped to 0..1,000,000, so the raw value is at most (1+2500)*2 = 5002
            // before scaling. Each full 400 health adds one, and elites double the result. For
            // example, 1000 health on an elite gives (1+2)*2 = 6.
            float health = Math.Max(0f, Math.Min(1_000_000f, baseHealth));
            long value = (1 + (long)(health / 400f)) * (elite ? 2 : 1);
            return Scale(value, multiplier);
        }
        internal static long BossRenown(int round, int cycle, GauntletBossKind kind, float multiplier)
        {
            // Adds 2 per round as mapped by GauntletPlan.OriginalRound and 10 per cycle after the
            // first. The result is tripled for Final bosses and doubled for Great ones. If the
            // mapped round were 5 in cycle 2, a Great boss would pay (10+10+10)*2 = 60 before
            // scaling.
            double value = (10 + 2 * GauntletPlan.OriginalRound(round) + 10 * Math.Max(0, cycle - 1))
                * (kind == GauntletBossKind.Final ? 3 : kind == GauntletBossKind.Great ? 2 : 1);
            return Scale((long)Math.Round(value), multiplier);
        }
        private static long Scale(long value, float multiplier)
        {
            // A NaN, zero or negative multiplier pays nothing, and the multiplier is capped at 10.
            // Math.Round rounds halves to even, so a value of 3 at 1.5 gives 4.5 and rounds to 4.
            if (float.IsNaN(multiplier) || multiplier <= 0f) return 0;
            return (long)Math.Round(value * Math.Min(10f, multiplier));
        }

        /// <summary>
        /// The order of this array defines commander ids. Only indices 0 and 1, both tier 1, can be
        /// granted free by the war council. Cost is both what Hire charges and what a capacity cut
        /// refunds. Costs rise by tier: 20, 40, 80, 140, 220.
        /// </summary>
        internal static readonly CommanderDef[] Commanders = new[]
        {
            new CommanderDef{ Name = "Cinder Warband", LeaderName = "Elder Lemurian", SquadName = "Lemurian", LeaderCard = "cscLemurianBruiser_asset", SquadCard = "cscLemurian_asset", SquadSize = 3, Tier = 1, Cost = 20,
                Ability = CommandAbility.Kindle, AbilityName = "Kindle", AbilityText = "Sets nearby foes ablaze", Radius = 18f, Period = 6f,
                Power = 1f, R = 1f, G = 0.45f, B = 0.16f },
            new CommanderDef{ Name = "Chitin Phalanx", LeaderName = "Beetle Guard", SquadName = "Beetle", LeaderCard = "cscBeetleGuardAlly_asset", SquadCard = "cscBeetle_asset", SquadSize = 4, Tier = 1, Cost = 20,
                Ability = CommandAbility.Carapace, AbilityName = "Carapace", AbilityText = "Barrier for nearby allies", Radius = 20f, Period = 10f,
                Power = 0.12f, R = 0.62f, G = 0.82f, B = 0.24f },
            new CommanderDef{ Name = "Wisp Choir", LeaderName = "Greater Wisp", SquadName = "Lesser Wisp", LeaderCard = "cscGreaterWisp_asset", SquadCard = "cscLesserWisp_asset", SquadSize = 4, Tier = 2, Cost = 40,
                Ability = CommandAbility.Hymn, AbilityName = "Mending Hymn", AbilityText = "Heals nearby allies", Radius = 24f, Period = 7f,
                Power = 0.10f, R = 0.98f, G = 0.78f, B = 0.42f },
            new CommanderDef{ Name = "Bellward Garrison", LeaderName = "Brass Contraption", SquadName = "Stone Golem", LeaderCard = "cscBell_asset", SquadCard = "cscGolem_asset", SquadSize = 2, Tier = 2, Cost = 40,
                Ability = CommandAbility.Toll, AbilityName = "Tolling Ward", AbilityText = "Slows nearby foes", Radius = 22f, Period = 8f,
                Power = 3f, R = 0.85f, G = 0.66f, B = 0.30f },
            new CommanderDef{ Name = "Clay Templars", LeaderName = "Clay Templar", SquadName = "Clay Apothecary", LeaderCard = "cscClayBruiser_asset", SquadCard = "cscClayGrenadier_asset", SquadSize = 2, Tier = 3, Cost = 80,
                Ability = CommandAbility.Hex, AbilityName = "Tar Hex", AbilityText = "Weakens nearby foes", Radius = 25f, Period = 9f,
                Power = 4f, R = 0.55f, G = 0.36f, B = 0.22f },
            new CommanderDef{ Name = "Lunar Vanguard", LeaderName = "Lunar Chimera Golem", SquadName = "Lunar Chimera Exploder", LeaderCard = "cscLunarGolem_asset", SquadCard = "cscLunarExploder_asset", SquadSize = 3, Tier = 3, Cost = 80,
                Ability = CommandAbility.Shatter, AbilityName = "Shatterlight", AbilityText = "Strips nearby foes' armor", Radius = 25f, Period = 8f,
                Power = 4f, R = 0.40f, G = 0.62f, B = 1f },
            new CommanderDef{ Name = "Solus Directive", LeaderName = "Solus Control Unit", SquadName = "Solus Probe", LeaderCard = "cscRoboBallBoss_asset", SquadCard = "cscRoboBallMini_asset", SquadSize = 4, Tier = 4, Cost = 140,
                Ability = CommandAbility.Galvanic, AbilityName = "Galvanic Arc", AbilityText = "Chain lightning strikes foes", Radius = 30f, Period = 5f,
                Power = 2.5f, R = 0.30f, G = 0.9f, B = 1f },
            new CommanderDef{ Name = "Void Covenant", LeaderName = "Void Jailer", SquadName = "Void Reaver", LeaderCard = "cscVoidJailerAlly_asset", SquadCard = "cscNullifierAlly_asset", SquadSize = 2, Tier = 4, Cost = 140,
                Ability = CommandAbility.Collapse, AbilityName = "Collapse Field", AbilityText = "Roots nearby ordinary foes", Radius = 20f, Period = 10f,
                Power = 2.5f, R = 0.74f, G = 0.32f, B = 1f },
            new CommanderDef{ Name = "Titan Legion", LeaderName = "Stone Titan", SquadName = "Stone Golem", LeaderCard = "cscTitanGolemPlains_asset", SquadCard = "cscGolem_asset", SquadSize = 3, Tier = 5, Cost = 220,
                Ability = CommandAbility.Warcry, AbilityName = "Warcry", AbilityText = "Rallies nearby allies' speed", Radius = 30f, Period = 8f,
                Power = 6f, R = 0.92f, G = 0.86f, B = 0.72f },
            new CommanderDef{ Name = "Abyssal Siege", LeaderName = "Void Devastator", SquadName = "Void Jailer", LeaderCard = "cscVoidMegaCrabAlly_asset", SquadCard = "cscVoidJailerAlly_asset", SquadSize = 2, Tier = 5, Cost = 220,
                Ability = CommandAbility.Riftstorm, AbilityName = "Riftstorm", AbilityText = "Blasts nearby foes", Radius = 26f, Period = 6f,
                Power = 4f, R = 0.95f, G = 0.20f, B = 0.58f },
        };
    }
}
