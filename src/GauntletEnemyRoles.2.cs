/*
 * Sorts an enemy into a role by checks in a fixed order: champions command, ground units with 750+
 * health break, ranged units sabotage, flyers and fast or frail units raid, and the rest assault.
 */
namespace BazaarGauntlet
{
    internal static class GauntletEnemyRoles
    {
        internal static FortressEnemyRole Classify(bool champion, bool flying, float health, float speed, bool ranged)
        {
            if (champion) return FortressEnemyRole.Commander;
            if (health >= 750f && !flying) return FortressEnemyRole.Breaker;
            if (ranged) return FortressEnemyRole.Saboteur;
            if (flying) return FortressEnemyRole.Raider;
            return speed >= 8f || health < 250f ? FortressEnemyRole.Raider : FortressEnemyRole.Assault;
        }
    }
}
