/*
 * Carries host state to clients over three custom message IDs, and holds the limits both ends
 * check. When a client starts, handlers are registered for it. Each incoming packet is filtered by
 * where it came from and how large it is, then parsed into its message type and handed to that
 * type's OnReceived. The host always sends a complete GauntletSnapshot built from the
 * GauntletController, with a rising sequence number. Clients apply a snapshot only if it belongs
 * to their own run and is newer than the last one they applied. A small token bucket limits how
 * often requests are granted.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using EntityStates;
using EntityStates.InfiniteTowerSafeWard;
using HG;
using HG.Reflection;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BazaarGauntlet
{
    internal static class GauntletNetwork
    {
        internal const short StateMessage = 18_468;
        internal const short CompanyMessage = 18_469;
        internal const short EffectMessage = 18_470;

        /// <summary>
        /// Handlers are needed on every NetworkClient the game creates, so registration hooks the
        /// global client-start event instead of running once at load.
        /// </summary>
        internal static void Install() { NetworkManagerSystem.onStartClientGlobal += RegisterClient; }

        static void RegisterClient(NetworkClient client)
        {
            // An existing handler on one of these IDs is accepted only if it is a Receiver for
            // this same client. A repeat start for that client re-registers quietly, while a clash
            // with any other handler stops with an exception.
            short[] identifiers = { StateMessage, CompanyMessage, EffectMessage };
            foreach (var id in identifiers)
                if (client.handlers.TryGetValue(id, out var handler) && !(handler.Target is Receiver receiver && receiver.Client == client))
                    throw new InvalidOperationException("ArenaGauntlet message ID is already registered: " + id);
            // One Receiver per client keeps that client bound to all three handlers, so Receive
            // can compare each packet's connection with the client's own server connection.
            var registered = new Receiver(client);
            client.RegisterHandler(StateMessage, registered.State);
            client.RegisterHandler(CompanyMessage, registered.Companies);
            client.RegisterHandler(EffectMessage, registered.Effect);
        }

        sealed class Receiver
        {
            internal readonly NetworkClient Client;
            internal Receiver(NetworkClient client) { Client = client; }
            internal void State(NetworkMessage packet) { Receive<GauntletSnapshot>(Client, packet); }
            internal void Companies(NetworkMessage packet) { Receive<GauntletCommandSnapshot>(Client, packet); }
            internal void Effect(NetworkMessage packet) { Receive<FortressEffect>(Client, packet); }
        }

        static void Receive<T>(NetworkClient client, NetworkMessage packet) where T : MessageBase, INetMessage, new()
        {
            // Packets are dropped on the host, which already owns the state. They are also dropped
            // when they come from any connection other than this client's server connection, have
            // no reader, or exceed MaxPacketBytes (32 KiB).
            if (NetworkServer.active || packet?.conn == null || packet.conn != client.connection ||
                packet.reader == null || packet.reader.Length > GauntletNetworkPolicy.MaxPacketBytes) return;
            T message;
            // A malformed payload raises one of these reader exceptions and is discarded silently.
            // Any other exception type still propagates.
            try { message = packet.ReadMessage<T>(); }
            catch (Exception e) when (e is System.IO.IOException or IndexOutOfRangeException or ArgumentException or OverflowException or FormatException) { return; }
            message.OnReceived();
        }

        /// <summary>
        /// Only the server sends, and always to every connection.
        /// </summary>
        internal static void Send(short id, MessageBase message) { if (NetworkServer.active) NetworkServer.SendToAll(id, message); }

        internal static void Broadcast(GauntletController owner)
        {
            // Nothing is sent until the run has a valid network ID, because clients match
            // snapshots against that ID.
            if (!NetworkServer.active || !owner || owner.Run.netId == NetworkInstanceId.Invalid) return;
            // SentSnapshot is incremented before use, so the first snapshot carries sequence 1 and
            // a client starting from zero accepts it. The theme is cut to 256 characters so it
            // passes the client's Plausible check, and the fortress state travels as JSON text.
            Send(StateMessage, new GauntletSnapshot
            {
                RunId = owner.Run.netId, Seed = owner.RunKey, Sequence = ++owner.SentSnapshot,
                ArenaRadius = owner.ArenaRadius, BossId = owner.BossMaster ? owner.BossMaster.netId : NetworkInstanceId.Invalid,
                EnemyLevel = owner.Run.ambientLevelFloor, Round = owner.Flow.Round, Cycle = owner.Flow.Cycle,
                Phase = (byte)owner.Flow.Phase, MinimumScaling = owner.MinimumScaling, Spawned = owner.Spawned,
                Defeated = owner.Defeated, Quota = owner.SpawnQuota,
                Theme = owner.ThemeName is { Length: > GauntletNetworkPolicy.MaxTheme } longTheme ? longTheme[..GauntletNetworkPolicy.MaxTheme] : owner.ThemeName, Fortress = JsonUtility.ToJson(owner.Fortress.State), AllowLoop = owner.AllowLoop
            });
        }
    }

    // Delta-free: a fresh snapshot can be lost without losing later authority.
    public sealed class GauntletSnapshot : MessageBase, INetMessage
    {
        internal NetworkInstanceId RunId, BossId; internal ulong Seed, Sequence; internal int EnemyLevel, Round, Cycle;
        internal byte Phase; internal float MinimumScaling, ArenaRadius; internal int Spawned, Quota, Defeated;
        internal string Theme, Fortress; internal bool AllowLoop;

        /// <summary>
        /// Range checks a client applies before copying anything. For example, Quota 40, Spawned 12
        /// and Defeated 9 pass, while Defeated 13 with Spawned 12, or a radius of 25, rejects the
        /// whole snapshot.
        /// </summary>
        internal bool Plausible() => EnemyLevel >= 1 && Round is >= 1 and <= GauntletPlan.RoundsPerCycle && Cycle >= 1 && Phase <= 9 &&
            !float.IsNaN(MinimumScaling) && MinimumScaling is >= 0f and <= 10f && !float.IsNaN(ArenaRadius) && ArenaRadius is >= 30f and <= 160f &&
            Spawned >= 0 && Spawned <= Quota && Quota is >= 0 and <= 500 && Defeated is >= 0 && Defeated <= Spawned && Theme is not null && Theme.Length <= GauntletNetworkPolicy.MaxTheme;

        public override void Serialize(NetworkWriter writer)
        {
            // The writes must stay in exactly the order Deserialize reads them. Swapping two
            // fields of the same type would silently misassign values without any read error.
            writer.Write(RunId); writer.Write(Seed); writer.Write(Sequence); writer.Write(ArenaRadius);
            writer.Write(EnemyLevel); writer.Write(BossId); writer.Write(Round); writer.Write(Cycle); writer.Write(Phase);
            writer.Write(MinimumScaling); writer.Write(Spawned); writer.Write(Defeated); writer.Write(Quota);
            writer.Write(Theme ?? ""); writer.Write(Fortress ?? ""); writer.Write(AllowLoop);
        }
        public override void Deserialize(NetworkReader reader)
        {
            RunId = reader.ReadNetworkId(); Seed = reader.ReadUInt64(); Sequence = reader.ReadUInt64(); ArenaRadius = reader.ReadSingle();
            EnemyLevel = reader.ReadInt32(); BossId = reader.ReadNetworkId(); Round = reader.ReadInt32(); Cycle = reader.ReadInt32(); Phase = reader.ReadByte();
            MinimumScaling = reader.ReadSingle(); Spawned = reader.ReadInt32(); Defeated = reader.ReadInt32(); Quota = reader.ReadInt32();
            Theme = reader.ReadString(); Fortress = reader.ReadString(); AllowLoop = reader.ReadBoolean();
        }
        public void OnReceived()
        {
            if (NetworkServer.active) return;
            var owner = GauntletController.Current;
            // A snapshot is applied only if its network ID and seed match this run, it is newer
            // than the last one applied, and it passes Plausible. A delayed sequence 7 arriving
            // after 8 is ignored, which is why every snapshot carries the full state.
            if (!owner || owner.Run.netId != RunId || owner.RunKey != Seed || Sequence <= owner.ReceivedSnapshot || !Plausible()) return;
            owner.ReceivedSnapshot = Sequence;
            owner.ArenaRadius = ArenaRadius;
            // The lookup finds nothing if the boss has not spawned on this client yet, and
            // BossMaster stays null until a later snapshot.
            var bossObject = ClientScene.FindLocalObject(BossId);
            owner.BossMaster = bossObject ? bossObject.GetComponent<CharacterMaster>() : null;
            owner.RemoteEnemyLevel = EnemyLevel; owner.RemoteRound = Round; owner.RemoteCycle = Cycle;
            owner.RemotePhase = (GauntletPhase)Phase;
            owner.MinimumScaling = MinimumScaling; owner.Spawned = Spawned; owner.Defeated = Defeated; owner.SpawnQuota = Quota;
            owner.ThemeName = Theme; owner.AllowLoop = AllowLoop;
            FortressNetwork.Apply(owner.Fortress, Fortress);
            FortressBattlefield.Ensure(owner);
            owner.UpdateLevelFloor(-1);
            // The safe ward's current state object keeps its own radius, so the new arena radius
            // is written into it whether the ward is waiting or active. Other states are left
            // alone.
            var ward = NativeAccess.Get<InfiniteTowerSafeWardController>(owner.Run, "safeWardController");
            if (ward) foreach (var machine in ward.GetComponents<EntityStateMachine>())
            {
                if (machine.state is Active active) active.radius = ArenaRadius;
                if (machine.state is AwaitingActivation awaiting) awaiting.radius = ArenaRadius;
            }
        }
    }

    // Pure limits checked by both endpoints before they touch Unity objects.
    internal static class GauntletNetworkPolicy
    {
        internal const int MaxPacketBytes = 32 * 1_024;
        internal const int MaxRequestBytes = 64;
        internal const int MaxTheme = 256;
        internal const float CareerGrace = 8f;

        /// <summary>
        /// Three companies for a solo player, two for two or three players, one beyond that. The
        /// result is lowered to the configured value and never goes below one. For example, two
        /// players with configured 3 get 2, and configured 0 still gives 1.
        /// </summary>
        internal static int CompanyCapacity(int players, int configured) => Math.Max(1, Math.Min(configured, players <= 1 ? 3 : players <= 3 ? 2 : 1));
        /// <summary>
        /// A current ID of zero never matches, so requests made before a run is known are refused.
        /// </summary>
        internal static bool MatchesRun(uint current, ulong seed, uint requested, ulong requestedSeed)
            => current != 0 && current == requested && seed == requestedSeed;
        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Whenever loading is in progress or no start time is set (NaN), the timer restarts and
        /// the result is false. Otherwise the result becomes true once CareerGrace, eight units of
        /// the caller's clock, has passed since that start.
        /// </summary>
        internal static bool CareerOverdue(ref float since, bool loading, float now)
        {
            if (loading || float.IsNaN(since)) { since = now; return false; }
            return now - since >= CareerGrace;
        }
    }

    /// <summary>
    /// Holds at most four tokens and refills eight tokens per unit of the caller's clock.
    /// </summary>
    internal sealed class GauntletRequestBudget
    {
        double tokens = 4, last = double.NaN;

        /// <summary>
        /// Non-finite times are refused without touching state, and a clock that steps backwards
        /// adds nothing. Example: four takes at 0 empty the bucket. At 0.1 there are 0.8 tokens, so
        /// that call is refused. At 0.125 the total reaches 1.0 and one request is granted.
        /// </summary>
        internal bool Take(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now)) return false;
            if (!double.IsNaN(last)) tokens = Math.Min(4, tokens + Math.Max(0, now - last) * 8);
            last = now;
            if (tokens < 1) return false;
            --tokens;
            return true;
        }
    }
}
