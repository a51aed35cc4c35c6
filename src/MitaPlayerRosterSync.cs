/*
 * Keeps one list of loading participant IDs per scene load, decided by the host and accepted by
 * clients, so every peer agrees on who takes part. PrepareForLoading records the scene being
 * loaded and clears the previous snapshot. The host then calls PublishHostRosterIfDue repeatedly;
 * it builds a roster from the session players, stores it and broadcasts it as JSON through the
 * dispatcher attached with Bind. Clients validate incoming rosters in OnCustomMessage and store
 * them in the same static snapshot fields that GetKnownPlayerIds and the Has* checks read. Without
 * an active session, every query falls back to the local player alone.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using MiSideMultiplayer.Runtime.Lobby;
using MiSideMultiplayer.Runtime.Loading;

namespace MiSideMultiplayer
{
    // Host-authoritative loading participant roster.
    internal static class MitaPlayerRosterSync
    {
        /// <summary>
        /// The same event name is used to send rosters and to filter incoming custom messages, so
        /// host and clients must agree on it.
        /// </summary>
        private const string RosterEvent = "miside.mita.playerRoster";
        /// <summary>
        /// IncludeFields is needed because RosterMessage exposes public fields, which
        /// System.Text.Json skips by default.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        private static RpcDispatcher _dispatcher;
        /// <summary>
        /// Set by PrepareForLoading; rosters received for any other scene are ignored.
        /// </summary>
        private static string _loadingScene = "";
        /// <summary>
        /// Together with the next three fields this forms the current roster snapshot, written by a
        /// host publish, an accepted client message or the singleplayer fallback.
        /// </summary>
        private static string _snapshotScene = "";
        private static string _snapshotHostId = "";
        private static string[] _snapshotPlayerIds = new string[0];
        private static bool _hasSnapshot;
        /// <summary>
        /// Zero after PrepareForLoading, so the first non-forced publish goes out immediately.
        /// </summary>
        private static float _nextHostPublishTime;
        /// <summary>
        /// Limits the incomplete-roster warning to one every five seconds.
        /// </summary>
        private static float _nextRosterWaitLogTime;
        private const float HostPublishInterval = 0.75f;

        [Serializable]
        private sealed class RosterMessage
        {
            public string senderId;
            public string sceneName;
            public string[] playerIds;
            /// <summary>
            /// Carried alongside the array so a receiver can reject a message whose count and list
            /// disagree.
            /// </summary>
            public int playerCount;
        }

        public static void Bind(RpcDispatcher dispatcher)
        {
            // Binding the same dispatcher again does nothing; binding a different one moves the
            // handler off the old dispatcher, so the handler is not subscribed twice.
            if (ReferenceEquals(_dispatcher, dispatcher)) return;
            if (_dispatcher != null) _dispatcher.CustomMessageReceived -= OnCustomMessage;
            _dispatcher = dispatcher;
            if (_dispatcher != null) _dispatcher.CustomMessageReceived += OnCustomMessage;
        }

        public static void Unbind()
        {
            if (_dispatcher != null)
            {
                // Any exception from removing the handler is swallowed, so the field is still
                // cleared.
                try { _dispatcher.CustomMessageReceived -= OnCustomMessage; } catch { }
            }
            _dispatcher = null;
        }

        public static void PrepareForLoading()
        {
            SessionController session = SessionController.Active;
            // Uses the lobby's selected scene if one is set, otherwise the scene that is active
            // now.
            _loadingScene = session != null && !string.IsNullOrWhiteSpace(session.SelectedScene)
                ? session.SelectedScene
                : SceneManager.GetActiveScene().name;
            // Clearing is required because the checks only compare scene names, so a roster left
            // from an earlier load of the same scene would otherwise pass them.
            _snapshotScene = "";
            _snapshotHostId = "";
            _snapshotPlayerIds = new string[0];
            _hasSnapshot = false;
            _nextHostPublishTime = 0f;

            // A singleplayer load has no lobby peers; the roster is just the local player.
            if (session == null)
            {
                string localId = MiSideMultiplayerPlugin.GetLocalPlayerId();
                if (!string.IsNullOrWhiteSpace(localId))
                {
                    _snapshotScene = _loadingScene;
                    _snapshotHostId = localId;
                    _snapshotPlayerIds = new[] { localId };
                    _hasSnapshot = true;
                }
            }
        }

        public static bool HasSnapshotForLoading
        {
            get
            {
                // Always true without a session; otherwise the snapshot must be for the scene this
                // peer is loading.
                return SessionController.Active == null
                    || (_hasSnapshot && string.Equals(_snapshotScene, _loadingScene, StringComparison.Ordinal));
            }
        }

        public static bool HasRosterForScene(string sceneName)
        {
            // Stricter than HasSnapshotForLoading: it compares against a caller-given scene,
            // rejects a blank name and requires at least one ID.
            return SessionController.Active == null
                || (_hasSnapshot && !string.IsNullOrWhiteSpace(sceneName)
                    && string.Equals(_snapshotScene, sceneName, StringComparison.Ordinal)
                    && _snapshotPlayerIds.Length > 0);
        }

        public static void PublishHostRosterIfDue(bool force)
        {
            SessionController session = SessionController.Active;
            if (session == null || !session.IsHost || _dispatcher == null) return;
            // Example: a publish at t=10.0 sets the next time to 10.75; a non-forced call at 10.5
            // returns, while one at 10.8 publishes.
            if (!force && Time.unscaledTime < _nextHostPublishTime) return;
            // The timer advances before the roster check, so retries while waiting for an
            // incomplete roster are also throttled to one every 0.75 s.
            _nextHostPublishTime = Time.unscaledTime + HostPublishInterval;

            string[] roster = BuildRoster(session);
            int expected = LoadingStageManager.ExpectedClientCount();
            // Publishes only an exact match with the count from LoadingStageManager; for example,
            // 2 IDs against 3 expected stores and sends nothing.
            if (roster.Length == 0 || roster.Length != expected)
            {
                if (Time.unscaledTime >= _nextRosterWaitLogTime)
                {
                    _nextRosterWaitLogTime = Time.unscaledTime + 5f;
                    DiagnosticLog.Warning("MitaPlayerRosterSync: waiting for a complete loading roster ("
                        + roster.Length.ToString() + "/" + expected.ToString() + " participant IDs).");
                }
                return;
            }
            string hostId = session.LocalPlayerId;
            // The host stores its own snapshot before sending, so its checks succeed even if
            // serializing or sending throws below.
            _snapshotScene = _loadingScene;
            _snapshotHostId = hostId;
            _snapshotPlayerIds = roster;
            _hasSnapshot = true;

            try
            {
                RosterMessage msg = new RosterMessage
                {
                    senderId = hostId,
                    sceneName = _loadingScene,
                    playerIds = roster,
                    playerCount = roster.Length
                };
                string json = JsonSerializer.Serialize(msg, JsonOpts);
                _dispatcher.SendCustom(RosterEvent, json);
                DiagnosticLog.Info("MitaPlayerRosterSync: host published " + roster.Length.ToString()
                    + " participant(s) for '" + _loadingScene + "': "
                    + string.Join(", ", roster) + ".");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MitaPlayerRosterSync: roster publish failed: " + ex.Message);
            }
        }

        public static List<string> GetKnownPlayerIds(string sceneName)
        {
            SessionController session = SessionController.Active;
            if (session == null)
            {
                List<string> localSingle = new List<string>();
                string localId = MiSideMultiplayerPlugin.GetLocalPlayerId();
                if (!string.IsNullOrWhiteSpace(localId)) localSingle.Add(localId);
                return localSingle;
            }
            // Without a snapshot, or for another scene, no one is reported.
            if (!_hasSnapshot || !string.Equals(sceneName, _snapshotScene, StringComparison.Ordinal))
            {
                return new List<string>();
            }

            // The host snapshot is authoritative.
            List<SessionPlayer> source = new List<SessionPlayer>();
            // Collects players known locally, filling a blank playerId from the dictionary key;
            // this writes back into the shared SessionPlayer object.
            foreach (KeyValuePair<string, SessionPlayer> kvp in session.Players)
            {
                SessionPlayer player = kvp.Value;
                if (player == null) continue;
                if (string.IsNullOrWhiteSpace(player.playerId)) player.playerId = kvp.Key;
                if (!string.IsNullOrWhiteSpace(player.playerId)) source.Add(player);
            }
            source.Sort(delegate(SessionPlayer a, SessionPlayer b)
            {
                return ComparePlayers(a, b);
            });

            List<string> ordered = new List<string>(source.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < source.Count; i++)
            {
                string playerId = source[i].playerId;
                // Duplicate IDs keep only the first occurrence in join order.
                if (string.IsNullOrWhiteSpace(playerId) || !seen.Add(playerId)) continue;
                ordered.Add(playerId);
            }

            // Only locally known players that the host roster lists, in its order.
            if (_hasSnapshot && string.Equals(sceneName, _snapshotScene, StringComparison.Ordinal))
            {
                // Intersects the host list with local knowledge and keeps the host's order.
                // Example: snapshot [H, A, B] with local players {A, H} gives [H, A], so B is left
                // out until it is known locally.
                List<string> authoritative = new List<string>(ordered.Count);
                HashSet<string> locallyKnown = new HashSet<string>(ordered, StringComparer.Ordinal);
                HashSet<string> roster = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < _snapshotPlayerIds.Length; i++)
                {
                    string playerId = _snapshotPlayerIds[i];
                    if (string.IsNullOrWhiteSpace(playerId) || !locallyKnown.Contains(playerId) || !roster.Add(playerId)) continue;
                    authoritative.Add(playerId);
                }
                return authoritative;
            }
            return ordered;
        }

        /// <summary>
        /// Builds the host's roster in join order from ready players, the host and the local
        /// player.
        /// </summary>
        private static string[] BuildRoster(SessionController session)
        {
            List<SessionPlayer> source = new List<SessionPlayer>();
            foreach (KeyValuePair<string, SessionPlayer> kvp in session.Players)
            {
                SessionPlayer player = kvp.Value;
                if (player == null) continue;
                if (string.IsNullOrWhiteSpace(player.playerId)) player.playerId = kvp.Key;
                if (string.IsNullOrWhiteSpace(player.playerId)) continue;
                // Players who are not ready are skipped unless they are the host or this local
                // player.
                if (!player.isReady && !player.isHost && player.playerId != session.LocalPlayerId) continue;
                source.Add(player);
            }

            source.Sort(new Comparison<SessionPlayer>(ComparePlayers));
            List<string> roster = new List<string>(source.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < source.Count; i++)
            {
                if (!seen.Add(source[i].playerId)) continue;
                roster.Add(source[i].playerId);
            }
            // The local player is put first if absent from the session map. For example, A ready,
            // B not ready and local H missing gives [H, A].
            if (!seen.Contains(session.LocalPlayerId) && !string.IsNullOrWhiteSpace(session.LocalPlayerId))
                roster.Insert(0, session.LocalPlayerId);
            return roster.ToArray();
        }

        private static int ComparePlayers(SessionPlayer a, SessionPlayer b)
        {
            // Sorts by ascending joinOrder and breaks ties by ordinal ID. For example, two players
            // with joinOrder 1 and IDs "b" and "a" sort as "a", "b".
            int byOrder = a.joinOrder.CompareTo(b.joinOrder);
            return byOrder != 0 ? byOrder : string.CompareOrdinal(a.playerId, b.playerId);
        }

        private static void OnCustomMessage(string eventName, string json)
        {
            // Other custom events share this handler and are ignored here.
            if (!string.Equals(eventName, RosterEvent, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(json)) return;
            try
            {
                RosterMessage msg = JsonSerializer.Deserialize<RosterMessage>(json, JsonOpts);
                if (msg == null || string.IsNullOrWhiteSpace(msg.senderId) || string.IsNullOrWhiteSpace(msg.sceneName) || msg.playerIds == null)
                    return;

                SessionController session = SessionController.Active;
                // Only clients accept rosters, and only from the player marked as host in the
                // local session.
                if (session == null || session.IsHost || !IsSessionHost(session, msg.senderId))
                    return;
                if (!string.Equals(msg.sceneName, _loadingScene, StringComparison.Ordinal))
                    return;
                if (msg.playerCount != msg.playerIds.Length) return;
                // Rosters that are empty or list more than four IDs are rejected.
                if (msg.playerIds.Length == 0 || msg.playerIds.Length > 4) return;
                HashSet<string> unique = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < msg.playerIds.Length; i++)
                {
                    // A single blank or duplicate ID rejects the whole message.
                    if (string.IsNullOrWhiteSpace(msg.playerIds[i]) || !unique.Add(msg.playerIds[i])) return;
                }
                // A roster that leaves out this client is not accepted.
                if (!unique.Contains(session.LocalPlayerId)) return;
                _snapshotScene = msg.sceneName;
                _snapshotHostId = msg.senderId;
                _snapshotPlayerIds = msg.playerIds;
                _hasSnapshot = true;
                DiagnosticLog.Info("MitaPlayerRosterSync: received exact loading roster " + msg.playerCount.ToString()
                    + "/" + msg.playerIds.Length.ToString() + " for '" + msg.sceneName + "' from host '"
                    + msg.senderId + "': " + string.Join(", ", msg.playerIds) + ".");
            }
            catch (Exception ex)
            {
                // Malformed JSON ends up here; the warning is logged and the previous snapshot
                // stays in place.
                DiagnosticLog.Warning("MitaPlayerRosterSync: roster receive failed: " + ex.Message);
            }
        }

        private static bool IsSessionHost(SessionController session, string senderId)
        {
            // Matches only a player flagged isHost whose ID is exactly equal to the sender ID,
            // using ordinal comparison.
            if (session == null || string.IsNullOrWhiteSpace(senderId)) return false;
            foreach (SessionPlayer player in session.Players.Values)
            {
                if (player != null && player.isHost && player.playerId == senderId) return true;
            }
            return false;
        }
    }
}
