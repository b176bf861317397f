/*
 * Adds timed area strikes at higher ascension levels and keeps the clients' warnings in step with
 * them. On the server, the controller's GauntletAscension picks strike centres at players' feet
 * and fires blasts when each countdown ends. It sends every state change, plus a refresh every
 * quarter second while a strike is pending, as JSON tagged with the run's id and key. Each
 * client's Receiver checks the packet and adopts the newer state, and Update rebuilds the ring
 * markers whenever the sequence number changes. Apply separately gives monsters health and damage
 * items by level, and a UI graphic draws an arrow.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System;
using System.IO;
using System.Linq;
using RoR2;
using Path = System.IO.Path;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = System.Random;
using RoR2.Navigation;
using Guid = System.Guid;
using UnityEngine.UI;

namespace BazaarGauntlet
{
    /// <summary>
    /// Builds a flat arrow whose tip sits at the local origin and points toward +x. Triangle 0-1-6
    /// is the head, and triangles 4-5-2 and 4-2-3 fill the 18 by 10 shaft rectangle behind it.
    /// </summary>
    internal sealed class GauntletArrowGraphic : Graphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Vector2[] points = {
                Vector2.zero, new Vector2(-14, 12), new Vector2(-14, 5), new Vector2(-32, 5),
                new Vector2(-32, -5), new Vector2(-14, -5), new Vector2(-14, -12) };
            foreach (Vector2 point in points) mesh.AddVert(point, color, Vector2.zero);
            mesh.AddTriangle(0, 1, 6); mesh.AddTriangle(4, 5, 2); mesh.AddTriangle(4, 2, 3);
        }
    }

    /// <summary>
    /// This is the payload synced to clients. A higher Sequence marks a newer state, and an empty
    /// Centers array means no strike is pending.
    /// </summary>
    [Serializable]
    internal sealed class GauntletHazardState
    {
        public int Sequence;
        public float Remaining;
        public Vector3[] Centers = Array.Empty<Vector3>();
    }

    internal sealed class GauntletAscension : MonoBehaviour
    {
        /// <summary>
        /// The id must be free on each client; RegisterClient throws if another handler already
        /// holds it.
        /// </summary>
        internal const short MessageId = 18473;
        private GauntletController owner;
        private GameObject warning;
        private Material material;
        private GauntletHazardState state = new GauntletHazardState();
        /// <summary>
        /// Starting at -1 makes the first Update compare unequal to any state and build or clear
        /// markers.
        /// </summary>
        private int visualSequence = -1;
        private float nextStrike;
        private float detonate;
        private float nextSend;
        /// <summary>
        /// Visuals hide once unscaled time passes this moment, so a client that stops getting
        /// packets does not show a warning forever.
        /// </summary>
        private float localExpires;

        /// <summary>
        /// Server only. Health stacks depend on the ascension level and on whether the master is a
        /// boss; damage stacks depend on the level alone. A zero count gives nothing.
        /// </summary>
        internal static void Apply(GauntletController owner, CharacterMaster master, bool boss)
        {
            if (!NetworkServer.active || !owner || !master || !master.inventory) return;
            int level = owner.Meta.Ascension;
            int healthStacks = GauntletMetaPolicy.HealthStacks(level, boss);
            int damageStacks = GauntletMetaPolicy.DamageStacks(level);
            if (healthStacks > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, healthStacks);
            if (damageStacks > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, damageStacks);
        }
        internal static void Install()
        {
            RoR2.Networking.NetworkManagerSystem.onStartClientGlobal += RegisterClient;
        }

        private static void RegisterClient(NetworkClient client)
        {
            // A handler already registered under this id is accepted only if it is this file's
            // Receiver for the same client, so re-registering on reconnect works while a foreign
            // handler causes an error.
            if (client.handlers.TryGetValue(MessageId, out NetworkMessageDelegate handler) &&
                !(handler.Target is Receiver existingReceiver &&
                  existingReceiver.Client == client))
                throw new InvalidOperationException("Arena hazard ID collision.");
            client.RegisterHandler(MessageId,
                new Receiver { Client = client }.Read);
        }

        private void Awake() { owner = GetComponent<GauntletController>(); }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !owner) return;
            bool combat = owner.Fortress.IsCombat && !owner.ShuttingDown && !owner.Run.isGameOverServer;
            int level = owner.Meta.Ascension;
            // Outside combat or below level 2, the next strike is pushed 12 s ahead. A pending
            // strike is cancelled with a new, empty state so that clients drop their markers.
            if (!combat || level < 2)
            {
                nextStrike = Time.fixedTime + 12f;
                if (state.Centers.Length > 0)
                {
                    state = new GauntletHazardState { Sequence = state.Sequence + 1 };
                    Broadcast();
                }
                return;
            }
            if (state.Centers.Length > 0)
            {
                // When the countdown ends, each centre takes a 7 m monster-team blast with no
                // falloff. Base damage is 20 × (1 + 0.2 × (ambient level floor − 1)), so a floor
                // of 11 gives 60.
                if (Time.fixedTime >= detonate)
                {
                    foreach (Vector3 center in state.Centers)
                    {
                        new BlastAttack { position = center, radius = 7f,
                            baseDamage = 20f * (1f + 0.2f * (owner.Run.ambientLevelFloor - 1)),
                            baseForce = 800f, teamIndex = TeamIndex.Monster, procCoefficient = 0f,
                            falloffModel = BlastAttack.FalloffModel.None,
                            attackerFiltering = AttackerFiltering.NeverHitSelf,
                            damageColorIndex = DamageColorIndex.Item }.Fire();
                        GameObject impact = FortressAssets.Load<GameObject>("LightningStrikeImpact_prefab");
                        if (impact) EffectManager.SpawnEffect(impact, new EffectData { origin = center,
                            scale = 7f }, true);
                    }
                    // The sequence is bumped after firing so clients remove the rings that were
                    // just used.
                    state = new GauntletHazardState { Sequence = state.Sequence + 1 };
                    Broadcast();
                }
                else if (Time.unscaledTime >= nextSend)
                {
                    // While a strike is pending, the state is re-sent every 0.25 s of unscaled
                    // time so late or dropped clients catch up.
                    nextSend = Time.unscaledTime + 0.25f;
                    Broadcast();
                }
                return;
            }
            if (Time.fixedTime < nextStrike) return;
            // Only connected players with a living body are targeted. With none, the timer is left
            // due and the check repeats on the next tick.
            CharacterBody[] targets = PlayerCharacterMasterController.instances
                .Where(p => p && p.isConnected && p.master)
                .Select(p => p.master.GetBody())
                .Where(b => b && b.healthComponent && b.healthComponent.alive)
                .ToArray();
            if (targets.Length == 0) return;
            // Level 6 and above gets three strikes, level 4 and 5 get two, and levels 2 and 3 get
            // one.
            int strikes = level >= 6 ? 3 : level >= 4 ? 2 : 1;
            state = new GauntletHazardState { Sequence = state.Sequence + 1, Remaining = 2.5f,
                Centers = Enumerable.Range(0, strikes).Select(i => {
                    // The lambda runs inside the initializer, before the new state is assigned, so
                    // it reads the old sequence. With two targets, old sequence 5 and three
                    // strikes, the strikes land on targets 1, 0 and 1, and the third is shifted
                    // +10 m along x because its index exceeds the target count.
                    Vector3 center = targets[(i + state.Sequence) % targets.Length].footPosition;
                    if (i >= targets.Length) center += new Vector3((i % 2 == 0 ? 1 : -1) * 10f, 0f, 0f);
                    // Every centre is set to the battlefield origin height plus 0.25 m, whatever
                    // the target's own height.
                    center.y = FortressBattlefield.Origin.y + 0.25f;
                    return center;
                }).ToArray() };
            detonate = Time.fixedTime + 2.5f;
            // The gap between strikes is 9 s at level 6 and above, 12 s at 4 and 5, 15 s at 3, and
            // 18 s at 2.
            nextStrike = Time.fixedTime + (level >= 6 ? 9f : level >= 4 ? 12f : level >= 3 ? 15f : 18f);
            Broadcast();
        }

        private void Broadcast()
        {
            // Remaining is worked out from the detonation time and clamped to between 0 and 2.5 s.
            // On a host the same value also sets the local expiry for its own visuals.
            state.Remaining = state.Centers.Length > 0 ? Mathf.Clamp(detonate - Time.fixedTime, 0f, 2.5f) : 0f;
            localExpires = Time.unscaledTime + state.Remaining;
            NetworkServer.SendToAll(MessageId, new GauntletMetaPacket {
                Scope = owner.Run.netId, Seed = owner.RunKey, Json = JsonUtility.ToJson(state) });
        }

        private void Update()
        {
            // Headless builds draw nothing.
            if (Application.isBatchMode) return;
            if (visualSequence != state.Sequence)
            {
                visualSequence = state.Sequence;
                if (warning) Destroy(warning);
                warning = null;
                if (state.Centers.Length > 0)
                {
                    warning = new GameObject("Arena strike telegraphs");
                    // The material is created once and reused for all later rings. The emission
                    // colour is set only if the shader exposes that property.
                    if (!material)
                    {
                        material = new Material(FortressArchitecture.Surface("energy"))
                        { color = new Color(1f, 0.3f, 0.08f) };
                        if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", new Color(1f, 0.3f, 0.08f));
                    }
                    foreach (Vector3 center in state.Centers)
                    {
                        GameObject ring = new GameObject("Move out of the marked circle");
                        ring.transform.SetParent(warning.transform, false);
                        LineRenderer line = ring.AddComponent<LineRenderer>();
                        line.sharedMaterial = material; line.useWorldSpace = true;
                        line.loop = true; line.startWidth = line.endWidth = 0.35f;
                        line.positionCount = 64; line.startColor = line.endColor = new Color(1f, 0.3f, 0.08f);
                        // Each 64-segment loop is drawn at the same 7 m radius as the blast, flat
                        // at the centre's height.
                        for (int i = 0; i < 64; i++)
                        {
                            float angle = i * Mathf.PI * 2f / 64f;
                            line.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * 7f, 0f,
                                Mathf.Sin(angle) * 7f));
                        }
                    }
                }
            }
            // The rings show only until the local expiry and only while the owner is in combat and
            // not shutting down.
            if (warning) warning.SetActive(Time.unscaledTime <= localExpires && owner &&
                !owner.ShuttingDown && owner.Fortress.IsCombat);
        }

        private void OnDestroy()
        {
            if (warning) Destroy(warning);
            if (material) Destroy(material);
        }

        private sealed class Receiver
        {
            internal NetworkClient Client;

            internal void Read(NetworkMessage message)
            {
                // Hosts ignore these packets because they already hold the server state. A packet
                // is also dropped if it did not come over this client's own connection or its
                // reader is longer than 4096 bytes.
                if (NetworkServer.active || message?.conn == null ||
                    message.conn != Client.connection || message.reader == null ||
                    message.reader.Length > 4096) return;
                try
                {
                    GauntletMetaPacket packet = message.ReadMessage<GauntletMetaPacket>();
                    GauntletController owner = GauntletController.Current;
                    if (!owner ||
                        !GauntletNetworkPolicy.MatchesRun(owner.Run.netId.Value,
                            owner.RunKey, packet.Scope.Value, packet.Seed))
                        return;
                    GauntletHazardState next = JsonUtility.FromJson<GauntletHazardState>(packet.Json);
                    // A state older than the current one is rejected, while an equal sequence is
                    // accepted so that resends refresh the timer. It also needs at most three
                    // finite centres within 250 m of the origin (250² is 62500) and a finite
                    // Remaining from 0 to 3 s.
                    if (next == null || next.Sequence < owner.Ascension.state.Sequence ||
                        next.Centers == null || next.Centers.Length > 3 ||
                        !GauntletNetworkPolicy.Finite(next.Remaining) ||
                        next.Remaining < 0f || next.Remaining > 3f ||
                        next.Centers.Any(p => !GauntletNetworkPolicy.Finite(p.x) ||
                            !GauntletNetworkPolicy.Finite(p.y) ||
                            !GauntletNetworkPolicy.Finite(p.z) ||
                            (p - FortressBattlefield.Origin).sqrMagnitude > 62500f)) return;
                    // The client adopts the new state, and its own clock sets when the markers
                    // will expire.
                    owner.Ascension.state = next;
                    owner.Ascension.localExpires = Time.unscaledTime + next.Remaining;
                }
                catch (Exception exception) when (exception is ArgumentException ||
                    exception is IOException || exception is FormatException ||
                    exception is IndexOutOfRangeException || exception is OverflowException) { }
            }
        }
    }
}
