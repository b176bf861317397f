/*
 * Checks run in priority order: champion, then heavy ground, then ranged, then flying, fast or
 * frail. Anything else is Assault.
 */
namespace BazaarGauntlet {
internal static class GauntletEnemyRoles {
    internal static FortressEnemyRole Classify(bool champion, bool flying, float health, float speed, bool ranged) =>
        champion ? FortressEnemyRole.Commander :
        health >= 750f && !flying ? FortressEnemyRole.Breaker :
        ranged ? FortressEnemyRole.Saboteur :
        flying || speed >= 8f || health < 250f ? FortressEnemyRole.Raider :
        FortressEnemyRole.Assault;
}
}
