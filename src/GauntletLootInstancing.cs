/*
 * Gives each arena drop a private owner. The host records which player each new droplet, pickup or
 * picker belongs to, sends that table to clients, and refuses pickup or interaction by anyone
 * else. Drops go through Claim, which compares the tracked loot before and after creation to find
 * the new objects. Land passes a droplet's owner on to whatever it turns into when it lands. Each
 * frame LateUpdate runs the host's pruning and sending in Publish, then, outside batch mode, hides
 * the renderers and lights of loot that no local user owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal sealed class GauntletLootInstancing : MonoBehaviour
{
    internal const short MessageId = 18474;
    /// <summary>
    /// Resolves to null when there is no current controller, so every static hook falls back to
    /// normal game behaviour outside the arena.
    /// </summary>
    private static GauntletLootInstancing Active =>
        GauntletController.Current is var current && current ? current.Loot : null;

    /// <summary>
    /// Maps a loot object's network id to its owner's master network id; on clients it is rebuilt
    /// wholesale from each snapshot.
    /// </summary>
    private readonly Dictionary<NetworkInstanceId, NetworkInstanceId> owners = new();
    private readonly List<Renderer> renderers = [];
    private readonly List<Light> lights = [];
    /// <summary>
    /// Components this class disabled on the previous pass, and on this pass; Hide swaps the two
    /// sets every time.
    /// </summary>
    private HashSet<Component> hidden = [];
    private HashSet<Component> stillHidden = [];
    private GauntletController owner;
    /// <summary>
    /// Last snapshot number sent on the host or applied on a client; a client drops packets whose
    /// number is not above it.
    /// </summary>
    private ulong sequence;
    /// <summary>
    /// Set whenever the host's table changes, so Publish sends before the next periodic tick.
    /// </summary>
    private bool dirty;
    private float nextSend;
    private int nextPlayer;

    internal static void Install()
    {
        NetworkManagerSystem.onStartClientGlobal += RegisterClient;
        On.RoR2.PickupDropletController.CreatePickup += Land;
        On.RoR2.GenericPickupController.AttemptGrant += Grant;
        On.RoR2.GenericPickupController.GetInteractability += Interactable;
        On.RoR2.PickupPickerController.GetInteractability += PickerInteractable;
        On.RoR2.PickupPickerController.OnInteractionBegin += PickerBegin;
    }

    private sealed class Receiver
    {
        internal NetworkClient Client;
        internal void Read(NetworkMessage message)
        {
            // Ignored on the host, which already holds the table, and when the message did not
            // arrive on this client's own connection or exceeds 32768 bytes.
            if (NetworkServer.active || message?.conn is null || message.conn != Client.connection
                || message.reader is null || message.reader.Length > 32768)
            {
                return;
            }
            try
            {
                var packet = message.ReadMessage<GauntletLootSnapshot>();
                var active = Active;
                // Snapshots for another run, or not newer than the last one applied, are discarded
                // so that a late or repeated packet cannot roll the table back.
                if (!active || !GauntletNetworkPolicy.MatchesRun(
                        active.owner.Run.netId.Value, active.owner.RunKey,
                        packet.Run.Value, packet.Seed) || packet.Sequence <= active.sequence)
                {
                    return;
                }
                active.sequence = packet.Sequence;
                // The table is replaced, not merged, so entries missing from the snapshot are
                // forgotten.
                active.owners.Clear();
                for (var i = 0; i < packet.Objects.Length; i++)
                {
                    active.owners[packet.Objects[i]] = packet.Owners[i];
                }
            }
            catch (Exception exception)
                when (exception is ArgumentException or System.IO.IOException or FormatException
                    or IndexOutOfRangeException or OverflowException)
            {
                // A malformed message from a future or modified client cannot throw in the network callback.
            }
        }
    }

    private static void RegisterClient(NetworkClient client)
    {
        // A second registration for the same client replaces its handler; any other handler on
        // this id means the id is taken, and start-up fails loudly.
        if (client.handlers.TryGetValue(MessageId, out var existingHandler))
        {
            var existingReceiver = existingHandler.Target as Receiver;
            if (existingReceiver is null || !ReferenceEquals(existingReceiver.Client, client))
            {
                throw new InvalidOperationException("Arena loot ownership ID collision.");
            }
        }
        // Each client has its own newly-created connection state and registry.
        client.RegisterHandler(MessageId, new Receiver { Client = client }.Read);
    }

    private void Awake()
    {
        owner = GetComponent<GauntletController>();
    }

    internal CharacterMaster NextPlayer()
    {
        var players = PlayerCharacterMasterController.instances
            .Where(p => p && p.isConnected && p.master).ToArray();
        // Picks connected players in turn by call count: with three players and the cursor at 4,
        // index 1 is chosen and the cursor becomes 5.
        return players.Length is 0 ? null : players[nextPlayer++ % players.Length].master;
    }

    internal void Drop(UniquePickup pickup, Vector3 position, CharacterMaster player) =>
        Claim(player ? player.netId : NetworkInstanceId.Invalid, () =>
            PickupDropletController.CreatePickupDroplet(pickup, position, Vector3.up * 16f, false));

    internal NetworkInstanceId OwnerOf(NetworkBehaviour loot) =>
        owners.TryGetValue(loot.netId, out var owner) ? owner : NetworkInstanceId.Invalid;

    internal void Claim(NetworkInstanceId player, Action create)
    {
        // Only the host records owners; clients and unowned drops just run the creation.
        if (!NetworkServer.active || player == NetworkInstanceId.Invalid)
        {
            create();
            return;
        }
        // Anything present after create but not before is taken to come from it; objects without a
        // spawned network id are skipped.
        var before = new HashSet<GameObject>(Loot());
        create();
        foreach (var item in Loot())
        {
            if (!before.Contains(item) && item.GetComponent<NetworkIdentity>() is var id && id &&
                !id.netId.IsEmpty())
            {
                owners[id.netId] = player;
                dirty = true;
            }
        }
    }

    private static IEnumerable<GameObject> Loot() =>
        InstanceTracker.GetInstancesList<PickupDropletController>().Where(x => x).Select(x => x.gameObject)
            .Concat(InstanceTracker.GetInstancesList<GenericPickupController>().Where(x => x).Select(x => x.gameObject))
            .Concat(InstanceTracker.GetInstancesList<PickupPickerController>().Where(x => x).Select(x => x.gameObject));

    /// <summary>
    /// Outside an active arena, or for loot with no recorded owner, anyone may take it; owned loot
    /// answers only to the master with that id.
    /// </summary>
    private static bool Allowed(NetworkBehaviour loot, CharacterMaster master) =>
        Active is not { } active || !active ||
        !active.owners.TryGetValue(loot.netId, out var owner) ||
        (master && master.netId == owner);

    private static CharacterMaster Master(Interactor activator) =>
        activator && activator.GetComponent<CharacterBody>() is var body && body ? body.master : null;

    private static void Land(On.RoR2.PickupDropletController.orig_CreatePickup original,
        PickupDropletController droplet)
    {
        // When an owned droplet lands, the pickup it spawns takes on the same owner through Claim.
        if (Active is var active && active && NetworkServer.active &&
            active.owners.TryGetValue(droplet.netId, out var owner))
        {
            active.Claim(owner, () => original(droplet));
            return;
        }
        original(droplet);
    }

    private static void Grant(On.RoR2.GenericPickupController.orig_AttemptGrant original,
        GenericPickupController self, CharacterBody body)
    {
        if (Allowed(self, body ? body.master : null))
        {
            original(self, body);
        }
    }

    private static Interactability Interactable(On.RoR2.GenericPickupController.orig_GetInteractability original,
        GenericPickupController self, Interactor activator) =>
        Allowed(self, Master(activator)) ? original(self, activator) : Interactability.Disabled;

    private static Interactability PickerInteractable(On.RoR2.PickupPickerController.orig_GetInteractability original,
        PickupPickerController self, Interactor activator) =>
        Allowed(self, Master(activator)) ? original(self, activator) : Interactability.Disabled;

    private static void PickerBegin(On.RoR2.PickupPickerController.orig_OnInteractionBegin original,
        PickupPickerController self, Interactor activator)
    {
        if (Allowed(self, Master(activator)))
        {
            original(self, activator);
        }
    }

    private void LateUpdate()
    {
        if (NetworkServer.active)
        {
            Publish();
        }
        if (!Application.isBatchMode)
        {
            Hide();
        }
    }

    private void Publish()
    {
        // Once per second of unscaled time the host drops entries whose object is gone or whose
        // owner is no longer a connected player.
        var periodic = Time.unscaledTime >= nextSend;
        if (periodic)
        {
            nextSend = Time.unscaledTime + 1f;
            var connected = new HashSet<NetworkInstanceId>(PlayerCharacterMasterController.instances
                .Where(p => p && p.isConnected && p.master).Select(p => p.master.netId));
            foreach (var item in owners.Where(pair =>
                         !Util.FindNetworkObject(pair.Key) || !connected.Contains(pair.Value)).Select(pair => pair.Key)
                         .ToArray())
            {
                owners.Remove(item);
                dirty = true;
            }
        }
        // Sends when something changed, or once a second while the table is not empty so clients
        // that missed a packet catch up.
        if ((!dirty && (!periodic || owners.Count <= 0)) || !owner || owner.Run.netId.IsEmpty())
        {
            return;
        }
        dirty = false;
        // At most 256 pairs go into one packet.
        var chunk = owners.Take(256).ToArray();
        var packet = new GauntletLootSnapshot
        {
            Run = owner.Run.netId,
            Seed = owner.RunKey,
            Sequence = ++sequence,
            Objects = chunk.Select(pair => pair.Key).ToArray(),
            Owners = chunk.Select(pair => pair.Value).ToArray()
        };
        NetworkServer.SendToAll(MessageId, packet);
    }

    private void Hide()
    {
        foreach (var pair in owners)
        {
            // Loot owned by any local user, including split-screen players, stays visible.
            var ownedLocally = LocalUserManager.readOnlyLocalUsersList.Any(user =>
                user.cachedMaster && user.cachedMaster.netId == pair.Value);
            if (!ownedLocally && Util.FindNetworkObject(pair.Key) is var item && item)
            {
                item.GetComponentsInChildren(true, renderers);
                item.GetComponentsInChildren(true, lights);
                foreach (var renderer in renderers)
                {
                    // A component that is already off is taken over only if this class turned it
                    // off, so parts disabled by other code are left alone.
                    if (renderer.enabled || hidden.Contains(renderer))
                    {
                        renderer.enabled = false;
                        stillHidden.Add(renderer);
                    }
                }
                foreach (var light in lights)
                {
                    if (light.enabled || hidden.Contains(light))
                    {
                        light.enabled = false;
                        stillHidden.Add(light);
                    }
                }
            }
        }
        foreach (var component in hidden)
        {
            // Whatever was hidden last pass but not this one, because its owner became local or
            // its entry was removed, is switched back on.
            if (component && !stillHidden.Contains(component))
            {
                if (component is Renderer renderer)
                {
                    renderer.enabled = true;
                }
                else if (component is Light light)
                {
                    light.enabled = true;
                }
            }
        }
        (hidden, stillHidden) = (stillHidden, hidden);
        stillHidden.Clear();
    }
}
