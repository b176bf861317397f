// Stand-in for the game's directors (the game is not available here): spawn cards that instantiate masters (with
// their bodies) or interactables, the director core that places a spawn request (direct, around a target on the
// scene's node graph, or at a random node), combat directors that spend monster credit on weighted cards and add
// what they spawn to a combat squad, and the squad that reports its members' defeat and loss.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class SpawnCard : ScriptableObject
    {
        public partial struct SpawnResult { public GameObject spawnedInstance; public DirectorSpawnRequest spawnRequest; public Vector3 position; public Quaternion rotation; public bool success; }
        public GameObject prefab;
        public bool sendOverNetwork = true, occupyPosition;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public NodeFlags requiredFlags, forbiddenFlags;
        public int directorCreditCost;
        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            var result = Spawn(position, rotation, spawnRequest);
            if (result.spawnedInstance && sendOverNetwork && NetworkServer.active) NetworkServer.Spawn(result.spawnedInstance);
            return result;
        }
        protected virtual SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            if (!prefab) return new SpawnResult { spawnRequest = spawnRequest };
            var obj = Instantiate(prefab, position, rotation);
            return new SpawnResult { spawnedInstance = obj, spawnRequest = spawnRequest, position = position, rotation = rotation, success = true };
        }
    }

    public partial class InteractableSpawnCard : SpawnCard { public bool orientToFloor, slightlyRandomizeOrientation, skipSpawnWhenSacrificeArtifactEnabled; public float maxSpawnsPerStage = -1; }

    // A master prefab; its body spawns at once at the placed position, on the request's team.
    public partial class CharacterSpawnCard : SpawnCard
    {
        public bool noElites, forbiddenAsBoss;
        public ItemDef[] itemsToGrant = Array.Empty<ItemDef>();
        protected override SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            if (!prefab || !prefab.GetComponent<CharacterMaster>()) return new SpawnResult { spawnRequest = request };
            var obj = Instantiate(prefab, position, rotation);
            var master = obj.GetComponent<CharacterMaster>();
            if (request != null && request.teamIndexOverride.HasValue) master.teamIndex = request.teamIndexOverride.Value;
            var summoner = request?.summonerBodyObject ? request.summonerBodyObject.GetComponent<CharacterBody>() : null;
            if (summoner && summoner.master) master.minionOwnership.SetOwner(summoner.master);
            foreach (var item in itemsToGrant ?? Array.Empty<ItemDef>()) if (item) master.inventory.GiveItemPermanent(item);
            if (NetworkServer.active) NetworkServer.Spawn(obj);
            master.SpawnBody(position, rotation);
            return new SpawnResult { spawnedInstance = obj, spawnRequest = request, position = position, rotation = rotation, success = true };
        }
    }

    public partial class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, ApproximateSimple, NearestNode, Random, RandomNormalized }
        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public Vector3 position;
        public float minDistance, maxDistance = 20f;
        public bool preventOverhead;
        public Vector3 targetPosition => spawnOnTarget ? spawnOnTarget.position : position;
    }

    public partial class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng) { this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng; }
    }

    public partial class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance { Standard, Close, Far }
        public static DirectorCore instance;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        public static void GetMonsterSpawnDistance(MonsterSpawnDistance input, out float minimumDistance, out float maximumDistance)
        {
            (minimumDistance, maximumDistance) = input switch { MonsterSpawnDistance.Close => (8f, 20f), MonsterSpawnDistance.Far => (70f, 120f), _ => (25f, 40f) };
        }
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest) => On.RoR2.DirectorCore.Call_TrySpawnObject(TrySpawnObjectNative, this, directorSpawnRequest);
        static GameObject TrySpawnObjectNative(DirectorCore self, DirectorSpawnRequest request)
        {
            var card = request?.spawnCard; var rule = request?.placementRule;
            if (!card || rule == null) return null;
            var rng = request.rng ?? new Xoroshiro128Plus(0);
            if (!request.ignoreTeamMemberLimit && card is CharacterSpawnCard && (request.teamIndexOverride ?? TeamIndex.Monster) is var team
                && TeamComponent.GetTeamMembers(team).Count >= (TeamCatalog.GetTeamDef(team)?.softCharacterLimit ?? int.MaxValue)) return null;
            if (!Place(card, rule, rng, out var position)) return null;
            var rotation = Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f);
            var result = card.DoSpawn(position, rotation, request);
            request.onSpawnedServer?.Invoke(result);
            return result.success ? result.spawnedInstance : null;
        }
        // Direct: the rule's point; Approximate: a node of the card's graph between min and max distance of the target;
        // NearestNode: the closest node; Random: any node. Without a graph the point itself (or a ring around it) is used.
        static bool Place(SpawnCard card, DirectorPlacementRule rule, Xoroshiro128Plus rng, out Vector3 position)
        {
            position = rule.targetPosition;
            if (rule.placementMode == DirectorPlacementRule.PlacementMode.Direct) return true;
            var graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(card.nodeGraphType) : null;
            var hull = (HullMask)(1 << (int)card.hullSize);
            if (!graph || graph.GetNodeCount() == 0)
            {
                if (rule.placementMode is DirectorPlacementRule.PlacementMode.Approximate or DirectorPlacementRule.PlacementMode.ApproximateSimple)
                {
                    float angle = rng.RangeFloat(0f, Mathf.PI * 2f), distance = rng.RangeFloat(rule.minDistance, Math.Max(rule.minDistance, rule.maxDistance));
                    position += new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                }
                return true;
            }
            List<NodeGraph.NodeIndex> nodes;
            switch (rule.placementMode)
            {
                case DirectorPlacementRule.PlacementMode.NearestNode:
                    return graph.GetNodePosition(graph.FindClosestNode(position, card.hullSize), out position);
                case DirectorPlacementRule.PlacementMode.Random:
                case DirectorPlacementRule.PlacementMode.RandomNormalized:
                    nodes = graph.FindNodesInRangeWithFlagConditions(position, 0f, float.PositiveInfinity, hull, card.requiredFlags, card.forbiddenFlags, false);
                    break;
                default:
                    nodes = graph.FindNodesInRangeWithFlagConditions(position, rule.minDistance, rule.maxDistance, hull, card.requiredFlags, card.forbiddenFlags, rule.preventOverhead);
                    break;
            }
            if (nodes.Count == 0) return false;
            return graph.GetNodePosition(nodes[rng.RangeInt(0, nodes.Count)], out position);
        }
    }

    public partial class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight = 1, minimumStageCompletions;
        public bool preventOverhead;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;
        public SpawnCard GetSpawnCard() => spawnCard;
        public bool IsAvailable() => spawnCard && (!Run.instance || Run.instance.stageClearCount >= minimumStageCompletions);
    }

    public partial class DirectorCardCategorySelection : ScriptableObject
    {
        [Serializable] public partial struct Category { public string name; public DirectorCard[] cards; public float selectionWeight; }
        public Category[] categories = Array.Empty<Category>();
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            var selection = new WeightedSelection<DirectorCard>();
            foreach (var category in categories ?? Array.Empty<Category>())
            {
                var cards = (category.cards ?? Array.Empty<DirectorCard>()).Where(c => c != null && c.IsAvailable()).ToArray();
                float total = cards.Sum(c => (float)c.selectionWeight);
                if (total > 0) foreach (var c in cards) selection.AddChoice(c, c.selectionWeight / total * category.selectionWeight);
            }
            return selection;
        }
    }

    // Spends monster credit on cards: a card is drawn, spawned around the spawn target while affordable (up to
    // maximumNumberToSpawnBeforeSkipping of it), then another card is drawn.
    public partial class CombatDirector : MonoBehaviour
    {
        [Serializable] public partial class OnSpawnedServer : UnityEvent<GameObject> { }
        public static readonly List<CombatDirector> instancesList = new();
        public float monsterCredit, totalCreditsSpent, creditMultiplier = 1f, expRewardCoefficient = .2f, goldRewardCoefficient = 1f, eliteBias = 1f, spawnDistanceMultiplier = 1f;
        public float minSeriesSpawnInterval = .1f, maxSeriesSpawnInterval = 1f, minRerollSpawnInterval = 2.33f, maxRerollSpawnInterval = 4.33f;
        public DirectorCardCategorySelection monsterCards;
        public DirectorCard currentMonsterCard;
        public EliteDef currentActiveEliteDef;
        public int maximumNumberToSpawnBeforeSkipping = 6, spawnCountInCurrentWave;
        public bool skipSpawnIfTooCheap = true, resetMonsterCardIfFailed = true, targetPlayers = true, shouldSpawnOneWave, fallBackToStageMonsterCards = true, ignoreTeamSizeLimit;
        public GameObject currentSpawnTarget;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public CombatSquad combatSquad;
        public OnSpawnedServer onSpawnedServer = new();
        public Xoroshiro128Plus rng;
        public float monsterSpawnTimer;
        WeightedSelection<DirectorCard> selection; DirectorCardCategorySelection selectionSource;

        void Awake() { onSpawnedServer = new(); rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : (ulong)GetInstanceID()); }
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            monsterSpawnTimer -= Time.fixedDeltaTime;
            if (monsterSpawnTimer > 0) return;
            if (targetPlayers && !currentSpawnTarget)
            {
                var bodies = PlayerCharacterMasterController.instances.Where(p => p && p.master).Select(p => p.master.GetBody()).Where(b => b && b.healthComponent && b.healthComponent.alive).ToArray();
                if (bodies.Length > 0) currentSpawnTarget = bodies[rng.RangeInt(0, bodies.Length)].gameObject;
            }
            monsterSpawnTimer = AttemptSpawnOnTarget(currentSpawnTarget ? currentSpawnTarget.transform : transform)
                ? rng.RangeFloat(minSeriesSpawnInterval, maxSeriesSpawnInterval) : rng.RangeFloat(minRerollSpawnInterval, maxRerollSpawnInterval);
        }

        WeightedSelection<DirectorCard> Selection()
        {
            var source = monsterCards ? monsterCards : fallBackToStageMonsterCards && ClassicStageInfo.instance ? ClassicStageInfo.instance.monsterCategories : null;
            if (source != selectionSource || selection == null) { selectionSource = source; selection = source ? source.GenerateDirectorCardWeightedSelection() : null; }
            return selection;
        }

        public bool AttemptSpawnOnTarget(Transform spawnTarget, DirectorPlacementRule.PlacementMode placementMode = DirectorPlacementRule.PlacementMode.Approximate)
        {
            if (currentMonsterCard == null)
            {
                var cards = Selection();
                if (cards == null || cards.Count == 0) return false;
                PrepareNewMonsterWave(cards.Evaluate(rng.nextNormalizedFloat));
            }
            var card = currentMonsterCard;
            if (card == null || !card.spawnCard) { currentMonsterCard = null; return false; }
            // An elite wave costs the card's cost times the elite's health boost times 1.5 in this
            // stub, whereas the game's director multiplies the card's cost by the cost multiplier
            // of the chosen elite tier.
            float cost = card.cost * (currentActiveEliteDef ? currentActiveEliteDef.healthBoostCoefficient * 1.5f : 1f);
            if (monsterCredit >= cost && Spawn(card.spawnCard, currentActiveEliteDef, spawnTarget, card.spawnDistance, card.preventOverhead, 1f, placementMode))
            {
                monsterCredit -= cost; totalCreditsSpent += cost; spawnCountInCurrentWave++;
                if (spawnCountInCurrentWave >= maximumNumberToSpawnBeforeSkipping) { currentMonsterCard = null; if (shouldSpawnOneWave) enabled = false; }
                return true;
            }
            if (resetMonsterCardIfFailed) currentMonsterCard = null;
            return false;
        }

        // Elites only when the card allows them and the credit covers an elite of this card.
        public void PrepareNewMonsterWave(DirectorCard monsterCard) => On.RoR2.CombatDirector.Call_PrepareNewMonsterWave(PrepareNewMonsterWaveNative, this, monsterCard);
        static void PrepareNewMonsterWaveNative(CombatDirector self, DirectorCard card)
        {
            self.currentMonsterCard = card; self.spawnCountInCurrentWave = 0; self.currentActiveEliteDef = null;
            if (card == null || card.spawnCard is CharacterSpawnCard { noElites: true }) return;
            // This stub draws the elite from two fixed elite definitions and prices it from the
            // elite's health boost, unlike the game's CombatDirector, which chooses an elite tier
            // from its own list of tiers, each with its own set of elite types and cost
            // multiplier, and checks the credit against that tier's cost.
            var elites = new[] { RoR2Content.Elites.Fire, RoR2Content.Elites.Lightning };
            var elite = elites[self.rng.RangeInt(0, elites.Length)];
            if (self.monsterCredit >= card.cost * elite.healthBoostCoefficient * 1.5f * self.eliteBias * 2f) self.currentActiveEliteDef = elite;
        }

        public bool Spawn(SpawnCard spawnCard, EliteDef eliteDef, Transform spawnTarget, DirectorCore.MonsterSpawnDistance spawnDistance, bool preventOverhead, float valueMultiplier = 1f, DirectorPlacementRule.PlacementMode placementMode = DirectorPlacementRule.PlacementMode.Approximate, bool singleScaledBoss = false)
            => On.RoR2.CombatDirector.Call_Spawn(SpawnNative, this, spawnCard, eliteDef, spawnTarget, spawnDistance, preventOverhead, valueMultiplier, placementMode, singleScaledBoss);
        static bool SpawnNative(CombatDirector self, SpawnCard card, EliteDef elite, Transform target, DirectorCore.MonsterSpawnDistance distance, bool overhead, float value, DirectorPlacementRule.PlacementMode mode, bool single)
        {
            if (!DirectorCore.instance || !card) return false;
            DirectorCore.GetMonsterSpawnDistance(distance, out float min, out float max);
            var rule = new DirectorPlacementRule { placementMode = mode, spawnOnTarget = target ? target : self.transform, minDistance = min * self.spawnDistanceMultiplier, maxDistance = max * self.spawnDistanceMultiplier, preventOverhead = overhead };
            var request = new DirectorSpawnRequest(card, rule, self.rng) { ignoreTeamMemberLimit = self.ignoreTeamSizeLimit, teamIndexOverride = self.teamIndex };
            request.onSpawnedServer = result => self.OnCardSpawned(result, elite, value);
            return DirectorCore.instance.TrySpawnObject(request);
        }
        void OnCardSpawned(SpawnCard.SpawnResult result, EliteDef elite, float value)
        {
            if (!result.success || !result.spawnedInstance) return;
            var master = result.spawnedInstance.GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (master && elite)
            {
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, Mathf.RoundToInt((elite.healthBoostCoefficient - 1f) * 10f));
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, Mathf.RoundToInt((elite.damageBoostCoefficient - 1f) * 10f));
                if (body) { body.AddBuff(RoR2Content.Elites.BuffOf(elite)); body.RecalculateStats(); if (body.healthComponent) body.healthComponent.health = body.maxHealth; }
            }
            var rewards = body ? body.GetComponent<DeathRewards>() : null;
            float cost = result.spawnRequest?.spawnCard ? result.spawnRequest.spawnCard.directorCreditCost : 0;
            float coefficient = Run.instance ? Run.instance.compensatedDifficultyCoefficient : 1f;
            if (rewards)
            {
                rewards.expReward = (uint)Math.Max(1f, cost * value * expRewardCoefficient * coefficient);
                rewards.goldReward = (uint)Math.Max(1f, cost * value * expRewardCoefficient * 2f * goldRewardCoefficient * coefficient);
            }
            if (combatSquad && master) combatSquad.AddMember(master);
            onSpawnedServer?.Invoke(result.spawnedInstance);
        }
    }

    // Members are masters; a member's death raises onMemberDefeatedServer and then onMemberLost, a member destroyed
    // without dying raises onMemberLost; the last defeat raises onDefeatedServer.
    public partial class CombatSquad : MonoBehaviour
    {
        static readonly List<CombatSquad> squads = new();
        List<CharacterMaster> membersList = new();
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => membersList.AsReadOnly();
        public int memberCount => membersList.Count;
        public bool defeatedServer;
        public event Action<CharacterMaster> onMemberAddedServer, onMemberLost;
        public event Action<CharacterMaster, DamageReport> onMemberDefeatedServer;
        public event Action onDefeatedServer;
        void Awake() { membersList = new(); squads.Add(this); GlobalEventManager.onCharacterDeathGlobal += OnDeath; }
        void OnDestroy() { squads.Remove(this); GlobalEventManager.onCharacterDeathGlobal -= OnDeath; }
        public bool ContainsMember(CharacterMaster master) => membersList.Contains(master);
        public void AddMember(CharacterMaster memberMaster)
        {
            if (!memberMaster || membersList.Contains(memberMaster)) return;
            membersList.Add(memberMaster); defeatedServer = false;
            onMemberAddedServer?.Invoke(memberMaster);
        }
        public void RemoveMember(CharacterMaster memberMaster) { if (membersList.Remove(memberMaster)) onMemberLost?.Invoke(memberMaster); }
        void OnDeath(DamageReport report)
        {
            var master = report?.victimMaster;
            if (!master || !membersList.Contains(master) || !NetworkServer.active) return;
            onMemberDefeatedServer?.Invoke(master, report);
            RemoveMember(master);
            if (membersList.Count == 0 && !defeatedServer) { defeatedServer = true; onDefeatedServer?.Invoke(); }
        }
        internal static void MasterGone(CharacterMaster master) { foreach (var squad in squads.ToArray()) if (squad) squad.RemoveMember(master); }
    }
}
