// Stand-in for the game's run (the game is not available here): a run made from a game-mode prefab with a seed,
// its random streams, rule book, difficulty clock and ambient level, the participating players' masters, stage
// travel and game over; plus the difficulty, rule, game-mode and game-ending catalogs, the game's PRNG
// (xoroshiro128+) and its weighted selection.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RoR2.ExpansionManagement;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Run : NetworkBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;
        public static event Action<Run> onRunAmbientLevelUp;

        public string nameToken = "";
        public bool userPickable = true;
        public GameObject uiPrefab;
        public SceneCollection startingSceneGroup;
        public ulong seed;
        public Xoroshiro128Plus runRNG, nextStageRng, stageRngGenerator, stageRng, treasureRng, spawnRng, bossRewardRng;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public RuleBook ruleBook = new();
        public int stageClearCount;
        public float ambientLevel = 1f, difficultyCoefficient = 1f, compensatedDifficultyCoefficient = 1f;
        public int ambientLevelFloor = 1;
        public bool isGameOverServer, inSceneTransition;
        public GameEndingDef gameOverEnding;
        public SceneDef nextStageScene;
        public float runStopwatch, fixedTime;
        public HashSet<ExpansionDef> disabledExpansions = new();
        public List<PickupIndex> availableTier1DropList = new(), availableTier2DropList = new(), availableTier3DropList = new(), availableBossDropList = new(),
            availableLunarItemDropList = new(), availableEquipmentDropList = new(), availableLunarEquipmentDropList = new();
        public List<CharacterMaster> userMasters = new();
        public int NetworkstageClearCount { get => stageClearCount; set => stageClearCount = value; }
        public bool NetworkinSceneTransition { get => inSceneTransition; set => inSceneTransition = value; }
        public int participatingPlayerCount => Math.Max(0, NetworkUser.readOnlyInstancesList.Count(u => u && u.isParticipating));
        public int livingPlayerCount => PlayerCharacterMasterController.instances.Count(p => p && p.master && !p.master.IsDeadAndOutOfLivesServer());

        public partial struct FixedTimeStamp
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            public static FixedTimeStamp now => new(instance ? instance.fixedTime : Time.fixedTime);
            public float timeSince => now.t - t;
            public bool hasPassed => timeSince >= 0;
            public static readonly FixedTimeStamp negativeInfinity = new(float.NegativeInfinity), positiveInfinity = new(float.PositiveInfinity);
        }

        protected virtual void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            var book = new RuleBook(); book.Copy(ruleBook); ruleBook = book; userMasters = new(); disabledExpansions = new(disabledExpansions);
            if (!TeamManager.instance) { var teams = new GameObject("TeamManager"); DontDestroyOnLoad(teams); teams.AddComponent<TeamManager>(); }
        }
        public Guid GetUniqueId() { var b = new byte[16]; BitConverter.GetBytes(seed).CopyTo(b, 0); BitConverter.GetBytes(~seed * 0x9E3779B97F4A7C15UL).CopyTo(b, 8); return new Guid(b); }

        // The server's start: random streams from the seed, the rule book, drop lists, the players' masters and the first stage.
        public virtual void Start() => StartNative();
        protected void StartNative()
        {
            if (!NetworkServer.active) return;
            if (seed == 0) seed = StubGame.nextSeed ?? ((ulong)DateTime.UtcNow.Ticks ^ 0x5DEECE66DUL);
            runRNG = new Xoroshiro128Plus(seed);
            nextStageRng = new Xoroshiro128Plus(runRNG.nextUlong); stageRngGenerator = new Xoroshiro128Plus(runRNG.nextUlong);
            treasureRng = new Xoroshiro128Plus(runRNG.nextUlong); spawnRng = new Xoroshiro128Plus(runRNG.nextUlong); bossRewardRng = new Xoroshiro128Plus(runRNG.nextUlong);
            stageRng = new Xoroshiro128Plus(stageRngGenerator.nextUlong);
            Util.Reseed(runRNG.nextUlong);
            SetRuleBook(StubGame.pendingRuleBook ?? ruleBook);
            BuildDropTable();
            if (!GetComponent<NetworkIdentity>() || netId.IsEmpty()) NetworkServer.Spawn(gameObject);
            foreach (var user in NetworkUser.readOnlyInstancesList.ToArray()) if (user && user.isParticipating) SetupUserCharacterMaster(user);
            onRunStartGlobal?.Invoke(this);
            RecalculateDifficultyCoefficent();
            var choices = new WeightedSelection<SceneDef>();
            if (startingSceneGroup) startingSceneGroup.AddToWeightedSelection(choices, CanPickStage);
            var first = choices.Count > 0 ? choices.Evaluate(nextStageRng.nextNormalizedFloat) : SceneCatalog.allSceneDefs.FirstOrDefault(s => s.sceneType == SceneType.Stage);
            if (first) AdvanceStage(first);
        }
        public virtual void BuildDropTable()
        {
            availableTier1DropList = PickupCatalog.DropList(ItemTier.Tier1); availableTier2DropList = PickupCatalog.DropList(ItemTier.Tier2);
            availableTier3DropList = PickupCatalog.DropList(ItemTier.Tier3); availableBossDropList = PickupCatalog.DropList(ItemTier.Boss);
            availableLunarItemDropList = PickupCatalog.DropList(ItemTier.Lunar);
            availableEquipmentDropList = PickupCatalog.EquipmentDropList(); availableLunarEquipmentDropList = PickupCatalog.EquipmentDropList(true);
        }
        public void SetupUserCharacterMaster(NetworkUser user)
        {
            if (!user || user.master) return;
            var prefab = StubGame.PlayerMasterPrefab(user);
            if (!prefab) return;
            var obj = Instantiate(prefab);
            DontDestroyOnLoad(obj);
            var master = obj.GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player; master.destroyOnBodyDeath = false;
            var player = obj.GetComponent<PlayerCharacterMasterController>() ?? obj.AddComponent<PlayerCharacterMasterController>();
            NetworkServer.Spawn(obj);
            StubGame.LinkPlayer(user, player, master);
            userMasters.Add(master);
        }

        public void SetRuleBook(RuleBook newRuleBook) => On.RoR2.Run.Call_SetRuleBook(SetRuleBookNative, this, newRuleBook);
        static void SetRuleBookNative(Run self, RuleBook book)
        {
            if (book == null) return;
            if (!ReferenceEquals(self.ruleBook, book)) self.ruleBook.Copy(book);
            self.selectedDifficulty = self.ruleBook.FindDifficulty();
        }
        public bool IsExpansionEnabled(ExpansionDef expansionDef) => !expansionDef || !disabledExpansions.Contains(expansionDef);
        public virtual bool CanPickStage(SceneDef sceneDef) => sceneDef && (!sceneDef.requiredExpansion || IsExpansionEnabled(sceneDef.requiredExpansion));

        public float GetRunStopwatch() => runStopwatch;
        public float GetEffectiveRunStopwatch() => On.RoR2.Run.Call_GetEffectiveRunStopwatch(self => self.runStopwatch, this);
        public virtual bool ShouldUpdateRunStopwatch() => BaseShouldUpdateRunStopwatch();
        protected bool BaseShouldUpdateRunStopwatch() => !isGameOverServer && !inSceneTransition && SceneInfo.instance && SceneInfo.instance.sceneDef && SceneInfo.instance.sceneDef.sceneType == SceneType.Stage;
        public void RecalculateDifficultyCoefficent() => RecalculateDifficultyCoefficentInternal();
        public virtual void RecalculateDifficultyCoefficentInternal() => ApplyDifficulty(GetEffectiveRunStopwatch());
        // The game's curve: player factor plus time factor per minute, scaled by the cleared stages; the ambient level follows.
        protected void ApplyDifficulty(float seconds)
        {
            float scaling = DifficultyCatalog.GetDifficultyDef(selectedDifficulty)?.scalingValue ?? 2f;
            int players = Math.Max(1, participatingPlayerCount);
            float playerFactor = .7f + .3f * players, timeFactor = .0506f * scaling * Mathf.Pow(players, .2f), stageFactor = Mathf.Pow(1.15f, stageClearCount);
            difficultyCoefficient = compensatedDifficultyCoefficient = (playerFactor + timeFactor * (seconds / 60f)) * stageFactor;
            ambientLevel = Mathf.Min((difficultyCoefficient - playerFactor) / .33f + 1f, 9999f);
            int old = ambientLevelFloor;
            ambientLevelFloor = Math.Max(1, Mathf.FloorToInt(ambientLevel));
            if (ambientLevelFloor > old && NetworkServer.active) OnAmbientLevelUp();
        }
        // The monster teams rise to the ambient level.
        public void OnAmbientLevelUp()
        {
            if (TeamManager.instance) foreach (var team in new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void, TeamIndex.Neutral })
                    if (TeamManager.instance.GetTeamLevel(team) < (uint)ambientLevelFloor) TeamManager.instance.SetTeamLevel(team, (uint)ambientLevelFloor);
            onRunAmbientLevelUp?.Invoke(this);
        }
        public int GetDifficultyScaledCost(int baseCost) => GetDifficultyScaledCost(baseCost, difficultyCoefficient);
        public int GetDifficultyScaledCost(int baseCost, float difficultyCoefficient) => (int)(baseCost * Mathf.Pow(difficultyCoefficient, 1.25f));

        protected virtual void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            if (!NetworkServer.active) return;
            if (ShouldUpdateRunStopwatch()) runStopwatch += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficent();
        }

        public virtual void OnPrePopulateSceneServer(SceneDirector sceneDirector) { }
        public void PickNextStageScene(WeightedSelection<SceneDef> choices) => On.RoR2.Run.Call_PickNextStageScene(PickNextStageSceneNative, this, choices);
        static void PickNextStageSceneNative(Run self, WeightedSelection<SceneDef> choices) { if (choices != null && choices.Count > 0) self.nextStageScene = choices.Evaluate(self.nextStageRng.nextNormalizedFloat); }

        // Travel: the current stage is unloaded, the next is built and populated, the players respawn in it.
        public void AdvanceStage(SceneDef nextScene)
        {
            if (!NetworkServer.active || !nextScene) return;
            inSceneTransition = true;
            try
            {
                stageRng = new Xoroshiro128Plus(stageRngGenerator.nextUlong);
                StubGame.LoadStage(this, nextScene);
                var choices = new WeightedSelection<SceneDef>();
                if (nextScene.destinationsGroup) nextScene.destinationsGroup.AddToWeightedSelection(choices, CanPickStage);
                PickNextStageScene(choices);
            }
            finally { inSceneTransition = false; }
            Stage.instance?.BeginServer();
        }
        public virtual void OnServerSceneChanged(string sceneName) { }

        internal void OnPlayerBodyDeath()
        {
            var players = PlayerCharacterMasterController.instances.Where(p => p && p.master && p.isConnected).ToArray();
            if (players.Length > 0 && players.All(p => p.master.IsDeadAndOutOfLivesServer())) BeginGameOver(RoR2Content.GameEndings.StandardLoss);
        }
        public void BeginGameOver(GameEndingDef gameEndingDef) => On.RoR2.Run.Call_BeginGameOver(BeginGameOverNative, this, gameEndingDef);
        static void BeginGameOverNative(Run self, GameEndingDef ending)
        {
            if (self.isGameOverServer || !ending) return;
            // Game over here only sets the flag and the ending and raises the event, whereas the
            // game also creates and spawns the object that drives its game-over screen.
            self.isGameOverServer = true; self.gameOverEnding = ending;
            onServerGameOver?.Invoke(self, ending);
        }

        protected virtual void OnDestroy() => BaseOnDestroy();
        protected void BaseOnDestroy()
        {
            foreach (var master in userMasters) if (master) { var body = master.GetBody(); if (body) Destroy(body.gameObject); Destroy(master.gameObject); }
            if (TeamManager.instance) Destroy(TeamManager.instance.gameObject);
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8, Count }
    public partial class DifficultyDef
    {
        public float scalingValue; public string nameToken, descriptionToken; public Color color; public bool countsAsHardMode;
        public DifficultyDef(float scalingValue, string nameToken, bool countsAsHardMode) { this.scalingValue = scalingValue; this.nameToken = nameToken; this.countsAsHardMode = countsAsHardMode; }
    }
    public static partial class DifficultyCatalog
    {
        static readonly DifficultyDef[] defs = Enumerable.Range(0, (int)DifficultyIndex.Count).Select(i => i switch
        {
            0 => new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", false), 1 => new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", false),
            2 => new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", true), _ => new DifficultyDef(3f, "ECLIPSE_" + (i - 2) + "_NAME", true)
        }).ToArray();
        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex) => difficultyIndex >= 0 && difficultyIndex < DifficultyIndex.Count ? defs[(int)difficultyIndex] : null;
    }

    public partial class GameEndingDef : ScriptableObject
    {
        public bool isWin, showCredits;
        public string endingTextToken;
        public string cachedName => name;
    }
    public static partial class RoR2Content
    {
        public static partial class GameEndings
        {
            public static GameEndingDef MainEnding, StandardLoss, ObliterationEnding, LimboEnding, PrismaticTrialEnding;
            static GameEndings()
            {
                GameEndingDef E(string name, bool win) { var d = ScriptableObject.CreateInstance<GameEndingDef>(); d.name = name; d.isWin = win; d.endingTextToken = "GAME_RESULT_" + name.ToUpperInvariant(); return d; }
                MainEnding = E("MainEnding", true); StandardLoss = E("StandardLoss", false); ObliterationEnding = E("ObliterationEnding", false);
                LimboEnding = E("LimboEnding", true); PrismaticTrialEnding = E("PrismaticTrialEnding", true);
            }
        }
    }

    // Game modes are run prefabs; the index is the order of registration.
    public enum GameModeIndex { Invalid = -1 }
    public static partial class GameModeCatalog
    {
        static readonly List<(GameObject prefab, string description)> modes = new();
        public static int gameModeCount => modes.Count;
        public static void AddGameMode(GameObject prefab, string description) { if (prefab && prefab.GetComponent<Run>() && !modes.Any(m => m.prefab == prefab)) modes.Add((prefab, description)); }
        public static Run GetGameModePrefabComponent(GameModeIndex gameModeIndex) => gameModeIndex >= 0 && (int)gameModeIndex < modes.Count ? modes[(int)gameModeIndex].prefab.GetComponent<Run>() : null;
        public static GameModeIndex FindGameModeIndex(string gameModeName) => (GameModeIndex)modes.FindIndex(m => m.prefab.name == gameModeName);
        public static string GetGameModeName(GameModeIndex gameModeIndex) => gameModeIndex >= 0 && (int)gameModeIndex < modes.Count ? modes[(int)gameModeIndex].prefab.name : "";
        public static string GetDescription(GameModeIndex gameModeIndex) => gameModeIndex >= 0 && (int)gameModeIndex < modes.Count ? modes[(int)gameModeIndex].description : "";
    }

    // Rules: each rule has choices; a rule book holds the chosen choice of every rule (the default until set).
    public partial class RuleDef
    {
        public readonly string globalName; public int globalIndex, defaultChoiceIndex;
        public readonly List<RuleChoiceDef> choices = new();
        public RuleDef(string globalName) { this.globalName = globalName; }
        public RuleChoiceDef AddChoice(string choiceName, object extraData = null)
        {
            var c = new RuleChoiceDef { ruleDef = this, localName = choiceName, globalName = globalName + "." + choiceName, localIndex = choices.Count, extraData = extraData };
            choices.Add(c); return c;
        }
        public RuleChoiceDef FindChoice(string choiceLocalName) => choices.FirstOrDefault(c => c.localName == choiceLocalName);
    }
    public partial class RuleChoiceDef
    {
        public RuleDef ruleDef; public string localName, globalName; public int localIndex, globalIndex; public object extraData;
        public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
    }
    public static partial class RuleCatalog
    {
        static readonly List<RuleDef> rules = new();
        static readonly List<RuleChoiceDef> choices = new();
        public static int ruleCount => rules.Count;
        public static IEnumerable<RuleDef> allRuleDefs => rules;
        public static RuleDef difficultyRule, keepMoneyBetweenStagesRule;
        static RuleCatalog()
        {
            difficultyRule = new RuleDef("Difficulty");
            foreach (var d in new[] { DifficultyIndex.Easy, DifficultyIndex.Normal, DifficultyIndex.Hard }) difficultyRule.AddChoice(d.ToString(), d).difficultyIndex = d;
            difficultyRule.defaultChoiceIndex = 1; Add(difficultyRule);
            keepMoneyBetweenStagesRule = new RuleDef("Misc.KeepMoneyBetweenStages");
            keepMoneyBetweenStagesRule.AddChoice("On", true); keepMoneyBetweenStagesRule.AddChoice("Off", false);
            keepMoneyBetweenStagesRule.defaultChoiceIndex = 1; Add(keepMoneyBetweenStagesRule);
        }
        // Stand-in only: adds a rule (the content bootstrap's rules are made above).
        public static void Add(RuleDef rule)
        {
            rule.globalIndex = rules.Count; rules.Add(rule);
            foreach (var c in rule.choices) { c.globalIndex = choices.Count; choices.Add(c); }
        }
        public static RuleDef GetRuleDef(int ruleDefIndex) => ruleDefIndex >= 0 && ruleDefIndex < rules.Count ? rules[ruleDefIndex] : null;
        public static RuleDef FindRuleDef(string ruleDefGlobalName) => rules.FirstOrDefault(r => r.globalName == ruleDefGlobalName);
        public static RuleChoiceDef FindChoiceDef(string ruleChoiceDefGlobalName) => choices.FirstOrDefault(c => c.globalName == ruleChoiceDefGlobalName);
    }
    public partial class RuleBook
    {
        int[] chosen;
        int[] Chosen => chosen ??= RuleCatalog.allRuleDefs.Select(r => r.defaultChoiceIndex).ToArray();
        public void Copy(RuleBook src) { if (src != null) chosen = (int[])src.Chosen.Clone(); }
        public void ApplyChoice(RuleChoiceDef choiceDef)
        {
            if (choiceDef?.ruleDef == null) return;
            if (Chosen.Length < RuleCatalog.ruleCount) Array.Resize(ref chosen, RuleCatalog.ruleCount);
            chosen[choiceDef.ruleDef.globalIndex] = choiceDef.localIndex;
        }
        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef) => ruleDef == null ? null : ruleDef.choices[ruleDef.globalIndex < Chosen.Length ? Chosen[ruleDef.globalIndex] : ruleDef.defaultChoiceIndex];
        public bool IsChoiceActive(RuleChoiceDef choiceDef) => choiceDef != null && GetRuleChoice(choiceDef.ruleDef) == choiceDef;
        public bool keepMoneyBetweenStages => GetRuleChoice(RuleCatalog.keepMoneyBetweenStagesRule)?.extraData is true;
        public DifficultyIndex FindDifficulty() => GetRuleChoice(RuleCatalog.difficultyRule)?.difficultyIndex ?? DifficultyIndex.Normal;
    }

    // The game's PRNG: xoroshiro128+ seeded through splitmix64.
    public partial class Xoroshiro128Plus
    {
        ulong s0, s1;
        public Xoroshiro128Plus(ulong seed) => ResetSeed(seed);
        public Xoroshiro128Plus(Xoroshiro128Plus other) { s0 = other.s0; s1 = other.s1; }
        public void ResetSeed(ulong seed)
        {
            ulong x = seed;
            ulong Next() { ulong z = x += 0x9E3779B97F4A7C15UL; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; return z ^ (z >> 31); }
            s0 = Next(); s1 = Next();
        }
        static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));
        public ulong Next()
        {
            ulong a = s0, b = s1, result = a + b;
            b ^= a; s0 = Rotl(a, 55) ^ b ^ (b << 14); s1 = Rotl(b, 36);
            return result;
        }
        public ulong nextUlong => Next();
        public long nextLong => (long)Next();
        public uint nextUint => (uint)Next();
        public int nextInt => (int)Next();
        public bool nextBool => (Next() & 1) != 0;
        public float nextNormalizedFloat => (float)((Next() >> 11) * (1.0 / (1UL << 53)) * 0.99999994);
        public double nextNormalizedDouble => (Next() >> 11) * (1.0 / (1UL << 53));
        public float RangeFloat(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat;
        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(Next() % (ulong)((long)maxExclusive - minInclusive));
        public long RangeLong(long minInclusive, long maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (long)(Next() % (ulong)(maxExclusive - minInclusive));
        public T NextElementUniform<T>(T[] array) => array[RangeInt(0, array.Length)];
        public T NextElementUniform<T>(List<T> list) => list[RangeInt(0, list.Count)];
        public T NextElementUniform<T>(IList<T> list) => list[RangeInt(0, list.Count)];
    }

    public partial class WeightedSelection<T>
    {
        [Serializable] public partial struct ChoiceInfo { public T value; public float weight; }
        public ChoiceInfo[] choices = Array.Empty<ChoiceInfo>();
        public int Count { get; private set; }
        public float totalWeight { get; private set; }
        public WeightedSelection(int capacity = 8) { choices = new ChoiceInfo[Math.Max(1, capacity)]; }
        public void AddChoice(T value, float weight) => AddChoice(new ChoiceInfo { value = value, weight = weight });
        public void AddChoice(ChoiceInfo choice)
        {
            if (Count == choices.Length) Array.Resize(ref choices, choices.Length * 2);
            choices[Count++] = choice; totalWeight += choice.weight;
        }
        public void RemoveChoice(int choiceIndex)
        {
            if (choiceIndex < 0 || choiceIndex >= Count) return;
            totalWeight -= choices[choiceIndex].weight;
            Array.Copy(choices, choiceIndex + 1, choices, choiceIndex, Count - choiceIndex - 1); Count--;
        }
        public void Clear() { Count = 0; totalWeight = 0; }
        public ChoiceInfo GetChoice(int i) => choices[i];
        public int EvaluateToChoiceIndex(float normalizedIndex)
        {
            if (Count == 0) throw new InvalidOperationException("Cannot evaluate an empty selection.");
            float target = normalizedIndex * totalWeight, sum = 0;
            for (int i = 0; i < Count; i++) { sum += choices[i].weight; if (target < sum) return i; }
            return Count - 1;
        }
        public T Evaluate(float normalizedIndex) => choices[EvaluateToChoiceIndex(normalizedIndex)].value;
    }
}
