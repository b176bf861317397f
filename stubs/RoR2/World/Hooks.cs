// Stand-in for the MonoMod-generated hook events On.RoR2.<Type>.<Method> of the game's world types:
// each native method of these types runs Call_<Method>, which wraps the native body in every subscribed hook
// (the last subscribed is outermost) and runs the chain.
namespace On.RoR2
{
    public static partial class Run
    {
        public delegate void orig_SetRuleBook(global::RoR2.Run self, global::RoR2.RuleBook newRuleBook);
        public delegate void hook_SetRuleBook(orig_SetRuleBook orig, global::RoR2.Run self, global::RoR2.RuleBook newRuleBook);
        /// <summary>
        /// A plain field-like event in this stub: subscribing only adds the handler to a multicast
        /// delegate, which Call_SetRuleBook reads each time it runs. MonoMod's generated add
        /// accessor instead installs a runtime detour on RoR2.Run.SetRuleBook itself, so there a
        /// hook catches every caller. The same difference holds for every event in this file.
        /// </summary>
        public static event hook_SetRuleBook SetRuleBook;
        /// <summary>
        /// The Call_ methods have no counterpart in MonoMod's On classes. Here the stubbed game
        /// method passes its own body as native, and a hook sees only the calls routed through this
        /// method. The lambda turns each hook plus the next inner delegate into an orig_ delegate.
        /// A hook that never invokes orig therefore skips the inner hooks and the native body.
        /// </summary>
        internal static void Call_SetRuleBook(orig_SetRuleBook native, global::RoR2.Run self, global::RoR2.RuleBook newRuleBook) { HookChain.Compose(native, SetRuleBook, (h, i) => (s, a0) => h(i, s, a0))(self, newRuleBook); }
        public delegate void orig_PickNextStageScene(global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        public delegate void hook_PickNextStageScene(orig_PickNextStageScene orig, global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        public static event hook_PickNextStageScene PickNextStageScene;
        internal static void Call_PickNextStageScene(orig_PickNextStageScene native, global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices) { HookChain.Compose(native, PickNextStageScene, (h, i) => (s, a0) => h(i, s, a0))(self, choices); }
        public delegate float orig_GetEffectiveRunStopwatch(global::RoR2.Run self);
        public delegate float hook_GetEffectiveRunStopwatch(orig_GetEffectiveRunStopwatch orig, global::RoR2.Run self);
        public static event hook_GetEffectiveRunStopwatch GetEffectiveRunStopwatch;
        internal static float Call_GetEffectiveRunStopwatch(orig_GetEffectiveRunStopwatch native, global::RoR2.Run self) { return HookChain.Compose(native, GetEffectiveRunStopwatch, (h, i) => (s) => h(i, s))(self); }
        public delegate void orig_BeginGameOver(global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        public delegate void hook_BeginGameOver(orig_BeginGameOver orig, global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        public static event hook_BeginGameOver BeginGameOver;
        internal static void Call_BeginGameOver(orig_BeginGameOver native, global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef) { HookChain.Compose(native, BeginGameOver, (h, i) => (s, a0) => h(i, s, a0))(self, gameEndingDef); }
    }
    public static partial class InfiniteTowerRun
    {
        public delegate void orig_Start(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_Start Start;
        internal static void Call_Start(orig_Start native, global::RoR2.InfiniteTowerRun self) { HookChain.Compose(native, Start, (h, i) => (s) => h(i, s))(self); }
        public delegate void orig_OnDestroy(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_OnDestroy(orig_OnDestroy orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_OnDestroy OnDestroy;
        internal static void Call_OnDestroy(orig_OnDestroy native, global::RoR2.InfiniteTowerRun self) { HookChain.Compose(native, OnDestroy, (h, i) => (s) => h(i, s))(self); }
        public delegate void orig_SpawnSafeWard(global::RoR2.InfiniteTowerRun self, global::RoR2.InteractableSpawnCard spawnCard, global::RoR2.DirectorPlacementRule placementRule);
        public delegate void hook_SpawnSafeWard(orig_SpawnSafeWard orig, global::RoR2.InfiniteTowerRun self, global::RoR2.InteractableSpawnCard spawnCard, global::RoR2.DirectorPlacementRule placementRule);
        public static event hook_SpawnSafeWard SpawnSafeWard;
        internal static void Call_SpawnSafeWard(orig_SpawnSafeWard native, global::RoR2.InfiniteTowerRun self, global::RoR2.InteractableSpawnCard spawnCard, global::RoR2.DirectorPlacementRule placementRule) { HookChain.Compose(native, SpawnSafeWard, (h, i) => (s, a0, a1) => h(i, s, a0, a1))(self, spawnCard, placementRule); }
        public delegate bool orig_ShouldUpdateRunStopwatch(global::RoR2.InfiniteTowerRun self);
        public delegate bool hook_ShouldUpdateRunStopwatch(orig_ShouldUpdateRunStopwatch orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_ShouldUpdateRunStopwatch ShouldUpdateRunStopwatch;
        internal static bool Call_ShouldUpdateRunStopwatch(orig_ShouldUpdateRunStopwatch native, global::RoR2.InfiniteTowerRun self) { return HookChain.Compose(native, ShouldUpdateRunStopwatch, (h, i) => (s) => h(i, s))(self); }
        public delegate void orig_RecalculateDifficultyCoefficentInternal(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_RecalculateDifficultyCoefficentInternal(orig_RecalculateDifficultyCoefficentInternal orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_RecalculateDifficultyCoefficentInternal RecalculateDifficultyCoefficentInternal;
        internal static void Call_RecalculateDifficultyCoefficentInternal(orig_RecalculateDifficultyCoefficentInternal native, global::RoR2.InfiniteTowerRun self) { HookChain.Compose(native, RecalculateDifficultyCoefficentInternal, (h, i) => (s) => h(i, s))(self); }
        public delegate void orig_OnWaveAllEnemiesDefeatedServer(global::RoR2.InfiniteTowerRun self, global::RoR2.InfiniteTowerWaveController wc);
        public delegate void hook_OnWaveAllEnemiesDefeatedServer(orig_OnWaveAllEnemiesDefeatedServer orig, global::RoR2.InfiniteTowerRun self, global::RoR2.InfiniteTowerWaveController wc);
        public static event hook_OnWaveAllEnemiesDefeatedServer OnWaveAllEnemiesDefeatedServer;
        internal static void Call_OnWaveAllEnemiesDefeatedServer(orig_OnWaveAllEnemiesDefeatedServer native, global::RoR2.InfiniteTowerRun self, global::RoR2.InfiniteTowerWaveController wc) { HookChain.Compose(native, OnWaveAllEnemiesDefeatedServer, (h, i) => (s, a0) => h(i, s, a0))(self, wc); }
        public delegate void orig_OnPrePopulateSceneServer(global::RoR2.InfiniteTowerRun self, global::RoR2.SceneDirector sceneDirector);
        public delegate void hook_OnPrePopulateSceneServer(orig_OnPrePopulateSceneServer orig, global::RoR2.InfiniteTowerRun self, global::RoR2.SceneDirector sceneDirector);
        public static event hook_OnPrePopulateSceneServer OnPrePopulateSceneServer;
        internal static void Call_OnPrePopulateSceneServer(orig_OnPrePopulateSceneServer native, global::RoR2.InfiniteTowerRun self, global::RoR2.SceneDirector sceneDirector) { HookChain.Compose(native, OnPrePopulateSceneServer, (h, i) => (s, a0) => h(i, s, a0))(self, sceneDirector); }
        public delegate void orig_MoveSafeWard(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_MoveSafeWard(orig_MoveSafeWard orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_MoveSafeWard MoveSafeWard;
        internal static void Call_MoveSafeWard(orig_MoveSafeWard native, global::RoR2.InfiniteTowerRun self) { HookChain.Compose(native, MoveSafeWard, (h, i) => (s) => h(i, s))(self); }
        public delegate void orig_BeginNextWave(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_BeginNextWave(orig_BeginNextWave orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_BeginNextWave BeginNextWave;
        internal static void Call_BeginNextWave(orig_BeginNextWave native, global::RoR2.InfiniteTowerRun self) { HookChain.Compose(native, BeginNextWave, (h, i) => (s) => h(i, s))(self); }
    }
    public static partial class InfiniteTowerWaveController
    {
        public delegate void orig_OnEnable(global::RoR2.InfiniteTowerWaveController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.InfiniteTowerWaveController self);
        public static event hook_OnEnable OnEnable;
        internal static void Call_OnEnable(orig_OnEnable native, global::RoR2.InfiniteTowerWaveController self) { HookChain.Compose(native, OnEnable, (h, i) => (s) => h(i, s))(self); }
        public delegate void orig_RequestIndicatorForMaster(global::RoR2.InfiniteTowerWaveController self, global::RoR2.CharacterMaster master);
        public delegate void hook_RequestIndicatorForMaster(orig_RequestIndicatorForMaster orig, global::RoR2.InfiniteTowerWaveController self, global::RoR2.CharacterMaster master);
        public static event hook_RequestIndicatorForMaster RequestIndicatorForMaster;
        internal static void Call_RequestIndicatorForMaster(orig_RequestIndicatorForMaster native, global::RoR2.InfiniteTowerWaveController self, global::RoR2.CharacterMaster master) { HookChain.Compose(native, RequestIndicatorForMaster, (h, i) => (s, a0) => h(i, s, a0))(self, master); }
        public delegate void orig_DropRewards(global::RoR2.InfiniteTowerWaveController self);
        public delegate void hook_DropRewards(orig_DropRewards orig, global::RoR2.InfiniteTowerWaveController self);
        public static event hook_DropRewards DropRewards;
        internal static void Call_DropRewards(orig_DropRewards native, global::RoR2.InfiniteTowerWaveController self) { HookChain.Compose(native, DropRewards, (h, i) => (s) => h(i, s))(self); }
    }
    public static partial class InfiniteTowerSafeWardController
    {
        public delegate void orig_Activate(global::RoR2.InfiniteTowerSafeWardController self);
        public delegate void hook_Activate(orig_Activate orig, global::RoR2.InfiniteTowerSafeWardController self);
        public static event hook_Activate Activate;
        internal static void Call_Activate(orig_Activate native, global::RoR2.InfiniteTowerSafeWardController self) { HookChain.Compose(native, Activate, (h, i) => (s) => h(i, s))(self); }
    }
    public static partial class SceneInfo
    {
        public delegate void orig_OnEnable(global::RoR2.SceneInfo self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.SceneInfo self);
        public static event hook_OnEnable OnEnable;
        internal static void Call_OnEnable(orig_OnEnable native, global::RoR2.SceneInfo self) { HookChain.Compose(native, OnEnable, (h, i) => (s) => h(i, s))(self); }
        public delegate void orig_OnDisable(global::RoR2.SceneInfo self);
        public delegate void hook_OnDisable(orig_OnDisable orig, global::RoR2.SceneInfo self);
        public static event hook_OnDisable OnDisable;
        internal static void Call_OnDisable(orig_OnDisable native, global::RoR2.SceneInfo self) { HookChain.Compose(native, OnDisable, (h, i) => (s) => h(i, s))(self); }
    }
    public static partial class SceneExitController
    {
        public delegate void orig_Begin(global::RoR2.SceneExitController self);
        public delegate void hook_Begin(orig_Begin orig, global::RoR2.SceneExitController self);
        public static event hook_Begin Begin;
        internal static void Call_Begin(orig_Begin native, global::RoR2.SceneExitController self) { HookChain.Compose(native, Begin, (h, i) => (s) => h(i, s))(self); }
        public delegate void orig_SetState(global::RoR2.SceneExitController self, global::RoR2.SceneExitController.ExitState newState);
        public delegate void hook_SetState(orig_SetState orig, global::RoR2.SceneExitController self, global::RoR2.SceneExitController.ExitState newState);
        public static event hook_SetState SetState;
        internal static void Call_SetState(orig_SetState native, global::RoR2.SceneExitController self, global::RoR2.SceneExitController.ExitState newState) { HookChain.Compose(native, SetState, (h, i) => (s, a0) => h(i, s, a0))(self, newState); }
    }
    public static partial class BazaarController
    {
        public delegate void orig_Start(global::RoR2.BazaarController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.BazaarController self);
        public static event hook_Start Start;
        internal static void Call_Start(orig_Start native, global::RoR2.BazaarController self) { HookChain.Compose(native, Start, (h, i) => (s) => h(i, s))(self); }
    }
    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess;
        internal static void Call_TakeDamageProcess(orig_TakeDamageProcess native, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo) { HookChain.Compose(native, TakeDamageProcess, (h, i) => (s, a0) => h(i, s, a0))(self, damageInfo); }
    }
    public static partial class ExperienceManager
    {
        public delegate void orig_AwardExperience(global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public delegate void hook_AwardExperience(orig_AwardExperience orig, global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public static event hook_AwardExperience AwardExperience;
        internal static void Call_AwardExperience(orig_AwardExperience native, global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount) { HookChain.Compose(native, AwardExperience, (h, i) => (s, a0, a1, a2) => h(i, s, a0, a1, a2))(self, origin, body, amount); }
    }
    public static partial class DeathRewards
    {
        public delegate void orig_OnKilledServer(global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnKilledServer(orig_OnKilledServer orig, global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport);
        public static event hook_OnKilledServer OnKilledServer;
        internal static void Call_OnKilledServer(orig_OnKilledServer native, global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport) { HookChain.Compose(native, OnKilledServer, (h, i) => (s, a0) => h(i, s, a0))(self, damageReport); }
    }
    public static partial class CharacterMaster
    {
        public delegate void orig_AddDeployable(global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot);
        public delegate void hook_AddDeployable(orig_AddDeployable orig, global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot);
        public static event hook_AddDeployable AddDeployable;
        internal static void Call_AddDeployable(orig_AddDeployable native, global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot) { HookChain.Compose(native, AddDeployable, (h, i) => (s, a0, a1) => h(i, s, a0, a1))(self, deployable, slot); }
    }
    public static partial class CombatDirector
    {
        public delegate void orig_PrepareNewMonsterWave(global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard);
        public delegate void hook_PrepareNewMonsterWave(orig_PrepareNewMonsterWave orig, global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard);
        public static event hook_PrepareNewMonsterWave PrepareNewMonsterWave;
        internal static void Call_PrepareNewMonsterWave(orig_PrepareNewMonsterWave native, global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard) { HookChain.Compose(native, PrepareNewMonsterWave, (h, i) => (s, a0) => h(i, s, a0))(self, monsterCard); }
        public delegate bool orig_Spawn(global::RoR2.CombatDirector self, global::RoR2.SpawnCard spawnCard, global::RoR2.EliteDef eliteDef, global::UnityEngine.Transform spawnTarget, global::RoR2.DirectorCore.MonsterSpawnDistance spawnDistance, bool preventOverhead, float valueMultiplier, global::RoR2.DirectorPlacementRule.PlacementMode placementMode, bool singleScaledBoss);
        public delegate bool hook_Spawn(orig_Spawn orig, global::RoR2.CombatDirector self, global::RoR2.SpawnCard spawnCard, global::RoR2.EliteDef eliteDef, global::UnityEngine.Transform spawnTarget, global::RoR2.DirectorCore.MonsterSpawnDistance spawnDistance, bool preventOverhead, float valueMultiplier, global::RoR2.DirectorPlacementRule.PlacementMode placementMode, bool singleScaledBoss);
        public static event hook_Spawn Spawn;
        internal static bool Call_Spawn(orig_Spawn native, global::RoR2.CombatDirector self, global::RoR2.SpawnCard spawnCard, global::RoR2.EliteDef eliteDef, global::UnityEngine.Transform spawnTarget, global::RoR2.DirectorCore.MonsterSpawnDistance spawnDistance, bool preventOverhead, float valueMultiplier, global::RoR2.DirectorPlacementRule.PlacementMode placementMode, bool singleScaledBoss) { return HookChain.Compose(native, Spawn, (h, i) => (s, a0, a1, a2, a3, a4, a5, a6, a7) => h(i, s, a0, a1, a2, a3, a4, a5, a6, a7))(self, spawnCard, eliteDef, spawnTarget, spawnDistance, preventOverhead, valueMultiplier, placementMode, singleScaledBoss); }
    }
    public static partial class DirectorCore
    {
        public delegate global::UnityEngine.GameObject orig_TrySpawnObject(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public delegate global::UnityEngine.GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public static event hook_TrySpawnObject TrySpawnObject;
        internal static global::UnityEngine.GameObject Call_TrySpawnObject(orig_TrySpawnObject native, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest) { return HookChain.Compose(native, TrySpawnObject, (h, i) => (s, a0) => h(i, s, a0))(self, directorSpawnRequest); }
    }
}
namespace On.RoR2.CharacterAI
{
    public static partial class BaseAI
    {
        public delegate void orig_OnBodyDamaged(global::RoR2.CharacterAI.BaseAI self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnBodyDamaged(orig_OnBodyDamaged orig, global::RoR2.CharacterAI.BaseAI self, global::RoR2.DamageReport damageReport);
        public static event hook_OnBodyDamaged OnBodyDamaged;
        internal static void Call_OnBodyDamaged(orig_OnBodyDamaged native, global::RoR2.CharacterAI.BaseAI self, global::RoR2.DamageReport damageReport) { HookChain.Compose(native, OnBodyDamaged, (h, i) => (s, a0) => h(i, s, a0))(self, damageReport); }
        public delegate global::RoR2.HurtBox orig_FindEnemyHurtBox(global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);
        public delegate global::RoR2.HurtBox hook_FindEnemyHurtBox(orig_FindEnemyHurtBox orig, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);
        public static event hook_FindEnemyHurtBox FindEnemyHurtBox;
        internal static global::RoR2.HurtBox Call_FindEnemyHurtBox(orig_FindEnemyHurtBox native, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS) { return HookChain.Compose(native, FindEnemyHurtBox, (h, i) => (s, a0, a1, a2) => h(i, s, a0, a1, a2))(self, maxDistance, full360Vision, filterByLoS); }
    }
}
