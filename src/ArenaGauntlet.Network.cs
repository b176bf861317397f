/*
 * Carries per-player gauntlet career data to the host and status back to each player, both during
 * the pre-game lobby and during a run. Tick calls Submit for every local user at most once per
 * second. Submit sends a trimmed copy of the career, tagged with the run or lobby scope. The host
 * passes it to Accept directly; clients send it to ReadRequest, which rate-limits per connection
 * first. Accept either hands the career to the running controller's Meta or records it in Lobby
 * and replies with the lobby ascension. Apply takes status replies on the receiving side and can
 * credit and save the local career.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    // Unprivileged per-user status/request transport.
    internal static class GauntletMetaNetwork
    {
        /// <summary>
        /// Only these exception types count as bad packet data and are silently dropped; any other
        /// exception still propagates out of the handlers.
        /// </summary>
        static bool Malformed(Exception e) => e is IOException or ArgumentException or IndexOutOfRangeException or FormatException or OverflowException;
        internal const short RequestId = 18471, StatusId = 18472;
        internal static readonly Dictionary<NetworkUserId, GauntletCareer> Lobby = new();
        static readonly Dictionary<NetworkConnection, GauntletRequestBudget> budgets = new();
        /// <summary>
        /// lobbyId is the lobby scope that the Lobby entries belong to. LobbyAscension is what the
        /// host advertises in replies, and RemoteAscension is the value this machine last heard or
        /// set.
        /// </summary>
        static uint lobbyId; internal static int LobbyAscension; internal static int RemoteAscension;
        static float nextSubmit;
        /// <summary>
        /// True only before a run exists, while the pre-game controller has the gauntlet mode
        /// selected.
        /// </summary>
        internal static bool Selecting => !Run.instance && PreGameController.instance && GauntletMode.IsActive(GameModeCatalog.GetGameModePrefabComponent(PreGameController.instance.gameModeIndex));
        internal static bool IsHost(LocalUser local) => NetworkServer.active && local != null && local == LocalUserManager.GetFirstLocalUser();
        internal static void Install()
        {
            RoR2.Networking.NetworkManagerSystem.onStartServerGlobal += RegisterServer;
            RoR2.Networking.NetworkManagerSystem.onStartClientGlobal += client =>
            {
                // Registering again is allowed only when the existing handler is a Receiver bound
                // to this same client; any other owner of the ID causes a throw rather than being
                // replaced.
                if (client.handlers.TryGetValue(StatusId, out NetworkMessageDelegate existing)
                    && (existing.Target is not Receiver owned || owned.Client != client)) throw new InvalidOperationException("Arena career status ID collision.");
                client.RegisterHandler(StatusId, new Receiver { Client = client }.Read);
            };
        }
        /// <summary>
        /// Drops status on the host, which applies it directly. Also drops anything not arriving on
        /// its own client connection and any payload over 8192 bytes.
        /// </summary>
        sealed class Receiver { internal NetworkClient Client; internal void Read(NetworkMessage packet) { if (!NetworkServer.active && packet?.conn != null && packet.conn == Client.connection && packet.reader != null && packet.reader.Length <= 8192) try { Apply(packet.ReadMessage<GauntletMetaPacket>()); } catch (Exception e) when (Malformed(e)) { } } }
        static void RegisterServer()
        {
            // Method-group delegates for the same static method compare equal, so a repeat server
            // start passes this check.
            if (NetworkServer.handlers.TryGetValue(RequestId, out var existing) && existing != (NetworkMessageDelegate)ReadRequest) throw new InvalidOperationException("Arena career request ID collision.");
            // Each server start begins with empty lobby, budget and ascension state.
            NetworkServer.RegisterHandler(RequestId, ReadRequest); Lobby.Clear(); budgets.Clear(); lobbyId = 0; LobbyAscension = 0;
        }
        internal static void Tick()
        {
            if (Application.isBatchMode || Time.unscaledTime < nextSubmit) return;
            // The one-second deadline moves forward even when nothing is submitted, so idle frames
            // do not retry every frame.
            nextSubmit = Time.unscaledTime + 1f; if (!Selecting && !GauntletController.Current) return;
            foreach (LocalUser u in LocalUserManager.readOnlyLocalUsersList) Submit(u);
        }
        internal static void Submit(LocalUser local)
        {
            NetworkUser user = local?.currentNetworkUser; var career = GauntletMetaStore.For(local);
            if (!user || career == null || (!Selecting && !GauntletController.Current)) return;
            var current = GauntletController.Current;
            // In a run the scope is the Run's netId with its RunKey as seed; in the lobby it is
            // the pre-game controller's netId with seed 0. Accept and Apply check this pairing.
            var packet = new GauntletMetaPacket { User = user.netId, Scope = current ? current.Run.netId : PreGameController.instance.netId, Seed = current ? current.RunKey : 0UL };
            // The JSON round trip gives a separate object, so blanking receipts, cosmetics, decor
            // and skin below leaves the stored career untouched and keeps them out of the packet.
            var copy = JsonUtility.FromJson<GauntletCareer>(JsonUtility.ToJson(career));
            copy.Receipts = Array.Empty<string>();
            copy.Received = Array.Empty<int>();
            copy.Cosmetics = Array.Empty<string>();
            copy.Decor = Array.Empty<string>();
            copy.Skin = "";
            packet.Json = JsonUtility.ToJson(copy);
            // On the host, its own lobby ascension becomes the value advertised to everyone and
            // the value it displays.
            if (NetworkServer.active) { Accept(user, packet); if (Selecting && IsHost(local)) { LobbyAscension = career.Ascension; RemoteAscension = LobbyAscension; } }
            else ClientScene.readyConnection?.Send(RequestId, packet);
        }
        static void ReadRequest(NetworkMessage message)
        {
            if (!NetworkServer.active || message?.conn == null || !message.conn.isReady || message.reader == null || message.reader.Length > 8192) return;
            // Budgets of connections no longer listed by the server are discarded before the
            // current one is looked up.
            foreach (var stale in budgets.Keys.Where(c => !NetworkServer.connections.Contains(c)).ToArray()) budgets.Remove(stale);
            if (!budgets.TryGetValue(message.conn, out var budget)) budgets[message.conn] = budget = new();
            // Requests the connection's budget refuses are dropped before any parsing.
            if (!budget.Take(Time.unscaledTime)) return;
            GauntletMetaPacket packet;
            try
            {
                packet = message.ReadMessage<GauntletMetaPacket>();
                // The claimed user must also own the sending connection, so a client cannot submit
                // for another player.
                var user = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.netId == packet.User && u.connectionToClient == message.conn);
                if (user) Accept(user, packet);
            }
            catch (Exception e) when (Malformed(e)) { }
        }
        static void Accept(NetworkUser user, GauntletMetaPacket packet)
        {
            // The career JSON is capped at 4096 characters, and only participating users are
            // considered.
            if (!NetworkServer.active || !user || !user.isParticipating || packet.Json == null || packet.Json.Length > 4096) return;
            var c = GauntletMetaPolicy.Normalize(JsonUtility.FromJson<GauntletCareer>(packet.Json));
            if (!GauntletMetaPolicy.Valid(c)) return;
            var active = GauntletController.Current;
            if (active)
            {
                // Run packets must match the current run's netId and key. They are ignored once
                // the run is shutting down or over.
                if (!GauntletNetworkPolicy.MatchesRun(active.Run.netId.Value, active.RunKey, packet.Scope.Value, packet.Seed) || active.ShuttingDown || active.Run.isGameOverServer) return;
                active.Meta.Capture(user, c); return;
            }
            if (!Selecting || packet.Scope != PreGameController.instance.netId || packet.Seed != 0UL) return;
            // A new lobby scope discards careers and ascension recorded for the previous one.
            if (lobbyId != packet.Scope.Value) { Lobby.Clear(); lobbyId = packet.Scope.Value; LobbyAscension = 0; }
            Lobby[user.id] = c;
            var reply = new GauntletMetaPacket { Scope = packet.Scope, User = user.netId, Json = JsonUtility.ToJson(new GauntletMetaStatus { Ascension = LobbyAscension, Clear = -1 }) };
            // Local users, that is the host, get the reply applied in-process; remote users get a
            // StatusId message.
            if (user.localUser != null) Apply(reply); else user.connectionToClient?.Send(StatusId, reply);
        }
        /// <summary>
        /// Pushes a status to one user, with the same in-process versus network split as Accept's
        /// reply.
        /// </summary>
        internal static void Status(NetworkUser user, GauntletMetaStatus state, NetworkInstanceId scope, ulong seed)
        {
            var packet = new GauntletMetaPacket { User = user.netId, Scope = scope, Seed = seed, Json = JsonUtility.ToJson(state) };
            if (user.localUser != null) Apply(packet); else user.connectionToClient?.Send(StatusId, packet);
        }
        static void Apply(GauntletMetaPacket packet)
        {
            // Status is only for a user playing on this machine; others are ignored.
            var local = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.currentNetworkUser && u.currentNetworkUser.netId == packet.User);
            if (local == null) return;
            GauntletMetaStatus state = JsonUtility.FromJson<GauntletMetaStatus>(packet.Json);
            if (state == null || state.Ascension < 0 || state.Ascension > 6) return;
            var current = GauntletController.Current;
            if (!current)
            {
                // Without a run, only the lobby ascension is taken, and only when the scope is
                // this pre-game controller with seed 0.
                if (Selecting && PreGameController.instance.netId == packet.Scope && packet.Seed == 0) RemoteAscension = state.Ascension;
                return;
            }
            // Every field is range-checked. A status for another run, user, or with any
            // out-of-range value is discarded whole.
            if (!GauntletNetworkPolicy.MatchesRun(current.Run.netId.Value, current.RunKey, packet.Scope.Value, packet.Seed) || state.User != packet.User.Value ||
                state.Capacity < 1 || state.Capacity > 4 || state.Patronage < 0 || state.Patronage > 2 || state.Glory < 0 || state.Glory > 100000 ||
                state.Clear < -1 || state.Clear > 6 || string.IsNullOrEmpty(state.Receipt) || state.Receipt.Length > 96) return;
            current.Meta.Ascension = state.Ascension; current.Meta.Remote[state.Player] = state;
            // Skin and decor are shown only when within length limits and each decor id is a short
            // id.
            if (state.Skin != null && state.Skin.Length <= 24 && state.Decor != null && state.Decor.Length <= 32 && state.Decor.All(GauntletMetaPolicy.ShortId)) current.Meta.Show(state.Skin, state.Decor);
            var career = GauntletMetaStore.For(local);
            if (career != null)
            {
                int at = Array.IndexOf(career.Receipts ?? Array.Empty<string>(), state.Receipt);
                // Credits only a new receipt, a higher glory total or a better clear. For example,
                // a stored receipt at 12 and a status with Glory 15 adds 3 to Earned.
                bool changed = (at < 0 || career.Received[at] < state.Glory || career.HighestClear < state.Clear) && GauntletMetaPolicy.Receipt(career, state.Receipt, state.Glory, state.Clear);
                // At most as many labor ids as there are labors are processed; CompleteLabor
                // ignores unknown or already finished ones.
                foreach (string id in (state.Labors ?? Array.Empty<string>()).Take(GauntletMetaPolicy.Labors.Length)) changed |= GauntletMetaPolicy.CompleteLabor(career, id);
                if (changed) GauntletMetaStore.Save(local);
            }
        }
    }
}
