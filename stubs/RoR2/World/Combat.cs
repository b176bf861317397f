// Stand-in for the game's combat (the game is not available here): health that drops under damage (armor, barrier,
// shield, health) and a death that raises the global events, pays the death rewards (experience to the killer's
// team, gold) and tells the master; area blasts, orbs delivered at once, damage over time, buffs, elites, and the
// small Util helpers the callers use. Effects and sounds are plain objects and no-ops.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Damage reaches a character only on the server: TakeDamage doubles crits, scales by armor,
    /// drains barrier, then shield, then health. On the first drop to zero it passes one
    /// DamageReport to GlobalEventManager.OnCharacterDeath, whose DeathRewards feed experience and
    /// gold to TeamManager. Blasts, orbs and damage-over-time ticks all end in the same TakeDamage
    /// call. Buffs and elites are registered in BuffCatalog from the RoR2Content static
    /// constructors on first access.
    /// </summary>
    [Flags] public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, IgniteOnHit = 4, SlowOnHit = 8, BypassOneShotProtection = 16, BypassBlock = 32, DoT = 64, AOE = 128, Silent = 256 }
    public enum DamageColorIndex : byte { Default, Heal, Item, Bleed, Fragile, DeathMark, Poison, CritHeal, WeakPoint, Void, Sniper, Count }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }
    public partial struct ProcChainMask { public uint mask; }

    public partial class DamageInfo
    {
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
    }

    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster, attackerOwnerMaster;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex;
        public readonly float damageDealt, combinedHealthBeforeDamage;
        public readonly bool victimIsElite, victimIsBoss, victimIsChampion;
        public GameObject attacker => damageInfo.attacker;
        /// <summary>
        /// Always false in this stub, while the game derives it from the fall-damage flag of the
        /// damage type.
        /// </summary>
        public bool isFallDamage => false;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt; this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null; victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            victimIsElite = victimBody && victimBody.isElite; victimIsChampion = victimBody && victimBody.isChampion; victimIsBoss = victimMaster && victimMaster.isBoss;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterMaster>() : null;
            attackerOwnerMaster = attackerMaster && attackerMaster.minionOwnership.ownerMaster ? attackerMaster.minionOwnership.ownerMaster : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(damageInfo.attacker);
        }
    }

    public partial class HealthComponent : NetworkBehaviour
    {
        public float health = 100, shield, barrier;
        public bool godMode;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : health;
        public float fullShield => body ? body.maxShield : 0;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float fullBarrier => fullCombinedHealth;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => combinedHealth / Math.Max(1f, fullCombinedHealth);
        public bool alive => health > 0;
        public float Networkhealth { get => health; set => health = value; }
        bool dead;

        public void RechargeShieldFull() => shield = fullShield;
        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);
        public void AddBarrier(float value) { if (alive) barrier = Math.Min(fullBarrier, barrier + Math.Max(0, value)); }
        /// <summary>
        /// The proc chain mask and nonRegen are ignored here and the amount is applied unscaled,
        /// while the game applies healing multipliers and heal events when it heals.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0) return 0;
            float before = health; health = Math.Min(fullHealth, health + amount); return health - before;
        }
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = DamageType.Generic)
            => TakeDamage(new DamageInfo { damage = Math.Max(1f, combinedHealth) * 10f, attacker = killerOverride, inflictor = inflictorOverride, position = transform.position, damageType = damageType | DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection, procCoefficient = 0 });

        public void TakeDamage(DamageInfo damageInfo) { if (NetworkServer.active && damageInfo != null) On.RoR2.HealthComponent.Call_TakeDamageProcess(TakeDamageProcessNative, this, damageInfo); }
        public void TakeDamageProcess(DamageInfo damageInfo) => On.RoR2.HealthComponent.Call_TakeDamageProcess(TakeDamageProcessNative, this, damageInfo);
        /// <summary>
        /// This stub never reads BypassBlock, BypassOneShotProtection or the force, so there is no
        /// blocking, no one-shot protection and no knockback, all of which the game's damage path
        /// applies.
        /// </summary>
        static void TakeDamageProcessNative(HealthComponent self, DamageInfo info)
        {
            var b = self.body;
            if (!self.alive || self.godMode || info.rejected || b && (b.HasBuff(RoR2Content.Buffs.Immune) || b.HasBuff(RoR2Content.Buffs.HiddenInvincibility))) return;
            float amount = info.damage * (info.crit ? 2f : 1f);
            float armor = b && (info.damageType & DamageType.BypassArmor) == 0 ? b.armor : 0;
            amount *= armor >= 0 ? 1f - armor / (armor + 100f) : 2f - 100f / (100f - armor);
            float before = self.combinedHealth, left = Math.Max(0, amount);
            float take = Math.Min(self.barrier, left); self.barrier -= take; left -= take;
            take = Math.Min(self.shield, left); self.shield -= take; left -= take;
            self.health -= left;
            if ((info.damageType & DamageType.NonLethal) != 0 && self.health < 1) self.health = 1;
            var report = new DamageReport(info, self, amount, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (b && b.master) foreach (var ai in b.master.GetComponents<CharacterAI.BaseAI>()) ai.OnBodyDamaged(report);
            if (self.health <= 0 && !self.dead) { self.health = 0; self.dead = true; GlobalEventManager.instance.OnCharacterDeath(report); }
        }
        void FixedUpdate()
        {
            if (!NetworkServer.active || !alive || !body) return;
            if (body.regen > 0 && health < fullHealth) health = Math.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
            if (barrier > 0) barrier = Math.Max(0, barrier - fullBarrier / 30f * Time.fixedDeltaTime);
        }
    }

    // Stand-in only: the game's manager objects made on first use (they live outside the stage scenes).
    public static partial class Singletons
    {
        public static T Make<T>() where T : Component { var g = new GameObject(typeof(T).Name); UnityEngine.Object.DontDestroyOnLoad(g); return g.AddComponent<T>(); }
    }

    public partial class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager single;
        public static GlobalEventManager instance => single ? single : single = Singletons.Make<GlobalEventManager>();
        public static event Action<DamageReport> onCharacterDeathGlobal, onServerDamageDealt;
        public static event Action<TeamIndex> onTeamLevelUp;
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void RaiseTeamLevelUp(TeamIndex team) => onTeamLevelUp?.Invoke(team);
        // A death on the server: the victim's death rewards, the global death event, then the master's bookkeeping.
        public void OnCharacterDeath(DamageReport report)
        {
            var body = report.victimBody;
            if (body) foreach (var rewards in body.GetComponents<DeathRewards>()) rewards.OnKilledServer(report);
            onCharacterDeathGlobal?.Invoke(report);
            if (body)
            {
                foreach (var death in body.GetComponents<CharacterDeathBehavior>()) death.OnDeath();
                if (body.master) body.master.OnBodyDeath(body);
                Destroy(body.gameObject);
            }
            else if (report.victim) Destroy(report.victim.gameObject);
        }
    }

    public partial class DeathRewards : MonoBehaviour
    {
        public uint goldReward, expReward;
        public PickupDropTable bossDropTable;
        public void OnKilledServer(DamageReport damageReport) => On.RoR2.DeathRewards.Call_OnKilledServer(OnKilledServerNative, this, damageReport);
        static void OnKilledServerNative(DeathRewards self, DamageReport report)
        {
            if (report == null) return;
            var at = report.victimBody ? report.victimBody.corePosition : self.transform.position;
            if (report.attackerBody && ExperienceManager.instance) ExperienceManager.instance.AwardExperience(at, report.attackerBody, self.expReward);
            if (TeamManager.instance && report.attackerTeamIndex != TeamIndex.None) TeamManager.instance.GiveTeamMoney(report.attackerTeamIndex, self.goldReward);
        }
    }

    // Experience orbs arrive at once: the amount goes to the receiving body's team.
    public partial class ExperienceManager : MonoBehaviour
    {
        static ExperienceManager single;
        public static ExperienceManager instance => single ? single : single = Singletons.Make<ExperienceManager>();
        public void AwardExperience(Vector3 origin, CharacterBody body, ulong amount) => On.RoR2.ExperienceManager.Call_AwardExperience(AwardExperienceNative, this, origin, body, amount);
        static void AwardExperienceNative(ExperienceManager self, Vector3 origin, CharacterBody body, ulong amount)
        {
            if (body && body.teamComponent && TeamManager.instance) TeamManager.instance.GiveTeamExperience(body.teamComponent.teamIndex, amount);
        }
    }

    public partial class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public partial struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public TeamIndex teamIndex;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
        public Result Fire()
        {
            int hits = 0;
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (attacker && body.gameObject == attacker && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
                if (team == teamIndex && !(attacker && body.gameObject == attacker && attackerFiltering == AttackerFiltering.AlwaysHitSelf)) continue;
                float d = (body.corePosition - position).magnitude - body.radius;
                if (d > radius) continue;
                float scale = falloffModel == FalloffModel.None ? 1f : falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(d / Math.Max(.01f, radius)) * .75f : d <= radius * .25f ? 1f : .5f;
                body.healthComponent.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, position = body.corePosition, damage = baseDamage * scale, crit = crit, damageType = damageType | DamageType.AOE, damageColorIndex = damageColorIndex, procCoefficient = procCoefficient });
                hits++;
            }
            return new Result { hitCount = hits };
        }
    }

    public enum BuffIndex { None = -1 }
    public partial class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack, isDebuff, isElite, isCooldown, isHidden;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public EliteDef eliteDef;
        // Stand-in only: the stat effect the buff has in CharacterBody.RecalculateStats.
        public float armorBonus, moveSpeedMultiplier = 1f, attackSpeedMultiplier = 1f;
    }
    public static partial class BuffCatalog
    {
        static readonly List<BuffDef> defs = new();
        public static int buffCount => defs.Count;
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < defs.Count ? defs[(int)buffIndex] : null;
        public static BuffIndex FindBuffIndex(string buffName) => defs.FirstOrDefault(d => d.name == buffName)?.buffIndex ?? BuffIndex.None;
        public static BuffDef Register(BuffDef def) { if (def.buffIndex == BuffIndex.None) { def.buffIndex = (BuffIndex)defs.Count; defs.Add(def); } return def; }
    }

    public partial class EliteDef : ScriptableObject
    {
        public string modifierToken;
        public EquipmentDef eliteEquipmentDef;
        public float healthBoostCoefficient = 4f, damageBoostCoefficient = 2f;
        public Color color = Color.white;
    }

    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            public static BuffDef Immune, HiddenInvincibility, Cloak, Slow50, Slow60, Slow80, Weak, Pulverized, Cripple, Entangle, Nullified, ArmorBoost,
                WarCryBuff, TeamWarCry, OnFire, Bleeding, AffixRed, AffixBlue;
            static Buffs()
            {
                BuffDef B(string name, bool debuff = false, float armor = 0, float speed = 1, float attack = 1, bool stack = false, bool elite = false)
                {
                    var d = ScriptableObject.CreateInstance<BuffDef>(); d.name = "bd" + name; d.isDebuff = debuff; d.armorBonus = armor; d.moveSpeedMultiplier = speed;
                    d.attackSpeedMultiplier = attack; d.canStack = stack; d.isElite = elite; return BuffCatalog.Register(d);
                }
                Immune = B("Immune"); HiddenInvincibility = B("HiddenInvincibility"); Cloak = B("Cloak");
                Slow50 = B("Slow50", true, speed: .5f); Slow60 = B("Slow60", true, speed: .4f); Slow80 = B("Slow80", true, speed: .2f);
                Weak = B("Weak", true, armor: -30, speed: .6f); Pulverized = B("Pulverized", true, armor: -60); Cripple = B("Cripple", true, armor: -20, speed: .5f);
                Entangle = B("Entangle", true, speed: 0); Nullified = B("Nullified", true, speed: 0); ArmorBoost = B("ArmorBoost", armor: 200);
                WarCryBuff = B("WarCryBuff", speed: 1.5f, attack: 2f); TeamWarCry = B("TeamWarCry", speed: 1.5f, attack: 1.5f);
                OnFire = B("OnFire", true); Bleeding = B("Bleeding", true, stack: true); AffixRed = B("AffixRed", elite: true); AffixBlue = B("AffixBlue", elite: true);
            }
        }
        public static partial class Elites
        {
            public static EliteDef Fire, Lightning;
            static Elites()
            {
                EliteDef E(string name, BuffDef buff, Color color) { var e = ScriptableObject.CreateInstance<EliteDef>(); e.name = "ed" + name; e.modifierToken = "ELITE_MODIFIER_" + name.ToUpperInvariant(); e.color = color; buff.eliteDef = e; return e; }
                Fire = E("Fire", Buffs.AffixRed, new Color(1f, .4f, .2f)); Lightning = E("Lightning", Buffs.AffixBlue, new Color(.3f, .5f, 1f));
            }
            public static BuffDef BuffOf(EliteDef elite) => elite == Fire ? Buffs.AffixRed : elite == Lightning ? Buffs.AffixBlue : null;
        }
    }

    // Damage over time on a victim: each dot ticks its attacker's damage share until it runs out.
    public partial class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, StrongerBurn, Count }
        sealed class Dot { public GameObject attacker; public DotIndex index; public float remaining, damagePerTick, timer; }
        readonly List<Dot> dots = new();
        const float interval = .25f;
        static float Coefficient(DotIndex i) => i switch { DotIndex.Burn or DotIndex.StrongerBurn => .5f, DotIndex.Bleed => .8f, DotIndex.Poison or DotIndex.Blight => .6f, _ => .5f };
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f, uint? maxStacksFromAttacker = null)
        {
            if (!NetworkServer.active || !victimObject || !victimObject.GetComponent<HealthComponent>() || dotIndex == DotIndex.None) return;
            var controller = victimObject.GetComponent<DotController>() ?? victimObject.AddComponent<DotController>();
            var attacker = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            float perSecond = (attacker ? attacker.damage : 10f) * Coefficient(dotIndex) * damageMultiplier;
            controller.dots.Add(new Dot { attacker = attackerObject, index = dotIndex, remaining = duration, damagePerTick = perSecond * interval });
            var body = victimObject.GetComponent<CharacterBody>();
            if (body && dotIndex is DotIndex.Burn or DotIndex.StrongerBurn) body.AddTimedBuff(RoR2Content.Buffs.OnFire, duration);
        }
        public bool HasDotActive(DotIndex dotIndex) => dots.Any(d => d.index == dotIndex);
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            var health = GetComponent<HealthComponent>();
            foreach (var dot in dots.ToList())
            {
                dot.timer += Time.fixedDeltaTime; dot.remaining -= Time.fixedDeltaTime;
                if (dot.timer >= interval && health && health.alive)
                {
                    dot.timer -= interval;
                    health.TakeDamage(new DamageInfo { attacker = dot.attacker, damage = dot.damagePerTick, damageType = DamageType.DoT, damageColorIndex = DamageColorIndex.Bleed, procCoefficient = 0, position = transform.position });
                }
                if (dot.remaining <= 0) dots.Remove(dot);
            }
        }
    }

    public partial class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public Color32 color;
        public GameObject rootObject;
    }
    // Effects are plain short-lived copies of their prefab (nothing is drawn).
    public static partial class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            effect.transform.localScale = Vector3.one * effectData.scale;
            UnityEngine.Object.Destroy(effect, 2f);
        }
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) => SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
    }

    public static partial class TeleportHelper
    {
        public partial struct TeleportBodyArgs { public CharacterBody body; public Vector3 targetPosition; public bool forceOutOfVehicle, resetStateMachines; }
        /// <summary>
        /// forceOutOfVehicle and resetStateMachines are dropped here and only the transform moves,
        /// while the game's helper honours both and moves the body through its motor.
        /// </summary>
        public static void TeleportBody(TeleportBodyArgs args) => TeleportBody(args.body, args.targetPosition);
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) { if (body) body.transform.position = targetFootPosition; }
    }

    public static partial class Util
    {
        static Xoroshiro128Plus rng = new(0);
        internal static void Reseed(ulong seed) => rng = new Xoroshiro128Plus(seed);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) => forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;
        /// <summary>
        /// Plays nothing and always returns 0 in this stub, while the game posts the sound event on
        /// the object and returns its playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => NetworkServer.active ? NetworkServer.FindLocalObject(networkInstanceId) : ClientScene.FindLocalObject(networkInstanceId);
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0) return false;
            bool Roll() => rng.RangeFloat(0f, 100f) < percentChance;
            bool result = Roll();
            for (int i = 0; i < Math.Abs((int)luck); i++) result = luck > 0 ? result || Roll() : result && Roll();
            return result;
        }
        /// <summary>
        /// Luck is fixed at 0 here, so the master's luck never changes the roll, while the game's
        /// overload uses the master's luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => CheckRoll(percentChance, 0f, effectOriginMaster);
        // The chance shrinks for enemies that give less experience than the level's standard enemy.
        public static float GetExpAdjustedDropChancePercent(float baseChancePercent, GameObject characterBodyObject)
        {
            var rewards = characterBodyObject ? characterBodyObject.GetComponent<DeathRewards>() : null;
            if (!rewards) return 0f;
            float standard = Run.instance ? 10f * Run.instance.difficultyCoefficient : 10f;
            return baseChancePercent * Mathf.Clamp(rewards.expReward / Math.Max(1f, standard), .5f, 1f);
        }
        public static string GetBestMasterName(CharacterMaster characterMaster)
        {
            if (!characterMaster) return "???";
            var user = characterMaster.playerCharacterMasterController ? characterMaster.playerCharacterMasterController.networkUser : null;
            if (user) return user.userName;
            var body = characterMaster.bodyPrefab ? characterMaster.bodyPrefab.GetComponent<CharacterBody>() : null;
            return body ? Language.GetString(body.baseNameToken) : characterMaster.name;
        }
        public static string GetBestBodyName(GameObject bodyObject) => bodyObject && bodyObject.GetComponent<CharacterBody>() is CharacterBody b && b ? (b.master ? GetBestMasterName(b.master) : Language.GetString(b.baseNameToken)) : "???";
    }
}

