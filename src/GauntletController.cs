/*
 * Holds the arena mode's per-run state on the run's GameObject. Awake attaches the sibling
 * subsystems. The host copies configuration once in InitializeHost while the flow is cold. Every
 * fixed step ticks waves on all peers, and only the host broadcasts a snapshot once per second.
 * Clients hold remote round, cycle, phase and level values and reapply the enemy level floor from
 * them.
 */
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace BazaarGauntlet { internal sealed class GauntletController : MonoBehaviour {
    internal InfiniteTowerRun Run { get; private set; }
    /// <summary>
    /// Folds the first eight bytes of the run's unique id into a ulong, or 0 without a run; clients
    /// compare it with a snapshot's Seed.
    /// </summary>
    internal ulong RunKey { get { return Run ? BitConverter.ToUInt64(Run.GetUniqueId().ToByteArray(),0) : 0UL; } }
    internal int StartingAdvantage { get; private set; }

    internal int FinalAdvantage { get; private set; }
    internal int EnemyLimit { get; private set; }

    internal float ArenaRadius { get; set; }
    internal float DropMultiplier { get; private set; }

    internal float MinimumScaling { get; set; }
    internal GauntletCompanies Companies;
    internal GauntletEconomy Economy;
    internal GauntletShop Shop;
    internal GauntletMetaprogression Meta;
    internal GauntletAscension Ascension;
    internal GauntletLootInstancing Loot;
    internal int Spawned, SpawnQuota, Defeated;
    internal GauntletWaveBudget ActiveBudget;
    internal bool RequestingWave;
    internal float GoldMultiplier { get; private set; }
    internal int StartingGold { get; private set; }
    internal float RenownMultiplier { get; private set; }
    internal bool CollectLoot { get; private set; }
    internal bool AllowLoop { get; set; }
    internal int RemoteEnemyLevel { get; set; }
    internal int RemoteRound { get; set; }
    internal int RemoteCycle { get; set; }
    internal GauntletPhase RemotePhase { get; set; }
    /// <summary>
    /// Reads Run without a null check, so it needs a live run.
    /// </summary>
    internal int ConcurrentEnemyLimit { get { return GauntletBalance.ConcurrentLimit(Flow.Round,Flow.Cycle,Run.participatingPlayerCount,EnemyLimit); } }
    internal GauntletPortalLoot PortalLoot;
    internal FortressController Fortress;
    internal RoR2.SceneExitController CommittedExit;
    internal ulong SentSnapshot, ReceivedSnapshot;
    internal RoR2.SceneCollection StartingSceneCollection;
    internal RoR2.CharacterMaster BossMaster;
    internal RoR2.PickupDropTable LastBossDropTable;
    private float nextSnapshot;
    internal Xoroshiro128Plus ArenaRng;
    internal GauntletFlow Flow { get; } = new GauntletFlow();
    internal readonly GauntletExperiencePolicy Experience=new GauntletExperiencePolicy();
    internal string ThemeName = "Preparing arena";
    internal readonly GauntletEncounterGate<RoR2.InfiniteTowerWaveController> Encounter=new GauntletEncounterGate<RoR2.InfiniteTowerWaveController>();
    internal float RetryWaveAt=-1f;
    /// <summary>
    /// Null whenever the mode is not active for the current run.
    /// </summary>
    internal static GauntletController Current { get { return GauntletMode.IsActive(RoR2.Run.instance)?RoR2.Run.instance.GetComponent<GauntletController>():null; } }
    internal RoR2.InfiniteTowerSafeWardController ArenaWard;
    internal bool ArenaReady, ShuttingDown;
    /// <summary>
    /// Every subsystem is added to this same object, so Current reaches the controller through
    /// GetComponent on the run.
    /// </summary>
    private void Awake(){Run=GetComponent<InfiniteTowerRun>();PortalLoot=gameObject.AddComponent<GauntletPortalLoot>();Fortress=gameObject.AddComponent<FortressController>();Companies=gameObject.AddComponent<GauntletCompanies>();Economy=gameObject.AddComponent<GauntletEconomy>();Shop=gameObject.AddComponent<GauntletShop>();Meta=gameObject.AddComponent<GauntletMetaprogression>();Ascension=gameObject.AddComponent<GauntletAscension>();Loot=gameObject.AddComponent<GauntletLootInstancing>();gameObject.AddComponent<GauntletObjective>();}
    /// <summary>
    /// Runs only on the server and only while the phase is Cold. FinalAdvantage never drops below
    /// StartingAdvantage: a start of 7 and a final of 5 gives 7. The arena RNG derives from the run
    /// seed, so the same seed reproduces its sequence.
    /// </summary>
    internal void InitializeHost(){if(!NetworkServer.active||Flow.Phase!=GauntletPhase.Cold)return;StartingAdvantage=GauntletConfig.StartingLevelAdvantage.Value;FinalAdvantage=Mathf.Max(StartingAdvantage,GauntletConfig.FinalLevelAdvantage.Value);EnemyLimit=GauntletConfig.EnemyLimit.Value;ArenaRadius=GauntletConfig.ArenaRadius.Value;DropMultiplier=GauntletConfig.DropMultiplier.Value;CollectLoot=GauntletConfig.CollectPortalLoot.Value;MinimumScaling=GauntletConfig.MinimumScaling.Value;GoldMultiplier=GauntletConfig.FortressGoldMultiplier.Value;StartingGold=GauntletConfig.FortressStartingGold.Value;RenownMultiplier=GauntletConfig.RenownMultiplier.Value;Companies.ConfiguredCapacity=GauntletConfig.MaxCompanies.Value;Meta.Initialize();Economy.Initialize(this);AllowLoop=GauntletConfig.AllowEndlessContinuation.Value;ArenaRng=new Xoroshiro128Plus(Run.seed^0x42415A414152UL);Flow.Start();GauntletCatalogue.Prepare(this);}
    /// <summary>
    /// Waves tick on every peer. The broadcast interval uses unscaled time, so time scaling does
    /// not stretch its one second.
    /// </summary>
    private void FixedUpdate(){GauntletWaves.Tick(this);if(!NetworkServer.active||ShuttingDown||Flow.Phase==GauntletPhase.Cold||Time.unscaledTime<nextSnapshot)return;nextSnapshot=Time.unscaledTime+1f;GauntletNetwork.Broadcast(this);}
    private void OnDestroy(){GauntletArena.CleanUp(this);if(StartingSceneCollection)UnityEngine.Object.Destroy(StartingSceneCollection);}
    /// <summary>
    /// Clients apply the host's RemoteEnemyLevel directly. The host clamps the player team level
    /// into int range. After the first cycle it treats every round as round 10, so cycle 2 round 3
    /// already uses the final advantage.
    /// </summary>
    internal void UpdateLevelFloor(int previousLevel=-1){if(!Run){return;}if(!NetworkServer.active){NativeAccess.RaiseEnemyLevel(Run,RemoteEnemyLevel,previousLevel);return;}if(!TeamManager.instance||Flow.Round<1||!ArenaReady||ShuttingDown)return;int playerLevel=(int)Math.Min((uint)int.MaxValue,TeamManager.instance.GetTeamLevel(TeamIndex.Player));int effectiveRound=Flow.Cycle>1?GauntletPlan.RoundsPerCycle:Flow.Round;NativeAccess.RaiseEnemyLevel(Run,GauntletPlan.EnemyLevelFloor(Run.ambientLevelFloor,playerLevel,effectiveRound,StartingAdvantage,FinalAdvantage),previousLevel);}
}}
