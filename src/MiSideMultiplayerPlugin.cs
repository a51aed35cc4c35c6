/*
 * Starts the multiplayer plug-in and then drives it every frame. Load binds the settings,
 * registers the injected component types, applies the Harmony patches, builds the sync objects and
 * creates the two runtime GameObjects. From then on the runtime component calls TickRuntime,
 * LateTickRuntime and DrawRuntimeGui. The relay link lives in static fields: Dial replaces it, and
 * TickRelay pumps it, points every sync object at it once it is ready, moves a failing central
 * dial on to the next endpoint, and reports a drop. Menus reach the link only through the static
 * connect, disconnect and query methods.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Credits;
using MiSideMultiplayer.API.Events;
using MiSideMultiplayer.API.Notifications;
using MiSideMultiplayer.API.Patchers;
using MiSideMultiplayer.API.Patches;
using MiSideMultiplayer.Runtime;
using MiSideMultiplayer.Runtime.Loading;
using MiSideMultiplayer.Runtime.Lobby;
using MiSideMultiplayer.Runtime.Menu;
using MiSideMultiplayer.Runtime.Menu.Music;
using MiSideMultiplayer.Runtime.Menu.Patches;
using MiSideMultiplayer.Runtime.Menu.UI;
using MiSideMultiplayer.Runtime.Sync;
using MiSideMultiplayer.Runtime.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// The BepInEx entry point. Load registers the injected types, applies every patch, creates the
    /// runtime object whose Update/LateUpdate/OnGUI pump the plug-in, and owns the relay link: one
    /// RpcDispatcher per connection, replaced on every connect.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class MiSideMultiplayerPlugin : BasePlugin
    {
        /// <summary>
        /// PluginGuid is also the Harmony id in Load, and PluginVersion is sent in every handshake.
        /// </summary>
        public const string PluginGuid = "com.miside.multiplayer";
        public const string PluginName = "MiSideMultiplayer";
        public const string PluginVersion = "1.0.2-beta.1";

        /// <summary>
        /// The Port setting's default, and the value GetRelayPort returns before Load has bound
        /// that setting.
        /// </summary>
        private const int DefaultRelayPort = 24805;
        /// <summary>
        /// Passed to the Mita sampler as its rate each time a new link is configured.
        /// </summary>
        private const float MitaSampleRate = 10f;

        private static ConfigEntry<string> _playerId;
        private static ConfigEntry<string> _displayName;
        private static ConfigEntry<bool> _debugLogging;
        private static ConfigEntry<bool> _hideNativeLoadingUI;
        private static ConfigEntry<string> _relayHost;
        private static ConfigEntry<int> _relayPort;
        private static ConfigEntry<string> _centralHost;
        private static ConfigEntry<string> _puppetVisualRoots;

        // The relay link. A connect replaces it; a central connect fails over endpoint by endpoint.
        private static RpcDispatcher _dispatcher;
        /// <summary>
        /// True when the current link was dialled by the public-lobby scan; TickRelay then drops
        /// that link without showing an error.
        /// </summary>
        private static bool _directoryScan;
        /// <summary>
        /// How many more central endpoints a failing dial may move on to. ConnectToCentral sets it
        /// to the endpoint count minus one, so each endpoint is tried at most once per connect;
        /// every other connect path sets it to zero.
        /// </summary>
        private static int _failoversLeft;
        /// <summary>
        /// Unscaled time of the last dial, so the handshake timeout keeps running while the game is
        /// paused or slowed.
        /// </summary>
        private static float _dialStartedAt;
        /// <summary>
        /// The link the sync objects were last configured with; comparing against it limits
        /// configuration to once per link rather than every frame.
        /// </summary>
        private static RpcDispatcher _configuredDispatcher;
        /// <summary>
        /// Mirrors whether the low-connection banner is shown, so Show and Hide are called only
        /// when the state flips.
        /// </summary>
        private static bool _lowConnectionShown;

        // The sync objects, created at Load and configured with each new dispatcher.
        private static MitaController _mitaController;
        private static MitaSampler _mitaSampler;
        private static WorldStoryObjectSync _worldStorySync;
        private static MinigameSync _minigameSync;
        private static HeldItemSync _heldItemSync;
        private static PuppetProximityFade _proximityFade;
        private static PlayerDisplayName _playerDisplayName;

        public override void Load()
        {
            // The id is generated on first run as 32 hex digits (Guid format "N") and written back
            // to the setting, so later runs reuse it; every dial and sync object reads it through
            // GetLocalPlayerId.
            _playerId = Config.Bind("General", "PlayerId", "", "Made once and kept: this player's id in every session.");
            if (string.IsNullOrWhiteSpace(_playerId.Value)) _playerId.Value = Guid.NewGuid().ToString("N");
            _displayName = Config.Bind("General", "DisplayName", "", "The name other players see.");
            _debugLogging = Config.Bind("General", "DebugLogging", false, "Writes the verbose diagnostic lines.");
            _hideNativeLoadingUI = Config.Bind("Loading", "HideNativeLoadingUI", true, "Hides the game's own loading screen during a shared load.");
            _relayHost = Config.Bind("Relay", "Host", "127.0.0.1", "The Direct Connect relay's address.");
            _relayPort = Config.Bind("Relay", "Port", DefaultRelayPort, "The Direct Connect relay's port.");
            _centralHost = Config.Bind("Relay", "CentralHost", "", "The address of the central relays and the version server; empty uses the built-in addresses.");
            _puppetVisualRoots = Config.Bind("Puppets", "VisualRootCandidates", "Person", "Paths under the local player, tried in order, whose copy shows another player.");
            // Applied here so that verbose lines written during patching already follow the
            // setting; SetDebugLogging changes it later.
            DiagnosticLog.VerboseEnabled = _debugLogging.Value;

            // Must run before the AddComponent calls below, because Il2CppInterop can add a
            // managed component only after its type is registered with the IL2CPP runtime.
            RegisterInjectedTypes();

            var harmony = new Harmony(PluginGuid);
            HostDepartureHook.Initialize(harmony);
            SceneLoadingHook.Initialize(harmony);
            SceneManagerHook.Initialize(harmony);
            LoadingScreenProbe.Initialize(harmony);
            SceneLoadTrace.Initialize(harmony);
            FastMenuMultiplayerPatch.Initialize(harmony);
            StorySceneTransitionSync.Initialize(harmony);
            WorldTransitionSync.Initialize(harmony);
            WorldStoryObjectSync.Initialize(harmony);
            WorldOccupancyGuard.Initialize(harmony);
            WorldPlayerUpdateGuard.Initialize(harmony);
            MitaEventSync.Initialize(harmony);
            MinigameSync.Initialize(harmony);
            InventorySharingController.Initialize(harmony);
            // Receives the local id, which the settings above have already bound, before its
            // patches are applied.
            MitaPlayerOverride.Configure(GetLocalPlayerId());
            MitaPlayerOverride.Initialize(harmony);
            // By type: PatchAll over the assembly would apply the Mita gaze classes a second time.
            harmony.PatchAll(typeof(MenuPatch));
            harmony.PatchAll(typeof(MenuLocationActivePatch));
            harmony.PatchAll(typeof(MenuLocationActiveFadePatch));
            MitaWalkRedirect.EnsureRunning(GetDisplayName());
            PlayerFallGuard.Initialize();
            SceneLoadedEvent.RegisterEvent();
            InitializedMenuManagerEvent.AddEventListener(MultiplayerMenuBootstrap.Build);
            // The double cast turns the managed Action into the IL2CPP UnityAction that
            // sceneLoaded expects.
            SceneManager.sceneLoaded += (UnityAction<Scene, LoadSceneMode>)(Action<Scene, LoadSceneMode>)OnSceneLoaded;

            // Created before the runtime object exists, so the first TickRuntime already finds
            // them. They get a dispatcher only when ConfigureSyncObjects runs for a ready link.
            _mitaController = new MitaController();
            _mitaController.Configure(GetLocalPlayerId());
            _mitaSampler = new MitaSampler();
            _worldStorySync = new WorldStoryObjectSync();
            _minigameSync = new MinigameSync();
            _heldItemSync = new HeldItemSync();
            _proximityFade = new PuppetProximityFade();
            _playerDisplayName = new PlayerDisplayName();

            // Its own object: BepInEx's shared manager object would be renamed by the runtime's Awake.
            new GameObject("MiSideMultiplayer.Runtime").AddComponent<MiSideMultiplayerRuntime>();
            new GameObject("MiSideMultiplayer.Loading").AddComponent<LoadingStageManager>();
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded (player " + GetLocalPlayerId() + ").");
        }

        private static void RegisterInjectedTypes()
        {
            ClassInjector.RegisterTypeInIl2Cpp<MiSideMultiplayerRuntime>();
            ClassInjector.RegisterTypeInIl2Cpp<LoadingStageManager>();
            ClassInjector.RegisterTypeInIl2Cpp<MultiplayerLoadingScene>();
            ClassInjector.RegisterTypeInIl2Cpp<HopCleanup>();
            ClassInjector.RegisterTypeInIl2Cpp<TextFader>();
            ClassInjector.RegisterTypeInIl2Cpp<MultiplayerMenuEnterHandler>();
            ClassInjector.RegisterTypeInIl2Cpp<CanvasGroupFader>();
            ClassInjector.RegisterTypeInIl2Cpp<TextColorLock>();
            ClassInjector.RegisterTypeInIl2Cpp<CreditsGradient>();
        }

        /// <summary>
        /// Runs for every loaded scene, additive loads included, and passes each hook only the
        /// scene name; the loading probe is reset first.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            string name = scene.name;
            LoadingScreenProbe.Reset();
            SceneManagerHook.OnSceneLoaded(name);
            SceneLoadingHook.OnSceneLoaded(name);
            WorldStoryObjectSync.OnDestinationSceneLoaded(name);
            StorySceneTransitionSync.OnSceneLoaded(name);
            // Null-conditional because this handler is registered earlier in Load than the
            // minigame sync object is created.
            _minigameSync?.OnSceneLoaded(name);
        }

        // ── Runtime pumps (MiSideMultiplayerRuntime) ──────────────────────────

        public static void TickRuntime()
        {
            // Each group is timed between Begin and End. The finally blocks close the timing even
            // when a tick throws, but the exception still skips the remaining groups for that
            // frame.
            PerfProbe.Begin();
            // The relay goes first, so messages received this frame are handled before the menus
            // and sync objects read state.
            try { TickRelay(); }
            finally { PerfProbe.End("relay"); }

            PerfProbe.Begin();
            try
            {
                MultiplayerConnectionErrorHandler.Tick();
                MultiplayerErrorWindowMenu.Tick();
                MultiplayerHostSetupMenu.Tick();
                MultiplayerPublicLobbyMenu.Tick();
                MultiplayerPrivateLobbyMenu.Tick();
                MultiplayerDirectConnectMenu.Tick();
                MultiplayerLobbyMenu.Tick();
                MultiplayerSettingsMenu.Tick();
                MultiplayerConnectingOverlay.Tick();
                NotificationManager.Tick();
            }
            finally { PerfProbe.End("menus"); }

            PerfProbe.Begin();
            try
            {
                SceneManagerHook.Tick();
                SceneLoadingHook.Tick();
                LoadingScreenProbe.Tick();
                SceneLoadTrace.Tick();
                StorySceneTransitionSync.Tick();
            }
            finally { PerfProbe.End("loading"); }

            PerfProbe.Begin();
            try
            {
                LocalPlayerSampler.Tick();
                PuppetRegistry.Tick();
                _mitaController?.Tick();
                _mitaSampler?.Tick();
                _worldStorySync?.Tick();
                WorldDoorSync.Tick();
                _minigameSync?.Tick();
                _heldItemSync?.Tick();
                _proximityFade?.Tick();
                _playerDisplayName?.Tick();
                PlayerFallGuard.Tick();
                PrologueLocalQuestSupport.Tick();
                HeldItemProbe.Tick();
                PuppetShaderProbe.Tick();
            }
            finally { PerfProbe.End("sync"); }
            PerfProbe.FrameDone();
        }

        public static void LateTickRuntime()
        {
            // Called from LateUpdate, so it acts after everything Update changed this frame.
            MitaController.LateTick();
            WorldOccupancyGuard.Tick();
        }

        public static void DrawRuntimeGui()
        {
            MultiplayerConnectingOverlay.Draw();
            MultiplayerHostSetupMenu.DrawGui();
            MultiplayerPublicLobbyMenu.DrawGui();
            MultiplayerPrivateLobbyMenu.DrawGui();
            MultiplayerDirectConnectMenu.DrawGui();
            MultiplayerSettingsMenu.DrawGui();
        }

        /// <summary>
        /// Disposes the sync objects that hold resources, clears the puppets and then closes the
        /// link; the static fields keep their instances.
        /// </summary>
        public static void DisposeRuntime()
        {
            _minigameSync?.Dispose();
            _heldItemSync?.Dispose();
            _proximityFade?.Dispose();
            _playerDisplayName?.Dispose();
            PuppetRegistry.Clear();
            DisconnectRelay();
            DiagnosticLog.Info("MiSideMultiplayerPlugin: runtime disposed.");
        }

        /// <summary>
        /// Raises the link's queued messages, configures the sync objects with a new dispatcher,
        /// fails a central dial over to the next endpoint, and reports a link that dropped.
        /// </summary>
        private static void TickRelay()
        {
            // Kept in a local because handlers raised during Pump may connect or disconnect, which
            // replaces or clears _dispatcher.
            RpcDispatcher link = _dispatcher;
            if (link == null) return;
            link.Pump();
            // If a handler swapped the link during Pump, the old link's state no longer matters,
            // and the new link is handled next frame.
            if (!ReferenceEquals(link, _dispatcher)) return;

            // On the first frame a link is ready, every sync object is pointed at it; later frames
            // skip this because the reference matches.
            if (link.IsReady && !ReferenceEquals(link, _configuredDispatcher)) ConfigureSyncObjects(link);

            // A dial counts as late when its handshake has not finished within
            // QBRelayFailover.HandshakeTimeoutSeconds of _dialStartedAt. For example, with a
            // timeout of 5 and a dial at 12.0, the link is late from 17.0 on.
            bool handshakeLate = !link.IsReady && !link.HasFailed
                && Time.unscaledTime - _dialStartedAt > QBRelayFailover.HandshakeTimeoutSeconds;
            if (link.HasFailed || handshakeLate)
            {
                // A link that was ready and then failed is a drop. It is closed, and unless it
                // belonged to the lobby scan the error handler is told whether it was direct (no
                // central index) or central.
                if (link.WasReady)
                {
                    bool direct = link.CentralEndpointIndex < 0;
                    bool quiet = _directoryScan;
                    DiagnosticLog.Warning("MiSideMultiplayerPlugin: relay link to " + link.Host + ":" + link.Port + " dropped.");
                    DisconnectRelay();
                    if (!quiet) MultiplayerConnectionErrorHandler.HandleRelayFailure(RelayFailureKind.ConnectionReset, direct);
                }
                else if (_failoversLeft > 0 && link.CentralEndpointIndex >= 0)
                {
                    // Before the link was ever ready, a central dial with tries left moves on to
                    // the next endpoint, and Dial closes the current link. Example: with three
                    // endpoints, start index 2 and two tries, it dials 2, then 3 (which
                    // DialCentral wraps to 0), then 1.
                    _failoversLeft--;
                    DiagnosticLog.Info("MiSideMultiplayerPlugin: " + GetCentralEndpointName(link.CentralEndpointIndex) + " did not answer; trying the next relay.");
                    DialCentral(link.CentralEndpointIndex + 1, link.RoomId, false);
                }
                else if (link.HasFailed)
                {
                    // Reached only for a link that has actually failed; a late handshake with no
                    // tries left is not closed and keeps waiting.
                    DiagnosticLog.Warning("MiSideMultiplayerPlugin: could not reach the relay at " + link.Host + ":" + link.Port + ".");
                    DisconnectRelay();
                }
            }

            // GetRpcDispatcher reads the current field, so after a close or a redial this is false
            // and the banner is hidden.
            bool low = GetRpcDispatcher() != null && link.IsLowConnection;
            if (low != _lowConnectionShown)
            {
                _lowConnectionShown = low;
                if (low) SysaRel.Notifications.ShowLowConnection();
                else SysaRel.Notifications.HideLowConnection();
            }
        }

        private static void ConfigureSyncObjects(RpcDispatcher link)
        {
            // Detaches the controller from the previous link, so it is subscribed to one link at a
            // time and never receives a state twice; the other sync objects are simply configured
            // again.
            if (_configuredDispatcher != null) _configuredDispatcher.RemoteMitaStateReceived -= _mitaController.OnRemoteMitaStateReceived;
            _configuredDispatcher = link;
            string localId = GetLocalPlayerId();
            link.RemoteMitaStateReceived += _mitaController.OnRemoteMitaStateReceived;
            _mitaSampler.Configure(link, localId, MitaSampleRate);
            _worldStorySync.Configure(link, localId);
            _minigameSync.Configure(link, localId);
            StorySceneTransitionSync.Configure(link, localId);
            LocalPlayerSampler.Configure(link, localId);
            // The candidate paths are read from the setting here, so a changed setting takes
            // effect with the next link.
            PuppetRegistry.Configure(link, localId, GetPuppetVisualRootCandidates());
            WorldDoorSync.Configure(link, localId);
            InventorySharingController.Configure(link, localId);
            DiagnosticLog.Info("MiSideMultiplayerPlugin: sync configured on " + link.Host + ":" + link.Port + " room '" + link.RoomId + "'.");
        }

        // ── Relay link ────────────────────────────────────────────────────────

        public static bool ConnectTo(string host, int port, string roomId)
        {
            // With no tries, a direct dial never fails over.
            _failoversLeft = 0;
            return Dial(host, port, roomId, -1, false);
        }

        public static bool ConnectToCentral(string roomId)
        {
            // Allows count minus one moves, so each endpoint is tried once, starting from an index
            // derived from the local player id.
            _failoversLeft = QBRelayFailover.EndpointCount - 1;
            return DialCentral(QBRelayFailover.GetStableStartIndex(GetLocalPlayerId()), roomId, false);
        }

        /// <summary>directoryScan: the public-lobby scan's dial, whose link is dropped quietly.</summary>
        public static bool ConnectToCentralAt(int endpointIndex, string roomId, bool directoryScan)
        {
            // The caller picked the endpoint, so a failure ends the attempt.
            _failoversLeft = 0;
            return DialCentral(endpointIndex, roomId, directoryScan);
        }

        private static bool DialCentral(int endpointIndex, string roomId, bool directoryScan)
        {
            int count = QBRelayFailover.EndpointCount;
            // Wraps any index into 0..count-1, negative ones included: with count 3, index 3 gives
            // 0 and -1 gives 2. A non-blank CentralHost setting replaces the host of every
            // endpoint but not its port.
            int index = ((endpointIndex % count) + count) % count;
            return Dial(GetCentralHost(QBRelayFailover.GetHost(index)), QBRelayFailover.GetPort(index), roomId, index, directoryScan);
        }

        private static bool Dial(string host, int port, string roomId, int centralIndex, bool directoryScan)
        {
            // Rejects a blank host, a port outside 1..65535 or an empty room and returns false,
            // leaving the current link untouched.
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535 || string.IsNullOrEmpty(roomId)) return false;
            // The old link is closed first, and Close marks it closed, so socket errors from its
            // reader thread are not reported as failures.
            CloseLink();
            string name = GetDisplayName();
            // The display name is read at this point, so SetDisplayName affects only later dials;
            // a blank name is sent as "Player". centralIndex is -1 for a direct dial.
            _dispatcher = new RpcDispatcher(host.Trim(), port, roomId, GetLocalPlayerId(),
                string.IsNullOrWhiteSpace(name) ? "Player" : name, PluginVersion, centralIndex);
            _directoryScan = directoryScan;
            _dialStartedAt = Time.unscaledTime;
            // Start returns at once, so true only means the attempt began; TickRelay follows the
            // link from here.
            _dispatcher.Start();
            DiagnosticLog.Info("MiSideMultiplayerPlugin: connecting to " + host + ":" + port + " room '" + roomId + "'.");
            return true;
        }

        public static void DisconnectRelay()
        {
            _failoversLeft = 0;
            CloseLink();
        }

        private static void CloseLink()
        {
            // The field is cleared before Close, so any caller that reads it afterwards already
            // sees no link.
            RpcDispatcher old = _dispatcher;
            _dispatcher = null;
            if (old != null) old.Close();
            // The banner is hidden here as well, because TickRelay returns early once the field is
            // null and never reaches its own check.
            if (_lowConnectionShown)
            {
                _lowConnectionShown = false;
                SysaRel.Notifications.HideLowConnection();
            }
        }

        /// <summary>The link, once the relay has accepted the handshake; null otherwise.</summary>
        public static RpcDispatcher GetRpcDispatcher() => _dispatcher != null && _dispatcher.IsReady ? _dispatcher : null;

        /// <summary>
        /// True from the TCP connect on, while IsRelayReady also waits for the relay to accept the
        /// handshake.
        /// </summary>
        public static bool IsRelayConnected() => _dispatcher != null && _dispatcher.IsConnected;

        public static bool IsRelayReady() => _dispatcher != null && _dispatcher.IsReady;

        public static bool IsLowConnection() => _dispatcher != null && _dispatcher.IsLowConnection;

        /// <summary>
        /// Returns -1 when there is no link or the link is direct.
        /// </summary>
        public static int GetCurrentCentralEndpointIndex() => _dispatcher != null ? _dispatcher.CentralEndpointIndex : -1;

        public static int GetCentralEndpointCount() => QBRelayFailover.EndpointCount;

        public static string GetCentralEndpointName(int index) => QBRelayFailover.GetName(index);

        /// <summary>
        /// The fallbacks match the settings' defaults, so these getters work before Load binds the
        /// settings.
        /// </summary>
        public static string GetRelayHost() => _relayHost?.Value ?? "127.0.0.1";

        public static int GetRelayPort() => _relayPort?.Value ?? DefaultRelayPort;

        /// <summary>The CentralHost setting when set, else the given built-in address.</summary>
        internal static string GetCentralHost(string builtInHost)
        {
            string host = _centralHost?.Value;
            return string.IsNullOrWhiteSpace(host) ? builtInHost : host.Trim();
        }

        // ── Settings ──────────────────────────────────────────────────────────

        public static string GetLocalPlayerId() => _playerId?.Value ?? "";

        public static string GetDisplayName() => _displayName?.Value ?? "";

        public static void SetDisplayName(string name)
        {
            // Takes effect on the next dial; a null name is stored as empty, which Dial sends as
            // "Player".
            if (_displayName != null) _displayName.Value = name ?? "";
        }

        public static bool GetDebugLogging() => _debugLogging != null && _debugLogging.Value;

        public static void SetDebugLogging(bool enabled)
        {
            if (_debugLogging != null) _debugLogging.Value = enabled;
            DiagnosticLog.VerboseEnabled = enabled;
        }

        /// <summary>
        /// Returns true before Load, matching the setting's default.
        /// </summary>
        public static bool GetHideNativeLoadingUI() => _hideNativeLoadingUI == null || _hideNativeLoadingUI.Value;

        private static string GetPuppetVisualRootCandidates() => _puppetVisualRoots?.Value ?? "";
    }
}
