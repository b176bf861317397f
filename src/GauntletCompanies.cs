/*
 * Keeps track, on the host, of the allied companies each player has hired with renown, keeps their
 * leader and squad units alive in the world, and sends a per-player summary to every client.
 * Requests come either straight from the host's own user or as network messages. Network requests
 * are rate-limited per connection, checked against the current run and sender, and then passed to
 * Handle, which asks the council to hire or dismiss and then broadcasts. On the server,
 * FixedUpdate refreshes capacity, withdraws every unit when the arena is not fit for fighting, and
 * otherwise reconciles deployments with council accounts by spawning, reinforcing and firing
 * abilities. Every spawn, loss or withdrawal bumps unitRevision. A change there or in the council
 * revision sends a snapshot at most every 0.1 s, and one goes out at least every second
 * regardless. Accept stores each snapshot, and Update uses it to attach insignia to visible units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal sealed partial class GauntletCompanies : MonoBehaviour {
    /// <summary>
    /// Server-side record of renown and hired companies. Its Revision is compared with sentRevision
    /// to decide when a snapshot is due.
    /// </summary>
    internal readonly GauntletWarCouncil Council = new();
    /// <summary>
    /// Keyed by the player master's netId value, the same key the council and deployments use.
    /// Accept rebuilds it wholesale, so it never mixes entries from two snapshots.
    /// </summary>
    internal readonly Dictionary<ulong, View> Views = new();
    /// <summary>
    /// RefreshCapacity derives Capacity from ConfiguredCapacity and the participating player count.
    /// Accept then overwrites it with the snapshot's value, which is clamped to 1..6.
    /// </summary>
    internal int Capacity = 3, ConfiguredCapacity = 3;
    internal const short RequestMessage = 18467;
    internal ulong ReceivedSequence;
    private readonly List<Deployment> deployments = new();
    /// <summary>
    /// Per-connection request limiter. HandleRequest creates entries lazily, and FixedUpdate drops
    /// entries for connections the server no longer holds.
    /// </summary>
    private readonly Dictionary<NetworkConnection, GauntletRequestBudget> requestBudgets = new();
    /// <summary>
    /// Static cache of the Available result per commander index. It is valid only for
    /// availabilityRun and is cleared when the run changes.
    /// </summary>
    private static readonly Dictionary<int, bool> availability = new();
    private static Run availabilityRun;
    private GauntletController owner;
    /// <summary>
    /// Units holds, for each deployment, the leader slot followed by the squad. Slots with no live
    /// master or body hold NetworkInstanceId.Invalid, and the array is capped at 12 entries.
    /// </summary>
    internal sealed class CompanyView {
        internal int Commander;
        internal bool Fallen;
        internal NetworkInstanceId[] Units = System.Array.Empty<NetworkInstanceId>();
    }
    internal sealed class View {
        internal ulong Player;
        internal long Renown;
        internal int Capacity;
        internal readonly List<CompanyView> Companies = new();
    }
    /// <summary>
    /// LeaderSpawned marks a leader that was really spawned, so that its death is reported once.
    /// NextAttempt spaces leader spawn tries, and NextAbility spaces Pulse calls. ReinforcedRound
    /// and ReinforcedCycle start at -1, so the first combat round always counts as new.
    /// </summary>
    private sealed class Deployment {
        internal ulong Player; internal int Commander; internal CharacterMaster Leader; internal bool LeaderSpawned; internal float NextAbility, NextAttempt; internal readonly List<CharacterMaster> Squad = new();
        internal int ReinforcedRound = -1, ReinforcedCycle = -1;
    }
    private Xoroshiro128Plus rng;
    /// <summary>
    /// sentRevision and sentUnits start at MaxValue, so the first FixedUpdate sees a change. Both
    /// timers start at zero, so that first snapshot goes out at once.
    /// </summary>
    private ulong sequence, unitRevision; private float nextSnapshot, nextInsignia, nextChangeSnapshot; private ulong sentRevision = ulong.MaxValue, sentUnits = ulong.MaxValue;
    /// <summary>
    /// Last count passed to GauntletCompanyDamage.RefreshAll. Starting at zero means the first
    /// refresh with a nonzero count always calls it.
    /// </summary>
    private int damageSlots;
    internal static void Install() {
        NetworkManagerSystem.onStartServerGlobal += RegisterServer;
        GauntletWaveBudget.QuotaDefeated += Defeated;
    }
    private static void RegisterServer() {
        // Registration is idempotent for this handler, but any other owner of the same message ID
        // makes the call fail loudly instead of silently taking over the route.
        if (NetworkServer.handlers.TryGetValue(RequestMessage, out var handler)) {
            // Some load paths can reload the same plugin type, so every event/hook
            // subscription can exist twice.  The message is intentionally global, so only
            // one active route may own it.
            if (handler == (NetworkMessageDelegate)HandleRequest) return;
            throw new System.InvalidOperationException("ArenaGauntlet request message ID is already registered.");
        }
        NetworkServer.RegisterHandler(RequestMessage, HandleRequest);
    }
    private void Awake() => owner = GetComponent<GauntletController>();

    /// <summary>
    /// Returns false for an out-of-range index or a missing run. Otherwise it loads both spawn
    /// cards once per run and caches whether they can be used.
    /// </summary>
    internal static bool Available(int commander, Run run) {
        if (commander < 0 || commander >= GauntletCommandRoster.Commanders.Length || !run) return false;
        if (availabilityRun != run) { availability.Clear(); availabilityRun = run; }
        if (availability.TryGetValue(commander, out bool ready)) return ready;
        CommanderDef def = GauntletCommandRoster.Commanders[commander];
        ready = true;
        // Strategic companies must share artifact/eclipse permissions with ordinary waves
        // (and therefore with the boss waves they are supposed to fight) when a rule is set.
        foreach (string field in new[] { def.LeaderCard, def.SquadCard }) {
            CharacterSpawnCard card = FortressAssets.Load<CharacterSpawnCard>(field);
            CharacterMaster master = card && card.prefab ? card.prefab.GetComponent<CharacterMaster>() : null;
            // Every card must load, have a master with a body prefab, and pass the catalogue check
            // for both prefabs. If the leader passes but the squad's body is blocked, the
            // commander is cached as false.
            ready &= master && master.bodyPrefab
                && GauntletCatalogue.Available(card.prefab, run)
                && GauntletCatalogue.Available(master.bodyPrefab, run);
        }
        // False results are cached too, so a commander that is ruled out stays unavailable for the
        // rest of that run.
        return availability[commander] = ready;
    }
    internal View For(CharacterMaster master) => master && Views.TryGetValue(master.netId.Value, out var value) ? value : null;

    /// <summary>
    /// Client-side entry point. It does nothing without a controller, a network user, a valid
    /// commander index and a run that has a net id and is not changing scenes.
    /// </summary>
    internal static void Request(LocalUser user, int commander, bool dismiss) {
        GauntletController controller = GauntletController.Current; NetworkUser player = user?.currentNetworkUser;
        if (!controller || !player || commander < 0 || commander >= GauntletCommandRoster.Commanders.Length) return;
        if (controller.Run.netId == NetworkInstanceId.Invalid || controller.Run.NetworkinSceneTransition) return;
        // The host or an offline game calls Handle directly, and a remote client sends the request
        // message instead. Both paths reach the same checks in Handle.
        if (NetworkServer.active) controller.Companies.Handle(player, controller.Run.netId, controller.RunKey, dismiss, commander);
        else ClientScene.readyConnection?.Send(RequestMessage, new GauntletCommandRequest { RunId = controller.Run.netId, User = player.netId, Seed = controller.RunKey, Dismiss = dismiss, Commander = (byte)commander });
    }
    private static void HandleRequest(NetworkMessage message) {
        // The payload length cap and readiness checks are applied before any budget is charged or
        // any parsing is done.
        if (!NetworkServer.active || message?.conn == null || !message.conn.isReady || message.reader == null || message.reader.Length > 64 || !GauntletController.Current || !(GauntletController.Current?.Companies) || GauntletController.Current.ShuttingDown) return;
        Dictionary<NetworkConnection, GauntletRequestBudget> budgets = GauntletController.Current.Companies.requestBudgets;
        if (!budgets.TryGetValue(message.conn, out GauntletRequestBudget budget)) budgets[message.conn] = budget = new GauntletRequestBudget();
        // The budget is charged before parsing, so malformed messages use up the sender's
        // allowance too.
        if (!budget.Take(Time.unscaledTime)) return;
        GauntletCommandRequest request;
        // Read failures of the listed kinds silently drop the request. Any other exception type
        // still propagates.
        try { request = message.ReadMessage<GauntletCommandRequest>(); }
        catch (Exception error) when (error is System.IO.IOException or IndexOutOfRangeException or ArgumentException or OverflowException or FormatException) { return; }
        if (!GauntletNetworkPolicy.MatchesRun(GauntletController.Current.Run.netId.Value, GauntletController.Current.RunKey, request.RunId.Value, request.Seed)) return;
        // The named user must match both the netId and the connection that sent the message, so a
        // client cannot act through another player's NetworkUser.
        NetworkUser user = NetworkUser.readOnlyInstancesList.FirstOrDefault(value => value && value.netId == request.User && value.connectionToClient == message.conn);
        if (!user) return;
        GauntletController.Current.Companies.Handle(user, request.RunId, request.Seed, request.Dismiss, request.Commander);
    }
    internal void Handle(NetworkUser user, NetworkInstanceId runId, ulong seed, bool dismiss, int commander) {
        // Repeated here because remote requests carry the commander as a byte and host calls skip
        // HandleRequest's checks.
        if (commander < 0 || commander >= GauntletCommandRoster.Commanders.Length) return;
        if (!NetworkServer.active || !owner || owner.ShuttingDown || owner.Run.isGameOverServer || owner.Run.NetworkinSceneTransition || !GauntletNetworkPolicy.MatchesRun(owner.Run.netId.Value, owner.RunKey, runId.Value, seed)) return;
        // Capacity is refreshed first, so a hire is judged against the current party size and any
        // excess is already refunded.
        RefreshCapacity();
        CharacterMaster master = user ? user.master : null;
        if (!master) return;
        ulong key = master.netId.Value; double now = Time.unscaledTime;
        // Re-evaluate availability at the commit point.  `Handle` is shared by remote
        // requests and local host/offline yields, so neither entry may rely on its UI.
        CommandResult result = dismiss ? Council.Dismiss(key, commander, now) :
            Council.Hire(key, commander, owner.Flow.Round, owner.Flow.Cycle, owner.Meta.Capacity(master), Available(commander, owner.Run), now);
        CommanderDef def = GauntletCommandRoster.Commanders[commander];
        if (result == CommandResult.Hired) GauntletPortals.Announce($"<color=#e8c06b>{user.userName} raised the {def.Name}.</color>");
        else if (result == CommandResult.Dismissed) {
            // Units of a dismissed company are destroyed at once instead of waiting for Reconcile
            // to notice that the company is gone.
            Withdraw(key, commander);
            GauntletPortals.Announce($"<color=#9fb3bf>{user.userName} discharged the {def.Name}.</color>");
        } else {
            // Denials are logged for diagnostics.
            GauntletPlugin.Log.LogInfo($"War Council request from {user.userName} for {def.Name}: {result}.");
        }
        // Sent after denials as well, so the requester's view is refreshed even when nothing
        // changed.
        Broadcast();
    }
    /// <summary>
    /// Follows minion ownership upward until it finds a player-controlled master, checking at most
    /// four masters. For example, a turret summoned by a drone that belongs to a player resolves at
    /// depth 2. Deeper chains and unowned attackers give null.
    /// </summary>
    internal static CharacterMaster PlayerOf(CharacterMaster attacker) {
        for (int depth = 0; depth < 4 && attacker; depth++) {
            if (attacker.playerCharacterMasterController) return attacker;
            attacker = attacker.minionOwnership ? attacker.minionOwnership.ownerMaster : null;
        }
        return null;
    }
    private static void Defeated(GauntletController owner, CharacterMaster victim, DamageReport report, bool boss) {
        GauntletCompanies companies = owner ? owner.Companies : null; if (!companies || !NetworkServer.active) return;
        // A boss kill awards the same amount to every connected player. An ordinary kill credits
        // only the player owner of the attacker, and the amount is passed through
        // ActiveBudget.Renown when there is one.
        if (boss) {
            long amount = GauntletCommandRoster.BossRenown(owner.Flow.Round, owner.Flow.Cycle, owner.Flow.BossKind, owner.RenownMultiplier);
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                if (player && player.isConnected && player.master) companies.Council.Award(player.master.netId.Value, amount);
        } else if (report?.victimBody is CharacterBody foe && foe && PlayerOf(report.attackerMaster) is CharacterMaster killer) {
            long amount = GauntletCommandRoster.Renown(foe.baseMaxHealth, foe.isElite, owner.RenownMultiplier);
            companies.Council.Award(killer.netId.Value, owner.ActiveBudget ? owner.ActiveBudget.Renown(killer.netId.Value, amount) : amount);
        }
    }
    /// <summary>
    /// True only while the arena is ready, the fortress is in the castle and not leaving, the run
    /// is live and a DirectorCore exists. Reconcile needs the director to spawn.
    /// </summary>
    private bool CanDeploy => owner.ArenaReady && owner.Fortress.InCastle && !owner.Fortress.Leaving && !owner.ShuttingDown && !owner.Run.isGameOverServer && DirectorCore.instance;
    private void FixedUpdate() {
        // Nothing runs during modifier selection, so deployments are neither reconciled nor
        // withdrawn and no snapshots are sent then.
        if (!NetworkServer.active || !owner || owner.Flow.Phase == GauntletPhase.Idle) return;
        RefreshCapacity();
        // The request-rate table is keyed by connection instance, so prune departed players
        // here rather than allowing abnormal disconnects to retain stale transports.
        foreach (NetworkConnection connection in requestBudgets.Keys.Where(connection => !NetworkServer.connections.Contains(connection)).ToArray()) requestBudgets.Remove(connection);
        if (owner.ShuttingDown) { if (deployments.Count > 0) WithdrawAll(); return; }
        if (!CanDeploy) { if (deployments.Count > 0) WithdrawAll(); }
        else Reconcile();
        // && binds tighter than ||, so this sends when something changed and 0.1 s have passed, or
        // when a second has passed whatever changed.
        if ((Council.Revision != sentRevision || unitRevision != sentUnits) && Time.unscaledTime >= nextChangeSnapshot || Time.unscaledTime >= nextSnapshot) Broadcast();
    }
    private void RefreshCapacity() {
        // Two capacities are computed. The damage slot count always uses a base of 3, while
        // Capacity uses ConfiguredCapacity.
        int count = GauntletNetworkPolicy.CompanyCapacity(owner.Run.participatingPlayerCount, 3);
        if (count != damageSlots) { damageSlots = count; GauntletCompanyDamage.RefreshAll(count); }
        int slots = GauntletNetworkPolicy.CompanyCapacity(owner.Run.participatingPlayerCount, ConfiguredCapacity);
        // A capacity change bumps unitRevision, so clients learn of it in the next change
        // snapshot.
        if (slots != Capacity) { Capacity = slots; unitRevision++; }
        // Companies beyond a player's capacity are withdrawn and their renown refunded.
        List<(ulong player, int commander)> refunded = Council.EnforceCapacity(key => owner.Meta.Capacity(OwnerMaster(key)));
        foreach ((ulong player, int commander) in refunded) Withdraw(player, commander);
        if (refunded.Count > 0) GauntletPortals.Announce("Party size changed: excess companies were withdrawn and their renown refunded.");
    }
    private void Reconcile() {
        // Created on first use from the run seed and then shared by every spawn request this
        // component makes.
        rng ??= new Xoroshiro128Plus(owner.Run.seed ^ 0x5741524C4F5244uL);
        // Adds a deployment for each company that has not fallen and whose owner is connected. The
        // Any check keeps it to one deployment per player and commander.
        foreach (var pair in Council.Accounts) foreach (var company in pair.Value.Companies)
            if (!company.Fallen && OwnerMaster(pair.Key) && !deployments.Any(value => value.Player == pair.Key && value.Commander == company.Commander)) deployments.Add(new Deployment { Player = pair.Key, Commander = company.Commander });
        bool combat = owner.Fortress.IsCombat;
        // The loop walks a copy, because deployments are removed inside it.
        foreach (Deployment deployment in deployments.ToArray()) {
            if (!OwnerMaster(deployment.Player)) { Disband(deployment); deployments.Remove(deployment); continue; }
            CommanderDef def = GauntletCommandRoster.Commanders[deployment.Commander]; var company = Council.Get(deployment.Player).Find(deployment.Commander);
            // A company the council no longer lists, for example after a dismissal or a capacity
            // refund, loses its units here.
            if (company == null) { Disband(deployment); deployments.Remove(deployment); continue; }
            int beforeSquad = deployment.Squad.Count;
            deployment.Squad.RemoveAll(member => !member || member.IsDeadAndOutOfLivesServer());
            if (beforeSquad != deployment.Squad.Count) unitRevision++;
            // LeaderSpawned is cleared right away, so the council sees only one Fall for each
            // leader death.
            if (deployment.LeaderSpawned && (!deployment.Leader || deployment.Leader.IsDeadAndOutOfLivesServer())) {
                deployment.Leader = null;
                deployment.LeaderSpawned = false;
                unitRevision++;
                // The fall is announced only when the council records it and the owner's meta does
                // not recover the commander.
                if (Council.Fall(deployment.Player, deployment.Commander) && !owner.Meta.Recover(OwnerMaster(deployment.Player), deployment.Commander))
                    GauntletPortals.Announce($"<color=#d9785f>The {def.Name}'s {def.LeaderName} has fallen. Its squad fights on without reinforcements.</color>");
            }
            if (company.Fallen) {
                // A fallen leader's surviving squad keeps fighting until wiped.
                if (deployment.Squad.Count == 0) { deployments.Remove(deployment); unitRevision++; }
                continue;
            }
            CharacterMaster playerMaster = OwnerMaster(deployment.Player); CharacterBody owningBody = playerMaster ? playerMaster.GetBody() : null;
            // A leader is spawned only while its owner's body is alive. NextAttempt is set before
            // the spawn, so a failed spawn also waits 3 s.
            if (!deployment.Leader && Time.fixedTime >= deployment.NextAttempt && owningBody && owningBody.healthComponent && owningBody.healthComponent.alive) {
                deployment.NextAttempt = Time.fixedTime + 3; deployment.Leader = Spawn(def.LeaderCard, owningBody, deployment, true);
                // A fresh leader gets a full squad at once and marks the current round and cycle,
                // so combat does not refill it again in the same round.
                if (deployment.Leader) { deployment.LeaderSpawned = true; Fill(deployment, def, owningBody); deployment.ReinforcedRound = this.owner.Flow.Round; deployment.ReinforcedCycle = this.owner.Flow.Cycle; }
            }
            CharacterBody body = deployment.Leader ? deployment.Leader.GetBody() : null;
            // Once per round and cycle during combat, the squad is topped up around the leader.
            if (body && combat && (deployment.ReinforcedRound != this.owner.Flow.Round || deployment.ReinforcedCycle != this.owner.Flow.Cycle)) {
                deployment.ReinforcedRound = this.owner.Flow.Round;
                deployment.ReinforcedCycle = this.owner.Flow.Cycle;
                Fill(deployment, def, body);
            }
            if (!body || !combat || !body.healthComponent.alive || Time.fixedTime < deployment.NextAbility) continue;
            deployment.NextAbility = Time.fixedTime + def.Period;
            // Ability errors are logged and swallowed, so one bad Pulse does not stop the
            // reconcile loop for the other deployments.
            try { Pulse(def, body); } catch (Exception error) { GauntletPlugin.Log.LogWarning($"{def.Name} ability failed; the company keeps fighting. {error}"); }
        }
    }
    /// <summary>
    /// Returns null once the player disconnects or has no master, which counts as the owner being
    /// gone.
    /// </summary>
    private static RoR2.CharacterMaster OwnerMaster(ulong key) => (from player in PlayerCharacterMasterController.instances where player && player.isConnected && player.master && player.master.netId.Value == key select player.master).FirstOrDefault();
    private void Fill(Deployment deployment, CommanderDef def, CharacterBody near) {
        // Only missing slots are filled. For example, with a SquadSize of 4 and one member alive,
        // three spawns are tried, and any that fail leave a gap until the next refill.
        for (int i = deployment.Squad.Count; i < def.SquadSize; i++) { CharacterMaster unit = Spawn(def.SquadCard, near, deployment, false); if (unit) deployment.Squad.Add(unit); }
    }
    private CharacterMaster Spawn(string field, CharacterBody near, Deployment deployment, bool leader) {
        CharacterSpawnCard card = FortressAssets.Load<CharacterSpawnCard>(field);
        if (!card || !Available(deployment.Commander, owner.Run)) return null;
        // Leaders land 4 to 14 units from the target and squad members 3 to 20, placed
        // approximately around near.
        DirectorPlacementRule rule = new() { placementMode = DirectorPlacementRule.PlacementMode.Approximate, spawnOnTarget = near.transform, minDistance = leader ? 4 : 3, maxDistance = leader ? 14 : 20 };
        CharacterMaster playerMaster = OwnerMaster(deployment.Player);
        // Units join the player team past the team member limit, and the owner's body is named as
        // the summoner when present.
        DirectorSpawnRequest request = new(card, rule, rng) { teamIndexOverride = TeamIndex.Player, ignoreTeamMemberLimit = true, summonerBodyObject = playerMaster ? playerMaster.GetBodyObject() : null };
        GameObject obj = DirectorCore.instance.TrySpawnObject(request); CharacterMaster master = obj ? obj.GetComponent<CharacterMaster>() : null;
        if (!master) return null;
        CommanderDef def = GauntletCommandRoster.Commanders[deployment.Commander];
        master.inventory.GiveItemPermanent(RoR2Content.Items.UseAmbientLevel);
        int health = GauntletCommandRoster.HealthStacks(def.Tier, leader), damage = GauntletCommandRoster.DamageStacks(def.Tier, leader);
        if (health > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, health);
        if (damage > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, damage);
        // The tag records the commander on the unit itself, and company damage is applied after
        // the stat items.
        master.gameObject.AddComponent<GauntletCompanyUnit>().Commander = deployment.Commander;
        GauntletCompanyDamage.Apply(master, deployment.Commander, leader);
        unitRevision++;
        return master;
    }
    private void Withdraw(ulong player, int commander) {
        foreach (Deployment deployment in deployments.Where(value => value.Player == player && value.Commander == commander).ToArray()) { Disband(deployment); deployments.Remove(deployment); }
    }
    private void WithdrawAll() { foreach (Deployment deployment in deployments) Disband(deployment); deployments.Clear(); unitRevision++; }
    private void Disband(Deployment deployment) {
        // The leader is appended to the squad, and a null leader is skipped by the check. Each
        // body is destroyed before its master.
        foreach (CharacterMaster master in deployment.Squad.Concat(new[] { deployment.Leader }))
            if (master) { CharacterBody body = master.GetBody(); if (body) NetworkServer.Destroy(body.gameObject); NetworkServer.Destroy(master.gameObject); }
        deployment.Squad.Clear(); deployment.Leader = null; deployment.LeaderSpawned = false; unitRevision++;
    }
    private void OnDestroy() { if (NetworkServer.active && deployments.Count > 0) WithdrawAll(); }
    internal static System.Collections.Generic.IEnumerable<CharacterBody> Foes(Vector3 center, float radius) {
        // Compares squared distances, so no square root is taken. For example, a radius of 10
        // accepts a sqrMagnitude of up to 100.
        float squared = radius * radius;
        // Only living bodies on the Monster, Void and Lunar teams count as foes.
        foreach (TeamIndex team in new[] { TeamIndex.Monster, TeamIndex.Void, TeamIndex.Lunar })
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(team)) { CharacterBody body = member ? member.body : null; if (body && body.healthComponent && body.healthComponent.alive) { var delta = body.corePosition - center; if (delta.sqrMagnitude <= squared) yield return body; } }
    }
    private static System.Collections.Generic.IEnumerable<CharacterBody> Allies(Vector3 center, float radius) { float squared = radius * radius; foreach (TeamComponent member in TeamComponent.GetTeamMembers(TeamIndex.Player)) { CharacterBody body = member ? member.body : null; if (body && body.healthComponent && body.healthComponent.alive) { var delta = body.corePosition - center; if (delta.sqrMagnitude <= squared) yield return body; } } }
    private void Broadcast() {
        if (!NetworkServer.active || !owner) return;
        // Stamping the revisions and timers first means FixedUpdate will not send again for at
        // least 0.1 s after any broadcast.
        sentRevision = Council.Revision; sentUnits = unitRevision; nextSnapshot = Time.unscaledTime + 1f; nextChangeSnapshot = Time.unscaledTime + 0.1f;
        // Capacity is clamped to 1..6 before the cast to byte.
        var snapshot = new GauntletCommandSnapshot { RunId = owner.Run.netId, Seed = owner.RunKey, Sequence = ++sequence, Capacity = (byte)Math.Max(1, Math.Min(6, Capacity)) };
        // Accounts whose owner is not connected are left out, so their views drop off clients
        // until the owner returns.
        foreach (var account in Council.Accounts) if (OwnerMaster(account.Key)) {
            var view = new View { Player = account.Key, Renown = account.Value.Renown, Capacity = owner.Meta.Capacity(OwnerMaster(account.Key)) };
            foreach (var company in account.Value.Companies) {
                // For each deployment, the leader comes first and then the squad. Entries whose
                // master or body is missing become Invalid.
                NetworkInstanceId[] units = deployments.Where(value => value.Player == account.Key && value.Commander == company.Commander).SelectMany(value => new[] { value.Leader }.Concat(value.Squad)).Select(master => master != null ? master.GetBody() : null).Select(body => body != null ? body.netId : NetworkInstanceId.Invalid).ToArray();
                view.Companies.Add(new CompanyView { Commander = company.Commander, Fallen = company.Fallen, Units = units.Take(12).ToArray() });
            }
            snapshot.Views.Add(view);
        }
        // The host accepts its own snapshot, so its Views follow the same path as a client's.
        Accept(snapshot);
        // The snapshot goes out only when the run has a valid net id.
        if (owner.Run.netId != NetworkInstanceId.Invalid)
            GauntletNetwork.Send(GauntletNetwork.CompanyMessage, snapshot);
    }
    internal void Accept(GauntletCommandSnapshot snapshot) {
        // Each snapshot replaces all state, with no merge and no check of the sequence number.
        ReceivedSequence = snapshot.Sequence; Capacity = snapshot.Capacity; Views.Clear();
        foreach (View view in snapshot.Views) Views[view.Player] = view;
    }
    private void Update() {
        // Runs every 0.5 s of unscaled time, and never in batch mode.
        if (Application.isBatchMode || !owner || Time.unscaledTime < nextInsignia) return;
        nextInsignia = Time.unscaledTime + 0.5f;
        foreach (View view in Views.Values) foreach (CompanyView company in view.Companies)
            for (int i = 0; i < company.Units.Length; i++) if (company.Units[i] != NetworkInstanceId.Invalid) {
                    GameObject obj = Util.FindNetworkObject(company.Units[i]);
                    CharacterBody body = obj ? obj.GetComponent<CharacterBody>() : null;
                    // Only index 0 of a company that has not fallen is marked as its leader, which
                    // matches the leader-first order Broadcast writes.
                    if (body) GauntletInsignia.Ensure(body, company.Commander, i == 0 && !company.Fallen);
                }
    }
}
