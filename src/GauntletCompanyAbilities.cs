/*
 * The leaders' abilities. Each pulse reaches the bodies within the commander's radius: its allies
 * for the supportive abilities, its foes for the rest, with the commander's power as the strength
 * (a fraction of health, seconds of a debuff, or a multiple of the leader's damage). The leader is
 * the attacker, so kills credit its owner.
 */
using System.Linq;
using RoR2;

namespace BazaarGauntlet
{
    internal sealed partial class GauntletCompanies
    {
        static void Pulse(CommanderDef def, CharacterBody leader)
        {
            foreach (var body in (def.TargetsAllies ? Allies(leader.corePosition, def.Radius) : Foes(leader.corePosition, def.Radius)).ToArray())
                switch (def.Ability)
                {
                    case CommandAbility.Carapace: body.healthComponent.AddBarrier(body.healthComponent.fullCombinedHealth * def.Power); break;
                    case CommandAbility.Hymn: body.healthComponent.HealFraction(def.Power, default); break;
                    case CommandAbility.Warcry: body.AddTimedBuff(RoR2Content.Buffs.WarCryBuff, def.Power); break;
                    case CommandAbility.Kindle: DotController.InflictDot(body.gameObject, leader.gameObject, DotController.DotIndex.Burn, 4f, def.Power); break;
                    case CommandAbility.Toll: body.AddTimedBuff(RoR2Content.Buffs.Slow50, def.Power); break;
                    case CommandAbility.Hex: body.AddTimedBuff(RoR2Content.Buffs.Weak, def.Power); break;
                    case CommandAbility.Shatter: body.AddTimedBuff(RoR2Content.Buffs.Pulverized, def.Power); break;
                    case CommandAbility.Collapse: if (!body.isChampion) body.AddTimedBuff(RoR2Content.Buffs.Entangle, def.Power); break;
                    default:
                        body.healthComponent.TakeDamage(new DamageInfo { attacker = leader.gameObject, inflictor = leader.gameObject, damage = leader.damage * def.Power, position = body.corePosition, procCoefficient = 1f });
                        break;
                }
        }
    }
}
