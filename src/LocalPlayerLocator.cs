using System.Collections.Generic;
using UnityEngine;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Finds the local player (the "Player" child of the level's "GameController", which carries
    /// PlayerMove) and names objects by their scene path.
    /// </summary>
    public static class LocalPlayerLocator
    {
        private const string ControllerName = "GameController";
        private const string PlayerName = "Player";

        /// <summary>
        /// The last root found. Unity's null check turns it null once it is destroyed (with its
        /// scene), which makes the next call look again.
        /// </summary>
        private static Transform _cached;

        /// <summary>
        /// A miss is not looked up again in the same frame: Harmony patches ask several times per
        /// frame, also in scenes that have no player.
        /// </summary>
        private static int _missFrame = -1;

        /// <summary>
        /// The local player's root, or null when the active scenes have none.
        /// </summary>
        public static Transform FindHardcodedPlayerPath()
        {
            if (_cached != null) return _cached;
            if (_missFrame == Time.frameCount) return null;

            GameObject controller = GameObject.Find(ControllerName);
            // Transform.Find also reaches an inactive Player.
            Transform player = controller != null ? controller.transform.Find(PlayerName) : null;
            if (player != null && player.GetComponent<PlayerMove>() != null)
            {
                _cached = player;
                return player;
            }
            _missFrame = Time.frameCount;
            return null;
        }

        /// <summary>
        /// The names from the scene root down to t, joined by '/', without the scene name:
        /// "World/Quests/Quest 1". Empty for null.
        /// </summary>
        public static string GetPath(Transform t)
        {
            if (t == null) return string.Empty;
            List<string> names = new List<string>();
            for (Transform node = t; node != null; node = node.parent) names.Add(node.name);
            names.Reverse();
            return string.Join("/", names);
        }
    }
}
