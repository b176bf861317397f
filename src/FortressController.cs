/*
 * Runs the server side of the castle arena alongside the GauntletController that Awake fetches
 * from the same object. Arrive anchors the fortress state at the battlefield origin and marks it
 * as waiting. FixedUpdate then pays starting gold once per master. While waiting in the Horde
 * phase, FixedUpdate also feeds a readiness check to the arrival gate until the gate fires
 * BeginRound. RoundEnded clears leftover monsters, restores players, and then either schedules
 * victory or reopens the shop; state changes bump State.Revision so the snapshot outranks what
 * clients hold.
 */
using System.Collections;
using System.Linq;
using System;
using System.Collections.Generic;
using RoR2;
using BepInEx.Logging;
using EntityStates;
using EntityStates.InfiniteTowerSafeWard;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace BazaarGauntlet
{
    /// <summary>Server authority for the castle arena: arrival, round start, intermission shopping, and victory.</summary>
    internal sealed class FortressController : MonoBehaviour
    {
        internal FortressState State = new FortressState();
        internal readonly CharacterMaster[] Masters = new CharacterMaster[16];
        internal readonly Dictionary<uint, ulong> Requests = new Dictionary<uint, ulong>();
        internal readonly Dictionary<uint, float> RequestTimes = new Dictionary<uint, float>();
        private readonly GauntletArrivalGate arrival = new GauntletArrivalGate();
        /// <summary>
        /// HashSet.Add returns false on a repeat, which keeps a master from being paid twice while
        /// this component lives.
        /// </summary>
        private readonly HashSet<CharacterMaster> funded = new HashSet<CharacterMaster>();
        private readonly GauntletStartingItems starters = new GauntletStartingItems();
        internal GauntletController Owner;
        /// <summary>
        /// Kept inside State so the waiting flag travels with the synchronized snapshot.
        /// </summary>
        internal bool WaitingForStart { get => State.Preparing; set => State.Preparing = value; }
        /// <summary>
        /// The server reads the live flow, and clients read the last values they received.
        /// </summary>
        internal int Round => NetworkServer.active ? Owner.Flow.Round : Owner.RemoteRound;
        internal GauntletPhase Phase => NetworkServer.active ? Owner.Flow.Phase : Owner.RemotePhase;
        internal int PlanningRound => Round;
        internal bool Leaving;
        internal Vector3? PlannedAnchor;
        internal Vector3 Center => FortressBattlefield.Origin;
        internal bool InCastle => SceneInfo.instance && SceneInfo.instance.sceneDef && SceneInfo.instance.sceneDef.cachedName == FortressPlacement.SceneName;
        /// <summary>
        /// Management is open only in the castle, outside teardown and game over, and only while
        /// waiting for the start or between rounds.
        /// </summary>
        internal bool CanManage => !Leaving && !Owner.ShuttingDown && !Owner.Run.isGameOverServer &&
            InCastle && (WaitingForStart || Phase == GauntletPhase.AwaitingExit || Phase == GauntletPhase.FinalDecision);
        internal bool IsCombat => !WaitingForStart && !Leaving && InCastle && (Phase == GauntletPhase.Horde || Phase == GauntletPhase.Boss);
        private void Awake() { Owner = GetComponent<GauntletController>(); }

        internal void Arrive(InfiniteTowerSafeWardController ward)
        {
            if (!NetworkServer.active || !ward) return;
            FortressBattlefield.Ensure(Owner);
            // Resetting the gate restarts its countdown for this arrival.
            Leaving = false; WaitingForStart = true; arrival.Reset();
            State.X = Center.x; State.Y = Center.y; State.Z = Center.z; State.Yaw = 0f; State.Map = FortressPlacement.SceneName;
            // Clients reject lower revisions, so raising it makes them accept the new placement.
            State.Placed = true; State.Revision++;
            // The ward is hidden at the origin and made unpurchasable, which leaves the round
            // start to FixedUpdate.
            ward.transform.position = Center; GauntletWaves.HideWard(ward.gameObject);
            PurchaseInteraction purchase = ward.GetComponent<PurchaseInteraction>(); if (purchase) purchase.SetAvailable(false);
            GauntletPortals.Clear();
        }
        internal bool BeginRound()
        {
            if (!NetworkServer.active || !CanManage || !Owner.ArenaReady || !Owner.ArenaWard) return false;
            // Together with CanManage, this means a round starts only from the pre-start wait in
            // the Horde phase.
            if (!WaitingForStart || Phase != GauntletPhase.Horde) return false;
            Owner.Shop.Close(); State.Revision++;
            // A failing recovery callback is logged, and the round still starts.
            try { GauntletRecovery.RestorePlayers(); } catch (Exception e) { GauntletPlugin.Log.LogWarning("A recovery callback failed; automatic combat start continues. " + e); }
            Owner.UpdateLevelFloor(-1);
            // Each ward state machine still in a safe-ward state is pushed to Active.
            foreach (EntityStateMachine machine in Owner.ArenaWard.GetComponents<EntityStateMachine>())
                if (machine.state is BaseSafeWardState) machine.SetNextState(new Active());
            return GauntletWaves.StartRound(Owner);
        }

        internal void RoundEnded()
        {
            Owner.Meta.RoundCleared();
            if (Owner.CollectLoot) Owner.PortalLoot.RoundCleared();
            // Living monsters are removed now, and SettleSummons repeats the sweep for ones that
            // appear afterwards.
            State.Revision++; ClearStragglers();
            StartCoroutine(SettleSummons());
            try { GauntletRecovery.RestorePlayers(); } catch (Exception e) { GauntletPlugin.Log.LogWarning("Intermission recovery will retry at combat start. " + e); }
            // Without looping, the final round ends the run; with looping, the flow continues and
            // the shop opens like any other intermission.
            if (Phase == GauntletPhase.FinalDecision && !Owner.AllowLoop)
            {
                GauntletPortals.Announce("Final champion defeated. Victory!"); StartCoroutine(FinishVictory());
            }
            else
            {
                if (Phase == GauntletPhase.FinalDecision) Owner.Flow.ContinueThroughBazaar();
                Owner.Shop.Open();
                GauntletPortals.Announce("Round complete. The merchant alcoves are open at the south gate. Use the ready brazier when you have finished shopping.");
            }
            Owner.Economy.CompleteRound(); GauntletNetwork.Broadcast(Owner);
        }
        private void ClearStragglers()
        {
            // ToArray takes a snapshot because destroying bodies changes the team list during the
            // sweep.
            foreach (TeamComponent team in TeamComponent.GetTeamMembers(TeamIndex.Monster).ToArray())
            {
                CharacterBody body = team ? team.body : null;
                if (body && body.healthComponent && body.healthComponent.alive)
                {
                    CharacterMaster master = body.master;
                    NetworkServer.Destroy(body.gameObject);
                    if (master) NetworkServer.Destroy(master.gameObject);
                }
            }
        }
        private IEnumerator SettleSummons()
        {
            // Makes four sweeps 0.75 s apart over 3 s, and stops as soon as CanManage turns false.
            for (int i = 0; i < 4; i++) { yield return new WaitForSeconds(.75f); if (!CanManage || Owner.ShuttingDown) yield break; ClearStragglers(); }
        }
        /// <summary>
        /// Difficulty-scaled cost, never below 1.
        /// </summary>
        internal int Price(int baseCost) { return Mathf.Max(1, Owner.Run.GetDifficultyScaledCost(baseCost)); }
        internal int RepairPrice(int module) { return 0; }
        private IEnumerator FinishVictory()
        {
            yield return new WaitForSeconds(4f);
            // Conditions are rechecked after the delay, and the game over begins only if
            // ClaimVictory succeeds, after the final state is broadcast.
            if (Owner && !Owner.ShuttingDown && !Owner.Run.isGameOverServer && Owner.Flow.ClaimVictory())
            { GauntletNetwork.Broadcast(Owner); Owner.Run.BeginGameOver(RoR2Content.GameEndings.MainEnding); }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !Owner || Owner.ShuttingDown || Owner.Run.isGameOverServer || !InCastle || Leaving) return;
            starters.Tick(Owner);
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                if (player && player.isConnected && player.master && funded.Add(player.master)) player.master.GiveMoney((uint)Owner.StartingGold, false);
            if (WaitingForStart && Phase == GauntletPhase.Horde)
            {
                PlayerCharacterMasterController[] players = PlayerCharacterMasterController.instances.Where(p => p && p.isConnected && p.master).ToArray();
                // Readiness needs the arena and ward, no scene transition, every participating
                // user ready, and at least one connected player with a living body.
                bool ready = Owner.ArenaReady && Owner.ArenaWard && !Owner.Run.NetworkinSceneTransition && NetworkUser.AllParticipatingNetworkUsersReady() && players.Length != 0 &&
                    players.Any(p => { CharacterBody body = p.master.GetBody(); return body && body.healthComponent && body.healthComponent.alive; });
                // unscaledTime keeps the gate independent of time scale; if BeginRound refuses,
                // the gate resets and counts again.
                if (arrival.Tick(Time.unscaledTime, ready) && !BeginRound()) arrival.Reset();
            }
            if (Phase == GauntletPhase.AwaitingExit) Owner.Shop.Tick();
        }
        /// <summary>
        /// Leaving halts FixedUpdate and turns both CanManage and IsCombat false.
        /// </summary>
        internal void Detach() { Leaving = true; GauntletPortals.Clear(); }
        internal static Vector3 Offset(int module) { return Vector3.zero; }
        internal void Capture() { }
        internal Vector3 Position(int module) { return Center; }
    }
}
