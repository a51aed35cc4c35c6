/*
 * Client for a session directory reached through the plugin's RpcDispatcher: the public methods
 * send register, unregister, list, resolve and join requests as JSON custom events, and
 * OnCustomMessage handles replies that arrive as one response event carrying a "type" field. Each
 * method that sends first calls EnsureSubscribed, so the reply handler is attached to the
 * dispatcher that will carry the request. Pending list, resolve and register requests each sit in
 * one static callback slot; a newer request overwrites the older one, and the reply clears the
 * slot before invoking it. List and resolve requests also record the central endpoint index
 * current when they were made, and replies from any other relay index are dropped as stale.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using MiSideMultiplayer;
using MiSideMultiplayer.Runtime.Diagnostics;

namespace MiSideMultiplayer.Runtime.Lobby
{
    public static class SessionDirectory
    {
        /// <summary>
        /// With the 32-character alphabet below, six characters give 32^6 = 1,073,741,824 possible
        /// codes.
        /// </summary>
        public const int CodeLength = 6;

        // Human-transcribable alphabet: no 0/O, no 1/I.
        public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public const string RegisterEvent    = "miside.session.register";
        public const string UnregisterEvent  = "miside.session.unregister";
        public const string ListEvent        = "miside.session.list";
        public const string ResolveEvent     = "miside.session.resolve";
        public const string JoinEvent        = "miside.session.join";
        /// <summary>
        /// Only this event is handled on the way in; every reply kind is told apart by its "type"
        /// property inside OnCustomMessage.
        /// </summary>
        public const string ResponseEvent    = "miside.session.response";

        /// <summary>
        /// The dispatcher OnCustomMessage is attached to, compared by reference so that a replaced
        /// dispatcher triggers a resubscribe.
        /// </summary>
        private static RpcDispatcher _subscribedDispatcher;
        /// <summary>
        /// -1 means no relay filter: OnCustomMessage checks the reply's relay only when the
        /// recorded index is zero or greater.
        /// </summary>
        private static int _listCallbackEndpointIndex = -1;
        private static int _resolveCallbackEndpointIndex = -1;

        /// <summary>
        /// Single slot: a second list request before the first reply replaces this callback, and
        /// the first caller is never called back.
        /// </summary>
        private static Action<List<DirectorySessionEntry>> _listCallback;
        private static Action<DirectoryJoinByCodeResponse> _resolveCallback;
        /// <summary>
        /// Set together by RegisterHostCore with one of them null; registration replies are not
        /// filtered by relay index.
        /// </summary>
        private static Action<bool> _registerCallback;
        private static Action<bool, string> _registerDetailedCallback;

        /// <summary>
        /// The check ignores case, so 'a' passes as 'A', while '0' and 'O' both fail because
        /// neither is in the alphabet.
        /// </summary>
        public static bool IsValidCodeChar(char c)
        {
            char upper = char.ToUpperInvariant(c);
            return CodeAlphabet.IndexOf(upper) >= 0;
        }

        /// <summary>
        /// Each of the six characters is drawn on its own from RandomNumberGenerator.GetInt32,
        /// whose upper bound is exclusive, giving an index from 0 to 31. The result is always
        /// uppercase, so every character passes IsValidCodeChar, but nothing here checks the code
        /// against ones already in use.
        /// </summary>
        public static string GenerateCode()
        {
            var chars = new char[CodeLength];
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
            }
            return new string(chars);
        }

        public static string GenerateRoomId()
        {
            // The "N" format gives 32 hex digits without hyphens; keeping 12 of them (48 bits)
            // yields a 14-character id that starts with "s-".
            return "s-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static void RegisterHost(string roomId, string sessionName, SessionVisibility visibility,
                                        int maxPlayers, string code, Action<bool> callback)
        {
            RegisterHostCore(roomId, sessionName, visibility, maxPlayers, code, callback, null);
        }

        public static void RegisterHostDetailed(string roomId, string sessionName, SessionVisibility visibility,
                                                int maxPlayers, string code,
                                                Action<bool, string> callback)
        {
            RegisterHostCore(roomId, sessionName, visibility, maxPlayers, code, null, callback);
        }

        /// <summary>
        /// Without a dispatcher, the given callback fails at once with reason "no_dispatcher" and
        /// nothing is stored. Otherwise the callbacks wait for a "session.registered" reply.
        /// </summary>
        private static void RegisterHostCore(string roomId, string sessionName, SessionVisibility visibility,
            int maxPlayers, string code, Action<bool> callback, Action<bool, string> detailedCallback)
        {
            EnsureSubscribed();

            var dispatcher = MiSideMultiplayerPlugin.GetRpcDispatcher();
            if (dispatcher == null)
            {
                DiagnosticLog.Warning("SessionDirectory: no dispatcher, cannot register.");
                callback?.Invoke(false);
                detailedCallback?.Invoke(false, "no_dispatcher");
                return;
            }

            // Storing the callbacks replaces any registration still waiting, so only the latest
            // caller hears the reply.
            _registerCallback = callback;
            _registerDetailedCallback = detailedCallback;

            // The visibility goes out as its int value (0, 1 or 2), and a null code is sent as an
            // empty string.
            string json = JsonSerializer.Serialize(new {
                roomId            = roomId,
                sessionName       = sessionName,
                maxPlayers        = maxPlayers,
                visibility        = (int)visibility,
                code              = code ?? ""
            });

            dispatcher.SendCustom(RegisterEvent, json);
        }

        /// <summary>
        /// This request is not tracked and gets no callback; without a dispatcher it does nothing
        /// and logs nothing.
        /// </summary>
        public static void UnregisterHost(string roomId)
        {
            EnsureSubscribed();
            var dispatcher = MiSideMultiplayerPlugin.GetRpcDispatcher();
            if (dispatcher == null) return;

            string json = JsonSerializer.Serialize(new { roomId = roomId });
            dispatcher.SendCustom(UnregisterEvent, json);
        }

        public static void ListPublicSessions(Action<List<DirectorySessionEntry>> callback)
        {
            EnsureSubscribed();
            _listCallback = callback;
            // The endpoint index is captured before the dispatcher check, so the failure branch
            // below has to reset it to -1.
            _listCallbackEndpointIndex = MiSideMultiplayerPlugin.GetCurrentCentralEndpointIndex();
            var dispatcher = MiSideMultiplayerPlugin.GetRpcDispatcher();
            if (dispatcher == null)
            {
                DiagnosticLog.Warning("SessionDirectory: no dispatcher, cannot list.");
                // Without a dispatcher the caller still gets a reply, an empty list delivered
                // synchronously, before the slot is cleared.
                callback?.Invoke(new List<DirectorySessionEntry>());
                _listCallback = null;
                _listCallbackEndpointIndex = -1;
                return;
            }
            // A list request carries no parameters, so the body is an empty JSON object.
            dispatcher.SendCustom(ListEvent, "{}");
        }

        /// <summary>
        /// After this a late list reply finds the slot empty and is logged as stale rather than
        /// delivered.
        /// </summary>
        public static void CancelPendingListRequest()
        {
            _listCallback              = null;
            _listCallbackEndpointIndex = -1;
        }

        /// <summary>
        /// Follows the same slot-and-endpoint pattern as ListPublicSessions; the code is sent as
        /// given, with no case change or check against the alphabet.
        /// </summary>
        public static void JoinByCode(string code, Action<DirectoryJoinByCodeResponse> callback)
        {
            EnsureSubscribed();
            _resolveCallback = callback;
            _resolveCallbackEndpointIndex = MiSideMultiplayerPlugin.GetCurrentCentralEndpointIndex();
            var dispatcher = MiSideMultiplayerPlugin.GetRpcDispatcher();
            if (dispatcher == null)
            {
                DiagnosticLog.Warning("SessionDirectory: no dispatcher, cannot resolve.");
                // On this path relayEndpointIndex keeps its default of -1 because no relay
                // answered.
                callback?.Invoke(new DirectoryJoinByCodeResponse { found = false });
                _resolveCallback = null;
                _resolveCallbackEndpointIndex = -1;
                return;
            }

            string json = JsonSerializer.Serialize(new
            {
                code = code,
            });
            dispatcher.SendCustom(ResolveEvent, json);
        }

        /// <summary>
        /// The "session.joined" reply to this request has no callback; OnCustomMessage only logs it
        /// or shows a rejection.
        /// </summary>
        public static void SendJoin(string roomId)
        {
            EnsureSubscribed();
            var dispatcher = MiSideMultiplayerPlugin.GetRpcDispatcher();
            if (dispatcher == null) return;

            string json = JsonSerializer.Serialize(new { roomId = roomId });
            dispatcher.SendCustom(JoinEvent, json);
        }

        /// <summary>
        /// Does nothing when there is no dispatcher or when it is already attached to this one, so
        /// the handler is never added twice. Detaching from the old dispatcher first means replies
        /// from it no longer reach the handler.
        /// </summary>
        private static void EnsureSubscribed()
        {
            var dispatcher = MiSideMultiplayerPlugin.GetRpcDispatcher();
            if (dispatcher == null)
            {
                return;
            }

            if (ReferenceEquals(_subscribedDispatcher, dispatcher))
            {
                return;
            }

            if (_subscribedDispatcher != null)
            {
                _subscribedDispatcher.CustomMessageReceivedFromRelay -= OnCustomMessage;
            }

            dispatcher.CustomMessageReceivedFromRelay += OnCustomMessage;
            _subscribedDispatcher = dispatcher;
            DiagnosticLog.Verbose("SessionDirectory: subscribed to the current RpcDispatcher.");
        }

        /// <summary>
        /// Messages with any other event name, or without a "type", are ignored, and an unknown
        /// type falls through the switch. Any parse error, such as invalid JSON or a property of
        /// the wrong JSON kind, lands in the outer catch and is only logged.
        /// </summary>
        private static void OnCustomMessage(string eventName, string json,
                                            int relayEndpointIndex)
        {
            if (eventName != ResponseEvent) return;

            try
            {
                // The document is disposed at the end of the try block, so values are copied out
                // as strings, numbers and bools before any callback runs.
                using var doc  = JsonDocument.Parse(json);
                var root       = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeElement)) return;

                string type = typeElement.GetString();
                switch (type)
                {
                    case "session.registered":
                        // A missing "ok" counts as failure, and a non-boolean value throws into
                        // the outer catch before the callback slots are cleared.
                        bool ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
                        string reason = root.TryGetProperty("reason", out var reasonEl)
                            ? reasonEl.GetString() : string.Empty;
                        // Both slots are cleared before invoking, so a callback that starts a new
                        // registration keeps its own slot. The detailed callback wins, and the
                        // bool callback fires only when no detailed one is waiting.
                        var detailed = _registerDetailedCallback;
                        _registerDetailedCallback = null;
                        var compatibleRegisterCallback = _registerCallback;
                        _registerCallback = null;
                        if (detailed != null) detailed(ok, reason);
                        else compatibleRegisterCallback?.Invoke(ok);
                        break;

                    case "session.list.result":
                        // Dropped when nothing is waiting, or when a relay index was recorded and
                        // differs. For example, a request made on index 1 ignores a reply from
                        // relay 0 and keeps waiting for relay 1.
                        if (_listCallback == null ||
                            (_listCallbackEndpointIndex >= 0 &&
                             relayEndpointIndex != _listCallbackEndpointIndex))
                        {
                            DiagnosticLog.Verbose(
                                "SessionDirectory: ignored stale list response from relay " +
                                relayEndpointIndex + " (expected " +
                                _listCallbackEndpointIndex + ").");
                            break;
                        }

                        // If "sessions" is missing or not an array, the waiting callback still
                        // fires with an empty list.
                        var parsed = new List<DirectorySessionEntry>();
                        if (root.TryGetProperty("sessions", out var sessionsArr) &&
                            sessionsArr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in sessionsArr.EnumerateArray())
                            {
                                try
                                {
                                    // Rows that are not objects, or whose sessionId is missing or
                                    // blank, are skipped. Missing fields default to null or 0, and
                                    // a missing visibility of 0 maps to Public. Each row is
                                    // stamped with the relay it came from.
                                    if (item.ValueKind != JsonValueKind.Object) continue;
                                    string sid = item.TryGetProperty("sessionId", out var sidEl) ? sidEl.GetString() : null;
                                    if (string.IsNullOrWhiteSpace(sid)) continue;
                                    parsed.Add(new DirectorySessionEntry
                                    {
                                        sessionId        = sid,
                                        sessionName      = item.TryGetProperty("sessionName", out var nEl) ? nEl.GetString() : null,
                                        hostDisplayName  = item.TryGetProperty("hostDisplayName", out var hEl) ? hEl.GetString() : null,
                                        playerCount      = item.TryGetProperty("playerCount", out var pcEl) ? pcEl.GetInt32() : 0,
                                        maxPlayers       = item.TryGetProperty("maxPlayers", out var mpEl) ? mpEl.GetInt32() : 0,
                                        visibility       = (SessionVisibility)(item.TryGetProperty("visibility", out var vEl) ? vEl.GetInt32() : 0),
                                        relayEndpointIndex = relayEndpointIndex,
                                    });
                                }
                                catch (Exception itemEx)
                                {
                                    // Skip only the malformed entry. A strict
                                    // response parser must not discard a whole
                                    // relay response because one row is invalid.
                                    DiagnosticLog.Warning(
                                        "SessionDirectory: skipped malformed public-session entry: " +
                                        itemEx.Message);
                                }
                            }
                        }
                        // Clearing before invoking lets the callback issue a new list request
                        // without it being wiped.
                        var listCb = _listCallback;
                        _listCallback              = null;
                        _listCallbackEndpointIndex = -1;
                        listCb?.Invoke(parsed);
                        break;

                    case "session.resolve.result":
                        if (_resolveCallback == null ||
                            (_resolveCallbackEndpointIndex >= 0 &&
                             relayEndpointIndex != _resolveCallbackEndpointIndex))
                        {
                            DiagnosticLog.Verbose(
                                "SessionDirectory: ignored stale code response from relay " +
                                relayEndpointIndex + " (expected " +
                                _resolveCallbackEndpointIndex + ").");
                            break;
                        }

                        // A missing "found" counts as not found. The session id and visibility are
                        // read only when found, and a missing visibility defaults to 1, which is
                        // Private.
                        bool found = root.TryGetProperty("found", out var fEl) && fEl.GetBoolean();
                        var resp = new DirectoryJoinByCodeResponse { found = found, relayEndpointIndex = relayEndpointIndex };
                        if (found)
                        {
                            resp.sessionId              = root.TryGetProperty("sessionId", out var sidEl) ? sidEl.GetString() : null;
                            resp.visibility             = (SessionVisibility)(root.TryGetProperty("visibility", out var vEl) ? vEl.GetInt32() : 1);
                        }
                        var resolveCb = _resolveCallback;
                        _resolveCallback              = null;
                        _resolveCallbackEndpointIndex = -1;
                        resolveCb?.Invoke(resp);
                        break;

                    case "session.joined":
                        // Join replies are neither matched to a request nor filtered by relay, and
                        // a rejection without a reason is reported as "unknown".
                        bool joined = root.TryGetProperty("ok", out var joinedEl) && joinedEl.GetBoolean();
                        if (!joined)
                        {
                            string reasonStr = root.TryGetProperty("reason", out var reasonEl2) ? reasonEl2.GetString() : "unknown";
                            DiagnosticLog.Warning($"SessionDirectory: join rejected — {reasonStr}");
                            // Surface the rejection to the player.
                            MiSideMultiplayer.Runtime.Menu.MultiplayerConnectionErrorHandler.ShowJoinRejected(reasonStr);
                        }
                        else
                        {
                            DiagnosticLog.Info("SessionDirectory: joined session as non-host.");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Keeps a malformed reply from throwing out of the dispatcher's event.
                DiagnosticLog.Warning($"SessionDirectory: failed to handle response: {ex.Message}");
            }
        }
    }
}
