/*
 * Turns enemy AI toward players during a run's combat, adds the network message and visuals for
 * fortress weapon shots, and ties generated meshes to their object's life. Each enemy master's
 * component re-targets its engaged brains every 0.8 s to the nearest visible living player. It
 * classifies the enemy's role the first time it does so. For bosses, two hooks installed by
 * Install replace the game's enemy search and its reaction to damage from non-players. The server
 * draws a tracer or pulse and sends a FortressEffect, and clients that accept the message draw the
 * same effect, turning the nearest aiming head.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace BazaarGauntlet
{
    /// <summary>
    /// Reads CharacterMaster and every BaseAI from its own object, so it belongs on an enemy
    /// master.
    /// </summary>
    internal sealed class GauntletAggression : MonoBehaviour
    {
        BaseAI[] brains;
        GauntletController owner;
        FortressEnemyRole role;
        /// <summary>
        /// Set by Assign, so the role is classified once, on the first search tick that finds a
        /// brain with a body and a current enemy.
        /// </summary>
        bool assigned;
        bool focusCore;
        /// <summary>
        /// Fixed time before which FixedUpdate does nothing, spacing searches 0.8 s apart.
        /// </summary>
        float nextSearch;
        /// <summary>
        /// A boss is either the run's boss master or an enemy classified as Commander, and nothing
        /// counts as a boss once the run is shutting down.
        /// </summary>
        internal bool IsBoss => owner && !owner.ShuttingDown && (role == FortressEnemyRole.Commander || GetComponent<CharacterMaster>() == owner.BossMaster);
        /// <summary>
        /// Both hooks are event subscriptions, so calling this twice would run each handler twice
        /// per call.
        /// </summary>
        internal static void Install()
        {
            On.RoR2.CharacterAI.BaseAI.FindEnemyHurtBox += FindBossEnemy;
            On.RoR2.CharacterAI.BaseAI.OnBodyDamaged += BossRetaliation;
        }
        /// <summary>
        /// Replaces the search only for boss brains on the server. It returns the nearest living
        /// player that the boss can see, and only within the search range. For example, with
        /// maximum 60 and that player 70 m away it returns null rather than any other target. Every
        /// other brain uses the game's own search.
        /// </summary>
        static HurtBox FindBossEnemy(
            On.RoR2.CharacterAI.BaseAI.orig_FindEnemyHurtBox original,
            BaseAI brain, float maximum, bool fullVision, bool filterByLoS)
        {
            var aggression = brain.GetComponent<GauntletAggression>();
            if (!NetworkServer.active || !aggression || !aggression.IsBoss
                || !brain.body) return original(brain, maximum, fullVision, filterByLoS);
            var player = aggression.Player(brain.body.corePosition, brain.body);
            return player != null && (player.corePosition
                - brain.body.corePosition).sqrMagnitude <= maximum * maximum
                ? player.mainHurtBox : null;
        }
        /// <summary>
        /// A boss hit by a non-player, or by an unknown attacker, only gets lastDamagedTime
        /// refreshed. The game's usual reaction to that attacker is skipped. Hits from players go
        /// through the original handler.
        /// </summary>
        static void BossRetaliation(
            On.RoR2.CharacterAI.BaseAI.orig_OnBodyDamaged original,
            BaseAI brain, DamageReport report)
        {
            var aggression = brain.GetComponent<GauntletAggression>();
            if (NetworkServer.active && aggression && aggression.IsBoss
                && (!report.attackerBody || !report.attackerBody.isPlayerControlled))
            {
                NativeAccess.Set(brain, "lastDamagedTime",
                    Run.FixedTimeStamp.now);
                return;
            }
            original(brain, report);
        }
        /// <summary>
        /// Owner is captured once here. Every brain gets full vision, but at first only the run's
        /// boss master prioritizes players.
        /// </summary>
        void Awake()
        {
            owner = GauntletController.Current;
            brains = GetComponents<BaseAI>();
            var boss = owner && GetComponent<CharacterMaster>() == owner.BossMaster;
            foreach (var brain in brains)
            {
                brain.fullVision = true;
                brain.prioritizePlayers = boss;
            }
        }
        /// <summary>
        /// An enemy has reach when any primary or secondary skill driver can fire from 16 m or
        /// more. That flag, with champion, flying, base health and base speed, decides the role.
        /// </summary>
        void Assign(CharacterBody body)
        {
            var skills = GetComponents<RoR2.CharacterAI.AISkillDriver>();
            var reach = skills.Any(driver => driver
                && (driver.skillSlot == SkillSlot.Primary
                    || driver.skillSlot == SkillSlot.Secondary)
                && driver.maxDistance >= 16f);
            role = GauntletEnemyRoles.Classify(body.isChampion, body.isFlying,
                body.baseMaxHealth, body.baseMoveSpeed, reach);
            focusCore = role == FortressEnemyRole.Breaker
                || role == FortressEnemyRole.Assault;
            // After classification only Commanders prioritize players here. FixedUpdate still sets
            // the flag to true on each tick for any brain it redirects.
            foreach (var brain in brains)
                if (brain) brain.prioritizePlayers = role
                    == FortressEnemyRole.Commander;
            assigned = true;
        }
        /// <summary>
        /// Returns the nearest living body of a connected player, or null when none qualifies.
        /// Given a viewer, it considers only bodies that viewer sees as Visible.
        /// </summary>
        CharacterBody Player(Vector3 origin, CharacterBody viewer = null)
        {
            return PlayerCharacterMasterController.instances
                .Where(player => player && player.isConnected && player.master)
                .Select(player => player.master.GetBody())
                .Where(body => body && body.healthComponent
                    && body.healthComponent.alive && (!viewer
                        || body.GetVisibilityLevel(viewer)
                        == VisibilityLevel.Visible))
                .OrderBy(body => (body.corePosition - origin).sqrMagnitude)
                .FirstOrDefault();
        }
        /// <summary>
        /// Server only. The timer advances even outside combat, so redirection resumes within 0.8 s
        /// of combat starting.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active || !owner || owner.ShuttingDown
                || Time.fixedTime < nextSearch) return;
            nextSearch = Time.fixedTime + .8f;
            if (!owner.Fortress.IsCombat) return;
            foreach (var brain in brains)
            {
                // Only brains that already have an enemy are redirected; idle brains are left to
                // the game's own search.
                if (brain && brain.body && brain.currentEnemy != null)
                {
                    if (!assigned) Assign(brain.body);
                    var boss = IsBoss;
                    brain.prioritizePlayers = true;
                    var target = Player(brain.body.corePosition, brain.body);
                    // With no visible living player, the brain's current target is cleared instead
                    // of kept.
                    if (!target)
                    {
                        brain.currentEnemy.Reset();
                        continue;
                    }

                    // A non-boss keeps its present target when that target is a living, visible
                    // Player-team body within 18 m, even if another player is nearer. For example,
                    // it keeps a target at 15 m over a player at 5 m. Bosses always switch to the
                    // nearest player.
                    if (!boss && brain.currentEnemy.gameObject)
                    {
                        var alreadyTarget = brain.currentEnemy.gameObject
                            .GetComponent<CharacterBody>();
                        if (alreadyTarget && alreadyTarget.teamComponent
                            && alreadyTarget.teamComponent.teamIndex
                            == TeamIndex.Player
                            && alreadyTarget.healthComponent
                            && alreadyTarget.healthComponent.alive
                            && alreadyTarget.GetVisibilityLevel(brain.body)
                            == VisibilityLevel.Visible
                            && (alreadyTarget.corePosition
                                - brain.body.corePosition)
                            .sqrMagnitude < 18f * 18f) target = alreadyTarget;
                    }

                    // The target is written and refreshed, and attention is set to its full
                    // duration so the brain holds the target until the next search.
                    brain.currentEnemy.gameObject = target.gameObject;
                    brain.currentEnemy.bestHurtBox = target.mainHurtBox;
                    brain.currentEnemy.Update();
                    brain.enemyAttention = brain.enemyAttentionDuration;
                }
            }
        }
    }

    /// <summary>
    /// Server-to-client description of one weapon effect. A positive Radius means a pulse; zero
    /// means a tracer from From to To.
    /// </summary>
    public sealed class FortressEffect : MessageBase, INetMessage
    {
        internal NetworkInstanceId Run;
        internal ulong Seed;
        internal Vector3 From;
        internal Vector3 To;
        internal float Radius;
        /// <summary>
        /// The write order here must match the read order in Deserialize field for field.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Run);
            writer.Write(Seed);
            writer.Write(From);
            writer.Write(To);
            writer.Write(Radius);
        }
        public override void Deserialize(NetworkReader reader)
        {
            Run = reader.ReadNetworkId();
            Seed = reader.ReadUInt64();
            From = reader.ReadVector3();
            To = reader.ReadVector3();
            Radius = reader.ReadSingle();
        }
        /// <summary>
        /// Acts only on clients, and only for the current run: both netId and seed must match. The
        /// radius must lie in 0..20 and every coordinate must be finite. NaN is tested on its own
        /// because comparisons with NaN are always false.
        /// </summary>
        public void OnReceived()
        {
            var owner = GauntletController.Current;
            if (NetworkServer.active || !owner
                || owner.Run.netId != Run || owner.Run.seed != Seed
                || float.IsNaN(Radius) || Radius < 0f || Radius > 20f
                || !GauntletNetworkPolicy.Finite(From.x)
                || !GauntletNetworkPolicy.Finite(From.y)
                || !GauntletNetworkPolicy.Finite(From.z)
                || !GauntletNetworkPolicy.Finite(To.x)
                || !GauntletNetworkPolicy.Finite(To.y)
                || !GauntletNetworkPolicy.Finite(To.z)) return;
            if (Radius > 0f) FortressVisuals.Pulse(From, Radius);
            else FortressVisuals.Tracer(From, To);
        }
    }

    /// <summary>
    /// Every started head is kept in a static list until destroyed, so Aim can choose among all
    /// heads in the scene.
    /// </summary>
    internal sealed class FortressAimingHead : MonoBehaviour
    {
        internal int Module;
        Quaternion desired;
        Vector3 anchor;
        float recoil;
        static readonly List<FortressAimingHead> heads = new List<FortressAimingHead>();
        void Start()
        {
            anchor = transform.localPosition;
            desired = transform.rotation;
            heads.Add(this);
        }
        /// <summary>
        /// A mortar shot takes the first listed head with Module 7, since every candidate scores 0
        /// and only a strictly smaller score replaces the best. Other shots take the nearest head
        /// whose Module is not 7 and that lies within 5 m of the shot's start (25 is 5 squared). If
        /// no head qualifies, nothing moves.
        /// </summary>
        internal static void Aim(Vector3 from, Vector3 to, bool mortar)
        {
            FortressAimingHead nearest = null;
            var best = 25f;
            foreach (var head in heads)
                if (head && mortar == (head.Module == 7))
                {
                    var distance = mortar ? 0f : (head.transform.position - from).sqrMagnitude;
                    if (distance < best) { best = distance; nearest = head; }
                }
            if (!nearest) return;
            var direction = to - nearest.transform.position;
            // Aiming is horizontal only. A direction under 0.1 m long is skipped so LookRotation
            // never gets a near-zero vector, but the recoil still fires.
            direction.y = 0f;
            if (direction.sqrMagnitude > .01f) nearest.desired =
                Quaternion.LookRotation(direction.normalized, Vector3.up);
            nearest.recoil = .18f;
        }
        /// <summary>
        /// Turns toward the desired rotation at rate 20 per second. Recoil falls at 1.2 per second,
        /// so 0.18 returns to rest in 0.15 s, pushing the head back along its facing in parent
        /// space meanwhile.
        /// </summary>
        void Update()
        {
            transform.rotation = Quaternion.Slerp(transform.rotation, desired, Time.deltaTime * 20f);
            recoil = Mathf.MoveTowards(recoil, 0f, Time.deltaTime * 1.2f);
            transform.localPosition = anchor - transform.parent.InverseTransformDirection(transform.forward) * recoil;
        }
        void OnDestroy() => heads.Remove(this);
    }

    internal static class FortressVisuals
    {
        static Material glowMaterial;
        /// <summary>
        /// Builds the shared glow material once, on first use. A missing shader throws, so Tracer
        /// and Pulse fail instead of drawing with no material. Each texture and emission setting is
        /// applied only when the shader has that property.
        /// </summary>
        static void Prepare()
        {
            if (glowMaterial) return;
            var shader = FortressAssets.Load<Shader>("HGStandard_shader");
            if (!shader) throw new InvalidOperationException(
                "The native castle effect shader is unavailable.");
            var glowColor = new Color(.18f, .76f, 1f);
            var material = new Material(shader) { name = "Castle weapon glow", color = glowColor };
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", Texture2D.whiteTexture);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", glowColor);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 1.6f);
            glowMaterial = material;
        }
        internal static GameObject Build(FortressController fortress) =>
            FortressArchitecture.Build(fortress);
        /// <summary>
        /// The line component is removed after 0.13 s and its object after 2 s. Only the server
        /// rebroadcasts. Clients reach this through OnReceived while NetworkServer is inactive, so
        /// a received effect is never sent again.
        /// </summary>
        internal static void Tracer(Vector3 from, Vector3 to)
        {
            Prepare();
            var tracerObject = new GameObject("Fortress repeater tracer");
            var trace = tracerObject.AddComponent<LineRenderer>();
            tracerObject.transform.position = from;
            FortressAimingHead.Aim(from, to, false);
            var sound = EntityStates.EngiTurret.EngiTurretWeapon.FireGauss.attackSoundString;
            if (!string.IsNullOrEmpty(sound)) Util.PlaySound(sound, tracerObject);
            trace.sharedMaterial = glowMaterial;
            trace.generateLightingData = true;
            trace.positionCount = 2;
            trace.SetPosition(0, from);
            trace.SetPosition(1, to);
            trace.startWidth = .1f;
            trace.endWidth = .035f;
            Object.Destroy(trace, .13f);
            Object.Destroy(tracerObject, 2f);
            if (NetworkServer.active) GauntletNetwork.Send(GauntletNetwork.EffectMessage,
                new FortressEffect { Run = GauntletController.Current.Run.netId,
                    Seed = GauntletController.Current.Run.seed, From = from, To = to });
        }
        /// <summary>
        /// The radius becomes the explosion's scale. A pulse sent with radius 0 would arrive as a
        /// tracer, since clients choose the effect by Radius &gt; 0.
        /// </summary>
        internal static void Pulse(Vector3 point, float radius)
        {
            Prepare();
            FortressAimingHead.Aim(point, point, true);
            var explosion = FortressAssets.Load<GameObject>("OmniExplosionVFX_prefab");
            if (explosion) EffectManager.SpawnEffect(explosion,
                new EffectData { origin = point, scale = radius }, false);
            if (NetworkServer.active) GauntletNetwork.Send(GauntletNetwork.EffectMessage,
                new FortressEffect { Run = GauntletController.Current.Run.netId,
                    Seed = GauntletController.Current.Run.seed, From = point, To = point, Radius = radius });
        }
    }

    /// <summary>
    /// Runtime meshes are assets that outlive the GameObject using them, so the meshes listed here
    /// are destroyed with this component's object.
    /// </summary>
    internal sealed class FortressMeshLifetime : MonoBehaviour
    {
        internal readonly List<Mesh> Meshes = new List<Mesh>();
        void OnDestroy()
        {
            foreach (var mesh in Meshes) if (mesh) Destroy(mesh);
        }
    }
}
