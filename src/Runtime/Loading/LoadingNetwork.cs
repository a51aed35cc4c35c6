/*
 * Carries the multiplayer loading handshake over the RPC dispatcher's custom-message channel, as
 * JSON payloads tagged with the event-name constants. Bind stores the LoadingStageManager and
 * subscribes OnCustomMessage to the current dispatcher. Incoming events are decoded and routed to
 * the manager: client-ready and sync-done acks are acted on only by the host, and stage-finished
 * only by clients. The Send helpers fetch the dispatcher on every call, so sending does not depend
 * on Bind and does nothing while no dispatcher exists. Unbind drops both the subscription and the
 * manager, after which incoming messages are ignored.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Loading;

/// <summary>
/// Payload of PhaseEvent; its public field names become the JSON keys, matched case-insensitively
/// when decoded.
/// </summary>
[Serializable]
public sealed class LoadingPhaseBroadcast
{
    public int stageIndex;
    public string phaseId;
    public float progress;
    public int readyCount;
    public int expectedCount;
    public string friendlyName;
    public string statusName;
}

internal static class LoadingNetwork
{
    public const string ClientReadyEvent = "miside.loading.clientReady";
    public const string SyncDoneAckEvent = "miside.loading.ackSyncDone";
    public const string StageFinishedEvent = "miside.loading.stageFinished";
    public const string PhaseEvent = "miside.loading.phase";
    public const string DoneEvent = "miside.loading.done";
    public const string ParticipantDroppedEvent = "miside.loading.participantDropped";

    /// <summary>
    /// IncludeFields is needed because every message type here uses public fields, which
    /// System.Text.Json skips by default; without it payloads would serialize as empty objects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        IncludeFields = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The dispatcher that currently holds the OnCustomMessage subscription. It is kept so a rebind
    /// can detach from an old instance and never subscribes twice to the same one.
    /// </summary>
    private static RpcDispatcher? _subscribedDispatcher;
    private static LoadingStageManager? _manager;

    public static void Bind(LoadingStageManager manager)
    {
        _manager = manager;

        // Roster sync is bound on every call, even when the dispatcher is null, before the early
        // returns below.
        RpcDispatcher? disp = MiSideMultiplayerPlugin.GetRpcDispatcher();
        MitaPlayerRosterSync.Bind(disp);

        if (disp == null)
        {
            return;
        }
        // Same dispatcher as last time, so it is already subscribed; adding the handler again
        // would deliver each message twice.
        if (ReferenceEquals(_subscribedDispatcher, disp))
        {
            return;
        }

        // The dispatcher instance changed, so the handler moves from the old instance to the new
        // one.
        if (_subscribedDispatcher != null)
        {
            _subscribedDispatcher.CustomMessageReceived -= OnCustomMessage;
        }
        disp.CustomMessageReceived += OnCustomMessage;
        _subscribedDispatcher = disp;
        DiagnosticLog.Info("LoadingNetwork: subscribed to RpcDispatcher.");
    }

    /// <summary>
    /// Repeats Bind with the stored manager so that a dispatcher which appeared or was replaced
    /// after the first Bind gets subscribed. Does nothing until Bind has supplied a manager.
    /// </summary>
    public static void EnsureBound()
    {
        if (_manager != null)
        {
            Bind(_manager);
        }
    }

    public static void Unbind()
    {
        if (_subscribedDispatcher != null)
        {
            // Unsubscribe errors are swallowed so the state below is always cleared.
            try
            {
                _subscribedDispatcher.CustomMessageReceived -= OnCustomMessage;
            }
            catch
            {
            }
            _subscribedDispatcher = null;
        }
        _manager = null;
        MitaPlayerRosterSync.Unbind();
    }

    public static bool IsHost()
    {
        return LoadingStageManager.IsLocalHost;
    }

    public static int ExpectedClientCount()
    {
        return LoadingStageManager.ExpectedClientCount();
    }

    public static void SendClientReady(int stageIndex)
    {
        var msg = new ClientReadyMessage { playerId = MiSideMultiplayerPlugin.GetLocalPlayerId(), stageIndex = stageIndex };
        Send(ClientReadyEvent, msg);
        DiagnosticLog.Info("LoadingNetwork: client-ready for stage " + stageIndex + ".");
    }

    /// <summary>
    /// syncDoneAck picks which of the two events carries the same ClientReadyMessage payload; on
    /// receipt the host routes both to OnClientReady.
    /// </summary>
    public static void ResendClientReady(int stageIndex, bool syncDoneAck)
    {
        var msg = new ClientReadyMessage { playerId = MiSideMultiplayerPlugin.GetLocalPlayerId(), stageIndex = stageIndex };
        Send(syncDoneAck ? SyncDoneAckEvent : ClientReadyEvent, msg);
        DiagnosticLog.Verbose("LoadingNetwork: retrying " + (syncDoneAck ? "ACK_SYNC_DONE" : "client-ready") + " for stage " + stageIndex + ".");
    }

    /// <summary>
    /// Shared payload of ClientReadyEvent and SyncDoneAckEvent.
    /// </summary>
    [Serializable]
    private sealed class ClientReadyMessage
    {
        public string playerId;
        public int stageIndex;
    }

    public static void SendStageFinished(int stageIndex)
    {
        var msg = new StageFinishedMessage { stageIndex = stageIndex };
        Send(StageFinishedEvent, msg);
        DiagnosticLog.Info("LoadingNetwork: host finished stage " + stageIndex + ".");
    }

    [Serializable]
    private sealed class StageFinishedMessage
    {
        public int stageIndex;
    }

    public static void SendSyncDoneAck(int stageIndex)
    {
        var msg = new ClientReadyMessage { playerId = MiSideMultiplayerPlugin.GetLocalPlayerId(), stageIndex = stageIndex };
        Send(SyncDoneAckEvent, msg);
        DiagnosticLog.Info("LoadingNetwork: ACK_SYNC_DONE for validation stage " + stageIndex + ".");
    }

    public static void SendPhase(int stageIndex, string phaseId, float progress, int readyCount, int expectedCount, string friendlyName, string statusName)
    {
        var broadcast = new LoadingPhaseBroadcast
        {
            stageIndex = stageIndex,
            phaseId = phaseId,
            progress = progress,
            readyCount = readyCount,
            expectedCount = expectedCount,
            friendlyName = friendlyName,
            statusName = statusName
        };
        Send(PhaseEvent, broadcast);
    }

    [Serializable]
    private sealed class ParticipantDroppedMessage
    {
        public int timeoutSeconds;
    }

    public static void SendDone()
    {
        Send(DoneEvent, new LoadingDoneMessage());
    }

    /// <summary>
    /// Serializes as an empty JSON object; the receiver reacts to the event name alone and never
    /// decodes it.
    /// </summary>
    [Serializable]
    private sealed class LoadingDoneMessage
    {
    }

    private static void OnCustomMessage(string eventName, string json)
    {
        // Before Bind or after Unbind there is no manager, so messages are dropped without being
        // decoded.
        if (_manager == null)
        {
            return;
        }
        try
        {
            switch (eventName)
            {
                case ClientReadyEvent:
                    var crMsg = JsonSerializer.Deserialize<ClientReadyMessage>(json, JsonOpts);
                    // Messages without a playerId are ignored. A client returns here without
                    // acting, because only the host counts readiness.
                    if (crMsg != null && !string.IsNullOrEmpty(crMsg.playerId))
                    {
                        if (!IsHost())
                        {
                            return;
                        }
                        _manager.OnClientReady(crMsg.playerId, crMsg.stageIndex);
                    }
                    break;
                case SyncDoneAckEvent:
                    var ackMsg = JsonSerializer.Deserialize<ClientReadyMessage>(json, JsonOpts);
                    if (ackMsg != null && !string.IsNullOrEmpty(ackMsg.playerId))
                    {
                        if (!IsHost())
                        {
                            return;
                        }
                        _manager.OnClientReady(ackMsg.playerId, ackMsg.stageIndex);
                    }
                    break;
                case StageFinishedEvent:
                    var sfMsg = JsonSerializer.Deserialize<StageFinishedMessage>(json, JsonOpts);
                    if (sfMsg != null)
                    {
                        // Only clients act on stage-finished; on the host the message is dropped.
                        if (IsHost())
                        {
                            return;
                        }
                        _manager.OnServerStageFinished(sfMsg.stageIndex);
                    }
                    break;
                // Phase updates and Done are applied on host and clients alike.
                case PhaseEvent:
                    var phaseMsg = JsonSerializer.Deserialize<LoadingPhaseBroadcast>(json, JsonOpts);
                    if (phaseMsg != null)
                    {
                        _manager.OnPhaseBroadcast(phaseMsg.stageIndex, phaseMsg.phaseId, phaseMsg.progress, phaseMsg.readyCount, phaseMsg.expectedCount, phaseMsg.friendlyName, phaseMsg.statusName);
                    }
                    break;
                case DoneEvent:
                    _manager.OnDone();
                    break;
                case ParticipantDroppedEvent:
                    var dropMsg = JsonSerializer.Deserialize<ParticipantDroppedMessage>(json, JsonOpts);
                    // A payload that decodes to null reports a timeout of 0 seconds.
                    _manager.OnParticipantDropped(dropMsg != null ? dropMsg.timeoutSeconds : 0);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON or a throwing manager handler ends up here; the event is logged and
            // not retried.
            DiagnosticLog.Warning("LoadingNetwork: handle '" + eventName + "' failed: " + ex.Message);
        }
    }

    private static void Send<T>(string eventName, T payload)
    {
        RpcDispatcher? disp = MiSideMultiplayerPlugin.GetRpcDispatcher();
        // With no dispatcher the message is dropped silently, and callers get no indication.
        if (disp == null)
        {
            return;
        }
        try
        {
            string json = JsonSerializer.Serialize(payload, JsonOpts);
            disp.SendCustom(eventName, json);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("LoadingNetwork: send '" + eventName + "' failed: " + ex.Message);
        }
    }
}
