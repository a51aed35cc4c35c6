/*
 * Runs one relay connection across two threads. Start launches a background thread that connects,
 * sends the handshake, waits for its result and then reads lines until the socket ends, queuing
 * every message except pongs. The main thread calls Pump each frame to send pings and raise the
 * queued messages, and its sends share a lock with the handshake write. Volatile flags carry the
 * state between the threads: connected after the TCP connect, ready after an accepted handshake,
 * and failed or closed for the two ways a link ends. An instance serves a single connection, so a
 * new link needs a new instance.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MiSideMultiplayer
{
    /// <summary>
    /// One relay connection. Wire format: one UTF-8 JSON object per '\n'-terminated line. The client
    /// opens with a handshake line (roomId, playerId, displayName, modVersion), the relay answers
    /// with a handshake result, and from then on every line is {eventName, json} where json is the
    /// payload serialised as a string. The relay echoes custom messages to the whole room, sender
    /// included. Incoming lines are queued by a reader thread and raised only from Pump, on the
    /// main thread, because the handlers call Unity APIs.
    /// </summary>
    public sealed class RpcDispatcher
    {
        private const string HandshakeEvent = "miside.relay.handshake";
        private const string HandshakeResultEvent = "miside.relay.handshake.result";
        private const string PingEvent = "miside.relay.ping";
        private const string PongEvent = "miside.relay.pong";
        private const string MitaStateEvent = "miside.mita.state";
        private const string StoryObjectStateEvent = "miside.world.storyobj.state";
        private const string PlayerLeftEvent = "miside.session.player.left";
        private const string HostLeftEvent = "miside.session.host.left";
        /// <summary>
        /// If the TCP connect takes longer than this, the reader thread fails the link with
        /// "connect timed out".
        /// </summary>
        private const int ConnectTimeoutMs = 5000;
        /// <summary>
        /// A blocked write throws after this long, and WriteLine turns that into a failure.
        /// </summary>
        private const int WriteTimeoutMs = 5000;
        /// <summary>
        /// With a ping every second and the low threshold at three seconds, about three missed
        /// pongs in a row mark the connection as low.
        /// </summary>
        private const long PingIntervalMs = 1000;
        private const long LowConnectionMs = 3000;

        /// <summary>
        /// IncludeFields lets state types with public fields round-trip, and case-insensitive names
        /// accept any casing the relay sends. Envelope is written without these options, so its
        /// lower-case property names go out as declared.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        private readonly string _playerId;
        private readonly string _displayName;
        private readonly string _modVersion;
        /// <summary>
        /// Keeps whole lines together, since the reader thread's handshake write and the main
        /// thread's sends would otherwise interleave on the writer.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// Filled by the reader thread and drained only by Pump on the main thread.
        /// </summary>
        private readonly ConcurrentQueue<Envelope> _incoming = new ConcurrentQueue<Envelope>();

        private TcpClient _client;
        private StreamWriter _writer;
        private volatile bool _connected;
        private volatile bool _ready;
        private volatile bool _failed;
        private volatile bool _wasReady;
        private volatile bool _closed;
        /// <summary>
        /// Written on the reader thread and read on the main thread through Interlocked, because a
        /// 64-bit field is not read atomically on every platform.
        /// </summary>
        private long _lastPongMs;
        /// <summary>
        /// Used only by Pump.
        /// </summary>
        private long _nextPingMs;

        /// <summary>
        /// Raised for every queued event other than the Mita and story-object states, player-left
        /// events included. The FromRelay variant also passes the link's central endpoint index,
        /// which is -1 for a direct link.
        /// </summary>
        public event Action<string, string> CustomMessageReceived;
        public event Action<string, string, int> CustomMessageReceivedFromRelay;
        public event Action<MitaState> RemoteMitaStateReceived;
        public event Action<WorldStoryObjectState> RemoteStoryObjectStateReceived;
        public event Action<string> RemotePlayerLeft;

        // Property names are the wire names.
        private sealed class Envelope
        {
            public string eventName { get; set; }
            public string json { get; set; }
        }

        private sealed class Handshake
        {
            public string eventName { get; set; }
            public string roomId { get; set; }
            public string playerId { get; set; }
            public string displayName { get; set; }
            public string modVersion { get; set; }
        }

        private sealed class HandshakeResult
        {
            public string eventName { get; set; }
            public bool ok { get; set; }
            public string reason { get; set; }
        }

        internal RpcDispatcher(string host, int port, string roomId, string playerId, string displayName,
            string modVersion, int centralEndpointIndex)
        {
            Host = host;
            Port = port;
            RoomId = roomId;
            _playerId = playerId;
            _displayName = displayName;
            _modVersion = modVersion;
            CentralEndpointIndex = centralEndpointIndex;
        }

        internal string Host { get; }
        internal int Port { get; }
        internal string RoomId { get; }
        internal int CentralEndpointIndex { get; }
        internal bool IsConnected => _connected && !_failed && !_closed;
        /// <summary>
        /// Closed or failed overrides _ready, so the link reads as not ready as soon as Close or
        /// Fail runs.
        /// </summary>
        internal bool IsReady => _ready && !_failed && !_closed;
        internal bool HasFailed => _failed;
        internal bool WasReady => _wasReady;

        /// <summary>
        /// Example: with the last pong at 10,000 ms and now at 13,500 ms, 3,500 exceeds 3,000, so
        /// the link is low; a link that is not ready is never low.
        /// </summary>
        internal bool IsLowConnection =>
            IsReady && Environment.TickCount64 - Interlocked.Read(ref _lastPongMs) > LowConnectionMs;

        /// <summary>Connects and handshakes on a background thread; never blocks the caller.</summary>
        internal void Start()
        {
            // A background thread, so it does not keep the process alive; call Start once per
            // instance.
            new Thread(Run) { IsBackground = true, Name = "MiSideMP relay " + Host + ":" + Port }.Start();
        }

        /// <summary>Intentional close: no failure is reported.</summary>
        internal void Close()
        {
            // _closed is set first, and Fail returns early when it is set, so errors caused by
            // closing the socket under the reader thread are not reported.
            _closed = true;
            _ready = false;
            _connected = false;
            // Closing the socket also ends a read or connect that is blocked on the reader thread.
            try { _client?.Close(); } catch { }
        }

        /// <summary>
        /// Main thread, every frame: raises the queued messages in arrival order and sends the ping.
        /// </summary>
        internal void Pump()
        {
            long now = Environment.TickCount64;
            // Pings only a ready link; the first ping goes out on the first ready frame because
            // _nextPingMs starts at 0.
            if (IsReady && now >= _nextPingMs)
            {
                _nextPingMs = now + PingIntervalMs;
                Send(PingEvent, "{}");
            }

            // Only what was queued before this frame, so a busy link cannot hold the frame forever.
            for (int n = _incoming.Count; n > 0 && _incoming.TryDequeue(out Envelope message); n--)
            {
                // Handlers run here on the main thread, in the order the relay sent the lines.
                Dispatch(message.eventName, message.json);
            }
        }

        public void SendCustom(string eventName, string json)
        {
            // The json string is forwarded as given, without being parsed.
            Send(eventName, json);
        }

        public void SendMitaState(MitaState state)
        {
            SendTyped(MitaStateEvent, state);
        }

        public void SendStoryObjectState(WorldStoryObjectState state)
        {
            SendTyped(StoryObjectStateEvent, state);
        }

        private void SendTyped<T>(string eventName, T state) where T : class
        {
            // A null state sends nothing, and a state that fails to serialise is logged and
            // dropped.
            if (state == null) return;
            string json;
            try
            {
                json = JsonSerializer.Serialize(state, JsonOptions);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("RpcDispatcher: could not serialise " + eventName + ": " + ex.Message);
                return;
            }
            Send(eventName, json);
        }

        private void Send(string eventName, string json)
        {
            // Anything sent before the handshake is accepted, or after the link has ended, is
            // dropped rather than queued.
            if (!IsReady)
            {
                DiagnosticLog.Verbose("RpcDispatcher: not ready, dropped " + eventName + ".");
                return;
            }
            // The payload travels as a string inside the envelope, so it is escaped a second time;
            // a null payload becomes "{}".
            WriteLine(JsonSerializer.Serialize(new Envelope { eventName = eventName, json = json ?? "{}" }));
        }

        private void WriteLine(string line)
        {
            lock (_sendLock)
            {
                try
                {
                    // The newline ends the line for the relay, and Flush pushes it out at once
                    // rather than leaving it in the writer's buffer.
                    _writer.Write(line + "\n");
                    _writer.Flush();
                }
                catch (Exception ex)
                {
                    // A failed write means the link is gone; the reader reports it.
                    DiagnosticLog.Verbose("RpcDispatcher: write failed: " + ex.Message);
                    Fail("write failed: " + ex.Message);
                }
            }
        }

        private void Run()
        {
            // NoDelay sends each short line at once instead of holding it to batch with later
            // data.
            var client = new TcpClient { NoDelay = true };
            // Stored before connecting so that Close can abort a connect that is still in
            // progress.
            _client = client;
            try
            {
                Task connect = client.ConnectAsync(Host, Port);
                // A false return means the connect is still running after the timeout; a faulted
                // connect throws instead and is caught below.
                if (!connect.Wait(ConnectTimeoutMs))
                {
                    Fail("connect timed out");
                    return;
                }
                connect.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the AggregateException that Wait throws, so the log
                // shows the socket's own message.
                Fail("connect failed: " + ex.GetBaseException().Message);
                return;
            }
            // Close may have run while the connect was in progress; the new socket is then closed
            // without a handshake.
            if (_closed)
            {
                client.Close();
                return;
            }

            try
            {
                NetworkStream stream = client.GetStream();
                stream.WriteTimeout = WriteTimeoutMs;
                // Passing false omits the byte-order mark, so the first handshake line starts with
                // '{'.
                var utf8 = new UTF8Encoding(false);
                var reader = new StreamReader(stream, utf8);
                _writer = new StreamWriter(stream, utf8);
                // Connected but not yet ready, so Send keeps dropping messages until the handshake
                // result arrives.
                _connected = true;

                // Written through WriteLine directly because Send refuses to write before the link
                // is ready.
                WriteLine(JsonSerializer.Serialize(new Handshake
                {
                    eventName = HandshakeEvent,
                    roomId = RoomId,
                    playerId = _playerId,
                    displayName = _displayName,
                    modVersion = _modVersion
                }));

                // Blocks until a handshake result line, the end of the stream or an error. This
                // method has no timeout; the plugin's handshake timeout is what gives up on a
                // relay that stays silent.
                HandshakeResult result = ReadHandshakeResult(reader);
                if (result == null || !result.ok)
                {
                    Fail("handshake rejected: " + (result?.reason ?? "no answer"));
                    return;
                }
                // The pong clock starts when the link becomes ready, so it is not reported low
                // before its first pong.
                Interlocked.Exchange(ref _lastPongMs, Environment.TickCount64);
                _ready = true;
                DiagnosticLog.Info("RpcDispatcher: ready on " + Host + ":" + Port + " room " + RoomId + ".");

                string line;
                // ReadLine returns null when the relay closes the stream, which ends the loop as a
                // failure.
                while ((line = reader.ReadLine()) != null)
                {
                    Envelope message = Parse(line);
                    if (message == null) continue;
                    // Pongs are consumed here on the reader thread and never reach Pump or any
                    // handler.
                    if (message.eventName == PongEvent)
                    {
                        Interlocked.Exchange(ref _lastPongMs, Environment.TickCount64);
                        continue;
                    }
                    _incoming.Enqueue(message);
                }
                Fail("relay closed the connection");
            }
            catch (Exception ex)
            {
                Fail("connection lost: " + ex.Message);
            }
        }

        /// <summary>
        /// Skips lines that are not valid JSON or are not the handshake result; null means the
        /// stream ended first.
        /// </summary>
        private static HandshakeResult ReadHandshakeResult(StreamReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                try
                {
                    HandshakeResult result = JsonSerializer.Deserialize<HandshakeResult>(line, JsonOptions);
                    if (result != null && result.eventName == HandshakeResultEvent) return result;
                }
                catch (JsonException)
                {
                }
            }
            return null;
        }

        private static Envelope Parse(string line)
        {
            try
            {
                Envelope message = JsonSerializer.Deserialize<Envelope>(line, JsonOptions);
                // A line without an eventName is dropped like a malformed one.
                return string.IsNullOrEmpty(message?.eventName) ? null : message;
            }
            catch (JsonException ex)
            {
                DiagnosticLog.Verbose("RpcDispatcher: skipped a malformed line: " + ex.Message);
                return null;
            }
        }

        private void Fail(string why)
        {
            // After Close() the socket errors are our own doing.
            if (_closed || _failed) return;
            // Records whether the link had been ready, which the plugin uses to tell a dropped
            // session from a relay it could not reach; only the first failure is recorded.
            _wasReady = _ready;
            _failed = true;
            _ready = false;
            _connected = false;
            try { _client?.Close(); } catch { }
            DiagnosticLog.Warning("RpcDispatcher: " + Host + ":" + Port + " " + why + ".");
        }

        private void Dispatch(string eventName, string json)
        {
            // The two state events go only to their typed handlers and never to the custom events.
            if (eventName == MitaStateEvent)
            {
                // A payload that is invalid JSON or the literal null yields null, and nothing is
                // raised.
                MitaState state = Deserialize<MitaState>(eventName, json);
                if (state != null) Raise(RemoteMitaStateReceived, state, eventName);
                return;
            }
            if (eventName == StoryObjectStateEvent)
            {
                WorldStoryObjectState state = Deserialize<WorldStoryObjectState>(eventName, json);
                if (state != null) Raise(RemoteStoryObjectStateReceived, state, eventName);
                return;
            }

            // The delegate is copied once, so handlers added or removed during this pass do not
            // change it.
            Action<string, string> custom = CustomMessageReceived;
            if (custom != null)
            {
                foreach (Action<string, string> handler in custom.GetInvocationList())
                {
                    try { handler(eventName, json); }
                    catch (Exception ex) { LogHandlerFailure(eventName, ex); }
                }
            }
            Action<string, string, int> fromRelay = CustomMessageReceivedFromRelay;
            if (fromRelay != null)
            {
                foreach (Action<string, string, int> handler in fromRelay.GetInvocationList())
                {
                    try { handler(eventName, json, CentralEndpointIndex); }
                    catch (Exception ex) { LogHandlerFailure(eventName, ex); }
                }
            }

            // Leave events have already reached the custom handlers above; here their playerId is
            // read. Example: {"playerId":"p1"} raises RemotePlayerLeft("p1"), while a missing or
            // empty id raises nothing.
            if (eventName == PlayerLeftEvent || eventName == HostLeftEvent)
            {
                string playerId = null;
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("playerId", out JsonElement id)) playerId = id.GetString();
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning("RpcDispatcher: bad " + eventName + " payload: " + ex.Message);
                }
                if (!string.IsNullOrEmpty(playerId)) Raise(RemotePlayerLeft, playerId, eventName);
            }
        }

        private static T Deserialize<T>(string eventName, string json) where T : class
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("RpcDispatcher: bad " + eventName + " payload: " + ex.Message);
                return null;
            }
        }

        // Each handler runs on its own, so one that throws does not starve the rest.
        private static void Raise<T>(Action<T> handlers, T arg, string eventName)
        {
            if (handlers == null) return;
            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                try { handler(arg); }
                catch (Exception ex) { LogHandlerFailure(eventName, ex); }
            }
        }

        private static void LogHandlerFailure(string eventName, Exception ex)
        {
            DiagnosticLog.Warning("RpcDispatcher: handler for " + eventName + " threw: " + ex);
        }
    }
}
