// Players are tracked by a small heartbeat: each peer broadcasts a hello
// every HelloIntervalSeconds and updates lastSeenUtc locally. The lobby
// controller prunes anyone whose lastSeenUtc is older than PlayerStaleSeconds.

using System;
using System.Collections.Generic;
using System.Text.Json;
using static MiSideMultiplayer.API.SysaRel;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Lobby
{
    /// <summary>
    /// Holds the lobby roster keyed by player id and keeps it in step with peers by sending and
    /// handling custom JSON events through the dispatcher. The constructor publishes the instance
    /// as Active and subscribes. Tick must be called regularly to drive hellos, pruning and start
    /// resends. Dispose undoes the subscription.
    /// </summary>
    public sealed class SessionController : IDisposable
    {
        /// <summary>
        /// Holds the most recently constructed controller. Dispose clears it only while it still
        /// points at that instance, so disposing an older controller leaves a newer one in place.
        /// </summary>
        public static SessionController Active { get; private set; }

        private readonly RpcDispatcher dispatcher;
        private readonly string localPlayerId;
        private readonly string localDisplayName;
        private readonly string pluginVersion;
        private readonly string[] availableScenes;
        private readonly bool isLocalHost;

        /// <summary>
        /// The local player's entry is inserted by the constructor and is never removed by
        /// PruneStale. Other entries are created when a hello or ready message arrives and are
        /// removed by a leave notice or by the stale prune.
        /// </summary>
        private readonly Dictionary<string, SessionPlayer> players =
            new Dictionary<string, SessionPlayer>();

        /// <summary>
        /// Stays null until the host picks a scene, or until a client learns it from a scene, hello
        /// or start message. StartSession does nothing while it is null or empty.
        /// </summary>
        private string selectedScene;
        private bool sessionStarted;
        private SessionVisibility visibility = SessionVisibility.DirectConnect;
        private string sessionName = "";
        private string sessionCode = "";
        private int maxPlayers = 4;
        /// <summary>
        /// Only the host uses this. Joining clients get 1, 2, 3 in the order their first hellos
        /// arrive, because 0 is kept for the host's own entry.
        /// </summary>
        private int nextJoinOrder = 1;

        public event Action OnRosterChanged;
        public event Action<string, int> OnSessionStarting;
        public event Action<string> OnSceneSelected;
        public event Action<string> OnHostLeft;

        // Tick cadence (seconds).
        private const float HelloIntervalSeconds  = 2.0f;
        /// <summary>
        /// Hellos go out every 2 s, so a peer has to go silent for more than 8 s, about four missed
        /// hellos, before PruneStale drops it.
        /// </summary>
        private const float PlayerStaleSeconds    = 8.0f;

        // Last time we sent a hello to the room (so peers stay live).
        private float nextHelloBroadcastTime;
        // Last time we recomputed the alive set.
        private float nextStalePruneTime;

        // Host re-broadcasts SessionStart a few times after StartSession() so a
        // joiner whose single packet is dropped still enters the game. See Tick().
        private bool  sessionStartPending;
        private float nextSessionStartResendTime;
        private int   sessionStartResendsLeft;

        /// <summary>
        /// With these values the host repeats SessionStart four times, 1 s apart, after the
        /// original send. It stops sooner if a start message reaching the host clears the pending
        /// flag.
        /// </summary>
        private const float SessionStartResendIntervalSeconds = 1.0f;
        private const int   SessionStartResendCount          = 4;

        /// <summary>
        /// Exposes the live dictionary, so callers see later changes but cannot add or remove
        /// entries through it.
        /// </summary>
        public IReadOnlyDictionary<string, SessionPlayer> Players => players;
        public string SelectedScene => selectedScene;
        public bool SessionStarted => sessionStarted;
        public string LocalPlayerId => localPlayerId;
        public string[] AvailableScenes => availableScenes;
        public SessionVisibility Visibility => visibility;
        public string SessionName => sessionName;
        public string SessionCode => sessionCode;
        public int MaxPlayers => maxPlayers;

        public bool IsHost => isLocalHost;
        /// <summary>
        /// Returns the same flag as IsHost.
        /// </summary>
        public bool IsLocalHost => isLocalHost;

        // True once we have at least one player and they're all ready.
        public bool AllReady
        {
            get
            {
                // An empty roster reports false. This happens, for example, after Dispose has
                // cleared it.
                if (players.Count == 0)
                {
                    return false;
                }
                foreach (var p in players.Values)
                {
                    // Null entries are skipped, so they neither block readiness nor count toward
                    // it. Example: the host (always ready) plus one client with isReady false
                    // gives false; once that client toggles, it gives true.
                    if (p == null) continue;
                    if (!p.isReady)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public SessionController(
            RpcDispatcher dispatcher,
            string localPlayerId,
            string localDisplayName,
            string pluginVersion,
            string[] availableScenes,
            SessionVisibility visibility,
            string sessionName,
            string sessionCode,
            int maxPlayers,
            bool isLocalHost)
        {
            this.dispatcher = dispatcher;
            this.localPlayerId = localPlayerId;
            this.localDisplayName = string.IsNullOrEmpty(localDisplayName) ? "Player" : localDisplayName;
            this.pluginVersion = pluginVersion;
            this.availableScenes = availableScenes ?? new string[0];
            this.visibility = visibility;
            this.sessionName = string.IsNullOrEmpty(sessionName) ? "Session" : sessionName;
            this.sessionCode = sessionCode ?? "";
            // Keeps the limit in 1..4. For example, 0 becomes 1 and 6 becomes 4.
            this.maxPlayers = Mathf.Clamp(maxPlayers, 1, 4);
            this.isLocalHost = isLocalHost;

            var self = new SessionPlayer(localPlayerId, localDisplayName, pluginVersion);
            self.lastSeenUtc = SessionPlayer.NowUtcSeconds();
            self.isHost = isLocalHost;
            self.joinOrder = 0; // host is 0; client is assigned by host on hello.
            // Host counts as ready by definition - Start Play doesn't gate on it.
            if (isLocalHost)
            {
                self.isReady = true;
            }
            // Every other method finds the local record through this key, for example
            // GetLocalReady, ToggleReady, HandleColorAssign and the self-refresh in Tick.
            players[localPlayerId] = self;

            // Active is set before subscribing, so a message delivered during subscription already
            // finds Active pointing here.
            Active = this;
            Subscribe();
        }

        private void Subscribe()
        {
            if (dispatcher != null)
            {
                dispatcher.CustomMessageReceived += OnCustomMessage;
                DiagnosticLog.Verbose("[HOST-LEFT TRACE 5/5] SessionController[" + localPlayerId + "] subscribed OnCustomMessage. isLocalHost=" + isLocalHost + ".");
            }
            else
            {
                DiagnosticLog.Warning("[HOST-LEFT TRACE 5/5] SessionController[" + localPlayerId + "] was created without an RpcDispatcher.");
            }
        }

        /// <summary>
        /// Unsubscribing stops the dispatcher from calling into a disposed controller. Clearing the
        /// roster makes AllReady return false afterwards. Event subscribers are not removed.
        /// </summary>
        public void Dispose()
        {
            if (dispatcher != null)
            {
                dispatcher.CustomMessageReceived -= OnCustomMessage;
            }
            players.Clear();
            if (object.ReferenceEquals(Active, this))
            {
                Active = null;
            }
        }

        // Drives the heartbeat + stale-player prune.
        public void Tick()
        {
            // Every timestamp, including lastSeenUtc, comes from SessionPlayer.NowUtcSeconds, so
            // the age checks compare like units. Both schedule fields start at 0, so with a
            // non-negative clock the first Tick sends a hello and prunes at once.
            float now = SessionPlayer.NowUtcSeconds();

            if (now >= nextHelloBroadcastTime)
            {
                nextHelloBroadcastTime = now + HelloIntervalSeconds;
                BroadcastHello();
            }
            if (now >= nextStalePruneTime)
            {
                // Pruning runs on the hello cadence, not the stale threshold. Example: a peer last
                // seen at 100 is dropped at the first prune after 108.
                nextStalePruneTime = now + HelloIntervalSeconds;
                PruneStale(now);
            }

            // Keep our own record fresh and force the host to count as ready. The
            // host is the one who clicks Start Play, so a host toggle is never
            // meaningful and just causes AllReady to flap.
            if (players.TryGetValue(localPlayerId, out SessionPlayer selfRecord))
            {
                if (selfRecord != null)
                {
                    // Refreshing the local record here keeps its timestamp current even though
                    // PruneStale skips the local id anyway.
                    selfRecord.lastSeenUtc = now;
                    if (isLocalHost)
                    {
                        selfRecord.isReady = true;
                    }
                }
            }

            // Re-send SessionStart over a short window so a joiner that dropped
            // the original message still learns the session is beginning.
            if (sessionStartPending && now >= nextSessionStartResendTime)
            {
                // Example: StartSession at 10 sets the next resend to 11 with 4 left. Resends go
                // out near 11, 12, 13 and 14, leaving 3, 2, 1 and 0. The Tick near 15 finds none
                // left and clears the pending flag.
                if (sessionStartResendsLeft > 0)
                {
                    sessionStartResendsLeft--;
                    nextSessionStartResendTime = now + SessionStartResendIntervalSeconds;
                    DiagnosticLog.Verbose("SessionController[" + localPlayerId + "]: re-broadcasting SessionStart (" + sessionStartResendsLeft + " resend(s) left) in case a joiner missed the original packet.");
                    Send("miside.session.start", new SessionStartMessage
                    {
                        sceneName = selectedScene,
                        startedByPlayerId = localPlayerId,
                        expectedPlayerCount = players.Count,
                    });
                }
                else
                {
                    sessionStartPending = false;
                }
            }
        }

        public void BroadcastHello()
        {
            DiagnosticLog.Verbose("SessionController[" + localPlayerId + "]: broadcasting hello (scene='" + (selectedScene ?? "<null>") + "').");
            // The hello is both the heartbeat and the roster advert. Receivers create or refresh
            // their entry for this player from it, so it also repairs a lost ready or scene
            // message within one interval.
            Send("miside.session.hello", new SessionHelloMessage
            {
                playerId     = localPlayerId,
                displayName  = localDisplayName,
                pluginVersion= pluginVersion,
                isHost = isLocalHost,
                // Host is implicitly ready; clients advertise their real toggle.
                isReady = isLocalHost || GetLocalReady(),
                // Carry the host's current scene choice so late joiners (or anyone
                // whose scene-change broadcast was missed) adopt it.
                selectedScene = selectedScene,
            });
        }

        /// <summary>
        /// Flips the local flag, broadcasts it, and raises the roster event locally. The next hello
        /// also carries the value through GetLocalReady, so peers converge even if this message is
        /// lost.
        /// </summary>
        public void ToggleReady()
        {
            // Host doesn't gate; ready concept only matters for clients.
            if (isLocalHost)
            {
                return;
            }
            if (!players.TryGetValue(localPlayerId, out SessionPlayer self) || self == null)
            {
                return;
            }
            self.isReady = !self.isReady;
            Send("miside.session.ready", new SessionReadyMessage
            {
                playerId = localPlayerId,
                isReady = self.isReady,
            });
            RaiseRosterChanged();
        }

        /// <summary>
        /// Only the host can set the scene, and empty names are ignored. Clients receive the choice
        /// through the scene message or from the host's later hellos.
        /// </summary>
        public void SelectScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return;
            if (!isLocalHost) return; // clients can't pick the scene
            selectedScene = sceneName;
            DiagnosticLog.Info("SessionController[" + localPlayerId + "]: host selected scene '" + sceneName + "'. Broadcasting.");
            Send("miside.session.scene", new SessionSceneSelectedMessage
            {
                sceneName = sceneName,
                selectedByPlayerId = localPlayerId,
            });
            // Raised directly for local listeners; a throwing subscriber here propagates to the
            // caller.
            OnSceneSelected?.Invoke(sceneName);
        }

        /// <summary>
        /// Needs three things: to be the host, AllReady, and a chosen scene. The host's own entry
        /// is always ready, so with no clients the host can start alone.
        /// </summary>
        public void StartSession()
        {
            if (!isLocalHost) return;
            if (!AllReady) return; // never start without everyone ready
            if (string.IsNullOrEmpty(selectedScene)) return;
            // Set before sending, so the host counts as started even if no peer receives the
            // message.
            sessionStarted = true;
            Send("miside.session.start", new SessionStartMessage
            {
                sceneName = selectedScene,
                startedByPlayerId = localPlayerId,
                expectedPlayerCount = players.Count,
            });

            // A single packet can be dropped, leaving the joiner stuck on its
            // map-select screen. Re-broadcast for a few seconds.
            sessionStartPending = true;
            sessionStartResendsLeft = SessionStartResendCount;
            nextSessionStartResendTime = SessionPlayer.NowUtcSeconds() + SessionStartResendIntervalSeconds;
        }

        /// <summary>
        /// All handlers run inside one try, so a payload that makes JsonSerializer throw is logged
        /// and dropped instead of propagating back into the dispatcher.
        /// </summary>
        private void OnCustomMessage(string eventName, string json)
        {
            DiagnosticLog.Verbose("SessionController[" + localPlayerId + "]: OnCustomMessage '" + eventName + "'.");
            if (eventName == "miside.session.host.left")
            {
                DiagnosticLog.Verbose("[HOST-LEFT TRACE 5/5] SessionController[" + localPlayerId + "] received host-left in OnCustomMessage; selecting HandleHostLeft.");
            }
            try
            {
                switch (eventName)
                {
                    case "miside.session.hello":
                        HandleHello(json);
                        break;
                    case "miside.session.ready":
                        HandleReady(json);
                        break;
                    case "miside.session.scene":
                        HandleSceneSelected(json);
                        break;
                    case "miside.session.start":
                        HandleSessionStart(json);
                        break;
                    case "miside.session.player.joined":
                        HandlePlayerJoined(json);
                        break;
                    case "miside.session.player.left":
                        HandlePlayerLeft(json);
                        break;
                    case "miside.session.host.left":
                        HandleHostLeft(json);
                        break;
                    case "miside.session.colorassign":
                        HandleColorAssign(json);
                        break;
                    default:
                        DiagnosticLog.Verbose("SessionController[" + localPlayerId + "]: unhandled event '" + eventName + "'.");
                        break;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SessionController: handling '" + eventName + "' failed:\n" + ex);
            }
        }

        private void HandleHello(string json)
        {
            // Case-insensitive field matching; fields missing from the JSON keep their defaults,
            // such as false for isHost and isReady.
            var msg = JsonSerializer.Deserialize<SessionHelloMessage>(json, JsonOpts);
            if (msg == null || string.IsNullOrEmpty(msg.playerId))
            {
                return;
            }

            // Ignoring our own echo keeps a copy of our hello from overwriting the local record's
            // ready flag or joinOrder.
            if (msg.playerId == localPlayerId)
            {
                return; // our own echo
            }

            // A hello from an unknown id is how a peer enters the roster. A ready message can also
            // create a placeholder entry, which this hello then fills in.
            if (!players.TryGetValue(msg.playerId, out SessionPlayer existing) || existing == null)
            {
                existing = new SessionPlayer(msg.playerId, msg.displayName, msg.pluginVersion);
                players[msg.playerId] = existing;
            }
            // Refresh fields actually present in this hello.
            if (!string.IsNullOrEmpty(msg.displayName))
            {
                existing.displayName = msg.displayName;
            }
            if (!string.IsNullOrEmpty(msg.pluginVersion))
            {
                existing.pluginVersion = msg.pluginVersion;
            }
            // This timestamp is what keeps the peer out of PruneStale.
            existing.lastSeenUtc = SessionPlayer.NowUtcSeconds();
            existing.isHost = msg.isHost;
            // Host is permanently ready; clients follow their own toggle.
            if (msg.isHost)
            {
                existing.isReady = true;
            }
            else
            {
                existing.isReady = msg.isReady;
            }

            // A client adopts the scene the host has chosen, from the host's hello.
            // This covers late joiners and a missed scene broadcast. Only when the
            // local value is unset or disagrees, so the host never rewrites itself.
            if (msg.isHost && !isLocalHost && !string.IsNullOrEmpty(msg.selectedScene) &&
                selectedScene != msg.selectedScene)
            {
                selectedScene = msg.selectedScene;
                DiagnosticLog.Info("SessionController[" + localPlayerId + "]: adopted host scene '" + selectedScene + "' from hello.");
                if (OnSceneSelected != null)
                {
                    try { OnSceneSelected.Invoke(selectedScene); }
                    catch (Exception ex) { DiagnosticLog.Warning("SessionController: OnSceneSelected threw: " + ex); }
                }
            }

            // Host assigns color indices on hello receipt - stable per-player color.
            // joinOrder = 0 reserved for host (set in constructor); non-host gets
            // 1, 2, 3 in the order hellos arrive.
            if (isLocalHost && existing.joinOrder == 0)
            {
                // Example: the first client hello gets 1 and moves the counter to 2; the next new
                // client gets 2.
                existing.joinOrder = nextJoinOrder++;
                Send("miside.session.colorassign", new SessionColorAssignMessage
                {
                    playerId = existing.playerId,
                    joinOrder = existing.joinOrder,
                });
                DiagnosticLog.Info("SessionController[" + localPlayerId + "]: assigned joinOrder=" + existing.joinOrder + " to '" + existing.playerId + "'.");
            }

            RaiseRosterChanged();
        }

        /// <summary>
        /// If a ready message arrives before any hello, it creates a placeholder with an empty name
        /// and version "?". A later hello replaces those values, because it only overwrites with
        /// non-empty values.
        /// </summary>
        private void HandleReady(string json)
        {
            var msg = JsonSerializer.Deserialize<SessionReadyMessage>(json, JsonOpts);
            if (msg == null || string.IsNullOrEmpty(msg.playerId))
            {
                return;
            }
            if (!players.TryGetValue(msg.playerId, out SessionPlayer p) || p == null)
            {
                p = new SessionPlayer(msg.playerId, "", "?");
                players[msg.playerId] = p;
            }
            p.isReady = msg.isReady;
            // A ready message also counts as liveness for the stale prune.
            p.lastSeenUtc = SessionPlayer.NowUtcSeconds();
            RaiseRosterChanged();
        }

        /// <summary>
        /// Accepts the scene from any sender, with no host check. It does not raise the roster
        /// event.
        /// </summary>
        private void HandleSceneSelected(string json)
        {
            var msg = JsonSerializer.Deserialize<SessionSceneSelectedMessage>(json, JsonOpts);
            if (msg == null || string.IsNullOrEmpty(msg.sceneName))
            {
                return;
            }
            DiagnosticLog.Info("SessionController[" + localPlayerId + "]: received scene selection '" + msg.sceneName + "'.");
            selectedScene = msg.sceneName;
            if (OnSceneSelected != null)
            {
                try { OnSceneSelected(msg.sceneName); }
                catch (Exception ex) { DiagnosticLog.Warning("SessionController: OnSceneSelected threw: " + ex); }
            }
        }

        /// <summary>
        /// Sets the started flag and the scene from the message. It then notifies listeners with
        /// the player count raised to at least 1; for example, a missing count deserializes as 0
        /// and is passed as 1.
        /// </summary>
        private void HandleSessionStart(string json)
        {
            var msg = JsonSerializer.Deserialize<SessionStartMessage>(json, JsonOpts);
            if (msg == null || string.IsNullOrEmpty(msg.sceneName))
            {
                return;
            }
            sessionStarted = true;
            // Only the host re-broadcasts; clearing here stops its retry loop.
            if (isLocalHost)
            {
                // On the host, a start message arriving here ends the resend window that Tick
                // would otherwise continue.
                sessionStartPending = false;
            }
            selectedScene = msg.sceneName;
            if (OnSessionStarting != null)
            {
                try { OnSessionStarting(selectedScene, Math.Max(1, msg.expectedPlayerCount)); }
                catch (Exception ex) { DiagnosticLog.Warning("SessionController: OnSessionStarting threw: " + ex); }
            }
        }

        /// <summary>
        /// Answers at once with our own hello, so the newcomer sees us without waiting up to 2 s
        /// for the next heartbeat.
        /// </summary>
        private void HandlePlayerJoined(string json)
        {
            DiagnosticLog.Verbose("SessionController[" + localPlayerId + "]: player joined; re-hello.");
            BroadcastHello();
        }

        /// <summary>
        /// A bad payload is caught here and ends the handler quietly, without the outer warning
        /// that other handlers' failures produce.
        /// </summary>
        private void HandlePlayerLeft(string json)
        {
            SessionPlayerLeftNotice msg;
            try
            {
                msg = JsonSerializer.Deserialize<SessionPlayerLeftNotice>(json, JsonOpts);
            }
            catch
            {
                msg = null;
            }
            string playerId = msg != null ? msg.playerId : null;
            if (string.IsNullOrEmpty(playerId)) return;

            // Resolve the departing player's display name BEFORE we drop them from
            // the roster: the toast needs it, and removal doubles as the dedupe.
            // Prefer the name carried in the leave notice and fall back to the
            // cached roster entry from its hello.
            players.TryGetValue(playerId, out SessionPlayer cached);
            string name = msg != null ? msg.playerName : null;
            if (string.IsNullOrWhiteSpace(name) && cached != null)
            {
                name = cached.displayName;
            }

            // Remove returns false when the id is already gone, for example after a prune or an
            // earlier notice. In that case the toast and roster event are skipped, so they fire at
            // most once per entry.
            if (players.Remove(playerId))
            {
                // "Player left" toast. Gate on (in a session) AND (not on the SceneMenu).
                string curScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                // Shows the toast only after the session has started and only outside the scene
                // named SceneMenu.
                if (sessionStarted && !string.Equals(curScene, "SceneMenu", StringComparison.Ordinal))
                {
                    // Falls back to the raw player id when neither the notice nor the roster has a
                    // usable name.
                    Notifications.ShowPlayerLeft(string.IsNullOrWhiteSpace(name) ? playerId : name);
                }
                DiagnosticLog.Info("SessionController[" + localPlayerId + "]: removed player '" + playerId + "' from roster.");
                RaiseRosterChanged();
            }
        }

        /// <summary>
        /// Clients only. The name comes from the notice, otherwise from the roster entry for the
        /// notice's player id, and listeners receive an empty string when neither has one.
        /// </summary>
        private void HandleHostLeft(string json)
        {
            // Prints the subscriber count immediately so a missing subscriber shows up.
            DiagnosticLog.Info("SessionController[" + localPlayerId + "]: [HOST-LEFT TRACE 5/5] HandleHostLeft ENTER. isLocalHost=" + isLocalHost + " subscribers=" + (OnHostLeft == null ? 0 : OnHostLeft.GetInvocationList().Length));
            if (isLocalHost)
            {
                return;
            }

            SessionHostLeftNotice msg;
            try
            {
                msg = JsonSerializer.Deserialize<SessionHostLeftNotice>(json, JsonOpts);
            }
            catch
            {
                msg = null;
            }
            string name = msg != null ? msg.playerName : null;
            if (string.IsNullOrEmpty(name) && msg != null && !string.IsNullOrEmpty(msg.playerId)
                && players.TryGetValue(msg.playerId, out SessionPlayer hostRecord) && hostRecord != null)
            {
                name = hostRecord.displayName;
            }

            DiagnosticLog.Info("SessionController[" + localPlayerId + "]: host left ('" + (name ?? "?") + "'). Firing OnHostLeft.");
            // Copying to a local means the null check and the call use the same delegate even if
            // subscribers change in between.
            var handler = OnHostLeft;
            if (handler == null)
            {
                DiagnosticLog.Warning("SessionController: OnHostLeft has NO subscribers.");
                return;
            }
            try
            {
                // Invoked as one multicast call inside a single try. An exception from one
                // subscriber ends the call and is logged.
                handler(name ?? "");
                DiagnosticLog.Verbose("[HOST-LEFT TRACE 5/5] All OnHostLeft handlers returned for SessionController[" + localPlayerId + "].");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SessionController: OnHostLeft handler threw: " + ex);
            }
        }

        /// <summary>
        /// Every peer receives every assignment, and each client keeps only the one whose player id
        /// matches its own. No roster event is raised.
        /// </summary>
        private void HandleColorAssign(string json)
        {
            SessionColorAssignMessage msg;
            try
            {
                msg = JsonSerializer.Deserialize<SessionColorAssignMessage>(json, JsonOpts);
            }
            catch
            {
                msg = null;
            }
            if (msg == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(msg.playerId) || msg.playerId != localPlayerId)
            {
                return; // assignment is for someone else
            }
            if (players.TryGetValue(localPlayerId, out SessionPlayer self) && self != null)
            {
                self.joinOrder = msg.joinOrder;
                DiagnosticLog.Info("SessionController[" + localPlayerId + "]: received joinOrder=" + msg.joinOrder + " from host.");
            }
        }

        private bool GetLocalReady()
        {
            return players.TryGetValue(localPlayerId, out SessionPlayer self) && self != null && self.isReady;
        }

        /// <summary>
        /// Collects ids first, because removing from a Dictionary while enumerating it throws
        /// InvalidOperationException. The roster event fires only when at least one entry was
        /// removed.
        /// </summary>
        private void PruneStale(float now)
        {
            List<string> dead = null;
            foreach (var kvp in players)
            {
                // Never prune the local player.
                if (kvp.Key == localPlayerId) continue;
                if (kvp.Value == null) continue;
                // The comparison is strict: an entry is dropped only when it is older than 8 s,
                // not at exactly 8 s.
                if (now - kvp.Value.lastSeenUtc > PlayerStaleSeconds)
                {
                    if (dead == null) dead = new List<string>();
                    dead.Add(kvp.Key);
                }
            }
            if (dead == null) return;
            foreach (var playerId in dead)
            {
                players.Remove(playerId);
                DiagnosticLog.Verbose("SessionController[" + localPlayerId + "]: pruned stale '" + playerId + "'.");
            }
            RaiseRosterChanged();
        }

        /// <summary>
        /// Calls each subscriber separately, so every one runs even if an earlier one throws.
        /// </summary>
        private void RaiseRosterChanged()
        {
            var handler = OnRosterChanged;
            if (handler == null) return;
            // Walk invocation list so one bad subscriber can't starve the rest.
            var list = handler.GetInvocationList();
            for (int i = 0; i < list.Length; i++)
            {
                try
                {
                    ((Action)list[i])();
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning("SessionController: OnRosterChanged subscriber " + i + " threw:\n" + ex);
                }
            }
        }

        /// <summary>
        /// Does nothing without a dispatcher. Serialization or send failures are logged with the
        /// message only and never thrown, so callers such as Tick carry on.
        /// </summary>
        private void Send<T>(string eventName, T msg)
        {
            if (dispatcher == null) return;
            try
            {
                var json = JsonSerializer.Serialize(msg, JsonOpts);
                // Diagnostic: non-empty payloads must never serialize to "{}".
                if (json == "{}" && msg != null)
                {
                    DiagnosticLog.Warning("SessionController: '" + eventName + "' serialized to an empty object.");
                }
                dispatcher.SendCustom(eventName, json);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SessionController: send '" + eventName + "' failed: " + ex.Message);
            }
        }

        // PropertyNameCaseInsensitive tolerates casing differences in peer payloads;
        // IncludeFields lets field-based message types round-trip.
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
        };
    }
}
