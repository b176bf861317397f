/*
 * Runs the castle's shops, printers, shrines and drone stations on the server. Install hooks the
 * game's purchase and picker interactions. Refresh creates a session for each fortress and spawns
 * every unlocked service at its module, keyed by name so that repeated calls only fill gaps until
 * the restock counter changes. SetAvailable, DisableModule and Suspend switch services off and on
 * while remembering each interactable's earlier availability, and the hooks refuse use while the
 * fortress cannot be managed or a service's module is destroyed. Market stalls carry limited stock
 * and a per-player purchase cap, and Rearm reopens a stall after each sale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace BazaarGauntlet;

internal static class FortressServices
{
    /// <summary>
    /// Each call adds another handler to each hook, so this should run once.
    /// </summary>
    internal static void Install()
    {
        On.RoR2.PurchaseInteraction.OnInteractionBegin += Buy;
        On.RoR2.PurchaseInteraction.GetInteractability += Interactability;
        On.RoR2.PickupPickerController.OnInteractionBegin += OpenPicker;
        On.RoR2.PickupPickerController.HandlePickupSelected += Choose;
    }
    /// <summary>
    /// Reads another loaded BepInEx plugin's config value by plugin name, section and key, and
    /// returns fallback when that plugin is not loaded or the entry is not found.
    /// </summary>
    static T Setting<T>(string pluginName, string section, string key, T fallback)
    {
        var plugin = Chainloader.PluginInfos.Values.FirstOrDefault(info => info.Metadata.Name == pluginName)?.Instance;
        return plugin?.Config.TryGetEntry<T>(new ConfigDefinition(section, key), out var entry) == true ? entry.Value : fallback;
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the five drone and kitchen upgrades are supported
    /// only when the DLC3 expansion asset exists and is enabled in this run, and every other
    /// upgrade always passes; Kitchen without the expansion gives false.
    /// </summary>
    internal static bool Supports(FortressUpgrade id, Run run)
    {
        return id != FortressUpgrade.Hangar && id != FortressUpgrade.DroneUpgrade && id != FortressUpgrade.DroneCombiner &&
            id != FortressUpgrade.DroneScrapper && id != FortressUpgrade.Kitchen || DLC3Content.DLC3 && run.IsExpansionEnabled(DLC3Content.DLC3);
    }
    internal static void Refresh(FortressController fortress)
    {
        // Clients and fortresses outside the castle get nothing; RerollMarket relies on this call
        // to replace the stalls it removed.
        if (!NetworkServer.active || !fortress.InCastle) { return; }
        if (!sessions.TryGetValue(fortress, out var session)) { sessions[fortress] = session = new(); }
        // A new restock value destroys all services and resets per-player purchase counts, so the
        // market is rebuilt fresh. Session.Restock starts at -1, so a first call with any other
        // value also takes this path.
        if (session.Restock != fortress.State.Restock)
        {
            foreach (var service in session.Services) { if (service.Object) { NetworkServer.Destroy(service.Object); } }
            session.Services.Clear(); session.Purchases.Clear(); session.Restock = fortress.State.Restock;
        }
        var state = fortress.State;
        // Market ranks 1, 2 and 3 give 3, 6 and 8 stalls; any rank above 2 gives 8.
        int stalls = state.Rank(FortressUpgrade.Market) == 2 ? 6 : state.Rank(FortressUpgrade.Market) == 1 ? 3 : state.Rank(FortressUpgrade.Market) == 0 ? 0 : 8;
        for (int i = 0; i < stalls; i++) { Market(fortress, session, i, false); }
        if (state.Rank(FortressUpgrade.Sanctum) > 0) { for (int i = 0; i < 3; i++) { Market(fortress, session, i, true); } }
        Spawn(fortress, session, "scrapper", FortressUpgrade.Workshop, "iscScrapper_asset", new(-3, 0, 5));
        Spawn(fortress, session, "white-printer", FortressUpgrade.WhitePrinter, "iscDuplicator_asset", new(2, 0, 5));
        Spawn(fortress, session, "green-printer", FortressUpgrade.GreenPrinter, "iscDuplicatorLarge_asset", new(6, 0, 4));
        Spawn(fortress, session, "red-printer", FortressUpgrade.RedPrinter, "iscDuplicatorMilitary_asset", new(-6, 0, 4));
        // Shares the scrapper's offset but sits at module 10 rather than 11, so the two are placed
        // relative to different modules.
        Spawn(fortress, session, "cauldron-green", FortressUpgrade.Forge, "LunarCauldron__WhiteToGreen_prefab", new(-3, 0, 5));
        Spawn(fortress, session, "cauldron-red", FortressUpgrade.Forge, "LunarCauldron__GreenToRed_Variant_prefab", new(3, 0, 5));
        var reforge = Spawn(fortress, session, "reforge", FortressUpgrade.Reforge, "LunarCauldron__RedToWhite_Variant_prefab", new(0, 0, 9));
        // Turns the reforge cauldron into a green-item trade whose count comes from Bazaar
        // Expansion's setting, defaulting to 2 and never below 1.
        if (reforge && reforge.GetComponent<PurchaseInteraction>() is { } trade)
        {
            trade.NetworkcostType = CostTypeIndex.GreenItem;
            trade.Networkcost = Math.Max(1, Setting("BazaarExpand", "Lunar Cauldron", "Items Amount Needed", 2));
        }
        Spawn(fortress, session, "cleansing", FortressUpgrade.Cleansing, "iscShrineCleanse_asset", new(-5, 0, 5));
        Spawn(fortress, session, "order", FortressUpgrade.Order, "iscShrineRestack_asset", new(5, 0, 5));
        Spawn(fortress, session, "drone-shop", FortressUpgrade.Hangar, "iscTripleDroneShop_asset", new(0, 0, 5));
        Spawn(fortress, session, "drone-upgrade", FortressUpgrade.DroneUpgrade, "iscDroneAssemblyStation_asset", new(-7, 0, 4));
        Spawn(fortress, session, "drone-combine", FortressUpgrade.DroneCombiner, "iscDroneCombinerStation_asset", new(7, 0, 4));
        Spawn(fortress, session, "drone-scrap", FortressUpgrade.DroneScrapper, "iscDroneScrapper_asset", new(0, 0, 10));
        Spawn(fortress, session, "chef", FortressUpgrade.Kitchen, "MealPrep_prefab", new(0, 0, 5));
        Spawn(fortress, session, "legendary-vault", FortressUpgrade.GoldenVault, "iscGoldChest_asset", new(0, 0, 15));
        // Uses SpawnDirect because the equipment barrel has no upgrade of its own and depends only
        // on market rank 3.
        if (state.Rank(FortressUpgrade.Market) >= 3) { SpawnDirect(fortress, session, "equipment", 9, "iscEquipmentBarrel_asset", new(0, 0, 11)); }
        // Applies the current manage state to services spawned by this pass as well as older ones.
        SetAvailable(fortress, fortress.CanManage);
    }
    static GameObject Spawn(FortressController fortress, Session session, string key, FortressUpgrade upgrade, string asset, Vector3 offset)
    {
        if (fortress.State.Rank(upgrade) < 1 || !Supports(upgrade, fortress.Owner.Run)) { return null; }
        return SpawnDirect(fortress, session, key, FortressTree.Node(upgrade).Module, asset, offset);
    }
    /// <summary>
    /// Returns the existing object for a key already in the session, and null when the module is
    /// destroyed or the asset cannot be loaded. Names ending in "_asset" are spawned as spawn
    /// cards, placed directly at the grounded point; other names are instantiated as prefabs and
    /// network-spawned.
    /// </summary>
    static GameObject SpawnDirect(FortressController fortress, Session session, string key, int module, string asset, Vector3 offset)
    {
        var existing = session.Services.FirstOrDefault(service => service.Key == key);
        if (existing != null) { return existing.Object; }
        if (fortress.State.Modules[module].Destroyed) { return null; }
        var point = Ground(fortress.Position(module) + offset);
        GameObject created = null;
        if (asset.EndsWith("_asset", StringComparison.Ordinal))
        {
            var card = FortressAssets.Load<SpawnCard>(asset);
            if (card) { created = card.DoSpawn(point, Quaternion.identity, new(card, new() { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = point }, fortress.Owner.ArenaRng)).spawnedInstance; }
        }
        else
        {
            var prefab = FortressAssets.Load<GameObject>(asset);
            if (prefab) { created = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity); NetworkServer.Spawn(created); }
        }
        if (!created) { GauntletPlugin.Log.LogWarning("Castle service asset unavailable: " + asset); return null; }
        var tag = created.AddComponent<FortressServiceTag>(); tag.Fortress = fortress; tag.Module = module;
        foreach (var purchase in created.GetComponentsInChildren<PurchaseInteraction>(true))
        {
            // Lunar Coin prices become gold at 25 per coin with a floor of 25 before
            // fortress.Price; a 2-coin shrine becomes 50. Gold prices are passed through
            // fortress.Price unchanged in type.
            if (purchase.costType == CostTypeIndex.LunarCoin) { purchase.NetworkcostType = CostTypeIndex.Money; purchase.Networkcost = fortress.Price(Mathf.Max(25, purchase.cost * 25)); }
            else if (purchase.costType == CostTypeIndex.Money) { purchase.Networkcost = fortress.Price(purchase.cost); }
        }
        session.Services.Add(new() { Key = key, Module = module, Object = created });
        return created;
    }
    /// <summary>
    /// Casts downward from 30 units above the point for up to 80 units against world geometry, so
    /// ground from 30 above to 50 below is found; otherwise the point is kept.
    /// </summary>
    static Vector3 Ground(Vector3 point)
    {
        var start = point + Vector3.up * 30;
        return Physics.Raycast(start, Vector3.down, out var hit, 80, LayerIndex.world.mask) ? hit.point : point;
    }
    /// <summary>
    /// Adds one item stall per call unless its key already exists. Regular stalls go to module 9
    /// and lunar ones to module 12.
    /// </summary>
    static void Market(FortressController fortress, Session session, int slot, bool lunar)
    {
        string key = (lunar ? "lunar-" : "market-") + slot;
        if (session.Services.Any(service => service.Key == key)) { return; }
        int module = lunar ? 12 : 9;
        if (fortress.State.Modules[module].Destroyed) { return; }
        var prefab = FortressAssets.Load<GameObject>("LunarShopTerminal_prefab");
        if (!prefab) { return; }
        float first = Setting("BiggerBazaar", "2. TierRarity", "tier1Rarity", .55f);
        float second = Setting("BiggerBazaar", "2. TierRarity", "tier2Rarity", .3f);
        float third = Setting("BiggerBazaar", "2. TierRarity", "tier3Rarity", .15f);
        // The roll is scaled by the sum of BiggerBazaar's tier weights, with a floor of .001 so an
        // all-zero config still gives a range. With the defaults summing to 1, a roll of .7 is not
        // below .55 but is below .85, giving tier 1.
        float roll = fortress.Owner.ArenaRng.nextNormalizedFloat * Mathf.Max(.001f, first + second + third);
        int tier = lunar ? 3 : roll < first ? 0 : roll < first + second ? 1 : 2;
        var list = tier == 3 ? fortress.Owner.Run.availableLunarItemDropList : tier == 2 ? fortress.Owner.Run.availableTier3DropList : tier == 1 ? fortress.Owner.Run.availableTier2DropList : fortress.Owner.Run.availableTier1DropList;
        if (list.Count == 0) { return; }
        var pickup = new UniquePickup(list[fortress.Owner.ArenaRng.RangeInt(0, list.Count)]);
        // Four columns 3 units apart at x of -4.5, -1.5, 1.5 and 4.5, and a new row every four
        // slots; slot 5 sits at x -1.5, z 9.
        var point = Ground(fortress.Position(module) + new Vector3((slot % 4 - 1.5f) * 3f, 0, 5 + slot / 4 * 4));
        var gameObject = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
        var terminal = gameObject.GetComponent<ShopTerminalBehavior>(); var purchase = gameObject.GetComponent<PurchaseInteraction>();
        // An incomplete prefab is discarded without being recorded, so a later Refresh tries that
        // slot again.
        if (!terminal || !purchase) { UnityEngine.Object.Destroy(gameObject); return; }
        terminal.selfGeneratePickup = false; terminal.SetPickup(pickup, false);
        // Tier 0, 1, 2 and lunar base prices are 25, 50, 400 and 150 before fortress.Price.
        purchase.NetworkcostType = CostTypeIndex.Money; purchase.Networkcost = fortress.Price(tier == 2 ? 400 : tier == 1 ? 50 : tier == 0 ? 25 : 150);
        purchase.SetAvailable(true);
        // Stock is the number of sales before a stall stays closed: 3 for tier 0, 2 for tier 1, 1
        // for tier 2 and lunar.
        var tag = gameObject.AddComponent<FortressServiceTag>(); tag.Fortress = fortress; tag.Module = module; tag.Market = true; tag.Tier = tier; tag.Stock = tier == 1 ? 2 : tier == 0 ? 3 : 1;
        NetworkServer.Spawn(gameObject);
        session.Services.Add(new() { Key = key, Module = module, Object = gameObject });
    }
    /// <summary>
    /// Enabling a service restores the availability saved at suspension and then clears the saved
    /// values; a service whose module is destroyed is suspended even when available is true.
    /// </summary>
    internal static void SetAvailable(FortressController fortress, bool available)
    {
        if (!sessions.TryGetValue(fortress, out var session)) { return; }
        foreach (var service in session.Services)
        {
            if (!service.Object) { continue; }
            if (available && !fortress.State.Modules[service.Module].Destroyed)
            {
                if (service.Suspended)
                {
                    foreach (var purchase in service.Purchases) { if (purchase.Key) { purchase.Key.SetAvailable(purchase.Value); } }
                    foreach (var picker in service.Pickers) { if (picker.Key) { picker.Key.SetAvailable(picker.Value); } }
                    service.Purchases.Clear(); service.Pickers.Clear(); service.Suspended = false;
                }
            }
            else { Suspend(service); }
        }
    }
    static void Suspend(Service service)
    {
        // Saved values are recorded only on the first suspension, so suspending again does not
        // overwrite them with the already-forced false.
        foreach (var purchase in service.Object.GetComponentsInChildren<PurchaseInteraction>(true)) { if (!service.Suspended) { service.Purchases[purchase] = purchase.available; } purchase.SetAvailable(false); }
        foreach (var picker in service.Object.GetComponentsInChildren<PickupPickerController>(true)) { if (!service.Suspended) { service.Pickers[picker] = picker.available; } picker.SetAvailable(false); }
        service.Suspended = true;
    }
    internal static void DisableModule(FortressController fortress, int module)
    {
        if (sessions.TryGetValue(fortress, out var session)) { foreach (var service in session.Services.Where(service => service.Module == module)) { if (service.Object) { Suspend(service); } } }
    }
    /// <summary>
    /// Only "market-" stalls are removed; lunar stalls, the equipment barrel and per-player
    /// purchase counts stay, and Refresh rolls new stalls into the freed slots.
    /// </summary>
    internal static void RerollMarket(FortressController fortress)
    {
        if (sessions.TryGetValue(fortress, out var session))
        {
            foreach (var service in session.Services.Where(service => service.Key.StartsWith("market-", StringComparison.Ordinal)).ToArray())
            {
                if (service.Object) { NetworkServer.Destroy(service.Object); }
                session.Services.Remove(service);
            }
        }
        Refresh(fortress);
    }
    internal static void Clear(FortressController fortress)
    {
        if (!sessions.TryGetValue(fortress, out var session)) { return; }
        foreach (var service in session.Services) { if (service.Object) { NetworkServer.Destroy(service.Object); } }
        sessions.Remove(fortress);
    }
    static RoR2.Interactability Interactability(On.RoR2.PurchaseInteraction.orig_GetInteractability original, PurchaseInteraction purchase, Interactor activator)
    {
        var tag = purchase.GetComponentInParent<FortressServiceTag>();
        // Untagged interactables keep the game's own result.
        return tag && !tag.Fortress.CanManage || tag && tag.Fortress.State.Modules[tag.Module].Destroyed ? RoR2.Interactability.Disabled : original(purchase, activator);
    }
    static bool Blocked(Component component)
    {
        var tag = component.GetComponentInParent<FortressServiceTag>();
        // False for any untagged component, so only castle services are blocked.
        return tag && (!tag.Fortress || !tag.Fortress.CanManage || tag.Fortress.State.Modules[tag.Module].Destroyed);
    }
    static void OpenPicker(On.RoR2.PickupPickerController.orig_OnInteractionBegin original, PickupPickerController picker, Interactor activator)
    {
        // Clients always run the original; the block applies only on the server.
        if (!NetworkServer.active || !Blocked(picker)) { original(picker, activator); }
    }
    static void Choose(On.RoR2.PickupPickerController.orig_HandlePickupSelected original, PickupPickerController picker, int choice)
    {
        if (!Blocked(picker)) { original(picker, choice); }
    }
    static void Buy(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin original, PurchaseInteraction purchase, Interactor activator)
    {
        var tag = purchase.GetComponentInParent<FortressServiceTag>();
        if (!tag || !NetworkServer.active)
        {
            original(purchase, activator);
            return;
        }
        // A purchase refused here returns without calling the original, so no cost is taken.
        if (!tag.Fortress.CanManage || tag.Fortress.State.Modules[tag.Module].Destroyed) { return; }
        var master = activator ? activator.GetComponent<CharacterBody>()?.master : null;
        if (!master || !sessions.TryGetValue(tag.Fortress, out var session)) { return; }
        int previous = session.Purchases.TryGetValue(master, out var count) ? count : 0;
        // The cap counts a player's purchases across all market stalls in this restock, from
        // BiggerBazaar's maxPlayerPurchases, defaulting to 3 and never below 1; stalls with no
        // stock left refuse too.
        if (tag.Market && (tag.Stock <= 0 || previous >= Math.Max(1, Setting("BiggerBazaar", "4. PlayerPurchaseLimits", "maxPlayerPurchases", 3)))) { return; }
        bool wasAvailable = purchase.available;
        original(purchase, activator);
        var service = session.Services.FirstOrDefault(service => service.Object == tag.gameObject);
        // A sale is detected by the interaction going from available to unavailable across the
        // original call, and only market stalls count it.
        if (wasAvailable && !purchase.available && tag.Market)
        {
            tag.Stock--; session.Purchases[master] = previous + 1;
            if (tag.Stock > 0) { tag.Fortress.StartCoroutine(Rearm(tag, purchase, service)); }
        }
    }
    /// <summary>
    /// After a short delay, reopens a stall that still has stock. While the service is suspended,
    /// only its saved availability is set to true, so the stall reopens when SetAvailable resumes
    /// it; the direct SetAvailable call still keeps it closed while the fortress cannot be managed
    /// or its module is destroyed.
    /// </summary>
    static IEnumerator Rearm(FortressServiceTag tag, PurchaseInteraction purchase, Service service)
    {
        yield return new WaitForSeconds(.7f);
        if (!tag || !purchase || !tag.Fortress || service == null) { yield break; }
        var terminal = tag.GetComponent<ShopTerminalBehavior>();
        if (terminal) { terminal.SetHasBeenPurchased(false); }
        if (service.Suspended) { service.Purchases[purchase] = true; }
        purchase.SetAvailable(tag.Fortress.CanManage && !tag.Fortress.State.Modules[tag.Module].Destroyed);
    }
    /// <summary>
    /// One session per fortress, created by Refresh and removed by Clear.
    /// </summary>
    static readonly Dictionary<FortressController, Session> sessions = new();
    /// <summary>
    /// Purchases and Pickers hold the availability each interactable had before suspension, for
    /// restoring later.
    /// </summary>
    sealed class Service { internal string Key; internal int Module; internal GameObject Object; internal bool Suspended; internal readonly Dictionary<PurchaseInteraction,bool> Purchases = new(); internal readonly Dictionary<PickupPickerController,bool> Pickers = new(); }
    /// <summary>
    /// Purchases counts market buys per player and is reset only when the restock value changes.
    /// </summary>
    sealed class Session { internal int Restock = -1; internal readonly List<Service> Services = new(); internal readonly Dictionary<CharacterMaster,int> Purchases = new(); }
}