namespace RoR2.Orbs
{
    public enum LightningType { Ukulele, Tesla, BFG, TreePoisonDart, HuntressGlaive, Loader, RazorWire, CrocoDisease, MageLightning, Count }

    // Orbs are delivered at once: AddOrb calls OnArrival.
    public partial class OrbManager : MonoBehaviour
    {
        static OrbManager single;
        public static OrbManager instance => single ? single : single = Singletons.Make<OrbManager>();
        public void AddOrb(Orb orb) { if (orb != null && NetworkServer.active) { orb.Begin(); orb.OnArrival(); } }
    }

    public abstract partial class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    public partial class GenericDamageOrb : Orb
    {
        public float damageValue, procCoefficient = 1f;
        public GameObject attacker;
        public bool isCrit;
        public TeamIndex teamIndex;
        public DamageColorIndex damageColorIndex;
        public DamageType damageType;
        public override void OnArrival()
        {
            if (!target || !target.healthComponent) return;
            target.healthComponent.TakeDamage(new DamageInfo { damage = damageValue, attacker = attacker, crit = isCrit, procCoefficient = procCoefficient, damageColorIndex = damageColorIndex, damageType = damageType, position = target.transform.position });
        }
    }

    // Hits its target, then bounces to the nearest not-yet-hit enemy of the attacker's team within range.
    public partial class LightningOrb : GenericDamageOrb
    {
        public int bouncesRemaining;
        public float range = 20f, damageCoefficientPerBounce = 1f;
        public List<HealthComponent> bouncedObjects = new();
        public LightningType lightningType;
        public override void OnArrival()
        {
            if (!target || !target.healthComponent) return;
            base.OnArrival();
            bouncedObjects ??= new();
            bouncedObjects.Add(target.healthComponent);
            if (bouncesRemaining <= 0) return;
            var next = PickNextTarget(target.transform.position);
            if (!next) return;
            var orb = (LightningOrb)MemberwiseClone();
            orb.origin = target.transform.position; orb.target = next; orb.bouncesRemaining = bouncesRemaining - 1; orb.damageValue = damageValue * damageCoefficientPerBounce;
            OrbManager.instance.AddOrb(orb);
        }
        public HurtBox PickNextTarget(Vector3 position)
        {
            return CharacterBody.readOnlyInstancesList
                .Where(b => b && b.healthComponent && b.healthComponent.alive && b.teamComponent && b.teamComponent.teamIndex != teamIndex && !bouncedObjects.Contains(b.healthComponent)
                    && (b.corePosition - position).sqrMagnitude <= range * range && b.mainHurtBox)
                .OrderBy(b => (b.corePosition - position).sqrMagnitude).Select(b => b.mainHurtBox).FirstOrDefault();
        }
    }
}
