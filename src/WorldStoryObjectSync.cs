/*
 * Mirrors the on/off state of story objects between multiplayer peers: the World/Quests subtree,
 * wardrobe hierarchies under World/House and the Scene 5 basement door frame. For a few special
 * roots it also mirrors Animator, transform and AudioSource state. Tick drives the work from the
 * main loop. It resets per-scene caches on a scene change, runs the post-load snapshot barrier and
 * the fast special-state streams, then diffs cached nodes through SyncObject and sends changes
 * over the RpcDispatcher. Harmony patches on GameObject.SetActive and Events_Data send changes as
 * they happen, while OnRemoteStoryObjectState and OnCustomMessage apply what peers send. One
 * static instance, set by Configure, links the static patch callbacks and entry points to the
 * instance state, and reentrancy counters keep remotely applied changes from being broadcast back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime;
using MiSideMultiplayer.Runtime.Loading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Keeps story objects (the World/Quests subtree, wardrobes and the Scene 5
    /// basement door) in step between peers.
    ///
    /// Polling: every second the cached subtree is sampled and only changed
    /// <c>activeSelf</c> values are sent. A full snapshot follows every scene change
    /// and then every <see cref="FullResyncInterval"/> seconds.
    ///
    /// GameObject.SetActive patch: if the game toggles a story object between
    /// samples, the change is sent immediately.
    ///
    /// After a multiplayer load the host sends a numbered world snapshot; clients
    /// apply and acknowledge it, and the loading overlay is released once every
    /// client has done so or the barrier times out.
    /// </summary>
    public sealed class WorldStoryObjectSync
    {
        /// <summary>
        /// The four loading-snapshot event names form one handshake: the client requests, the host
        /// marks a generation complete, the client acknowledges, and the host releases.
        /// OnCustomMessage matches these exact strings, so every peer must use the same text.
        /// </summary>
        public const string LoadingSnapshotRequestEvent =
            "miside.world.storyobj.snapshot.request";
        public const string LoadingSnapshotCompleteEvent =
            "miside.world.storyobj.snapshot.complete";
        public const string LoadingSnapshotAckEvent =
            "miside.world.storyobj.snapshot.ack";
        public const string LoadingSnapshotReleaseEvent =
            "miside.world.storyobj.snapshot.release";
        /// <summary>
        /// Carries a single Events_Data callback index for the basement door.
        /// BasementEventsDataPrefix sends it only from the door owner, and
        /// ApplyRemoteBasementDoorEvent replays it on the other peers.
        /// </summary>
        private const string Scene5BasementDoorEvent =
            "miside.world.scene5.basementdoor.event";

        /// <summary>
        /// IncludeFields is required because the private message classes at the end of this class
        /// expose public fields, not properties. Without it they would serialize as empty objects.
        /// Case-insensitive names also accept keys whose casing differs.
        /// </summary>
        private static readonly JsonSerializerOptions SnapshotJsonOptions =
            new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The instance that the static Harmony callbacks and the public static entry points work
        /// on. Configure sets it. While it is null, every static member returns early or yields a
        /// neutral value such as false or 0.
        /// </summary>
        private static WorldStoryObjectSync _active;
        private static bool _setActivePatchInstalled;
        private static bool _basementEventsDataPatchInstalled;
        /// <summary>
        /// A counter rather than a flag, so a SetActive call nested inside another remote apply
        /// only clears the guard when the outermost call unwinds. While it is above zero, both
        /// SetActive patches return without sending, so remotely applied state is not broadcast
        /// back to its sender.
        /// </summary>
        private static int _applyingRemoteStateDepth;

        internal static bool IsApplyingRemoteState => _applyingRemoteStateDepth > 0;

        private RpcDispatcher dispatcher;
        private string localPlayerId;
        private string lastSceneName;
        /// <summary>
        /// Shadow of the last activeSelf value sent or applied per path. SyncObject compares
        /// against it to detect transitions, SetActivePostfix uses it to skip objects already known
        /// to be active, and the host fills it from its own snapshot so those values are not later
        /// seen as changes.
        /// </summary>
        private readonly Dictionary<string, bool> lastKnownActive = new Dictionary<string, bool>();
        private readonly HashSet<string> syncedPaths = new HashSet<string>();
        /// <summary>
        /// Maps Unity instance IDs to hierarchy paths. The SetActive patches can then resolve a
        /// path with one lookup instead of walking parents on every SetActive call in the game.
        /// Cache walks, snapshot marking and the patches themselves all add entries.
        /// </summary>
        private readonly Dictionary<int, string> _trackedPathByObjectId =
            new Dictionary<int, string>();
        /// <summary>
        /// Paths that are forced off and kept off. SyncObject switches them back off when found
        /// active, SetActivePrefix blocks SetActive(true) on them, and incoming remote states for
        /// them are only counted. The set is cleared on a scene change or a world reset.
        /// </summary>
        private readonly HashSet<string> _terminallyDisabledPaths =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Time of the last trigger teleport per path, checked against TeleportPathCooldown in
        /// TeleportLocalPlayerToSender.
        /// </summary>
        private readonly Dictionary<string, float> _lastTeleportByPath = new Dictionary<string, float>();
        /// <summary>
        /// Highest scene5Sequence accepted from each sender. A state from the same sender with an
        /// equal or lower number is dropped as stale.
        /// </summary>
        private readonly Dictionary<string, long> _lastScene5SequenceBySender =
            new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Same rule as the Scene 5 sequence map, but for basement door event messages: per sender,
        /// only strictly increasing sequence numbers are replayed.
        /// </summary>
        private readonly Dictionary<string, long> _lastBasementDoorEventSequenceBySender =
            new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Fingerprint of the last special state (Animator, transform, audio) sent per path.
        /// ShouldSendSpecialState compares the new sample against it, so an unchanged sample is not
        /// resent every 0.1 s.
        /// </summary>
        private readonly Dictionary<string, ulong> _lastSpecialStateFingerprintByPath =
            new Dictionary<string, ulong>(StringComparer.Ordinal);
        /// <summary>
        /// Time per path at which an unchanged special state is sent again anyway. A receiver that
        /// missed a packet therefore catches up within SpecialStateHeartbeatInterval.
        /// </summary>
        private readonly Dictionary<string, float> _nextSpecialStateHeartbeatByPath =
            new Dictionary<string, float>(StringComparer.Ordinal);
        private float nextSampleTime;
        /// <summary>A full subtree snapshot is transmitted once after every scene change
        /// and then on the background resync cadence.</summary>
        private bool _fullSnapshotPending = true;
        private float nextFullResyncTime;
        /// <summary>Background drift resync cadence.</summary>
        private const float FullResyncInterval = 30f;
        /// <summary>
        /// Set by SyncObject when the per-tick budget is used up during a full snapshot. The sync
        /// loops then stop, and Tick's finally block keeps the snapshot pending so the rest goes
        /// out on the next Tick.
        /// </summary>
        private bool _fullSnapshotBudgetExceeded;
        /// <summary>
        /// Count of states sent across all ticks of one full snapshot, used only for the completion
        /// log. It is reset when a timed resync starts or the scene changes.
        /// </summary>
        private int _fullSnapshotTotalSentCount;
        /// <summary>
        /// Count of states sent in the current Tick, compared with MaxFullSnapshotStatesPerFrame.
        /// Tick resets it on every sampling pass.
        /// </summary>
        private int _fullSnapshotSentCount;
        private bool _fullSnapshotHadError;
        /// <summary>
        /// Paths already sent during the current full snapshot. A snapshot spread over several
        /// ticks therefore does not resend the same path. It is cleared when a new timed resync
        /// begins.
        /// </summary>
        private readonly HashSet<string> _fullSnapshotPathsSent = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Example: with 40 syncable paths pending, a full snapshot sends 12, 12, 12 and then 4
        /// states over four consecutive Ticks. A Tick runs again right away because fullDue stays
        /// true while the snapshot is pending.
        /// </summary>
        private const int MaxFullSnapshotStatesPerFrame = 12;
        private const float SpecialStateHeartbeatInterval = 1f;
        private float _nextWardrobeAnimatorSyncTime;
        private float _nextMitaFinalClickAnimatorSyncTime;
        private float _nextScene5QuestSyncTime;
        private float _nextScene5BasementDoorSyncTime;
        /// <summary>
        /// One counter stamps both Scene 5 quest stream states and basement door states. Receivers
        /// therefore see a single increasing sequence per sender across both streams, which
        /// _lastScene5SequenceBySender relies on.
        /// </summary>
        private long _scene5QuestSequence;
        /// <summary>
        /// Per-peer counter for basement door event messages. It is pre-incremented, so the first
        /// event sent after a scene change carries sequence 1.
        /// </summary>
        private long _scene5BasementDoorEventSequence;
        /// <summary>
        /// Above zero while a remote door event is being replayed. BasementEventsDataPrefix then
        /// lets the call run without sending it out again.
        /// </summary>
        private int _applyingBasementDoorEventDepth;
        private const float WardrobeAnimatorSyncInterval = 0.1f;
        private const float MitaFinalClickAnimatorSyncInterval = 0.1f;
        private const float Scene5QuestSyncInterval = 0.1f;
        private const float Scene5QuestRecacheInterval = 2f;
        private const float Scene5BasementDoorSyncInterval = 0.1f;
        private const string MitaFinalClickObjectName = "AnimationMita Final (Click)";
        /// <summary>
        /// Destination scene the post-load barrier is bound to. While empty, TickPostLoadSnapshot
        /// does not filter by scene, and SendHostLoadingSnapshot refuses to build a generation.
        /// </summary>
        private string _loadingSnapshotScene = string.Empty;
        /// <summary>
        /// Identifier of the snapshot generation being built (host) or received (client). Messages
        /// carrying any other id are ignored or start a new generation.
        /// </summary>
        private string _activeLoadingSnapshotId = string.Empty;
        /// <summary>
        /// -1 means no generation is known yet. LoadingSnapshotProgress reports 0 while this value
        /// is zero or below.
        /// </summary>
        private int _expectedLoadingSnapshotCount = -1;
        /// <summary>
        /// Snapshot index to path for the records received in the active generation. Because it is
        /// keyed by index, retransmitted copies count once.
        /// </summary>
        private readonly Dictionary<int, string> _receivedLoadingSnapshotRecords = new Dictionary<int, string>();
        /// <summary>
        /// Indexes whose state was really applied on this client. An index leaves the set again if
        /// a later copy fails to apply. Completion requires this count to equal the announced
        /// stateCount.
        /// </summary>
        private readonly HashSet<int> _appliedLoadingSnapshotRecords = new HashSet<int>();
        /// <summary>
        /// Host side: the player ids that acknowledged the active generation. The host adds its own
        /// id when it builds a generation, and the set size is compared with
        /// LoadingNetwork.ExpectedClientCount().
        /// </summary>
        private readonly HashSet<string> _loadingSnapshotAcks = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Host copy of the numbered states of the active generation. Retransmissions send the same
        /// id, indexes and values instead of sampling again.
        /// </summary>
        private readonly List<WorldStoryObjectState> _lastLoadingSnapshotStates = new List<WorldStoryObjectState>();
        private bool _loadingSnapshotCompleted;
        private bool _hostLoadingSnapshotSent;
        /// <summary>
        /// While true, ShouldHoldLoadingOverlay keeps the multiplayer loading overlay up. Only
        /// CompletePostLoadGate and CancelPostLoadSnapshotGate clear it.
        /// </summary>
        private bool _postLoadGateArmed;
        /// <summary>
        /// Latched true once GameObject.Find("World") succeeds in the destination scene. It stays
        /// true until the gate is armed again or bound to a new scene.
        /// </summary>
        private bool _postLoadWorldReady;
        /// <summary>
        /// Ensures the host broadcasts the release message at most once per arming.
        /// </summary>
        private bool _postLoadReleaseSent;
        private float _nextSnapshotRequestTime;
        private float _nextHostSnapshotRetryTime;
        /// <summary>
        /// Unscaled time when the barrier timeout started counting. 0 means not started, and both
        /// timeout checks skip while it is 0.
        /// </summary>
        private float _postLoadGateStartedAt;
        private const float NormalSampleInterval = 1f;
        private const float SnapshotRequestInterval = 1f;
        private const float HostSnapshotRetryInterval = 2f;
        private const float PostLoadGateTimeoutSeconds = 15f;
        private bool loggedFirstSend;
        // Cache walk of the Quests subtree: re-walk every QuestsRecacheInterval,
        // and entirely invalidate on scene transition.
        private readonly List<KeyValuePair<string, GameObject>> _cachedQuestsNodes =
            new List<KeyValuePair<string, GameObject>>();
        /// <summary>
        /// Nodes from WorldStoryObjectRegistry plus whole wardrobe and basement door subtrees.
        /// Within one rebuild they are deduplicated by path.
        /// </summary>
        private readonly List<KeyValuePair<string, GameObject>> _cachedTrackedNodes =
            new List<KeyValuePair<string, GameObject>>();
        /// <summary>
        /// Outermost wardrobe nodes found under World/House. Only the host streams their Animator
        /// state, every 0.1 s.
        /// </summary>
        private readonly List<GameObject> _cachedWardrobeRoots = new List<GameObject>();
        // Known paths of the bedroom wardrobe across game builds.
        private static readonly string[] BedroomWardrobePathCandidates =
        {
            "World/House/HouseGameNormal/HomeGame Tamagochi/House/Bedroom/Bedroom Wardrobe",
            "World/House/HouseGameNormal/HomeGame Tamagotchi/House/Bedroom/Bedroom Wardrobe",
            "World/House/HouseGame Tamagotchi/House/Bedroom/Bedroom Wardrobe",
        };
        // Scene 4 loading artifacts that are killed for good instead of mirrored.
        private static readonly HashSet<string> ExplicitKillPaths = new HashSet<string>(StringComparer.Ordinal)
        {
            "World/Quests/Quest 1/Loading/Box Floor",
            "World/Quests/Quest 1/Loading/BlackRoom Loading",
        };
        /// <summary>
        /// Top-level quest roots that IsLocalOnlyPrologueQuestPath matches exactly against the
        /// first segment after "World/Quests/". Nothing under them is sent, applied or added to a
        /// snapshot.
        /// </summary>
        private static readonly HashSet<string> LocalOnlyPrologueQuestRoots = new HashSet<string>(StringComparer.Ordinal)
        {
            "Quest 2 - Приветствие",
            "Quest 3 - 1 день",
            "Quest 4 - 2 день",
            "Quest 5 - 2 день (Кушать)",
            "Quest 6 - 5 день (Игры)",
            "Quest 7 - 10 день",
            "Quest 8 - 20 день",
            "Quest 9 - 33 день",
            "Quest 10 - 37 день",
        };
        /// <summary>
        /// Children of a node named GameController with one of these names (case-insensitive) are
        /// treated as local-only interface objects and are never synchronized.
        /// </summary>
        private static readonly string[] LocalOnlyInterfaceRoots = { "Interface", "InterfaceUp" };
        /// <summary>
        /// Set at the start of each quest cache rebuild, even when World or Quests is missing. A
        /// missing tree is therefore retried only after the recache interval, not on every call.
        /// </summary>
        private bool _questCacheBuilt;
        private float _nextQuestsRecacheTime;
        /// <summary>
        /// Throttles WarnMissingQuestTree to one warning every 5 seconds.
        /// </summary>
        private float _nextMissingQuestTreeLogTime;
        private const float QuestsRecacheInterval = 60f;
        private bool _trackedCacheBuilt;
        private float _nextTrackedRecacheTime;
        /// <summary>
        /// Basement door frame found by the last tracked-cache rebuild. When it is null,
        /// TickScene5BasementDoorSync falls back to FindBasementDoorFrame.
        /// </summary>
        private GameObject _cachedBasementDoorFrame;
        private const float TrackedRecacheInterval = 60f;

        // Throttle for trigger teleports: each path gets a 10-second
        // cool-down so a fast trigger loop can't snap the peer back repeatedly.
        private const float TeleportPathCooldown = 10f;

        public static void Initialize(Harmony harmony)
        {
            // Installs the SetActive prefix and postfix at most once per process, using a static
            // flag, then the Events_Data patch. Repeated calls are harmless. A method that cannot
            // be resolved by name leaves that patch uninstalled and logs a warning.
            if (harmony == null) return;
            if (!_setActivePatchInstalled)
            {
                try
                {
                    // The single-bool overload is requested explicitly. The prefix and postfix are
                    // private static, hence the NonPublic | Static binding flags.
                    MethodInfo target = typeof(GameObject).GetMethod("SetActive", new[] { typeof(bool) });
                    MethodInfo prefix = typeof(WorldStoryObjectSync).GetMethod("SetActivePrefix", BindingFlags.Static | BindingFlags.NonPublic);
                    MethodInfo postfix = typeof(WorldStoryObjectSync).GetMethod("SetActivePostfix", BindingFlags.Static | BindingFlags.NonPublic);
                    if (target != null && prefix != null && postfix != null)
                    {
                        // The prefix runs before the game's SetActive and handles SetActive(false)
                        // while activeSelf still shows the old value. The postfix runs afterwards
                        // and handles SetActive(true) once the object is really active.
                        harmony.Patch(target, new HarmonyMethod(prefix), new HarmonyMethod(postfix));
                        _setActivePatchInstalled = true;
                        DiagnosticLog.Info("WorldStoryObjectSync: patched GameObject.SetActive for bidirectional quest-object state sync.");
                    }
                    else
                    {
                        DiagnosticLog.Warning("WorldStoryObjectSync: SetActive story-sync patch target not found.");
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning("WorldStoryObjectSync: SetActive patch failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // Runs even when the SetActive patch was already installed, because it has its own
            // guard flag.
            InstallBasementEventsDataPatches(harmony);
        }

        private static void InstallBasementEventsDataPatches(Harmony harmony)
        {
            // Looks up the game's Events_Data type by name and patches NewEvent(int), or EV(int)
            // if NewEvent is absent. Without either method, the door's behaviour only reaches
            // other peers through ordinary state sync.
            if (_basementEventsDataPatchInstalled || harmony == null) return;
            Type eventsDataType = FindLoadedType("Events_Data");
            if (eventsDataType == null)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: Events_Data was not found; Scene 5 door callbacks will rely on state sync.");
                return;
            }
            try
            {
                MethodInfo prefix = typeof(WorldStoryObjectSync).GetMethod("BasementEventsDataPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Only an overload taking exactly one int qualifies. Instance methods of any
                // visibility are searched.
                MethodInfo target = eventsDataType.GetMethod("NewEvent", flags, null, new[] { typeof(int) }, null);
                string targetName = "NewEvent";
                if (target == null)
                {
                    target = eventsDataType.GetMethod("EV", flags, null, new[] { typeof(int) }, null);
                    targetName = "EV";
                }
                if (target != null)
                {
                    harmony.Patch(target, new HarmonyMethod(prefix));
                    _basementEventsDataPatchInstalled = true;
                    DiagnosticLog.Info("WorldStoryObjectSync: patched Events_Data." + targetName + " for key-owner-authoritative basement door events.");
                }
                else
                {
                    DiagnosticLog.Warning("WorldStoryObjectSync: neither Events_Data.NewEvent nor EV was found; Scene 5 door callbacks will rely on state sync.");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: Events_Data patch failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static Type FindLoadedType(string typeName)
        {
            // Searches only the assembly named Assembly-CSharp and returns the first match, or
            // null. Assembly.GetType expects a namespace-qualified name, so a bare name like
            // "Events_Data" only matches a type in the global namespace.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!string.Equals(assembly.GetName().Name, "Assembly-CSharp", StringComparison.Ordinal)) continue;
                Type type = assembly.GetType(typeName, false);
                if (type != null) return type;
            }
            return null;
        }

        private static bool BasementEventsDataPrefix(Component __instance, int x)
        {
            // Harmony prefix: returning false skips the game's method. The call passes unchanged
            // when no instance is active, a remote event is being replayed, no multiplayer session
            // is running, the scene is not Scene 5, or the component is not on a basement door
            // path. For door paths, a non-owner's call is suppressed, and the owner sends the
            // index before running it locally.
            WorldStoryObjectSync active = _active;
            if (active == null || __instance == null || active._applyingBasementDoorEventDepth > 0 ||
                !IsMultiplayerSessionActive() || !IsScene5StartHorror())
                return true;
            string path;
            // If the path cannot be computed, the game's call runs untouched rather than being
            // blocked.
            try { path = LocalPlayerLocator.GetPath(__instance.transform); }
            catch { return true; }
            if (!IsScene5BasementDoorPath(path)) return true;
            // Only the door owner runs door events locally; everyone else receives them.
            if (!active.CanPublishBasementDoorState()) return false;
            active.BroadcastBasementDoorEvent(path, x);
            return true;
        }

        public void Configure(RpcDispatcher rpcDispatcher, string playerId)
        {
            // Always unsubscribe the old dispatcher first, so a replaced dispatcher
            // does not keep delivering into this instance with a stale player id.
            if (dispatcher != null)
            {
                dispatcher.CustomMessageReceived -= OnCustomMessage;
            }
            // Rebinds this instance to the given dispatcher and player id. It becomes the static
            // target used by the Harmony patches and static entry points.
            dispatcher = rpcDispatcher;
            localPlayerId = playerId;
            // The most recently configured instance wins; any earlier instance no longer receives
            // patch callbacks.
            _active = this;
            if (dispatcher != null)
            {
                // Remove-then-add keeps exactly one subscription per handler when Configure is
                // called again with the same dispatcher.
                dispatcher.RemoteStoryObjectStateReceived -= OnRemoteStoryObjectState;
                dispatcher.RemoteStoryObjectStateReceived += OnRemoteStoryObjectState;
                dispatcher.CustomMessageReceived -= OnCustomMessage;
                dispatcher.CustomMessageReceived += OnCustomMessage;
            }
        }

        /// <summary>
        /// On the host this stays false, because only the client path in
        /// HandleLoadingSnapshotComplete sets the flag.
        /// </summary>
        public static bool HasCompletedLoadingSnapshot => _active != null && _active._loadingSnapshotCompleted;
        public static bool ShouldHoldLoadingOverlay => _active != null && _active._postLoadGateArmed;
        public static float LoadingSnapshotProgress
        {
            get
            {
                WorldStoryObjectSync active = _active;
                // Worked values: 1 when the generation completed, 0 when no count is known or the
                // count is 0, otherwise applied over expected. For example, 30 applied of 40 gives
                // 0.75.
                if (active == null) return 0f;
                if (active._loadingSnapshotCompleted) return 1f;
                if (active._expectedLoadingSnapshotCount <= 0) return 0f;
                return (float)active._appliedLoadingSnapshotRecords.Count /
                       active._expectedLoadingSnapshotCount;
            }
        }

        public static void ArmPostLoadSnapshotGate()
        {
            // Arms the overlay barrier only when a multiplayer session is running, and clears all
            // barrier state. The scene binding and the timeout clock are left unset until
            // OnDestinationSceneLoaded or NotifyLoadingGoReceived provides them.
            WorldStoryObjectSync active = _active;
            if (active == null) return;
            active._postLoadGateArmed = IsMultiplayerSessionActive();
            active._postLoadWorldReady = false;
            active._postLoadReleaseSent = false;
            active._postLoadGateStartedAt = 0f;
            active._hostLoadingSnapshotSent = false;
            active.ResetLoadingSnapshotState(string.Empty);
        }

        // Active scene name, cached for the Scene 5 checks; updated on scene load
        // and on every Tick.
        private static string _cachedActiveSceneName = string.Empty;

        public static void OnDestinationSceneLoaded(string sceneName)
        {
            // The cached scene name is updated even when no gate is armed, so the Scene 5 checks
            // in the static patches see the new scene at once.
            _cachedActiveSceneName = sceneName ?? string.Empty;
            WorldStoryObjectSync active = _active;
            if (active == null || !active._postLoadGateArmed)
                return;
            // Arriving in the menu ends the barrier locally without telling peers, because there
            // is no world to synchronize.
            if (string.Equals(sceneName, "SceneMenu", StringComparison.Ordinal))
            {
                active.ReleasePostLoadGate(broadcast: false);
                return;
            }
            // An empty name or the loading shell scene is an intermediate stop, not the
            // destination, so the gate keeps waiting.
            if (string.IsNullOrEmpty(sceneName) || string.Equals(sceneName, "SceneLoading", StringComparison.Ordinal))
                return;

            // Bind the snapshot wait to the real destination scene and start the
            // barrier timeout from here.
            active._loadingSnapshotScene = sceneName;
            active._postLoadGateStartedAt = Time.unscaledTime;
            active._postLoadWorldReady = false;
            active._hostLoadingSnapshotSent = false;
            // Resetting here discards any snapshot records received while bound to an earlier
            // scene.
            active.ResetLoadingSnapshotState(sceneName);
            DiagnosticLog.Info("WorldStoryObjectSync: armed post-load world snapshot for '" + sceneName + "'; multiplayer loading overlay remains until world state is applied.");
        }

        public static void NotifyLoadingGoReceived()
        {
            // Starts the timeout clock if the destination-scene callback has not done so yet. The
            // barrier can then still time out.
            WorldStoryObjectSync active = _active;
            if (active == null || !active._postLoadGateArmed) return;
            if (active._postLoadGateStartedAt <= 0f)
                active._postLoadGateStartedAt = Time.unscaledTime;
        }

        public static void ResetLoadingSnapshot(string sceneName)
        {
            WorldStoryObjectSync active = _active;
            // Clears the snapshot bookkeeping and binds it to the given scene without touching the
            // arming flags.
            if (active != null) active.ResetLoadingSnapshotState(sceneName);
        }

        public static void RequestLoadingSnapshot()
        {
            // Sends one snapshot request right away. SendSnapshotRequest still applies its own
            // client, armed, world-ready and scene checks.
            WorldStoryObjectSync active = _active;
            if (active != null) active.SendSnapshotRequest();
        }

        public static void CompletePostLoadGate()
        {
            // The final step of every release path. Disarming first and marking the release as
            // sent keeps a later ReleasePostLoadGate from broadcasting again.
            WorldStoryObjectSync active = _active;
            if (active == null || !active._postLoadGateArmed) return;
            active._postLoadGateArmed = false;
            active._postLoadReleaseSent = true;
            LoadingStageManager.ReleaseWorldSyncOverlay();
        }

        public static void CancelPostLoadSnapshotGate()
        {
            // Disarms the barrier without calling LoadingStageManager.ReleaseWorldSyncOverlay,
            // unlike CompletePostLoadGate.
            WorldStoryObjectSync active = _active;
            if (active == null) return;
            active._postLoadGateArmed = false;
            active._postLoadWorldReady = false;
            active._postLoadReleaseSent = true;
            active._postLoadGateStartedAt = 0f;
            active.ResetLoadingSnapshotState(string.Empty);
        }

        /// <summary>Clear caches when entering a different game world (e.g. menu → Scene 4).</summary>
        public static void ResetCachesForWorldChange()
        {
            // Clears the same path caches, shadows and per-sender sequence maps as Tick's
            // scene-change branch, plus the sample timer, and queues a full snapshot. It leaves
            // lastSceneName and the local sequence counters alone, so Tick's own reset still runs
            // only when the scene name changes.
            WorldStoryObjectSync active = _active;
            if (active == null) return;
            active.lastKnownActive.Clear();
            active.syncedPaths.Clear();
            active._cachedQuestsNodes.Clear();
            active._questCacheBuilt = false;
            active._trackedCacheBuilt = false;
            active._cachedTrackedNodes.Clear();
            active._cachedWardrobeRoots.Clear();
            active._cachedBasementDoorFrame = null;
            active._trackedPathByObjectId.Clear();
            active._terminallyDisabledPaths.Clear();
            active._lastTeleportByPath.Clear();
            active._lastScene5SequenceBySender.Clear();
            active._lastBasementDoorEventSequenceBySender.Clear();
            active._lastSpecialStateFingerprintByPath.Clear();
            active._nextSpecialStateHeartbeatByPath.Clear();
            active._nextQuestsRecacheTime = 0f;
            active._nextTrackedRecacheTime = 0f;
            active._nextScene5BasementDoorSyncTime = 0f;
            active.nextSampleTime = 0f;
            active.nextFullResyncTime = 0f;
            active._fullSnapshotPending = true;
            active._fullSnapshotBudgetExceeded = false;
            active._fullSnapshotTotalSentCount = 0;
            active._fullSnapshotPathsSent.Clear();
            DiagnosticLog.Info("WorldStoryObjectSync: caches cleared for world transition.");
        }

        /// <summary>
        /// Host only: transmit the loading snapshot of every tracked or Quest object
        /// for the current destination scene.
        /// </summary>
        public static void BroadcastSnapshot()
        {
            // Each call builds a fresh generation with a new id, which clears acknowledgements
            // collected for any earlier generation.
            WorldStoryObjectSync active = _active;
            if (active == null || active.dispatcher == null || !MitaHost.IsHost) return;
            active.SendHostLoadingSnapshot(retransmit: false);
        }

        private void ResetLoadingSnapshotState(string sceneName)
        {
            // Clears both host-side and client-side barrier bookkeeping. Zero retry times make the
            // next request or retransmit due immediately.
            _loadingSnapshotScene = sceneName ?? string.Empty;
            _activeLoadingSnapshotId = string.Empty;
            _expectedLoadingSnapshotCount = -1;
            _receivedLoadingSnapshotRecords.Clear();
            _appliedLoadingSnapshotRecords.Clear();
            _loadingSnapshotAcks.Clear();
            _loadingSnapshotCompleted = false;
            _hostLoadingSnapshotSent = false;
            _lastLoadingSnapshotStates.Clear();
            _nextSnapshotRequestTime = 0f;
            _nextHostSnapshotRetryTime = 0f;
        }

        private void TickPostLoadSnapshot()
        {
            // One barrier step per Tick. It waits for the bound scene and its World root, then
            // either drives the host's send and retransmit loop or the client's request loop, and
            // releases on success or after PostLoadGateTimeoutSeconds.
            if (!_postLoadGateArmed) return;
            string active = SceneManager.GetActiveScene().name;
            // Never run the snapshot barrier before the destination scene is active.
            if (!string.IsNullOrEmpty(_loadingSnapshotScene) &&
                !string.Equals(active, _loadingSnapshotScene, StringComparison.Ordinal))
                return;
            // Readiness latches: once World has been seen, a later failed Find does not unset it.
            if (GameObject.Find("World") != null) _postLoadWorldReady = true;
            if (!_postLoadWorldReady)
            {
                // Timeout before the world even appears. The host broadcasts the release so its
                // clients are not left waiting for a snapshot that will never come.
                if (_postLoadGateStartedAt > 0f &&
                    Time.unscaledTime - _postLoadGateStartedAt >= PostLoadGateTimeoutSeconds)
                {
                    DiagnosticLog.Warning("WorldStoryObjectSync: world hierarchy did not become ready in '" +
                        _loadingSnapshotScene + "' within " + PostLoadGateTimeoutSeconds.ToString() +
                        "s; releasing loading overlay.");
                    ReleasePostLoadGate(MitaHost.IsHost);
                }
                return;
            }

            if (MitaHost.IsHost)
            {
                // The first pass builds and sends a generation. After that, the same generation is
                // resent every HostSnapshotRetryInterval (2 s) while fewer acknowledgements than
                // expected have arrived.
                if (!_hostLoadingSnapshotSent)
                    SendHostLoadingSnapshot(retransmit: false);
                else if (_loadingSnapshotAcks.Count < LoadingNetwork.ExpectedClientCount() &&
                         Time.unscaledTime >= _nextHostSnapshotRetryTime)
                    SendHostLoadingSnapshot(retransmit: true);

                // Example: if ExpectedClientCount() returns 3 and the set holds the host's id plus
                // two acknowledged clients, 3 >= 3 and the release is broadcast.
                if (_hostLoadingSnapshotSent && _loadingSnapshotAcks.Count >= LoadingNetwork.ExpectedClientCount())
                    ReleasePostLoadGate(broadcast: true);
            }
            else if (!_loadingSnapshotCompleted && Time.unscaledTime >= _nextSnapshotRequestTime)
            {
                SendSnapshotRequest();
            }

            // Overall deadline for both roles, counted from the gate start. Example: started at
            // 100 s, released at the first Tick at or after 115 s. The host also broadcasts its
            // release.
            if (_postLoadGateStartedAt > 0f &&
                Time.unscaledTime - _postLoadGateStartedAt >= PostLoadGateTimeoutSeconds)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: post-load snapshot barrier timed out in '" +
                    _loadingSnapshotScene + "' (applied=" + _appliedLoadingSnapshotRecords.Count +
                    "/" + Math.Max(0, _expectedLoadingSnapshotCount) +
                    "); releasing the loading overlay.");
                ReleasePostLoadGate(MitaHost.IsHost);
            }
        }

        private void SendSnapshotRequest()
        {
            // Only an armed client whose world is ready requests a snapshot, and only for its
            // bound destination scene.
            if (dispatcher == null || MitaHost.IsHost || !_postLoadGateArmed || !_postLoadWorldReady) return;
            string active = SceneManager.GetActiveScene().name;
            if (string.IsNullOrEmpty(active) || (!string.IsNullOrEmpty(_loadingSnapshotScene) && active != _loadingSnapshotScene))
                return;
            try
            {
                dispatcher.SendCustom(LoadingSnapshotRequestEvent, JsonSerializer.Serialize(
                    new SnapshotRequest { playerId = localPlayerId, sceneName = active },
                    SnapshotJsonOptions));
                // The next request time advances on failure too, so a failing send is retried at
                // the same 1-second pace rather than on every frame.
                _nextSnapshotRequestTime = Time.unscaledTime + SnapshotRequestInterval;
                DiagnosticLog.Verbose("WorldStoryObjectSync: requested host world snapshot for '" + active + "'.");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: snapshot request failed: " + ex.GetType().Name + ": " + ex.Message);
                _nextSnapshotRequestTime = Time.unscaledTime + SnapshotRequestInterval;
            }
        }

        private void SendHostLoadingSnapshot(bool retransmit)
        {
            // Host only. The generation is built only in the bound destination scene, because
            // clients drop snapshot states whose scene does not match their own.
            if (dispatcher == null || !MitaHost.IsHost) return;
            string active = SceneManager.GetActiveScene().name;
            // Never build a host generation while an older scene or the loading
            // shell is active; clients would discard it.
            if (string.IsNullOrEmpty(active) || active != _loadingSnapshotScene)
                return;
            // A new generation is captured unless this is a retransmission of one that already
            // exists. Otherwise the stored list is sent again unchanged.
            if (!retransmit || !_hostLoadingSnapshotSent || string.IsNullOrEmpty(_activeLoadingSnapshotId))
            {
                List<WorldStoryObjectState> states;
                if (!TryBuildLoadingSnapshot(active, out states))
                {
                    // The destination world does not exist yet; retry shortly.
                    _nextHostSnapshotRetryTime =
                        Time.unscaledTime + 0.50f;
                    return;
                }
                // The "N" format gives 32 hex digits with no hyphens. A fresh id per capture lets
                // clients tell retransmitted copies from a newer capture.
                _activeLoadingSnapshotId = Guid.NewGuid().ToString("N");
                _expectedLoadingSnapshotCount = states.Count;
                _receivedLoadingSnapshotRecords.Clear();
                _appliedLoadingSnapshotRecords.Clear();
                _loadingSnapshotAcks.Clear();
                // The host acknowledges itself, so the acknowledgement set starts with one entry.
                _loadingSnapshotAcks.Add(localPlayerId ?? string.Empty);
                _lastLoadingSnapshotStates.Clear();
                for (int i = 0; i < states.Count; i++)
                {
                    WorldStoryObjectState state = states[i];
                    // The stored objects carry these stamps, so every retransmission sends the
                    // same id, index and count for each state.
                    state.isSnapshot = true;
                    state.snapshotId = _activeLoadingSnapshotId;
                    state.snapshotIndex = i;
                    state.snapshotCount = states.Count;
                    _lastLoadingSnapshotStates.Add(state);
                }
                _hostLoadingSnapshotSent = true;
                DiagnosticLog.Info("WorldStoryObjectSync: captured host loading snapshot '" +
                    _activeLoadingSnapshotId + "' with " + states.Count +
                    " hierarchy state(s) for '" + active + "'.");
            }

            for (int i = 0; i < _lastLoadingSnapshotStates.Count; i++)
            {
                WorldStoryObjectState state = _lastLoadingSnapshotStates[i];
                dispatcher.SendStoryObjectState(state);
                // Recording the sent values as the shadow stops the next sampling pass from
                // treating them as fresh transitions.
                lastKnownActive[state.path] = state.isActive;
            }
            // The completion marker follows all states. A client that gets it before every state
            // has been applied just keeps waiting and asks again.
            dispatcher.SendCustom(LoadingSnapshotCompleteEvent, JsonSerializer.Serialize(
                new SnapshotComplete
                {
                    senderId = localPlayerId,
                    sceneName = active,
                    snapshotId = _activeLoadingSnapshotId,
                    stateCount = _lastLoadingSnapshotStates.Count
                },
                SnapshotJsonOptions));
            _nextHostSnapshotRetryTime = Time.unscaledTime + HostSnapshotRetryInterval;
            if (retransmit)
                DiagnosticLog.Verbose("WorldStoryObjectSync: retransmitted loading snapshot '" +
                    _activeLoadingSnapshotId + "'.");
        }

        private bool TryBuildLoadingSnapshot(string sceneName, out List<WorldStoryObjectState> states)
        {
            // Returns false when World is missing or a cache rebuild throws; the caller treats
            // that as "try again later". Tracked nodes come first, then quest nodes, then
            // terminally disabled paths not already seen. Duplicates are dropped through the seen
            // set.
            states = new List<WorldStoryObjectState>();
            if (GameObject.Find("World") == null) return false;

            try
            {
                if (!_trackedCacheBuilt) RebuildTrackedCache();
                if (!_questCacheBuilt) RebuildQuestsCache();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: snapshot cache build failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < _cachedTrackedNodes.Count; i++)
                AddSnapshotState(sceneName, _cachedTrackedNodes[i].Key, _cachedTrackedNodes[i].Value, seen, states);
            for (int i = 0; i < _cachedQuestsNodes.Count; i++)
                AddSnapshotState(sceneName, _cachedQuestsNodes[i].Key, _cachedQuestsNodes[i].Value, seen, states);
            // Terminal paths are added in ordinal order, and may have no object at all. They are
            // sent as inactive and terminal.
            var terminalPaths = new List<string>(_terminallyDisabledPaths);
            terminalPaths.Sort(StringComparer.Ordinal);
            for (int i = 0; i < terminalPaths.Count; i++)
            {
                string terminalPath = terminalPaths[i];
                if (IsLocalOnlyMultiplayerPath(terminalPath)) continue;
                if (!seen.Add(terminalPath)) continue;
                states.Add(new WorldStoryObjectState
                {
                    senderId = localPlayerId,
                    sceneName = sceneName,
                    path = terminalPath,
                    isActive = false,
                    isTerminalDisabled = true,
                });
            }
            // The final ordinal sort by path fixes the order, and therefore each state's
            // snapshotIndex, regardless of how the caches were walked.
            states.Sort((a, b) => string.CompareOrdinal(a.path, b.path));
            return true;
        }

        private void AddSnapshotState(string sceneName, string path, GameObject go, HashSet<string> seen, List<WorldStoryObjectState> states)
        {
            // Skips null objects, empty, local-only, interface and minigame-owned paths, and paths
            // already added to this snapshot.
            if (go == null || string.IsNullOrEmpty(path) || IsLocalOnlyMultiplayerPath(path) ||
                IsLocalOnlyInterfaceObject(go) ||
                MinigameSync.ShouldBypassWorldStorySync(path) || !seen.Add(path)) return;
            // A terminally disabled path is reported as inactive even when its object is currently
            // on.
            bool terminal = _terminallyDisabledPaths.Contains(path);
            states.Add(new WorldStoryObjectState
            {
                senderId = localPlayerId,
                sceneName = sceneName,
                path = path,
                isActive = !terminal && go.activeSelf,
                isTerminalDisabled = terminal,
                animators = (IsWardrobeRootPath(path) || IsMitaFinalClickPath(path) ||
                             (IsScene5StartHorror() && IsScene5StreamRoot(path)))
                    ? CaptureAnimatorStates(go) : null,
                transforms = IsScene5BasementDoorRootPath(path) ? CaptureHierarchyTransforms(go) : null,
                audioSources = IsScene5BasementDoorRootPath(path) ? CaptureAudioSources(go) : null,
            });
        }

        private void OnCustomMessage(string eventName, string json)
        {
            // Routes the custom events by exact name; other names are ignored. Any exception,
            // including a JsonException from malformed payloads, is logged rather than thrown back
            // into the dispatcher.
            try
            {
                if (eventName == LoadingSnapshotRequestEvent)
                {
                    // Only the host answers requests. It stays silent until it is in the requested
                    // scene, that scene is its bound destination, and its World root exists.
                    if (!MitaHost.IsHost) return;
                    SnapshotRequest request = JsonSerializer.Deserialize<SnapshotRequest>(json, SnapshotJsonOptions);
                    if (request == null || string.IsNullOrWhiteSpace(request.playerId)) return;
                    string active = SceneManager.GetActiveScene().name;
                    // Answer only once the host itself is in the requested destination
                    // scene and its world hierarchy exists.
                    if (request.sceneName != active || request.sceneName != _loadingSnapshotScene ||
                        !_postLoadWorldReady)
                        return;
                    // Once a generation exists, a request resends it rather than building a new
                    // one. A new id would invalidate acknowledgements already collected.
                    SendHostLoadingSnapshot(retransmit: _hostLoadingSnapshotSent);
                }
                else if (eventName == LoadingSnapshotCompleteEvent)
                {
                    HandleLoadingSnapshotComplete(json);
                }
                else if (eventName == LoadingSnapshotAckEvent)
                {
                    HandleLoadingSnapshotAck(json);
                }
                else if (eventName == LoadingSnapshotReleaseEvent)
                {
                    HandleLoadingSnapshotRelease(json);
                }
                else if (eventName == Scene5BasementDoorEvent)
                {
                    ApplyRemoteBasementDoorEvent(json);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: loading snapshot message '" + eventName + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void BroadcastBasementDoorEvent(string path, int eventIndex)
        {
            // Checks again that this peer owns the door. The sequence is pre-incremented, so
            // receivers see 1, 2, 3 and so on from each sender after a scene change.
            if (dispatcher == null || !IsScene5StartHorror() || !IsScene5BasementDoorPath(path) ||
                !CanPublishBasementDoorState())
                return;
            var message = new BasementDoorEventMessage
            {
                senderId = localPlayerId,
                sceneName = SceneManager.GetActiveScene().name,
                path = path,
                eventIndex = eventIndex,
                sequence = ++_scene5BasementDoorEventSequence
            };
            dispatcher.SendCustom(Scene5BasementDoorEvent, JsonSerializer.Serialize(message, SnapshotJsonOptions));
        }

        private void ApplyRemoteBasementDoorEvent(string json)
        {
            // Replays a door event from the door owner: the message must come from another peer in
            // the same scene, name a basement door path, pass the ownership check and carry a
            // newer sequence. The replay calls the component's EV(int) by reflection.
            if (string.IsNullOrWhiteSpace(json) || !IsScene5StartHorror()) return;
            BasementDoorEventMessage message = JsonSerializer.Deserialize<BasementDoorEventMessage>(json, SnapshotJsonOptions);
            if (message == null || string.IsNullOrWhiteSpace(message.senderId) || message.senderId == localPlayerId ||
                message.sceneName != SceneManager.GetActiveScene().name ||
                !IsScene5BasementDoorPath(message.path) ||
                !CanAcceptBasementDoorStateFrom(message.senderId))
                return;
            // Example: after accepting sequence 5 from a sender, a later 5 or 4 is dropped and 6
            // is accepted.
            if (_lastBasementDoorEventSequenceBySender.TryGetValue(message.senderId, out long previous) &&
                message.sequence <= previous)
                return;
            // The sequence is recorded before the replay, so an event whose replay throws is still
            // consumed and is not retried.
            _lastBasementDoorEventSequenceBySender[message.senderId] = message.sequence;

            GameObject go = FindByPath(message.path);
            Component eventsData = go != null ? go.GetComponent("Events_Data") : null;
            if (eventsData == null) return;
            try
            {
                MethodInfo ev = eventsData.GetType().GetMethod(
                    "EV", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(int) }, null);
                if (ev == null) return;
                // Raising the depth before Invoke makes BasementEventsDataPrefix let the call
                // through if the patched method runs during the replay.
                _applyingBasementDoorEventDepth++;
                ev.Invoke(eventsData, new object[] { message.eventIndex });
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: failed to apply basement-door event " + message.eventIndex +
                    " from '" + message.senderId + "': " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                if (_applyingBasementDoorEventDepth > 0) _applyingBasementDoorEventDepth--;
            }
        }

        private void HandleLoadingSnapshotComplete(string json)
        {
            // Client only, and only for the host's marker for the current bound scene.
            // Acknowledging requires every announced state to have been received and applied.
            if (MitaHost.IsHost) return;
            SnapshotComplete complete = JsonSerializer.Deserialize<SnapshotComplete>(json, SnapshotJsonOptions);
            if (complete == null || string.IsNullOrWhiteSpace(complete.snapshotId)) return;
            if (complete.senderId != MitaHost.HostPlayerId) return;
            if (complete.sceneName != SceneManager.GetActiveScene().name ||
                complete.sceneName != _loadingSnapshotScene)
                return;
            // A zero-state generation has no state messages to announce its id, so the id is taken
            // from the marker. This only happens while no generation is known, and the sender was
            // already checked to be the host.
            if (_activeLoadingSnapshotId.Length == 0 && complete.stateCount == 0)
            {
                // Empty generation: adopt it, but only on the host's own authority
                // (senderId checked above).
                _activeLoadingSnapshotId = complete.snapshotId;
                _expectedLoadingSnapshotCount = 0;
            }
            // All four must match. Example: stateCount 40 with 40 received but 39 applied fails
            // the check. The request time is set to now, so the client asks again on its next
            // Tick.
            if (_activeLoadingSnapshotId != complete.snapshotId ||
                _expectedLoadingSnapshotCount != complete.stateCount ||
                _receivedLoadingSnapshotRecords.Count != complete.stateCount ||
                _appliedLoadingSnapshotRecords.Count != complete.stateCount)
            {
                // Keep waiting for the remaining states; do not ack a partial
                // hierarchy. A duplicate of this message remains harmless.
                DiagnosticLog.Verbose("WorldStoryObjectSync: host snapshot completion arrived before all hierarchy states were applied (received=" +
                    _receivedLoadingSnapshotRecords.Count + "/" + complete.stateCount +
                    ", applied=" + _appliedLoadingSnapshotRecords.Count + ").");
                _nextSnapshotRequestTime = Time.unscaledTime;
                return;
            }

            // The acknowledgement echoes id and count, so the host can reject one that belongs to
            // an older generation.
            _loadingSnapshotCompleted = true;
            dispatcher.SendCustom(LoadingSnapshotAckEvent, JsonSerializer.Serialize(
                new SnapshotAck
                {
                    playerId = localPlayerId,
                    sceneName = complete.sceneName,
                    snapshotId = complete.snapshotId,
                    stateCount = complete.stateCount
                },
                SnapshotJsonOptions));
            DiagnosticLog.Info("WorldStoryObjectSync: applied complete host hierarchy snapshot '" +
                complete.snapshotId + "' (" + complete.stateCount + " state(s)); ACK sent.");
        }

        private void HandleLoadingSnapshotAck(string json)
        {
            // Host only. Its own id, acknowledgements for another scene, and acknowledgements for
            // another generation or count are ignored. The set counts a repeated acknowledgement
            // from the same player once.
            if (!MitaHost.IsHost) return;
            SnapshotAck ack = JsonSerializer.Deserialize<SnapshotAck>(json, SnapshotJsonOptions);
            if (ack == null || string.IsNullOrWhiteSpace(ack.playerId) || ack.playerId == localPlayerId)
                return;
            if (ack.sceneName != SceneManager.GetActiveScene().name ||
                ack.snapshotId != _activeLoadingSnapshotId ||
                ack.stateCount != _expectedLoadingSnapshotCount)
                return;
            _loadingSnapshotAcks.Add(ack.playerId);
            DiagnosticLog.Info("WorldStoryObjectSync: loading snapshot ACK from '" + ack.playerId +
                "' (" + _loadingSnapshotAcks.Count + "/" + LoadingNetwork.ExpectedClientCount() + ").");
            // Released as soon as enough peers have acknowledged, without waiting for the next
            // Tick.
            if (_loadingSnapshotAcks.Count >= LoadingNetwork.ExpectedClientCount())
                ReleasePostLoadGate(broadcast: true);
        }

        private void HandleLoadingSnapshotRelease(string json)
        {
            // A client ends its barrier on the host's release only after completing the same
            // generation. Otherwise it keeps waiting until its own timeout.
            if (MitaHost.IsHost) return;
            SnapshotRelease release = JsonSerializer.Deserialize<SnapshotRelease>(json, SnapshotJsonOptions);
            if (release == null) return;
            if (release.senderId != MitaHost.HostPlayerId) return;
            if (release.sceneName != SceneManager.GetActiveScene().name ||
                release.snapshotId != _activeLoadingSnapshotId ||
                !_loadingSnapshotCompleted)
                return;
            CompletePostLoadGate();
        }

        private void RecordLoadingSnapshotState(WorldStoryObjectState state, bool applied)
        {
            // Only numbered snapshot states from the host for the bound scene count. Plain live
            // updates pass through here without effect.
            if (state == null || !state.isSnapshot || string.IsNullOrEmpty(state.snapshotId) ||
                state.senderId != MitaHost.HostPlayerId || state.sceneName != _loadingSnapshotScene)
                return;
            // A different id means a newer generation. Counters reset to it, so records from a
            // superseded capture never mix with the new one.
            if (_activeLoadingSnapshotId != state.snapshotId)
            {
                _activeLoadingSnapshotId = state.snapshotId;
                _expectedLoadingSnapshotCount = Math.Max(0, state.snapshotCount);
                _receivedLoadingSnapshotRecords.Clear();
                _appliedLoadingSnapshotRecords.Clear();
                _loadingSnapshotCompleted = false;
            }
            // Out-of-range indexes, a count that differs from the active generation and empty
            // paths are not recorded. Example: with count 40, index 40 is rejected.
            if (state.snapshotCount != _expectedLoadingSnapshotCount ||
                state.snapshotIndex < 0 || state.snapshotIndex >= _expectedLoadingSnapshotCount ||
                string.IsNullOrEmpty(state.path)) return;
            _receivedLoadingSnapshotRecords[state.snapshotIndex] = state.path;
            // A later failed copy removes the index again, so completion reflects the most recent
            // apply result for each index.
            if (applied) _appliedLoadingSnapshotRecords.Add(state.snapshotIndex);
            else _appliedLoadingSnapshotRecords.Remove(state.snapshotIndex);
        }

        private void ReleasePostLoadGate(bool broadcast)
        {
            // Does nothing once disarmed. When broadcasting, only the host sends, and only once
            // per arming.
            if (!_postLoadGateArmed) return;
            if (broadcast && MitaHost.IsHost && dispatcher != null && !_postLoadReleaseSent)
            {
                _postLoadReleaseSent = true;
                dispatcher.SendCustom(LoadingSnapshotReleaseEvent, JsonSerializer.Serialize(
                    new SnapshotRelease
                    {
                        senderId = localPlayerId,
                        sceneName = _loadingSnapshotScene,
                        snapshotId = _activeLoadingSnapshotId
                    },
                    SnapshotJsonOptions));
            }
            DiagnosticLog.Info("WorldStoryObjectSync: post-load snapshot barrier released for '" + _loadingSnapshotScene + "'.");
            CompletePostLoadGate();
        }

        /// <summary>
        /// Poll the world from the main update loop. Re-walks the tree only when
        /// the scene has changed or the cache has aged out.
        /// </summary>
        public void Tick()
        {
            // Main-loop entry point. It runs nothing until Configure has supplied a dispatcher.
            if (dispatcher == null) return;

            string active = SceneManager.GetActiveScene().name;
            _cachedActiveSceneName = active ?? string.Empty;
            // A scene change invalidates every path-keyed cache and shadow, because object
            // identities and paths belong to the old scene. It also resets the sequence counters
            // and queues one full snapshot.
            if (active != lastSceneName)
            {
                lastSceneName = active;
                syncedPaths.Clear();
                lastKnownActive.Clear();
                _cachedQuestsNodes.Clear();
                _questCacheBuilt = false;
                _trackedCacheBuilt = false;
                _cachedTrackedNodes.Clear();
                _cachedWardrobeRoots.Clear();
                _cachedBasementDoorFrame = null;
                _trackedPathByObjectId.Clear();
                _terminallyDisabledPaths.Clear();
                _lastTeleportByPath.Clear();
                _lastScene5SequenceBySender.Clear();
                _lastBasementDoorEventSequenceBySender.Clear();
                _lastSpecialStateFingerprintByPath.Clear();
                _nextSpecialStateHeartbeatByPath.Clear();
                _fullSnapshotPathsSent.Clear();
                _fullSnapshotTotalSentCount = 0;
                _fullSnapshotBudgetExceeded = false;
                _scene5QuestSequence = 0;
                _scene5BasementDoorEventSequence = 0;
                _nextScene5QuestSyncTime = 0f;
                _nextScene5BasementDoorSyncTime = 0f;
                _nextQuestsRecacheTime = 0f;
                _nextTrackedRecacheTime = 0f;
                nextFullResyncTime = 0f;
                // One full-state push after every scene swap (menu↔Scene4).
                _fullSnapshotPending = true;
                DiagnosticLog.Info("WorldStoryObjectSync: world-state snapshot queued for scene '" + active + "'.");
            }

            // The barrier and the fast streams run on every Tick with their own timers, before the
            // 1-second sampling gate below.
            TickPostLoadSnapshot();
            TickBedroomWardrobeAnimatorSync();
            TickMitaFinalClickAnimatorSync();
            TickScene5QuestSync();
            TickScene5BasementDoorSync();

            // Example: with the last sample at 10.0 s, normal sampling is due at 11.0 s. A full
            // resync is due while a snapshot is pending, or 30 s after the last one.
            bool normalDue = Time.unscaledTime >= nextSampleTime;
            bool fullDue = _fullSnapshotPending || Time.unscaledTime >= nextFullResyncTime;
            if (!normalDue && !fullDue) return;

            // A timed resync starts over with an empty sent-path set. A pending continuation keeps
            // the set so it can resume where the budget stopped it.
            if (fullDue && !_fullSnapshotPending)
            {
                _fullSnapshotPathsSent.Clear();
                _fullSnapshotTotalSentCount = 0;
            }
            if (normalDue) nextSampleTime = Time.unscaledTime + NormalSampleInterval;
            if (fullDue) nextFullResyncTime = Time.unscaledTime + FullResyncInterval;
            _fullSnapshotSentCount = 0;
            _fullSnapshotHadError = false;
            _fullSnapshotBudgetExceeded = false;
            // Set before the sync calls so that SyncObject runs in snapshot mode for this pass.
            _fullSnapshotPending = fullDue;
            try
            {
                SyncTrackedFromCache();
                SyncQuestsFromCache();
                // A completed full snapshot also re-sends the paths that were
                // terminally disabled.
                if (fullDue && !_fullSnapshotBudgetExceeded)
                {
                    // Only the host, or a peer outside a session, rebroadcasts terminal disables,
                    // so clients do not repeat them.
                    if (!IsMultiplayerSessionActive() || MitaHost.IsHost)
                        BroadcastTerminalDisabledStates();
                    DiagnosticLog.Info("WorldStoryObjectSync: full snapshot transmitted " + _fullSnapshotTotalSentCount +
                                       " state(s) in scene '" + active +
                                       "'; object errors=" + _fullSnapshotHadError +
                                       "; next full resync in " + FullResyncInterval + "s.");
                }
                return;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync.Tick failed in scene '" + active + "': " + ex.GetType().Name + ": " + ex.Message + ".");
                return;
            }
            finally
            {
                // If the per-frame budget was hit, keep snapshot mode active and
                // continue across the following ticks.
                _fullSnapshotPending = fullDue && _fullSnapshotBudgetExceeded;
            }
        }

        private void SyncTrackedFromCache()
        {
            // The tracked node list is rebuilt at most every TrackedRecacheInterval;
            // the values are still diffed on every sample.
            if (!_trackedCacheBuilt || Time.unscaledTime >= _nextTrackedRecacheTime)
            {
                try
                {
                    RebuildTrackedCache();
                }
                catch (Exception ex)
                {
                    if (_fullSnapshotPending) _fullSnapshotHadError = true;
                    DiagnosticLog.Warning("WorldStoryObjectSync: tracked-object cache rebuild failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            for (int i = 0; i < _cachedTrackedNodes.Count; i++)
            {
                // Stops the walk once the per-tick snapshot budget is spent. The remaining nodes
                // are handled on the next Tick.
                if (_fullSnapshotPending && _fullSnapshotBudgetExceeded) break;
                KeyValuePair<string, GameObject> kv = _cachedTrackedNodes[i];
                if (kv.Value == null) continue;
                try
                {
                    SyncObject(kv.Key, kv.Value);
                }
                catch (Exception ex)
                {
                    if (_fullSnapshotPending) _fullSnapshotHadError = true;
                    DiagnosticLog.Warning("WorldStoryObjectSync: tracked object sync failed for '" + kv.Key + "': " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private void RebuildTrackedCache()
        {
            // The next recache time is set first. A rebuild that throws leaves _trackedCacheBuilt
            // false, so callers retry on their next call anyway.
            _nextTrackedRecacheTime = Time.unscaledTime + TrackedRecacheInterval;
            _cachedTrackedNodes.Clear();
            _cachedWardrobeRoots.Clear();
            _cachedBasementDoorFrame = null;
            var cachedPaths = new HashSet<string>(StringComparer.Ordinal);
            WorldStoryObjectRegistry.EnsureScannedForCurrentScene();
            foreach (KeyValuePair<string, GameObject> kv in WorldStoryObjectRegistry.AllTracked)
            {
                GameObject go = kv.Value;
                // Registry entries that are missing, local-only or interface objects are skipped
                // entirely.
                if (go == null || IsLocalOnlyMultiplayerPath(kv.Key) || IsLocalOnlyInterfaceObject(go)) continue;
                RegisterTrackedPath(kv.Key, go);
                // Objects whose subtree carries Dialogue_3DText stay registered but
                // are not sampled.
                if (SubtreeHasDialogue3DText(go)) continue;
                _cachedTrackedNodes.Add(kv);
                cachedPaths.Add(kv.Key);
            }
            // The bedroom wardrobe is added first by known path, then the scan below adds every
            // other wardrobe and the door frame.
            AddBedroomWardrobeTree(cachedPaths);

            // Also pick up every wardrobe root and, in Scene 5, the basement door
            // frame anywhere under World/House.
            var activeScene = SceneManager.GetActiveScene();
            var sceneRoots = (GameObject[])activeScene.GetRootGameObjects();
            for (int i = 0; sceneRoots != null && i < sceneRoots.Length; i++)
                ScanSpecialSyncTrees(sceneRoots[i] != null ? sceneRoots[i].transform : null, cachedPaths);

            _trackedCacheBuilt = true;
            DiagnosticLog.Info("WorldStoryObjectSync: cached " + _cachedTrackedNodes.Count + " tracked Location*, wardrobe, and Scene 5 basement-door node(s).");
        }

        private void ScanSpecialSyncTrees(Transform node, HashSet<string> cachedPaths)
        {
            // Walks down from a scene root until it reaches World/House. Below that, the outermost
            // node whose name contains "Wardrobe" is taken with its whole subtree, and in Scene 5
            // so is a valid BasementDoorFrame. The walk does not descend past either.
            if (node == null) return;
            string path = LocalPlayerLocator.GetPath(node);
            if (IsLocalOnlyMultiplayerPath(path) || IsLocalOnlyInterfaceObject(node.gameObject)) return;
            if (string.IsNullOrEmpty(path) || !path.StartsWith("World/House/", StringComparison.Ordinal))
            {
                for (int i = 0; i < node.childCount; i++)
                    ScanSpecialSyncTrees(node.GetChild(i), cachedPaths);
                return;
            }
            // Requiring no wardrobe ancestor keeps only the outermost wardrobe node as the
            // Animator streaming root.
            bool wardrobeRoot = IsWardrobeNodeName(node.name) && !HasWardrobeAncestor(node);
            bool basementFrame = IsScene5StartHorror() && IsBasementDoorFrameCandidate(node);
            if (wardrobeRoot)
            {
                if (!_cachedWardrobeRoots.Contains(node.gameObject))
                    _cachedWardrobeRoots.Add(node.gameObject);
                AddBedroomWardrobeNode(node, cachedPaths);
            }
            else if (basementFrame)
            {
                _cachedBasementDoorFrame = node.gameObject;
                AddBedroomWardrobeNode(node, cachedPaths);
            }
            else
            {
                for (int i = 0; i < node.childCount; i++)
                    ScanSpecialSyncTrees(node.GetChild(i), cachedPaths);
            }
        }

        private static bool IsWardrobeNodeName(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                   name.IndexOf("Wardrobe", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool HasWardrobeAncestor(Transform node)
        {
            // Walks up from the parent and stops at a node named World (case-insensitive).
            // Example: for ".../Bedroom Wardrobe/Door", the parent "Bedroom Wardrobe" returns
            // true.
            Transform parent = node != null ? node.parent : null;
            while (parent != null)
            {
                // Stop at the World root.
                if (string.Equals(parent.name, "World", StringComparison.OrdinalIgnoreCase))
                    break;
                if (IsWardrobeNodeName(parent.name)) return true;
                parent = parent.parent;
            }
            return false;
        }

        private static bool IsBasementDoorFrameCandidate(Transform node)
        {
            // Accepts only a node named BasementDoorFrame (case-insensitive) that has a direct
            // child named BasementDoor and lies under World/House/.
            if (node == null || !string.Equals(node.name, "BasementDoorFrame", StringComparison.OrdinalIgnoreCase))
                return false;
            // Require the actual door child so a same-named node elsewhere is not picked.
            if (node.Find("BasementDoor") == null) return false;
            string objectPath = LocalPlayerLocator.GetPath(node);
            return !string.IsNullOrEmpty(objectPath) &&
                   objectPath.StartsWith("World/House/", StringComparison.Ordinal);
        }

        private void AddBedroomWardrobeTree(HashSet<string> cachedPaths)
        {
            // Adds the bedroom wardrobe subtree, when any candidate path exists.
            GameObject wardrobe = FindBedroomWardrobe();
            if (wardrobe == null) return;
            AddBedroomWardrobeNode(wardrobe.transform, cachedPaths);
        }

        private void AddBedroomWardrobeNode(Transform node, HashSet<string> cachedPaths)
        {
            // Adds the node and every descendant, skipping local-only branches. The door frame
            // reuses it too. Paths already cached in this rebuild are registered again but not
            // duplicated.
            if (node == null) return;
            string path = LocalPlayerLocator.GetPath(node);
            if (IsLocalOnlyMultiplayerPath(path) || IsLocalOnlyInterfaceObject(node.gameObject)) return;
            if (!string.IsNullOrEmpty(path))
            {
                RegisterTrackedPath(path, node.gameObject);
                if (cachedPaths.Add(path))
                    _cachedTrackedNodes.Add(new KeyValuePair<string, GameObject>(path, node.gameObject));
            }
            for (int i = 0; i < node.childCount; i++)
                AddBedroomWardrobeNode(node.GetChild(i), cachedPaths);
        }

        private void TickBedroomWardrobeAnimatorSync()
        {
            // Host only, at most every 0.1 s. For each outermost wardrobe with at least one
            // Animator, it sends the full Animator state when ShouldSendSpecialState reports a
            // change or a due heartbeat.
            if (!IsMultiplayerSessionActive() || !MitaHost.IsHost) return;
            if (Time.unscaledTime < _nextWardrobeAnimatorSyncTime) return;
            _nextWardrobeAnimatorSyncTime = Time.unscaledTime + WardrobeAnimatorSyncInterval;

            if (!_trackedCacheBuilt || Time.unscaledTime >= _nextTrackedRecacheTime)
            {
                try { RebuildTrackedCache(); }
                catch (Exception ex)
                {
                    DiagnosticLog.Verbose("WorldStoryObjectSync: wardrobe cache refresh failed: " + ex.GetType().Name + ".");
                    return;
                }
            }

            string sceneName = SceneManager.GetActiveScene().name;
            for (int i = 0; i < _cachedWardrobeRoots.Count; i++)
            {
                GameObject go = _cachedWardrobeRoots[i];
                if (go == null) continue;
                string path = LocalPlayerLocator.GetPath(go.transform);
                WorldAnimatorState[] animators = CaptureAnimatorStates(go);
                if (string.IsNullOrEmpty(path) || animators == null || animators.Length == 0) continue;
                var state = new WorldStoryObjectState
                {
                    senderId = localPlayerId,
                    sceneName = sceneName,
                    path = path,
                    isActive = go.activeSelf,
                    animators = animators
                };
                if (ShouldSendSpecialState(state))
                    dispatcher.SendStoryObjectState(state);
            }
        }

        private void TickScene5BasementDoorSync()
        {
            // Streams the basement door frame's Animator, transform and audio state every 0.1 s in
            // Scene 5, but only from the current door owner.
            if (!IsMultiplayerSessionActive() || !IsScene5StartHorror()) return;
            if (Time.unscaledTime < _nextScene5BasementDoorSyncTime) return;
            _nextScene5BasementDoorSyncTime = Time.unscaledTime + Scene5BasementDoorSyncInterval;

            if (!_trackedCacheBuilt || Time.unscaledTime >= _nextTrackedRecacheTime)
            {
                try { RebuildTrackedCache(); }
                catch (Exception ex)
                {
                    DiagnosticLog.Verbose("WorldStoryObjectSync: basement-door cache refresh failed: " + ex.GetType().Name + ".");
                    return;
                }
            }

            // Falls back to a candidate-path lookup and then a full scene search when the last
            // rebuild did not find the frame.
            GameObject door = _cachedBasementDoorFrame ?? FindBasementDoorFrame();
            if (door == null) return;
            string objectPath = LocalPlayerLocator.GetPath(door.transform);
            if (string.IsNullOrEmpty(objectPath) || !CanPublishBasementDoorState()) return;

            var state = new WorldStoryObjectState
            {
                senderId = localPlayerId,
                sceneName = _cachedActiveSceneName,
                path = objectPath,
                isActive = door.activeSelf,
                animators = CaptureAnimatorStates(door),
                transforms = CaptureHierarchyTransforms(door),
                audioSources = CaptureAudioSources(door),
            };
            if (!ShouldSendSpecialState(state)) return;
            // The sequence is stamped only after the change check, so only messages that are
            // actually sent use up numbers.
            state.scene5Sequence = ++_scene5QuestSequence;
            dispatcher.SendStoryObjectState(state);
        }

        private void TickMitaFinalClickAnimatorSync()
        {
            // Host only, every 0.1 s. It streams Animator state for quest nodes whose leaf is
            // exactly the final-click object name and that are active in the hierarchy.
            if (!IsMultiplayerSessionActive() || !MitaHost.IsHost) return;
            if (Time.unscaledTime < _nextMitaFinalClickAnimatorSyncTime) return;
            _nextMitaFinalClickAnimatorSyncTime = Time.unscaledTime + MitaFinalClickAnimatorSyncInterval;

            if (!_questCacheBuilt || Time.unscaledTime >= _nextQuestsRecacheTime)
            {
                try { RebuildQuestsCache(); }
                catch (Exception ex)
                {
                    DiagnosticLog.Verbose("WorldStoryObjectSync: AnimationMita cache refresh failed: " + ex.GetType().Name + ".");
                    return;
                }
            }

            string sceneName = SceneManager.GetActiveScene().name;
            for (int i = 0; i < _cachedQuestsNodes.Count; i++)
            {
                KeyValuePair<string, GameObject> kv = _cachedQuestsNodes[i];
                GameObject go = kv.Value;
                if (go == null || !IsMitaFinalClickPath(kv.Key) || !go.activeInHierarchy) continue;
                WorldAnimatorState[] animators = CaptureAnimatorStates(go);
                if (animators == null || animators.Length == 0) continue;
                var state = new WorldStoryObjectState
                {
                    senderId = localPlayerId,
                    sceneName = sceneName,
                    path = kv.Key,
                    isActive = go.activeSelf,
                    animators = animators
                };
                if (ShouldSendSpecialState(state))
                    dispatcher.SendStoryObjectState(state);
            }
        }

        private void TickScene5QuestSync()
        {
            // Runs on every peer in a Scene 5 session, not just the host. Each sender's states are
            // ordered by their own sequence, which receivers check per sender.
            if (!IsMultiplayerSessionActive() || !IsScene5StartHorror()) return;
            if (Time.unscaledTime < _nextScene5QuestSyncTime) return;
            _nextScene5QuestSyncTime = Time.unscaledTime + Scene5QuestSyncInterval;

            if (!_questCacheBuilt || Time.unscaledTime >= _nextQuestsRecacheTime)
            {
                try { RebuildQuestsCache(); }
                catch (Exception ex)
                {
                    DiagnosticLog.Verbose("WorldStoryObjectSync: Scene 5 quest refresh failed: " + ex.GetType().Name + ".");
                    return;
                }
            }

            string sceneName = SceneManager.GetActiveScene().name;
            for (int i = 0; i < _cachedQuestsNodes.Count; i++)
            {
                KeyValuePair<string, GameObject> kv = _cachedQuestsNodes[i];
                GameObject go = kv.Value;
                // Only stream roots that are active in the hierarchy are sampled. A root with
                // neither Animators nor leg transforms is skipped.
                if (go == null || !IsScene5StreamRoot(kv.Key) || !go.activeInHierarchy) continue;
                WorldAnimatorState[] animators = CaptureAnimatorStates(go);
                // Only MitaLegs nodes carry transforms, limited to the root and children with a
                // Transform_Position component.
                WorldTransformState[] transforms = IsScene5MitaLegsPath(kv.Key)
                    ? CaptureMitaLegTransforms(go) : null;
                if ((animators == null || animators.Length == 0) &&
                    (transforms == null || transforms.Length == 0)) continue;
                var state = new WorldStoryObjectState
                {
                    senderId = localPlayerId,
                    sceneName = sceneName,
                    path = kv.Key,
                    isActive = go.activeSelf,
                    animators = animators,
                    transforms = transforms
                };
                if (!ShouldSendSpecialState(state)) continue;
                state.scene5Sequence = ++_scene5QuestSequence;
                dispatcher.SendStoryObjectState(state);
            }
        }

        private bool ShouldSendSpecialState(WorldStoryObjectState state)
        {
            // A send is allowed for the first sample of a path, for a changed fingerprint, or once
            // the 1-second heartbeat is due. Example: the same fingerprint at 0.1, 0.2 and up to
            // 0.9 s after a send is suppressed, and the same fingerprint at 1.0 s is sent again.
            if (state == null || string.IsNullOrEmpty(state.path)) return false;
            ulong fingerprint = ComputeSpecialStateFingerprint(state);
            bool hasFingerprint = _lastSpecialStateFingerprintByPath.TryGetValue(
                state.path, out ulong lastFingerprint);
            bool heartbeatDue = !_nextSpecialStateHeartbeatByPath.TryGetValue(
                state.path, out float next) || Time.unscaledTime >= next;
            if (hasFingerprint && lastFingerprint == fingerprint && !heartbeatDue)
                return false;
            // Updating both maps only when allowing a send ties the next heartbeat to the last
            // real send.
            _lastSpecialStateFingerprintByPath[state.path] = fingerprint;
            _nextSpecialStateHeartbeatByPath[state.path] =
                Time.unscaledTime + SpecialStateHeartbeatInterval;
            return true;
        }

        private static ulong ComputeSpecialStateFingerprint(WorldStoryObjectState state)
        {
            // 64-bit FNV-1a offset basis. Each field is folded in with the FNV prime, and each
            // array is prefixed with its length or -1, so null and empty arrays hash differently.
            ulong hash = 14695981039346656037UL;
            AddFingerprint(ref hash, state.isActive);
            AddFingerprint(ref hash, state.animators);
            AddFingerprint(ref hash, state.transforms);
            AddFingerprint(ref hash, state.audioSources);
            return hash;
        }

        private static void AddFingerprint(ref ulong hash, WorldAnimatorState[] values)
        {
            // Layer and parameter arrays are folded in element by element. Null elements
            // contribute -1, keeping positions distinct.
            AddFingerprint(ref hash, values != null ? values.Length : -1);
            if (values == null) return;
            for (int i = 0; i < values.Length; i++)
            {
                WorldAnimatorState value = values[i];
                if (value == null) { AddFingerprint(ref hash, -1); continue; }
                AddFingerprint(ref hash, value.animatorPath);
                AddFingerprint(ref hash, value.enabled);
                AddFingerprint(ref hash, value.speed);
                AddFingerprint(ref hash, value.layers != null ? value.layers.Length : -1);
                if (value.layers != null)
                {
                    for (int j = 0; j < value.layers.Length; j++)
                    {
                        WorldAnimatorLayerState layer = value.layers[j];
                        if (layer == null) { AddFingerprint(ref hash, -1); continue; }
                        AddFingerprint(ref hash, layer.layerIndex);
                        AddFingerprint(ref hash, layer.stateHash);
                        AddFingerprint(ref hash, layer.normalizedTime);
                        AddFingerprint(ref hash, layer.weight);
                    }
                }
                AddFingerprint(ref hash, value.parameters != null ? value.parameters.Length : -1);
                if (value.parameters != null)
                {
                    for (int j = 0; j < value.parameters.Length; j++)
                    {
                        WorldAnimatorParameterState parameter = value.parameters[j];
                        if (parameter == null) { AddFingerprint(ref hash, -1); continue; }
                        AddFingerprint(ref hash, parameter.nameHash);
                        AddFingerprint(ref hash, parameter.type);
                        AddFingerprint(ref hash, parameter.boolValue);
                        AddFingerprint(ref hash, parameter.intValue);
                        AddFingerprint(ref hash, parameter.floatValue);
                    }
                }
            }
        }

        private static void AddFingerprint(ref ulong hash, WorldTransformState[] values)
        {
            // Every component of position, rotation and scale is included, so any change, however
            // small, counts as a change.
            AddFingerprint(ref hash, values != null ? values.Length : -1);
            if (values == null) return;
            for (int i = 0; i < values.Length; i++)
            {
                WorldTransformState value = values[i];
                if (value == null) { AddFingerprint(ref hash, -1); continue; }
                AddFingerprint(ref hash, value.transformPath);
                AddFingerprint(ref hash, value.position.x);
                AddFingerprint(ref hash, value.position.y);
                AddFingerprint(ref hash, value.position.z);
                AddFingerprint(ref hash, value.rotation.x);
                AddFingerprint(ref hash, value.rotation.y);
                AddFingerprint(ref hash, value.rotation.z);
                AddFingerprint(ref hash, value.rotation.w);
                AddFingerprint(ref hash, value.localScale.x);
                AddFingerprint(ref hash, value.localScale.y);
                AddFingerprint(ref hash, value.localScale.z);
            }
        }

        private static void AddFingerprint(ref ulong hash, WorldAudioSourceState[] values)
        {
            // Clip name, flags, playback time, volume and pitch all contribute. Because time
            // advances while a source plays, a playing source changes the fingerprint on nearly
            // every sample.
            AddFingerprint(ref hash, values != null ? values.Length : -1);
            if (values == null) return;
            for (int i = 0; i < values.Length; i++)
            {
                WorldAudioSourceState value = values[i];
                if (value == null) { AddFingerprint(ref hash, -1); continue; }
                AddFingerprint(ref hash, value.audioSourcePath);
                AddFingerprint(ref hash, value.clipName);
                AddFingerprint(ref hash, value.enabled);
                AddFingerprint(ref hash, value.isPlaying);
                AddFingerprint(ref hash, value.loop);
                AddFingerprint(ref hash, value.mute);
                AddFingerprint(ref hash, value.time);
                AddFingerprint(ref hash, value.volume);
                AddFingerprint(ref hash, value.pitch);
            }
        }

        private static void AddFingerprint(ref ulong hash, int value)
        {
            unchecked
            {
                // The int is cast to uint, then zero-extended. For example, -1 XORs in
                // 0x00000000FFFFFFFF.
                hash ^= (uint)value;
                hash *= 1099511628211UL;
            }
        }

        private static void AddFingerprint(ref ulong hash, bool value)
        {
            AddFingerprint(ref hash, value ? 1 : 0);
        }

        private static void AddFingerprint(ref ulong hash, float value)
        {
            // Floats are hashed by bit pattern. So 0.0 and -0.0 differ, and equal values always
            // give equal hashes.
            AddFingerprint(ref hash, BitConverter.SingleToInt32Bits(value));
        }

        private static void AddFingerprint(ref ulong hash, string value)
        {
            // Null contributes -1. Otherwise the length comes first, then each UTF-16 code unit,
            // so "ab" + "c" and "a" + "bc" hash differently across fields.
            if (value == null)
            {
                AddFingerprint(ref hash, -1);
                return;
            }
            AddFingerprint(ref hash, value.Length);
            for (int i = 0; i < value.Length; i++)
                unchecked
                {
                    hash ^= value[i];
                    hash *= 1099511628211UL;
                }
        }

        private static WorldTransformState[] CaptureMitaLegTransforms(GameObject root)
        {
            // Collects the root and any descendant that has a component whose type is named
            // Transform_Position. It records world position and rotation, local scale, and the
            // path relative to the root. A node whose components cannot be read is left out.
            if (root == null) return null;
            var output = new List<WorldTransformState>();
            var stack = new List<Transform> { root.transform };
            while (stack.Count > 0)
            {
                int last = stack.Count - 1;
                Transform node = stack[last];
                stack.RemoveAt(last);
                if (node == null) continue;
                bool include = node == root.transform;
                if (!include)
                {
                    try
                    {
                        Component[] components = node.GetComponents<Component>();
                        for (int i = 0; components != null && i < components.Length; i++)
                        {
                            Component component = components[i];
                            if (component != null && string.Equals(component.GetType().Name, "Transform_Position", StringComparison.Ordinal))
                            {
                                include = true;
                                break;
                            }
                        }
                    }
                    catch { }
                }
                if (include)
                {
                    string transformPath = GetRelativePath(root.transform, node);
                    if (transformPath != null)
                    {
                        output.Add(new WorldTransformState
                        {
                            transformPath = transformPath,
                            position = NetVector3.FromUnity(node.position),
                            rotation = NetQuaternion.FromUnity(node.rotation),
                            localScale = NetVector3.FromUnity(node.localScale)
                        });
                    }
                }
                // Explicit stack, so deep hierarchies need no recursion. Children are pushed in
                // order and therefore popped last-first.
                for (int i = 0; i < node.childCount; i++)
                    stack.Add(node.GetChild(i));
            }
            return output.ToArray();
        }

        private static WorldTransformState[] CaptureHierarchyTransforms(GameObject root)
        {
            // Records world position, world rotation and local scale for the root and every
            // descendant, keyed by path relative to the root. The root's key is the empty string.
            if (root == null) return null;
            var output = new List<WorldTransformState>();
            var stack = new List<Transform> { root.transform };
            while (stack.Count > 0)
            {
                int last = stack.Count - 1;
                Transform node = stack[last];
                stack.RemoveAt(last);
                if (node == null) continue;
                string transformPath = GetRelativePath(root.transform, node);
                if (transformPath != null)
                {
                    output.Add(new WorldTransformState
                    {
                        transformPath = transformPath,
                        position = NetVector3.FromUnity(node.position),
                        rotation = NetQuaternion.FromUnity(node.rotation),
                        localScale = NetVector3.FromUnity(node.localScale)
                    });
                }
                for (int i = 0; i < node.childCount; i++)
                    stack.Add(node.GetChild(i));
            }
            return output.ToArray();
        }

        private static WorldAudioSourceState[] CaptureAudioSources(GameObject root)
        {
            // Includes inactive AudioSources. A source that throws while being read is skipped,
            // and a root with no sources yields null rather than an empty array.
            if (root == null) return null;
            AudioSource[] sources;
            try { sources = root.GetComponentsInChildren<AudioSource>(true); }
            catch { return null; }
            if (sources == null || sources.Length == 0) return null;
            var output = new List<WorldAudioSourceState>(sources.Length);
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = sources[i];
                if (source == null) continue;
                string sourcePath = GetRelativePath(root.transform, source.transform);
                if (sourcePath == null) continue;
                try
                {
                    output.Add(new WorldAudioSourceState
                    {
                        audioSourcePath = sourcePath,
                        clipName = source.clip != null ? source.clip.name : string.Empty,
                        enabled = source.enabled,
                        isPlaying = source.isPlaying,
                        loop = source.loop,
                        mute = source.mute,
                        time = source.time,
                        volume = source.volume,
                        pitch = source.pitch
                    });
                }
                catch { }
            }
            return output.ToArray();
        }

        private static bool IsScene5StreamRoot(string path)
        {
            // The basement door root always counts. Other roots must sit under World/Quests/, and
            // the quest number is matched on the lower-cased full path, while the object name is
            // matched on the leaf. Example: "World/Quests/Quest 3/FindMe/Sit Angle" has leaf
            // "sitangle" once spaces are removed, and the path contains "findme", so it is a root.
            if (IsScene5BasementDoorRootPath(path)) return true;
            if (string.IsNullOrEmpty(path) || !path.StartsWith("World/Quests/", StringComparison.Ordinal))
                return false;
            string compact = path.ToLowerInvariant();
            string leaf = compact.Substring(compact.LastIndexOf('/') + 1);
            // Stream roots are matched by their own leaf name, not by descendants.
            bool quest1 = compact.Contains("quest 1") && leaf.Contains("starthorror");
            bool quest2 = compact.Contains("quest 2") && (leaf.Contains("toilet") || leaf.Contains("kitchen"));
            bool quest3 = compact.Contains("quest 3") && compact.Contains("findme") && leaf.Replace(" ", "").Contains("sitangle");
            bool quest4 = compact.Contains("quest 4") && leaf.Contains("keytake");
            return quest1 || quest2 || quest3 || quest4 || IsScene5MitaLegsPath(path);
        }

        private static bool IsScene5StreamedQuestPath(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("World/Quests/", StringComparison.Ordinal))
                return false;
            string compact = path.ToLowerInvariant();
            string noSpaces = compact.Replace(" ", "");
            bool quest1 = compact.Contains("quest 1") && compact.Contains("starthorror");
            bool quest2 = compact.Contains("quest 2") && (compact.Contains("toilet") || compact.Contains("kitchen"));
            bool quest3 = compact.Contains("quest 3") && compact.Contains("findme") && noSpaces.Contains("sitangle");
            bool quest4 = compact.Contains("quest 4") && compact.Contains("keytake");
            return quest1 || quest2 || quest3 || quest4;
        }

        private static bool IsScene5MitaLegsPath(string path)
        {
            // Compares only the leaf, with spaces removed and case ignored. Example: a leaf named
            // "Mita Legs" matches.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("World/Quests/", StringComparison.Ordinal))
                return false;
            string leaf = path.Substring(path.LastIndexOf('/') + 1).Replace(" ", "");
            return leaf.IndexOf("MitaLegs", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsScene5StartHorror()
        {
            // Uses the cached name that Tick and OnDestinationSceneLoaded keep updated, so static
            // patch callbacks need no scene query.
            return string.Equals(_cachedActiveSceneName, "Scene 5 - StartHorror", StringComparison.Ordinal);
        }

        private static bool IsScene5BasementDoorPath(string path)
        {
            // Backslashes are normalized. Any path under World/House/ containing
            // "/BasementDoorFrame" matches, including the frame's descendants.
            if (string.IsNullOrEmpty(path)) return false;
            string normalized = path.Replace('\\', '/');
            if (!normalized.StartsWith("World/House/", StringComparison.OrdinalIgnoreCase))
                return false;
            return normalized.IndexOf("/BasementDoorFrame", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsScene5BasementDoorRootPath(string path)
        {
            // True only for the frame itself, the node whose leaf is exactly BasementDoorFrame,
            // which is the node that carries transforms and audio.
            if (!IsScene5BasementDoorPath(path)) return false;
            string normalized = path.Replace('\\', '/');
            int slash = normalized.LastIndexOf('/');
            string leaf = slash >= 0 ? normalized.Substring(slash + 1) : normalized;
            return string.Equals(leaf, "BasementDoorFrame", StringComparison.OrdinalIgnoreCase);
        }

        private bool CanPublishBasementDoorState()
        {
            // The player holding the basement key owns the door; without a key
            // owner the host does.
            string owner = InventorySharingController.Scene5BasementKeyOwnerId;
            if (!string.IsNullOrEmpty(owner))
                return string.Equals(owner, localPlayerId, StringComparison.Ordinal);
            return MitaHost.IsHost;
        }

        private static bool CanAcceptBasementDoorStateFrom(string senderId)
        {
            // Receiver side of the same rule: only states and events from the key owner, or from
            // the host when nobody holds the key, are accepted for door paths.
            if (string.IsNullOrWhiteSpace(senderId)) return false;
            string owner = InventorySharingController.Scene5BasementKeyOwnerId;
            if (!string.IsNullOrEmpty(owner))
                return string.Equals(senderId, owner, StringComparison.Ordinal);
            return string.Equals(senderId, MitaHost.HostPlayerId, StringComparison.Ordinal);
        }

        private static bool IsWardrobeRootPath(string path)
        {
            // True when the leaf name contains "Wardrobe" under World/House/. Unlike the cache
            // scan, this does not require the node to be outermost.
            if (string.IsNullOrEmpty(path)) return false;
            string normalized = path.Replace('\\', '/');
            if (!normalized.StartsWith("World/House/", StringComparison.OrdinalIgnoreCase))
                return false;
            int slash = normalized.LastIndexOf('/');
            return IsWardrobeNodeName(slash >= 0 ? normalized.Substring(slash + 1) : normalized);
        }

        /// <summary>Any path under World/House that contains a wardrobe node.</summary>
        private static bool IsWardrobeSyncPath(string path)
        {
            // Case-insensitive. "Wardrobe" may appear in any segment, so every descendant of a
            // wardrobe qualifies.
            if (string.IsNullOrEmpty(path)) return false;
            string normalized = path.Replace('\\', '/');
            return normalized.StartsWith("World/House/", StringComparison.OrdinalIgnoreCase) &&
                   normalized.IndexOf("Wardrobe", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static readonly string[] BasementDoorFramePathCandidates =
        {
            "World/House/HouseGameNormal/HouseGame Tamagotchi/House/Bedroom/General/BasementDoorFrame",
            "World/House/HouseGameNormal/HomeGame Tamagochi/House/Bedroom/General/BasementDoorFrame",
            "World/House/HouseGameNormal/HomeGame Tamagotchi/House/Bedroom/General/BasementDoorFrame",
        };

        private static GameObject FindBasementDoorFrame()
        {
            // Tries the known paths first, then searches every node of the active scene
            // depth-first with IsBasementDoorFrameCandidate.
            for (int i = 0; i < BasementDoorFramePathCandidates.Length; i++)
            {
                GameObject exact = FindByPath(BasementDoorFramePathCandidates[i]);
                if (exact != null) return exact;
            }

            var scene = SceneManager.GetActiveScene();
            var roots = (GameObject[])scene.GetRootGameObjects();
            var stack = new List<Transform>();
            for (int i = 0; roots != null && i < roots.Length; i++)
                if (roots[i] != null) stack.Add(roots[i].transform);

            while (stack.Count > 0)
            {
                int last = stack.Count - 1;
                Transform node = stack[last];
                stack.RemoveAt(last);
                if (IsBasementDoorFrameCandidate(node)) return node.gameObject;
                for (int i = 0; node != null && i < node.childCount; i++)
                    stack.Add(node.GetChild(i));
            }
            return null;
        }

        private WorldAnimatorState[] CaptureAnimatorStates(GameObject root)
        {
            // Includes inactive Animators. Up to 16 layers are captured per Animator. A non-finite
            // normalizedTime is stored as 0. Only Bool, Int and Float parameters are kept, so
            // triggers are skipped. An Animator that throws while sampled is left out.
            if (root == null) return null;
            Animator[] animators;
            try { animators = root.GetComponentsInChildren<Animator>(true); }
            catch { return null; }
            if (animators == null || animators.Length == 0) return null;

            var output = new List<WorldAnimatorState>(animators.Length);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator animator = animators[i];
                if (animator == null) continue;
                string animatorPath = GetRelativePath(root.transform, animator.transform);
                if (animatorPath == null) continue;
                try
                {
                    int layerCount = Mathf.Min(animator.layerCount, 16);
                    var layers = new WorldAnimatorLayerState[layerCount];
                    for (int layer = 0; layer < layerCount; layer++)
                    {
                        AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(layer);
                        float normalizedTime = info.normalizedTime;
                        if (float.IsNaN(normalizedTime) || float.IsInfinity(normalizedTime)) normalizedTime = 0f;
                        layers[layer] = new WorldAnimatorLayerState
                        {
                            layerIndex = layer,
                            stateHash = info.fullPathHash,
                            normalizedTime = normalizedTime,
                            weight = animator.GetLayerWeight(layer)
                        };
                    }

                    var parameterStates = new List<WorldAnimatorParameterState>(animator.parameterCount);
                    for (int p = 0; p < animator.parameterCount; p++)
                    {
                        AnimatorControllerParameter parameter = animator.GetParameter(p);
                        if (parameter == null) continue;
                        var state = new WorldAnimatorParameterState
                        {
                            nameHash = parameter.nameHash,
                            type = (int)parameter.type
                        };
                        switch (parameter.type)
                        {
                            case AnimatorControllerParameterType.Bool:
                                state.boolValue = animator.GetBool(parameter.nameHash);
                                break;
                            case AnimatorControllerParameterType.Int:
                                state.intValue = animator.GetInteger(parameter.nameHash);
                                break;
                            case AnimatorControllerParameterType.Float:
                                state.floatValue = animator.GetFloat(parameter.nameHash);
                                break;
                            default:
                                // Trigger-type parameters hit this case and are not captured or
                                // applied.
                                continue;
                        }
                        parameterStates.Add(state);
                    }
                    output.Add(new WorldAnimatorState
                    {
                        animatorPath = animatorPath,
                        enabled = animator.enabled,
                        speed = animator.speed,
                        layers = layers,
                        parameters = parameterStates.ToArray()
                    });
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Verbose("WorldStoryObjectSync: could not sample Animator '" + animatorPath + "': " + ex.GetType().Name + ".");
                }
            }
            return output.ToArray();
        }

        private static string GetRelativePath(Transform root, Transform child)
        {
            // Returns "" when child is root, and null when child is not under root. Example: root
            // A with child path A/B/C gives "B/C".
            if (root == null || child == null) return null;
            if (root == child) return string.Empty;
            var parts = new List<string>();
            Transform current = child;
            while (current != null && current != root)
            {
                parts.Add(current.name);
                current = current.parent;
            }
            if (current != root) return null;
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        private static bool ApplyAnimatorStates(GameObject root, WorldAnimatorState[] states)
        {
            // Returns true only if every listed Animator was found and applied without error. An
            // empty or null list counts as success, and a missing root as failure.
            if (states == null || states.Length == 0) return true;
            if (root == null) return false;
            bool allApplied = true;
            for (int i = 0; i < states.Length; i++)
            {
                WorldAnimatorState state = states[i];
                if (state == null) continue;
                Transform target = string.IsNullOrEmpty(state.animatorPath)
                    ? root.transform : root.transform.Find(state.animatorPath);
                Animator animator = target != null ? target.GetComponent<Animator>() : null;
                if (animator == null) { allApplied = false; continue; }

                try
                {
                    // Parameters are applied before the layer states.
                    animator.speed = state.speed;
                    if (state.parameters != null)
                    {
                        for (int p = 0; p < state.parameters.Length; p++)
                        {
                            WorldAnimatorParameterState parameter = state.parameters[p];
                            if (parameter == null) continue;
                            switch ((AnimatorControllerParameterType)parameter.type)
                            {
                                case AnimatorControllerParameterType.Bool:
                                    animator.SetBool(parameter.nameHash, parameter.boolValue);
                                    break;
                                case AnimatorControllerParameterType.Int:
                                    animator.SetInteger(parameter.nameHash, parameter.intValue);
                                    break;
                                case AnimatorControllerParameterType.Float:
                                    animator.SetFloat(parameter.nameHash, parameter.floatValue);
                                    break;
                            }
                        }
                    }
                    if (state.layers != null)
                    {
                        for (int layer = 0; layer < state.layers.Length; layer++)
                        {
                            WorldAnimatorLayerState layerState = state.layers[layer];
                            if (layerState == null || layerState.layerIndex < 0 || layerState.layerIndex >= animator.layerCount)
                                continue;
                            animator.SetLayerWeight(layerState.layerIndex, layerState.weight);
                            // A hash of 0 means no state to match, so only the layer weight is
                            // applied.
                            if (layerState.stateHash == 0) continue;

                            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(layerState.layerIndex);
                            if (current.fullPathHash != layerState.stateHash)
                            {
                                // A different state is entered with a 0.08-second fixed-time
                                // crossfade, starting at the sender's normalized time offset.
                                animator.CrossFadeInFixedTime(
                                    layerState.stateHash, 0.08f, layerState.layerIndex,
                                    layerState.normalizedTime);
                                continue;
                            }

                            // Within the same state, a drift above 0.2 triggers a hard Play. For
                            // looping states the wrap is taken into account. Example: local 0.95
                            // against target 0.05 gives 0.9, reduced to min(0.9, 0.1) = 0.1, so no
                            // snap.
                            float delta = Mathf.Abs(current.normalizedTime - layerState.normalizedTime);
                            if (current.loop)
                            {
                                float localImpl = Mathf.Repeat(current.normalizedTime, 1f);
                                float localTarget = Mathf.Repeat(layerState.normalizedTime, 1f);
                                delta = Mathf.Abs(localImpl - localTarget);
                                delta = Mathf.Min(delta, 1f - delta);
                            }
                            if (delta > 0.2f)
                                animator.Play(
                                    layerState.stateHash,
                                    layerState.layerIndex,
                                    layerState.normalizedTime);
                        }
                    }
                    // Enabled is applied last, so an Animator that ends disabled still gets its
                    // parameters and states first.
                    animator.enabled = state.enabled;
                }
                catch (Exception ex)
                {
                    allApplied = false;
                    DiagnosticLog.Verbose("WorldStoryObjectSync: could not apply Animator '" + state.animatorPath + "': " + ex.GetType().Name + ".");
                }
            }
            return allApplied;
        }

        private void SyncQuestsFromCache()
        {
            // Skipped entirely once the snapshot budget ran out in the tracked pass. The quest
            // pass then resumes on the next Tick.
            if (_fullSnapshotPending && _fullSnapshotBudgetExceeded) return;
            if (!_questCacheBuilt || Time.unscaledTime >= _nextQuestsRecacheTime)
            {
                try
                {
                    RebuildQuestsCache();
                }
                catch (Exception ex)
                {
                    if (_fullSnapshotPending) _fullSnapshotHadError = true;
                    DiagnosticLog.Warning("WorldStoryObjectSync: quest cache rebuild failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            for (int i = 0; i < _cachedQuestsNodes.Count; i++)
            {
                if (_fullSnapshotPending && _fullSnapshotBudgetExceeded) break;
                var kv = _cachedQuestsNodes[i];
                if (kv.Value == null) continue;
                try
                {
                    SyncObject(kv.Key, kv.Value);
                }
                catch (Exception ex)
                {
                    if (_fullSnapshotPending) _fullSnapshotHadError = true;
                    DiagnosticLog.Warning("WorldStoryObjectSync: quest object sync failed for '" + kv.Key + "': " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private void RebuildQuestsCache()
        {
            // Scene 5 re-walks the Quests tree more often than other scenes.
            _nextQuestsRecacheTime = Time.unscaledTime +
                (IsScene5StartHorror() ? Scene5QuestRecacheInterval : QuestsRecacheInterval);
            _cachedQuestsNodes.Clear();
            // Marked as built before the lookups, so a missing World or Quests is retried only
            // after the interval above.
            _questCacheBuilt = true;

            GameObject worldRoot = GameObject.Find("World");
            if (worldRoot == null)
            {
                WarnMissingQuestTree("World root GameObject was not found.");
                return;
            }
            Transform questsTransform = worldRoot.transform.Find("Quests");
            if (questsTransform == null)
            {
                WarnMissingQuestTree("World/Quests was not found.");
                return;
            }

            CollectQuestsSubtree(questsTransform, _cachedQuestsNodes);
            DiagnosticLog.Info("WorldStoryObjectSync: cached " + _cachedQuestsNodes.Count + " Quests node(s) including dialogue hierarchy state.");
        }

        private void WarnMissingQuestTree(string reason)
        {
            // Keeps this warning to at most one every 5 seconds.
            if (Time.unscaledTime < _nextMissingQuestTreeLogTime) return;
            _nextMissingQuestTreeLogTime = Time.unscaledTime + 5f;
            DiagnosticLog.Warning("WorldStoryObjectSync: cannot snapshot quest objects: " + reason);
        }

        private void CollectQuestsSubtree(Transform node, List<KeyValuePair<string, GameObject>> output)
        {
            // Preorder walk that includes the Quests node itself. A local-only or interface node
            // drops its whole subtree, because the walk stops there.
            if (node == null) return;
            string path = LocalPlayerLocator.GetPath(node);
            if (IsLocalOnlyMultiplayerPath(path) || IsLocalOnlyInterfaceObject(node.gameObject))
                return;
            if (!string.IsNullOrEmpty(path))
                RegisterTrackedPath(path, node.gameObject);
            output.Add(new KeyValuePair<string, GameObject>(path, node.gameObject));
            for (int i = 0; i < node.childCount; i++)
                CollectQuestsSubtree(node.GetChild(i), output);
        }

        private static bool SubtreeHasDialogue3DText(GameObject go)
        {
            // Stops at the first node found carrying Dialogue_3DText.
            if (go == null) return false;
            return SubtreeHasDialogue3DTextRecursive(go.transform);
        }

        private static bool SubtreeHasDialogue3DTextRecursive(Transform t)
        {
            if (t == null) return false;
            if (NodeHasDialogue3DText(t.gameObject)) return true;
            int n = t.childCount;
            for (int i = 0; i < n; i++)
            {
                Transform c = t.GetChild(i);
                if (c == null) continue;
                if (SubtreeHasDialogue3DTextRecursive(c)) return true;
            }
            return false;
        }

        private static bool NodeHasDialogue3DText(GameObject go)
        {
            // Matches by the component type's simple name, so a component that cannot be read
            // counts as absent.
            if (go == null) return false;
            Component[] components;
            try
            {
                components = go.GetComponents<Component>();
            }
            catch
            {
                return false;
            }
            if (components == null)
                return false;
            for (int i = 0; i < components.Length; i++)
            {
                Component c = components[i];
                if (c == null) continue;
                if (c.GetType().Name == "Dialogue_3DText")
                    return true;
            }
            return false;
        }

        private void SyncObject(string path, GameObject go)
        {
            // Decides per object whether to send its state. It respects the snapshot budget,
            // terminal disables, door ownership and the rule that clients only send real
            // transitions. When it sends, the sender's position goes along, plus Animator,
            // transform and audio data for the special roots.
            if (go == null ||
                IsLocalOnlyMultiplayerPath(path) ||
                IsLocalOnlyInterfaceObject(go) ||
                MinigameSync.ShouldBypassWorldStorySync(path)) return;

            // A full snapshot must never enqueue the whole tracked tree at once.
            // Process a bounded slice; the tick keeps the snapshot pending until
            // every tracked object gets its turn.
            if (_fullSnapshotPending)
            {
                // In snapshot mode, a path already sent in this snapshot is skipped. The first
                // path past the per-tick budget sets the exceeded flag and stops further sends
                // until the next Tick.
                if (_fullSnapshotBudgetExceeded) return;
                if (_fullSnapshotPathsSent.Contains(path)) return;
                if (_fullSnapshotSentCount >= MaxFullSnapshotStatesPerFrame)
                {
                    _fullSnapshotBudgetExceeded = true;
                    return;
                }
            }

            // A terminal path is forced back off locally through the remote-apply guard, so the
            // SetActive patches stay silent, and it is not sent from here.
            if (_terminallyDisabledPaths.Contains(path))
            {
                if (go.activeSelf) SetActiveFromRemote(go, false);
                lastKnownActive[path] = false;
                return;
            }

            bool current = go.activeSelf;
            bool hadLast = lastKnownActive.TryGetValue(path, out bool last);

            // Same path, same state → nothing to do, unless we're mid-snapshot and
            // still owe this path a transmit from the capped queue above.
            if (hadLast && last == current && !_fullSnapshotPending) return;

            // A transition needs a previous value. The first sighting of a path therefore never
            // counts as one.
            bool wasTransition = hadLast && last != current;

            if (IsScene5BasementDoorPath(path) && IsMultiplayerSessionActive() &&
                !CanPublishBasementDoorState())
            {
                // Receive-only: only the door owner publishes; just refresh the shadow value.
                lastKnownActive[path] = current;
                return;
            }

            if (IsMultiplayerSessionActive() && !MitaHost.IsHost && !wasTransition)
            {
                // Clients never echo unchanged state; only real transitions are sent.
                lastKnownActive[path] = current;
                return;
            }

            // A switch to off sends a plain inactive state with no payload. Explicit kill paths
            // are made terminal instead.
            if (wasTransition && !current && IsMultiplayerSessionActive())
            {
                if (ExplicitKillPaths.Contains(path))
                {
                    // Loose Scene 4 loading artifacts are deliberately killed, not mirrored.
                    MarkTerminallyDisabled(path, go, broadcast: true, "sampled inactive transition");
                    return;
                }

                BroadcastStoryObjectState(path, go, active: false, terminal: false);
                return;
            }

            // The sender's position travels with the state so a receiver can use it for trigger
            // teleports.
            UnityEngine.Transform local = LocalPlayerLocator.FindHardcodedPlayerPath();
            NetVector3 pos = default(NetVector3);
            if (local != null) pos = NetVector3.FromUnity(local.position);

            var state = new WorldStoryObjectState
            {
                senderId = localPlayerId,
                sceneName = lastSceneName,
                path = path,
                isActive = current,
                isTerminalDisabled = _terminallyDisabledPaths.Contains(path),
                senderPosition = pos
            };
            // Only wardrobe, final-click and Scene 5 stream roots carry Animator state.
            if (IsWardrobeRootPath(path) || IsMitaFinalClickPath(path) ||
                (IsScene5StartHorror() && IsScene5StreamRoot(path)))
                state.animators = CaptureAnimatorStates(go);
            if (IsScene5BasementDoorRootPath(path))
            {
                state.transforms = CaptureHierarchyTransforms(go);
                state.audioSources = CaptureAudioSources(go);
            }

            dispatcher.SendStoryObjectState(state);
            lastKnownActive[path] = current;
            // Snapshot counters advance only for states actually sent, so skipped paths do not use
            // up the budget.
            if (_fullSnapshotPending)
            {
                _fullSnapshotSentCount++;
                _fullSnapshotTotalSentCount++;
                _fullSnapshotPathsSent.Add(path);
            }

            // Extra transmit log for Scene 4 transitions only.
            if (wasTransition && sceneNameIsStartSecret())
            {
                DiagnosticLog.Info("[WORLD-STORY-TX] scene='" + lastSceneName + "' path='" + path +
                    "' activeSelf=" + last + "->" + current +
                    " activeInHierarchy=" + (go != null ? go.activeInHierarchy.ToString() : "<missing>") + ".");
            }

            if (!loggedFirstSend)
            {
                loggedFirstSend = true;
                DiagnosticLog.Info("WorldStoryObjectSync: first send '" + path + "' = " + current);
            }
        }

        // ---------- Receive + apply ----------

        /// <summary>
        /// Apply a sender's story state to the local copy of the object.
        /// </summary>
        private void OnRemoteStoryObjectState(WorldStoryObjectState state)
        {
            // Filters in order: self-echo, scene mismatch, snapshot states not from the host (and
            // any snapshot state on the host), door ownership, stale Scene 5 sequences, local-only
            // paths and minigame-owned paths. Surviving states are applied, and each outcome is
            // fed to RecordLoadingSnapshotState.
            if (state == null || string.IsNullOrEmpty(state.path)) return;
            if (!string.IsNullOrEmpty(localPlayerId) && state.senderId == localPlayerId)
                return;       // self-echo
            // Accept only states authored for the scene this peer is in.
            if (state.sceneName != SceneManager.GetActiveScene().name) return;
            if (state.isSnapshot)
            {
                // Snapshot generations are host-authored. The host ignores them, and clients
                // accept them only from the host.
                if (MitaHost.IsHost || state.senderId != MitaHost.HostPlayerId) return;
            }
            if (IsScene5BasementDoorPath(state.path) && !CanAcceptBasementDoorStateFrom(state.senderId))
                return;
            // Scene 5 stream states carry a per-producer monotonic sequence so an
            // older pose cannot overwrite the same producer's newer one.
            if (state.scene5Sequence > 0)
            {
                // A sequenced state must be a Scene 5 stream root while in Scene 5. Its sequence
                // is then checked per sender. Example: after 12 from one sender, 12 is dropped and
                // 13 is accepted.
                if (!IsScene5StartHorror() || !IsScene5StreamRoot(state.path)) return;
                if (_lastScene5SequenceBySender.TryGetValue(state.senderId, out long previous) &&
                    state.scene5Sequence <= previous) return;
                _lastScene5SequenceBySender[state.senderId] = state.scene5Sequence;
            }
            if (IsLocalOnlyMultiplayerPath(state.path))
            {
                // Local-only paths are not applied, but they count as applied for the loading
                // snapshot, so the generation can still complete.
                RecordLoadingSnapshotState(state, applied: true);
                return;
            }
            if (MinigameSync.ShouldBypassWorldStorySync(state.path)) return;
            if (!MinigameSync.ShouldAcceptRemoteWorldStoryState(state.path, state.senderId))
            {
                // States refused by the minigame sync also count as applied, for the same reason.
                RecordLoadingSnapshotState(state, applied: true);
                return;
            }

            try
            {
                // A path already terminal locally stays off, and the state counts as applied.
                if (_terminallyDisabledPaths.Contains(state.path))
                {
                    RecordLoadingSnapshotState(state, applied: true);
                    return;
                }
                // A remote terminal disable takes effect only for explicit kill paths within a
                // session. It marks the path without resending, then switches the object off
                // through the guard.
                if (state.isTerminalDisabled &&
                    ExplicitKillPaths.Contains(state.path) &&
                    IsMultiplayerSessionActive())
                {
                    GameObject terminalGo = FindByPath(state.path);
                    MarkTerminallyDisabled(state.path, terminalGo, broadcast: false, "remote terminal disable");
                    if (terminalGo != null && terminalGo.activeSelf) SetActiveFromRemote(terminalGo, false);
                    lastKnownActive[state.path] = false;
                    RecordLoadingSnapshotState(state, applied: true);
                    return;
                }

                var go = FindByPath(state.path);
                if (go == null)
                {
                    // If the object is missing in this scene, the record counts as not applied.
                    // The generation cannot complete, and this client's barrier waits for the
                    // timeout.
                    RecordLoadingSnapshotState(state, applied: false);
                    return; // path not present in THIS scene variant — expected for some paths
                }

                // The on/off state already matches, so only the shadow and the special payloads
                // are refreshed. The record counts as applied only if the Animator and transform
                // parts succeeded.
                if (go.activeSelf == state.isActive)
                {
                    lastKnownActive[state.path] = state.isActive;
                    bool appliedState = ApplyRemoteAnimatorState(state, go);
                    bool appliedTransform = ApplyRemoteTransformState(state, go);
                    ApplyRemoteAudioState(state, go);
                    RecordLoadingSnapshotState(state, applied: appliedState && appliedTransform);
                    return;
                }

                bool beforeActive = go.activeSelf;
                bool beforeInHierarchy = go.activeInHierarchy;
                // Applied through the guard so the SetActive patches do not broadcast it back.
                SetActiveFromRemote(go, state.isActive);
                bool afterActive = go.activeSelf;
                bool afterInHierarchy = go.activeInHierarchy;
                lastKnownActive[state.path] = state.isActive;
                bool appliedAnimator = ApplyRemoteAnimatorState(state, go);
                bool appliedTransformAfter = ApplyRemoteTransformState(state, go);
                ApplyRemoteAudioState(state, go);
                RecordLoadingSnapshotState(
                    state,
                    applied: afterActive == state.isActive && appliedAnimator && appliedTransformAfter);
                DiagnosticLog.Verbose("WorldStoryObjectSync: applied remote state '" + state.path + "' active=" + state.isActive + ".");

                if (string.Equals(state.sceneName, "Scene 4 - StartSecret", StringComparison.Ordinal) ||
                    string.Equals(SceneManager.GetActiveScene().name, "Scene 4 - StartSecret", StringComparison.Ordinal))
                {
                    DiagnosticLog.Info("[WORLD-STORY-APPLY] sender='" + state.senderId + "' scene='" + state.sceneName +
                        "' path='" + state.path + "' resolved='" + MitaBoneSync.GetNetworkPath(go.transform) +
                        "' activeSelf=" + beforeActive + "->" + afterActive +
                        " activeInHierarchy=" + beforeInHierarchy + "->" + afterInHierarchy +
                        " requested=" + state.isActive + ".");
                }

                // Only activations of trigger, spawn or teleport paths can move the local player.
                if (state.isActive && ShouldTeleportForPath(state.path))
                    TeleportLocalPlayerToSender(state);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: failed to apply remote state '" + state.path + "': " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private bool ApplyRemoteAnimatorState(WorldStoryObjectState state, GameObject go)
        {
            // Returns true when there is nothing to apply. Scene 5 stream roots accept Animator
            // data from any sender. Wardrobe and final-click roots accept it only from the host,
            // and other paths ignore it.
            if (state == null || state.animators == null || state.animators.Length == 0) return true;
            bool streamQuest = IsScene5StartHorror() && IsScene5StreamRoot(state.path);
            if (!streamQuest && state.senderId != MitaHost.HostPlayerId) return true;
            if (!IsWardrobeRootPath(state.path) && !IsMitaFinalClickPath(state.path) &&
                !streamQuest)
                return true;
            return ApplyAnimatorStates(go, state.animators);
        }

        private bool ApplyRemoteTransformState(WorldStoryObjectState state, GameObject go)
        {
            // Only applied in Scene 5, for MitaLegs paths and the door frame root. Targets are
            // found by path relative to the object, and non-finite values are rejected.
            if (state == null || state.transforms == null || state.transforms.Length == 0 ||
                !IsScene5StartHorror() ||
                (!IsScene5MitaLegsPath(state.path) && !IsScene5BasementDoorRootPath(state.path))) return true;
            if (go == null) return false;

            bool allApplied = true;
            for (int i = 0; i < state.transforms.Length; i++)
            {
                WorldTransformState transformState = state.transforms[i];
                if (transformState == null) continue;
                Transform target = string.IsNullOrEmpty(transformState.transformPath)
                    ? go.transform : go.transform.Find(transformState.transformPath);
                // A missing target or a bad value marks the result as not applied, but the
                // remaining entries are still processed.
                if (target == null) { allApplied = false; continue; }

                Vector3 position = transformState.position.ToUnity();
                Quaternion rotation = transformState.rotation.ToUnity();
                Vector3 localScale = transformState.localScale.ToUnity();
                if (!IsFinite(position) || !IsFinite(rotation) || !IsFinite(localScale))
                { allApplied = false; continue; }

                try
                {
                    // Position and rotation in one call.
                    target.SetPositionAndRotation(position, rotation);
                    target.localScale = localScale;
                }
                catch { allApplied = false; }
            }
            return allApplied;
        }

        private bool ApplyRemoteAudioState(WorldStoryObjectState state, GameObject go)
        {
            // Only applied in Scene 5 for the door frame root. Each source is found by relative
            // path and gets the sender's flags, volume, pitch and playback state.
            if (state == null || state.audioSources == null || state.audioSources.Length == 0 ||
                !IsScene5StartHorror() || !IsScene5BasementDoorRootPath(state.path)) return true;
            if (go == null) return false;

            bool allApplied = true;
            for (int i = 0; i < state.audioSources.Length; i++)
            {
                WorldAudioSourceState audioState = state.audioSources[i];
                if (audioState == null) continue;
                Transform target = string.IsNullOrEmpty(audioState.audioSourcePath)
                    ? go.transform : go.transform.Find(audioState.audioSourcePath);
                AudioSource source = target != null ? target.GetComponent<AudioSource>() : null;
                if (source == null) { allApplied = false; continue; }

                try
                {
                    // Never retarget a clip; a mismatched clip only marks the state
                    // as not applied.
                    if (!string.IsNullOrEmpty(audioState.clipName) && source.clip != null &&
                        !string.Equals(source.clip.name, audioState.clipName, StringComparison.Ordinal))
                    { allApplied = false; continue; }
                    source.enabled = audioState.enabled;
                    source.loop = audioState.loop;
                    source.mute = audioState.mute;
                    source.volume = audioState.volume;
                    source.pitch = audioState.pitch;
                    if (audioState.isPlaying)
                    {
                        // A stopped source starts at the sender's time. A playing source is only
                        // re-seeked when it drifts more than 0.2 s. Example: local 3.5 s against
                        // sender 3.6 s is left alone, and against 3.8 s it is set to 3.8 s.
                        if (!source.isPlaying)
                        {
                            source.time = Mathf.Max(0f, audioState.time);
                            source.Play();
                        }
                        else if (Mathf.Abs(source.time - audioState.time) > 0.2f)
                        {
                            source.time = Mathf.Max(0f, audioState.time);
                        }
                    }
                    else if (source.isPlaying)
                        source.Stop();
                }
                catch { allApplied = false; }
            }
            return allApplied;
        }

        private static bool IsFinite(Vector3 value)
        {
            // True when no component is NaN or infinite.
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        private static bool IsFinite(Quaternion value)
        {
            // Also rejects near-zero quaternions. The squared length must exceed 0.0001, meaning a
            // length above 0.01, because such a rotation cannot be used.
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z) &&
                   !float.IsNaN(value.w) && !float.IsInfinity(value.w) &&
                   value.x * value.x + value.y * value.y +
                   value.z * value.z + value.w * value.w > 0.0001f;
        }

        // ---------- SetActive Harmony patch ----------

        private static bool SetActivePrefix(GameObject __instance, bool value)
        {
            // Prefix for SetActive. It resolves and registers the path of a synchronized story
            // object, blocks activating a terminally disabled path, and sends the off state before
            // an active object is switched off. It always lets the call run otherwise. Remote
            // applies, interface objects and paths outside story sync pass straight through.
            WorldStoryObjectSync active = _active;
            if (active == null || _applyingRemoteStateDepth > 0 || !IsMultiplayerSessionActive() ||
                __instance == null) return true;
            if (IsLocalOnlyInterfaceObject(__instance)) return true;
            int instanceId;
            try { instanceId = __instance.GetInstanceID(); }
            catch { return true; }
            string path;
            if (!active._trackedPathByObjectId.TryGetValue(instanceId, out path))
            {
                try { path = LocalPlayerLocator.GetPath(__instance.transform); }
                catch { return true; }
                if (IsLocalOnlyMultiplayerPath(path)) return true;
                // Unknown objects are registered only if their path is a story path, so later
                // calls on them skip the parent walk.
                if (!IsSynchronizedStoryPath(path))
                    return true;
                active.RegisterTrackedPath(path, __instance);
            }
            if (IsLocalOnlyMultiplayerPath(path)) return true;
            if (MinigameSync.ShouldBypassWorldStorySync(path)) return true;

            if (value)
            {
                // Returning false skips the game's SetActive(true), so a terminal path cannot come
                // back on.
                return !active._terminallyDisabledPaths.Contains(path);
            }

            bool wasActive;
            try { wasActive = __instance.activeSelf; }
            catch { return true; }
            // Only a real on-to-off change is sent. Explicit kill paths become terminal instead,
            // which is also broadcast.
            if (wasActive)
            {
                if (ExplicitKillPaths.Contains(path))
                    active.MarkTerminallyDisabled(path, __instance, broadcast: true, "GameObject.SetActive(false)");
                else
                    active.BroadcastStoryObjectState(path, __instance, active: false, terminal: false);
            }
            return true;
        }

        private static void SetActivePostfix(GameObject __instance, bool value)
        {
            WorldStoryObjectSync active = _active;
            // Postfix for SetActive(true) only. It runs after the game's call, so activeSelf
            // already reflects the result.
            if (active == null || !value || _applyingRemoteStateDepth > 0 ||
                !IsMultiplayerSessionActive() || __instance == null) return;
            if (IsLocalOnlyInterfaceObject(__instance)) return;

            try
            {
                int instanceId = __instance.GetInstanceID();
                string path;
                if (!active._trackedPathByObjectId.TryGetValue(instanceId, out path))
                {
                    path = LocalPlayerLocator.GetPath(__instance.transform);
                    if (IsLocalOnlyMultiplayerPath(path)) return;
                    if (!IsSynchronizedStoryPath(path))
                        return;
                    active.RegisterTrackedPath(path, __instance);
                }
                if (IsLocalOnlyMultiplayerPath(path) ||
                    MinigameSync.ShouldBypassWorldStorySync(path) ||
                    !IsSynchronizedStoryPath(path))
                    return;

                // Nothing is sent when the object did not end up active, for example when a game
                // prefix refused the change.
                if (active._terminallyDisabledPaths.Contains(path) || !__instance.activeSelf)
                    return;
                // Transition-only transmit: an object already known to be active is
                // not re-sent; the periodic sampling catches receivers that missed it.
                if (active.lastKnownActive.TryGetValue(path, out bool lastActive) && lastActive)
                    return;

                active.BroadcastStoryObjectState(path, __instance, active: true, terminal: false);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: failed to broadcast SetActive(true): " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void RegisterTrackedPath(string path, GameObject go)
        {
            // The last path registered for an instance ID wins. Objects whose ID cannot be read
            // are skipped silently.
            if (string.IsNullOrEmpty(path) || go == null) return;
            try { _trackedPathByObjectId[go.GetInstanceID()] = path; } catch { }
        }

        private void MarkTerminallyDisabled(string path, GameObject go, bool broadcast, string reason)
        {
            // Adds the path to the terminal set and forces its shadow off. It broadcasts only the
            // first time the path is added. For Scene 4 explicit kill paths it also destroys the
            // object.
            if (string.IsNullOrEmpty(path) || IsLocalOnlyMultiplayerPath(path) ||
                IsLocalOnlyInterfaceObject(go))
                return;
            bool added = _terminallyDisabledPaths.Add(path);
            lastKnownActive[path] = false;
            if (go != null) RegisterTrackedPath(path, go);
            if (added && broadcast && dispatcher != null)
            {
                UnityEngine.Transform local = LocalPlayerLocator.FindHardcodedPlayerPath();
                var state = new WorldStoryObjectState
                {
                    senderId = localPlayerId,
                    sceneName = SceneManager.GetActiveScene().name,
                    path = path,
                    isActive = false,
                    isTerminalDisabled = true
                };
                if (local != null) state.senderPosition = NetVector3.FromUnity(local.position);
                dispatcher.SendStoryObjectState(state);
            }
            if (added)
                DiagnosticLog.Info("WorldStoryObjectSync: terminally disabled '" + path + "' (" + reason + ").");
            // Runs on every call, not only the first. KillExplicitOffender applies its own Scene 4
            // and kill-path checks.
            KillExplicitOffender(path, go);
        }

        private void BroadcastStoryObjectState(string path, GameObject go, bool active, bool terminal)
        {
            // Immediate send used by the SetActive patches and SyncObject's off transitions.
            // Non-owners never send door paths. Special roots carry the same payloads as in
            // SyncObject.
            if (string.IsNullOrEmpty(path) || IsLocalOnlyMultiplayerPath(path) ||
                IsLocalOnlyInterfaceObject(go) ||
                dispatcher == null)
                return;
            if (IsScene5BasementDoorPath(path) && IsMultiplayerSessionActive() &&
                !CanPublishBasementDoorState()) return;
            UnityEngine.Transform local = LocalPlayerLocator.FindHardcodedPlayerPath();
            var state = new WorldStoryObjectState
            {
                senderId = localPlayerId,
                sceneName = SceneManager.GetActiveScene().name,
                path = path,
                isActive = active,
                isTerminalDisabled = terminal
            };
            if (go != null && (IsWardrobeRootPath(path) || IsMitaFinalClickPath(path) ||
                (IsScene5StartHorror() && IsScene5StreamRoot(path))))
                state.animators = CaptureAnimatorStates(go);
            if (go != null && IsScene5BasementDoorRootPath(path))
            {
                state.transforms = CaptureHierarchyTransforms(go);
                state.audioSources = CaptureAudioSources(go);
            }
            if (local != null) state.senderPosition = NetVector3.FromUnity(local.position);
            dispatcher.SendStoryObjectState(state);
            // The shadow is updated right away, so the next sampling pass does not resend this
            // transition.
            lastKnownActive[path] = active;
            if (sceneNameIsStartSecret())
            {
                DiagnosticLog.Info("[WORLD-STORY-TX] scene='" + lastSceneName + "' path='" + path +
                    "' activeSelf=" + (go != null ? go.activeSelf.ToString() : "<missing>") +
                    "->" + active + " terminal=" + terminal + ".");
            }
        }

        private void BroadcastTerminalDisabledStates()
        {
            // Resends every terminal path as inactive and terminal. Sends are counted toward the
            // snapshot totals but not limited by the per-tick budget.
            if (dispatcher == null || _terminallyDisabledPaths.Count == 0) return;
            UnityEngine.Transform local = LocalPlayerLocator.FindHardcodedPlayerPath();
            NetVector3 pos = default(NetVector3);
            if (local != null) pos = NetVector3.FromUnity(local.position);
            foreach (string path in _terminallyDisabledPaths)
            {
                if (IsLocalOnlyMultiplayerPath(path)) continue;
                dispatcher.SendStoryObjectState(new WorldStoryObjectState
                {
                    senderId = localPlayerId,
                    sceneName = lastSceneName,
                    path = path,
                    isActive = false,
                    isTerminalDisabled = true,
                    senderPosition = pos
                });
                _fullSnapshotSentCount++;
                _fullSnapshotTotalSentCount++;
            }
        }

        private void KillExplicitOffender(string path, GameObject go)
        {
            // Only in a Scene 4 session and only for explicit kill paths. The object is switched
            // off through the guard, then destroyed.
            if (go == null || !IsMultiplayerSessionActive() || !IsStartSecretSceneActive() || !ExplicitKillPaths.Contains(path))
                return;
            GameObject offender = go;
            if (offender == null) return;
            try
            {
                if (offender.activeSelf) SetActiveFromRemote(offender, false);
                UnityEngine.Object.Destroy(offender);
                DiagnosticLog.Warning("WorldStoryObjectSync: destroyed Scene 4 offender '" + path + "' (target='" + offender.name + "').");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldStoryObjectSync: could not destroy Scene 4 offender '" + path + "': " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void SetActiveFromRemote(GameObject go, bool value)
        {
            // Wraps SetActive in the reentrancy counter, so both patches ignore the call. The
            // finally block restores the counter even if SetActive throws.
            if (go == null) return;
            _applyingRemoteStateDepth++;
            try { go.SetActive(value); }
            finally { _applyingRemoteStateDepth--; }
        }

        private static bool IsMultiplayerSessionActive()
        {
            // A session counts as active only with a lobby session and a connected relay.
            return Runtime.Lobby.SessionController.Active != null &&
                   MiSideMultiplayerPlugin.IsRelayConnected();
        }

        private static bool IsStartSecretSceneActive()
        {
            return string.Equals(SceneManager.GetActiveScene().name, "Scene 4 - StartSecret", StringComparison.Ordinal);
        }

        private static bool ShouldTeleportForPath(string path)
        {
            // Substring checks ignore case. Example: ".../TriggerRoom Kitchen" qualifies, and
            // ".../Door" does not.
            if (string.IsNullOrEmpty(path)) return false;
            // Only explicit trigger/spawn/teleport paths move the local player.
            if (path.IndexOf("TriggerRoom", StringComparison.OrdinalIgnoreCase) < 0 &&
                path.IndexOf("SpawnPoint", StringComparison.OrdinalIgnoreCase) < 0 &&
                path.IndexOf("Teleport", StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private bool sceneNameIsStartSecret()
        {
            return string.Equals(lastSceneName, "Scene 4 - StartSecret", StringComparison.Ordinal);
        }

        private void TeleportLocalPlayerToSender(WorldStoryObjectState state)
        {
            // Moves the local player to the sender's position when a trigger path activates
            // remotely. Each path has its own 10-second cooldown. Example: after a teleport at 100
            // s, a repeat at 105 s is ignored and one at 110 s goes through.
            UnityEngine.Transform local = LocalPlayerLocator.FindHardcodedPlayerPath();
            if (local == null) return;

            // Key per path, so each trigger has its own cooldown regardless of sender.
            float now = Time.unscaledTime;
            if (_lastTeleportByPath.TryGetValue(state.path, out float lastTs) &&
                now - lastTs < TeleportPathCooldown)
                return;

            UnityEngine.Vector3 target = state.senderPosition.ToUnity();
            // Only move when the sender actually carried a position.
            if (target == UnityEngine.Vector3.zero) return;

            // Reject positions below the playable floor.
            if (target.y < -1f) return;

            // Ignore senders that are already close to the local player.
            if (UnityEngine.Vector3.Distance(local.position, target) < PostLoadGateTimeoutSeconds) return;

            // The cooldown starts only when a teleport really happens.
            _lastTeleportByPath[state.path] = now;
            DiagnosticLog.Info("WorldStoryObjectSync: teleported local player to '" + state.senderId + "' for quest '" + state.path + "' (cooldown " + TeleportPathCooldown + "s)");
            local.position = target;
        }

        // ---------- Helpers ----------

        private static bool IsSynchronizedStoryPath(string path)
        {
            // A path is synchronized when it is not local-only or minigame-owned and lies under
            // World/Quests/, on a wardrobe or basement door path, or at or under a known bedroom
            // wardrobe path.
            if (string.IsNullOrEmpty(path) || IsLocalOnlyMultiplayerPath(path)) return false;
            if (MinigameSync.ShouldBypassWorldStorySync(path)) return false;
            if (path.StartsWith("World/Quests/", StringComparison.Ordinal)) return true;
            if (IsWardrobeSyncPath(path) || IsScene5BasementDoorPath(path)) return true;
            for (int i = 0; i < BedroomWardrobePathCandidates.Length; i++)
            {
                string candidate = BedroomWardrobePathCandidates[i];
                if (string.Equals(path, candidate, StringComparison.Ordinal) ||
                    path.StartsWith(candidate + "/", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static bool IsMitaFinalClickPath(string path)
        {
            // Exact, case-sensitive match on the leaf name, only under World/Quests/.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("World/Quests/", StringComparison.Ordinal))
                return false;
            int slash = path.LastIndexOf('/');
            string name = slash >= 0 ? path.Substring(slash + 1) : path;
            return string.Equals(name, MitaFinalClickObjectName, StringComparison.Ordinal);
        }

        private static bool IsLocalOnlyMultiplayerPath(string path)
        {
            return IsLocalOnlyInterfacePath(path) || IsLocalOnlyPrologueQuestPath(path);
        }

        /// <summary>
        /// The opening prologue runs identically and independently on every peer,
        /// so its quest roots are treated as local-only.
        /// </summary>
        internal static bool IsLocalOnlyPrologueQuestPath(string path)
        {
            // Slashes are normalized and trimmed before the check. Example: "/World/Quests/X/Y"
            // becomes "World/Quests/X/Y", its root segment is "X", and the path is local-only when
            // "X" is in LocalOnlyPrologueQuestRoots.
            if (string.IsNullOrEmpty(path)) return false;
            string normalized = path.Replace('\\', '/').Trim('/');
            const string prefix = "World/Quests/";
            if (!normalized.StartsWith(prefix, StringComparison.Ordinal)) return false;
            int start = prefix.Length;
            int end = normalized.IndexOf('/', start);
            string root = end >= 0
                ? normalized.Substring(start, end - start)
                : normalized.Substring(start);
            return LocalOnlyPrologueQuestRoots.Contains(root);
        }

        private static bool IsLocalOnlyInterfacePath(string path)
        {
            // Any GameController segment directly followed by Interface or InterfaceUp,
            // case-insensitive, makes the path local-only. The i + 1 bound ensures a following
            // segment exists. Example: "Root/GameController/Interface/Button" is local-only.
            if (string.IsNullOrEmpty(path)) return false;
            string normalized = path.Replace('\\', '/').Trim('/');
            string[] parts = normalized.Split('/');
            for (int i = 0; i + 1 < parts.Length; i++)
            {
                if (string.Equals(parts[i], "GameController", StringComparison.OrdinalIgnoreCase))
                {
                    for (int j = 0; j < LocalOnlyInterfaceRoots.Length; j++)
                    {
                        if (string.Equals(
                            parts[i + 1], LocalOnlyInterfaceRoots[j], StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            return false;
        }

        private static bool IsLocalOnlyInterfaceObject(GameObject go)
        {
            // Walks up the real parents first, then falls back to the path check. A failure while
            // walking counts as not local-only.
            if (go == null) return false;
            try
            {
                Transform cursor = go.transform;
                while (cursor != null && cursor.parent != null)
                {
                    if (string.Equals(
                            cursor.parent.name,
                            "GameController",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        for (int i = 0; i < LocalOnlyInterfaceRoots.Length; i++)
                        {
                            if (string.Equals(
                                    cursor.name,
                                    LocalOnlyInterfaceRoots[i],
                                    StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                    cursor = cursor.parent;
                }
                return IsLocalOnlyInterfacePath(LocalPlayerLocator.GetPath(go.transform));
            }
            catch { return false; }
        }

        private static bool IsBedroomWardrobeRootPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            for (int i = 0; i < BedroomWardrobePathCandidates.Length; i++)
            {
                if (string.Equals(path, BedroomWardrobePathCandidates[i], StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static GameObject FindBedroomWardrobe()
        {
            // Returns the first candidate path that exists in the active scene, or null.
            for (int i = 0; i < BedroomWardrobePathCandidates.Length; i++)
            {
                GameObject go = FindByPath(BedroomWardrobePathCandidates[i]);
                if (go != null) return go;
            }
            return null;
        }

        private static GameObject FindByPath(string path)
        {
            // The first segment must equal a root object's name exactly. The rest is resolved with
            // Transform.Find one segment at a time, and several roots with the same name are tried
            // in turn. Example: "World/House/X" finds root World, then House, then X.
            if (string.IsNullOrEmpty(path)) return null;
            string[] parts = path.Split('/');
            if (parts.Length == 0) return null;

            var scene = SceneManager.GetActiveScene();
            var roots = (GameObject[])scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i].name != parts[0]) continue;
                var t = roots[i].transform;
                bool ok = true;
                for (int j = 1; j < parts.Length; j++)
                {
                    t = t.Find(parts[j]);
                    if (t == null) { ok = false; break; }
                }
                if (ok && t != null) return t.gameObject;
            }
            return null;
        }

        /// <summary>
        /// The wire payloads of the custom events. They are plain public fields, serialized because
        /// SnapshotJsonOptions sets IncludeFields.
        /// </summary>
        private sealed class SnapshotRequest
        {
            public string playerId;
            public string sceneName;
        }

        private sealed class SnapshotComplete
        {
            public string senderId;
            public string sceneName;
            public string snapshotId;
            public int stateCount;
        }

        private sealed class SnapshotAck
        {
            public string playerId;
            public string sceneName;
            public string snapshotId;
            public int stateCount;
        }

        private sealed class SnapshotRelease
        {
            public string senderId;
            public string sceneName;
            public string snapshotId;
        }

        private sealed class BasementDoorEventMessage
        {
            public string senderId;
            public string sceneName;
            public string path;
            public int eventIndex;
            public long sequence;
        }
    }
}
