using System;
using System.Reflection;
using MiSideMultiplayer.Runtime.Lobby;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    // Resolves the host player identity:
    //   - While a session exists, the session decides the host.
    //   - Pre-session and unknown-player paths use deterministic lexicographic fallback.
    public static class MitaHost
    {
        private static string _localPlayerId = "";
        private static string _configuredHostId = "";
        private static string _resolvedHostId = "";
        private static FieldInfo _puppetPlayerIdField;

        public static void Configure(string localPlayerId, string configuredHostId)
        {
            // Null ids become empty so the Length checks below never throw.
            _localPlayerId = localPlayerId ?? "";
            _configuredHostId = configuredHostId ?? "";
            // Clears the cached host so a new configuration is not overridden by the host resolved
            // under the old one.
            _resolvedHostId = "";
        }

        public static string LocalPlayerId => _localPlayerId;

        public static bool IsScene5SharedMode =>
            string.Equals(SceneManager.GetActiveScene().name, "Scene 5 - StartHorror", StringComparison.Ordinal);

        // The host is the session owner while a session exists. Otherwise a configured
        // host is used, and failing that a deterministic fallback.
        public static string HostPlayerId
        {
            get
            {
                if (TryGetSessionHostId(out string sessionHost))
                {
                    _resolvedHostId = sessionHost;
                    return _resolvedHostId;
                }

                if (_configuredHostId.Length > 0)
                {
                    _resolvedHostId = _configuredHostId;
                    return _resolvedHostId;
                }

                // Scan PuppetRegistry. We include the local id in the candidate set so the
                // local player can pick itself before any puppets are known.
                string lowest = _localPlayerId;
                if (_resolvedHostId.Length > 0 && string.CompareOrdinal(_resolvedHostId, lowest) < 0)
                {
                    // Once a host is known, keep it even if puppets temporarily despawn
                    // out of PuppetRegistry; a lower id seen later still replaces it.
                    lowest = _resolvedHostId;
                }
                foreach (PuppetController p in PuppetRegistry.AllPuppets)
                {
                    if (p == null || p.GameObject == null) continue;
                    string id = PuppetPlayerId(p);
                    if (string.IsNullOrEmpty(id)) continue;
                    // Ordinal comparison gives every peer the same answer from the same ids, e.g.
                    // "alice" beats "bob".
                    if (string.CompareOrdinal(id, lowest) < 0) lowest = id;
                }

                // Logs only when the result changes, since this getter is called often.
                if (lowest != _resolvedHostId)
                {
                    _resolvedHostId = lowest;
                    DiagnosticLog.Info($"MitaHost: resolved host '{_resolvedHostId}' (local='{_localPlayerId}').");
                }
                return _resolvedHostId;
            }
        }

        public static bool IsHost
        {
            get
            {
                var session = SessionController.Active;
                // While a session exists, its own host flag decides, not the id comparison.
                if (session != null) return session.IsHost;

                string host = HostPlayerId;
                // An empty host never counts as local.
                return host.Length > 0 && host == _localPlayerId;
            }
        }

        private static bool TryGetSessionHostId(out string hostPlayerId)
        {
            hostPlayerId = "";
            var session = SessionController.Active;
            if (session == null) return false;

            // Returns false when the local id is unset, so HostPlayerId falls through to the
            // configured host.
            if (session.IsHost)
            {
                hostPlayerId = _localPlayerId;
                return hostPlayerId.Length > 0;
            }

            // The first player flagged isHost wins. With none flagged, the session yields no id.
            foreach (SessionPlayer player in session.Players.Values)
            {
                if (player == null || !player.isHost || string.IsNullOrWhiteSpace(player.playerId)) continue;
                hostPlayerId = player.playerId;
                return true;
            }

            return false;
        }

        // Returns the Transform the local puppet should gaze at when `playerId` speaks. For
        // the local peer that's the local player; for a remote peer that's that peer's puppet
        // GameObject.
        public static Transform ResolveGazeTarget(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return null;
            // The local id maps to the local player root, never to a puppet.
            if (playerId == _localPlayerId) return LocalPlayerLocator.FindHardcodedPlayerPath();

            foreach (PuppetController p in PuppetRegistry.AllPuppets)
            {
                if (p == null || p.GameObject == null) continue;
                if (PuppetPlayerId(p) == playerId) return p.GameObject.transform;
            }
            return null;
        }

        // Returns the playerId whose body owns the given transform, or null.
        public static string ResolvePlayerIdForTransform(Transform t)
        {
            if (t == null) return null;

            Transform localRoot = LocalPlayerLocator.FindHardcodedPlayerPath();
            // The local body is checked before puppets. IsUnder counts t itself as under its own
            // root.
            if (localRoot != null && IsUnder(t, localRoot)) return _localPlayerId;

            foreach (PuppetController p in PuppetRegistry.AllPuppets)
            {
                if (p == null || p.GameObject == null) continue;
                if (IsUnder(t, p.GameObject.transform)) return PuppetPlayerId(p);
            }
            return null;
        }

        private static bool IsUnder(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
                if (t == root) return true;
            return false;
        }

        private static bool IsPlayerKnown(string playerId)
        {
            if (playerId == _localPlayerId) return true;
            foreach (PuppetController p in PuppetRegistry.AllPuppets)
            {
                if (p == null || p.GameObject == null) continue;
                if (PuppetPlayerId(p) == playerId) return true;
            }
            return false;
        }

        private static string PuppetPlayerId(PuppetController puppet)
        {
            // The field is looked up once and cached. If it is missing, or reading it throws,
            // every puppet id reads as null.
            if (_puppetPlayerIdField == null)
                _puppetPlayerIdField = typeof(PuppetController).GetField("playerId",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (_puppetPlayerIdField == null) return null;

            try { return _puppetPlayerIdField.GetValue(puppet) as string; }
            catch { return null; }
        }
    }
}
