/*
 * Builds arena enemy pools from character spawn cards, then deals horde decks and boss cards from
 * them. Prepare must run first each time: it destroys the decks and card clones made since the
 * last call, loads the native cards once, adds cards found in loaded director decks, and sorts
 * each accepted card into the ordinary, boss or great list. HordeDeck and Boss read those lists
 * using the owner's round, cycle and arena RNG, and both set owner.ThemeName. Every deck and clone
 * they create is tracked in static lists, so the next Prepare can destroy it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;

namespace BazaarGauntlet;

internal static class GauntletCatalogue
{
    /// <summary>
    /// Set only after the first full scan, so the reflection and Addressables lookup runs once per
    /// process while nativeCards is kept across later Prepare calls.
    /// </summary>
    private static bool nativeLoaded;
    private static readonly List<CharacterSpawnCard> nativeCards = new List<CharacterSpawnCard>();
    /// <summary>
    /// Instantiated clones: major-boss adapters and opening copies with elites turned off. Prepare
    /// destroys them, so stale clones never outlive a catalogue refresh.
    /// </summary>
    private static readonly List<CharacterSpawnCard> adapters = new List<CharacterSpawnCard>();
    private static readonly List<Entry> ordinary = new List<Entry>();
    private static readonly List<Entry> bosses = new List<Entry>();
    private static readonly List<Entry> great = new List<Entry>();
    private static readonly List<DirectorCardCategorySelection> decks = new List<DirectorCardCategorySelection>();
    /// <summary>
    /// Returns true when there is no ExpansionRequirementComponent, no required expansion is set,
    /// or the run enables it. A null prefab also yields true, so callers check the prefab
    /// themselves.
    /// </summary>
    internal static bool Available(GameObject prefab, Run run)
    { var requirement = prefab ? prefab.GetComponent<ExpansionRequirementComponent>() : null; return requirement == null || !requirement.requiredExpansion || run.IsExpansionEnabled(requirement.requiredExpansion); }

    internal static void Prepare(GauntletController owner)
    {
        foreach (var deck in decks) if (deck) UnityEngine.Object.Destroy(deck);
        decks.Clear(); ordinary.Clear(); bosses.Clear(); great.Clear();
        foreach (var adapter in adapters) if (adapter) UnityEngine.Object.Destroy(adapter);
        adapters.Clear();
        if (!nativeLoaded)
        {
            // Takes each public static string field whose name starts with "csc" and ends with
            // "_asset", from types in the asset-path namespace other than "_Junk_" types. Each
            // distinct path is tried against the resource locators in turn. The first locator that
            // finds it loads its first location synchronously, and the break stops the search
            // whether or not that load succeeded.
            foreach (var path in typeof(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_GameModes_InfiniteTowerRun).Assembly.GetTypes()
                .Where(type => type.Namespace == "RoR2BepInExPack.GameAssetPathsBetter" && !type.Name.Contains("_Junk_"))
                .SelectMany(type => type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                .Where(field => field.FieldType == typeof(string) && field.Name.StartsWith("csc", StringComparison.Ordinal) && field.Name.EndsWith("_asset", StringComparison.Ordinal))
                .Select(field => field.GetValue(null) as string).Where(path => !string.IsNullOrEmpty(path)).Distinct())
                foreach (IResourceLocator locator in Addressables.ResourceLocators)
                    if (locator.Locate(path, typeof(CharacterSpawnCard), out var locations) && locations.Count > 0)
                    { var loaded = Addressables.LoadAssetAsync<CharacterSpawnCard>(locations[0]).WaitForCompletion(); if (!loaded) break; nativeCards.Add(loaded); break; }
            nativeLoaded = true;
        }
        // Maps each body prefab to the identifier of its content pack; if a prefab appears in
        // several packs, the last one wins.
        var packs = new Dictionary<GameObject, string>();
        foreach (var pack in ContentManager.allLoadedContentPacks) foreach (var prefab in pack.bodyPrefabs) if (prefab) packs[prefab] = pack.identifier;
        // The set removes cards that appear both natively and in a director deck.
        var cards = new HashSet<CharacterSpawnCard>(nativeCards);
        // Takes cards from every loaded category selection whose own name and whose card's name
        // pass ExternalSource. Null category or card arrays are skipped.
        foreach (var deck in Resources.FindObjectsOfTypeAll<DirectorCardCategorySelection>()) if (deck && GauntletCatalogueRules.ExternalSource(deck.name) && deck.categories != null) foreach (var category in deck.categories) foreach (var directorCard in category.cards ?? Array.Empty<DirectorCard>()) if (directorCard?.GetSpawnCard() is CharacterSpawnCard card && card && GauntletCatalogueRules.ExternalSource(card.name)) cards.Add(card);
        // Ordinal sorted set: the log order stays stable and duplicate reasons collapse into one
        // row.
        var excluded = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var card in cards)
        {
            if (!card || !GauntletCatalogueRules.ExternalSource(card.name) || !card.prefab || !Available(card.prefab, owner.Run)) continue;
            var master = card.prefab.GetComponent<CharacterMaster>();
            var body = master ? master.bodyPrefab : null;
            var bodyInfo = body ? body.GetComponent<CharacterBody>() : null;
            if (!bodyInfo || !Available(body, owner.Run)) continue;
            var death = body.GetComponent<CharacterDeathBehavior>();
            // The policy sees the card and body names, plus the initial and main state type names
            // of every state machine and the death state; any non-null reason excludes the card.
            string bossRisk = GauntletBossPolicy.Reason(card.name, body.name, body.GetComponents<EntityStateMachine>().SelectMany(machine => new[] { machine.initialStateType.typeName, machine.mainStateType.typeName }).Concat(new[] { death ? death.deathState.typeName : null }));
            // Only bodies from packs whose identifier starts with "RoR2." are checked for release,
            // using the name token and its localized text.
            if (bossRisk == null && packs.TryGetValue(body, out string sourceIdentifier) && sourceIdentifier.StartsWith("RoR2.", StringComparison.Ordinal) && !GauntletBossPolicy.Released(bodyInfo.baseNameToken, Language.GetString(bodyInfo.baseNameToken))) bossRisk = "unreleased (no display name)";
            if (bossRisk != null) { excluded.Add(card.name + ": " + bossRisk); continue; }
            string identity = (card.name + " " + body.name).ToLowerInvariant();
            // Name-substring and survivor-body rejections are dropped silently; they do not appear
            // in the excluded log.
            if (new[] { "ally", "friendly", "drone", "turret", "dummy", "invades", "infestor", "parasite", "healingcore", "shopkeeper", "throne", "phantom", "glass" }.Any(identity.Contains) || SurvivorCatalog.FindSurvivorDefFromBody(body)) continue;
            var requirement = body.GetComponent<ExpansionRequirementComponent>();
            // Theme comes from the required expansion's display name, else the pack identifier,
            // else "Base game".
            string theme = requirement && requirement.requiredExpansion ? Language.GetString(requirement.requiredExpansion.nameToken) : packs.TryGetValue(body, out var pack) ? pack : "Base game";
            // && binds tighter than ||: every "brotherhurt" goes, and a void raid crab stays only
            // if it is phase 3. For example, "minivoidraidcrabphase3" passes and
            // "voidraidcrabphase1" is skipped.
            if (identity.Contains("brotherhurt") || identity.Contains("voidraidcrab") && !identity.Contains("phase3")) continue;
            // Each entry lands in at most one list. Cards that are neither great, boss-eligible
            // champions, nor costed non-champions with DeathRewards are discarded unlogged.
            var entry = NewEntry(card, bodyInfo, theme);
            if (identity.Contains("brother") || identity.Contains("scavlunar") || identity.Contains("minivoidraidcrabphase3"))
            {
                // The clone, not the shared card, gets Human hull and no required node flags, so
                // these large bosses can use any arena node; the entry then points at the clone.
                CharacterSpawnCard adapter = UnityEngine.Object.Instantiate(card); adapter.name = "BazaarGauntlet_" + card.name; adapter.hullSize = HullClassification.Human; adapter.requiredFlags = RoR2.Navigation.NodeFlags.None; adapters.Add(adapter);
                entry.Card = adapter; great.Add(entry);
            }
            else if (bodyInfo.isChampion && !card.forbiddenAsBoss) bosses.Add(entry);
            else if (!bodyInfo.isChampion && card.directorCreditCost > 0 && body.GetComponent<DeathRewards>()) ordinary.Add(entry);
        }
        // Ordinary and boss pools are mandatory. An empty great pool is allowed, because Boss then
        // uses ordinary bosses.
        if (ordinary.Count == 0 || bosses.Count == 0) throw new InvalidOperationException("No enabled ordinary enemy/boss spawn cards were found.");
        foreach (string row in excluded) GauntletPlugin.Log.LogInfo("Excluded from arena pools - " + row);
        GauntletPlugin.Log.LogInfo($"Arena pools: {ordinary.Count} enemies, {bosses.Count} ordinary bosses, {great.Count} major-boss arena adapters; {excluded.Count} scripted/unreleased cards excluded.");
    }

    /// <summary>
    /// Names and stats are copied at Prepare time. Alive checks that the Unity card, its prefab and
    /// the body still exist.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>
        /// Species is the body prefab's instance id, so different cards sharing one body group
        /// together.
        /// </summary>
        internal CharacterSpawnCard Card; internal CharacterBody Body; internal string Theme, CardName, BodyName, BodyToken; internal int Species, Cost;
        internal float Health, Damage;
        internal bool Alive => Card && Card.prefab && Body;
    }
    private static int Tier(Entry entry) => GauntletBalance.GreatTier(entry.CardName + " " + entry.BodyName);
    /// <summary>
    /// Cost here is a derived boss cost from director credits and base health, separate from the
    /// card's directorCreditCost that HordeDeck uses.
    /// </summary>
    private static Entry NewEntry(CharacterSpawnCard card, CharacterBody body, string theme) => new Entry { Card = card, Body = body, Theme = theme, CardName = card.name, BodyName = body.name, BodyToken = body.baseNameToken, Species = body.gameObject.GetInstanceID(), Cost = GauntletBalance.BossCost(card.directorCreditCost, body.baseMaxHealth), Health = body.baseMaxHealth, Damage = body.baseDamage };

    internal static DirectorCardCategorySelection HordeDeck(GauntletController owner)
    {
        int round = owner.Flow.Round, cycle = owner.Flow.Cycle;
        // int.MaxValue means no ceiling and is logged as "open".
        int costLimit = GauntletBalance.HordeCostCeiling(round, cycle);
        var live = ordinary.Where(entry => entry.Alive).ToArray();
        // Keeps one card per species under the ceiling: the cheapest, with ties broken by ordinal
        // card name. The result is sorted by body name, so the same RNG state always yields the
        // same deck.
        if (live.Length == 0) throw new InvalidOperationException("No live horde cards remain; the catalogue must be refreshed."); var affordable = live.Where(entry => entry.Card.directorCreditCost <= costLimit).GroupBy(entry => entry.Species).Select(group => group.OrderBy(entry => entry.Card.directorCreditCost).ThenBy(entry => entry.CardName, StringComparer.Ordinal).First()).OrderBy(entry => entry.BodyName, StringComparer.Ordinal).ToArray();
        // If nothing fits, the four cheapest live cards are used, and two of them may share a
        // species.
        if (affordable.Length == 0) affordable = live.OrderBy(entry => entry.Card.directorCreditCost).Take(4).ToArray();
        string[] themes = affordable.Select(entry => entry.Theme).Distinct().OrderBy(name => name, StringComparer.Ordinal).ToArray();
        // The theme is drawn uniformly among distinct themes, however many species each has.
        string theme = themes[owner.ArenaRng.RangeInt(0, themes.Length)];
        owner.ThemeName = theme + " · mixed assault";
        // Opening protection is gameplay rather than selection flavor: the first ordinary cards
        // never field elite waves.
        bool opening = owner.Flow.Cycle == 1 && owner.Flow.Round <= 2;
        var deck = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
        deck.name = "BazaarGauntlet_" + theme;
        // A single category holds every affordable species. Off-theme species stay in it, and
        // SpeciesWeight is told whether each one matches the chosen theme.
        deck.categories = new[] { new DirectorCardCategorySelection.Category { name = "Arena horde", selectionWeight = 1, cards = affordable.Select(entry => HordeCard(entry, opening, GauntletBalance.SpeciesWeight(entry.Card.directorCreditCost, round, cycle, entry.Theme == theme))).ToArray() } };
        GauntletPlugin.Log.LogInfo($"Horde roster: {affordable.Length} distinct bodies, theme {theme}; cost ceiling {(costLimit == int.MaxValue ? "open" : costLimit.ToString())}. " + string.Join(", ", affordable.Select(entry => Language.GetString(entry.BodyToken))));
        // Tracked so the next Prepare destroys it.
        decks.Add(deck);
        return deck;
    }

    private static DirectorCard HordeCard(Entry entry, bool opening, int weight)
    {
        CharacterSpawnCard card = entry.Card;
        // The elite ban goes on a fresh clone per call, leaving the shared card untouched; the
        // clone joins adapters for later destruction.
        if (opening) { card = UnityEngine.Object.Instantiate(card); card.name = "BazaarGauntletOpening_" + entry.CardName; card.noElites = true; adapters.Add(card); }
        return new DirectorCard { spawnCard = card, selectionWeight = weight, minimumStageCompletions = 0, preventOverhead = true, spawnDistance = DirectorCore.MonsterSpawnDistance.Standard };
    }
    internal static CharacterSpawnCard Boss(GauntletController owner, bool fallback = false, CharacterSpawnCard previous = null)
    {
        int round = owner.Flow.Round, cycle = owner.Flow.Cycle;
        // Great bosses are used for non-ordinary boss rounds unless the caller asks for fallback
        // or no adapters exist.
        bool greatTier = owner.Flow.BossKind != GauntletBossKind.Ordinary && !fallback && great.Count > 0;
        var source = greatTier ? great : bosses;
        var live = source.Where(entry => entry.Alive).ToArray();
        if (live.Length == 0) throw new InvalidOperationException("No live enabled boss cards remain.");
        Entry[] affordable;
        if (greatTier)
        {
            GauntletBalance.GreatTierRange(round, cycle, out int low, out int high);
            // The tier range is inclusive. If nothing fits, every live entry tied for the nearest
            // tier to high is kept; with high 3, tiers 1 and 5 are both at distance 2 and both
            // stay.
            affordable = live.Where(entry => Tier(entry) >= low && Tier(entry) <= high).ToArray();
            if (affordable.Length == 0) affordable = live.GroupBy(entry => Math.Abs(Tier(entry) - high)).OrderBy(group => group.Key).First().ToArray();
        }
        else
        {
            int maximum = GauntletBalance.BossCostCeiling(round, cycle);
            int floor = GauntletBalance.BossCostFloor(round, cycle);
            // The opening check maps the round through GauntletPlan.OriginalRound, and only then
            // does OpeningBoss screen health and damage.
            bool opening = cycle == 1 && GauntletPlan.OriginalRound(round) <= 2;
            affordable = live.Where(entry => entry.Cost <= maximum && entry.Cost >= floor && (!opening || GauntletBalance.OpeningBoss(entry.Health, entry.Damage))).ToArray();
            // Fallback takes the three entries whose cost is nearest to the ceiling capped at
            // 4000, lower health first on ties. With an uncapped ceiling, the target is 4000.
            if (affordable.Length == 0) affordable = live.OrderBy(entry => Math.Abs((long)entry.Cost - Math.Min(maximum, 4000))).ThenBy(entry => entry.Health).Take(3).ToArray();
        }
        // A relapse or retry must not offer the body that the player just failed to clear, unless
        // it is the only candidate left.
        if (previous && previous.prefab)
        {
            var previousMaster = previous.prefab.GetComponent<CharacterMaster>();
            var previousPrefab = previousMaster ? previousMaster.bodyPrefab : null;
            var previousBody = previousPrefab ? previousPrefab.GetComponent<CharacterBody>() : null;
            // The previous species is removed only when at least one other species would remain.
            if (previousBody && affordable.Any(candidate => candidate.Species != previousBody.gameObject.GetInstanceID()))
                affordable = affordable.Where(candidate => candidate.Species != previousBody.gameObject.GetInstanceID()).ToArray();
        }
        // Species are sorted by body name, then one is drawn uniformly and then one of its
        // variants, so a species with many cards is not favored.
        var species = affordable.GroupBy(entry => entry.Species).OrderBy(group => group.First().BodyName, StringComparer.Ordinal).ToArray();
        Entry[] variants = species[owner.ArenaRng.RangeInt(0, species.Length)].OrderBy(entry => entry.CardName, StringComparer.Ordinal).ToArray();
        Entry selected = variants[owner.ArenaRng.RangeInt(0, variants.Length)];
        // The returned card may be an adapter clone, which stays valid only until the next
        // Prepare.
        owner.ThemeName = Language.GetString(selected.BodyToken); return selected.Card;
    }
}
