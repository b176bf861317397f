/*
 * Boss kinds, from an ordinary boss through a great one to the final.
 */
namespace BazaarGauntlet
{
    internal enum GauntletBossKind { Ordinary, Great, Final }
}
