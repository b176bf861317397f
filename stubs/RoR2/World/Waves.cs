// Stand-in for the game's wave-survival mode (the game is not available here): the run that places a safe ward on
// each stage, starts a wave when the ward is activated (a wave prefab with its combat director and combat squad),
// gets the wave's "all enemies defeated" report, drops its rewards, moves the ward and starts the next wave; the
// ward (a state machine: awaiting activation, active, travelling) and the damaging fog outside it.
using System;
using System.Linq;
using EntityStates;
using EntityStates.InfiniteTowerSafeWard;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class InfiniteTowerWaveCategory : ScriptableObject
    {
        [Serializable] public partial struct WeightedWave { public GameObject wavePrefab; public float weight; }
        public WeightedWave[] wavePrefabs = Array.Empty<WeightedWave>();
        public int availabilityPeriod = 1, minWaveIndex;
        public bool IsAvailable(int waveIndex) => waveIndex >= minWaveIndex && (availabilityPeriod <= 1 || waveIndex % availabilityPeriod == 0) && wavePrefabs.Any(w => w.wavePrefab && w.weight > 0);
    }

    public partial class InfiniteTowerRun : Run
    {
        public InteractableSpawnCard initialSafeWardCard, safeWardCard;
        public InfiniteTowerSafeWardController safeWardController;
        public GameObject fogDamagePrefab;
        public FogDamageController fogDamageController;
        public GameObject defaultWavePrefab, defaultWaveEnemyIndicatorPrefab;
        public InfiniteTowerWaveCategory[] waveCategories = Array.Empty<InfiniteTowerWaveCategory>();
        public int stageTransitionPeriod = 5, interactableCredits = 200, enemyItemPeriod = 5, waveIndex;
        public float spawnMaxRadius = 60f, waveDelay = 5f;
        public ItemDef[] blacklistedItems = Array.Empty<ItemDef>();
        public ItemTag[] blacklistedTags = Array.Empty<ItemTag>();
        public Inventory enemyInventory;
        public GameObject waveInstance;
        public InfiniteTowerWaveController waveController { get; private set; }
        public int Network_waveIndex { get => waveIndex; set => waveIndex = value; }
        float nextWaveAt = float.PositiveInfinity;

        public override void Start() => On.RoR2.InfiniteTowerRun.Call_Start(self => self.StartNative(), this);
        protected override void Awake()
        {
            base.Awake();
            var holder = new GameObject("InfiniteTowerEnemyInventory"); DontDestroyOnLoad(holder);
            enemyInventory = holder.AddComponent<Inventory>();
        }
        protected override void OnDestroy() => On.RoR2.InfiniteTowerRun.Call_OnDestroy(self => { self.PerformStageCleanUp(); if (self.enemyInventory) Destroy(self.enemyInventory.gameObject); self.BaseOnDestroy(); }, this);

        public override bool ShouldUpdateRunStopwatch() => On.RoR2.InfiniteTowerRun.Call_ShouldUpdateRunStopwatch(self => self.BaseShouldUpdateRunStopwatch() && self.waveController && !self.waveController.isFinished, this);
        public override void RecalculateDifficultyCoefficentInternal() => On.RoR2.InfiniteTowerRun.Call_RecalculateDifficultyCoefficentInternal(self => self.ApplyDifficulty(self.GetEffectiveRunStopwatch() + 30f * self.waveIndex), this);

        // Each stage: a ward at a random spot (the card's rule), and the fog outside it.
        public override void OnPrePopulateSceneServer(SceneDirector sceneDirector) => On.RoR2.InfiniteTowerRun.Call_OnPrePopulateSceneServer(OnPrePopulateSceneServerNative, this, sceneDirector);
        static void OnPrePopulateSceneServerNative(InfiniteTowerRun self, SceneDirector director)
        {
            director.teleporterSpawnCard = null;
            director.interactableCredit = self.interactableCredits;
            if (SceneInfo.instance && SceneInfo.instance.sceneDef && SceneInfo.instance.sceneDef.sceneType != SceneType.Stage) return;
            var card = self.waveIndex == 0 || !self.safeWardCard ? self.initialSafeWardCard : self.safeWardCard;
            if (card && !self.safeWardController) self.SpawnSafeWard(card, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random });
            if (self.fogDamagePrefab && !self.fogDamageController)
            {
                var fog = Instantiate(self.fogDamagePrefab);
                self.fogDamageController = fog.GetComponent<FogDamageController>();
                NetworkServer.Spawn(fog);
            }
        }
        public void SpawnSafeWard(InteractableSpawnCard spawnCard, DirectorPlacementRule placementRule) => On.RoR2.InfiniteTowerRun.Call_SpawnSafeWard(SpawnSafeWardNative, this, spawnCard, placementRule);
        static void SpawnSafeWardNative(InfiniteTowerRun self, InteractableSpawnCard card, DirectorPlacementRule rule)
        {
            if (!DirectorCore.instance || !card) return;
            var obj = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, rule, self.stageRng));
            if (!obj) return;
            self.safeWardController = obj.GetComponent<InfiniteTowerSafeWardController>();
            if (self.safeWardController) self.safeWardController.onActivated += self.OnSafeWardActivated;
            if (self.fogDamageController) self.fogDamageController.safeZone = self.safeWardController;
        }
        void OnSafeWardActivated(InfiniteTowerSafeWardController ward) { if (NetworkServer.active && !waveController) BeginNextWave(); }

        // A wave: the next index, a wave prefab at the ward, its director aimed at the ward, its report wired to the run.
        public void BeginNextWave() => On.RoR2.InfiniteTowerRun.Call_BeginNextWave(BeginNextWaveNative, this);
        static void BeginNextWaveNative(InfiniteTowerRun self)
        {
            if (!NetworkServer.active) return;
            self.nextWaveAt = float.PositiveInfinity;
            self.CleanUpCurrentWave();
            self.waveIndex++;
            var prefab = self.SelectWavePrefab();
            if (!prefab) return;
            var at = self.safeWardController ? self.safeWardController.transform.position : Vector3.zero;
            self.waveInstance = Instantiate(prefab, at, Quaternion.identity);
            self.waveController = self.waveInstance.GetComponent<InfiniteTowerWaveController>();
            if (self.waveController)
            {
                if (!self.waveController.defaultEnemyIndicatorPrefab) self.waveController.defaultEnemyIndicatorPrefab = self.defaultWaveEnemyIndicatorPrefab;
                self.waveController.Initialize(self.waveIndex, self.enemyInventory, self.safeWardController ? self.safeWardController.gameObject : null);
                self.waveController.onAllEnemiesDefeatedServer += self.OnWaveAllEnemiesDefeatedServer;
            }
            NetworkServer.Spawn(self.waveInstance);
        }
        GameObject SelectWavePrefab()
        {
            var selection = new WeightedSelection<GameObject>();
            foreach (var category in waveCategories ?? Array.Empty<InfiniteTowerWaveCategory>())
                if (category && category.IsAvailable(waveIndex)) { foreach (var w in category.wavePrefabs) if (w.wavePrefab && w.weight > 0) selection.AddChoice(w.wavePrefab, w.weight); break; }
            return selection.Count > 0 ? selection.Evaluate(stageRng.nextNormalizedFloat) : defaultWavePrefab;
        }
        public void OnWaveAllEnemiesDefeatedServer(InfiniteTowerWaveController wc) => On.RoR2.InfiniteTowerRun.Call_OnWaveAllEnemiesDefeatedServer(OnWaveAllEnemiesDefeatedServerNative, this, wc);
        static void OnWaveAllEnemiesDefeatedServerNative(InfiniteTowerRun self, InfiniteTowerWaveController wave)
        {
            if (!wave || wave != self.waveController) return;
            wave.DropRewards();
            if (self.enemyItemPeriod > 0 && self.waveIndex % self.enemyItemPeriod == 0 && self.enemyInventory && self.availableTier1DropList.Count > 0)
                self.enemyInventory.GiveItemPermanent(PickupCatalog.GetPickupDef(self.treasureRng.NextElementUniform(self.availableTier1DropList)).itemIndex);
            self.MoveSafeWard();
            self.nextWaveAt = self.fixedTime + self.waveDelay;
        }
        public void MoveSafeWard() => On.RoR2.InfiniteTowerRun.Call_MoveSafeWard(MoveSafeWardNative, this);
        static void MoveSafeWardNative(InfiniteTowerRun self)
        {
            var ward = self.safeWardController;
            var graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground) : null;
            if (!ward || !graph) return;
            var nodes = graph.FindNodesInRangeWithFlagConditions(ward.transform.position, 0f, self.spawnMaxRadius, HullMask.Human, NodeFlags.None, NodeFlags.NoCharacterSpawn, false);
            if (nodes.Count > 0 && graph.GetNodePosition(nodes[self.stageRng.RangeInt(0, nodes.Count)], out var to)) ward.Travel(to);
        }
        public void CleanUpCurrentWave()
        {
            if (waveController) waveController.onAllEnemiesDefeatedServer -= OnWaveAllEnemiesDefeatedServer;
            if (waveInstance) NetworkServer.Destroy(waveInstance);
            waveInstance = null; waveController = null;
        }
        public void PerformStageCleanUp()
        {
            CleanUpCurrentWave();
            if (safeWardController) NetworkServer.Destroy(safeWardController.gameObject);
            if (fogDamageController) NetworkServer.Destroy(fogDamageController.gameObject);
            safeWardController = null; fogDamageController = null; nextWaveAt = float.PositiveInfinity;
        }
        protected override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedTime >= nextWaveAt && safeWardController && safeWardController.wardStateMachine && safeWardController.wardStateMachine.state is Active) BeginNextWave();
        }
    }

    // One wave: credits flow into its running director over the wave period (credit put into it from elsewhere
    // raises the wave's total); once every credit is spent and the squad is empty, the wave is finished and reports
    // all enemies defeated.
    public partial class InfiniteTowerWaveController : NetworkBehaviour
    {
        public CombatSquad combatSquad;
        public CombatDirector combatDirector;
        public GameObject defaultEnemyIndicatorPrefab, spawnTarget;
        public PickupDropTable rewardDropTable;
        public float baseCredits = 159f, linearCreditsPerWave = 25f, wavePeriodSeconds = 60f, immediateCreditsFraction = .2f;
        public float totalWaveCredits, creditsGranted;
        public int waveIndex;
        public Inventory enemyInventory;
        public bool isFinished { get; private set; }
        public bool isInitialized { get; private set; }
        public event Action<InfiniteTowerWaveController> onAllEnemiesDefeatedServer;
        public float Network_totalWaveCredits { get => totalWaveCredits; set => totalWaveCredits = value; }

        void Awake()
        {
            if (!combatSquad) combatSquad = GetComponent<CombatSquad>() ?? gameObject.AddComponent<CombatSquad>();
            if (!combatDirector) combatDirector = GetComponent<CombatDirector>();
            combatSquad.onMemberAddedServer += RequestIndicatorForMaster;
        }
        public void OnEnable() => On.RoR2.InfiniteTowerWaveController.Call_OnEnable(_ => { }, this);

        public void Initialize(int waveIndex, Inventory enemyInventory, GameObject spawnTarget)
        {
            this.waveIndex = waveIndex; this.enemyInventory = enemyInventory; this.spawnTarget = spawnTarget;
            float coefficient = Run.instance ? Run.instance.difficultyCoefficient : 1f;
            totalWaveCredits = Math.Max(1f, (baseCredits + linearCreditsPerWave * (waveIndex - 1)) * coefficient);
            if (combatDirector)
            {
                combatDirector.combatSquad = combatSquad;
                combatDirector.currentSpawnTarget = spawnTarget;
                Grant(totalWaveCredits * immediateCreditsFraction);
                combatDirector.enabled = NetworkServer.active;
            }
            isInitialized = true;
        }
        void Grant(float amount) { amount = Math.Min(amount, totalWaveCredits - creditsGranted); if (amount <= 0 || !combatDirector) return; creditsGranted += amount; combatDirector.monsterCredit += amount; }
        void FixedUpdate()
        {
            if (!NetworkServer.active || !isInitialized || isFinished) return;
            if (combatDirector && combatDirector.enabled)
            {
                Grant(totalWaveCredits / Math.Max(1f, wavePeriodSeconds) * Time.fixedDeltaTime);
                totalWaveCredits = Math.Max(totalWaveCredits, combatDirector.totalCreditsSpent + combatDirector.monsterCredit);
            }
            if (combatDirector && combatDirector.totalCreditsSpent >= totalWaveCredits && combatSquad.memberCount == 0)
            {
                isFinished = true;
                combatDirector.enabled = false;
                onAllEnemiesDefeatedServer?.Invoke(this);
            }
        }
        public int GetSquadCount() => combatSquad ? combatSquad.memberCount : 0;
        public float GetNormalizedProgress() => totalWaveCredits <= 0 ? 1f : Mathf.Clamp01((combatDirector ? combatDirector.totalCreditsSpent : 0f) / totalWaveCredits);
        public bool HasFullProgress() => GetNormalizedProgress() >= 1f;
        public void RequestIndicatorForMaster(CharacterMaster master) => On.RoR2.InfiniteTowerWaveController.Call_RequestIndicatorForMaster(RequestIndicatorForMasterNative, this, master);
        static void RequestIndicatorForMasterNative(InfiniteTowerWaveController self, CharacterMaster master)
        {
            var body = master ? master.GetBody() : null;
            if (body && body.teamComponent && self.defaultEnemyIndicatorPrefab) body.teamComponent.RequestDefaultIndicator(self.defaultEnemyIndicatorPrefab);
        }
        // One reward per participating player, dropped at the wave's spot.
        public void DropRewards() => On.RoR2.InfiniteTowerWaveController.Call_DropRewards(DropRewardsNative, this);
        static void DropRewardsNative(InfiniteTowerWaveController self)
        {
            if (!NetworkServer.active || !self.rewardDropTable || !Run.instance) return;
            int players = Math.Max(1, Run.instance.participatingPlayerCount);
            for (int i = 0; i < players; i++)
            {
                var pickup = self.rewardDropTable.GeneratePickup(Run.instance.treasureRng);
                float angle = 360f / players * i;
                if (pickup.isValid) PickupDropletController.CreatePickupDroplet(pickup, self.transform.position + Vector3.up * 2f, Quaternion.AngleAxis(angle, Vector3.up) * new Vector3(0f, 15f, 5f), false);
            }
        }
    }

    public partial class InfiniteTowerSafeWardController : NetworkBehaviour, IPurchaseListener
    {
        public EntityStateMachine wardStateMachine;
        public float radius = 50f;
        public event Action<InfiniteTowerSafeWardController> onActivated;
        public bool isAwaitingInteraction => wardStateMachine && wardStateMachine.state is AwaitingActivation;
        void Awake()
        {
            if (!wardStateMachine) wardStateMachine = GetComponent<EntityStateMachine>() ?? gameObject.AddComponent<EntityStateMachine>();
            if (!(wardStateMachine.state is BaseSafeWardState)) wardStateMachine.SetState(new AwaitingActivation());
        }
        // The player's activation (the ward's purchase): the ward turns active and the run starts its first wave.
        public void Activate() => On.RoR2.InfiniteTowerSafeWardController.Call_Activate(ActivateNative, this);
        static void ActivateNative(InfiniteTowerSafeWardController self)
        {
            if (!NetworkServer.active || !self.isAwaitingInteraction) return;
            self.wardStateMachine.SetState(new Active());
            self.onActivated?.Invoke(self);
        }
        public void Travel(Vector3 destination) { if (wardStateMachine) wardStateMachine.SetState(new Travelling { destination = destination }); }
        public void OnPurchased(Interactor activator) => Activate();
    }

    // Bodies of the player team outside the safe zone lose a share of their health every second.
    public partial class FogDamageController : NetworkBehaviour
    {
        public InfiniteTowerSafeWardController safeZone;
        public float healthFractionPerSecond = .05f, tickPeriodSeconds = 1f;
        public TeamIndex dangerTeam = TeamIndex.Player;
        bool active = true; float timer;
        public void SetActive(bool newActive) => active = newActive;
        public bool GetActive() => active;
        void FixedUpdate()
        {
            if (!NetworkServer.active || !active || !safeZone) return;
            timer += Time.fixedDeltaTime;
            if (timer < tickPeriodSeconds) return;
            timer -= tickPeriodSeconds;
            float r = safeZone.wardStateMachine && safeZone.wardStateMachine.state is BaseSafeWardState s ? s.radius : safeZone.radius;
            foreach (var member in TeamComponent.GetTeamMembers(dangerTeam).ToArray())
            {
                var body = member ? member.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive || (body.corePosition - safeZone.transform.position).sqrMagnitude <= r * r) continue;
                // In this stub each tick takes the same share of full health, however long the
                // body has stayed outside; in the game's FogDamageController that share also grows
                // the longer a body stays in the fog.
                body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullCombinedHealth * healthFractionPerSecond * tickPeriodSeconds, damageType = DamageType.BypassArmor, position = body.corePosition, procCoefficient = 0 });
            }
        }
    }
}
