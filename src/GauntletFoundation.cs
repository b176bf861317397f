/*
 * Decides whether a boss candidate may be used on its own. Reason returns a text explanation for
 * rejecting it, or null when it is allowed, and Standalone is simply that null check. Names are
 * matched first, then entity-state types. Released checks whether a display string differs from
 * its token.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BazaarGauntlet
{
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

        /// <summary>
        /// Card and body names are matched as case-insensitive substrings, in array order, so a
        /// body named "TitanGoldBody" yields "encounter-only TitanGold". State types use
        /// case-sensitive prefixes. A null list counts as empty, and only the text before the first
        /// comma of the first matching type is reported.
        /// </summary>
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

        /// <summary>
        /// Returns true only when both strings are non-empty and differ, so a display equal to its
        /// token counts as not released.
        /// </summary>
        internal static bool Released(string token, string display) =>
            !string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(display) && display != token;
    }
}
