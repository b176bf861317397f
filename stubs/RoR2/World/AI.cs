// Stand-in for the game's monster and ally AI (RoR2.CharacterAI; the game is not available here): a brain on the
// master that keeps a target (the nearest visible enemy, players first when asked, the last attacker), walks its
// body straight toward it and hits it with the body's damage when within its skill drivers' reach. Plain vectors.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }
}

namespace RoR2.CharacterAI
{
    public partial class AISkillDriver : MonoBehaviour
    {
        public string customName = "";
        public SkillSlot skillSlot;
        public float minDistance, maxDistance = float.PositiveInfinity, minUserHealthFraction = float.NegativeInfinity, maxUserHealthFraction = float.PositiveInfinity;
    }

    public partial class BaseAI : MonoBehaviour
    {
        public partial class Target
        {
            public readonly BaseAI owner;
            GameObject target;
            public CharacterBody characterBody;
            public HealthComponent healthComponent;
            public HurtBox bestHurtBox;
            public Target(BaseAI owner) { this.owner = owner; }
            public GameObject gameObject
            {
                get => target;
                set { if (target == value) return; target = value; Update(); bestHurtBox = characterBody ? characterBody.mainHurtBox : null; }
            }
            public void Update()
            {
                if (!target) { Reset(); return; }
                characterBody = target.GetComponent<CharacterBody>(); healthComponent = target.GetComponent<HealthComponent>();
                if (bestHurtBox && bestHurtBox.healthComponent != healthComponent) bestHurtBox = characterBody ? characterBody.mainHurtBox : null;
            }
            public void Reset() { target = null; characterBody = null; healthComponent = null; bestHurtBox = null; }
            /// <summary>
            /// Line of sight is fixed to true in this stub, so a target behind a wall counts as
            /// seen; the game's target checks its line of sight against the world.
            /// </summary>
            public bool hasLoS => true;
            public bool GetBullseyePosition(out Vector3 position) { position = characterBody ? characterBody.corePosition : target ? target.transform.position : Vector3.zero; return target; }
        }

        public bool fullVision, prioritizePlayers;
        public float enemyAttentionDuration = 5f, enemyAttention, searchRange = 200f;
        public Run.FixedTimeStamp lastDamagedTime = Run.FixedTimeStamp.negativeInfinity;
        public CharacterMaster master;
        public CharacterBody body;
        public Target currentEnemy;
        public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();
        float attackTimer;

        void Awake() { master = GetComponent<CharacterMaster>(); currentEnemy = new Target(this); skillDrivers = GetComponents<AISkillDriver>(); }
        public void OnBodyStart(CharacterBody newBody) { body = newBody; currentEnemy.Reset(); }
        TeamIndex Team => body && body.teamComponent ? body.teamComponent.teamIndex : master ? master.teamIndex : TeamIndex.None;
        static bool Hostile(TeamIndex a, TeamIndex b) => a != b && a != TeamIndex.None && b != TeamIndex.None && a != TeamIndex.Neutral && b != TeamIndex.Neutral;

        public HurtBox FindEnemyHurtBox(float maxDistance, bool full360Vision, bool filterByLoS) => On.RoR2.CharacterAI.BaseAI.Call_FindEnemyHurtBox(FindEnemyHurtBoxNative, this, maxDistance, full360Vision, filterByLoS);
        /// <summary>
        /// The filterByLoS argument is ignored here, and the search is a plain nearest-first scan
        /// of live bodies, with players first when asked; the game runs a bullseye search that can
        /// drop targets out of sight.
        /// </summary>
        static HurtBox FindEnemyHurtBoxNative(BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS)
        {
            if (!self.body) return null;
            var team = self.Team; var from = self.body.corePosition;
            return CharacterBody.readOnlyInstancesList
                .Where(b => b && b != self.body && b.healthComponent && b.healthComponent.alive && b.teamComponent && Hostile(team, b.teamComponent.teamIndex)
                    && (full360Vision || b.GetVisibilityLevel(self.body) >= VisibilityLevel.Revealed) && (b.corePosition - from).sqrMagnitude <= maxDistance * maxDistance && b.mainHurtBox)
                .OrderBy(b => self.prioritizePlayers && b.isPlayerControlled ? 0 : 1).ThenBy(b => (b.corePosition - from).sqrMagnitude)
                .Select(b => b.mainHurtBox).FirstOrDefault();
        }
        public void OnBodyDamaged(DamageReport damageReport) => On.RoR2.CharacterAI.BaseAI.Call_OnBodyDamaged(OnBodyDamagedNative, this, damageReport);
        static void OnBodyDamagedNative(BaseAI self, DamageReport report)
        {
            self.lastDamagedTime = Run.FixedTimeStamp.now;
            var attacker = report?.attackerBody;
            if (!attacker || !attacker.teamComponent || !Hostile(self.Team, attacker.teamComponent.teamIndex)) return;
            if (!self.currentEnemy.gameObject || self.enemyAttention <= 0) { self.currentEnemy.gameObject = attacker.gameObject; self.enemyAttention = self.enemyAttentionDuration; }
        }

        float Reach()
        {
            var reach = skillDrivers.Where(d => d && d.skillSlot != SkillSlot.None && !float.IsInfinity(d.maxDistance)).Select(d => d.maxDistance).DefaultIfEmpty(8f).Max();
            return Math.Max(2f, reach) + (body ? body.radius : 0f);
        }
        /// <summary>
        /// This brain moves its body and deals the damage itself. The game's BaseAI instead picks a
        /// skill driver and steers the body through its inputs, so the body's own skills do the
        /// hitting.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            float dt = Time.fixedDeltaTime;
            enemyAttention -= dt; attackTimer -= dt;
            var enemy = currentEnemy.healthComponent;
            if (!currentEnemy.gameObject || !enemy || !enemy.alive || enemyAttention <= 0)
            {
                var found = FindEnemyHurtBox(searchRange, fullVision, true);
                if (found && found.healthComponent) { currentEnemy.gameObject = found.healthComponent.gameObject; currentEnemy.bestHurtBox = found; enemyAttention = enemyAttentionDuration; }
                else if (!enemy || !enemy.alive) currentEnemy.Reset();
            }
            var target = currentEnemy.characterBody;
            if (!target || !target.healthComponent || !target.healthComponent.alive) return;
            var offset = target.corePosition - body.corePosition; float distance = offset.magnitude, reach = Reach();
            if (distance > reach * .8f && body.moveSpeed > 0) body.transform.position += offset / Math.Max(distance, .001f) * Math.Min(distance - reach * .8f, body.moveSpeed * dt);
            if (distance <= reach && attackTimer <= 0)
            {
                attackTimer = 1f / Math.Max(.2f, body.attackSpeed);
                target.healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, damage = body.damage, position = target.corePosition, procCoefficient = 1f, crit = Util.CheckRoll(body.crit) });
            }
        }
    }
}
