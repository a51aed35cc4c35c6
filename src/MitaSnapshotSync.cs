/*
 * Tracks a peer's download of the host's full Mita snapshot for the active scene. A non-host calls
 * RequestSnapshot, and the host answers it through MitaSampler.SendFullSnapshot. SendComplete
 * sends the completion marker. Full-snapshot MitaState records that arrive through the dispatcher
 * are indexed by snapshotIndex. The marker is accepted only when its scene, snapshot id and counts
 * match the download and MitaController confirms that every recorded path applied that snapshot.
 * Configure must run first, because all sending and receiving goes through the stored dispatcher,
 * and Reset clears progress when the scene changes; one lock guards every mutable field.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer;

/// <summary>
/// Join/scene-load snapshot manifest for Mita's synchronised state.
/// The host sends a full snapshot on request, followed by a completion marker; peers record which
/// snapshot entries arrived and mark the snapshot complete once every entry has been applied.
/// </summary>
internal static class MitaSnapshotSync
{
    public const string RequestEvent = "miside.mita.sync.request";
    public const string CompleteEvent = "miside.mita.sync.complete";

    /// <summary>
    /// IncludeFields is required because the message classes and MitaState expose public fields,
    /// which System.Text.Json skips by default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };
    private static readonly object _sync = new();
    /// <summary>
    /// Maps snapshotIndex to mitaPath. Keying by index means a re-sent record overwrites its slot
    /// instead of being counted twice, so Count is the number of distinct indices received.
    /// </summary>
    private static readonly Dictionary<int, string> _receivedPaths = new();

    private static RpcDispatcher _dispatcher;
    private static string _activeSnapshotId = "";
    private static string _sceneName = "";
    /// <summary>
    /// -1 means no snapshot has started; 0 is a valid empty snapshot, which HandleComplete accepts.
    /// </summary>
    private static int _expectedStateCount = -1;
    private static bool _completed;

    public static bool HasCompletedSnapshot { get { lock (_sync) return _completed; } }

    public static float Progress
    {
        get
        {
            lock (_sync)
            {
                if (_completed) return 1f;
                if (_expectedStateCount <= 0) return 0f;
                // For example, 3 of 4 indices received gives 0.75. The value can reach 1 from the
                // ratio alone, but _completed is set only when HandleComplete accepts the marker.
                return (float)_receivedPaths.Count / _expectedStateCount;
            }
        }
    }

    public static void Configure(RpcDispatcher dispatcher)
    {
        // Configuring again with the same dispatcher returns early, so the handlers are never
        // subscribed twice.
        if (ReferenceEquals(_dispatcher, dispatcher)) return;
        // Handlers are detached from the previous dispatcher before switching, so its events stop
        // reaching this class.
        if (_dispatcher != null)
        {
            _dispatcher.CustomMessageReceived -= OnCustomMessage;
            _dispatcher.RemoteMitaStateReceived -= OnRemoteMitaStateReceived;
        }
        _dispatcher = dispatcher;
        if (_dispatcher != null)
        {
            _dispatcher.CustomMessageReceived += OnCustomMessage;
            _dispatcher.RemoteMitaStateReceived += OnRemoteMitaStateReceived;
        }
    }

    public static void Reset(string sceneName)
    {
        // Applied event sequences are reset together with the snapshot progress below.
        MitaEventSync.ResetAppliedSequences();
        lock (_sync)
        {
            _sceneName = sceneName ?? "";
            _activeSnapshotId = "";
            _expectedStateCount = -1;
            _receivedPaths.Clear();
            _completed = false;
        }
    }

    public static void RequestSnapshot()
    {
        var dispatcher = _dispatcher;
        // Only non-hosts request a snapshot; the host is the source.
        if (dispatcher == null || MitaHost.IsHost) return;
        try
        {
            // The host drops the request unless this name equals its own active scene name.
            var sceneName = SceneManager.GetActiveScene().name;
            DiagnosticLog.Verbose($"MitaSnapshotSync: requesting host snapshot for '{sceneName}' as player '{MitaHost.LocalPlayerId}'.");
            dispatcher.SendCustom(RequestEvent, JsonSerializer.Serialize(new RequestMessage
            {
                playerId = MitaHost.LocalPlayerId,
                sceneName = sceneName
            }, JsonOptions));
        }
        catch (System.Exception ex)
        {
            DiagnosticLog.Warning("MitaSnapshotSync: request failed: " + ex.Message);
        }
    }

    public static void SendComplete(string snapshotId, string sceneName, int stateCount)
    {
        var dispatcher = _dispatcher;
        if (dispatcher == null || !MitaHost.IsHost) return;
        try
        {
            dispatcher.SendCustom(CompleteEvent, JsonSerializer.Serialize(new CompleteMessage
            {
                senderId = MitaHost.LocalPlayerId,
                sceneName = sceneName ?? "",
                snapshotId = snapshotId ?? "",
                stateCount = System.Math.Max(0, stateCount)
            }, JsonOptions));
        }
        catch (System.Exception ex)
        {
            DiagnosticLog.Warning("MitaSnapshotSync: completion send failed: " + ex.Message);
        }
    }

    private static void OnRemoteMitaStateReceived(MitaState state)
    {
        // Only full-snapshot records from the host for the scene currently loaded are counted.
        // Incremental updates, records from other senders and records for another scene are
        // ignored.
        if (state == null || !state.isFullSnapshot || MitaHost.IsHost
            || string.IsNullOrEmpty(state.snapshotId)
            || state.senderId != MitaHost.HostPlayerId
            || state.sceneName != SceneManager.GetActiveScene().name)
        {
            return;
        }

        int received;
        bool beganNewSnapshot = false;
        lock (_sync)
        {
            // The scene changed without a Reset, so the previous download is discarded.
            if (_sceneName != state.sceneName)
            {
                _sceneName = state.sceneName;
                _activeSnapshotId = "";
                _expectedStateCount = -1;
                _receivedPaths.Clear();
                _completed = false;
            }
            // A new snapshot id discards the records of the previous one, and the expected count
            // is taken from the first record carrying the new id.
            if (_activeSnapshotId != state.snapshotId)
            {
                _activeSnapshotId = state.snapshotId;
                _expectedStateCount = System.Math.Max(0, state.snapshotCount);
                _receivedPaths.Clear();
                _completed = false;
                beganNewSnapshot = true;
            }
            // A record is dropped if its count disagrees with the expected count or its index
            // falls outside 0 to count-1; for example, a count of 4 accepts indices 0 to 3. This
            // check runs after the reset above, so a bad first record still starts an empty
            // download for its id.
            if (state.snapshotCount != _expectedStateCount || state.snapshotIndex < 0 || state.snapshotIndex >= _expectedStateCount || string.IsNullOrEmpty(state.mitaPath))
            {
                return;
            }
            _receivedPaths[state.snapshotIndex] = state.mitaPath;
            received = _receivedPaths.Count;
        }

        if (beganNewSnapshot)
        {
            DiagnosticLog.Info($"MitaSnapshotSync: receiving host snapshot '{state.snapshotId}' with {state.snapshotCount} Mita record(s).");
        }
        DiagnosticLog.Verbose($"MitaSnapshotSync: received record {state.snapshotIndex + 1}/{state.snapshotCount} for '{state.mitaPath}' ({received} distinct record(s) received).");
    }

    private static void OnCustomMessage(string eventName, string json)
    {
        if (eventName == RequestEvent) HandleRequest(json);
        else if (eventName == CompleteEvent) HandleComplete(json);
    }

    private static void HandleRequest(string json)
    {
        // Only the host answers requests.
        if (!MitaHost.IsHost) return;
        try
        {
            var request = JsonSerializer.Deserialize<RequestMessage>(json, JsonOptions);
            // A request for another scene is ignored, so a peer still loading gets nothing until
            // both scenes match.
            if (request == null || string.IsNullOrWhiteSpace(request.playerId)
                || request.sceneName != SceneManager.GetActiveScene().name)
            {
                return;
            }
            DiagnosticLog.Info($"MitaSnapshotSync: player '{request.playerId}' requested the current host snapshot for '{request.sceneName}'.");
            // Any valid request leads to a full snapshot send; the peer then collects the records
            // through OnRemoteMitaStateReceived.
            MitaSampler.SendFullSnapshot();
        }
        catch (System.Exception ex)
        {
            DiagnosticLog.Warning("MitaSnapshotSync: request handling failed: " + ex.Message);
        }
    }

    private static void HandleComplete(string json)
    {
        // Only peers process completion markers.
        if (MitaHost.IsHost) return;
        try
        {
            var complete = JsonSerializer.Deserialize<CompleteMessage>(json, JsonOptions);
            if (complete == null || string.IsNullOrWhiteSpace(complete.snapshotId)
                || complete.senderId != MitaHost.HostPlayerId
                || complete.sceneName != SceneManager.GetActiveScene().name)
            {
                return;
            }

            List<KeyValuePair<int, string>> records;
            lock (_sync)
            {
                // A host can find no Mita and produce a valid empty manifest. Once that is the only
                // manifest, requests arriving during its send window must be accepted locally rather
                // than left permanently waiting for records that will never exist.
                if (complete.stateCount == 0 && _activeSnapshotId.Length == 0 && _receivedPaths.Count == 0)
                {
                    _activeSnapshotId = complete.snapshotId;
                    _expectedStateCount = 0;
                }
                // The marker must match the current download exactly: same scene, same id, same
                // expected count, and one distinct record for every index. On a mismatch it is
                // only logged, so a later marker can still complete the download.
                if (_sceneName != complete.sceneName || _activeSnapshotId != complete.snapshotId
                    || _expectedStateCount != complete.stateCount || _receivedPaths.Count != complete.stateCount)
                {
                    DiagnosticLog.Verbose($"MitaSnapshotSync: completion marker for '{complete.snapshotId}' does not match current download (received={_receivedPaths.Count}, expected={_expectedStateCount}, marker={complete.stateCount}).");
                    return;
                }
                // The records are copied under the lock, so the MitaController checks below run
                // without holding it.
                records = new List<KeyValuePair<int, string>>(_receivedPaths);
            }

            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                // Receiving a record is not enough: each path must report that it applied this
                // snapshot id. A single failure leaves _completed false until another marker
                // arrives.
                if (record.Key < 0 || record.Key >= complete.stateCount || !MitaController.HasAppliedSnapshotState(record.Value, complete.snapshotId))
                {
                    DiagnosticLog.Warning($"MitaSnapshotSync: host snapshot '{complete.snapshotId}' is incomplete locally; waiting for a retry.");
                    return;
                }
            }

            // Completion is set only here, and Progress then reports 1 until Reset or a new
            // snapshot id.
            lock (_sync) _completed = true;
            DiagnosticLog.Info($"MitaSnapshotSync: downloaded and applied {complete.stateCount} host Mita state record(s) from snapshot '{complete.snapshotId}' for '{complete.sceneName}'.");
        }
        catch (System.Exception ex)
        {
            DiagnosticLog.Warning("MitaSnapshotSync: completion handling failed: " + ex.Message);
        }
    }

    /// <summary>
    /// JSON payloads for the request and completion custom events.
    /// </summary>
    private sealed class RequestMessage { public string playerId; public string sceneName; }
    private sealed class CompleteMessage { public string senderId; public string sceneName; public string snapshotId; public int stateCount; }
}
