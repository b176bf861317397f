/*
 * Defines the fixed upgrade catalog: each node ties an upgrade id to display text, a branch label,
 * a maximum rank, a cost, a round number and the index of the module it belongs to, plus an
 * optional parent upgrade and parent rank. Module values index the sixteen names in Modules, and
 * Node finds an entry by its id. FortressServices reads a node's Module to decide where that
 * upgrade's building is placed and whether its module is destroyed.
 */
namespace BazaarGauntlet;

/// <summary>
/// One catalog entry; the constructor sets every field, and nothing in the code here changes them
/// afterwards.
/// </summary>
internal sealed class FortressNode
{
    internal FortressUpgrade Id;
    /// <summary>
    /// Upgrade paired with ParentRank; nodes listed without a prerequisite leave it at
    /// FortressUpgrade.Count, the constructor default.
    /// </summary>
    internal FortressUpgrade Parent;
    internal string Name;
    internal string Branch;
    internal string Description;
    internal int MaxRank;
    internal int Cost;
    internal int Round;
    /// <summary>
    /// Rank of Parent paired with this node, defaulting to 1; for example Siege battery pairs
    /// Repeater towers with 2, and Legendary vault pairs Market hall with 3.
    /// </summary>
    internal int ParentRank;
    /// <summary>
    /// Index into Modules and into the fortress's per-module state; Market hall uses 9, "Market
    /// hall", and FortressServices places the upgrade's building at this module and skips it while
    /// that module is destroyed.
    /// </summary>
    internal int Module;

    internal FortressNode(FortressUpgrade id, string name, string branch, string description, int max, int cost, int round, int module, FortressUpgrade parent = FortressUpgrade.Count, int parentRank = 1)
    {
        Id = id; Name = name; Branch = branch; Description = description; MaxRank = max; Cost = cost; Round = round; Module = module; Parent = parent; ParentRank = parentRank;
    }
}

