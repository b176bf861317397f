/*
 * Sends host state to clients on three fixed message IDs. Each time a client starts, a Receiver
 * bound to it registers handlers, and an ID already owned by another handler throws. Packets are
 * dropped on a host, from other connections, or when oversized; decode errors are swallowed and
 * good messages apply themselves. Broadcast packs the controller into a snapshot with a rising
 * sequence number. Clients apply a snapshot only when it matches their run and seed, is newer than
 * the last one, and has every field in bounds; then they copy it in and resize the safe ward.
 */
using System;
using System.IO;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using Networking = UnityEngine.Networking;
namespace BazaarGauntlet;

internal static class GauntletNetwork {
    /// <summary>
    /// Three consecutive IDs that must not clash with other handlers.
    /// </summary>
    internal const short StateMessage = 18468, CompanyMessage = 18469, EffectMessage = 18470;
    internal static void Install() => RoR2.Networking.NetworkManagerSystem.onStartClientGlobal += RegisterClient;
    private static void RegisterClient(Networking.NetworkClient client) {
        // Re-registering for the same client is allowed; a handler bound to another receiver or
        // client throws.
        foreach (var id in new[] { StateMessage, CompanyMessage, EffectMessage })
            if (client.handlers.TryGetValue(id, out var existing)) {
                var receiver = existing.Target as Receiver;
                if (receiver == null || receiver.Client != client) throw new InvalidOperationException("ArenaGauntlet message ID is already registered: " + id);
            }
        // Registering again replaces that client's earlier handlers.
        var current = new Receiver(client);
        client.RegisterHandler(StateMessage, current.State);
        client.RegisterHandler(CompanyMessage, current.Companies);
        client.RegisterHandler(EffectMessage, current.Effect);
    }
    /// <summary>
    /// Holds its client so that each handler can check the packet's connection.
    /// </summary>
    private sealed class Receiver {
        internal readonly Networking.NetworkClient Client;
        internal Receiver(Networking.NetworkClient client) { Client = client; }
        internal void State(Networking.NetworkMessage packet) => Receive<GauntletSnapshot>(Client, packet);
        internal void Companies(Networking.NetworkMessage packet) => Receive<GauntletCommandSnapshot>(Client, packet);
        internal void Effect(Networking.NetworkMessage packet) => Receive<FortressEffect>(Client, packet);
    }
    // Message headers select a deserializer before any attacker-supplied fields are trusted. Bind
    // satellite traffic to the handler's own client and reject everything else without reading it.
    private static void Receive<T>(Networking.NetworkClient client, Networking.NetworkMessage packet) where T : Networking.MessageBase, INetMessage, new() {
        // Ignored on a host, from any connection but this client's, and above 32 KiB.
        if (Networking.NetworkServer.active || packet?.conn == null || packet.conn != client.connection ||
            packet.reader == null || packet.reader.Length > GauntletNetworkPolicy.MaxPacketBytes) return;
        T message;
        // Only these decode errors are swallowed; any other exception propagates.
        try { message = packet.ReadMessage<T>(); } catch (Exception e) when (
            e is IOException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException || e is FormatException) { return; }
        if (message != null) message.OnReceived();
    }
    /// <summary>
    /// Does nothing on clients.
    /// </summary>
    internal static void Send(short id, Networking.MessageBase message) {
        // Only the host broadcasts authoritative state.
        if (Networking.NetworkServer.active) Networking.NetworkServer.SendToAll(id, message);
    }
    internal static void Broadcast(GauntletController owner) {
        // Skips while the run has no network id yet.
        if (!Networking.NetworkServer.active || !owner || owner.Run.netId == Networking.NetworkInstanceId.Invalid) return;
        // The pre-increment gives each broadcast a higher sequence than the one before; fortress
        // state travels as a JSON string.
        Networking.NetworkServer.SendToAll(StateMessage, new GauntletSnapshot {
            RunId = owner.Run.netId, Seed = owner.Run.seed, Sequence = ++owner.SentSnapshot, ArenaRadius = owner.ArenaRadius,
            BossId = owner.BossMaster ? owner.BossMaster.netId : Networking.NetworkInstanceId.Invalid,
            EnemyLevel = owner.Run.ambientLevelFloor,
            Round = owner.Flow.Round, Cycle = owner.Flow.Cycle, Phase = (byte)owner.Flow.Phase, MinimumScaling = owner.MinimumScaling, Spawned = owner.Spawned, Defeated = owner.Defeated,
            Quota = owner.SpawnQuota, Theme = owner.ThemeName, Fortress = JsonUtility.ToJson(owner.Fortress.State), AllowLoop = owner.AllowLoop
        });
    }
}

