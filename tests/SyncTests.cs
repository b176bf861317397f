/*
 * These tests check the HUD and host-to-client replication within a single process. SignIn creates
 * a local user so a HUD exists, and AsClient switches NetworkServer.active off so that code runs
 * down its client path. Fresh clears everything a client would have received. Packet builds one
 * host message of each kind, tagged with a mark derived from its sequence, so Applied can tell
 * whether that message took effect. Delivering bytes over a server connection plays the client
 * side of the exchange, with valid packets accepted and foreign, stale, oversized, crowded or
 * relayed ones refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace BazaarGauntlet.Tests;

/// <summary>What players see and what a client learns from the host.</summary>
[Collection("game")]
public class SyncTests
{
    static LocalUser SignIn(NetworkUser user = null)
    {
        var local = LocalUserManager.AddUser("Viewer");
        if (user) local.currentNetworkUser = user; // a player on this machine
        return local;
    }
    /// <summary>
    /// Removing every local user and destroying the event system object lets the next SignIn start
    /// with a clean UI.
    /// </summary>
    static void SignOut(LocalUser local) { LocalUserManager.RemoveAll(); UnityEngine.Object.Destroy(local.eventSystem.gameObject); }

    /// <summary>
    /// The finally block restores server mode even when an assertion throws. Without it, later
    /// tests in the collection would run as a client.
    /// </summary>
    static void AsClient(Action act) { NetworkServer.active = false; try { act(); } finally { NetworkServer.active = true; } }

    static void See(string heading, string objective, bool arrow)
    {
        // Single fails if more than one HUD or brazier indicator exists. The objective panel must
        // hold exactly the given line, or no line when the objective is null.
        Assert.Contains(UIQuery.VisibleTexts(), text => text.StartsWith(heading));
        Assert.Equal(objective == null ? Array.Empty<string>() : new[] { objective }, HUD.readOnlyInstanceList.Single().objectivePanelController.objectiveLines);
        Assert.Equal(arrow, UnityEngine.Object.FindObjectsOfType<PositionIndicator>(true).Single().gameObject.activeInHierarchy);
    }

    [Fact]
    public void TheStatusStripObjectiveAndBrazierArrowFollowTheRound()
    {
        var local = SignIn();
        try
        {
            var owner = Game.Arena(1);
            // Each check follows a 1.1 s step, giving the display time to follow the phase that
            // was just set or cleared.
            Game.Step(1.1f);
            See("ROUND 01/10  |  HORDE 0/", "Defeat the horde", false);
            Game.ClearPhase(owner); Game.Step(1.1f);
            See("ROUND 01/10  |  CHAMPION", "Defeat the champion", false);
            Game.ClearPhase(owner); Game.Step(1.1f);
            // The brazier arrow is active only once the merchants open.
            See("ROUND 01/10  |  MERCHANTS OPEN", "Shop, then ready up at the brazier", true);
            Assert.Contains("Interact with the brazier to start the next round.", UIQuery.VisibleTexts());
        }
        finally { Game.End(); SignOut(local); }
    }

    [Theory]
    [InlineData(GauntletPhase.Boss, 6, "Defeat the champions")]
    [InlineData(GauntletPhase.Boss, 0, "Defeat the champion")] // no round known yet
    [InlineData(GauntletPhase.FinalDecision, 10, "Victory!")]
    [InlineData(GauntletPhase.Lost, 4, null)]
    public void AClientShowsTheReplicatedPhaseAndRound(object phase, int round, string objective)
    {
        var local = SignIn();
        try
        {
            var owner = Game.Arena(1);
            AsClient(() =>
            {
                (owner.RemotePhase, owner.RemoteRound, owner.RemoteCycle) = ((GauntletPhase)phase, round, 1);
                Game.Step(0.2f);
                See($"ROUND {round:00}/10", objective, false);
            });
        }
        finally { Game.End(); SignOut(local); }
    }

    /// <summary>The host's objects stand for the client's here; a client that just joined has accepted nothing.</summary>
    static void Fresh(GauntletController owner)
    {
        // Zeroing the received sequences and clearing the views means the next packet, even one
        // with sequence 5, counts as new.
        owner.ReceivedSnapshot = owner.Companies.ReceivedSequence = 0;
        owner.Companies.Views.Clear(); owner.Meta.Remote.Clear(); LootOwners(owner).Clear();
        // The loot sequence and the hazard state are not public, so they are reset by reflection.
        NativeAccess.Set(owner.Loot, "sequence", 0UL);
        NativeAccess.Set(owner.Ascension, "state", new GauntletHazardState());
    }

    static GauntletHazardState Hazard(GauntletController owner) => NativeAccess.Get<GauntletHazardState>(owner.Ascension, "state");
    static Dictionary<NetworkInstanceId, NetworkInstanceId> LootOwners(GauntletController owner) =>
        NativeAccess.Get<Dictionary<NetworkInstanceId, NetworkInstanceId>>(owner.Loot, "owners");

    [Fact]
    public void ARemotePlayersRequestIsHeldAndTheHostsPacketsBringItsStateAcross()
    {
        var owner = Game.Arena(2);
        // The client started here connects in-process, and the server's newest connection is its
        // link.
        var client = NetworkManagerSystem.StartClient();
        var link = NetworkServer.connections.Last();
        var user = PlayerCharacterMasterController.instances[1].networkUser;
        user.GetComponent<NetworkIdentity>().connectionToClient = link;
        var sent = new List<(short, byte[])>();
        // Only packets bound for the second player's link are recorded, for replay later.
        Action<short, byte[], NetworkConnection> record = (id, bytes, conn) => { if (conn == link) sent.Add((id, bytes)); };
        NetworkConnection.sent += record;
        LocalUser local = null;
        try
        {
            owner.Meta.Ascension = 2; // area strikes
            Game.ClearPhase(owner, 1);
            // The request arrives as the remote player choosing commander 0. The host must apply
            // it before any packet is replayed.
            client.Send(GauntletCompanies.RequestMessage, new GauntletCommandRequest { RunId = owner.Run.netId, Seed = owner.RunKey, User = user.netId, Commander = 0 });
            Assert.Equal(0, owner.Companies.For(user.master).Companies.Single().Commander);
            // Nine seconds give the host time to broadcast. The recorder is then removed so
            // replayed deliveries are not recorded again.
            Game.Step(9f);
            NetworkConnection.sent -= record;

            Fresh(owner);
            local = SignIn(user);
            // Replaying the host's recorded packets as a client must rebuild round, phase,
            // commander, ascension, hazard and loot state from nothing.
            AsClient(() => { foreach (var (id, bytes) in sent) link.Deliver(id, bytes); });
            Assert.Equal((1, GauntletPhase.Boss), (owner.RemoteRound, owner.RemotePhase));
            Assert.Equal(0, owner.Companies.For(user.master).Companies.Single().Commander);
            Assert.Equal(2, owner.Meta.Remote[user.master.netId.Value].Ascension);
            Assert.True(Hazard(owner).Sequence > 0);
            Assert.NotEmpty(LootOwners(owner));
            // Every replicated loot owner must be one of the players' real masters.
            Assert.All(LootOwners(owner).Values, id => Assert.Contains(PlayerCharacterMasterController.instances, p => p.master.netId == id));
        }
        finally { NetworkConnection.sent -= record; client.Shutdown(); Game.End(); if (local != null) SignOut(local); }
    }

    static NetworkUser Host => PlayerCharacterMasterController.instances[0].networkUser;

    /// <summary>
    /// Any kind not listed maps to the loot message id.
    /// </summary>
    static short Id(string kind) => kind switch
    {
        "state" => GauntletNetwork.StateMessage, "company" => GauntletNetwork.CompanyMessage, "status" => GauntletMetaNetwork.StatusId,
        "hazard" => GauntletAscension.MessageId, _ => GauntletLootInstancing.MessageId
    };

    /// <summary>One packet of a kind as the host sends it; its sequence also marks what it carries.</summary>
    static byte[] Packet(GauntletController owner, string kind, ulong sequence, ulong seed, bool crowded)
    {
        var w = new NetworkWriter();
        var run = owner.Run.netId;
        // The mark ties a packet to its sequence. Sequence 5 gives mark 4005, used as the company
        // key, the first loot instance id and the status player, while state uses Round 5 and
        // hazard uses Sequence 5.
        uint mark = 4000 + (uint)sequence;
        switch (kind)
        {
            case "state":
                new GauntletSnapshot { RunId = run, Seed = seed, Sequence = sequence, BossId = NetworkInstanceId.Invalid, EnemyLevel = 1, Round = (int)sequence, Cycle = 1,
                    Phase = (byte)owner.Flow.Phase, MinimumScaling = 1, ArenaRadius = 100, Theme = "", Fortress = JsonUtility.ToJson(owner.Fortress.State) }.Serialize(w);
                break;
            case "company":
                // Layout: run id, seed, sequence, a byte 1, then the entry count. The count is 17
                // when crowded and 1 otherwise, and every entry repeats the same mark.
                w.Write(run); w.Write(seed); w.Write(sequence); w.Write((byte)1); w.Write((byte)(crowded ? 17 : 1));
                for (int i = 0; i < (crowded ? 17 : 1); i++) { w.Write((ulong)mark); w.Write(5L); w.Write((byte)1); w.Write((byte)0); }
                break;
            case "loot":
                // The loot count is packed, and 257 entries are sent when crowded. Entry i names
                // instance mark + i, owned by the host's master.
                w.Write(run); w.Write(seed); w.Write(sequence); w.WritePackedUInt32(crowded ? 257u : 1u);
                for (int i = 0; i < (crowded ? 257 : 1); i++) { w.Write(new NetworkInstanceId(mark + (uint)i)); w.Write(Host.master.netId); }
                break;
            case "status":
                // The status packet is addressed to the host user, whose signed-in local user
                // makes it the viewer.
                new GauntletMetaPacket { Scope = run, User = Host.netId, Seed = seed,
                    Json = JsonUtility.ToJson(new GauntletMetaStatus { Player = mark, User = Host.netId.Value, Capacity = 1, Receipt = "r" + sequence }) }.Serialize(w);
                break;
            default:
                new GauntletMetaPacket { Scope = run, Seed = seed,
                    Json = JsonUtility.ToJson(new GauntletHazardState { Sequence = (int)sequence, Remaining = 1, Centers = new[] { FortressBattlefield.Origin } }) }.Serialize(w);
                break;
        }
        return w.ToArray();
    }

    static bool Applied(GauntletController owner, string kind, ulong sequence) => kind switch
    {
        "state" => owner.RemoteRound == (int)sequence,
        "company" => owner.Companies.Views.ContainsKey(4000 + sequence),
        "loot" => LootOwners(owner).ContainsKey(new NetworkInstanceId(4000 + (uint)sequence)),
        "status" => owner.Meta.Remote.ContainsKey(4000 + (uint)sequence),
        _ => Hazard(owner).Sequence == (int)sequence
    };

    /// <summary>
    /// Status has no stale or crowded cases, and only company and loot are tested crowded.
    /// </summary>
    [Theory]
    [InlineData("state", "foreign")] [InlineData("state", "stale")] [InlineData("state", "oversized")] [InlineData("state", "relayed")]
    [InlineData("company", "foreign")] [InlineData("company", "stale")] [InlineData("company", "oversized")] [InlineData("company", "relayed")] [InlineData("company", "crowded")]
    [InlineData("loot", "foreign")] [InlineData("loot", "stale")] [InlineData("loot", "oversized")] [InlineData("loot", "relayed")] [InlineData("loot", "crowded")]
    [InlineData("hazard", "foreign")] [InlineData("hazard", "stale")] [InlineData("hazard", "oversized")] [InlineData("hazard", "relayed")]
    [InlineData("status", "foreign")] [InlineData("status", "oversized")] [InlineData("status", "relayed")]
    public void AClientRefusesForeignStaleOversizedAndRelayedPackets(string kind, string fault)
    {
        var owner = Game.Arena(1);
        var local = kind == "status" ? SignIn(Host) : null;
        try
        {
            var client = NetworkClient.allClients.First(c => c.isConnected);
            // The server connection that shares the connected client's id is the link that
            // delivers packets to it.
            var link = NetworkServer.connections.First(c => c.connectionId == client.connection.connectionId);
            Fresh(owner);
            AsClient(() =>
            {
                // A valid packet with sequence 5 must apply first. This proves the delivery path
                // works, so the later refusal is caused by the fault alone.
                link.Deliver(Id(kind), Packet(owner, kind, 5, owner.RunKey, false));
                Assert.True(Applied(owner, kind, 5));
                // The faulty packet uses sequence 6, so it would otherwise be new. The stale case
                // uses 4, which is older than the accepted 5.
                ulong sequence = fault == "stale" ? 4UL : 6UL;
                // Flipping the key's lowest bit gives a seed that belongs to another run.
                var bytes = Packet(owner, kind, sequence, fault == "foreign" ? owner.RunKey ^ 1 : owner.RunKey, fault == "crowded");
                // Zero padding is appended past each kind's size: 4096 bytes for hazard, 8192 for
                // status and 32768 for the rest.
                if (fault == "oversized") bytes = bytes.Concat(new byte[kind == "hazard" ? 4096 : kind == "status" ? 8192 : 32768]).ToArray();
                if (fault != "relayed") link.Deliver(Id(kind), bytes);
                else client.handlers[Id(kind)](new NetworkMessage { msgType = Id(kind), conn = new NetworkConnection(), reader = new NetworkReader(bytes) });
                Assert.False(Applied(owner, kind, sequence));
            });
        }
        finally { Game.End(); if (local != null) SignOut(local); }
    }
}
