/*
 * Fortress upgrades, one value per node. Count is not an upgrade: it holds the number of upgrades
 * before it, 26.
 */
namespace BazaarGauntlet
{
    // In the order of FortressTree.Nodes, which Node(id) indexes.
    internal enum FortressUpgrade
    {
        Masonry, Reinforcement, Ramparts, Ballista, Artillery, Frost, Market, Workshop, WhitePrinter, GreenPrinter,
        RedPrinter, Forge, Reforge, Sanctum, Cleansing, Order, Recycler, Hangar, DroneUpgrade, DroneCombiner,
        DroneScrapper, Archive, ArchiveGreen, Kitchen, Donation, GoldenVault, Count
    }
}
