/*
 * Keeps each minigame in a multiplayer session to one player at a time: each minigame has a lock
 * owner, and other peers' start input and control objects are blocked. Harmony prefixes and
 * postfixes on GameObject.SetActive and on the minigames' start, stop, update and input methods
 * call BeforePlayerInput and BeforeSetActive, which check the owner table. OnCustomMessage applies
 * JSON signals that arrive over the RpcDispatcher custom-message channel. Game Card is claimed
 * locally and announced to peers with "card-owner", and the ordinally smaller player ID wins a
 * clash; Game Aihastion and dynamically identified minigames are granted by the host through
 * revisioned "state" and "denied" signals. Configure sets the one static instance the patches
 * consult, and Tick must run each frame to detect scene changes, retry claims and re-hide
 * controls.
 */
using HarmonyLib;
using static MiSideMultiplayer.API.SysaRel;
using MiSideMultiplayer.Runtime.Lobby;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Ownership protocol for minigames that have no native multiplayer path.
    /// The host resolves ownership requests; busy notices are shown through SysaRel.
    /// </summary>
    internal sealed class MinigameSync : IDisposable
    {
        /// <summary>
        /// Custom-message event name. OnCustomMessage ignores every other event, and SendSignal
        /// sends under this name, so all peers must use the same value for any signal to be
        /// processed.
        /// </summary>
        private const string SignalEvent = "miside.minigame.signal";
        /// <summary>
        /// Lock key for the Game Card minigame. TryClassifyPath returns it for paths under
        /// GameCardPath or the entry trigger, and it keys _owners, _revisions and _completedGames.
        /// </summary>
        private const string GameCardId = "game-card";
        /// <summary>
        /// Lock key for Game Aihastion. Unlike Game Card, it is granted by the host through "claim"
        /// and "state" signals rather than claimed locally.
        /// </summary>
        private const string GameAihastionId = "game-aihastion";
        /// <summary>
        /// Root that ApplyCompletion, SuppressControls and HoldControlsUntilClaim search by object
        /// name when they look for completion objects and minigame roots.
        /// </summary>
        private const string QuestOnePath = "World/Quests/Quest 1";
        /// <summary>
        /// Paths are matched case-insensitively by IsSameOrDescendant. FindPath resolves them by
        /// exact name, segment by segment, from a scene root object.
        /// </summary>
        private const string GameCardPath = "World/Quests/Quest 1/Game Card";
        /// <summary>
        /// Sits outside the Game Card subtree, so TryClassifyPath checks it on its own and reports
        /// it as a Game Card path that is neither a control nor a finish object.
        /// </summary>
        private const string GameCardEntryTriggerPath = "World/Quests/Quest 1/Addon/Interactive Cards >>";
        private const string GameAihastionPath = "World/Quests/Quest 1/Game Aihastion";
        /// <summary>
        /// Prefix of IDs built by CreateDynamicMinigameId as prefix + scope + "|" + scene + "|" +
        /// path. IsDynamicMinigameId recognises an ID by this prefix plus a later '|'.
        /// </summary>
        private const string DynamicMinigameIdPrefix = "dynamic-minigame:";
        /// <summary>
        /// Retry interval in unscaled seconds for a pending client claim. SendClaim sets the next
        /// retry to now plus this value, so a claim sent at 10.0 s is sent again at 11.25 s if no
        /// answer has arrived.
        /// </summary>
        private const float ClaimRetrySeconds = 1.25f;
        /// <summary>
        /// After this long without an answer, Tick logs a warning and restarts the timer but keeps
        /// the claim pending, so a blocked client warns about once every 12 s while its retries
        /// continue.
        /// </summary>
        private const float ClaimTimeoutSeconds = 12f;
        /// <summary>
        /// Throttle for TickOwnerGameCardState: at most one card-state capture every 0.2 s, about
        /// five per second.
        /// </summary>
        private const float CardStateIntervalSeconds = 0.2f;
        /// <summary>
        /// Minimum gap between Tick's sweeps over the control hierarchies, which hide or hold
        /// controls that became active without passing through the SetActive prefix.
        /// </summary>
        private const float SuppressionRefreshSeconds = 0.1f;
        /// <summary>
        /// ShowBusyMessage skips a repeat for the same game and owner pair within this many
        /// seconds, so repeated blocked clicks do not flood notifications.
        /// </summary>
        private const float BusyMessageCooldownSeconds = 2f;
        /// <summary>
        /// The two built-in IDs. OnSceneLoaded sends a baseline for each of them, and
        /// GetTrackedGameIds lists them before any dynamic IDs.
        /// </summary>
        private static readonly string[] SupportedGames =
        {
            GameCardId,
            GameAihastionId,
        };

        /// <summary>
        /// IncludeFields is required because MinigameSignal and GameCardState use public fields,
        /// which System.Text.Json skips unless this is set. Case-insensitive names let either
        /// casing of a key deserialize.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// An input that was blocked while a host claim was pending, kept so it can be run again
        /// once the lock is granted. key identifies the action, and QueuePendingStartAction keeps
        /// only the first action for each key.
        /// </summary>
        private sealed class PendingStartAction
        {
            public string key;
            public Action replay;
        }

        /// <summary>
        /// Wire format of every message. kind selects the handler in OnCustomMessage, sceneName
        /// must equal the receiver's active scene, revision orders host "state" messages, and
        /// sequence orders the card-state and card-mita-state streams.
        /// </summary>
        private sealed class MinigameSignal
        {
            public string kind;
            public string senderId;
            /// <summary>
            /// Set for "denied" and "card-request". ApplyDenial ignores a denial whose recipient is
            /// not the local player; other kinds leave it empty and reach every peer.
            /// </summary>
            public string recipientId;
            public string sceneName;
            public string gameId;
            public string ownerId;
            /// <summary>
            /// Per-game counter. ApplyAuthoritativeState drops a state with a lower revision than
            /// the one stored, and ApplyPeerGameCardOwner keeps the larger of the two.
            /// </summary>
            public int revision;
            public bool completed;
            /// <summary>
            /// Stream counter that receivers compare with the last accepted value; only strictly
            /// larger values are applied, and values of zero or less are rejected for card and Mita
            /// state.
            /// </summary>
            public int sequence;
            public GameCardState cardState;
            public MitaState mitaState;
        }

        /// <summary>
        /// Snapshot of Location4TableCardGame members that are read and written by reflection, by
        /// member name. Each field maps to a same-named member, except stopGameTime, which maps to
        /// "StopGameTime".
        /// </summary>
        [Serializable]
        private sealed class GameCardState
        {
            public int sequence;
            public bool play;
            public bool gameStop;
            public bool playerHoldCards;
            public bool mitaHoldCards;
            public bool showCards;
            public bool canShowCards;
            public bool cardMitaShow;
            public int indexCard;
            public int indexCardThrow;
            public int indexCardMitaThrow;
            public int indexCardMitaTakeForThrow;
            public int typeFishkaNow;
            public int countSteps;
            public int scorePlayer;
            public int scoreMita;
            public float stepGame;
            public float timeStepGame;
            public float stopGameTime;
            /// <summary>
            /// One entry per hand slot: the slot's indexMemory, or -1 when the slot has no live
            /// objectCard. ApplyCardVisualIndices hides any slot whose entry is -1.
            /// </summary>
            public int[] playerCardIndices;
            public int[] mitaCardIndices;
        }

        /// <summary>
        /// The instance that every static Harmony patch consults. Configure sets it, and Dispose
        /// clears it only if it still points at the disposing instance, so disposing a replaced
        /// instance does not detach the new one.
        /// </summary>
        private static MinigameSync _active;
        /// <summary>
        /// Kept separately from the input-hook flag, so a failure in one group does not stop the
        /// other group from installing or being retried.
        /// </summary>
        private static bool _setActivePatchInstalled;
        /// <summary>
        /// Becomes true once at least one input hook is patched. Later Initialize calls then skip
        /// input patching; if no hook installed, the next call tries them all again.
        /// </summary>
        private static bool _inputPatchesInstalled;
        /// <summary>
        /// Non-zero while SetActiveFromSignal runs. Both SetActive patches return early at that
        /// point, so this class's own activations and deactivations bypass the enforcement they
        /// would otherwise trigger. It is a counter so nested calls unwind correctly.
        /// </summary>
        private static int _applyingSignalDepth;
        /// <summary>
        /// Non-zero while ReplayPendingStartActions runs queued inputs. The input and finish
        /// prefixes then let the call through instead of queueing it again.
        /// </summary>
        private static int _replayingInputDepth;

        /// <summary>
        /// Compared ordinally against owner IDs. It is empty until Configure, and
        /// RequestHostApproval fills it from the session if it is still empty.
        /// </summary>
        private string _localPlayerId = string.Empty;
        private RpcDispatcher _dispatcher;
        private string _activeSceneName = string.Empty;
        /// <summary>
        /// Game ID to owner player ID. An empty string means known and unowned, while a missing key
        /// means no state has been received. Most checks treat both as unowned, but
        /// ApplyAuthoritativeState's hadOwner tells them apart.
        /// </summary>
        private readonly Dictionary<string, string> _owners = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _revisions = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Games this client has asked the host for and is still waiting on. Tick resends their
        /// claims, BeforeSetActive holds their controls, and CanRunOwnedMinigameUpdate freezes
        /// their controllers.
        /// </summary>
        private readonly HashSet<string> _pendingClaims = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Games for which a "finish" was sent to the host. Adding here first means repeated finish
        /// activations send only one request.
        /// </summary>
        private readonly HashSet<string> _pendingFinishes = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Every Add in this class adds only GameCardId, so completion blocks Game Card for the
        /// rest of the scene, while other games become claimable again after they finish.
        /// </summary>
        private readonly HashSet<string> _completedGames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Dynamic IDs seen in this scene, either built locally or received. GetTrackedGameIds
        /// appends them so Tick and OnRemotePlayerLeft cover them; ResetForScene clears them.
        /// </summary>
        private readonly HashSet<string> _dynamicMinigameIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Dynamic games the local owner has released and whose empty host state has not yet
        /// arrived. BeforePlayerInput blocks input and CanRunOwnedMinigameUpdate freezes Update for
        /// them meanwhile.
        /// </summary>
        private readonly HashSet<string> _pendingDynamicMinigameReleases = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps Unity instance IDs of MinigamesController, Tamagotchi_Main and Tamagotchi_MiniGame
        /// to a game ID, so Update, finish and stop patches, which only receive the instance, can
        /// find the lock.
        /// </summary>
        private readonly Dictionary<int, string> _minigameIdByControllerInstance = new Dictionary<int, string>();
        /// <summary>
        /// Unscaled time at which Tick may resend each pending claim; set by SendClaim.
        /// </summary>
        private readonly Dictionary<string, float> _nextClaimRetry = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// When each pending claim began, used for the ClaimTimeoutSeconds warning. SendClaim sets
        /// it only if it is absent, so retries do not move it forward.
        /// </summary>
        private readonly Dictionary<string, float> _claimStartedAt = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Last display time per "gameId:ownerId" key, used for the busy-message cooldown.
        /// </summary>
        private readonly Dictionary<string, float> _lastBusyNotice = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// "category|path" keys already logged by TraceControlOnce, so each message appears once
        /// per scene.
        /// </summary>
        private readonly HashSet<string> _loggedControlPaths = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Claim counter that only feeds the "tx claim attempt" trace. It is cleared when the claim
        /// resolves or is denied.
        /// </summary>
        private readonly Dictionary<string, int> _claimAttempts = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Control objects hidden while their game was unowned or pending. ReplayPendingControls
        /// turns them back on when the local player gains the lock; ClearPendingControls discards
        /// them.
        /// </summary>
        private readonly Dictionary<string, List<GameObject>> _pendingControls = new Dictionary<string, List<GameObject>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<PendingStartAction>> _pendingStartActions = new Dictionary<string, List<PendingStartAction>>(StringComparer.Ordinal);
        /// <summary>
        /// Guard against re-entering EnsureGameCardOwnerControls while it is already running.
        /// </summary>
        private bool _ensuringGameCardOwnerControls;
        /// <summary>
        /// Set when DisableNonOwnerGameCardSimulation turns off the card component.
        /// RestoreLocalGameCardSimulation re-enables the component only when this flag is set.
        /// </summary>
        private bool _disabledRemoteGameCardSimulation;
        private float _nextCardStateTime;
        /// <summary>
        /// Next time a summary of received card states may be logged, spaced 5 s apart.
        /// </summary>
        private float _nextCardStateSummaryTime;
        private float _nextSuppressionRefreshTime;
        /// <summary>
        /// Outgoing card-state counter. Together with the last accepted value below, it is reset
        /// whenever the Game Card owner changes, so a new owner's stream starting at 1 is not
        /// rejected as stale.
        /// </summary>
        private int _cardStateSequence;
        private int _lastAcceptedCardStateSequence;
        /// <summary>
        /// The same pair of counters for the Mita pose stream that BroadcastGameCardMitaState sends
        /// and ApplyPeerGameCardMitaState checks.
        /// </summary>
        private int _cardMitaStateSequence;
        private int _lastAcceptedCardMitaSequence;
        private int _cardStatesRelayedSinceLog;
        /// <summary>
        /// Ensures OnGameCardStarted acts once per ownership; every owner-change path clears it.
        /// </summary>
        private bool _cardGameStartNoticeSent;
        /// <summary>
        /// Last captured or accepted card snapshot. BroadcastState attaches it to a completed Game
        /// Card state so peers see the final board.
        /// </summary>
        private GameCardState _latestCardState;

        /// <summary>
        /// Installs the Harmony hooks. Each group is guarded by its own static flag, so repeated
        /// calls do not patch twice. A null harmony does nothing, and failures are logged rather
        /// than thrown, so the game keeps running unpatched.
        /// </summary>
        public static void Initialize(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            if (!_setActivePatchInstalled)
            {
                try
                {
                    // The explicit bool parameter type selects the SetActive(bool) overload. The
                    // prefix and postfix are private static methods looked up by name, so renaming
                    // them disables the hook with only a warning.
                    MethodInfo target = typeof(GameObject).GetMethod("SetActive", new Type[] { typeof(bool) });
                    MethodInfo prefix = typeof(MinigameSync).GetMethod("SetActivePrefix", BindingFlags.NonPublic | BindingFlags.Static);
                    MethodInfo postfix = typeof(MinigameSync).GetMethod("SetActivePostfix", BindingFlags.NonPublic | BindingFlags.Static);
                    if (target == null || prefix == null || postfix == null)
                    {
                        TraceWarning("could not install GameObject.SetActive enforcement hook; SetActive=" + (target == null).ToString() + " prefix=" + (prefix == null).ToString() + " postfix=" + (postfix == null).ToString() + ".");
                        DiagnosticLog.Warning("MinigameSync: GameObject.SetActive patch target not found.");
                    }
                    else
                    {
                        // The prefix can veto an activation before it happens; the postfix reacts
                        // after an activation has completed.
                        harmony.Patch(target, new HarmonyMethod(prefix), new HarmonyMethod(postfix));
                        _setActivePatchInstalled = true;
                        Trace("SetActive enforcement hook installed.");
                    }
                }
                catch (Exception ex)
                {
                    TraceWarning("SetActive hook installation failed: " + ex.GetType().Name + ": " + ex.Message);
                    DiagnosticLog.Warning("MinigameSync: SetActive patch failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            if (_inputPatchesInstalled)
            {
                return;
            }

            try
            {
                // Results are ORed together, and each helper logs and skips a missing target or
                // handler, so one absent game type does not stop the remaining hooks from
                // installing.
                bool installedAny = false;
                installedAny |= PatchInputMethod(harmony, typeof(Location4TableCardGame), "StartGame", "Location4TableCardGameStartPrefix");
                installedAny |= PatchInputPostfix(harmony, typeof(Location4TableCardGame), "StartGame", "Location4TableCardGameStartPostfix");
                installedAny |= PatchInputMethod(harmony, typeof(MinigamesController), "StartGame", "MinigamesControllerStartGamePrefix");
                installedAny |= PatchInputPostfix(harmony, typeof(MinigamesController), "StartGame", "MinigamesControllerStartGamePostfix");
                installedAny |= PatchInputMethod(harmony, typeof(MinigamesController), "GameFinish", "MinigamesControllerFinishPrefix");
                installedAny |= PatchInputPostfix(harmony, typeof(MinigamesController), "GameFinish", "MinigamesControllerFinishPostfix");
                installedAny |= PatchInputMethod(harmony, typeof(MinigamesController), "ExitGame", "MinigamesControllerExitPrefix");
                installedAny |= PatchInputPostfix(harmony, typeof(MinigamesController), "ExitGame", "MinigamesControllerExitPostfix");
                installedAny |= PatchInputMethod(harmony, typeof(MinigamesController), "Update", "MinigamesControllerUpdatePrefix");
                installedAny |= PatchInputMethod(harmony, typeof(Tamagotchi_Main), "MiniGamePlay", "TamagotchiMainMiniGamePlayPrefix");
                installedAny |= PatchInputPostfix(harmony, typeof(Tamagotchi_Main), "MiniGamePlay", "TamagotchiMainMiniGamePlayPostfix");
                installedAny |= PatchInputMethod(harmony, typeof(Tamagotchi_Main), "MiniGameStop", "TamagotchiMainMiniGameStopPrefix");
                installedAny |= PatchInputPostfix(harmony, typeof(Tamagotchi_Main), "MiniGameStop", "TamagotchiMainMiniGameStopPostfix");
                installedAny |= PatchInputMethod(harmony, typeof(Tamagotchi_MiniGame), "StartGame", "TamagotchiMiniGameStartPrefix");
                installedAny |= PatchInputMethod(harmony, typeof(Tamagotchi_MiniGame), "StopGame", "TamagotchiMiniGameStopPrefix");
                installedAny |= PatchInputPostfix(harmony, typeof(Tamagotchi_MiniGame), "StopGame", "TamagotchiMiniGameStopPostfix");
                installedAny |= PatchInputMethod(harmony, typeof(Tamagotchi_MiniGame), "Update", "TamagotchiMiniGameUpdatePrefix");
                // The same postfix is attached to both Start and StartComponent, so a key hint is
                // rebound whichever of the two runs.
                installedAny |= PatchInputPostfix(harmony, typeof(Interface_KeyHint_Key), "Start", "InterfaceKeyHintStartPostfix");
                installedAny |= PatchInputPostfix(harmony, typeof(Interface_KeyHint_Key), "StartComponent", "InterfaceKeyHintStartPostfix");
                installedAny |= PatchInputMethod(harmony, typeof(ObjectInteractive), "Click", "ObjectInteractiveClickPrefix");
                installedAny |= PatchInputMethod(harmony, typeof(ButtonMouseClick), "OnPointerDown", "ButtonMouseClickPointerDownPrefix");
                installedAny |= PatchInputMethod(harmony, typeof(ButtonMouseClick), "PointerUp", "ButtonMouseClickPointerUpPrefix");
                installedAny |= PatchInputMethod(harmony, typeof(ButtonMouseClick), "keyDown", "ButtonMouseClickKeyDownPrefix");
                _inputPatchesInstalled = installedAny;
                Trace("input hook setup complete installedAny=" + installedAny.ToString() + "; Game Card, MinigamesController, and Tamagotchi entry/exit hooks are installed where available.");
            }
            catch (Exception ex)
            {
                TraceWarning("input hook setup failed: " + ex.GetType().Name + ": " + ex.Message);
                DiagnosticLog.Warning("MinigameSync: input patch setup failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a prefix. AccessTools.Method finds the method by name whatever its visibility.
        /// Returns false, with a warning, when the owner type, the method or the named prefix is
        /// missing.
        /// </summary>
        private static bool PatchInputMethod(Harmony harmony, Type ownerType, string methodName, string prefixName)
        {
            MethodInfo original = ownerType == null ? null : AccessTools.Method(ownerType, methodName);
            MethodInfo prefix = typeof(MinigameSync).GetMethod(prefixName, BindingFlags.NonPublic | BindingFlags.Static);
            if (original == null || prefix == null)
            {
                TraceWarning("input hook missing: " + (ownerType == null ? "<null>" : ownerType.Name) + "." + methodName + " originalMissing=" + (original == null).ToString() + " prefixMissing=" + (prefix == null).ToString() + ".");
                DiagnosticLog.Warning("MinigameSync: input hook not found: " + (ownerType == null ? "<null>" : ownerType.Name) + "." + methodName);
                return false;
            }

            harmony.Patch(original, new HarmonyMethod(prefix));
            Trace("input hook installed: " + ownerType.Name + "." + methodName + "().");
            return true;
        }

        /// <summary>
        /// Same as PatchInputMethod, but adds a postfix only; the null second argument means no
        /// prefix.
        /// </summary>
        private static bool PatchInputPostfix(Harmony harmony, Type ownerType, string methodName, string postfixName)
        {
            MethodInfo original = ownerType == null ? null : AccessTools.Method(ownerType, methodName);
            MethodInfo postfix = typeof(MinigameSync).GetMethod(postfixName, BindingFlags.NonPublic | BindingFlags.Static);
            if (original == null || postfix == null)
            {
                TraceWarning("input postfix missing: " + (ownerType == null ? "<null>" : ownerType.Name) + "." + methodName + " originalMissing=" + (original == null).ToString() + " postfixMissing=" + (postfix == null).ToString() + ".");
                DiagnosticLog.Warning("MinigameSync: input postfix not found: " + (ownerType == null ? "<null>" : ownerType.Name) + "." + methodName);
                return false;
            }

            harmony.Patch(original, null, new HarmonyMethod(postfix));
            Trace("input postfix installed: " + ownerType.Name + "." + methodName + "().");
            return true;
        }

        private static void Trace(string message)
        {
            // The tag prefix lets minigame traces be filtered out of the Unity log.
            UnityEngine.Debug.Log("[MiSideMultiplayer][MINIGAME] " + message);
        }

        private static void TraceWarning(string message)
        {
            UnityEngine.Debug.LogWarning("[MiSideMultiplayer][MINIGAME] " + message);
        }

        /// <summary>
        /// Unsubscribes from the previous dispatcher before subscribing to the new one, so calling
        /// Configure twice does not deliver each message twice. It also makes this instance the one
        /// the static patches use. A null playerId becomes empty, and an empty ID never matches any
        /// owner.
        /// </summary>
        public void Configure(RpcDispatcher dispatcher, string playerId)
        {
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived -= OnCustomMessage;
                _dispatcher.RemotePlayerLeft -= OnRemotePlayerLeft;
            }

            _dispatcher = dispatcher;
            _localPlayerId = playerId ?? string.Empty;
            _active = this;
            Trace("configured localId='" + _localPlayerId + "' dispatcher=" + (_dispatcher != null ? "ready" : "missing") + ".");
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived += OnCustomMessage;
                _dispatcher.RemotePlayerLeft += OnRemotePlayerLeft;
            }
        }

        /// <summary>
        /// False with no active instance or with an empty local ID, so an empty owner value can
        /// never match an empty local ID.
        /// </summary>
        internal static bool IsLocalGameCardOwner
        {
            get
            {
                MinigameSync self = _active;
                if (self == null || string.IsNullOrWhiteSpace(self._localPlayerId))
                {
                    return false;
                }

                string owner;
                return self._owners.TryGetValue(GameCardId, out owner) &&
                    string.Equals(owner, self._localPlayerId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// True only when the owner is non-empty and differs from the local ID.
        /// </summary>
        internal static bool HasRemoteGameCardOwner
        {
            get
            {
                MinigameSync self = _active;
                if (self == null)
                {
                    return false;
                }

                string owner;
                return self._owners.TryGetValue(GameCardId, out owner) &&
                    !string.IsNullOrEmpty(owner) &&
                    !string.Equals(owner, self._localPlayerId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Backslashes are converted to '/' first. The match is case-insensitive and covers the
        /// MitaGame object and everything under it.
        /// </summary>
        internal static bool IsGameCardMitaPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            path = path.Replace('\\', '/');
            return IsSameOrDescendant(path, "World/Quests/Quest 1/Game Card/MitaGame");
        }

        internal static bool IsLocalGameCardMitaPath(string path)
        {
            return IsLocalGameCardOwner && IsGameCardMitaPath(path);
        }

        /// <summary>
        /// Whose Mita pose updates to accept. This is the current Game Card owner if there is one,
        /// otherwise MitaHost.HostPlayerId. For example, with owner "B" only "B" is accepted; with
        /// no owner only the host ID is.
        /// </summary>
        internal static bool IsGameCardMitaStateAuthority(string senderId)
        {
            if (string.IsNullOrWhiteSpace(senderId))
            {
                return false;
            }

            MinigameSync self = _active;
            if (self == null)
            {
                return false;
            }

            string owner;
            if (self._owners.TryGetValue(GameCardId, out owner) && !string.IsNullOrEmpty(owner))
            {
                return string.Equals(senderId, owner, StringComparison.Ordinal);
            }

            return string.Equals(senderId, MitaHost.HostPlayerId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Sends the Mita pose only when the local player owns Game Card and the Mita is under the
        /// Game Card subtree. The sequence is pre-incremented, so the first message carries 1,
        /// which receivers need because they reject values of zero or less.
        /// </summary>
        internal static void BroadcastGameCardMitaState(MitaState state)
        {
            MinigameSync self = _active;
            if (self == null || state == null || !IsLocalGameCardOwner || string.IsNullOrWhiteSpace(self._localPlayerId) || !IsGameCardMitaPath(state.mitaPath))
            {
                return;
            }

            // Stamped on the state as well as the signal, because ApplyPeerGameCardMitaState
            // requires the two sender IDs to be equal.
            state.senderId = self._localPlayerId;
            self.SendSignal(new MinigameSignal
            {
                kind = "card-mita-state",
                senderId = self._localPlayerId,
                ownerId = self._localPlayerId,
                sceneName = SceneManager.GetActiveScene().name,
                gameId = GameCardId,
                sequence = ++self._cardMitaStateSequence,
                mitaState = state,
            });
        }

        /// <summary>
        /// True for every Game Card path and for Game Aihastion control or finish paths. Any path
        /// outside these roots returns false.
        /// </summary>
        public static bool ShouldBypassWorldStorySync(string path)
        {
            string gameId;
            bool isControl;
            bool isFinishSignal;
            return TryClassifyPath(path, out gameId, out isControl, out isFinishSignal) &&
                (string.Equals(gameId, GameCardId, StringComparison.Ordinal) || isControl || isFinishSignal);
        }

        /// <summary>
        /// Refuses remote world-story state for every Game Card path, whoever sent it, and accepts
        /// everything else.
        /// </summary>
        public static bool ShouldAcceptRemoteWorldStoryState(string path, string senderId)
        {
            string gameId;
            bool isControl;
            bool isFinishSignal;
            if (!TryClassifyPath(path, out gameId, out isControl, out isFinishSignal) ||
                !string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Per-scene state is reset when the scene name changes. Tick also calls this on a scene
        /// change, so a repeated call for the same scene does not reset again. After the reset, the
        /// host announces a fresh empty lock for each built-in game.
        /// </summary>
        public void OnSceneLoaded(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
            {
                return;
            }

            if (!string.Equals(_activeSceneName, sceneName, StringComparison.Ordinal))
            {
                ResetForScene(sceneName);
            }

            // Menu and loading scenes get the reset but no baseline.
            if (string.Equals(sceneName, "SceneMenu", StringComparison.Ordinal) || string.Equals(sceneName, "SceneLoading", StringComparison.Ordinal))
            {
                return;
            }

            SessionController session = SessionController.Active;
            Trace("scene='" + sceneName + "' role=" + (session == null ? "no-session" : (session.IsHost ? "host" : "client")) + " dispatcher=" + (_dispatcher != null ? "ready" : "missing") + ".");
            if (session == null || !session.IsHost || _dispatcher == null)
            {
                return;
            }

            // Every fresh level starts with both controls unowned. This prevents a
            // client restart from inheriting a host/client decision made in an old scene.
            for (int i = 0; i < SupportedGames.Length; i++)
            {
                // After a reset the revision counter starts at 0, so each baseline goes out as
                // revision 1. A client that already knows a Game Card owner ignores this empty
                // baseline in ApplyAuthoritativeState.
                BroadcastState(SupportedGames[i], string.Empty, false, true);
            }

            Trace("host sent empty minigame-lock baseline for scene='" + sceneName + "'.");
        }

        /// <summary>
        /// Per-frame driver. It detects scene changes, keeps a remote-owned Game Card simulation
        /// disabled, resends pending client claims on schedule, and every SuppressionRefreshSeconds
        /// sweeps control hierarchies for every tracked game.
        /// </summary>
        public void Tick()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (!string.Equals(scene, _activeSceneName, StringComparison.Ordinal))
            {
                OnSceneLoaded(scene);
            }

            SessionController session = SessionController.Active;
            if (session == null || _dispatcher == null || string.Equals(scene, "SceneMenu", StringComparison.Ordinal) || string.Equals(scene, "SceneLoading", StringComparison.Ordinal))
            {
                return;
            }

            string owner;
            // Checked every tick rather than only on owner change, so a card component that
            // FindCardGame could not find earlier is disabled once it appears.
            if (_owners.TryGetValue(GameCardId, out owner) && !string.IsNullOrEmpty(owner) && owner != _localPlayerId)
            {
                DisableNonOwnerGameCardSimulation();
            }

            // A freshly built array, so changes to _dynamicMinigameIds during the loop cannot
            // disturb iteration.
            string[] trackedGames = GetTrackedGameIds();
            if (!session.IsHost)
            {
                // Re-send pending claims in case one was lost; the host answers
                // repeated requests idempotently.
                for (int i = 0; i < trackedGames.Length; i++)
                {
                    // Only games in _pendingClaims are resent; a claim resolved by state or denial
                    // has already been removed from that set.
                    string game = trackedGames[i];
                    if (_pendingClaims.Contains(game))
                    {
                        float startedAt;
                        if (_claimStartedAt.TryGetValue(game, out startedAt) &&
                            UnityEngine.Time.unscaledTime - startedAt >= ClaimTimeoutSeconds)
                        {
                            // The host approves in order and may be waiting on the peer
                            // that currently owns a control. Keep this request alive so
                            // the lock is granted once that owner releases it.
                            _claimStartedAt[game] = UnityEngine.Time.unscaledTime;
                            // The timer was restarted just above, so this warning repeats about
                            // once every ClaimTimeoutSeconds while the claim stays unanswered.
                            DiagnosticLog.Warning("MinigameSync: still waiting for host approval for " + DisplayName(game) + " after " + ClaimTimeoutSeconds.ToString() + "s; client remains blocked and will keep requesting.");
                            TraceWarning("host approval still pending game='" + game + "' local='" + _localPlayerId + "'; keeping input queued.");
                        }

                        float nextRetry;
                        // Resends when no retry time is recorded or the time has passed; SendClaim
                        // then schedules the next one.
                        if (!_nextClaimRetry.TryGetValue(game, out nextRetry) || UnityEngine.Time.unscaledTime >= nextRetry)
                        {
                            SendClaim(game);
                        }
                    }
                }
            }

            // Suppression can only kill objects after they become active. Refresh active
            // children because inactive container activation does not guarantee child timing.
            if (UnityEngine.Time.unscaledTime >= _nextSuppressionRefreshTime)
            {
                // Scheduling happens before the sweep, so one sweep runs per 0.1 s at most
                // whatever the frame rate.
                _nextSuppressionRefreshTime = UnityEngine.Time.unscaledTime + SuppressionRefreshSeconds;
                string[] gameIdsForSuppression = GetTrackedGameIds();
                for (int i = 0; i < gameIdsForSuppression.Length; i++)
                {
                    string game = gameIdsForSuppression[i];
                    string currentOwner;
                    bool hasOwner = _owners.TryGetValue(game, out currentOwner) && !string.IsNullOrEmpty(currentOwner);
                    // Three cases: a remote owner hides the controls; a local Game Card owner gets
                    // its HUD restored; an unowned built-in game has its active controls held and
                    // queued. SuppressControls and HoldControlsUntilClaim return immediately for
                    // dynamic IDs.
                    if (hasOwner && currentOwner != _localPlayerId)
                    {
                        SuppressControls(game);
                    }
                    else if (hasOwner && currentOwner == _localPlayerId && game == GameCardId)
                    {
                        EnsureGameCardOwnerControls();
                    }
                    else if (!hasOwner && IsBuiltInGame(game))
                    {
                        // A client with a claim already pending is skipped, because
                        // BeforeSetActive queues those controls itself.
                        if (session.IsHost || !_pendingClaims.Contains(game))
                        {
                            HoldControlsUntilClaim(game);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Runs when the local player owns Game Card and its StartGame has completed. It acts once
        /// per ownership, binds the MinigamesController update gate and restores the owner's HUD.
        /// </summary>
        private void OnGameCardStarted(Location4TableCardGame game)
        {
            if (game == null)
            {
                return;
            }

            string owner;
            if (!_owners.TryGetValue(GameCardId, out owner) || owner != _localPlayerId)
            {
                return;
            }

            if (_cardGameStartNoticeSent)
            {
                return;
            }

            // Ownership is already the peer lock. No host approval or Game Card gameplay
            // state is sent.
            _cardGameStartNoticeSent = true;
            // Zero makes the next TickOwnerGameCardState capture due immediately.
            _nextCardStateTime = 0f;
            BindMinigamesControllerUpdate(GameCardId);
            EnsureGameCardOwnerControls();
        }

        /// <summary>
        /// Owner-side snapshot sender. It is throttled by CardStateIntervalSeconds and sends only
        /// while the game's play or gameStop flag is set. The sequence is incremented before
        /// sending, so the first snapshot carries 1.
        /// </summary>
        private void TickOwnerGameCardState()
        {
            if (UnityEngine.Time.unscaledTime < _nextCardStateTime)
            {
                return;
            }

            string owner;
            if (!_owners.TryGetValue(GameCardId, out owner) || owner != _localPlayerId)
            {
                return;
            }

            Location4TableCardGame game = FindCardGame();
            if (game == null || (!game.play && !game.gameStop))
            {
                return;
            }

            // The next time is set before the capture, so a capture that returns null still waits
            // a full interval.
            _nextCardStateTime = UnityEngine.Time.unscaledTime + CardStateIntervalSeconds;
            GameCardState state = CaptureCardGameState(game);
            if (state == null)
            {
                return;
            }

            state.sequence = ++_cardStateSequence;
            _latestCardState = state;
            SendSignal(new MinigameSignal
            {
                kind = "card-state",
                senderId = _localPlayerId,
                ownerId = _localPlayerId,
                sceneName = SceneManager.GetActiveScene().name,
                gameId = GameCardId,
                sequence = state.sequence,
                cardState = state,
            });
        }

        /// <summary>
        /// Asks the owner directly, through recipientId, for card state. Nothing is sent without a
        /// dispatcher or an owner ID.
        /// </summary>
        private void RequestCardGameState(string ownerId)
        {
            if (_dispatcher == null || string.IsNullOrWhiteSpace(ownerId))
            {
                return;
            }

            SendSignal(new MinigameSignal
            {
                kind = "card-request",
                senderId = _localPlayerId,
                recipientId = ownerId,
                ownerId = ownerId,
                sceneName = SceneManager.GetActiveScene().name,
                gameId = GameCardId,
            });
        }

        /// <summary>
        /// Re-enables the card component only if DisableNonOwnerGameCardSimulation has run since
        /// the last reset, then clears the flag.
        /// </summary>
        private void RestoreLocalGameCardSimulation()
        {
            if (!_disabledRemoteGameCardSimulation)
            {
                return;
            }

            Location4TableCardGame game = FindCardGame();
            if (game != null)
            {
                game.enabled = true;
            }

            _disabledRemoteGameCardSimulation = false;
        }

        /// <summary>
        /// Accepts a start notice only from a known session participant who is the current Game
        /// Card owner, then asks that owner for its state.
        /// </summary>
        private void HandleCardGameStarted(MinigameSignal signal, SessionController session)
        {
            string owner;
            if (!IsKnownParticipant(session, signal.senderId) ||
                !_owners.TryGetValue(GameCardId, out owner) ||
                owner != signal.senderId)
            {
                TraceWarning("rejected Game Card started notice from unapproved owner='" + signal.senderId + "'.");
                return;
            }

            Trace("approved Game Card.StartGame() from owner='" + owner + "'; requesting its initial game state.");
            RequestCardGameState(owner);
        }

        /// <summary>
        /// Validates a snapshot and applies it locally: the sequence must be positive, match the
        /// embedded state's sequence and exceed the last accepted one. For example, with 7 last
        /// accepted, 7 is dropped and 8 is applied. It then relays the state as "card-state", with
        /// this peer as sender and the owner as ownerId.
        /// </summary>
        private void HandleCardGameSnapshot(MinigameSignal signal, SessionController session)
        {
            GameCardState state = signal.cardState;
            if (state == null || !IsKnownParticipant(session, signal.senderId) || signal.sequence <= 0 || state.sequence != signal.sequence)
            {
                return;
            }

            string owner;
            if (!_owners.TryGetValue(GameCardId, out owner) || owner != signal.senderId)
            {
                TraceWarning("rejected Game Card state from non-owner='" + signal.senderId + "' currentOwner='" + owner + "'.");
                return;
            }

            if (signal.sequence <= _lastAcceptedCardStateSequence)
            {
                return;
            }

            _lastAcceptedCardStateSequence = signal.sequence;
            state.sequence = signal.sequence;
            _latestCardState = state;
            DisableNonOwnerGameCardSimulation();

            ApplyCardGameState(FindCardGame(), state);
            _cardStatesRelayedSinceLog++;
            SendSignal(new MinigameSignal
            {
                kind = "card-state",
                senderId = _localPlayerId,
                ownerId = owner,
                sceneName = SceneManager.GetActiveScene().name,
                gameId = GameCardId,
                sequence = signal.sequence,
                cardState = state,
            });

            // Logs a count of relayed states at most once every 5 s instead of once per update.
            if (UnityEngine.Time.unscaledTime >= _nextCardStateSummaryTime)
            {
                _nextCardStateSummaryTime = UnityEngine.Time.unscaledTime + 5f;
                Trace("host relayed " + _cardStatesRelayedSinceLog.ToString() + " Game Card state update(s) from owner='" + owner + "'; step=" + state.stepGame.ToString() + " cards=" + ArrayLength(state.playerCardIndices).ToString() + ", score=" + state.scorePlayer.ToString() + "/" + state.scoreMita.ToString() + ".");
                _cardStatesRelayedSinceLog = 0;
            }
        }

        /// <summary>
        /// Returns true when the local player holds or takes the Game Card lock. It returns false
        /// when the local ID is empty, the game is complete or another player owns it. Taking the
        /// lock resets the stream counters, raises the revision and announces "card-owner" without
        /// a host round trip.
        /// </summary>
        private bool SetLocalGameCardOwner()
        {
            if (string.IsNullOrWhiteSpace(_localPlayerId))
            {
                TraceWarning("cannot start local Game Card: local player ID is empty.");
                return false;
            }

            if (_completedGames.Contains(GameCardId))
            {
                return false;
            }

            string currentOwner;
            bool ownerExists = _owners.TryGetValue(GameCardId, out currentOwner) && !string.IsNullOrEmpty(currentOwner);
            if (ownerExists && currentOwner != _localPlayerId)
            {
                return false;
            }

            // Already the owner: only the local simulation, held controls and HUD are refreshed;
            // nothing is sent.
            if (ownerExists)
            {
                RestoreLocalGameCardSimulation();
                ReplayPendingControls(GameCardId);
                EnsureGameCardOwnerControls();
                return true;
            }

            // Reaching this line means no owner existed, so ownerChanged is always true here and
            // the counter reset below always runs.
            bool ownerChanged = !ownerExists;
            _owners[GameCardId] = _localPlayerId;
            _pendingClaims.Remove(GameCardId);
            _nextClaimRetry.Remove(GameCardId);
            _claimStartedAt.Remove(GameCardId);
            _pendingFinishes.Remove(GameCardId);
            ClearPendingStartActions(GameCardId);
            if (ownerChanged)
            {
                _cardStateSequence = 0;
                _lastAcceptedCardStateSequence = 0;
                _cardMitaStateSequence = 0;
                _lastAcceptedCardMitaSequence = 0;
                _cardGameStartNoticeSent = false;
                _latestCardState = null;
            }

            // A missing revision reads as 0, so the first local claim announces revision 1; peers
            // keep the larger of their value and this one.
            int revision;
            _revisions.TryGetValue(GameCardId, out revision);
            revision++;
            _revisions[GameCardId] = revision;
            RestoreLocalGameCardSimulation();
            ReplayPendingControls(GameCardId);
            EnsureGameCardOwnerControls();
            SendSignal(new MinigameSignal
            {
                kind = "card-owner",
                senderId = _localPlayerId,
                ownerId = _localPlayerId,
                revision = revision,
                sceneName = SceneManager.GetActiveScene().name,
                gameId = GameCardId,
            });
            // Maps the scene's MinigamesController to Game Card, so its Update prefix runs only
            // for the owner.
            BindMinigamesControllerUpdate(GameCardId);

            Trace("local Game Card owner set to '" + _localPlayerId + "' revision=" + revision.ToString() + "; local simulation starts without host approval.");
            return true;
        }

        /// <summary>
        /// Settles competing Game Card claims the same way on every peer: an unowned lock goes to
        /// the sender, otherwise the ordinally smaller ID wins. For example, with "A" owning and
        /// "B" announcing, CompareOrdinal("B","A") &gt; 0, so "A" stays; an announcement from "0"
        /// would replace "A".
        /// </summary>
        private void ApplyPeerGameCardOwner(MinigameSignal signal, SessionController session)
        {
            // The sender may only claim for itself; an announcement naming someone else as owner
            // is rejected.
            if (!IsKnownParticipant(session, signal.senderId) || !string.Equals(signal.ownerId, signal.senderId, StringComparison.Ordinal))
            {
                TraceWarning("rejected invalid peer Game Card owner from '" + signal.senderId + "'.");
                return;
            }

            if (_completedGames.Contains(GameCardId))
            {
                return;
            }

            string currentOwner;
            _owners.TryGetValue(GameCardId, out currentOwner);

            string authoritativeOwner = string.IsNullOrEmpty(currentOwner) ||
                string.CompareOrdinal(signal.senderId, currentOwner) < 0
                ? signal.senderId
                : currentOwner;
            // The stream counters are reset only when the owner really changes, so a repeated
            // announcement from the current owner does not restart its sequence.
            if (!string.Equals(currentOwner, authoritativeOwner, StringComparison.Ordinal))
            {
                _owners[GameCardId] = authoritativeOwner;
                _cardStateSequence = 0;
                _lastAcceptedCardStateSequence = 0;
                _cardMitaStateSequence = 0;
                _lastAcceptedCardMitaSequence = 0;
                _cardGameStartNoticeSent = false;
                _latestCardState = null;
            }
            int currentRevision;
            _revisions.TryGetValue(GameCardId, out currentRevision);
            // Max keeps the revision from going backwards when an older announcement arrives late.
            _revisions[GameCardId] = Math.Max(currentRevision, signal.revision);
            _pendingClaims.Remove(GameCardId);
            _nextClaimRetry.Remove(GameCardId);
            _claimStartedAt.Remove(GameCardId);
            ClearPendingStartActions(GameCardId);

            // When the local player wins, held controls and the simulation come back. When it
            // loses, queued controls are dropped, active ones hidden, the simulation disabled and
            // a busy notice shown.
            if (authoritativeOwner == _localPlayerId)
            {
                ReplayPendingControls(GameCardId);
                RestoreLocalGameCardSimulation();
                EnsureGameCardOwnerControls();
                Trace("peer Game Card claim from '" + signal.senderId + "' resolved to local owner='" + authoritativeOwner + "'.");
            }
            else
            {
                ClearPendingControls(GameCardId);
                SuppressControls(GameCardId);
                DisableNonOwnerGameCardSimulation();
                ShowBusyMessage(GameCardId, authoritativeOwner);
                Trace("peer Game Card claim from '" + signal.senderId + "' resolved to owner='" + authoritativeOwner + "'; local controls and simulation suppressed.");
            }
            BindMinigamesControllerUpdate(GameCardId);
        }

        /// <summary>
        /// Applies a snapshot sent straight from the claimed owner. A snapshot from the losing side
        /// of a claim clash is dropped. A sender that is the first owner or wins the clash is
        /// adopted as owner, and then the sequence must exceed the last accepted one.
        /// </summary>
        private void ApplyPeerGameCardState(MinigameSignal signal, SessionController session)
        {
            GameCardState state = signal.cardState;
            if (state == null || signal.sequence <= 0 || state.sequence != signal.sequence ||
                !IsKnownParticipant(session, signal.senderId) ||
                !string.Equals(signal.ownerId, signal.senderId, StringComparison.Ordinal))
            {
                TraceWarning("rejected malformed or unauthorized peer Game Card state from '" + signal.senderId + "'.");
                return;
            }

            if (_completedGames.Contains(GameCardId))
            {
                return;
            }

            string currentOwner;
            _owners.TryGetValue(GameCardId, out currentOwner);
            // For example, with current owner "A", a snapshot from "B" gives CompareOrdinal >= 0
            // and is ignored as coming from the losing claimant.
            if (!string.IsNullOrEmpty(currentOwner) && currentOwner != signal.senderId && string.CompareOrdinal(signal.senderId, currentOwner) >= 0)
            {
                Trace("ignored Game Card snapshot from losing concurrent owner='" + signal.senderId + "' winner='" + currentOwner + "'.");
                return;
            }

            if (string.IsNullOrEmpty(currentOwner) || currentOwner != signal.senderId)
            {
                // The check above guarantees this synthesized announcement resolves to the sender.
                // It also resets the last accepted sequence to 0, so the snapshot that triggered
                // the adoption is accepted below.
                ApplyPeerGameCardOwner(new MinigameSignal { senderId = signal.senderId, ownerId = signal.senderId, revision = signal.revision, sceneName = signal.sceneName, gameId = GameCardId }, session);
            }

            string owner;
            // Ownership is read again after the possible adoption, so the sequence check uses the
            // counter that adoption may have reset.
            if (!_owners.TryGetValue(GameCardId, out owner) || owner != signal.senderId || signal.sequence <= _lastAcceptedCardStateSequence)
            {
                return;
            }

            _lastAcceptedCardStateSequence = signal.sequence;
            _latestCardState = state;
            _cardStatesRelayedSinceLog++;
            // Only non-owners overwrite their board; the owner's own simulation is left running.
            if (owner != _localPlayerId)
            {
                DisableNonOwnerGameCardSimulation();
                ApplyCardGameState(FindCardGame(), state);
            }

            if (UnityEngine.Time.unscaledTime >= _nextCardStateSummaryTime)
            {
                _nextCardStateSummaryTime = UnityEngine.Time.unscaledTime + 5f;
                Trace("received " + _cardStatesRelayedSinceLog.ToString() + " direct Game Card state update(s) from owner='" + owner + "'; step=" + state.stepGame.ToString() + " cards=" + ArrayLength(state.playerCardIndices).ToString() + ", score=" + state.scorePlayer.ToString() + "/" + state.scoreMita.ToString() + ".");
                _cardStatesRelayedSinceLog = 0;
            }
        }

        /// <summary>
        /// Accepts a completion announced by the sender for itself, unless the sender is the losing
        /// side of a claim clash (ordinally not smaller than a different current owner).
        /// </summary>
        private void ApplyPeerGameCardFinish(MinigameSignal signal, SessionController session)
        {
            if (!IsKnownParticipant(session, signal.senderId) ||
                !string.Equals(signal.ownerId, signal.senderId, StringComparison.Ordinal))
            {
                TraceWarning("rejected invalid peer Game Card completion from '" + signal.senderId + "'.");
                return;
            }

            string currentOwner;
            _owners.TryGetValue(GameCardId, out currentOwner);
            if (!string.IsNullOrEmpty(currentOwner) && currentOwner != signal.senderId &&
                string.CompareOrdinal(signal.senderId, currentOwner) >= 0)
            {
                Trace("ignored Game Card finish from losing concurrent owner='" + signal.senderId + "' winner='" + currentOwner + "'.");
                return;
            }

            CompletePeerGameCard(signal.senderId, signal.sequence, signal.cardState);
        }

        /// <summary>
        /// Applies a Game Card Mita pose from a peer. The state's senderId must match the signal's,
        /// the path must be under MitaGame, the sender must be the pose authority, and the sequence
        /// must be newer than the last one accepted.
        /// </summary>
        private void ApplyPeerGameCardMitaState(MinigameSignal signal, SessionController session)
        {
            MitaState state = signal.mitaState;
            if (state == null ||
                !IsKnownParticipant(session, signal.senderId) ||
                signal.sequence <= 0 ||
                !string.Equals(signal.ownerId, signal.senderId, StringComparison.Ordinal) ||
                !string.Equals(state.senderId, signal.senderId, StringComparison.Ordinal) ||
                !IsGameCardMitaPath(state.mitaPath))
            {
                TraceWarning("rejected malformed peer Game Card Mita state from '" + signal.senderId + "'.");
                return;
            }

            if (!IsGameCardMitaStateAuthority(signal.senderId))
            {
                Trace("ignored Game Card Mita pose from non-owner='" + signal.senderId + "'.");
                return;
            }

            if (signal.sequence <= _lastAcceptedCardMitaSequence)
            {
                return;
            }

            _lastAcceptedCardMitaSequence = signal.sequence;
            MitaController.ReceiveGameCardMitaState(state);
        }

        /// <summary>
        /// Returns false, which vetoes the finish object's activation, when the local player does
        /// not own Game Card. It returns true when the game is already complete or is being
        /// completed now; completion is applied locally first and then announced as "card-finish"
        /// without card state.
        /// </summary>
        private bool CompleteLocalGameCard()
        {
            string owner;
            if (!_owners.TryGetValue(GameCardId, out owner) || owner != _localPlayerId)
            {
                return false;
            }
            if (_completedGames.Contains(GameCardId))
            {
                return true;
            }

            CompletePeerGameCard(_localPlayerId, 0, null);
            SendSignal(new MinigameSignal
            {
                kind = "card-finish",
                senderId = _localPlayerId,
                ownerId = _localPlayerId,
                sceneName = SceneManager.GetActiveScene().name,
                gameId = GameCardId,
                sequence = 0,
                completed = true,
            });
            return true;
        }

        /// <summary>
        /// Idempotent through _completedGames. It clears the owner and pending work, applies the
        /// final board if one was given, raises the revision and runs ApplyCompletion, which
        /// activates DialogueStopGame and Quest 2.
        /// </summary>
        private void CompletePeerGameCard(string ownerId, int sequence, GameCardState finalState)
        {
            if (_completedGames.Contains(GameCardId))
            {
                return;
            }

            _completedGames.Add(GameCardId);
            _owners[GameCardId] = string.Empty;
            _pendingClaims.Remove(GameCardId);
            _nextClaimRetry.Remove(GameCardId);
            _claimStartedAt.Remove(GameCardId);
            _pendingFinishes.Remove(GameCardId);
            ClearPendingControls(GameCardId);
            ClearPendingStartActions(GameCardId);

            if (finalState != null)
            {
                // The board is stamped with the larger sequence so the last accepted value never
                // goes down; a sequence of 0 leaves the board's own number.
                finalState.sequence = Math.Max(finalState.sequence, sequence);
                _latestCardState = finalState;
                _lastAcceptedCardStateSequence = Math.Max(_lastAcceptedCardStateSequence, finalState.sequence);
                ApplyCardGameState(FindCardGame(), finalState);
            }

            int revision;
            _revisions.TryGetValue(GameCardId, out revision);
            _revisions[GameCardId] = revision + 1;
            DiagnosticLog.Info("MinigameSync: Game Card completed by '" + ownerId + "'; broadcasting completion to every peer.");
            ApplyCompletion(GameCardId);
        }

        /// <summary>
        /// Applies a relayed snapshot only if its ownerId is the owner known here and its sequence
        /// is newer than the last accepted one.
        /// </summary>
        private void ApplyRelayedCardGameState(MinigameSignal signal)
        {
            if (signal.sequence <= 0 || signal.cardState == null || signal.cardState.sequence != signal.sequence)
            {
                return;
            }

            string owner;
            if (!_owners.TryGetValue(GameCardId, out owner) || owner != signal.ownerId ||
                signal.cardState == null || signal.sequence <= _lastAcceptedCardStateSequence)
            {
                return;
            }

            _lastAcceptedCardStateSequence = signal.sequence;
            _latestCardState = signal.cardState;

            if (owner != _localPlayerId)
            {
                DisableNonOwnerGameCardSimulation();
                ApplyCardGameState(FindCardGame(), signal.cardState);
            }
        }

        /// <summary>
        /// Includes inactive children, so the component is found even while its object is disabled.
        /// </summary>
        private Location4TableCardGame FindCardGame()
        {
            GameObject root = FindPath(GameCardPath);
            return root == null ? null : root.GetComponentInChildren<Location4TableCardGame>(true);
        }

        /// <summary>
        /// Each member is read by name through reflection with a fallback, so a missing or
        /// unreadable member gives false, 0 or 0f instead of failing. The sequence is left at 0
        /// here and stamped by the caller.
        /// </summary>
        private static GameCardState CaptureCardGameState(Location4TableCardGame game)
        {
            if (game == null)
            {
                return null;
            }

            return new GameCardState
            {
                play = ReadCardValue(game, "play", false),
                gameStop = ReadCardValue(game, "gameStop", false),
                playerHoldCards = ReadCardValue(game, "playerHoldCards", false),
                mitaHoldCards = ReadCardValue(game, "mitaHoldCards", false),
                showCards = ReadCardValue(game, "showCards", false),
                canShowCards = ReadCardValue(game, "canShowCards", false),
                cardMitaShow = ReadCardValue(game, "cardMitaShow", false),
                indexCard = ReadCardValue(game, "indexCard", 0),
                indexCardThrow = ReadCardValue(game, "indexCardThrow", 0),
                indexCardMitaThrow = ReadCardValue(game, "indexCardMitaThrow", 0),
                indexCardMitaTakeForThrow = ReadCardValue(game, "indexCardMitaTakeForThrow", 0),
                typeFishkaNow = ReadCardValue(game, "typeFishkaNow", 0),
                countSteps = ReadCardValue(game, "countSteps", 0),
                scorePlayer = ReadCardValue(game, "scorePlayer", 0),
                scoreMita = ReadCardValue(game, "scoreMita", 0),
                stepGame = ReadCardValue(game, "stepGame", 0f),
                timeStepGame = ReadCardValue(game, "timeStepGame", 0f),
                stopGameTime = ReadCardValue(game, "StopGameTime", 0f),
                playerCardIndices = ReadCardIndices(game, "cardsPlayer"),
                mitaCardIndices = ReadCardIndices(game, "cardsMita"),
            };
        }

        /// <summary>
        /// Writes every member by reflection, then the slots' indexMemory values, then the visible
        /// meshes and texts, so the cards shown follow the data just written. A null game or state
        /// does nothing.
        /// </summary>
        private void ApplyCardGameState(Location4TableCardGame game, GameCardState state)
        {
            if (game == null || state == null)
            {
                return;
            }

            WriteCardMember(game, "play", state.play);
            WriteCardMember(game, "gameStop", state.gameStop);
            WriteCardMember(game, "playerHoldCards", state.playerHoldCards);
            WriteCardMember(game, "mitaHoldCards", state.mitaHoldCards);
            WriteCardMember(game, "showCards", state.showCards);
            WriteCardMember(game, "canShowCards", state.canShowCards);
            WriteCardMember(game, "cardMitaShow", state.cardMitaShow);
            WriteCardMember(game, "indexCard", state.indexCard);
            WriteCardMember(game, "indexCardThrow", state.indexCardThrow);
            WriteCardMember(game, "indexCardMitaThrow", state.indexCardMitaThrow);
            WriteCardMember(game, "indexCardMitaTakeForThrow", state.indexCardMitaTakeForThrow);
            WriteCardMember(game, "typeFishkaNow", state.typeFishkaNow);
            WriteCardMember(game, "countSteps", state.countSteps);
            WriteCardMember(game, "scorePlayer", state.scorePlayer);
            WriteCardMember(game, "scoreMita", state.scoreMita);
            WriteCardMember(game, "stepGame", state.stepGame);
            WriteCardMember(game, "timeStepGame", state.timeStepGame);
            WriteCardMember(game, "StopGameTime", state.stopGameTime);
            WriteCardIndices(game, "cardsPlayer", state.playerCardIndices);
            WriteCardIndices(game, "cardsMita", state.mitaCardIndices);
            ApplyCardVisualIndices(game, "cardsPlayer", state.playerCardIndices);
            ApplyCardVisualIndices(game, "cardsMita", state.mitaCardIndices);
        }

        /// <summary>
        /// Returns without action when there is no Game Card owner entry or the local player is the
        /// owner; otherwise it turns the card component off so only replicated state drives the
        /// board.
        /// </summary>
        private void DisableNonOwnerGameCardSimulation()
        {
            string owner;
            if (!_owners.TryGetValue(GameCardId, out owner) || owner == _localPlayerId)
            {
                return;
            }

            Location4TableCardGame game = FindCardGame();
            if (game == null)
            {
                return;
            }

            if (game.enabled)
            {
                game.enabled = false;
            }
            // Set even if the component was already disabled, so RestoreLocalGameCardSimulation
            // re-enables it later.
            _disabledRemoteGameCardSimulation = true;
        }

        /// <summary>
        /// Returns the value directly when it is already a T, otherwise converts it with
        /// Convert.ChangeType; a boxed long 3 read as int gives 3. A missing member or failed
        /// conversion returns the fallback.
        /// </summary>
        private static T ReadCardValue<T>(object game, string name, T fallback)
        {
            object value = ReadCardMember(game, name);
            if (value == null)
            {
                return fallback;
            }

            try
            {
                if (value is T typed)
                {
                    return typed;
                }
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Tries a property with any getter, including non-public ones, before a field of the same
        /// name. Any exception gives null, which callers cannot tell apart from a null value.
        /// </summary>
        private static object ReadCardMember(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            try
            {
                Type type = target.GetType();
                PropertyInfo property = AccessTools.Property(type, name);
                if (property != null && property.GetGetMethod(true) != null)
                {
                    return property.GetValue(target, null);
                }
                FieldInfo field = AccessTools.Field(type, name);
                return field != null ? field.GetValue(target) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers a property setter, then a writable field; readonly fields are skipped. Values
        /// are converted to the member's type first. Null values and all failures are ignored
        /// silently.
        /// </summary>
        private static void WriteCardMember(object target, string name, object value)
        {
            if (target == null || string.IsNullOrEmpty(name) || value == null)
            {
                return;
            }

            try
            {
                Type type = target.GetType();
                PropertyInfo property = AccessTools.Property(type, name);
                if (property != null)
                {
                    MethodInfo setter = property.GetSetMethod(true);
                    if (setter != null)
                    {
                        setter.Invoke(target, new object[] { ConvertCardValue(value, property.PropertyType) });
                        return;
                    }
                }

                FieldInfo field = AccessTools.Field(type, name);
                if (field != null && !field.IsInitOnly)
                {
                    field.SetValue(target, ConvertCardValue(value, field.FieldType));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Nullable targets are unwrapped first. Matching instances pass through, integers become
        /// enum values with Enum.ToObject (2 becomes the member whose underlying value is 2), and
        /// anything else goes through Convert.ChangeType.
        /// </summary>
        private static object ConvertCardValue(object value, Type targetType)
        {
            Type effectiveType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (effectiveType.IsInstanceOfType(value))
            {
                return value;
            }
            if (effectiveType.IsEnum)
            {
                return Enum.ToObject(effectiveType, value);
            }
            return Convert.ChangeType(value, effectiveType);
        }

        /// <summary>
        /// Reads one number per slot: -1 when the slot's objectCard is missing or destroyed,
        /// otherwise its indexMemory (default -1). A missing or empty collection gives an empty
        /// array.
        /// </summary>
        private static int[] ReadCardIndices(object game, string name)
        {
            object collection = ReadCardMember(game, name);
            int length = GetCollectionLength(collection);
            if (length <= 0)
            {
                return Array.Empty<int>();
            }

            int[] indices = new int[length];
            for (int i = 0; i < length; i++)
            {
                object slot = GetCollectionItem(collection, i);
                object visibleCard = ReadCardMember(slot, "objectCard");
                // The cast is needed because a destroyed Unity object compares equal to null only
                // through UnityEngine.Object's overloaded ==, not as a plain object reference.
                indices[i] = visibleCard == null || (visibleCard is UnityEngine.Object && (UnityEngine.Object)visibleCard == null)
                    ? -1
                    : ReadCardValue(slot, "indexMemory", -1);
            }
            return indices;
        }

        /// <summary>
        /// Updates min(slots, indices) slots. An index outside 0..count of cardsGeneral hides that
        /// slot's card; a valid one copies the source card's mesh and heart, damage and shield
        /// texts and activates it. For example, indices {4, -1} with 10 source cards show card 4
        /// and hide slot 1.
        /// </summary>
        private static void ApplyCardVisualIndices(object game, string slotsName, int[] indices)
        {
            if (game == null || indices == null)
            {
                return;
            }

            object slots = ReadCardMember(game, slotsName);
            object sourceCards = ReadCardMember(game, "cardsGeneral");
            int slotCount = Math.Min(GetCollectionLength(slots), indices.Length);
            int sourceCount = GetCollectionLength(sourceCards);
            for (int slotIndex = 0; slotIndex < slotCount; slotIndex++)
            {
                GameObject visibleCard = ReadCardMember(GetCollectionItem(slots, slotIndex), "objectCard") as GameObject;
                if (visibleCard == null)
                {
                    continue;
                }

                int cardIndex = indices[slotIndex];
                if (cardIndex < 0 || cardIndex >= sourceCount)
                {
                    if (visibleCard.activeSelf)
                    {
                        visibleCard.SetActive(false);
                    }
                    continue;
                }

                object sourceCard = GetCollectionItem(sourceCards, cardIndex);
                Mesh mesh = ReadCardMember(sourceCard, "mesh") as Mesh;
                MeshFilter meshFilter = visibleCard.GetComponent<MeshFilter>();
                // Assigned only when it differs, to avoid repeated mesh writes every update.
                if (mesh != null && meshFilter != null && meshFilter.mesh != mesh)
                {
                    meshFilter.mesh = mesh;
                }

                Location4TableCardGame_Card cardComponent = visibleCard.GetComponent<Location4TableCardGame_Card>();
                if (cardComponent != null)
                {
                    SetCardText(cardComponent, "textHeart", ReadCardValue(sourceCard, "heart", 0));
                    SetCardText(cardComponent, "textDamage", ReadCardValue(sourceCard, "damage", 0));
                    SetCardText(cardComponent, "textShield", ReadCardValue(sourceCard, "shield", 0));
                }

                if (!visibleCard.activeSelf)
                {
                    visibleCard.SetActive(true);
                }
            }
        }

        /// <summary>
        /// The number is written as text only when the label exists and shows something different.
        /// </summary>
        private static void SetCardText(object card, string memberName, int value)
        {
            UnityEngine.UI.Text text = ReadCardMember(card, memberName) as UnityEngine.UI.Text;
            string stringValue = value.ToString();
            if (text != null && text.text != stringValue)
            {
                text.text = stringValue;
            }
        }

        /// <summary>
        /// Writes min(slot count, indices length) values; extra entries on either side are ignored,
        /// and null indices leave the slots untouched.
        /// </summary>
        private static void WriteCardIndices(object game, string name, int[] indices)
        {
            if (indices == null)
            {
                return;
            }

            object collection = ReadCardMember(game, name);
            int length = Math.Min(GetCollectionLength(collection), indices.Length);
            for (int i = 0; i < length; i++)
            {
                WriteCardMember(GetCollectionItem(collection, i), "indexMemory", indices[i]);
            }
        }

        /// <summary>
        /// Arrays report Length directly. Other collections are asked for Length, then Count,
        /// through reflection. Failures or a missing member give 0, which callers treat as empty.
        /// </summary>
        private static int GetCollectionLength(object collection)
        {
            if (collection == null)
            {
                return 0;
            }

            try
            {
                if (collection is Array array)
                {
                    return array.Length;
                }

                object length = ReadCardMember(collection, "Length") ?? ReadCardMember(collection, "Count");
                return length == null ? 0 : Convert.ToInt32(length);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Arrays return null past their end. Other collections use their "Item" indexer through
        /// reflection, and any exception, such as an index out of range, gives null.
        /// </summary>
        private static object GetCollectionItem(object collection, int index)
        {
            if (collection == null || index < 0)
            {
                return null;
            }

            try
            {
                if (collection is Array array)
                {
                    return index < array.Length ? array.GetValue(index) : null;
                }

                PropertyInfo item = collection.GetType().GetProperty("Item", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return item == null ? null : item.GetValue(collection, new object[] { index });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null counts as length 0 in summary logs.
        /// </summary>
        private static int ArrayLength(Array array)
        {
            return array == null ? 0 : array.Length;
        }

        /// <summary>
        /// Unsubscribes and drops the dispatcher; the static instance is cleared only if it still
        /// points here.
        /// </summary>
        public void Dispose()
        {
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived -= OnCustomMessage;
                _dispatcher.RemotePlayerLeft -= OnRemotePlayerLeft;
            }
            _dispatcher = null;
            if (_active == this)
            {
                _active = null;
            }
        }

        /// <summary>
        /// Returning false skips the original SetActive. Everything passes through when there is no
        /// active instance, while this class is toggling objects itself, or when the check throws,
        /// so an error never blocks the game's own activation.
        /// </summary>
        private static bool SetActivePrefix(GameObject __instance, bool value)
        {
            MinigameSync self = _active;
            if (self == null || _applyingSignalDepth > 0 || __instance == null)
            {
                return true;
            }

            try
            {
                return self.BeforeSetActive(__instance, value);
            }
            catch (Exception ex)
            {
                TraceWarning("SetActive prefix failed: " + ex.GetType().Name + ": " + ex.Message);
                DiagnosticLog.Warning("MinigameSync: SetActive prefix failed: " + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Guards a click on an interactive object. The component is captured so the click can be
        /// run again after the lock is granted. The per-instance key makes repeated clicks while
        /// waiting queue only once.
        /// </summary>
        private static bool ObjectInteractiveClickPrefix(ObjectInteractive __instance)
        {
            MinigameSync self = _active;
            if (self == null || _replayingInputDepth > 0 || __instance == null)
            {
                return true;
            }

            try
            {
                ObjectInteractive captured = __instance;
                return self.BeforePlayerInput(
                    captured.gameObject,
                    "ObjectInteractive.Click",
                    "interactive:" + captured.GetInstanceID().ToString(),
                    () =>
                    {
                        if (captured != null)
                        {
                            captured.Click();
                        }
                    },
                    true);
            }
            catch (Exception ex)
            {
                TraceWarning("ObjectInteractive.Click guard failed: " + ex.GetType().Name + ": " + ex.Message);
                DiagnosticLog.Warning("MinigameSync: ObjectInteractive.Click guard failed: " + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Forces the Game Card ID instead of classifying by path. The source string is matched by
        /// name in BeforePlayerInput and IsStartInputPath, so changing it changes which paths are
        /// accepted.
        /// </summary>
        private static bool Location4TableCardGameStartPrefix(Location4TableCardGame __instance)
        {
            MinigameSync self = _active;
            if (self == null || _replayingInputDepth > 0 || __instance == null)
            {
                return true;
            }

            try
            {
                Location4TableCardGame captured = __instance;
                string path = LocalPlayerLocator.GetPath(captured.transform);
                Trace("Game Card StartGame() invoked at path='" + path + "' scene='" + SceneManager.GetActiveScene().name + "'.");
                return self.BeforePlayerInput(
                    captured.gameObject,
                    "Location4TableCardGame.StartGame",
                    "game-card:start:" + captured.GetInstanceID().ToString(),
                    () =>
                    {
                        if (captured != null)
                        {
                            captured.StartGame();
                        }
                    },
                    false,
                    GameCardId);
            }
            catch (Exception ex)
            {
                TraceWarning("Game Card StartGame hook failed: " + ex.GetType().Name + ": " + ex.Message);
                DiagnosticLog.Warning("MinigameSync: Game Card StartGame guard failed: " + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Acts only for the local Game Card owner, after StartGame has actually run: sends the
        /// one-time start handling and restores the HUD.
        /// </summary>
        private static void Location4TableCardGameStartPostfix(Location4TableCardGame __instance)
        {
            MinigameSync self = _active;
            if (self == null || __instance == null)
            {
                return;
            }

            string owner;
            if (!self._owners.TryGetValue(GameCardId, out owner) || !string.Equals(owner, self._localPlayerId, StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                self.OnGameCardStarted(__instance);
                self.EnsureGameCardOwnerControls();
            }
            catch (Exception ex)
            {
                TraceWarning("Game Card StartGame postfix control bind failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony passes the first argument as __0. A minigame under the Game Card path uses the
        /// Game Card lock; any other gets a dynamic "controller" ID from its path. The
        /// controller-to-game mapping is recorded before approval, so the Update and finish patches
        /// gate it at once.
        /// </summary>
        private static bool MinigamesControllerStartGamePrefix(MinigamesController __instance, MinigamesAutomate __0)
        {
            MinigameSync self = _active;
            if (self == null || _replayingInputDepth > 0 || __instance == null)
            {
                return true;
            }

            SessionController session = SessionController.Active;
            if (session == null)
            {
                return true;
            }

            string path = __0 != null ? LocalPlayerLocator.GetPath(__0.transform) : string.Empty;
            if (path != null)
            {
                path = path.Replace('\\', '/');
            }

            string gameId = IsSameOrDescendant(path, GameCardPath)
                ? GameCardId
                : self.CreateDynamicMinigameId("controller", __0 != null ? __0.transform : null);

            // A null MinigamesAutomate gives no path and no ID, so the start is refused rather
            // than left unlocked.
            if (string.IsNullOrEmpty(gameId))
            {
                TraceWarning("MinigamesController.StartGame received no MinigamesAutomate path; blocking the local start until it can be identified safely.");
                return false;
            }

            int controllerId = __instance.GetInstanceID();
            if (IsDynamicMinigameId(gameId))
            {
                self._dynamicMinigameIds.Add(gameId);
            }
            self._minigameIdByControllerInstance[controllerId] = gameId;

            MinigamesController capturedController = __instance;
            MinigamesAutomate capturedAutomate = __0;
            // Dynamic games count as an object interaction, so any input on them is a start input.
            // Game Card is not; its ID is worked out again from the path inside BeforePlayerInput.
            return self.BeforePlayerInput(
                capturedAutomate.gameObject,
                "MinigamesController.StartGame",
                "controller-start:" + controllerId.ToString() + ":" + gameId,
                () =>
                {
                    if (capturedController != null && capturedAutomate != null)
                    {
                        capturedController.StartGame(capturedAutomate);
                    }
                },
                !string.Equals(gameId, GameCardId, StringComparison.Ordinal),
                IsDynamicMinigameId(gameId) ? gameId : null);
        }

        /// <summary>
        /// Looks up the ID recorded by the prefix and, under local ownership, traces and runs the
        /// Game Card start handling.
        /// </summary>
        private static void MinigamesControllerStartGamePostfix(MinigamesController __instance, MinigamesAutomate __0)
        {
            MinigameSync self = _active;
            if (self == null || __instance == null || __0 == null)
            {
                return;
            }

            string gameId;
            if (!self._minigameIdByControllerInstance.TryGetValue(__instance.GetInstanceID(), out gameId))
            {
                return;
            }

            string owner;
            if (self._owners.TryGetValue(gameId, out owner) && owner == self._localPlayerId)
            {
                Trace("MinigamesController.StartGame ran under local owner for id='" + gameId + "' automate='" + __0.name + "'.");
                if (gameId == GameCardId)
                {
                    self.OnGameCardStarted(self.FindCardGame());
                    self.EnsureGameCardOwnerControls();
                }
            }
        }

        /// <summary>
        /// A finish or exit passes for unmapped controllers and during replay; otherwise
        /// AllowControllerFinish decides from the lock owner.
        /// </summary>
        private static bool MinigamesControllerFinishPrefix(MinigamesController __instance)
        {
            MinigameSync self = _active;
            return self == null || _replayingInputDepth > 0 || __instance == null ||
                self.AllowControllerFinish(__instance.GetInstanceID(), "GameFinish");
        }

        /// <summary>
        /// After a finish, a dynamic minigame owned by the local player is released.
        /// </summary>
        private static void MinigamesControllerFinishPostfix(MinigamesController __instance)
        {
            MinigameSync self = _active;
            if (self != null && __instance != null)
            {
                self.ReleaseControllerMinigame(__instance.GetInstanceID(), "GameFinish");
            }
        }

        private static bool MinigamesControllerExitPrefix(MinigamesController __instance)
        {
            MinigameSync self = _active;
            return self == null || _replayingInputDepth > 0 || __instance == null ||
                self.AllowControllerFinish(__instance.GetInstanceID(), "ExitGame");
        }

        private static void MinigamesControllerExitPostfix(MinigamesController __instance)
        {
            MinigameSync self = _active;
            if (self != null && __instance != null)
            {
                self.ReleaseControllerMinigame(__instance.GetInstanceID(), "ExitGame");
            }
        }

        /// <summary>
        /// Returning false skips the controller's Update, so a mapped controller is frozen for
        /// non-owners and while a claim or release is pending.
        /// </summary>
        private static bool MinigamesControllerUpdatePrefix(MinigamesController __instance)
        {
            MinigameSync self = _active;
            if (self == null || __instance == null)
            {
                return true;
            }

            string gameId;
            if (!self._minigameIdByControllerInstance.TryGetValue(__instance.GetInstanceID(), out gameId))
            {
                return true;
            }

            return self.CanRunOwnedMinigameUpdate(gameId);
        }

        /// <summary>
        /// The ID comes from the Tamagotchi_MiniGame's transform with scope "tamagotchi", the same
        /// ID TamagotchiMiniGameStartPrefix builds from that object. Both entry points therefore
        /// share one lock.
        /// </summary>
        private static bool TamagotchiMainMiniGamePlayPrefix(Tamagotchi_Main __instance, Tamagotchi_MiniGame __0)
        {
            MinigameSync self = _active;
            if (self == null || _replayingInputDepth > 0 || __instance == null)
            {
                return true;
            }

            SessionController session = SessionController.Active;
            if (session == null)
            {
                return true;
            }

            // A null minigame or an empty path yields no ID, and the call is refused.
            string dynamicGameId = self.CreateDynamicMinigameId("tamagotchi", __0 != null ? __0.transform : null);
            if (string.IsNullOrEmpty(dynamicGameId))
            {
                TraceWarning("Tamagotchi_Main.MiniGamePlay received no minigame path; blocking the local start until it can be identified safely.");
                return false;
            }

            int controllerId = __instance.GetInstanceID();
            self._dynamicMinigameIds.Add(dynamicGameId);
            self._minigameIdByControllerInstance[controllerId] = dynamicGameId;

            Tamagotchi_Main capturedMain = __instance;
            Tamagotchi_MiniGame capturedGame = __0;
            return self.BeforePlayerInput(
                capturedGame.gameObject,
                "Tamagotchi_Main.MiniGamePlay",
                "tamagotchi-start:" + controllerId.ToString() + ":" + dynamicGameId,
                () =>
                {
                    if (capturedMain != null && capturedGame != null)
                    {
                        capturedMain.MiniGamePlay(capturedGame);
                    }
                },
                true,
                dynamicGameId);
        }

        private static void TamagotchiMainMiniGamePlayPostfix(Tamagotchi_Main __instance, Tamagotchi_MiniGame __0)
        {
            MinigameSync self = _active;
            string gameId;
            if (self != null && __instance != null && __0 != null &&
                self._minigameIdByControllerInstance.TryGetValue(__instance.GetInstanceID(), out gameId))
            {
                Trace("Tamagotchi minigame entered via MiniGamePlay id='" + gameId + "' object='" + __0.name + "'.");
            }
        }

        /// <summary>
        /// Stops pass for unmapped instances and during replay; a stop of another player's minigame
        /// is refused.
        /// </summary>
        private static bool TamagotchiMainMiniGameStopPrefix(Tamagotchi_Main __instance)
        {
            MinigameSync self = _active;
            return self == null || _replayingInputDepth > 0 || __instance == null ||
                self.AllowControllerFinish(__instance.GetInstanceID(), "MiniGameStop");
        }

        /// <summary>
        /// After the stop runs, a locally owned dynamic minigame is released.
        /// </summary>
        private static void TamagotchiMainMiniGameStopPostfix(Tamagotchi_Main __instance)
        {
            MinigameSync self = _active;
            if (self != null && __instance != null)
            {
                self.ReleaseControllerMinigame(__instance.GetInstanceID(), "MiniGameStop");
            }
        }

        /// <summary>
        /// __0 is the camera transform, captured so a replay calls StartGame with the same
        /// argument.
        /// </summary>
        private static bool TamagotchiMiniGameStartPrefix(Tamagotchi_MiniGame __instance, Transform __0)
        {
            MinigameSync self = _active;
            if (self == null || _replayingInputDepth > 0 || __instance == null)
            {
                return true;
            }

            SessionController session = SessionController.Active;
            if (session == null)
            {
                return true;
            }

            string dynamicGameId = self.CreateDynamicMinigameId("tamagotchi", __instance.transform);
            if (string.IsNullOrEmpty(dynamicGameId))
            {
                return false;
            }

            int controllerId = __instance.GetInstanceID();
            self._dynamicMinigameIds.Add(dynamicGameId);
            self._minigameIdByControllerInstance[controllerId] = dynamicGameId;

            Tamagotchi_MiniGame capturedGame = __instance;
            Transform capturedCamera = __0;
            return self.BeforePlayerInput(
                capturedGame.gameObject,
                "Tamagotchi_MiniGame.StartGame",
                "tamagotchi-start:" + controllerId.ToString() + ":" + dynamicGameId,
                () =>
                {
                    if (capturedGame != null)
                    {
                        capturedGame.StartGame(capturedCamera);
                    }
                },
                true,
                dynamicGameId);
        }

        /// <summary>
        /// The ID is rebuilt from the object's current path and scene rather than read from the
        /// mapping. If the object has moved since starting, the ID differs, no owner is found, and
        /// the stop is allowed.
        /// </summary>
        private static bool TamagotchiMiniGameStopPrefix(Tamagotchi_MiniGame __instance)
        {
            MinigameSync self = _active;
            return self == null || _replayingInputDepth > 0 || __instance == null ||
                self.AllowDynamicMinigameStop(self.CreateDynamicMinigameId("tamagotchi", __instance.transform), "Tamagotchi_MiniGame.StopGame");
        }

        private static void TamagotchiMiniGameStopPostfix(Tamagotchi_MiniGame __instance)
        {
            MinigameSync self = _active;
            if (self != null && __instance != null)
            {
                self.ReleaseDynamicMinigame(self.CreateDynamicMinigameId("tamagotchi", __instance.transform), "Tamagotchi_MiniGame.StopGame");
            }
        }

        /// <summary>
        /// Builds the ID from the object's path on every Update, then skips Update unless the local
        /// player may run it.
        /// </summary>
        private static bool TamagotchiMiniGameUpdatePrefix(Tamagotchi_MiniGame __instance)
        {
            MinigameSync self = _active;
            return self == null || __instance == null || self.CanRunOwnedMinigameUpdate(self.CreateDynamicMinigameId("tamagotchi", __instance.transform));
        }

        /// <summary>
        /// For the local Game Card owner, points each key hint under Game Mechanic or Interface
        /// Game at the local PlayerMove as soon as the hint starts.
        /// </summary>
        private static void InterfaceKeyHintStartPostfix(Interface_KeyHint_Key __instance)
        {
            MinigameSync self = _active;
            if (self == null || __instance == null)
            {
                return;
            }

            string owner;
            if (!self._owners.TryGetValue(GameCardId, out owner) || !string.Equals(owner, self._localPlayerId, StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                string path = LocalPlayerLocator.GetPath(__instance.transform);
                if (!IsSameOrDescendant(path, GameCardPath + "/Game Mechanic") &&
                    !IsSameOrDescendant(path, GameCardPath + "/Interface Game"))
                {
                    return;
                }

                Transform localPlayer = LocalPlayerLocator.FindHardcodedPlayerPath();
                PlayerMove localMove = localPlayer != null ? localPlayer.GetComponent<PlayerMove>() : null;
                // Assigned only when it differs.
                if (localMove != null && __instance.scrpm != localMove)
                {
                    __instance.scrpm = localMove;
                }
            }
            catch (Exception ex)
            {
                TraceWarning("Game Card key-hint startup rebind failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// PointerUp goes through the shared guard.
        /// </summary>
        private static bool ButtonMouseClickPointerUpPrefix(ButtonMouseClick __instance)
        {
            return GuardButtonInput(__instance, "PointerUp", "pointer-up");
        }

        /// <summary>
        /// The event data is kept for replay. objectInteraction is false, so this counts as a start
        /// only on a control path or a Game Card start path.
        /// </summary>
        private static bool ButtonMouseClickPointerDownPrefix(ButtonMouseClick __instance, UnityEngine.EventSystems.PointerEventData eventData)
        {
            MinigameSync self = _active;
            if (self == null || _replayingInputDepth > 0 || __instance == null)
            {
                return true;
            }

            try
            {
                ButtonMouseClick captured = __instance;
                UnityEngine.EventSystems.PointerEventData capturedEvent = eventData;
                return self.BeforePlayerInput(
                    captured.gameObject,
                    "ButtonMouseClick.OnPointerDown",
                    "button:pointer-down:" + captured.GetInstanceID().ToString(),
                    () =>
                    {
                        if (captured != null)
                        {
                            captured.OnPointerDown(capturedEvent);
                        }
                    },
                    false);
            }
            catch (Exception ex)
            {
                TraceWarning("ButtonMouseClick.OnPointerDown guard failed: " + ex.GetType().Name + ": " + ex.Message);
                DiagnosticLog.Warning("MinigameSync: ButtonMouseClick.OnPointerDown guard failed: " + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// keyDown goes through the shared guard.
        /// </summary>
        private static bool ButtonMouseClickKeyDownPrefix(ButtonMouseClick __instance)
        {
            return GuardButtonInput(__instance, "keyDown", "key-down");
        }

        /// <summary>
        /// Shared guard for PointerUp and keyDown. On replay, PointerUp calls PointerUp again;
        /// keyDown invokes eventClick when it is set, otherwise calls keyDown.
        /// </summary>
        private static bool GuardButtonInput(ButtonMouseClick button, string methodName, string actionKey)
        {
            MinigameSync self = _active;
            if (self == null || _replayingInputDepth > 0 || button == null)
            {
                return true;
            }

            try
            {
                ButtonMouseClick captured = button;
                return self.BeforePlayerInput(
                    captured.gameObject,
                    "ButtonMouseClick." + methodName,
                    "button:" + actionKey + ":" + captured.GetInstanceID().ToString(),
                    () =>
                    {
                        if (captured == null)
                        {
                            return;
                        }
                        if (string.Equals(methodName, "PointerUp", StringComparison.Ordinal))
                        {
                            captured.PointerUp();
                        }
                        else if (captured.eventClick != null)
                        {
                            captured.eventClick.Invoke();
                        }
                        else
                        {
                            captured.keyDown();
                        }
                    },
                    false);
            }
            catch (Exception ex)
            {
                TraceWarning("ButtonMouseClick." + methodName + " guard failed: " + ex.GetType().Name + ": " + ex.Message);
                DiagnosticLog.Warning("MinigameSync: ButtonMouseClick." + methodName + " guard failed: " + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Central input gate; true lets the original method run. In order it checks the start
        /// path, session, dispatcher, pending release, owner and completion, then claims. A
        /// client's unowned Aihastion click is queued, a claim is sent and false is returned; when
        /// host state names this client, the queued click runs again with the replay depth set, so
        /// it passes.
        /// </summary>
        private bool BeforePlayerInput(GameObject target, string source, string actionKey, Action replay, bool objectInteraction, string forcedGameId = null)
        {
            if (target == null)
            {
                return true;
            }

            string path = LocalPlayerLocator.GetPath(target.transform);
            string gameId;
            bool isControl;
            bool isFinishSignal;
            // Forced IDs are accepted only for Game Card or a well-formed dynamic ID, and path
            // classification is skipped, so they count as neither control nor finish.
            if (!string.IsNullOrEmpty(forcedGameId) && (IsDynamicMinigameId(forcedGameId) || forcedGameId == GameCardId))
            {
                gameId = forcedGameId;
                isControl = false;
                isFinishSignal = false;
                if (IsDynamicMinigameId(gameId))
                {
                    _dynamicMinigameIds.Add(gameId);
                }
            }
            else if (!TryClassifyPath(path, out gameId, out isControl, out isFinishSignal))
            {
                if (string.Equals(source, "Location4TableCardGame.StartGame", StringComparison.Ordinal))
                {
                    TraceWarning("StartGame() path is outside registered minigame roots: '" + path + "'. No lock was claimed; expected 'World/Quests/Quest 1/Game Card'.");
                }
                return true;
            }

            // Inputs inside a minigame root that are not start inputs pass through unguarded.
            if (!IsStartInputPath(path, gameId, isControl, objectInteraction, source))
            {
                if (string.Equals(source, "Location4TableCardGame.StartGame", StringComparison.Ordinal))
                {
                    TraceWarning("StartGame() classified as '" + gameId + "' but path is not an accepted start path: '" + path + "'.");
                }
                return true;
            }

            SessionController session = SessionController.Active;
            if (session == null)
            {
                return true;
            }

            // With a session but no transport, Game Card is refused because its ownership could
            // not be announced.
            if (gameId == GameCardId && _dispatcher == null)
            {
                TraceWarning("Game Card start blocked: multiplayer session is active but the peer-lock transport is unavailable; refusing to start without broadcasting ownership.");
                ShowBusyMessage(GameCardId, null);
                return false;
            }
            if (_dispatcher == null && gameId != GameCardId)
            {
                TraceWarning("input at '" + path + "' blocked: multiplayer session is active but the host approval channel is unavailable.");
                return false;
            }

            string owner;
            bool ownerExists = _owners.TryGetValue(gameId, out owner) && !string.IsNullOrEmpty(owner);
            // While the local release of a dynamic game awaits the host, new starts are refused so
            // they cannot race the release.
            if (IsDynamicMinigameId(gameId) && _pendingDynamicMinigameReleases.Contains(gameId))
            {
                Trace("input blocked while release is awaiting host confirmation for game='" + gameId + "' source=" + source + ".");
                return false;
            }
            // An existing owner decides the result immediately: allowed for the local owner,
            // blocked with a busy notice for anyone else.
            if (ownerExists)
            {
                if (owner == _localPlayerId)
                {
                    Trace("input allowed: game='" + gameId + "' local player owns lock; source=" + source + " path='" + path + "'.");
                    return true;
                }

                DiagnosticLog.Info("MinigameSync: blocked " + source + " at '" + path + "'; " + DisplayName(gameId) + " is owned by '" + owner + "'.");
                Trace("input blocked: game='" + gameId + "' owner='" + owner + "' contender='" + _localPlayerId + "' source=" + source + " path='" + path + "'.");
                ShowBusyMessage(gameId, owner);
                return false;
            }

            // Only Game Card is ever marked complete, so in practice only its start is refused
            // here.
            if (_completedGames.Contains(gameId))
            {
                Trace("input blocked: game='" + gameId + "' is marked complete; source=" + source + " path='" + path + "'.");
                DiagnosticLog.Info("MinigameSync: blocked " + source + " at '" + path + "'; " + DisplayName(gameId) + " is already complete.");
                return false;
            }

            if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                // Game Card is claimed locally and announced to peers as a lock;
                // it never waits for host approval.
                if (!SetLocalGameCardOwner())
                {
                    string currentOwner;
                    _owners.TryGetValue(GameCardId, out currentOwner);
                    Trace("local Game Card start denied through " + source + " at path='" + path + "'; current owner='" + (currentOwner ?? "none") + "'.");
                    ShowBusyMessage(GameCardId, currentOwner);
                    return false;
                }
                Trace("local Game Card started immediately through " + source + " at path='" + path + "'; broadcasting only the peer lock, with no host approval or gameplay-state replication.");
                return true;
            }

            // The host grants itself directly and broadcasts the new owner with a raised revision.
            if (session.IsHost)
            {
                SetOwnerAndBroadcast(gameId, _localPlayerId);
                Trace("local host claimed game='" + gameId + "' through " + source + " at path='" + path + "'.");
                DiagnosticLog.Info("MinigameSync: player input claim from " + source + " at '" + path + "'; host acquired " + DisplayName(gameId) + ".");
                return true;
            }

            // Queued before the claim is sent, so the replay exists by the time any grant is
            // applied.
            QueuePendingStartAction(gameId, actionKey, replay);
            RequestHostApproval(gameId, source, path, session);
            return false;
        }

        /// <summary>
        /// Builds "dynamic-minigame:" + scope + "|" + scene + "|" + path with backslashes changed
        /// to '/'. For example, scope "controller", scene S and path "World/A/Machine" give
        /// "dynamic-minigame:controller|S|World/A/Machine". Returns null when any part is missing.
        /// </summary>
        private string CreateDynamicMinigameId(string scope, Transform target)
        {
            if (target == null || string.IsNullOrWhiteSpace(scope))
            {
                return null;
            }

            string path = LocalPlayerLocator.GetPath(target);
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            path = path.Replace('\\', '/');
            string sceneName = SceneManager.GetActiveScene().name;
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                return null;
            }

            return DynamicMinigameIdPrefix + scope + "|" + sceneName + "|" + path;
        }

        /// <summary>
        /// IDs that are neither Game Card nor dynamic always run. With no session, Update runs.
        /// With a session and a pending claim or release, it is frozen. Otherwise it runs when the
        /// game is unowned or owned locally.
        /// </summary>
        private bool CanRunOwnedMinigameUpdate(string gameId)
        {
            if (gameId != GameCardId && !IsDynamicMinigameId(gameId))
            {
                return true;
            }

            SessionController session = SessionController.Active;
            if (session == null || _pendingClaims.Contains(gameId) || _pendingDynamicMinigameReleases.Contains(gameId))
            {
                return !(session != null && (_pendingClaims.Contains(gameId) || _pendingDynamicMinigameReleases.Contains(gameId)));
            }

            string owner;
            return !_owners.TryGetValue(gameId, out owner) || string.IsNullOrEmpty(owner) || owner == _localPlayerId;
        }

        /// <summary>
        /// Unmapped instances may always finish. Game Card may finish only when unowned or owned
        /// locally; all other IDs follow the dynamic stop rule.
        /// </summary>
        private bool AllowControllerFinish(int instanceId, string source)
        {
            string gameId;
            if (!_minigameIdByControllerInstance.TryGetValue(instanceId, out gameId))
            {
                return true;
            }

            if (gameId == GameCardId)
            {
                string owner;
                if (!_owners.TryGetValue(GameCardId, out owner) || string.IsNullOrEmpty(owner) || owner == _localPlayerId)
                {
                    return true;
                }
                ShowBusyMessage(GameCardId, owner);
                return false;
            }

            return AllowDynamicMinigameStop(gameId, source);
        }

        /// <summary>
        /// Allowed outside a session, for non-dynamic IDs, when unowned, and for the local owner; a
        /// remote owner's minigame cannot be stopped here.
        /// </summary>
        private bool AllowDynamicMinigameStop(string gameId, string source)
        {
            if (SessionController.Active == null || !IsDynamicMinigameId(gameId))
            {
                return true;
            }

            string owner;
            if (!_owners.TryGetValue(gameId, out owner) || string.IsNullOrEmpty(owner))
            {
                return true;
            }

            if (owner == _localPlayerId)
            {
                return true;
            }

            Trace("blocked non-owner " + source + " for minigame='" + gameId + "' currentOwner='" + owner + "'.");
            ShowBusyMessage(gameId, owner);
            return false;
        }

        /// <summary>
        /// Looks up the game through the instance mapping; an unmapped instance is ignored.
        /// </summary>
        private void ReleaseControllerMinigame(int instanceId, string source)
        {
            string gameId;
            if (!_minigameIdByControllerInstance.TryGetValue(instanceId, out gameId))
            {
                return;
            }

            ReleaseDynamicMinigame(gameId, source);
        }

        /// <summary>
        /// Releases only a dynamic game owned by the local player. Adding to the pending set first
        /// makes a second stop a no-op. The host releases at once; a client sends "release" and
        /// waits for the host's empty state.
        /// </summary>
        private void ReleaseDynamicMinigame(string gameId, string source)
        {
            if (!IsDynamicMinigameId(gameId))
            {
                return;
            }

            SessionController session = SessionController.Active;
            if (session == null)
            {
                return;
            }

            string owner;
            if (!_owners.TryGetValue(gameId, out owner) || owner != _localPlayerId)
            {
                return;
            }

            if (!_pendingDynamicMinigameReleases.Add(gameId))
            {
                return;
            }

            Trace(source + " released minigame='" + gameId + "' locally; notifying host.");
            if (session.IsHost)
            {
                ReleaseDynamicMinigameOnHost(gameId, _localPlayerId);
            }
            else
            {
                SendSignal(new MinigameSignal
                {
                    kind = "release",
                    senderId = _localPlayerId,
                    ownerId = _localPlayerId,
                    sceneName = SceneManager.GetActiveScene().name,
                    gameId = gameId,
                });
            }
        }

        /// <summary>
        /// The release is honoured only when the sender is the recorded owner. The owner and all
        /// pending work are cleared, and an empty state is broadcast with a raised revision;
        /// clients use that state to clear their own pending release.
        /// </summary>
        private void ReleaseDynamicMinigameOnHost(string gameId, string senderId)
        {
            string owner;
            if (!_owners.TryGetValue(gameId, out owner) || string.IsNullOrEmpty(owner) || !string.Equals(owner, senderId, StringComparison.Ordinal))
            {
                Trace("ignored release for minigame='" + gameId + "' sender='" + senderId + "' currentOwner='" + (owner ?? "none") + "'.");
                return;
            }

            _dynamicMinigameIds.Add(gameId);
            _owners[gameId] = string.Empty;
            _pendingDynamicMinigameReleases.Remove(gameId);
            _pendingClaims.Remove(gameId);
            _nextClaimRetry.Remove(gameId);
            _claimStartedAt.Remove(gameId);
            ClearPendingControls(gameId);
            ClearPendingStartActions(gameId);
            ClearDynamicMinigameControllerMappings(gameId);
            BroadcastState(gameId, string.Empty, false, true);
            DiagnosticLog.Info("MinigameSync: released minigame '" + DisplayName(gameId) + "' after owner '" + senderId + "' exited.");
        }

        /// <summary>
        /// Matching keys are collected first, because removing entries from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private void ClearDynamicMinigameControllerMappings(string gameId)
        {
            if (string.IsNullOrEmpty(gameId))
            {
                return;
            }

            List<int> keys = null;
            foreach (KeyValuePair<int, string> pair in _minigameIdByControllerInstance)
            {
                if (string.Equals(pair.Value, gameId, StringComparison.Ordinal))
                {
                    if (keys == null)
                    {
                        keys = new List<int>();
                    }
                    keys.Add(pair.Key);
                }
            }

            if (keys == null)
            {
                return;
            }

            for (int i = 0; i < keys.Count; i++)
            {
                _minigameIdByControllerInstance.Remove(keys[i]);
            }
        }

        /// <summary>
        /// Maps the MinigamesController returned by FindObjectOfType to the game, so its Update
        /// prefix is gated. Only Game Card and "controller"-scoped dynamic IDs are bound.
        /// </summary>
        private void BindMinigamesControllerUpdate(string gameId)
        {
            if (!IsControllerMinigameId(gameId))
            {
                return;
            }

            try
            {
                MinigamesController controller = UnityEngine.Object.FindObjectOfType<MinigamesController>();
                if (controller != null)
                {
                    _minigameIdByControllerInstance[controller.GetInstanceID()] = gameId;
                }
            }
            catch (Exception ex)
            {
                TraceWarning("could not bind MinigamesController.Update to owner lock '" + gameId + "': " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Reacts only to activations made by the game, not to deactivations or this class's own
        /// toggles.
        /// </summary>
        private static void SetActivePostfix(GameObject __instance, bool value)
        {
            MinigameSync self = _active;
            if (self == null || _applyingSignalDepth > 0 || !value || __instance == null)
            {
                return;
            }

            try
            {
                self.AfterSetActive(__instance);
            }
            catch (Exception ex)
            {
                TraceWarning("SetActive postfix failed: " + ex.GetType().Name + ": " + ex.Message);
                DiagnosticLog.Warning("MinigameSync: SetActive postfix failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether a minigame object may become active. Finish objects go to
        /// HandleFinishActivation. Controls are allowed only for the local owner; otherwise they
        /// are forced inactive, and for non-Game-Card games queued until the local player gets the
        /// lock.
        /// </summary>
        private bool BeforeSetActive(GameObject go, bool value)
        {
            // Only activation of control and finish objects is vetoed; deactivation
            // always proceeds.
            if (!value)
            {
                return true;
            }

            string path = LocalPlayerLocator.GetPath(go.transform);
            string gameId;
            bool isControl;
            bool isFinishSignal;
            if (!TryClassifyPath(path, out gameId, out isControl, out isFinishSignal))
            {
                return true;
            }

            SessionController session = SessionController.Active;
            if (session == null)
            {
                return true;
            }

            if (_dispatcher == null)
            {
                // Without a transport, only the local Game Card owner may show its
                // controls; other controls and finish objects stay inactive.
                if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
                {
                    // Without a transport, the local owner can still complete Game Card through
                    // CompleteLocalGameCard.
                    if (isFinishSignal)
                    {
                        return CompleteLocalGameCard();
                    }
                    if (isControl)
                    {
                        string localOwner;
                        return _owners.TryGetValue(GameCardId, out localOwner) &&
                            localOwner == _localPlayerId;
                    }
                }
                // Non-control, non-finish objects are allowed; controls and finish objects of
                // other games stay hidden.
                return !(isControl || isFinishSignal);
            }

            if (isFinishSignal)
            {
                return HandleFinishActivation(gameId, go, session);
            }

            if (!isControl)
            {
                return true;
            }

            string owner;
            bool ownerExists = _owners.TryGetValue(gameId, out owner) && !string.IsNullOrEmpty(owner);
            // If the object is already active, it is turned off as well as being vetoed, so a
            // remote owner's control cannot stay visible.
            if (ownerExists)
            {
                if (owner == _localPlayerId)
                {
                    return true;
                }

                TraceControlOnce("owned:" + owner, path, "blocked control reactivation for game='" + gameId + "' owner='" + owner + "' path='" + path + "'.");
                if (go.activeSelf)
                {
                    SetActiveFromSignal(go, false);
                }
                return false;
            }

            // Controls of a completed game stay hidden.
            if (_completedGames.Contains(gameId))
            {
                return false;
            }

            // Non-Game-Card controls are queued so they come back when the grant arrives. Game
            // Card controls are not queued, because EnsureGameCardOwnerControls restores them by
            // path.
            if (!session.IsHost && _pendingClaims.Contains(gameId))
            {
                if (!string.Equals(gameId, GameCardId, StringComparison.Ordinal))
                {
                    QueuePendingControl(gameId, go);
                }
                if (go.activeSelf)
                {
                    SetActiveFromSignal(go, false);
                }
                TraceControlOnce("pending-owner", path, "held local control while waiting for host approval; game='" + gameId + "' path='" + path + "'.");
                return false;
            }

            // An unowned control is held until someone's input claims the game.
            if (!string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                QueuePendingControl(gameId, go);
            }
            if (go.activeSelf)
            {
                SetActiveFromSignal(go, false);
            }
            TraceControlOnce("unowned", path, "held unowned control activation for game='" + gameId + "' at path='" + path + "'; waiting for player input.");
            return false;
        }

        /// <summary>
        /// Falls back to the session's local ID when the transport ID is empty and keeps it for
        /// later messages. A mismatch between the two is only logged, and the transport ID is used.
        /// A claim already pending is not sent again here.
        /// </summary>
        private void RequestHostApproval(string gameId, string source, string path, SessionController session)
        {
            string localPlayerId = _localPlayerId;
            if (string.IsNullOrWhiteSpace(localPlayerId) && session != null)
            {
                localPlayerId = session.LocalPlayerId;
            }
            if (string.IsNullOrWhiteSpace(localPlayerId))
            {
                TraceWarning("cannot claim game='" + gameId + "' from " + source + "; local player ID is empty.");
                return;
            }

            if (string.IsNullOrWhiteSpace(_localPlayerId))
            {
                _localPlayerId = localPlayerId;
            }
            if (session != null && !string.IsNullOrWhiteSpace(session.LocalPlayerId) &&
                !string.Equals(session.LocalPlayerId, localPlayerId, StringComparison.Ordinal))
            {
                TraceWarning("minigame claimant ID mismatch: transport localId='" + localPlayerId +
                    "' session localId='" + session.LocalPlayerId + "'; using transport identity for the host claim.");
            }

            if (!_pendingClaims.Add(gameId))
            {
                Trace("host approval already pending game='" + gameId + "' source='" + source + "' path='" + path + "'.");
                return;
            }

            // The start time is set before SendClaim, so SendClaim's own "only if absent" check
            // leaves it alone.
            _claimStartedAt[gameId] = UnityEngine.Time.unscaledTime;
            Trace("requested host approval before starting game='" + gameId + "' playerId='" + localPlayerId +
                "' source='" + source + "' path='" + path + "'. Local game remains blocked.");
            SendClaim(gameId);
        }

        /// <summary>
        /// After a Game Card control becomes active under the local owner, the HUD and key-hint
        /// bindings are checked again. Activation of DialogueStopGame after completion also brings
        /// up Quest 2.
        /// </summary>
        private void AfterSetActive(GameObject go)
        {
            string path = LocalPlayerLocator.GetPath(go.transform);
            string gameId;
            bool isControl;
            bool isFinishSignal;
            if (!TryClassifyPath(path, out gameId, out isControl, out isFinishSignal))
            {
                return;
            }

            if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                string owner;
                if (_owners.TryGetValue(GameCardId, out owner) &&
                    string.Equals(owner, _localPlayerId, StringComparison.Ordinal) &&
                    isControl)
                {
                    EnsureGameCardOwnerControls();
                }
            }

            if (!isFinishSignal || !string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                return;
            }

            // Once Game Card is complete, its dialogue-complete object leads to Quest 2.
            if (_completedGames.Contains(GameCardId))
            {
                ActivateQuestTwo();
            }
        }

        /// <summary>
        /// Game Card finish activations go to CompleteLocalGameCard. For other games only the owner
        /// proceeds: the host completes and allows the activation, while a client sends one
        /// "finish" and vetoes it until the host's completed state activates the object.
        /// </summary>
        private bool HandleFinishActivation(string gameId, GameObject go, SessionController session)
        {
            if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                return CompleteLocalGameCard();
            }

            string owner;
            if (!_owners.TryGetValue(gameId, out owner) || string.IsNullOrEmpty(owner) || owner != _localPlayerId)
            {
                return false;
            }

            if (session.IsHost)
            {
                CompleteOnHost(gameId, _localPlayerId, go);
                return true;
            }

            if (_pendingFinishes.Add(gameId))
            {
                SendSignal(new MinigameSignal
                {
                    kind = "finish",
                    senderId = _localPlayerId,
                    sceneName = SceneManager.GetActiveScene().name,
                    gameId = gameId,
                    ownerId = _localPlayerId,
                });
            }
            return false;
        }

        /// <summary>
        /// Receives every custom message. It filters, deserializes and validates the signal,
        /// requires a matching scene, drops its own echoes, handles Game Card peer kinds for any
        /// sender, then routes the rest by host or client role. Exceptions are logged, never thrown
        /// into the dispatcher.
        /// </summary>
        private void OnCustomMessage(string eventName, string json)
        {
            if (!string.Equals(eventName, SignalEvent, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            try
            {
                MinigameSignal signal = JsonSerializer.Deserialize<MinigameSignal>(json, JsonOptions);
                if (signal == null)
                {
                    TraceWarning("received an empty/unreadable minigame signal.");
                    return;
                }

                string activeScene = SceneManager.GetActiveScene().name;
                // An unknown game ID is rejected here, including a dynamic ID longer than 1024
                // characters.
                if (string.IsNullOrWhiteSpace(signal.kind) || string.IsNullOrWhiteSpace(signal.senderId) || !IsSupportedGame(signal.gameId))
                {
                    TraceWarning("rejected malformed/unsupported signal: kind='" + signal.kind + "' sender='" + signal.senderId + "' game='" + signal.gameId + "' scene='" + signal.sceneName + "'.");
                    return;
                }
                // A signal sent from another scene is dropped, so a lock from an earlier level
                // cannot apply to the current one.
                if (!string.Equals(signal.sceneName, activeScene, StringComparison.Ordinal))
                {
                    TraceWarning("ignored stale/cross-scene signal: kind='" + signal.kind + "' sender='" + signal.senderId + "' game='" + signal.gameId + "' messageScene='" + signal.sceneName + "' activeScene='" + activeScene + "'.");
                    return;
                }

                if (string.Equals(signal.senderId, _localPlayerId, StringComparison.Ordinal))
                {
                    // The local player's own signals have already been applied locally.
                    return;
                }

                // Received dynamic IDs are registered so Tick and OnRemotePlayerLeft track them.
                if (IsDynamicMinigameId(signal.gameId))
                {
                    _dynamicMinigameIds.Add(signal.gameId);
                }

                SessionController session = SessionController.Active;
                if (session == null)
                {
                    TraceWarning("received " + signal.kind + " from '" + signal.senderId + "' for '" + signal.gameId + "' but no active session exists.");
                    return;
                }

                // Game Card ownership and completion are peer-to-peer and accepted from any
                // participant. The listed gameplay kinds are dropped here, so for Game Card they
                // never reach the host and client branches below.
                if (string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal))
                {
                    if (string.Equals(signal.kind, "card-owner", StringComparison.Ordinal))
                    {
                        ApplyPeerGameCardOwner(signal, session);
                        return;
                    }
                    if (string.Equals(signal.kind, "card-finish", StringComparison.Ordinal))
                    {
                        ApplyPeerGameCardFinish(signal, session);
                        return;
                    }
                    if (string.Equals(signal.kind, "card-state", StringComparison.Ordinal) ||
                        string.Equals(signal.kind, "card-mita-state", StringComparison.Ordinal) ||
                        string.Equals(signal.kind, "card-request", StringComparison.Ordinal) ||
                        string.Equals(signal.kind, "card-snapshot", StringComparison.Ordinal) ||
                        string.Equals(signal.kind, "started", StringComparison.Ordinal))
                    {
                        Trace("ignored legacy Game Card gameplay-state signal kind='" + signal.kind + "' from '" + signal.senderId + "'; Game Card simulation is local-only.");
                        return;
                    }
                }

                // High-rate card and Mita streams are kept out of the trace log.
                if (!string.Equals(signal.kind, "card-snapshot", StringComparison.Ordinal) &&
                    !string.Equals(signal.kind, "card-state", StringComparison.Ordinal) &&
                    !string.Equals(signal.kind, "card-mita-state", StringComparison.Ordinal))
                {
                    Trace("rx kind='" + signal.kind + "' game='" + signal.gameId + "' sender='" + signal.senderId + "' recipient='" + signal.recipientId + "' owner='" + signal.ownerId + "' revision=" + signal.revision.ToString() + " completed=" + signal.completed.ToString() + " scene='" + signal.sceneName + "' role=" + (session.IsHost ? "host" : "client") + ".");
                }

                // The host handles requests: claims, releases of dynamic games, and finishes.
                if (session.IsHost)
                {
                    if (string.Equals(signal.kind, "claim", StringComparison.Ordinal))
                    {
                        HandleClaimRequest(signal, session);
                    }
                    else if (string.Equals(signal.kind, "release", StringComparison.Ordinal) && IsDynamicMinigameId(signal.gameId))
                    {
                        HandleDynamicMinigameReleaseRequest(signal, session);
                    }
                    else if (string.Equals(signal.kind, "finish", StringComparison.Ordinal))
                    {
                        HandleFinishRequest(signal, session);
                    }
                    else if (string.Equals(signal.kind, "started", StringComparison.Ordinal) && string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal))
                    {
                        HandleCardGameStarted(signal, session);
                    }
                    else if (string.Equals(signal.kind, "card-snapshot", StringComparison.Ordinal) && string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal))
                    {
                        HandleCardGameSnapshot(signal, session);
                    }
                    else
                    {
                        TraceWarning("host ignored unexpected signal kind='" + signal.kind + "' from '" + signal.senderId + "'.");
                    }
                }
                else
                {
                    // Clients act only on signals from a player flagged as host in the session,
                    // and only on "state" and "denied".
                    if (string.Equals(signal.kind, "claim", StringComparison.Ordinal))
                    {
                        Trace("client ignored peer claim; only host owner state can approve game='" + signal.gameId + "' sender='" + signal.senderId + "'.");
                        return;
                    }

                    if (!IsSessionHost(session, signal.senderId))
                    {
                        TraceWarning("client rejected non-host signal kind='" + signal.kind + "' from '" + signal.senderId + "' for game='" + signal.gameId + "'.");
                        return;
                    }

                    if (string.Equals(signal.kind, "state", StringComparison.Ordinal))
                    {
                        ApplyAuthoritativeState(signal);
                    }
                    else if (string.Equals(signal.kind, "denied", StringComparison.Ordinal))
                    {
                        ApplyDenial(signal);
                    }
                    else
                    {
                        TraceWarning("client ignored unexpected host signal kind='" + signal.kind + "' for game='" + signal.gameId + "'.");
                    }
                }
            }
            catch (Exception ex)
            {
                TraceWarning("signal receive failed: " + ex.GetType().Name + ": " + ex.Message);
                DiagnosticLog.Warning("MinigameSync: signal receive failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Known participants only. A completed game is denied. An unowned game is granted, with a
        /// raised revision. A repeat from the owner is re-broadcast without a raise. Any other
        /// claimant gets the current state plus a denial; for example, with "A" owning at revision
        /// 3, a claim from "B" sends state(A, 3) and a denial to "B".
        /// </summary>
        private void HandleClaimRequest(MinigameSignal request, SessionController session)
        {
            if (IsDynamicMinigameId(request.gameId))
            {
                // The ID is registered so the host's Tick and player-left handling track it.
                _dynamicMinigameIds.Add(request.gameId);
            }

            // Only players known to the session may take a lock.
            if (!IsKnownParticipant(session, request.senderId))
            {
                TraceWarning("host rejected claim from unknown participant='" + request.senderId + "' game='" + request.gameId + "'.");
                DiagnosticLog.Warning("MinigameSync: rejected " + DisplayName(request.gameId) + " claim from unknown session participant '" + request.senderId + "'.");
                SendDenied(request.gameId, request.senderId);
                return;
            }

            if (_completedGames.Contains(request.gameId))
            {
                Trace("host denied claim game='" + request.gameId + "' requester='" + request.senderId + "' reason=completed.");
                DiagnosticLog.Info("MinigameSync: rejected " + DisplayName(request.gameId) + " claim from '" + request.senderId + "' because it is complete.");
                SendDenied(request.gameId, request.senderId);
                return;
            }

            string owner;
            if (!_owners.TryGetValue(request.gameId, out owner) || string.IsNullOrEmpty(owner))
            {
                Trace("host granting claim game='" + request.gameId + "' to requester='" + request.senderId + "' (previous owner empty).");
                SetOwnerAndBroadcast(request.gameId, request.senderId);
                DiagnosticLog.Info("MinigameSync: granted " + DisplayName(request.gameId) + " to player '" + request.senderId + "'.");
            }
            else if (owner == request.senderId)
            {
                // Re-broadcast idempotently; otherwise one lost message can permanently
                // strand the legitimate owner's retry loop.
                Trace("host reaffirming claim game='" + request.gameId + "' owner='" + owner + "' (duplicate request).");
                BroadcastState(request.gameId, owner, false, false);
            }
            else
            {
                Trace("host denying claim game='" + request.gameId + "' requester='" + request.senderId + "' currentOwner='" + owner + "'.");
                DiagnosticLog.Info("MinigameSync: denied " + DisplayName(request.gameId) + " claim from '" + request.senderId + "'; owner is '" + owner + "'.");
                BroadcastState(request.gameId, owner, false, false);
                SendDenied(request.gameId, request.senderId);
            }
        }

        /// <summary>
        /// Only a known participant who is the recorded owner of a dynamic game may release it;
        /// anyone else is denied.
        /// </summary>
        private void HandleDynamicMinigameReleaseRequest(MinigameSignal request, SessionController session)
        {
            if (!IsDynamicMinigameId(request.gameId) || !IsKnownParticipant(session, request.senderId))
            {
                TraceWarning("host rejected malformed/unrecognized minigame release from '" + request.senderId + "'.");
                return;
            }

            string owner;
            if (!_owners.TryGetValue(request.gameId, out owner) || !string.Equals(owner, request.senderId, StringComparison.Ordinal))
            {
                Trace("host rejected release game='" + request.gameId + "' sender='" + request.senderId + "' currentOwner='" + (owner ?? "none") + "'.");
                SendDenied(request.gameId, request.senderId);
                return;
            }

            Trace("host accepted release game='" + request.gameId + "' from owner='" + request.senderId + "'.");
            ReleaseDynamicMinigameOnHost(request.gameId, request.senderId);
        }

        /// <summary>
        /// Only the current owner's finish is completed; any other sender receives a denial.
        /// </summary>
        private void HandleFinishRequest(MinigameSignal request, SessionController session)
        {
            if (!IsKnownParticipant(session, request.senderId))
            {
                TraceWarning("host rejected finish request from unknown participant='" + request.senderId + "' game='" + request.gameId + "'.");
                return;
            }

            string owner;
            if (!_owners.TryGetValue(request.gameId, out owner) || string.IsNullOrEmpty(owner) || owner != request.senderId)
            {
                Trace("host rejected finish request game='" + request.gameId + "' requester='" + request.senderId + "' currentOwner='" + (owner ?? "none") + "'.");
                SendDenied(request.gameId, request.senderId);
                return;
            }

            Trace("host accepted finish request game='" + request.gameId + "' from='" + request.senderId + "'.");
            CompleteOnHost(request.gameId, request.senderId, null);
        }

        /// <summary>
        /// Applies host state in revision order. With revision 5 and owner "A" stored: revision 4
        /// is dropped; 5 with owner "B" is dropped as conflicting; 5 with "A" and not completed is
        /// a duplicate; 6 is applied. It then updates owner, counters, card board and completion,
        /// and replays or suppresses local input.
        /// </summary>
        private void ApplyAuthoritativeState(MinigameSignal signal)
        {
            // Only an empty, not-completed Game Card state is checked here.
            if (string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal) &&
                !signal.completed &&
                string.IsNullOrEmpty(signal.ownerId))
            {
                string knownOwner;
                if (_owners.TryGetValue(GameCardId, out knownOwner) && !string.IsNullOrEmpty(knownOwner))
                {
                    // An empty host baseline must not free a Game Card that a peer
                    // already owns and let another player start a second game.
                    Trace("ignored stale empty host baseline for Game Card; peer owner='" + knownOwner + "'.");
                    return;
                }
            }

            int currentRevision;
            bool hasRevision = _revisions.TryGetValue(signal.gameId, out currentRevision);
            if (IsDynamicMinigameId(signal.gameId))
            {
                _dynamicMinigameIds.Add(signal.gameId);
            }
            // An older revision is dropped whatever it says.
            if (hasRevision && signal.revision < currentRevision)
            {
                TraceWarning("ignored older state game='" + signal.gameId + "' revision=" + signal.revision.ToString() + " current=" + currentRevision.ToString() + ".");
                return;
            }

            string currentOwner;
            bool hadOwner = _owners.TryGetValue(signal.gameId, out currentOwner);
            // Computed before the overwrite. A missing entry counts as a change, so a first state
            // always resets the Game Card counters.
            bool ownerChanged = !hadOwner ||
                !string.Equals(currentOwner ?? string.Empty, signal.ownerId ?? string.Empty, StringComparison.Ordinal);
            if (hasRevision && signal.revision == currentRevision)
            {
                if (hadOwner && !string.Equals(currentOwner ?? string.Empty, signal.ownerId ?? string.Empty, StringComparison.Ordinal))
                {
                    TraceWarning("ignored conflicting same-revision state game='" + signal.gameId + "' revision=" + signal.revision.ToString() + " currentOwner='" + (currentOwner ?? string.Empty) + "' incomingOwner='" + (signal.ownerId ?? string.Empty) + "'.");
                    return;
                }

                // A broadcast and its catch-up state may share the same revision. If the
                // owner is identical, this is a benign duplicate.
                if (hadOwner && string.Equals(currentOwner ?? string.Empty, signal.ownerId ?? string.Empty, StringComparison.Ordinal) &&
                    !signal.completed)
                {
                    return;
                }

                if (hadOwner && string.Equals(currentOwner ?? string.Empty, signal.ownerId ?? string.Empty, StringComparison.Ordinal) &&
                    signal.completed && _completedGames.Contains(signal.gameId))
                {
                    return;
                }
            }

            // From here on, the host's owner and revision replace local values.
            _revisions[signal.gameId] = signal.revision;
            _owners[signal.gameId] = signal.ownerId ?? string.Empty;
            if (IsControllerMinigameId(signal.gameId) && !string.IsNullOrEmpty(signal.ownerId))
            {
                BindMinigamesControllerUpdate(signal.gameId);
            }
            // Any host-authoritative empty state clears a pending release of a
            // dynamic minigame, even if the release confirmation itself was lost.
            if (IsDynamicMinigameId(signal.gameId) && ownerChanged && hadOwner && !string.IsNullOrEmpty(currentOwner) && string.IsNullOrEmpty(signal.ownerId))
            {
                _pendingDynamicMinigameReleases.Remove(signal.gameId);
                ClearDynamicMinigameControllerMappings(signal.gameId);
            }
            // Accepted-sequence counters restart for the new owner. The outgoing counters restart
            // only if the new owner is the local player.
            if (string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal) && ownerChanged)
            {
                _lastAcceptedCardStateSequence = 0;
                _lastAcceptedCardMitaSequence = 0;
                if (string.Equals(signal.ownerId, _localPlayerId, StringComparison.Ordinal))
                {
                    _cardStateSequence = 0;
                    _cardMitaStateSequence = 0;
                }
                _cardGameStartNoticeSent = false;
                _latestCardState = null;
            }
            // A board attached to the state is applied, and the accepted sequence moves up to its
            // number.
            if (string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal) && signal.cardState != null)
            {
                _latestCardState = signal.cardState;
                _lastAcceptedCardStateSequence = Math.Max(_lastAcceptedCardStateSequence, signal.cardState.sequence);
                ApplyCardGameState(FindCardGame(), signal.cardState);
            }
            if (signal.completed && string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal))
            {
                _completedGames.Add(signal.gameId);
            }
            if (signal.completed && string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal) && signal.cardState != null)
            {
                ApplyCardGameState(FindCardGame(), signal.cardState);
            }
            // Completion removes every pending claim, finish, control and start action for the
            // game.
            if (signal.completed)
            {
                _claimAttempts.Remove(signal.gameId);
                _pendingClaims.Remove(signal.gameId);
                _nextClaimRetry.Remove(signal.gameId);
                _claimStartedAt.Remove(signal.gameId);
                _pendingFinishes.Remove(signal.gameId);
                ClearPendingControls(signal.gameId);
                ClearPendingStartActions(signal.gameId);
            }

            string owner = signal.ownerId ?? string.Empty;
            // When the grant names the local player, pending work is resolved and the blocked
            // input runs. Game Card controls are discarded rather than replayed, and the
            // simulation is re-enabled instead.
            if (string.Equals(owner, _localPlayerId, StringComparison.Ordinal))
            {
                _claimAttempts.Remove(signal.gameId);
                _pendingClaims.Remove(signal.gameId);
                _nextClaimRetry.Remove(signal.gameId);
                _claimStartedAt.Remove(signal.gameId);
                _pendingFinishes.Remove(signal.gameId);
                if (string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal))
                {
                    ClearPendingControls(signal.gameId);
                    RestoreLocalGameCardSimulation();
                }
                else
                {
                    ReplayPendingControls(signal.gameId);
                }
                ReplayPendingStartActions(signal.gameId);
            }
            else if (!string.IsNullOrEmpty(owner))
            {
                // A remote owner cancels this client's pending claim and queued input, and hides
                // the game's controls.
                _pendingClaims.Remove(signal.gameId);
                _nextClaimRetry.Remove(signal.gameId);
                _claimStartedAt.Remove(signal.gameId);
                ClearPendingControls(signal.gameId);
                ClearPendingStartActions(signal.gameId);
                SuppressControls(signal.gameId);
            }
            else if (_pendingClaims.Contains(signal.gameId))
            {
                // An empty state while a claim is pending re-sends the claim in case
                // it was lost.
                SendClaim(signal.gameId);
            }

            // Completion objects are activated after ownership is settled.
            if (signal.completed)
            {
                ApplyCompletion(signal.gameId);
            }

            Trace("applied state game='" + signal.gameId + "' owner='" + (string.IsNullOrEmpty(owner) ? "none" : owner) + "' revision=" + signal.revision.ToString() + " completed=" + signal.completed.ToString() + " local='" + _localPlayerId + "'.");
            DiagnosticLog.Info("MinigameSync: " + DisplayName(signal.gameId) + " owner is '" + (string.IsNullOrEmpty(owner) ? "none" : owner) + "' (revision " + signal.revision.ToString() + ").");
        }

        /// <summary>
        /// Applies a denial addressed to this player. It takes the host's owner if the revision is
        /// not older, drops pending work, hides the game's controls, and shows a busy notice naming
        /// the owner, or a generic one when the game has no owner and is not complete.
        /// </summary>
        private void ApplyDenial(MinigameSignal signal)
        {
            if (!string.Equals(signal.recipientId, _localPlayerId, StringComparison.Ordinal))
            {
                Trace("ignored denial for another player recipient='" + signal.recipientId + "' local='" + _localPlayerId + "' game='" + signal.gameId + "'.");
                return;
            }

            if (IsDynamicMinigameId(signal.gameId))
            {
                _pendingDynamicMinigameReleases.Remove(signal.gameId);
            }
            Trace("applying claim denial game='" + signal.gameId + "' owner='" + signal.ownerId + "' revision=" + signal.revision.ToString() + " completed=" + signal.completed.ToString() + ".");
            _claimAttempts.Remove(signal.gameId);
            int currentRevision;
            // For example, with revision 4 stored, a denial at 4 or higher overwrites the owner,
            // while one at 3 leaves it.
            if (!_revisions.TryGetValue(signal.gameId, out currentRevision) || signal.revision >= currentRevision)
            {
                _revisions[signal.gameId] = signal.revision;
                _owners[signal.gameId] = signal.ownerId ?? string.Empty;
            }
            _pendingClaims.Remove(signal.gameId);
            _nextClaimRetry.Remove(signal.gameId);
            _claimStartedAt.Remove(signal.gameId);
            _pendingFinishes.Remove(signal.gameId);
            ClearPendingStartActions(signal.gameId);
            // Only Game Card is marked complete, matching every other completion path.
            if (signal.completed && string.Equals(signal.gameId, GameCardId, StringComparison.Ordinal))
            {
                _completedGames.Add(signal.gameId);
            }
            string owner;
            _owners.TryGetValue(signal.gameId, out owner);
            if (!string.IsNullOrEmpty(owner) && owner != _localPlayerId)
            {
                ClearPendingControls(signal.gameId);
                SuppressControls(signal.gameId);
            }
            else
            {
                ClearPendingControls(signal.gameId);
                SuppressControls(signal.gameId);
            }

            if (!string.IsNullOrEmpty(owner) && owner != _localPlayerId)
            {
                ShowBusyMessage(signal.gameId, owner);
            }
            else
            {
                if (!signal.completed)
                {
                    ShowBusyMessage(signal.gameId, null);
                }
            }
        }

        /// <summary>
        /// Host-side completion. A late Game Card finish after completion only reapplies the
        /// completion objects. Otherwise the sender must be the owner, or it is denied; the lock is
        /// cleared, Game Card is marked complete, and a completed state carrying the last board
        /// goes out with a raised revision.
        /// </summary>
        private void CompleteOnHost(string gameId, string senderId, GameObject localSignalObject)
        {
            if (_completedGames.Contains(gameId) && string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                // A late finish after completion must not reset the owner; only the
                // redundant local completion is applied.
                if (localSignalObject == null)
                {
                    ApplyCompletion(gameId);
                }
                return;
            }

            string owner;
            // Stale or foreign finish requests get a denial, which also tells the sender the
            // current owner.
            if (!_owners.TryGetValue(gameId, out owner) || string.IsNullOrEmpty(owner) || owner != senderId)
            {
                SendDenied(gameId, senderId);
                return;
            }

            // Owner cleared before broadcasting, so BroadcastState and the stored owner agree on
            // "none".
            _owners[gameId] = string.Empty;
            _pendingClaims.Remove(gameId);
            _claimStartedAt.Remove(gameId);
            _pendingFinishes.Remove(gameId);
            ClearPendingControls(gameId);
            ClearPendingStartActions(gameId);
            if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                _completedGames.Add(gameId);
            }
            // The completed flag makes clients clear pending work and run ApplyCompletion
            // themselves.
            BroadcastState(gameId, string.Empty, true, true);
            DiagnosticLog.Info("MinigameSync: " + DisplayName(gameId) + " completed by '" + senderId + "'.");

            // A local finish object is already being activated; otherwise the host
            // applies the completion for its own copy.
            if (localSignalObject == null)
            {
                ApplyCompletion(gameId);
            }
        }

        /// <summary>
        /// Activates the completion object found by name under Quest 1 through SetActiveFromSignal,
        /// so the SetActive prefix does not veto it. For Game Card this is DialogueStopGame,
        /// followed by Quest 2; otherwise AnimationPlayerStop.
        /// </summary>
        private void ApplyCompletion(string gameId)
        {
            string doneName = string.Equals(gameId, GameCardId, StringComparison.Ordinal)
                ? "DialogueStopGame"
                : "AnimationPlayerStop";

            GameObject questOne = FindPath(QuestOnePath);
            GameObject done = FindDescendantByName(questOne, doneName);
            if (done != null && !done.activeSelf)
            {
                SetActiveFromSignal(done, true);
            }

            if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                ActivateQuestTwo();
            }
        }

        /// <summary>
        /// A missing Quest 2 is logged, and the synchronized DialogueStopGame stays as it is.
        /// </summary>
        private void ActivateQuestTwo()
        {
            GameObject nextQuest = FindPath("World/Quests/Quest 2");
            if (nextQuest == null)
            {
                TraceWarning("Game Card completion could not activate Quest 2: path not found.");
                DiagnosticLog.Warning("MinigameSync: Game Card completed, but 'World/Quests/Quest 2' was not found; keeping the synchronized DialogueStopGame signal active.");
                return;
            }

            if (!nextQuest.activeSelf)
            {
                SetActiveFromSignal(nextQuest, true);
                DiagnosticLog.Info("MinigameSync: activated Quest 2 on this player after Game Card completion.");
            }
        }

        /// <summary>
        /// Host-side grant or change. It resets Game Card counters on a real owner change, clears
        /// pending claim timers, broadcasts with a raised revision and binds the controller. Then,
        /// for a local owner, held controls return; for a remote owner, the controls are hidden.
        /// </summary>
        private void SetOwnerAndBroadcast(string gameId, string ownerId)
        {
            string currentOwner;
            bool ownerChanged = !_owners.TryGetValue(gameId, out currentOwner) ||
                !string.Equals(currentOwner ?? string.Empty, ownerId ?? string.Empty, StringComparison.Ordinal);
            _owners[gameId] = ownerId ?? string.Empty;
            if (string.Equals(gameId, GameCardId, StringComparison.Ordinal) && ownerChanged)
            {
                _cardStateSequence = 0;
                _lastAcceptedCardStateSequence = 0;
                _cardMitaStateSequence = 0;
                _lastAcceptedCardMitaSequence = 0;
                _cardGameStartNoticeSent = false;
                _latestCardState = null;
            }
            _pendingClaims.Remove(gameId);
            _nextClaimRetry.Remove(gameId);
            _claimStartedAt.Remove(gameId);
            BroadcastState(gameId, ownerId, false, true);
            if (IsControllerMinigameId(gameId) && !string.IsNullOrEmpty(ownerId))
            {
                BindMinigamesControllerUpdate(gameId);
            }

            if (string.Equals(ownerId, _localPlayerId, StringComparison.Ordinal))
            {
                if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
                {
                    ClearPendingControls(gameId);
                    RestoreLocalGameCardSimulation();
                }
                else
                {
                    ReplayPendingControls(gameId);
                }
                if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
                {
                    EnsureGameCardOwnerControls();
                }
            }
            else if (!string.IsNullOrEmpty(ownerId))
            {
                SuppressControls(gameId);
            }
        }

        /// <summary>
        /// Records the revision and owner and sends a "state" signal. With no dispatcher or no
        /// local ID it neither sends nor records anything. A revision of 2 becomes 3 with
        /// incrementRevision, or stays 2 for a reaffirmation.
        /// </summary>
        private void BroadcastState(string gameId, string ownerId, bool completed, bool incrementRevision)
        {
            if (_dispatcher == null || string.IsNullOrEmpty(_localPlayerId))
            {
                return;
            }

            int revision;
            _revisions.TryGetValue(gameId, out revision);
            if (incrementRevision)
            {
                revision++;
            }
            _revisions[gameId] = revision;
            _owners[gameId] = ownerId ?? string.Empty;

            // Card state and its sequence are attached only to a completed Game Card state.
            SendSignal(new MinigameSignal
            {
                kind = "state",
                senderId = _localPlayerId,
                sceneName = SceneManager.GetActiveScene().name,
                gameId = gameId,
                ownerId = ownerId ?? string.Empty,
                revision = revision,
                completed = completed,
                sequence = completed && string.Equals(gameId, GameCardId, StringComparison.Ordinal) && _latestCardState != null ? _latestCardState.sequence : 0,
                cardState = completed && string.Equals(gameId, GameCardId, StringComparison.Ordinal) ? _latestCardState : null,
            });
        }

        /// <summary>
        /// Echoes the host's current owner, revision and completion, so the denied player can adopt
        /// them in ApplyDenial.
        /// </summary>
        private void SendDenied(string gameId, string recipientId)
        {
            int revision;
            _revisions.TryGetValue(gameId, out revision);
            string owner;
            _owners.TryGetValue(gameId, out owner);

            SendSignal(new MinigameSignal
            {
                kind = "denied",
                senderId = _localPlayerId,
                recipientId = recipientId,
                sceneName = SceneManager.GetActiveScene().name,
                gameId = gameId,
                ownerId = owner ?? string.Empty,
                revision = revision,
                completed = _completedGames.Contains(gameId),
            });
        }

        /// <summary>
        /// Counts the attempt, schedules the next retry and records the start time only if none
        /// exists, then sends the claim. Nothing happens without a dispatcher.
        /// </summary>
        private void SendClaim(string gameId)
        {
            if (_dispatcher == null)
            {
                return;
            }

            int attempt;
            _claimAttempts.TryGetValue(gameId, out attempt);
            attempt++;
            _claimAttempts[gameId] = attempt;

            _nextClaimRetry[gameId] = UnityEngine.Time.unscaledTime + ClaimRetrySeconds;
            if (!_claimStartedAt.ContainsKey(gameId))
            {
                _claimStartedAt[gameId] = UnityEngine.Time.unscaledTime;
            }

            SendSignal(new MinigameSignal
            {
                kind = "claim",
                senderId = _localPlayerId,
                sceneName = SceneManager.GetActiveScene().name,
                gameId = gameId,
            });
            Trace("tx claim attempt=" + attempt.ToString() + " game='" + gameId + "' sender='" + _localPlayerId + "' scene='" + SceneManager.GetActiveScene().name + "' dispatcher=" + (_dispatcher != null ? "ready" : "missing") + ".");
        }

        /// <summary>
        /// Serializes with the field-including options and sends under SignalEvent. High-rate kinds
        /// are not traced. A send failure is logged, not thrown.
        /// </summary>
        private void SendSignal(MinigameSignal signal)
        {
            if (_dispatcher == null || signal == null)
            {
                return;
            }

            try
            {
                string json = JsonSerializer.Serialize(signal, JsonOptions);
                _dispatcher.SendCustom(SignalEvent, json);
                if (!string.Equals(signal.kind, "claim", StringComparison.Ordinal) &&
                    !string.Equals(signal.kind, "card-snapshot", StringComparison.Ordinal) &&
                    !string.Equals(signal.kind, "card-state", StringComparison.Ordinal) &&
                    !string.Equals(signal.kind, "card-mita-state", StringComparison.Ordinal))
                {
                    Trace("tx kind='" + signal.kind + "' game='" + signal.gameId + "' sender='" + signal.senderId + "' recipient='" + signal.recipientId + "' owner='" + signal.ownerId + "' revision=" + signal.revision.ToString() + " completed=" + signal.completed.ToString() + " scene='" + signal.sceneName + "'.");
                }
            }
            catch (Exception ex)
            {
                TraceWarning("signal send failed kind='" + signal.kind + "' game='" + signal.gameId + "': " + ex.GetType().Name + ": " + ex.Message);
                DiagnosticLog.Warning("MinigameSync: signal send failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears every lock the departed player held. The host empties it and broadcasts with a
        /// raised revision. A client removes the entry and waits for the host's state. Controller
        /// mappings and pending releases for those games are dropped as well.
        /// </summary>
        private void OnRemotePlayerLeft(string playerId)
        {
            if (string.IsNullOrEmpty(playerId))
            {
                return;
            }

            Trace("remote player left id='" + playerId + "'.");
            SessionController session = SessionController.Active;
            string[] gameIds = GetTrackedGameIds();
            for (int i = 0; i < gameIds.Length; i++)
            {
                string gameId = gameIds[i];
                string owner;
                if (!_owners.TryGetValue(gameId, out owner) || owner != playerId)
                {
                    continue;
                }

                // No current owner now exists. Any peer may then acquire the control.
                if (session != null && session.IsHost)
                {
                    // The host keeps an explicit empty owner, so its own state and the broadcast
                    // agree.
                    _owners[gameId] = string.Empty;
                    BroadcastState(gameId, string.Empty, false, true);
                }
                else
                {
                    // A client drops the entry entirely and relies on the host's broadcast to set
                    // it again.
                    _owners.Remove(gameId);
                }
                ClearDynamicMinigameControllerMappings(gameId);
                _pendingDynamicMinigameReleases.Remove(gameId);
                DiagnosticLog.Info("MinigameSync: released " + DisplayName(gameId) + " because owner '" + playerId + "' left.");
            }
        }

        /// <summary>
        /// Hides the active controls of a built-in game without queueing them, for a game owned by
        /// someone else. The root is found by name under Quest 1; dynamic IDs return at once.
        /// </summary>
        private void SuppressControls(string gameId)
        {
            if (IsDynamicMinigameId(gameId))
            {
                return;
            }

            GameObject questOne = FindPath(QuestOnePath);
            if (questOne == null)
            {
                return;
            }

            GameObject root = FindDescendantByName(questOne, string.Equals(gameId, GameCardId, StringComparison.Ordinal) ? "Game Card" : "Game Aihastion");
            if (root == null)
            {
                return;
            }
            SuppressControlsRecursive(root.transform, LocalPlayerLocator.GetPath(root.transform), gameId, false);
        }

        /// <summary>
        /// Like SuppressControls, but each hidden control is queued so ReplayPendingControls can
        /// bring it back once the local player gains the lock.
        /// </summary>
        private void HoldControlsUntilClaim(string gameId)
        {
            if (IsDynamicMinigameId(gameId))
            {
                return;
            }

            GameObject questOne = FindPath(QuestOnePath);
            if (questOne == null)
            {
                return;
            }

            GameObject root = FindDescendantByName(questOne, string.Equals(gameId, GameCardId, StringComparison.Ordinal) ? "Game Card" : "Game Aihastion");
            if (root == null)
            {
                return;
            }
            SuppressControlsRecursive(root.transform, LocalPlayerLocator.GetPath(root.transform), gameId, true);
        }

        /// <summary>
        /// Walks the subtree depth-first. The path is built by appending child names to the root's
        /// path rather than asking LocalPlayerLocator for every node. A node is hidden only if it
        /// classifies as a control of the locked game and is active.
        /// </summary>
        private void SuppressControlsRecursive(Transform node, string path, string lockedGameId, bool queueForOwner)
        {
            if (node == null)
            {
                return;
            }

            string gameId;
            bool isControl;
            bool isFinish;
            // For example, ".../Game Card/Game Mechanic" and everything under it classify as Game
            // Card controls.
            if (TryClassifyPath(path, out gameId, out isControl, out isFinish) && isControl && gameId == lockedGameId)
            {
                GameObject go = node.gameObject;
                if (go.activeSelf)
                {
                    if (queueForOwner)
                    {
                        QueuePendingControl(lockedGameId, go);
                    }
                    TraceControlOnce(queueForOwner ? "unowned" : "suppressed", path, (queueForOwner ? "held" : "suppressed") + " active control for game='" + lockedGameId + "' at path='" + path + "'.");
                    SetActiveFromSignal(go, false);
                }
            }

            int count = node.childCount;
            for (int i = 0; i < count; i++)
            {
                Transform child = node.GetChild(i);
                if (child != null)
                {
                    SuppressControlsRecursive(child, path + "/" + child.name, lockedGameId, queueForOwner);
                }
            }
        }

        /// <summary>
        /// Each object is queued once per game; List.Contains makes duplicates a no-op.
        /// </summary>
        private void QueuePendingControl(string gameId, GameObject go)
        {
            List<GameObject> queue;
            if (!_pendingControls.TryGetValue(gameId, out queue))
            {
                queue = new List<GameObject>();
                _pendingControls[gameId] = queue;
            }

            if (!queue.Contains(go))
            {
                queue.Add(go);
            }
        }

        /// <summary>
        /// Keeps only the first action for each key, so a second press on the same instance while
        /// waiting does not replay twice.
        /// </summary>
        private void QueuePendingStartAction(string gameId, string key, Action replay)
        {
            if (replay == null)
            {
                return;
            }

            List<PendingStartAction> actions;
            if (!_pendingStartActions.TryGetValue(gameId, out actions))
            {
                actions = new List<PendingStartAction>();
                _pendingStartActions[gameId] = actions;
            }

            for (int i = 0; i < actions.Count; i++)
            {
                if (string.Equals(actions[i].key, key, StringComparison.Ordinal))
                {
                    return;
                }
            }

            actions.Add(new PendingStartAction { key = key, replay = replay });
        }

        /// <summary>
        /// Runs every queued input for the game once. The list is removed before running, so an
        /// action that queues again starts a fresh list. The depth counter lets the guarded methods
        /// run, and each action's exception is caught so the rest still run.
        /// </summary>
        private void ReplayPendingStartActions(string gameId)
        {
            List<PendingStartAction> actions;
            if (!_pendingStartActions.TryGetValue(gameId, out actions))
            {
                return;
            }

            _pendingStartActions.Remove(gameId);
            _replayingInputDepth++;
            try
            {
                for (int i = 0; i < actions.Count; i++)
                {
                    try
                    {
                        if (actions[i] != null && actions[i].replay != null)
                        {
                            actions[i].replay();
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceWarning("replaying accepted " + DisplayName(gameId) + " input failed: " + ex.GetType().Name + ": " + ex.Message);
                        DiagnosticLog.Warning("MinigameSync: replaying the accepted " + DisplayName(gameId) + " input failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                _replayingInputDepth--;
            }

            // Replayed input may have started Game Card; restore the owner's controls.
            EnsureGameCardOwnerControls();
        }

        /// <summary>
        /// Drops queued inputs without running them.
        /// </summary>
        private void ClearPendingStartActions(string gameId)
        {
            _pendingStartActions.Remove(gameId);
        }

        /// <summary>
        /// Removes the queue, then reactivates each live object through SetActiveFromSignal, so
        /// BeforeSetActive does not veto the activations. Destroyed objects compare equal to null
        /// and are skipped.
        /// </summary>
        private void ReplayPendingControls(string gameId)
        {
            List<GameObject> queue;
            if (!_pendingControls.TryGetValue(gameId, out queue))
            {
                return;
            }

            _pendingControls.Remove(gameId);
            Trace("restoring " + queue.Count.ToString() + " held control object(s) for game='" + gameId + "' owner='" + _localPlayerId + "'.");
            for (int i = 0; i < queue.Count; i++)
            {
                GameObject go = queue[i];
                if (go != null)
                {
                    SetActiveFromSignal(go, true);
                }
            }

            if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                EnsureGameCardOwnerControls();
            }
        }

        /// <summary>
        /// The finally block clears the guard even when the core throws, so later calls are not
        /// locked out.
        /// </summary>
        private void EnsureGameCardOwnerControls()
        {
            if (_ensuringGameCardOwnerControls)
            {
                return;
            }

            _ensuringGameCardOwnerControls = true;
            try
            {
                EnsureGameCardOwnerControlsCore();
            }
            finally
            {
                _ensuringGameCardOwnerControls = false;
            }
        }

        /// <summary>
        /// Runs only for the local Game Card owner while the game is playing and not stopped. It
        /// reactivates Game Mechanic and Interface Game if they are hidden, then points key hints
        /// at this client's PlayerMove.
        /// </summary>
        private void EnsureGameCardOwnerControlsCore()
        {
            string owner;
            if (!_owners.TryGetValue(GameCardId, out owner) || owner != _localPlayerId)
            {
                return;
            }

            Location4TableCardGame game = FindCardGame();
            if (game == null || !game.play || game.gameStop)
            {
                return;
            }

            GameObject mechanic = FindGameCardControlRoot("Game Mechanic");
            GameObject ownerInterface = FindGameCardControlRoot("Interface Game");
            if (mechanic != null && !mechanic.activeSelf)
            {
                SetActiveFromSignal(mechanic, true);
                TraceControlOnce("owner-hud", GameCardPath + "/Game Mechanic", "restored Game Mechanic for active local Game Card owner='" + _localPlayerId + "'.");
            }
            if (ownerInterface != null && !ownerInterface.activeSelf)
            {
                SetActiveFromSignal(ownerInterface, true);
                TraceControlOnce("owner-hud", GameCardPath + "/Interface Game", "restored Interface Game for active local Game Card owner='" + _localPlayerId + "'.");
            }

            // Rebind every Game Card key hint to this client's own PlayerMove.
            Transform localPlayer = LocalPlayerLocator.FindHardcodedPlayerPath();
            // Without a local PlayerMove there is nothing to bind, so rebinding is skipped, but
            // the HUD roots have already been restored.
            PlayerMove localMove = localPlayer != null ? localPlayer.GetComponent<PlayerMove>() : null;
            if (localMove == null)
            {
                return;
            }

            bool reboundAny = false;
            // Shared across the button fields and both hierarchy scans, so a hint reachable by
            // more than one route is processed once.
            HashSet<int> visited = new HashSet<int>();
            // The five button fields are rebound first; the scans below then pick up any other
            // hints under the two roots, including inactive ones.
            Interface_KeyHint_Key[] primaryHints = new Interface_KeyHint_Key[]
            {
                game.buttonShowCards, game.buttonHideCards, game.buttonThrowCard,
                game.buttonRightCard, game.buttonLeftCard
            };
            for (int i = 0; i < primaryHints.Length; i++)
            {
                RebindGameCardKeyHint(primaryHints[i], localMove, visited, ref reboundAny);
            }

            GameObject[] roots = new GameObject[] { mechanic, ownerInterface };
            for (int i = 0; i < roots.Length; i++)
            {
                GameObject root = roots[i];
                if (root == null)
                {
                    continue;
                }
                Interface_KeyHint_Key[] hints;
                try
                {
                    hints = root.GetComponentsInChildren<Interface_KeyHint_Key>(true);
                }
                catch
                {
                    hints = null;
                }
                if (hints == null)
                {
                    continue;
                }
                for (int j = 0; j < hints.Length; j++)
                {
                    Interface_KeyHint_Key hint = hints[j];
                    if (hint == null)
                    {
                        continue;
                    }
                    RebindGameCardKeyHint(hint, localMove, visited, ref reboundAny);
                }
            }

            if (reboundAny)
            {
                TraceControlOnce("owner-rebind", GameCardPath, "rebound Game Card key-hint controls to the local PlayerMove for owner='" + _localPlayerId + "'.");
            }
        }

        /// <summary>
        /// Rebinds a hint once per call, tracked by instance ID. reboundAny is set only when the
        /// reference actually changes, which limits the log to real changes.
        /// </summary>
        private void RebindGameCardKeyHint(Interface_KeyHint_Key keyHint, PlayerMove localMove, HashSet<int> visited, ref bool reboundAny)
        {
            if (keyHint == null || localMove == null || visited == null)
            {
                return;
            }

            int id;
            try
            {
                id = keyHint.GetInstanceID();
            }
            catch
            {
                return;
            }
            if (!visited.Add(id))
            {
                return;
            }

            try
            {
                if (keyHint.scrpm != localMove)
                {
                    keyHint.scrpm = localMove;
                    reboundAny = true;
                }
            }
            catch (Exception ex)
            {
                TraceWarning("could not bind Game Card key hint '" + keyHint.name + "' to the local PlayerMove: " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Discards held controls without reactivating them.
        /// </summary>
        private void ClearPendingControls(string gameId)
        {
            _pendingControls.Remove(gameId);
        }

        /// <summary>
        /// Logs a message the first time its category and path pair appears in this scene.
        /// </summary>
        private void TraceControlOnce(string category, string path, string message)
        {
            string key = category + "|" + path;
            if (_loggedControlPaths.Add(key))
            {
                Trace(message);
            }
        }

        /// <summary>
        /// The cooldown key combines game and owner, so a notice for a different owner shows at
        /// once. For example, shown at t=10 for "game-card:B", it is skipped at t=11 and shown
        /// again at t=12.1. A null owner resolves to "A player".
        /// </summary>
        private void ShowBusyMessage(string gameId, string ownerId)
        {
            string ownerName = ResolvePlayerName(ownerId);
            string key = gameId + ":" + (ownerId ?? string.Empty);
            float lastShown;
            if (_lastBusyNotice.TryGetValue(key, out lastShown) && UnityEngine.Time.unscaledTime - lastShown < BusyMessageCooldownSeconds)
            {
                return;
            }

            _lastBusyNotice[key] = UnityEngine.Time.unscaledTime;
            Notifications.ShowMinigameInProgress(ownerName, gameId);
        }

        /// <summary>
        /// The local ID maps to the local display name. Other IDs are matched against the session's
        /// keys or player IDs and use a trimmed non-blank display name; anything unmatched falls
        /// back to the raw ID.
        /// </summary>
        private string ResolvePlayerName(string playerId)
        {
            if (string.IsNullOrWhiteSpace(playerId))
            {
                return "A player";
            }

            if (string.Equals(playerId, _localPlayerId, StringComparison.Ordinal))
            {
                return MiSideMultiplayerPlugin.GetDisplayName();
            }

            SessionController session = SessionController.Active;
            if (session != null)
            {
                foreach (KeyValuePair<string, SessionPlayer> pair in session.Players)
                {
                    SessionPlayer player = pair.Value;
                    if (player == null ||
                        (!string.Equals(pair.Key, playerId, StringComparison.Ordinal) &&
                        !string.Equals(player.playerId, playerId, StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(player.displayName))
                    {
                        return player.displayName.Trim();
                    }
                }
            }

            return playerId;
        }

        /// <summary>
        /// Clears all per-scene locks, counters, queues and log caches. Timers restart at the
        /// current time, except the card summary, which waits 5 s.
        /// </summary>
        private void ResetForScene(string sceneName)
        {
            _activeSceneName = sceneName;
            _owners.Clear();
            _revisions.Clear();
            _pendingClaims.Clear();
            _pendingFinishes.Clear();
            _completedGames.Clear();
            _dynamicMinigameIds.Clear();
            _pendingDynamicMinigameReleases.Clear();
            _minigameIdByControllerInstance.Clear();
            _nextClaimRetry.Clear();
            _claimStartedAt.Clear();
            _pendingControls.Clear();
            _pendingStartActions.Clear();
            _lastBusyNotice.Clear();
            _loggedControlPaths.Clear();
            _claimAttempts.Clear();
            _nextCardStateTime = UnityEngine.Time.unscaledTime;
            _nextCardStateSummaryTime = UnityEngine.Time.unscaledTime + 5f;
            _nextSuppressionRefreshTime = UnityEngine.Time.unscaledTime;
            _cardStateSequence = 0;
            _lastAcceptedCardStateSequence = 0;
            _cardMitaStateSequence = 0;
            _lastAcceptedCardMitaSequence = 0;
            _cardStatesRelayedSinceLog = 0;
            _cardGameStartNoticeSent = false;
            _latestCardState = null;
            _disabledRemoteGameCardSimulation = false;
        }

        /// <summary>
        /// The depth counter suppresses this class's own SetActive patches during the call, and the
        /// finally block restores it even if SetActive throws.
        /// </summary>
        private static void SetActiveFromSignal(GameObject go, bool active)
        {
            if (go == null)
            {
                return;
            }

            _applyingSignalDepth++;
            try
            {
                go.SetActive(active);
            }
            finally
            {
                _applyingSignalDepth--;
            }
        }

        /// <summary>
        /// Classifies a path into a game, control and finish. Game Card controls are the Game
        /// Mechanic and Interface Game subtrees, and its finish is any object named
        /// DialogueStopGame in the subtree. Game Aihastion controls are the listed camera, audio
        /// and start or inspect animation subtrees, and its finish is AnimationPlayerStop under
        /// Animations.
        /// </summary>
        private static bool TryClassifyPath(string path, out string gameId, out bool isControl, out bool isFinishSignal)
        {
            gameId = null;
            isControl = false;
            isFinishSignal = false;
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            path = path.Replace('\\', '/');
            if (IsSameOrDescendant(path, GameCardEntryTriggerPath))
            {
                // Addon/Interactive Cards >> is only an additional start trigger,
                // not a control.
                gameId = GameCardId;
                // The entry trigger reports Game Card with both flags false.
                return true;
            }
            if (IsSameOrDescendant(path, GameCardPath))
            {
                gameId = GameCardId;
                string leaf = LeafName(path);
                isControl = IsSameOrDescendant(path, GameCardPath + "/Game Mechanic") ||
                    IsSameOrDescendant(path, GameCardPath + "/Interface Game");
                isFinishSignal = string.Equals(leaf, "DialogueStopGame", StringComparison.OrdinalIgnoreCase);
                return true;
            }
            if (IsSameOrDescendant(path, GameAihastionPath))
            {
                gameId = GameAihastionId;
                string leaf = LeafName(path);
                // The trailing slash makes StartsWith match only objects inside Animations, not
                // Animations itself.
                const string animationsRoot = GameAihastionPath + "/Animations/";
                isControl = IsSameOrDescendant(path, GameAihastionPath + "/TargetCamera") ||
                    IsSameOrDescendant(path, GameAihastionPath + "/AudioMovePlayer") ||
                    IsSameOrDescendant(path, GameAihastionPath + "/AudioMoveMita") ||
                    (path.StartsWith(animationsRoot, StringComparison.OrdinalIgnoreCase) &&
                    (IsSameOrDescendant(path, animationsRoot + "AnimationPlayerStart") ||
                    IsSameOrDescendant(path, animationsRoot + "AnimationPlayerInspect")));
                isFinishSignal = path.StartsWith(animationsRoot, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(leaf, "AnimationPlayerStop", StringComparison.OrdinalIgnoreCase);
                return true;
            }
            return false;
        }

        /// <summary>
        /// For Game Card, an object interaction starts the game only on the entry trigger, Start or
        /// Interface Start; other sources also count on controls and from the two StartGame hooks.
        /// For other games, a control or any object interaction counts.
        /// </summary>
        private static bool IsStartInputPath(string path, string gameId, bool isControl, bool objectInteraction, string source)
        {
            if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                if (objectInteraction)
                {
                    return IsSameOrDescendant(path, GameCardEntryTriggerPath) ||
                        IsSameOrDescendant(path, GameCardPath + "/Start") ||
                        IsSameOrDescendant(path, GameCardPath + "/Interface Start");
                }

                return isControl ||
                    string.Equals(source, "Location4TableCardGame.StartGame", StringComparison.Ordinal) ||
                    string.Equals(source, "MinigamesController.StartGame", StringComparison.Ordinal) ||
                    IsSameOrDescendant(path, GameCardPath + "/Start") ||
                    IsSameOrDescendant(path, GameCardPath + "/Interface Start");
            }

            return isControl || objectInteraction;
        }

        /// <summary>
        /// Appending "/" stops sibling prefixes from matching: "Quest 1/Game Cards" is not under
        /// "Quest 1/Game Card". Case is ignored.
        /// </summary>
        private static bool IsSameOrDescendant(string path, string root)
        {
            return string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Text after the last '/', or the whole path when there is none.
        /// </summary>
        private static string LeafName(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>
        /// Tries the exact path, then a name search under Game Card, then a name search under Quest
        /// 1; returns null when all three fail.
        /// </summary>
        private static GameObject FindGameCardControlRoot(string name)
        {
            GameObject direct = FindPath(GameCardPath + "/" + name);
            if (direct != null)
            {
                return direct;
            }

            GameObject card = FindPath(GameCardPath);
            if (card != null)
            {
                return FindDescendantByName(card, name);
            }

            GameObject questOne = FindPath(QuestOnePath);
            return FindDescendantByName(questOne, name);
        }

        private static bool IsSupportedGame(string gameId)
        {
            // The two built-in IDs or a well-formed dynamic ID.
            return string.Equals(gameId, GameCardId, StringComparison.Ordinal) ||
                string.Equals(gameId, GameAihastionId, StringComparison.Ordinal) ||
                IsDynamicMinigameId(gameId);
        }

        private static bool IsDynamicMinigameId(string gameId)
        {
            // Requires the prefix, at most 1024 characters and a '|' after the prefix. For
            // example, "dynamic-minigame:controller|S|P" passes, while "dynamic-minigame:x" fails.
            return !string.IsNullOrWhiteSpace(gameId) && gameId.StartsWith(DynamicMinigameIdPrefix, StringComparison.Ordinal) && gameId.Length <= 1024 && gameId.IndexOf('|', DynamicMinigameIdPrefix.Length) >= 0;
        }

        private static bool IsControllerMinigameId(string gameId)
        {
            // Game Card or a dynamic ID scoped "controller"; Tamagotchi-scoped IDs are excluded.
            return string.Equals(gameId, GameCardId, StringComparison.Ordinal) ||
                (!string.IsNullOrWhiteSpace(gameId) && gameId.StartsWith(DynamicMinigameIdPrefix + "controller|", StringComparison.Ordinal));
        }

        /// <summary>
        /// The two IDs with fixed scene roots, which SuppressControls and HoldControlsUntilClaim
        /// can walk.
        /// </summary>
        private static bool IsBuiltInGame(string gameId)
        {
            return string.Equals(gameId, GameCardId, StringComparison.Ordinal) ||
                string.Equals(gameId, GameAihastionId, StringComparison.Ordinal);
        }

        private string[] GetTrackedGameIds()
        {
            // Built-ins come first, followed by dynamic IDs without duplicates, in a new array
            // callers may iterate while state changes.
            List<string> games = new List<string>(SupportedGames.Length + _dynamicMinigameIds.Count);
            for (int i = 0; i < SupportedGames.Length; i++)
            {
                games.Add(SupportedGames[i]);
            }
            foreach (string dynamicId in _dynamicMinigameIds)
            {
                if (!games.Contains(dynamicId))
                {
                    games.Add(dynamicId);
                }
            }
            return games.ToArray();
        }

        private static string DisplayName(string gameId)
        {
            if (string.Equals(gameId, GameCardId, StringComparison.Ordinal))
            {
                return "Game Card";
            }
            if (string.Equals(gameId, GameAihastionId, StringComparison.Ordinal))
            {
                return "Game Aihastion";
            }
            if (IsDynamicMinigameId(gameId))
            {
                // Skips the scope and the scene to reach the path. For example,
                // "dynamic-minigame:controller|S|World/A/Machine" gives body "S|World/A/Machine",
                // path "World/A/Machine" and name "Machine".
                int scopeEnd = gameId.IndexOf('|', DynamicMinigameIdPrefix.Length);
                string body = scopeEnd >= 0 && scopeEnd + 1 < gameId.Length ? gameId.Substring(scopeEnd + 1) : gameId;
                const char sep = '|';
                int sceneSep = body.IndexOf(sep);
                string path = sceneSep >= 0 && sceneSep + 1 < body.Length ? body.Substring(sceneSep + 1) : body;
                string name = LeafName(path);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
            // Used when no readable name can be extracted from the ID.
            return "Minigame";
        }

        /// <summary>
        /// True when the sender matches the player ID or the dictionary key of a session player
        /// flagged isHost.
        /// </summary>
        private static bool IsSessionHost(SessionController session, string senderId)
        {
            if (session == null || string.IsNullOrWhiteSpace(senderId))
            {
                return false;
            }

            foreach (KeyValuePair<string, SessionPlayer> pair in session.Players)
            {
                SessionPlayer player = pair.Value;
                if (player == null || !player.isHost)
                {
                    continue;
                }
                if (string.Equals(player.playerId, senderId, StringComparison.Ordinal) ||
                    string.Equals(pair.Key, senderId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The local player counts as known even if absent from Players, and a remote player
        /// matches by player ID or by dictionary key.
        /// </summary>
        private static bool IsKnownParticipant(SessionController session, string playerId)
        {
            if (session == null || string.IsNullOrWhiteSpace(playerId))
            {
                return false;
            }

            if (string.Equals(session.LocalPlayerId, playerId, StringComparison.Ordinal))
            {
                return true;
            }

            foreach (KeyValuePair<string, SessionPlayer> pair in session.Players)
            {
                SessionPlayer player = pair.Value;
                if (player == null)
                {
                    continue;
                }
                if (string.Equals(player.playerId, playerId, StringComparison.Ordinal) ||
                    string.Equals(pair.Key, playerId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks only in the active, loaded scene. The first segment must exactly match a root
        /// object's name, and each later segment is resolved with Transform.Find; the first root
        /// whose whole chain resolves is returned.
        /// </summary>
        private static GameObject FindPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded)
            {
                return null;
            }

            string[] parts = path.Split(new char[] { '/' }, StringSplitOptions.None);
            if (parts.Length == 0)
            {
                return null;
            }

            // Roots are scanned in order, so a later root with the same name is tried only if an
            // earlier one fails to resolve the rest of the path.
            GameObject[] roots = (GameObject[])scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                GameObject root = roots[i];
                if (root == null || root.name != parts[0])
                {
                    continue;
                }

                Transform current = root.transform;
                bool matched = true;
                for (int part = 1; part < parts.Length; part++)
                {
                    current = current.Find(parts[part]);
                    if (current == null)
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched && current != null)
                {
                    return current.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search with an exact, case-sensitive name match; the root itself
        /// counts and the first match wins.
        /// </summary>
        private static GameObject FindDescendantByName(GameObject root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }

            Transform t = root.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                GameObject found = FindDescendantByName(t.GetChild(i).gameObject, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