public sealed class GauntletSnapshot : Networking.MessageBase, INetMessage {
    internal Networking.NetworkInstanceId RunId, BossId;
    internal ulong Seed, Sequence;
    internal int EnemyLevel, Round, Cycle;
    internal byte Phase;
    internal float MinimumScaling, ArenaRadius;
    internal int Spawned, Quota, Defeated;
    internal string Theme, Fortress;
    internal bool AllowLoop;

    /// <summary>
    /// The field order must match Deserialize exactly; null strings are written as empty.
    /// </summary>
    public override void Serialize(Networking.NetworkWriter writer) {
        writer.Write(RunId); writer.Write(Seed); writer.Write(Sequence); writer.Write(ArenaRadius); writer.Write(EnemyLevel);
        writer.Write(BossId); writer.Write(Round); writer.Write(Cycle); writer.Write(Phase);
        writer.Write(MinimumScaling); writer.Write(Spawned); writer.Write(Defeated); writer.Write(Quota); writer.Write(Theme ?? ""); writer.Write(Fortress ?? "");
        writer.Write(AllowLoop);
    }
    public override void Deserialize(Networking.NetworkReader reader) {
        RunId = reader.ReadNetworkId(); Seed = reader.ReadUInt64(); Sequence = reader.ReadUInt64(); ArenaRadius = reader.ReadSingle(); EnemyLevel = reader.ReadInt32();
        BossId = reader.ReadNetworkId(); Round = reader.ReadInt32(); Cycle = reader.ReadInt32(); Phase = reader.ReadByte();
        MinimumScaling = reader.ReadSingle(); Spawned = reader.ReadInt32(); Defeated = reader.ReadInt32(); Quota = reader.ReadInt32(); Theme = reader.ReadString(); Fortress = reader.ReadString();
        AllowLoop = reader.ReadBoolean();
    }

    /// <summary>
    /// Rejects, for example, round 11, Spawned 12 with Quota 10, or any sequence not above the last
    /// one accepted.
    /// </summary>
    public void OnReceived() {
        if (Networking.NetworkServer.active) return;
        var current = GauntletController.Current;
        if (!current || current.Run.netId != RunId || current.Run.seed != Seed || EnemyLevel < 1 || Round < 1 || Round > 10 || Cycle < 1 || Phase > 9 ||
            Sequence <= current.ReceivedSnapshot || float.IsNaN(MinimumScaling) || MinimumScaling < 0 || MinimumScaling > 10 ||
            float.IsNaN(ArenaRadius) || ArenaRadius < 30 || ArenaRadius > 160 || Spawned < 0 || Spawned > Quota || Quota < 0 || Quota > 500 || Defeated < 0 || Defeated > Spawned ||
            Theme == null || Theme.Length > 256) return;
        // The sequence is recorded first, so an older snapshot arriving later is dropped.
        current.ReceivedSnapshot = Sequence; current.ArenaRadius = ArenaRadius;
        // The boss is null when its object does not exist on this client.
        var bossObject = Networking.ClientScene.FindLocalObject(BossId);
        current.BossMaster = bossObject ? bossObject.GetComponent<CharacterMaster>() : null;
        // The Remote fields hold the host's flow state on clients.
        current.RemoteEnemyLevel = EnemyLevel; current.RemoteRound = Round; current.RemoteCycle = Cycle; current.RemotePhase=(GauntletPhase)Phase;
        current.MinimumScaling = MinimumScaling; current.Spawned = Spawned; current.Defeated = Defeated; current.SpawnQuota = Quota; current.ThemeName = Theme; current.AllowLoop = AllowLoop; FortressNetwork.Apply(current.Fortress, Fortress);
        FortressBattlefield.Ensure(current); current.UpdateLevelFloor(-1);
        // The ward's radius is set in either its active or its waiting state.
        var ward = NativeAccess.Get<RoR2.InfiniteTowerSafeWardController>(current.Run, "safeWardController");
        if (ward) foreach (var machine in ward.GetComponents<RoR2.EntityStateMachine>()) {
            if (machine.state is EntityStates.InfiniteTowerSafeWard.Active active) active.radius = ArenaRadius;
            if (machine.state is EntityStates.InfiniteTowerSafeWard.AwaitingActivation waiting) waiting.radius = ArenaRadius;
        }
    }
}
