// Stand-in for the game's stages (the game is not available here): scene definitions and collections, the scene's
// info (node graphs), the scene director that populates a stage on the server (the run's pre-population, player
// spawn points, interactables and monsters bought with credits), the stage object that respawns the players, the
// exit that takes the run to another stage, spawn points, map zones and the physics layer table.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.Navigation;
using UnityEngine;
using RoR2.ExpansionManagement;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, TimedIntermission, UntimedStage }
    public enum SceneIndex { Invalid = -1 }

    public partial class SceneDef : ScriptableObject
    {
        public string cachedName = "", nameToken = "", subtitleToken = "";
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder;
        public bool isOfflineScene, shouldIncludeInLogbook = true;
        public SceneCollection destinationsGroup;
        public ExpansionDef requiredExpansion;
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public string baseSceneName => cachedName;
    }

    public static partial class SceneCatalog
    {
        static readonly List<SceneDef> defs = new();
        public static IEnumerable<SceneDef> allSceneDefs => defs;
        public static int sceneDefCount => defs.Count;
        public static SceneDef mostRecentSceneDef { get; internal set; }
        public static event Action<SceneDef> onMostRecentSceneDefChanged;
        internal static void SetMostRecent(SceneDef def) { mostRecentSceneDef = def; onMostRecentSceneDefChanged?.Invoke(def); }
        // Stand-in only: the content bootstrap registers the scenes here.
        public static SceneDef Register(SceneDef def) { if (!defs.Contains(def)) { def.sceneDefIndex = (SceneIndex)defs.Count; defs.Add(def); } return def; }
        public static SceneDef FindSceneDef(string name) => defs.FirstOrDefault(d => d && d.cachedName == name);
        public static SceneDef GetSceneDef(SceneIndex sceneIndex) => sceneIndex >= 0 && (int)sceneIndex < defs.Count ? defs[(int)sceneIndex] : null;
        public static SceneIndex FindSceneIndex(string sceneName) => FindSceneDef(sceneName)?.sceneDefIndex ?? SceneIndex.Invalid;
    }

    public partial class SceneCollection : ScriptableObject
    {
        [Serializable] public partial struct SceneEntry { public SceneDef sceneDef; public float weight; }
        public SceneEntry[] _sceneEntries = Array.Empty<SceneEntry>();
        public SceneEntry[] sceneEntries => _sceneEntries;
        public void SetSceneEntries(IEnumerable<SceneEntry> entries) => _sceneEntries = entries.ToArray();
        public void AddToWeightedSelection(WeightedSelection<SceneDef> dest, Func<SceneDef, bool> canAdd = null)
        {
            foreach (var e in _sceneEntries ?? Array.Empty<SceneEntry>()) if (e.sceneDef && e.weight > 0 && (canAdd == null || canAdd(e.sceneDef))) dest.AddChoice(e.sceneDef, e.weight);
        }
    }

    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        public NodeGraph groundNodes, airNodes, railNodes;
        public bool countsAsStage => sceneDef && sceneDef.sceneType == SceneType.Stage;
        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType nodeGraphType) => nodeGraphType switch { MapNodeGroup.GraphType.Ground => groundNodes, MapNodeGroup.GraphType.Air => airNodes, MapNodeGroup.GraphType.Rail => railNodes, _ => null };
        public void OnEnable() => On.RoR2.SceneInfo.Call_OnEnable(self => { instance = self; if (self.sceneDef) SceneCatalog.SetMostRecent(self.sceneDef); }, this);
        public void OnDisable() => On.RoR2.SceneInfo.Call_OnDisable(self => { if (instance == self) instance = null; }, this);
    }

    public partial class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }
        public DirectorCardCategorySelection monsterCategories, interactableCategories;
        public int sceneDirectorInteractibleCredits = 200, sceneDirectorMonsterCredits = 20;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
    }

    // The server's population of a freshly built stage (called by the stage loader in this order).
    public partial class SceneDirector : MonoBehaviour
    {
        public delegate void GenerateSpawnPointsDelegate(SceneDirector sceneDirector, ref Action generationMethod);
        public static event Action<SceneDirector> onPrePopulateSceneServer, onPostPopulateSceneServer, onPrePopulateMonstersSceneServer;
        public static event GenerateSpawnPointsDelegate onPreGeneratePlayerSpawnPointsServer;
        public int interactableCredit, monsterCredit;
        public SpawnCard teleporterSpawnCard;
        public GameObject teleporterInstance;
        public float expRewardCoefficient = .2f;
        public Xoroshiro128Plus rng;

        public void PopulateSceneServer()
        {
            if (!NetworkServer.active) return;
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0UL);
            var stage = ClassicStageInfo.instance;
            // Both credits are copied from the stage info unscaled, whereas the game multiplies
            // the interactable credit by a factor of the participating player count and the
            // monster credit by the run's difficulty coefficient.
            if (stage) { interactableCredit = stage.sceneDirectorInteractibleCredits; monsterCredit = stage.sceneDirectorMonsterCredits; }
            Run.instance?.OnPrePopulateSceneServer(this);
            onPrePopulateSceneServer?.Invoke(this);
            if (teleporterSpawnCard && DirectorCore.instance)
                teleporterInstance = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(teleporterSpawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, rng));
            Action generate = DefaultPlayerSpawnPointGenerator;
            onPreGeneratePlayerSpawnPointsServer?.Invoke(this, ref generate);
            generate?.Invoke();
            if (stage && DirectorCore.instance)
            {
                interactableCredit = Spend(stage.interactableCategories, interactableCredit, null);
                onPrePopulateMonstersSceneServer?.Invoke(this);
                monsterCredit = Spend(stage.monsterCategories, monsterCredit, TeamIndex.Monster);
            }
            onPostPopulateSceneServer?.Invoke(this);
        }
        int Spend(DirectorCardCategorySelection deck, int credit, TeamIndex? team)
        {
            var cards = deck ? deck.GenerateDirectorCardWeightedSelection() : null;
            for (int tries = 0; cards != null && cards.Count > 0 && credit > 0 && tries < 100; tries++)
            {
                var card = cards.Evaluate(rng.nextNormalizedFloat);
                if (card.cost <= 0 || card.cost > credit) continue;
                var request = new DirectorSpawnRequest(card.spawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, rng) { teamIndexOverride = team };
                if (DirectorCore.instance.TrySpawnObject(request)) credit -= card.cost;
            }
            return credit;
        }
        // Without spawn points in the scene, four are made at ground nodes near the teleporter (or anywhere).
        void DefaultPlayerSpawnPointGenerator()
        {
            if (SpawnPoint.readOnlyInstancesList.Count > 0) return;
            var graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground) : null;
            var center = teleporterInstance ? teleporterInstance.transform.position : Vector3.zero;
            var nodes = graph ? graph.FindNodesInRangeWithFlagConditions(center, 0f, teleporterInstance ? 50f : float.PositiveInfinity, HullMask.Human, NodeFlags.None, NodeFlags.NoCharacterSpawn, false) : new List<NodeGraph.NodeIndex>();
            for (int i = 0; i < 4; i++)
            {
                var at = center + new Vector3(i * 2f, 0f, 0f);
                if (nodes.Count > 0) graph.GetNodePosition(nodes[rng.RangeInt(0, nodes.Count)], out at);
                SpawnPoint.AddSpawnPoint(at, Quaternion.identity);
            }
        }
    }

    public partial class SpawnPoint : MonoBehaviour
    {
        static readonly List<SpawnPoint> instances = new();
        public static readonly ReadOnlyCollection<SpawnPoint> readOnlyInstancesList = instances.AsReadOnly();
        public bool consumed;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        public static void AddSpawnPoint(Vector3 position, Quaternion rotation)
        {
            var go = new GameObject("SpawnPoint");
            go.transform.SetPositionAndRotation(position, rotation);
            go.AddComponent<SpawnPoint>();
        }
        public static SpawnPoint ConsumeSpawnPoint()
        {
            var free = instances.FirstOrDefault(p => p && !p.consumed);
            if (!free) { foreach (var p in instances) if (p) p.consumed = false; free = instances.FirstOrDefault(p => p); }
            if (free) free.consumed = true;
            return free;
        }
    }

    // The server's stage: entered after population; respawns every connected player at a spawn point.
    public partial class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal, onServerStageBegin, onServerStageComplete;
        public SceneDef sceneDef;
        public Run.FixedTimeStamp entryTime;
        public bool completed;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        internal void BeginServer()
        {
            entryTime = Run.FixedTimeStamp.now;
            foreach (var player in PlayerCharacterMasterController.instances.ToArray()) if (player && player.master && player.isConnected) RespawnCharacter(player.master);
            onServerStageBegin?.Invoke(this);
            onStageStartGlobal?.Invoke(this);
        }
        public void RespawnCharacter(CharacterMaster characterMaster)
        {
            if (!characterMaster) return;
            var point = SpawnPoint.ConsumeSpawnPoint();
            characterMaster.Respawn(point ? point.transform.position : Vector3.zero, point ? point.transform.rotation : Quaternion.identity);
        }
        public void CompleteServer() { if (completed) return; completed = true; onServerStageComplete?.Invoke(this); }
    }

    // A stage exit: Begin starts it; extraction (money into experience) unless money is kept, teleport out, then the run
    // advances to the destination (or the run's next stage).
    public partial class SceneExitController : MonoBehaviour
    {
        public enum ExitState { Idle, ExtractExp, TeleportOut, Finished }
        public static event Action<SceneExitController> onBeginExit, onFinishExit;
        public ExitState exitState;
        public bool useRunNextStageScene, isAlternatePath, doNotIncrementStageNumber;
        public SceneDef destinationScene;
        public float teleportOutDuration = 1f, extractDuration = 1f;
        float stateAge;
        public void Begin() => On.RoR2.SceneExitController.Call_Begin(BeginNative, this);
        static void BeginNative(SceneExitController self)
        {
            if (!NetworkServer.active || self.exitState != ExitState.Idle) return;
            onBeginExit?.Invoke(self);
            self.SetState(Run.instance && Run.instance.ruleBook.keepMoneyBetweenStages ? ExitState.TeleportOut : ExitState.ExtractExp);
        }
        public void SetState(ExitState newState) => On.RoR2.SceneExitController.Call_SetState(SetStateNative, this, newState);
        static void SetStateNative(SceneExitController self, ExitState state)
        {
            if (state == self.exitState) return;
            self.exitState = state; self.stateAge = 0;
            if (!NetworkServer.active) return;
            if (state == ExitState.ExtractExp && TeamManager.instance)
                foreach (var p in PlayerCharacterMasterController.instances) if (p && p.master && p.master.money > 0)
                    { TeamManager.instance.GiveTeamExperience(p.master.teamIndex, p.master.money); p.master.money = 0; }
            if (state == ExitState.Finished)
            {
                var run = Run.instance; if (!run) return;
                var destination = self.useRunNextStageScene || !self.destinationScene ? run.nextStageScene : self.destinationScene;
                Stage.instance?.CompleteServer();
                if (!self.doNotIncrementStageNumber) run.NetworkstageClearCount = run.stageClearCount + 1;
                onFinishExit?.Invoke(self);
                if (!run.ruleBook.keepMoneyBetweenStages) foreach (var p in PlayerCharacterMasterController.instances) if (p && p.master) p.master.money = 0;
                run.AdvanceStage(destination);
            }
        }
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            stateAge += Time.fixedDeltaTime;
            if (exitState == ExitState.ExtractExp && stateAge >= extractDuration) SetState(ExitState.TeleportOut);
            else if (exitState == ExitState.TeleportOut && stateAge >= teleportOutDuration) SetState(ExitState.Finished);
        }
        public void OnInteractionBegin(Interactor activator) => Begin();
    }

    public partial class BazaarController : MonoBehaviour
    {
        public static BazaarController instance { get; private set; }
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        // The seers offer the run's possible next stages.
        public void Start() => On.RoR2.BazaarController.Call_Start(self =>
        {
            var stages = SceneCatalog.allSceneDefs.Where(s => s.sceneType == SceneType.Stage && Run.instance && Run.instance.CanPickStage(s)).ToArray();
            var seers = FindObjectsOfType<SeerStationController>();
            for (int i = 0; i < seers.Length && stages.Length > 0; i++) seers[i].SetTargetScene(stages[i % stages.Length]);
        }, this);
    }

    public partial class SeerStationController : MonoBehaviour, IPurchaseListener
    {
        public SceneDef targetScene;
        public void SetTargetScene(SceneDef sceneDef) => targetScene = sceneDef;
        public void OnPurchased(Interactor activator) { if (Run.instance && targetScene) Run.instance.nextStageScene = targetScene; }
    }

    public partial class MapZone : MonoBehaviour
    {
        public enum ZoneType { OutOfBounds, KickOutPlayers }
        public enum TriggerType { TriggerExit, TriggerEnter }
        public ZoneType zoneType;
        public TriggerType triggerType;
        public Transform explicitDestination;
        public bool useExactExplicitPositionAndRotation;
    }

    public partial struct LayerIndex
    {
        public readonly int intVal;
        LayerIndex(int value) { intVal = value; }
        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;
        /// <summary>
        /// This mask is only the layer's own bit, whereas the game builds it from the physics
        /// settings for which layers collide with this one. The layer numbers below are also fixed
        /// here, whereas the game looks each one up by its layer name.
        /// </summary>
        public LayerMask collisionMask => mask;
        public static readonly LayerIndex defaultLayer = new(0), transparentFX = new(1), ignoreRaycast = new(2), water = new(4), ui = new(5), world = new(11),
            entityPrecise = new(12), debris = new(13), projectile = new(14), noCollision = new(15), pickups = new(16), collideWithCharacterHullOnly = new(17),
            triggerZone = new(18), fakeActor = new(20), playerBody = new(21), enemyBody = new(22), ragdoll = new(23);
        public static partial class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask, characterBodiesOrDefault = defaultLayer.mask | playerBody.mask | enemyBody.mask,
                allCharacterCollisions = playerBody.mask | enemyBody.mask | fakeActor.mask, interactable = pickups.mask;
        }
    }
}