internal static class FortressTree
{
    /// <summary>
    /// Equals the length of Modules, and every node's Module falls in 0 to 15.
    /// </summary>
    internal const int ModuleCount = 16;
    internal static readonly string[] Modules =
    {
        "Heart of the Keep", "North rampart", "East rampart", "South rampart", "West rampart", "West ballista",
        "East ballista", "Siege battery", "Frost beacon", "Market hall", "Forge", "Workshop", "Lunar sanctum",
        "Drone hangar", "Archive", "Kitchen"
    };
    /// <summary>
    /// Node reads entries by array position, so the order here must follow the numeric order of
    /// FortressUpgrade for Node(id) to return the entry whose Id is id. Several nodes share a
    /// module; the scrapper and all three printers use 11, the Workshop.
    /// </summary>
    internal static readonly FortressNode[] Nodes =
    {
        new(FortressUpgrade.Masonry, "Keep foundations", "Defense", "+25% structure health per rank. Rank 5 adds a second armored keep tier.", 5, 60, 1, 0, FortressUpgrade.Count, 1),
        new(FortressUpgrade.Reinforcement, "Ironclad keep", "Defense", "+10 armor per rank for all structures; visible reinforcing bands.", 3, 90, 2, 0, FortressUpgrade.Masonry, 1),
        new(FortressUpgrade.Ramparts, "Battlements", "Defense", "+35% rampart health per rank. Reinforce all four defensive approaches.", 3, 70, 1, 1),
        new(FortressUpgrade.Ballista, "Repeater towers", "Weapons", "Upgrade tower damage and fire rate. Rank 2 adds the east tower; rank 3 gives both twin shots.", 3, 100, 1, 5),
        new(FortressUpgrade.Artillery, "Siege battery", "Weapons", "Build long-range explosive artillery. Further ranks increase blast radius and damage.", 3, 160, 3, 7, FortressUpgrade.Ballista, 2),
        new(FortressUpgrade.Frost, "Frost beacon", "Weapons", "Slow enemies approaching the keep. Further ranks increase radius and pulse frequency.", 3, 120, 3, 8, FortressUpgrade.Ramparts, 1),
        new(FortressUpgrade.Market, "Market hall", "Market", "Unlock a restocking item market. Ranks expand it from 3 to 6 to 8 stalls, using your BiggerBazaar rarity settings when available.", 3, 75, 1, 9),
        new(FortressUpgrade.Workshop, "Scrapping workshop", "Workshop", "Build a native scrapper. It refreshes each intermission.", 1, 60, 1, 11),
        new(FortressUpgrade.WhitePrinter, "Common foundry", "Workshop", "Add a common 3D printer with a new item each round.", 1, 100, 2, 11, FortressUpgrade.Workshop),
        new(FortressUpgrade.GreenPrinter, "Uncommon foundry", "Workshop", "Add an uncommon 3D printer.", 1, 180, 4, 11, FortressUpgrade.WhitePrinter),
        new(FortressUpgrade.RedPrinter, "Legendary foundry", "Workshop", "Add a legendary printer. Native printer item trades still apply.", 1, 450, 10, 11, FortressUpgrade.GreenPrinter),
        new(FortressUpgrade.Forge, "Alchemical forge", "Workshop", "Build the native white-to-green and green-to-red cauldrons.", 1, 140, 3, 10, FortressUpgrade.Workshop),
        new(FortressUpgrade.Reforge, "Reforge annex", "Workshop", "Add Bazaar Expansion's green-to-three-whites trade, honoring its configured ingredient count.", 1, 160, 4, 10, FortressUpgrade.Forge),
        new(FortressUpgrade.Sanctum, "Lunar sanctum", "Sanctum", "Unlock lunar item stalls, priced in run gold rather than persistent Lunar Coins.", 1, 150, 3, 12, FortressUpgrade.Market),
        new(FortressUpgrade.Cleansing, "Cleansing pool", "Sanctum", "Build a native cleansing pool.", 1, 120, 4, 12, FortressUpgrade.Sanctum),
        new(FortressUpgrade.Order, "Shrine of Order", "Sanctum", "Build a Shrine of Order. Its currency price is converted to run gold.", 1, 250, 7, 12, FortressUpgrade.Cleansing),
        new(FortressUpgrade.Recycler, "Market recycler", "Market", "Unlock one paid market reroll each intermission, through the management menu.", 1, 140, 3, 9, FortressUpgrade.Market, 2),
        new(FortressUpgrade.Hangar, "Drone hangar", "Drones", "Build a drone shop. Available drone services require the enabled Alloyed Collective expansion.", 1, 120, 2, 13, FortressUpgrade.Market),
        new(FortressUpgrade.DroneUpgrade, "Drone assembly", "Drones", "Add the native Drone Upgrade Station.", 1, 200, 5, 13, FortressUpgrade.Hangar),
        new(FortressUpgrade.DroneCombiner, "Drone fusion", "Drones", "Add the native Drone Combiner Station.", 1, 160, 4, 13, FortressUpgrade.Hangar),
        new(FortressUpgrade.DroneScrapper, "Drone salvage", "Drones", "Add the native Drone Scrapper.", 1, 100, 3, 13, FortressUpgrade.Hangar),
        new(FortressUpgrade.Archive, "Command archive", "Market", "Unlock one paid common item selection per player each round. Choose through the castle menu.", 1, 250, 5, 14, FortressUpgrade.Market, 2),
        new(FortressUpgrade.ArchiveGreen, "Uncommon archive", "Market", "Also allow one paid uncommon selection per player each round.", 1, 400, 9, 14, FortressUpgrade.Archive),
        new(FortressUpgrade.Kitchen, "Wandering CHEF kitchen", "Workshop", "Build the native recipe station when Alloyed Collective is enabled.", 1, 250, 6, 15, FortressUpgrade.Forge),
        new(FortressUpgrade.Donation, "Garrison endowment", "Sanctum", "Unlock one gold-funded emergency garrison repair per intermission. Does not resurrect destroyed features.", 1, 200, 5, 12, FortressUpgrade.Sanctum),
        new(FortressUpgrade.GoldenVault, "Legendary vault", "Market", "Add a golden chest, refreshed between rounds. Its purchase price is paid in run gold.", 1, 500, 8, 9, FortressUpgrade.Market, 3),
    };
    /// <summary>
    /// Returns null instead of throwing for a negative id or one at or past the table length.
    /// Callers that use the result directly, such as Spawn reading Module, rely on a valid id.
    /// </summary>
    internal static FortressNode Node(FortressUpgrade id) => (int)id < 0 || (int)id >= Nodes.Length ? null : Nodes[(int)id];
}
