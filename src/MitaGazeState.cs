/*
 * Keeps two lookups from a Mita's network path to a player id, a current one and a remote one, and
 * returns the empty string for a missing entry. Every method that takes a path ignores an empty
 * path, and null player ids are stored as empty strings.
 */
using System.Collections.Generic;

namespace MiSideMultiplayer
{
    public static class MitaGazeState
    {
        public static string GetCurrent(string mitaPath)
        {
            if (string.IsNullOrEmpty(mitaPath))
            {
                return "";
            }

            if (!_currentByPath.TryGetValue(mitaPath, out string playerId))
            {
                return "";
            }

            return playerId;
        }

        public static void SetCurrent(string mitaPath, string playerId)
        {
            if (string.IsNullOrEmpty(mitaPath))
            {
                return;
            }

            _currentByPath[mitaPath] = playerId ?? "";
        }

        public static void ClearCurrent(string mitaPath)
        {
            if (string.IsNullOrEmpty(mitaPath))
            {
                return;
            }

            _currentByPath.Remove(mitaPath);
        }

        public static string GetRemote(string mitaPath)
        {
            if (string.IsNullOrEmpty(mitaPath))
            {
                return "";
            }

            if (!_remoteByPath.TryGetValue(mitaPath, out string playerId))
            {
                return "";
            }

            return playerId;
        }

        public static void SetRemote(string mitaPath, string playerId)
        {
            if (string.IsNullOrEmpty(mitaPath))
            {
                return;
            }

            _remoteByPath[mitaPath] = playerId ?? "";
        }

        /// <summary>
        /// Empties both maps. ClearCurrent removes the current entry for a single path, but no
        /// method removes a single remote entry.
        /// </summary>
        public static void ClearAll()
        {
            _currentByPath.Clear();
            _remoteByPath.Clear();
        }

        private static readonly Dictionary<string, string> _currentByPath =
            new Dictionary<string, string>();
        private static readonly Dictionary<string, string> _remoteByPath =
            new Dictionary<string, string>();
    }
}
