/*
 * Runs the hired-company side of the gauntlet. A player's hire or dismiss request goes straight to
 * Handle on the server or host; remote clients send it as a network message that HandleRequest
 * rate-limits and validates first. Either way the request reaches the Council's Hire or Dismiss.
 * On each server FixedUpdate, Reconcile turns the council's accounts into Deployments: it spawns
 * leaders and squads near their player, tops squads up each round or cycle, and fires commander
 * abilities. Broadcast compares the council revision and the local unitRevision with their
 * last-sent values to decide when to send a snapshot, which it also applies locally through
 * Accept. Update tags each listed unit body with insignia on every instance that is not in batch
 * mode.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    internal sealed partial class GauntletCompanies : MonoBehaviour
    {
        /// <summary>
        /// Message id for client requests; RegisterServer refuses to share it with any handler
        /// other than HandleRequest.
        /// </summary>
        internal const short RequestMessage = 18467;

        /// <summary>
        /// Per-commander results of Available, valid only for availabilityRun and cleared as soon
        /// as a different run is passed in.
        /// </summary>
        private static readonly Dictionary<int, bool> availability = new Dictionary<int, bool>();

        /// <summary>The war council lives on the server. Clients only speak their own requests.</summary>
        internal readonly GauntletWarCouncil Council = new GauntletWarCouncil();
        /// <summary>
        /// Keyed by the owning player's master netId value, the same key the council uses; Accept
        /// rebuilds it from each snapshot.
        /// </summary>
        internal readonly Dictionary<ulong, View> Views = new Dictionary<ulong, View>();
        // Fallback until the party size is known.
        internal int Capacity = 3;
        /// <summary>
        /// The server derives Capacity from ConfiguredCapacity and the participating player count
        /// in RefreshCapacity, and every Accept overwrites it with the snapshot's value.
        /// </summary>
        internal int ConfiguredCapacity = 3;
        /// <summary>
        /// Units holds the leader's body id at index 0, or Invalid if there is no leader, then the
        /// squad, with at most 12 entries.
        /// </summary>
        internal sealed class CompanyView { internal int Commander; internal bool Fallen; internal NetworkInstanceId[] Units = System.Array.Empty<NetworkInstanceId>(); }
        internal sealed class View { internal ulong Player; internal long Renown; internal readonly List<CompanyView> Companies = new List<CompanyView>(); }
        /// <summary>
        /// Server-only record of the live units for one player and commander pair; Reconcile keeps
        /// at most one per pair.
        /// </summary>
        private sealed class Deployment
        {
            internal ulong Player;
            internal int Commander;
            internal CharacterMaster Leader;
            /// <summary>
            /// Separates a leader that spawned and then died, which makes the company fall, from
            /// one that has not spawned yet.
            /// </summary>
            internal bool LeaderSpawned;
            internal readonly List<CharacterMaster> Squad = new List<CharacterMaster>();
            /// <summary>
            /// Time.fixedTime deadlines that start at zero, so the first spawn attempt and the
            /// first ability fire without waiting.
            /// </summary>
            internal float NextAbility, NextAttempt;
            /// <summary>
            /// Start at -1, which matches no round or cycle; a successful leader spawn sets them to
            /// the current ones so the same tick does not refill the squad twice.
            /// </summary>
            internal int ReinforcedRound = -1, ReinforcedCycle = -1;
        }
        private readonly List<Deployment> deployments = new List<Deployment>();
        /// <summary>
        /// Request budget per client connection; FixedUpdate drops entries whose connection has
        /// left NetworkServer.connections.
        /// </summary>
        private readonly Dictionary<NetworkConnection, GauntletRequestBudget> requestBudgets = new Dictionary<NetworkConnection, GauntletRequestBudget>();
        /// <summary>
        /// Seeded lazily in Reconcile from the run seed and shared by every spawn placement.
        /// </summary>
        private Xoroshiro128Plus rng;
        private GauntletController owner;
        internal ulong ReceivedSequence;
        /// <summary>
        /// sentUnits starts at ulong.MaxValue, which differs from unitRevision's initial 0, so the
        /// first eligible FixedUpdate broadcasts; sequence numbers each snapshot this instance
        /// sends.
        /// </summary>
        private ulong sequence, sentRevision = ulong.MaxValue, sentUnits = ulong.MaxValue, unitRevision;
        /// <summary>
        /// unscaledTime deadlines: a periodic snapshot every 1 s, at least 0.1 s between
        /// change-driven snapshots, and an insignia pass every 0.5 s.
        /// </summary>
        private float nextSnapshot, nextInsignia, nextChangeSnapshot;
        private static Run availabilityRun;

        /// <summary>
        /// Registers the request handler each time a server starts and routes quota defeats into
        /// renown awards.
        /// </summary>
        internal static void Install()
        {
            NetworkManagerSystem.onStartServerGlobal += RegisterServer;
            GauntletWaveBudget.QuotaDefeated += Defeated;
        }

        /// <summary>
        /// When the handler is already registered, the same delegate returns quietly, so a repeated
        /// server start is harmless; a different delegate on this id throws.
        /// </summary>
        private static void RegisterServer()
        {
            NetworkMessageDelegate existing;
            if (NetworkServer.handlers.TryGetValue(RequestMessage, out existing))
            {
                if (existing != (NetworkMessageDelegate)HandleRequest) throw new System.InvalidOperationException("ArenaGauntlet request message ID is already registered.");
                return;
            }
            NetworkServer.RegisterHandler(RequestMessage, HandleRequest);
        }
        private void Awake() { owner = GetComponent<GauntletController>(); }
        /// <summary>A commander can receive squads only if every authored spawn target is present in this complete run.</summary>
        internal static bool Available(int commander, Run run)
        {
            // A bad index or a missing run returns false without touching the cache.
            if (commander < 0 || commander >= GauntletCommandRoster.Commanders.Length || !run) return false;
            // A new run instance invalidates every cached answer, because asset and catalogue
            // availability can differ between runs.
            if (availabilityRun != run) { availability.Clear(); availabilityRun = run; }
            bool cached;
            if (availability.TryGetValue(commander, out cached)) return cached;
            var def = GauntletCommandRoster.Commanders[commander];
            bool ok = true;
            // Both the leader card and the squad card must load with a prefab, a CharacterMaster
            // and a body prefab, and both prefabs must pass GauntletCatalogue.Available; a single
            // failure makes the commander unavailable.
            foreach (var id in new[] { def.LeaderCard, def.SquadCard })
            {
                var card = FortressAssets.Load<CharacterSpawnCard>(id);
                var master = card && card.prefab ? card.prefab.GetComponent<CharacterMaster>() : null;
                ok &= card && card.prefab && master && master.bodyPrefab &&
                    GauntletCatalogue.Available(card.prefab, run) && GauntletCatalogue.Available(master.bodyPrefab, run);
            }
            // Negative results are cached too, so later calls in the same run never reload the
            // cards.
            return availability[commander] = ok;
        }

        internal View For(CharacterMaster master)
        {
            View view;
            // Returns null when the master is missing or no snapshot listed that player.
            return master && Views.TryGetValue(master.netId.Value, out view) ? view : null;
        }

        /// <summary>
        /// Local entry point for a player's request. It drops the request silently when there is no
        /// run or network user, the commander is out of range, the run has no net id yet, or a
        /// scene transition is under way.
        /// </summary>
        internal static void Request(LocalUser user, int commander, bool dismiss)
        {
            var run = GauntletController.Current;
            var principal = user?.currentNetworkUser;
            if (!run || !principal || commander < 0 || commander >= GauntletCommandRoster.Commanders.Length) return;
            if (run.Run.netId == NetworkInstanceId.Invalid || run.Run.NetworkinSceneTransition) return;
            if (NetworkServer.active)
            {
                // A host handles its own request directly, with the run's own id and seed, so the
                // request always matches.
                run.Companies.Handle(principal, run.Run.netId, run.Run.seed, dismiss, commander);
                return;
            }
            // Carries the run id and seed so the server can reject a request made for another run.
            ClientScene.readyConnection?.Send(RequestMessage, new GauntletCommandRequest
            {
                RunId = run.Run.netId,
                User = principal.netId,
                Seed = run.Run.seed,
                Dismiss = dismiss,
                Commander = (byte)commander
            });
        }

        private static void HandleRequest(NetworkMessage message)
        {
            // Payloads over 64 bytes are discarded before any deserialization.
            if (!NetworkServer.active || message?.conn == null || !message.conn.isReady || message.reader == null || message.reader.Length > 64)
                return;
            var owner = GauntletController.Current;
            if (!owner || !owner.Companies || owner.ShuttingDown) return;
            var budgets = owner.Companies.requestBudgets;
            GauntletRequestBudget budget;
            // The budget is created on the connection's first request, and Take is charged before
            // parsing, so malformed messages also use up the connection's allowance.
            if (!budgets.TryGetValue(message.conn, out budget)) budgets[message.conn] = budget = new GauntletRequestBudget();
            if (!budget.Take(Time.unscaledTime)) return;
            GauntletCommandRequest request;
            // Only the listed parse failures are swallowed; any other exception from ReadMessage
            // propagates.
            try { request = message.ReadMessage<GauntletCommandRequest>(); }
            catch (System.Exception exception) when (
                exception is System.IO.IOException ||
                exception is System.IndexOutOfRangeException ||
                exception is System.ArgumentException ||
                exception is System.OverflowException ||
                exception is System.FormatException)
            {
                return;
            }
            if (!GauntletNetworkPolicy.MatchesRun(owner.Run.netId.Value, owner.Run.seed, request.RunId.Value, request.Seed))
                return;
            // The named user must be both the requested net id and owned by the sending
            // connection, so a client cannot hire or dismiss for another player.
            var user = NetworkUser.readOnlyInstancesList.FirstOrDefault(value =>
                value && value.netId == request.User && value.connectionToClient == message.conn);
            if (!user) return;
            owner.Companies.Handle(user, request.RunId, request.Seed, request.Dismiss, request.Commander);
        }

        /// <summary>
        /// Shared final step for host and remote requests. It checks the commander index and the
        /// run state again, then refreshes capacity so Hire sees the current party-size limit.
        /// </summary>
        internal void Handle(NetworkUser user, NetworkInstanceId runId, ulong seed, bool dismiss, int commander)
        {
            if (commander < 0 || commander >= GauntletCommandRoster.Commanders.Length) return;
            if (!NetworkServer.active || !owner || owner.ShuttingDown || owner.Run.isGameOverServer ||
                owner.Run.NetworkinSceneTransition || !GauntletNetworkPolicy.MatchesRun(owner.Run.netId.Value, owner.Run.seed, runId.Value, seed))
                return;
            RefreshCapacity();
            var master = user ? user.master : null;
            if (!master) return;
            ulong key = master.netId.Value;
            double now = Time.unscaledTime;
            // Hire also receives the current round, cycle and capacity and whether the commander
            // is available in this run; the council decides the outcome.
            var result = dismiss ? Council.Dismiss(key, commander, now) : Council.Hire(key, commander, owner.Flow.Round, owner.Flow.Cycle, Capacity, Available(commander, owner.Run), now);
            var def = GauntletCommandRoster.Commanders[commander];
            // An accepted hire only announces, and its units appear on a later Reconcile; a
            // dismissal also withdraws its units at once; any other result is just logged.
            if (result == CommandResult.Accepted) GauntletPortals.Announce("<color=#e8c06b>" + user.userName + " raised the " + def.Name + ".</color>");
            else if (result == CommandResult.Dismissed) { Withdraw(key, commander); GauntletPortals.Announce("<color=#9fb3bf>" + user.userName + " discharged the " + def.Name + ".</color>"); }
            else GauntletPlugin.Log.LogInfo(string.Format("War Council request from {0} for {1}: {2}.", user.userName, def.Name, result));
            // Sent after every valid request, even a refused one, so the requester's view is
            // refreshed right away.
            Broadcast();
        }

        /// <summary>
        /// Walks up at most four minion-owner links and returns the first master with a player
        /// controller. For example, a minion owned by a player returns the player on the second
        /// pass, and a chain longer than that returns null.
        /// </summary>
        private static CharacterMaster PlayerOf(CharacterMaster attacker)
        {
            // Minions preserve the player attribution Risk of Rain already assigns; do not add a hidden chain.
            for (int i = 0; attacker && i < 4; i++, attacker = attacker.minionOwnership ? attacker.minionOwnership.ownerMaster : null)
                if (attacker.playerCharacterMasterController) return attacker;
            return null;
        }

        /// <summary>
        /// A boss defeat gives the same BossRenown amount to every connected player master. Any
        /// other kill gives Renown, based on the victim's base max health and elite flag, only to
        /// the player responsible for the attacker.
        /// </summary>
        private static void Defeated(GauntletController owner, CharacterMaster victim, DamageReport report, bool boss)
        {
            var council = owner ? owner.Companies : null;
            if (!council || !NetworkServer.active) return;
            if (boss)
            {
                long amount = GauntletCommandRoster.BossRenown(owner.Flow.Round, owner.Flow.Cycle, owner.Flow.BossKind, owner.RenownMultiplier);
                foreach (var player in PlayerCharacterMasterController.instances)
                    if (player && player.isConnected && player.master) council.Council.Award(player.master.netId.Value, amount);
                return;
            }
            var body = report?.victimBody;
            var responsible = PlayerOf(report?.attackerMaster);
            if (body && responsible) council.Council.Award(responsible.netId.Value, GauntletCommandRoster.Renown(body.baseMaxHealth, body.isElite, owner.RenownMultiplier));
        }

        /// <summary>
        /// Deployment needs a ready arena, the fortress in its castle and not leaving, no shutdown,
        /// no game over and a live DirectorCore.
        /// </summary>
        private bool CanDeploy => owner.ArenaReady && owner.Fortress.InCastle && !owner.Fortress.Leaving && !owner.ShuttingDown && !owner.Run.isGameOverServer && DirectorCore.instance;

        private void FixedUpdate()
        {
            // In the Prepared phase nothing runs on the server, not even broadcasts.
            if (!NetworkServer.active || !owner || owner.Flow.Phase == GauntletFlow.PhaseCode.Prepared) return;
            RefreshCapacity();
            // The keys are copied to an array before removal so the dictionary is not changed
            // while it is being enumerated.
            foreach (var disconnected in requestBudgets.Keys.Where(connection => !NetworkServer.connections.Contains(connection)).ToArray())
                requestBudgets.Remove(disconnected);
            // During shutdown, units are removed and no snapshot is sent.
            if (owner.ShuttingDown) { if (deployments.Count > 0) WithdrawAll(); return; }
            // When deployment stops being possible, every unit is removed; the council's companies
            // remain, so Reconcile rebuilds their deployments once CanDeploy holds again.
            if (!CanDeploy) { if (deployments.Count > 0) WithdrawAll(); }
            else Reconcile();
            // A snapshot burst is bounded even under high-frequency state flapping; the periodic
            // refresh repairs transient network send failures without a defensive acknowledgement set.
            if ((Council.Revision != sentRevision || unitRevision != sentUnits) && Time.unscaledTime >= nextChangeSnapshot || Time.unscaledTime >= nextSnapshot) Broadcast();
        }

        /// <summary>
        /// When the derived capacity changes, Council.EnforceCapacity returns the (player,
        /// commander) pairs over the new limit, and their units are disbanded here.
        /// </summary>
        private void RefreshCapacity()
        {
            int next = GauntletNetworkPolicy.CompanyCapacity(owner.Run.participatingPlayerCount, ConfiguredCapacity);
            if (next == Capacity) return;
            Capacity = next;
            unitRevision++; // A retained row must be rebundled to its new, lower capacity even though no member died.
            var excess = Council.EnforceCapacity(Capacity);
            foreach (var item in excess) Withdraw(item.Item1, item.Item2);
            if (excess.Count > 0) GauntletPortals.Announce("Party size changed: excess companies were withdrawn and their renown refunded.");
        }

        private void Reconcile()
        {
            // Seeded once per component from the run seed mixed with a fixed constant.
            rng ??= new Xoroshiro128Plus(owner.Run.seed ^ 24560144697217604ul);
            // Adds one deployment for each living company whose player is connected and does not
            // have one yet.
            foreach (var pair in Council.Accounts)
                foreach (var company in pair.Value.Companies)
                    if (!company.Fallen && OwnerMaster(pair.Key) && !deployments.Any(value => value.Player == pair.Key && value.Commander == company.Commander))
                        deployments.Add(new Deployment { Player = pair.Key, Commander = company.Commander });
            bool inCombat = owner.Fortress.IsCombat;
            foreach (var deployment in deployments.ToArray())
            {
                // A disconnected player's units are destroyed, but the company stays in the
                // account, so the deployment is recreated if that player's master is connected
                // again.
                if (!OwnerMaster(deployment.Player)) { Disband(deployment); deployments.Remove(deployment); continue; }
                var def = GauntletCommandRoster.Commanders[deployment.Commander];
                var company = Council.Get(deployment.Player).Find(deployment.Commander);
                // The company has left the council, so its units go.
                if (company == null) { Disband(deployment); deployments.Remove(deployment); continue; }
                int before = deployment.Squad.Count;
                // Destroyed or permanently dead members are pruned, and any change bumps
                // unitRevision so clients get the shorter list.
                deployment.Squad.RemoveAll(member => !member || member.IsDeadAndOutOfLivesServer());
                if (before != deployment.Squad.Count) unitRevision++;
                // Only a leader that actually spawned can fall; Council.Fall's result decides
                // whether the fall is announced.
                if (deployment.LeaderSpawned && (!deployment.Leader || deployment.Leader.IsDeadAndOutOfLivesServer()))
                {
                    deployment.Leader = null;
                    deployment.LeaderSpawned = false;
                    unitRevision++;
                    if (Council.Fall(deployment.Player, deployment.Commander))
                        GauntletPortals.Announce("<color=#d9785f>The " + def.Name + "'s " + def.LeaderName + " has fallen. Its squad fights on without reinforcements.</color>");
                }
                // A fallen company never respawns or reinforces; its deployment lasts until the
                // last squad member dies.
                if (company.Fallen)
                {
                    if (deployment.Squad.Count == 0) { deployments.Remove(deployment); unitRevision++; }
                    continue;
                }
                var player = OwnerMaster(deployment.Player);
                var body = player ? player.GetBody() : null;
                // Stagger failed requisitions so a dense pack or temporary invalid cell does not retry every physics tick.
                if (!deployment.Leader && Time.fixedTime >= deployment.NextAttempt &&
                    body && body.healthComponent && body.healthComponent.alive)
                {
                    // The deadline is set before spawning, so a failed placement waits 3 s before
                    // the next try.
                    deployment.NextAttempt = Time.fixedTime + 3f;
                    deployment.Leader = Spawn(def.LeaderCard, body, deployment, true);
                    // The first squad forms around the player. Recording the round and cycle here
                    // stops the reinforcement check below from filling the squad again in the same
                    // tick.
                    if (deployment.Leader) { deployment.LeaderSpawned = true; Fill(deployment, def, body); deployment.ReinforcedRound = owner.Flow.Round; deployment.ReinforcedCycle = owner.Flow.Cycle; }
                }
                // A new round or cycle in combat refills the squad around the living leader.
                var leaderBody = deployment.Leader ? deployment.Leader.GetBody() : null;
                // Only in combat, with a leader body present, and only once per round or cycle
                // change; Fill tops the squad up to its size and never goes beyond it.
                if (leaderBody && inCombat && (deployment.ReinforcedRound != owner.Flow.Round || deployment.ReinforcedCycle != owner.Flow.Cycle))
                {
                    deployment.ReinforcedRound = owner.Flow.Round;
                    deployment.ReinforcedCycle = owner.Flow.Cycle;
                    Fill(deployment, def, leaderBody);
                }
                // The next deadline is set before Pulse, so a throwing ability retries only after
                // its Period, and the catch lets the loop continue to other deployments.
                if (leaderBody && inCombat && leaderBody.healthComponent.alive && Time.fixedTime >= deployment.NextAbility)
                {
                    deployment.NextAbility = Time.fixedTime + def.Period;
                    try { Pulse(def, leaderBody); }
                    catch (System.Exception exception) { GauntletPlugin.Log.LogWarning(def.Name + " ability failed; the company keeps fighting. " + exception?.ToString()); }
                }
            }
        }

        /// <summary>
        /// Returns the connected player master with this netId value, or null.
        /// </summary>
        private static CharacterMaster OwnerMaster(ulong key) =>
            PlayerCharacterMasterController.instances.Where(player => player && player.isConnected && player.master && player.master.netId.Value == key).Select(player => player.master).FirstOrDefault();

        /// <summary>
        /// Spawns from the current squad count up to SquadSize; for example, SquadSize 4 with one
        /// survivor makes three attempts, and failed attempts leave the squad short until the next
        /// Fill.
        /// </summary>
        private void Fill(Deployment deployment, CommanderDef def, CharacterBody near)
        {
            for (int i = deployment.Squad.Count; i < def.SquadSize; i++)
            {
                var member = Spawn(def.SquadCard, near, deployment, false);
                if (member) deployment.Squad.Add(member);
            }
        }

        /// <summary>
        /// field names the spawn card. Availability is checked again here. Leaders are placed 4 to
        /// 14 m from the target and squad members 3 to 20 m, on the player team and outside the
        /// team member limit.
        /// </summary>
        private CharacterMaster Spawn(string field, CharacterBody near, Deployment deployment, bool leader)
        {
            var card = FortressAssets.Load<CharacterSpawnCard>(field);
            if (!card || !Available(deployment.Commander, owner.Run)) return null;
            var placement = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                spawnOnTarget = near.transform,
                minDistance = leader ? 4f : 3f,
                maxDistance = leader ? 14f : 20f
            };
            var player = OwnerMaster(deployment.Player);
            var request = new DirectorSpawnRequest(card, placement, rng)
            {
                teamIndexOverride = TeamIndex.Player,
                ignoreTeamMemberLimit = true,
                summonerBodyObject = player ? player.GetBodyObject() : null
            };
            // Returns null when placement fails, and the caller then sees a null master.
            var body = DirectorCore.instance.TrySpawnObject(request);
            var master = body ? body.GetComponent<CharacterMaster>() : null;
            if (!master) return null;
            var def = GauntletCommandRoster.Commanders[deployment.Commander];
            // Health and damage stacks depend on the commander tier and whether the unit is the
            // leader; zero stacks are not given.
            master.inventory.GiveItemPermanent(RoR2Content.Items.UseAmbientLevel, 1);
            int health = GauntletCommandRoster.HealthStacks(def.Tier, leader);
            int damage = GauntletCommandRoster.DamageStacks(def.Tier, leader);
            if (health > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, health);
            if (damage > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, damage);
            // Marks the master as a company unit, and every spawn bumps unitRevision for the next
            // snapshot.
            master.gameObject.AddComponent<GauntletCompanyUnit>();
            unitRevision++;
            return master;
        }

        /// <summary>
        /// The matches are copied first because the list is changed inside the loop.
        /// </summary>
        private void Withdraw(ulong player, int commander)
        {
            foreach (var deployment in deployments.Where(value => value.Player == player && value.Commander == commander).ToArray())
            {
                Disband(deployment);
                deployments.Remove(deployment);
            }
        }

        private void WithdrawAll()
        {
            foreach (var deployment in deployments) Disband(deployment);
            deployments.Clear();
            unitRevision++;
        }

        /// <summary>
        /// Destroys the body and master of every unit, including the leader if present. The Concat
        /// adds a null entry when there is no leader, and the check skips it. The council account
        /// is not changed.
        /// </summary>
        private void Disband(Deployment deployment)
        {
            foreach (var master in deployment.Squad.Concat(new[] { deployment.Leader }))
                if (master)
                {
                    var body = master.GetBody();
                    if (body) NetworkServer.Destroy(body.gameObject);
                    NetworkServer.Destroy(master.gameObject);
                }
            deployment.Squad.Clear();
            deployment.Leader = null;
            deployment.LeaderSpawned = false;
            unitRevision++;
        }
        /// <summary>
        /// Removes live units on the server when the component goes away.
        /// </summary>
        private void OnDestroy() { if (NetworkServer.active && deployments.Count > 0) WithdrawAll(); }

        /// <summary>Living monster, void and lunar bodies within the radius.</summary>
        internal static IEnumerable<CharacterBody> Foes(Vector3 center, float radius)
        {
            // Compares squared distances, with the radius inclusive, to avoid a square root per
            // body.
            float squared = radius * radius;
            foreach (var team in new[] { TeamIndex.Monster, TeamIndex.Void, TeamIndex.Lunar })
                foreach (var value in TeamComponent.GetTeamMembers(team))
                {
                    var body = value ?  value.body : null;
                    if (body && body.healthComponent && body.healthComponent.alive &&
                        (body.corePosition - center).sqrMagnitude <= squared) yield return body;
                }
        }

        private static IEnumerable<CharacterBody> Allies(Vector3 center, float radius)
        {
            // Includes every living Player-team body within the radius, players and company units
            // alike.
            float squared = radius * radius;
            foreach (var value in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var body = value ?  value.body : null;
                if (body && body.healthComponent && body.healthComponent.alive &&
                    (body.corePosition - center).sqrMagnitude <= squared) yield return body;
            }
        }

        private void Broadcast()
        {
            if (!NetworkServer.active || !owner) return;
            // Records what was sent and pushes both deadlines forward, so the next change waits at
            // least 0.1 s and the next periodic refresh 1 s.
            sentRevision = Council.Revision;
            sentUnits = unitRevision;
            nextSnapshot = Time.unscaledTime + 1f;
            nextChangeSnapshot = Time.unscaledTime + 0.1f;
            // Capacity is clamped to the range 1 to 6 before the byte cast; for example, 8 becomes
            // 6 and 0 becomes 1.
            var snapshot = new GauntletCommandSnapshot { RunId = owner.Run.netId, Seed = owner.Run.seed, Sequence = ++sequence, Capacity = (byte)System.Math.Max(1, System.Math.Min(
                6,
                Capacity)) };
            foreach (var pair in Council.Accounts)
            {
                // Accounts whose player is not connected are left out of the snapshot.
                if (!OwnerMaster(pair.Key)) continue;
                var view = new View { Player = pair.Key, Renown = pair.Value.Renown };
                foreach (var company in pair.Value.Companies)
                {
                    // Every deployment of the company, leader first; the bundle is bounded to 12 units per company.
                    var units = deployments.Where(value => value.Player == pair.Key && value.Commander == company.Commander)
                        .SelectMany(value => new[] { value.Leader }.Concat(value.Squad))
                        .Select(master => master ? master.GetBody() : null)
                        .Select(body => body ? body.netId : NetworkInstanceId.Invalid)
                        .ToArray();
                    // Because of the dedup in Reconcile a company has at most one deployment, so
                    // index 0 is its leader slot, which is Invalid when no leader is alive.
                    view.Companies.Add(new CompanyView { Commander = company.Commander, Fallen = company.Fallen, Units = units.Take(12).ToArray() });
                }
                snapshot.Views.Add(view);
            }
            // The server applies its own snapshot, so a host reads Views in the same way as a
            // client.
            Accept(snapshot);
            // Sent only once the run has a valid net id.
            if (owner.Run.netId != NetworkInstanceId.Invalid) GauntletNetwork.Send(18469, snapshot);
        }

        /// <summary>
        /// Replaces the capacity and all views with the snapshot's contents, without comparing
        /// sequence numbers.
        /// </summary>
        internal void Accept(GauntletCommandSnapshot snapshot)
        {
            ReceivedSequence = snapshot.Sequence;
            Capacity = snapshot.Capacity;
            Views.Clear();
            foreach (var view in snapshot.Views) Views[view.Player] = view;
        }

        private void Update()
        {
            // Insignia are only for instances with graphics, and each pass is throttled to once
            // every 0.5 s.
            if (Application.isBatchMode || !owner || Time.unscaledTime < nextInsignia) return;
            nextInsignia = Time.unscaledTime + 0.5f;
            foreach (var view in Views.Values)
                foreach (var company in view.Companies)
                    for (int i = 0; i < company.Units.Length; i++)
                        if (company.Units[i] != NetworkInstanceId.Invalid)
                        {
                            // Ids whose object is not present on this instance find nothing and
                            // are skipped.
                            var go = Util.FindNetworkObject(company.Units[i]);
                            var body = go ? go.GetComponent<CharacterBody>() : null;
                            // The leader marker goes only on slot 0 of a company that has not
                            // fallen.
                            if (body) GauntletInsignia.Ensure(body, company.Commander, !company.Fallen && i == 0);
                        }
        }
    }
}
