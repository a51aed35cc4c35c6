// Stand-in for the product's relay, written from the plug-in's callers (RpcDispatcher,
// SessionDirectory, SessionController and the menus). Each instance is one independent relay with
// its own rooms; a Direct Connect relay takes only Direct Connect (visibility 2) lobbies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace StandIn.Servers
{
    public sealed class RelayServer : LineServer
    {
        private const int DirectConnectVisibility = 2;

        private sealed class Member
        {
            public Link Link;
            public string RoomId;
            public string PlayerId;
            public string DisplayName;
            // Registered its room: its leaving is the host leaving, even after it unregistered
            // (a host delists its lobby just before it leaves).
            public bool Hosted;
        }

        private sealed class Registration
        {
            public Member Host;
            public string SessionName;
            public string Code;
            public int MaxPlayers;
            public int Visibility;
        }

        private readonly bool _directConnectMode;
        private readonly object _gate = new object();
        private readonly Dictionary<string, List<Member>> _rooms = new Dictionary<string, List<Member>>();
        private readonly Dictionary<string, Registration> _registrations = new Dictionary<string, Registration>();
        // Rooms that saw miside.session.start; joins are refused there.
        private readonly HashSet<string> _started = new HashSet<string>();

        public RelayServer(int port, bool directConnectMode)
            : base(port, directConnectMode ? "direct connect relay" : "central relay")
        {
            _directConnectMode = directConnectMode;
        }

        protected override void Serve(Link link)
        {
            Log("connect " + link.Remote);
            Member member = Handshake(link);
            if (member == null)
            {
                return;
            }

            try
            {
                string line;
                while ((line = link.ReadLine()) != null)
                {
                    Handle(member, line);
                }
            }
            finally
            {
                Leave(member);
            }
        }

        private Member Handshake(Link link)
        {
            string line = link.ReadLine();
            JsonElement msg = default;
            try
            {
                if (line != null)
                {
                    msg = JsonDocument.Parse(line).RootElement;
                }
            }
            catch (JsonException)
            {
            }

            string roomId = Str(msg, "roomId");
            if (Str(msg, "eventName") != "miside.relay.handshake" || roomId.Length == 0)
            {
                Log("handshake rejected " + link.Remote);
                link.Send(JsonSerializer.Serialize(new { eventName = "miside.relay.handshake.result", ok = false, reason = "bad_handshake" }));
                return null;
            }

            var member = new Member
            {
                Link = link,
                RoomId = roomId,
                PlayerId = Str(msg, "playerId"),
                DisplayName = Str(msg, "displayName")
            };
            lock (_gate)
            {
                if (!_rooms.TryGetValue(roomId, out List<Member> room))
                {
                    _rooms[roomId] = room = new List<Member>();
                }
                room.Add(member);
            }
            Log("handshake " + link.Remote + " room=" + roomId + " player=" + member.PlayerId +
                " name='" + member.DisplayName + "' modVersion=" + Str(msg, "modVersion"));
            link.Send(JsonSerializer.Serialize(new { eventName = "miside.relay.handshake.result", ok = true, reason = "" }));
            return member;
        }

        private void Handle(Member member, string line)
        {
            string eventName;
            JsonElement payload;
            try
            {
                JsonElement msg = JsonDocument.Parse(line).RootElement;
                eventName = Str(msg, "eventName");
                string json = Str(msg, "json");
                payload = JsonDocument.Parse(json.Length == 0 ? "{}" : json).RootElement;
            }
            catch (JsonException)
            {
                return;
            }

            switch (eventName)
            {
                case "miside.relay.ping":
                    member.Link.Send(Envelope("miside.relay.pong", "{}"));
                    return;
                case "miside.session.register":
                    Register(member, payload);
                    return;
                case "miside.session.unregister":
                    Unregister(member, Str(payload, "roomId"));
                    return;
                case "miside.session.list":
                    Respond(member, new { type = "session.list.result", sessions = ListSessions() });
                    return;
                case "miside.session.resolve":
                    Resolve(member, Str(payload, "code"));
                    return;
                case "miside.session.join":
                    Join(member, Str(payload, "roomId"));
                    return;
            }

            Member[] room;
            lock (_gate)
            {
                if (eventName == "miside.session.start")
                {
                    _started.Add(member.RoomId);
                }
                room = _rooms[member.RoomId].ToArray();
            }
            // Custom messages go unchanged to the whole room, the sender included.
            foreach (Member m in room)
            {
                m.Link.Send(line);
            }
        }

        private void Register(Member member, JsonElement payload)
        {
            string roomId = Str(payload, "roomId");
            int visibility = Int(payload, "visibility");
            string reason = "";
            lock (_gate)
            {
                if ((visibility == DirectConnectVisibility) != _directConnectMode)
                {
                    reason = "server_mode_mismatch";
                }
                else if (_registrations.TryGetValue(roomId, out Registration existing) && existing.Host != member)
                {
                    reason = "already_reserved";
                }
                else
                {
                    _registrations[roomId] = new Registration
                    {
                        Host = member,
                        SessionName = Str(payload, "sessionName"),
                        Code = Str(payload, "code"),
                        MaxPlayers = Int(payload, "maxPlayers"),
                        Visibility = visibility
                    };
                    _started.Remove(roomId);
                    member.Hosted = true;
                }
            }
            Log("register room=" + roomId + " by " + member.PlayerId + " visibility=" + visibility +
                (reason.Length == 0 ? " ok" : " rejected: " + reason));
            Respond(member, new { type = "session.registered", ok = reason.Length == 0, reason = reason });
        }

        // The host delisting its room is the host leaving: the whole room is told, the host
        // included, while it is still connected (the close that may follow tells the rest again).
        private void Unregister(Member member, string roomId)
        {
            Member[] room;
            lock (_gate)
            {
                if (!_registrations.TryGetValue(roomId, out Registration reg) || reg.Host != member)
                {
                    return;
                }
                _registrations.Remove(roomId);
                _started.Remove(roomId);
                room = _rooms.TryGetValue(roomId, out List<Member> members) ? members.ToArray() : new Member[0];
            }
            Log("unregister room=" + roomId + " by " + member.PlayerId);
            Notify(room, "miside.session.host.left", "host.left", roomId, member);
        }

        private object[] ListSessions()
        {
            lock (_gate)
            {
                return _registrations.Select(pair => (object)new
                {
                    sessionId = pair.Key,
                    sessionName = pair.Value.SessionName,
                    hostDisplayName = pair.Value.Host.DisplayName,
                    playerCount = _rooms.TryGetValue(pair.Key, out List<Member> room) ? room.Count : 0,
                    maxPlayers = pair.Value.MaxPlayers,
                    visibility = pair.Value.Visibility
                }).ToArray();
            }
        }

        private void Resolve(Member member, string code)
        {
            KeyValuePair<string, Registration> match;
            lock (_gate)
            {
                match = _registrations.FirstOrDefault(pair => code.Length > 0 &&
                    string.Equals(pair.Value.Code, code, StringComparison.OrdinalIgnoreCase));
            }
            bool found = match.Value != null;
            Respond(member, new
            {
                type = "session.resolve.result",
                found = found,
                sessionId = found ? match.Key : "",
                visibility = found ? match.Value.Visibility : 0
            });
        }

        private void Join(Member member, string roomId)
        {
            string reason = "";
            Member[] room = null;
            lock (_gate)
            {
                _rooms.TryGetValue(roomId, out List<Member> members);
                int count = (members?.Count ?? 0) + (member.RoomId == roomId ? 0 : 1);
                // A Direct Connect client ("default" room) dialled a central relay.
                if (!_directConnectMode && roomId == "default")
                {
                    reason = "server_mode_mismatch";
                }
                else if (!_registrations.TryGetValue(roomId, out Registration reg))
                {
                    reason = "no_such_room";
                }
                else if (_started.Contains(roomId))
                {
                    reason = "locked_ingame";
                }
                else if (count > reg.MaxPlayers)
                {
                    reason = "lobby_full";
                }
                else
                {
                    room = (members ?? new List<Member>()).Union(new[] { member }).ToArray();
                }
            }
            Log("join room=" + roomId + " by " + member.PlayerId + (reason.Length == 0 ? " ok" : " rejected: " + reason));
            Respond(member, new { type = "session.joined", ok = reason.Length == 0, reason = reason });
            if (room != null)
            {
                Notify(room, "miside.session.player.joined", "player.joined", roomId, member);
            }
        }

        private void Leave(Member member)
        {
            bool wasHost;
            Member[] rest;
            lock (_gate)
            {
                List<Member> room = _rooms[member.RoomId];
                room.Remove(member);
                rest = room.ToArray();
                if (room.Count == 0)
                {
                    _rooms.Remove(member.RoomId);
                    _started.Remove(member.RoomId);
                }
                wasHost = member.Hosted;
                // Registrations die with their host's connection.
                foreach (string roomId in _registrations.Where(p => p.Value.Host == member).Select(p => p.Key).ToList())
                {
                    _registrations.Remove(roomId);
                    _started.Remove(roomId);
                }
            }
            Log((wasHost ? "host left" : "leave") + " room=" + member.RoomId + " player=" + member.PlayerId);
            // A relay going down tells nobody; its clients just lose the link.
            if (Stopped) return;
            Notify(rest, wasHost ? "miside.session.host.left" : "miside.session.player.left",
                wasHost ? "host.left" : "player.left", member.RoomId, member);
        }

        private static void Notify(Member[] to, string eventName, string type, string roomId, Member about)
        {
            string line = Envelope(eventName, JsonSerializer.Serialize(new
            {
                type = type,
                roomId = roomId,
                playerId = about.PlayerId,
                playerName = about.DisplayName
            }));
            foreach (Member m in to)
            {
                m.Link.Send(line);
            }
        }

        private static void Respond(Member member, object payload)
        {
            member.Link.Send(Envelope("miside.session.response", JsonSerializer.Serialize(payload)));
        }
    }
}
