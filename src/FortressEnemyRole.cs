/*
 * Enemy roles. Once classified, GauntletAggression lets only Commanders prioritize players.
 */
namespace BazaarGauntlet
{
    internal enum FortressEnemyRole { Commander, Breaker, Saboteur, Raider, Assault }
}
