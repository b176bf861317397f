// Stand-in for the MonoMod-generated hook events On.RoR2.<Type>.<Method> of the game's world types (contract 5):
// each native method of these types runs Call_<Method>, which wraps the native body in every subscribed hook
// (the last subscribed is outermost) and runs the chain.
namespace On.RoR2
{
    public static partial class Run
    {
        public delegate void orig_SetRuleBook(global::RoR2.Run self, global::RoR2.RuleBook newRuleBook);
        public delegate void hook_SetRuleBook(orig_SetRuleBook orig, global::RoR2.Run self, global::RoR2.RuleBook newRuleBook);
        public static event hook_SetRuleBook SetRuleBook;
        internal static void Call_SetRuleBook(orig_SetRuleBook native, global::RoR2.Run self, global::RoR2.RuleBook newRuleBook) { var c = native; if (SetRuleBook != null) foreach (hook_SetRuleBook h in SetRuleBook.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, newRuleBook); }
        public delegate void orig_PickNextStageScene(global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        public delegate void hook_PickNextStageScene(orig_PickNextStageScene orig, global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        public static event hook_PickNextStageScene PickNextStageScene;
        internal static void Call_PickNextStageScene(orig_PickNextStageScene native, global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices) { var c = native; if (PickNextStageScene != null) foreach (hook_PickNextStageScene h in PickNextStageScene.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, choices); }
        public delegate float orig_GetEffectiveRunStopwatch(global::RoR2.Run self);
        public delegate float hook_GetEffectiveRunStopwatch(orig_GetEffectiveRunStopwatch orig, global::RoR2.Run self);
        public static event hook_GetEffectiveRunStopwatch GetEffectiveRunStopwatch;
        internal static float Call_GetEffectiveRunStopwatch(orig_GetEffectiveRunStopwatch native, global::RoR2.Run self) { var c = native; if (GetEffectiveRunStopwatch != null) foreach (hook_GetEffectiveRunStopwatch h in GetEffectiveRunStopwatch.GetInvocationList()) { var i = c; c = (s) => h(i, s); } return c(self); }
        public delegate void orig_BeginGameOver(global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        public delegate void hook_BeginGameOver(orig_BeginGameOver orig, global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        public static event hook_BeginGameOver BeginGameOver;
        internal static void Call_BeginGameOver(orig_BeginGameOver native, global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef) { var c = native; if (BeginGameOver != null) foreach (hook_BeginGameOver h in BeginGameOver.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, gameEndingDef); }
    }
    public static partial class InfiniteTowerRun
    {
        public delegate void orig_Start(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_Start Start;
        internal static void Call_Start(orig_Start native, global::RoR2.InfiniteTowerRun self) { var c = native; if (Start != null) foreach (hook_Start h in Start.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
        public delegate void orig_OnDestroy(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_OnDestroy(orig_OnDestroy orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_OnDestroy OnDestroy;
        internal static void Call_OnDestroy(orig_OnDestroy native, global::RoR2.InfiniteTowerRun self) { var c = native; if (OnDestroy != null) foreach (hook_OnDestroy h in OnDestroy.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
        public delegate void orig_SpawnSafeWard(global::RoR2.InfiniteTowerRun self, global::RoR2.InteractableSpawnCard spawnCard, global::RoR2.DirectorPlacementRule placementRule);
        public delegate void hook_SpawnSafeWard(orig_SpawnSafeWard orig, global::RoR2.InfiniteTowerRun self, global::RoR2.InteractableSpawnCard spawnCard, global::RoR2.DirectorPlacementRule placementRule);
        public static event hook_SpawnSafeWard SpawnSafeWard;
        internal static void Call_SpawnSafeWard(orig_SpawnSafeWard native, global::RoR2.InfiniteTowerRun self, global::RoR2.InteractableSpawnCard spawnCard, global::RoR2.DirectorPlacementRule placementRule) { var c = native; if (SpawnSafeWard != null) foreach (hook_SpawnSafeWard h in SpawnSafeWard.GetInvocationList()) { var i = c; c = (s, a0, a1) => h(i, s, a0, a1); } c(self, spawnCard, placementRule); }
        public delegate bool orig_ShouldUpdateRunStopwatch(global::RoR2.InfiniteTowerRun self);
        public delegate bool hook_ShouldUpdateRunStopwatch(orig_ShouldUpdateRunStopwatch orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_ShouldUpdateRunStopwatch ShouldUpdateRunStopwatch;
        internal static bool Call_ShouldUpdateRunStopwatch(orig_ShouldUpdateRunStopwatch native, global::RoR2.InfiniteTowerRun self) { var c = native; if (ShouldUpdateRunStopwatch != null) foreach (hook_ShouldUpdateRunStopwatch h in ShouldUpdateRunStopwatch.GetInvocationList()) { var i = c; c = (s) => h(i, s); } return c(self); }
        public delegate void orig_RecalculateDifficultyCoefficentInternal(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_RecalculateDifficultyCoefficentInternal(orig_RecalculateDifficultyCoefficentInternal orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_RecalculateDifficultyCoefficentInternal RecalculateDifficultyCoefficentInternal;
        internal static void Call_RecalculateDifficultyCoefficentInternal(orig_RecalculateDifficultyCoefficentInternal native, global::RoR2.InfiniteTowerRun self) { var c = native; if (RecalculateDifficultyCoefficentInternal != null) foreach (hook_RecalculateDifficultyCoefficentInternal h in RecalculateDifficultyCoefficentInternal.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
        public delegate void orig_OnWaveAllEnemiesDefeatedServer(global::RoR2.InfiniteTowerRun self, global::RoR2.InfiniteTowerWaveController wc);
        public delegate void hook_OnWaveAllEnemiesDefeatedServer(orig_OnWaveAllEnemiesDefeatedServer orig, global::RoR2.InfiniteTowerRun self, global::RoR2.InfiniteTowerWaveController wc);
        public static event hook_OnWaveAllEnemiesDefeatedServer OnWaveAllEnemiesDefeatedServer;
        internal static void Call_OnWaveAllEnemiesDefeatedServer(orig_OnWaveAllEnemiesDefeatedServer native, global::RoR2.InfiniteTowerRun self, global::RoR2.InfiniteTowerWaveController wc) { var c = native; if (OnWaveAllEnemiesDefeatedServer != null) foreach (hook_OnWaveAllEnemiesDefeatedServer h in OnWaveAllEnemiesDefeatedServer.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, wc); }
        public delegate void orig_OnPrePopulateSceneServer(global::RoR2.InfiniteTowerRun self, global::RoR2.SceneDirector sceneDirector);
        public delegate void hook_OnPrePopulateSceneServer(orig_OnPrePopulateSceneServer orig, global::RoR2.InfiniteTowerRun self, global::RoR2.SceneDirector sceneDirector);
        public static event hook_OnPrePopulateSceneServer OnPrePopulateSceneServer;
        internal static void Call_OnPrePopulateSceneServer(orig_OnPrePopulateSceneServer native, global::RoR2.InfiniteTowerRun self, global::RoR2.SceneDirector sceneDirector) { var c = native; if (OnPrePopulateSceneServer != null) foreach (hook_OnPrePopulateSceneServer h in OnPrePopulateSceneServer.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, sceneDirector); }
        public delegate void orig_MoveSafeWard(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_MoveSafeWard(orig_MoveSafeWard orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_MoveSafeWard MoveSafeWard;
        internal static void Call_MoveSafeWard(orig_MoveSafeWard native, global::RoR2.InfiniteTowerRun self) { var c = native; if (MoveSafeWard != null) foreach (hook_MoveSafeWard h in MoveSafeWard.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
        public delegate void orig_BeginNextWave(global::RoR2.InfiniteTowerRun self);
        public delegate void hook_BeginNextWave(orig_BeginNextWave orig, global::RoR2.InfiniteTowerRun self);
        public static event hook_BeginNextWave BeginNextWave;
        internal static void Call_BeginNextWave(orig_BeginNextWave native, global::RoR2.InfiniteTowerRun self) { var c = native; if (BeginNextWave != null) foreach (hook_BeginNextWave h in BeginNextWave.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
    }
    public static partial class InfiniteTowerWaveController
    {
        public delegate void orig_OnEnable(global::RoR2.InfiniteTowerWaveController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.InfiniteTowerWaveController self);
        public static event hook_OnEnable OnEnable;
        internal static void Call_OnEnable(orig_OnEnable native, global::RoR2.InfiniteTowerWaveController self) { var c = native; if (OnEnable != null) foreach (hook_OnEnable h in OnEnable.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
        public delegate void orig_RequestIndicatorForMaster(global::RoR2.InfiniteTowerWaveController self, global::RoR2.CharacterMaster master);
        public delegate void hook_RequestIndicatorForMaster(orig_RequestIndicatorForMaster orig, global::RoR2.InfiniteTowerWaveController self, global::RoR2.CharacterMaster master);
        public static event hook_RequestIndicatorForMaster RequestIndicatorForMaster;
        internal static void Call_RequestIndicatorForMaster(orig_RequestIndicatorForMaster native, global::RoR2.InfiniteTowerWaveController self, global::RoR2.CharacterMaster master) { var c = native; if (RequestIndicatorForMaster != null) foreach (hook_RequestIndicatorForMaster h in RequestIndicatorForMaster.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, master); }
        public delegate void orig_DropRewards(global::RoR2.InfiniteTowerWaveController self);
        public delegate void hook_DropRewards(orig_DropRewards orig, global::RoR2.InfiniteTowerWaveController self);
        public static event hook_DropRewards DropRewards;
        internal static void Call_DropRewards(orig_DropRewards native, global::RoR2.InfiniteTowerWaveController self) { var c = native; if (DropRewards != null) foreach (hook_DropRewards h in DropRewards.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
    }
    public static partial class InfiniteTowerSafeWardController
    {
        public delegate void orig_Activate(global::RoR2.InfiniteTowerSafeWardController self);
        public delegate void hook_Activate(orig_Activate orig, global::RoR2.InfiniteTowerSafeWardController self);
        public static event hook_Activate Activate;
        internal static void Call_Activate(orig_Activate native, global::RoR2.InfiniteTowerSafeWardController self) { var c = native; if (Activate != null) foreach (hook_Activate h in Activate.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
    }
    public static partial class SceneInfo
    {
        public delegate void orig_OnEnable(global::RoR2.SceneInfo self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.SceneInfo self);
        public static event hook_OnEnable OnEnable;
        internal static void Call_OnEnable(orig_OnEnable native, global::RoR2.SceneInfo self) { var c = native; if (OnEnable != null) foreach (hook_OnEnable h in OnEnable.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
        public delegate void orig_OnDisable(global::RoR2.SceneInfo self);
        public delegate void hook_OnDisable(orig_OnDisable orig, global::RoR2.SceneInfo self);
        public static event hook_OnDisable OnDisable;
        internal static void Call_OnDisable(orig_OnDisable native, global::RoR2.SceneInfo self) { var c = native; if (OnDisable != null) foreach (hook_OnDisable h in OnDisable.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
    }
    public static partial class SceneExitController
    {
        public delegate void orig_Begin(global::RoR2.SceneExitController self);
        public delegate void hook_Begin(orig_Begin orig, global::RoR2.SceneExitController self);
        public static event hook_Begin Begin;
        internal static void Call_Begin(orig_Begin native, global::RoR2.SceneExitController self) { var c = native; if (Begin != null) foreach (hook_Begin h in Begin.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
        public delegate void orig_SetState(global::RoR2.SceneExitController self, global::RoR2.SceneExitController.ExitState newState);
        public delegate void hook_SetState(orig_SetState orig, global::RoR2.SceneExitController self, global::RoR2.SceneExitController.ExitState newState);
        public static event hook_SetState SetState;
        internal static void Call_SetState(orig_SetState native, global::RoR2.SceneExitController self, global::RoR2.SceneExitController.ExitState newState) { var c = native; if (SetState != null) foreach (hook_SetState h in SetState.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, newState); }
    }
    public static partial class BazaarController
    {
        public delegate void orig_Start(global::RoR2.BazaarController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.BazaarController self);
        public static event hook_Start Start;
        internal static void Call_Start(orig_Start native, global::RoR2.BazaarController self) { var c = native; if (Start != null) foreach (hook_Start h in Start.GetInvocationList()) { var i = c; c = (s) => h(i, s); } c(self); }
    }
    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess;
        internal static void Call_TakeDamageProcess(orig_TakeDamageProcess native, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo) { var c = native; if (TakeDamageProcess != null) foreach (hook_TakeDamageProcess h in TakeDamageProcess.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, damageInfo); }
    }
    public static partial class ExperienceManager
    {
        public delegate void orig_AwardExperience(global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public delegate void hook_AwardExperience(orig_AwardExperience orig, global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public static event hook_AwardExperience AwardExperience;
        internal static void Call_AwardExperience(orig_AwardExperience native, global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount) { var c = native; if (AwardExperience != null) foreach (hook_AwardExperience h in AwardExperience.GetInvocationList()) { var i = c; c = (s, a0, a1, a2) => h(i, s, a0, a1, a2); } c(self, origin, body, amount); }
    }
    public static partial class DeathRewards
    {
        public delegate void orig_OnKilledServer(global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnKilledServer(orig_OnKilledServer orig, global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport);
        public static event hook_OnKilledServer OnKilledServer;
        internal static void Call_OnKilledServer(orig_OnKilledServer native, global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport) { var c = native; if (OnKilledServer != null) foreach (hook_OnKilledServer h in OnKilledServer.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, damageReport); }
    }
    public static partial class CharacterMaster
    {
        public delegate void orig_AddDeployable(global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot);
        public delegate void hook_AddDeployable(orig_AddDeployable orig, global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot);
        public static event hook_AddDeployable AddDeployable;
        internal static void Call_AddDeployable(orig_AddDeployable native, global::RoR2.CharacterMaster self, global::RoR2.Deployable deployable, global::RoR2.DeployableSlot slot) { var c = native; if (AddDeployable != null) foreach (hook_AddDeployable h in AddDeployable.GetInvocationList()) { var i = c; c = (s, a0, a1) => h(i, s, a0, a1); } c(self, deployable, slot); }
    }
    public static partial class CombatDirector
    {
        public delegate void orig_PrepareNewMonsterWave(global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard);
        public delegate void hook_PrepareNewMonsterWave(orig_PrepareNewMonsterWave orig, global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard);
        public static event hook_PrepareNewMonsterWave PrepareNewMonsterWave;
        internal static void Call_PrepareNewMonsterWave(orig_PrepareNewMonsterWave native, global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard) { var c = native; if (PrepareNewMonsterWave != null) foreach (hook_PrepareNewMonsterWave h in PrepareNewMonsterWave.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, monsterCard); }
        public delegate bool orig_Spawn(global::RoR2.CombatDirector self, global::RoR2.SpawnCard spawnCard, global::RoR2.EliteDef eliteDef, global::UnityEngine.Transform spawnTarget, global::RoR2.DirectorCore.MonsterSpawnDistance spawnDistance, bool preventOverhead, float valueMultiplier, global::RoR2.DirectorPlacementRule.PlacementMode placementMode, bool singleScaledBoss);
        public delegate bool hook_Spawn(orig_Spawn orig, global::RoR2.CombatDirector self, global::RoR2.SpawnCard spawnCard, global::RoR2.EliteDef eliteDef, global::UnityEngine.Transform spawnTarget, global::RoR2.DirectorCore.MonsterSpawnDistance spawnDistance, bool preventOverhead, float valueMultiplier, global::RoR2.DirectorPlacementRule.PlacementMode placementMode, bool singleScaledBoss);
        public static event hook_Spawn Spawn;
        internal static bool Call_Spawn(orig_Spawn native, global::RoR2.CombatDirector self, global::RoR2.SpawnCard spawnCard, global::RoR2.EliteDef eliteDef, global::UnityEngine.Transform spawnTarget, global::RoR2.DirectorCore.MonsterSpawnDistance spawnDistance, bool preventOverhead, float valueMultiplier, global::RoR2.DirectorPlacementRule.PlacementMode placementMode, bool singleScaledBoss) { var c = native; if (Spawn != null) foreach (hook_Spawn h in Spawn.GetInvocationList()) { var i = c; c = (s, a0, a1, a2, a3, a4, a5, a6, a7) => h(i, s, a0, a1, a2, a3, a4, a5, a6, a7); } return c(self, spawnCard, eliteDef, spawnTarget, spawnDistance, preventOverhead, valueMultiplier, placementMode, singleScaledBoss); }
    }
    public static partial class DirectorCore
    {
        public delegate global::UnityEngine.GameObject orig_TrySpawnObject(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public delegate global::UnityEngine.GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public static event hook_TrySpawnObject TrySpawnObject;
        internal static global::UnityEngine.GameObject Call_TrySpawnObject(orig_TrySpawnObject native, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest) { var c = native; if (TrySpawnObject != null) foreach (hook_TrySpawnObject h in TrySpawnObject.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } return c(self, directorSpawnRequest); }
    }
}
namespace On.RoR2.CharacterAI
{
    public static partial class BaseAI
    {
        public delegate void orig_OnBodyDamaged(global::RoR2.CharacterAI.BaseAI self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnBodyDamaged(orig_OnBodyDamaged orig, global::RoR2.CharacterAI.BaseAI self, global::RoR2.DamageReport damageReport);
        public static event hook_OnBodyDamaged OnBodyDamaged;
        internal static void Call_OnBodyDamaged(orig_OnBodyDamaged native, global::RoR2.CharacterAI.BaseAI self, global::RoR2.DamageReport damageReport) { var c = native; if (OnBodyDamaged != null) foreach (hook_OnBodyDamaged h in OnBodyDamaged.GetInvocationList()) { var i = c; c = (s, a0) => h(i, s, a0); } c(self, damageReport); }
        public delegate global::RoR2.HurtBox orig_FindEnemyHurtBox(global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);
        public delegate global::RoR2.HurtBox hook_FindEnemyHurtBox(orig_FindEnemyHurtBox orig, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);
        public static event hook_FindEnemyHurtBox FindEnemyHurtBox;
        internal static global::RoR2.HurtBox Call_FindEnemyHurtBox(orig_FindEnemyHurtBox native, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS) { var c = native; if (FindEnemyHurtBox != null) foreach (hook_FindEnemyHurtBox h in FindEnemyHurtBox.GetInvocationList()) { var i = c; c = (s, a0, a1, a2) => h(i, s, a0, a1, a2); } return c(self, maxDistance, full360Vision, filterByLoS); }
    }
}
