/*
 * Holds one commander's texts, tier, cost, squad size, ability and tuning numbers; TargetsAllies
 * is true only for Carapace, Hymn and Warcry.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace BazaarGauntlet;

internal sealed class CommanderDef
{
    internal string Name, LeaderName, SquadName, AbilityName, AbilityText, LeaderCard, SquadCard;
    internal int Tier, Cost, SquadSize; internal CommandAbility Ability;
    internal float Radius, Period, Power, R, G, B;
    internal bool TargetsAllies => Ability is CommandAbility.Carapace or CommandAbility.Hymn or CommandAbility.Warcry;
}
