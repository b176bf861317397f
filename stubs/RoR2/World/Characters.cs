// Stand-in for the game's characters (the game is not available here): masters (the persistent "mind": team, money,
// inventory, minion ownership, body spawning and death bookkeeping), bodies (stats recalculated from level, items,
// buffs and the R2API stat hook), teams and their levels, the body/master catalogs, hurt boxes, and deployables.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }
    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }
    public enum BodyIndex { None = -1 }
    public enum MasterIndex { None = -1 }
    public enum DeployableSlot { EngiMine, EngiTurret, BeetleGuardAlly, EngiBubbleShield, LoaderPylon, EngiSpiderMine, NullifierAlly, ParentPodAlly, ParentAlly, PowerWard, CrippleWard, DeathProjectile, RoboBallMini, GummyClone, RoboBallRedBuddy, RoboBallGreenBuddy, VoidMegaCrabItem, DroneWeaponsDrone, MinorConstructOnKill, CaptainSupplyDrop, None }

    public partial class CharacterMaster : NetworkBehaviour
    {
        static readonly List<CharacterMaster> instances = new();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instances.AsReadOnly();
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool destroyOnBodyDeath = true;
        public uint money;
        public Vector3 deathFootPosition;
        public bool lostBodyToDeath;
        public GameObject bodyInstanceObject;
        public List<(Deployable deployable, DeployableSlot slot)> deployablesList = new();
        public event Action<CharacterBody> onBodyStart, onBodyDeath;
        public static event Action<CharacterMaster> onStartGlobal;

        public Inventory inventory => GetComponent<Inventory>() ?? gameObject.AddComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>() ?? gameObject.AddComponent<MinionOwnership>();
        public bool hasBody => bodyInstanceObject;
        public MasterIndex masterIndex => MasterCatalog.FindMasterIndex(gameObject);

        void Awake() { instances.Add(this); deployablesList = new(); }
        void Start() => onStartGlobal?.Invoke(this);
        void OnDestroy() { instances.Remove(this); CombatSquad.MasterGone(this); }

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;
        /// <summary>
        /// trackForStats is ignored in this stub, unlike the game, which uses the call to record
        /// collected gold in run statistics. Here money only grows and stops at uint.MaxValue:
        /// 4294967290 plus 10 gives 4294967295.
        /// </summary>
        public void GiveMoney(uint amount, bool trackForStats = true) => money = (uint)Math.Min(uint.MaxValue, (ulong)money + amount);

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var obj = Instantiate(bodyPrefab, position, rotation);
            var body = obj.GetComponent<CharacterBody>();
            body.masterObject = gameObject;
            bodyInstanceObject = obj; lostBodyToDeath = false;
            var team = obj.GetComponent<TeamComponent>() ?? obj.AddComponent<TeamComponent>();
            team.teamIndex = teamIndex;
            body.RecalculateStats();
            if (body.healthComponent) { body.healthComponent.health = body.maxHealth; body.healthComponent.shield = body.maxShield; }
            if (NetworkServer.active) NetworkServer.Spawn(obj);
            foreach (var ai in GetComponents<CharacterAI.BaseAI>()) ai.OnBodyStart(body);
            onBodyStart?.Invoke(body);
            CharacterBody.RaiseStart(body);
            return body;
        }
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation)
        {
            var old = GetBody();
            if (old) { old.masterObject = null; NetworkServer.Destroy(old.gameObject); }
            return SpawnBody(footPosition, rotation);
        }
        public bool IsDeadAndOutOfLivesServer() => lostBodyToDeath && !(GetBody() is CharacterBody b && b.healthComponent && b.healthComponent.alive);

        // The body's death: recorded here; an NPC master without a player removes itself shortly after.
        public void OnBodyDeath(CharacterBody body)
        {
            // This stub checks no items on death, so nothing like an extra-life revive happens.
            // The game's OnBodyDeath can schedule a respawn for a master that still holds one.
            if (!body || body != GetBody()) return;
            lostBodyToDeath = true; deathFootPosition = body.footPosition;
            onBodyDeath?.Invoke(body);
            if (destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 1f);
            else if (playerCharacterMasterController && Run.instance) Run.instance.OnPlayerBodyDeath();
        }
        public void TrueKill()
        {
            var body = GetBody();
            if (body && body.healthComponent && body.healthComponent.alive) body.healthComponent.Suicide();
            lostBodyToDeath = true;
            if (destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 1f);
        }

        public void AddDeployable(Deployable deployable, DeployableSlot slot) => On.RoR2.CharacterMaster.Call_AddDeployable(AddDeployableNative, this, deployable, slot);
        static void AddDeployableNative(CharacterMaster self, Deployable deployable, DeployableSlot slot)
        {
            // In this stub no per-slot limit is kept: every deployable is appended, and
            // GetDeployableCount can grow without bound. The game instead undeploys the oldest
            // deployable of a slot once that slot's limit is passed.
            if (!deployable) return;
            deployable.ownerMaster = self;
            self.deployablesList.Add((deployable, slot));
        }
        public int GetDeployableCount(DeployableSlot slot) => deployablesList.Count(d => d.deployable && d.slot == slot);
    }

    public partial class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
        /// <summary>
        /// In this stub only the field is set. The game's MinionOwnership also moves the minion
        /// into its owner's minion group and raises owner-changed events, which this stub does
        /// without.
        /// </summary>
        public void SetOwner(CharacterMaster newOwner) => ownerMaster = newOwner;
    }

    public partial class Deployable : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
        public UnityEngine.Events.UnityEvent onUndeploy = new();
        void Awake() => onUndeploy = new();
        void OnDestroy() { if (ownerMaster) ownerMaster.deployablesList.RemoveAll(d => d.deployable == this || !d.deployable); }
    }

    public partial class CharacterBody : NetworkBehaviour
    {
        [Flags] public enum BodyFlags : uint
        {
            None = 0, IgnoreFallDamage = 1, Mechanical = 2, Masterless = 4, ImmuneToGoo = 8, IsSprinting = 16, ResistantToAOE = 32, HasBackstabPassive = 64,
            SprintAnyDirection = 128, HasBackstabImmunity = 256, OverheatImmune = 512, Void = 1024, ImmuneToExecutes = 2048, ImmuneToVoidDeath = 4096,
            IgnoreItemUpdates = 8192, Devotion = 16384, IgnoreKnockback = 32768, ImmuneToLava = 65536, IgnoreTimedBuffLoss = 131072, IgnoreFear = 262144, UsesAmbientLevel = 524288
        }
        static readonly List<CharacterBody> instances = new();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;
        internal static void RaiseStart(CharacterBody body) => onBodyStartGlobal?.Invoke(body);

        public string baseNameToken = "", subtitleNameToken = "";
        public BodyFlags bodyFlags;
        public float baseMaxHealth = 100, levelMaxHealth = 30, baseRegen = 1, levelRegen = .2f, baseMaxShield, levelMaxShield, baseMoveSpeed = 7, levelMoveSpeed,
            baseAcceleration = 80, baseJumpPower = 15, baseDamage = 12, levelDamage = 2.4f, baseAttackSpeed = 1, levelAttackSpeed, baseCrit = 1, levelCrit, baseArmor, levelArmor;
        public bool isChampion, isNotFlying = true, autoCalculateLevelStats;
        public float radius = 1f;
        public HullClassification hullClassification;
        public GameObject masterObject;
        public Transform coreTransform;
        public float level { get; private set; } = 1;
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        int[] buffs = Array.Empty<int>();
        List<(BuffIndex buff, float timer)> timedBuffs = new();

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public Inventory inventory => master ? master.inventory : null;
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public HurtBoxGroup hurtBoxGroup => modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : GetComponentInChildren<HurtBoxGroup>();
        public HurtBox mainHurtBox => hurtBoxGroup ? hurtBoxGroup.mainHurtBox : GetComponentInChildren<HurtBox>();
        public bool isFlying { get => !isNotFlying; set => isNotFlying = !value; }
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool isElite => Enumerable.Range(0, buffs.Length).Any(i => buffs[i] > 0 && BuffCatalog.GetBuffDef((BuffIndex)i) is BuffDef d && d.isElite);
        public bool isBoss => master && master.isBoss;
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position + Vector3.up * radius;
        public Vector3 footPosition => transform.position;
        public BodyIndex bodyIndex => BodyCatalog.FindBodyIndex(gameObject);
        public string GetDisplayName() => Language.GetString(baseNameToken);

        void Awake() { instances.Add(this); buffs = Array.Empty<int>(); timedBuffs = new(); RecalculateStats(); }
        void OnDestroy() => instances.Remove(this);

        /// <summary>
        /// This stat formula is far smaller than the game's. Only BoostHp and BoostDamage (+10% per
        /// stack), UseAmbientLevel and each buff's armor, move-speed and attack-speed factors feed
        /// in, and of the R2API hook only damageTotalMult is read. Sprinting and all other items
        /// change nothing. Example: at team level 3 with base 100 and level 30 health, maxHealth is
        /// 100 + 30 × 2 = 160; with 2 BoostHp it is 160 × 1.2 = 192, and a living body gains the 32
        /// difference as health.
        /// </summary>
        public void RecalculateStats()
        {
            var inv = inventory; var team = teamComponent ? teamComponent.teamIndex : TeamIndex.None;
            float lvl = TeamManager.instance && team != TeamIndex.None ? TeamManager.instance.GetTeamLevel(team) : 1;
            if (inv && inv.GetItemCount(RoR2Content.Items.UseAmbientLevel) > 0 && Run.instance) lvl = Math.Max(lvl, Run.instance.ambientLevelFloor);
            level = Math.Max(1, lvl); float up = level - 1;
            int hp = inv ? inv.GetItemCount(RoR2Content.Items.BoostHp) : 0, dmg = inv ? inv.GetItemCount(RoR2Content.Items.BoostDamage) : 0;
            var args = R2API.RecalculateStatsAPI.Collect(this);
            float oldMax = maxHealth;
            maxHealth = Math.Max(1f, (baseMaxHealth + levelMaxHealth * up) * (1 + .1f * hp));
            maxShield = baseMaxShield + levelMaxShield * up;
            regen = baseRegen + levelRegen * up;
            damage = (baseDamage + levelDamage * up) * (1 + .1f * dmg) * args.damageTotalMult;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * up;
            crit = baseCrit + levelCrit * up;
            armor = baseArmor + levelArmor * up;
            float speed = 1f;
            for (int i = 0; i < buffs.Length; i++)
                if (buffs[i] > 0 && BuffCatalog.GetBuffDef((BuffIndex)i) is BuffDef d) { armor += d.armorBonus * buffs[i]; speed *= d.moveSpeedMultiplier; attackSpeed *= d.attackSpeedMultiplier; }
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * up) * speed;
            var health = healthComponent;
            if (health && oldMax > 0 && maxHealth > oldMax && health.alive) health.health += maxHealth - oldMax;
            if (health && health.health > maxHealth) health.health = maxHealth;
        }

        int Index(BuffDef def) => def ? (int)def.buffIndex : -1;
        public int GetBuffCount(BuffIndex buffType) => (int)buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        /// <summary>
        /// In this stub buffs can be added on any peer and are not sent to clients. Stats are also
        /// recalculated at once on every change. The game's AddBuff is server-only, and it marks
        /// stats dirty and recalculates them later.
        /// </summary>
        public void AddBuff(BuffIndex buffType)
        {
            if ((int)buffType < 0) return;
            if (buffs.Length <= (int)buffType) Array.Resize(ref buffs, BuffCatalog.buffCount);
            var def = BuffCatalog.GetBuffDef(buffType);
            buffs[(int)buffType] = def && !def.canStack ? 1 : buffs[(int)buffType] + 1;
            RecalculateStats();
        }
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType) { if (GetBuffCount(buffType) <= 0) return; buffs[(int)buffType]--; RecalculateStats(); }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            int existing = timedBuffs.FindIndex(t => t.buff == buffDef.buffIndex);
            if (!buffDef.canStack && existing >= 0) { timedBuffs[existing] = (buffDef.buffIndex, Math.Max(duration, timedBuffs[existing].timer)); return; }
            timedBuffs.Add((buffDef.buffIndex, duration)); AddBuff(buffDef);
        }
        public void AddTimedBuff(BuffIndex buffType, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(buffType), duration);
        public void ClearTimedBuffs(BuffDef buffDef) { foreach (var t in timedBuffs.Where(t => t.buff == buffDef.buffIndex).ToList()) { timedBuffs.Remove(t); RemoveBuff(t.buff); } }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, timer) = timedBuffs[i]; timer -= Time.fixedDeltaTime;
                if (timer > 0) { timedBuffs[i] = (buff, timer); continue; }
                timedBuffs.RemoveAt(i); RemoveBuff(buff);
            }
        }

        public VisibilityLevel GetVisibilityLevel(CharacterBody observer) => GetVisibilityLevel(observer && observer.teamComponent ? observer.teamComponent.teamIndex : TeamIndex.None);
        public VisibilityLevel GetVisibilityLevel(TeamIndex observerTeam)
            => HasBuff(RoR2Content.Buffs.Cloak) && (!teamComponent || teamComponent.teamIndex != observerTeam) ? VisibilityLevel.Cloaked : VisibilityLevel.Visible;
    }

    public partial class CharacterMaster { public bool isBoss; }

    public partial class ModelLocator : MonoBehaviour { public Transform modelTransform; public bool dontDetatchFromParent; }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye, isSniperTarget;
        public short indexInGroup;
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    }

    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new(typeof(GenericCharacterDeath));
        public void OnDeath() { if (deathStateMachine) deathStateMachine.SetState(EntityStateMachine.Instantiate(deathState)); }
    }

    public partial class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent>[] members = Enumerable.Range(0, (int)TeamIndex.Count).Select(_ => new List<TeamComponent>()).ToArray();
        static readonly ReadOnlyCollection<TeamComponent>[] readOnly = members.Select(m => m.AsReadOnly()).ToArray();
        static readonly ReadOnlyCollection<TeamComponent> empty = new List<TeamComponent>().AsReadOnly();
        TeamIndex team = TeamIndex.None; bool listed;
        public bool hideAllyCardDisplay, hideIndicator;
        public GameObject indicator;
        public TeamIndex teamIndex { get => team; set { Unlist(); team = value; if (isActiveAndEnabled) List(); if (body) body.RecalculateStats(); } }
        public CharacterBody body => GetComponent<CharacterBody>();
        void List() { if (team > TeamIndex.None && team < TeamIndex.Count && !listed) { members[(int)team].Add(this); listed = true; } }
        void Unlist() { if (listed && team > TeamIndex.None && team < TeamIndex.Count) members[(int)team].Remove(this); listed = false; }
        void OnEnable() => List();
        void OnDisable() => Unlist();
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => teamIndex > TeamIndex.None && teamIndex < TeamIndex.Count ? readOnly[(int)teamIndex] : empty;
        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (!gameObject) return TeamIndex.None;
            var t = gameObject.GetComponent<TeamComponent>();
            if (t) return t.teamIndex;
            var m = gameObject.GetComponent<CharacterMaster>();
            return m ? m.teamIndex : TeamIndex.None;
        }
        public void RequestDefaultIndicator(GameObject indicatorPrefab)
        {
            if (!indicatorPrefab || hideIndicator || indicator) return;
            indicator = Instantiate(indicatorPrefab, transform);
        }
    }

    public partial class TeamDef { public string nameToken; public int softCharacterLimit = 40; public bool friendlyFireAllowed; }
    public static partial class TeamCatalog
    {
        static readonly TeamDef[] defs = Enumerable.Range(0, (int)TeamIndex.Count).Select(i => new TeamDef { nameToken = "TEAM_" + (TeamIndex)i }).ToArray();
        public static TeamDef GetTeamDef(TeamIndex teamIndex) => teamIndex > TeamIndex.None && teamIndex < TeamIndex.Count ? defs[(int)teamIndex] : null;
    }

    // Team experience and levels; the monster teams follow the run's ambient level (see Run.OnAmbientLevelUp).
    public partial class TeamManager : NetworkBehaviour
    {
        public static TeamManager instance;
        public const uint naturalLevelCap = 99;
        readonly ulong[] experience = new ulong[(int)TeamIndex.Count];
        readonly uint[] levels = Enumerable.Repeat(1u, (int)TeamIndex.Count).ToArray();
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        public static ulong GetExperienceForLevel(uint level) => level <= 1 ? 0 : (ulong)(20.0 * (Math.Pow(1.55, level - 1) - 1) / .55);
        public static uint FindLevelForExperience(ulong experience) { uint l = 1; while (l < naturalLevelCap && GetExperienceForLevel(l + 1) <= experience) l++; return l; }
        static bool Valid(TeamIndex t) => t > TeamIndex.None && t < TeamIndex.Count;
        public uint GetTeamLevel(TeamIndex teamIndex) => Valid(teamIndex) ? levels[(int)teamIndex] : 1;
        public ulong GetTeamExperience(TeamIndex teamIndex) => Valid(teamIndex) ? experience[(int)teamIndex] : 0;
        public ulong GetTeamCurrentLevelExperience(TeamIndex teamIndex) => GetExperienceForLevel(GetTeamLevel(teamIndex));
        public ulong GetTeamNextLevelExperience(TeamIndex teamIndex) => GetExperienceForLevel(GetTeamLevel(teamIndex) + 1);
        public void GiveTeamExperience(TeamIndex teamIndex, ulong amount)
        {
            if (!Valid(teamIndex)) return;
            ulong e = experience[(int)teamIndex]; experience[(int)teamIndex] = e > ulong.MaxValue - amount ? ulong.MaxValue : e + amount;
            SetLevel(teamIndex, FindLevelForExperience(experience[(int)teamIndex]));
        }
        public void SetTeamExperience(TeamIndex teamIndex, ulong newExperience) { if (!Valid(teamIndex)) return; experience[(int)teamIndex] = newExperience; SetLevel(teamIndex, FindLevelForExperience(newExperience)); }
        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel) { if (!Valid(teamIndex)) return; experience[(int)teamIndex] = GetExperienceForLevel(newLevel); SetLevel(teamIndex, Math.Max(1, newLevel)); }
        void SetLevel(TeamIndex teamIndex, uint newLevel)
        {
            uint old = levels[(int)teamIndex]; levels[(int)teamIndex] = newLevel;
            if (old == newLevel) return;
            foreach (var member in TeamComponent.GetTeamMembers(teamIndex).ToArray()) if (member && member.body) member.body.RecalculateStats();
            if (newLevel > old) GlobalEventManager.RaiseTeamLevelUp(teamIndex);
        }
        public void GiveTeamMoney(TeamIndex teamIndex, uint money)
        {
            var players = PlayerCharacterMasterController.instances.Where(p => p && p.master && p.master.teamIndex == teamIndex).ToArray();
            if (players.Length == 0 || money == 0) return;
            uint each = (uint)Math.Ceiling(money / (double)players.Length);
            foreach (var p in players) p.master.GiveMoney(each);
        }
    }

    public static partial class BodyCatalog
    {
        static readonly List<GameObject> bodies = new();
        public static int bodyCount => bodies.Count;
        public static IEnumerable<GameObject> allBodyPrefabs => bodies;
        // Stand-in only: the content bootstrap (and R2API's ContentAddition) register body prefabs here.
        public static void Register(GameObject prefab) { if (prefab && !bodies.Contains(prefab)) bodies.Add(prefab); }
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < bodies.Count ? bodies[(int)index] : null;
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex index) => GetBodyPrefab(index)?.GetComponent<CharacterBody>();
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)bodies.FindIndex(b => b && b.name == bodyName);
        public static BodyIndex FindBodyIndex(GameObject bodyObject) => bodyObject ? FindBodyIndex(bodyObject.name.Replace("(Clone)", "")) : BodyIndex.None;
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static string GetBodyName(BodyIndex index) => GetBodyPrefab(index)?.name;
    }

    public static partial class MasterCatalog
    {
        static readonly List<GameObject> masters = new();
        public static IEnumerable<CharacterMaster> allMasters => masters.Select(m => m.GetComponent<CharacterMaster>());
        public static void Register(GameObject prefab) { if (prefab && !masters.Contains(prefab)) masters.Add(prefab); }
        public static GameObject GetMasterPrefab(MasterIndex index) => index >= 0 && (int)index < masters.Count ? masters[(int)index] : null;
        public static MasterIndex FindMasterIndex(string masterName) => (MasterIndex)masters.FindIndex(m => m && m.name == masterName);
        public static MasterIndex FindMasterIndex(GameObject masterObject) => masterObject ? FindMasterIndex(masterObject.name.Replace("(Clone)", "")) : MasterIndex.None;
        public static GameObject FindMasterPrefab(string masterName) => GetMasterPrefab(FindMasterIndex(masterName));
    }
}
