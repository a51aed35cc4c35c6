using System;

namespace MiSideMultiplayer.Runtime.Lobby
{
    [Serializable]
    public sealed class SessionPlayer
    {
        public string playerId;
        public string displayName;
        public bool isReady;
        public bool isHost;
        public float lastSeenUtc;
        public string pluginVersion;
        public int joinOrder;

        public SessionPlayer()
        {
        }

        /// <summary>
        /// An empty or null name becomes "Player" and a null version becomes "?". The id is stored
        /// as given.
        /// </summary>
        public SessionPlayer(string id, string name, string version)
        {
            playerId       = id;
            displayName    = string.IsNullOrEmpty(name) ? "Player" : name;
            pluginVersion  = version ?? "?";
            isReady        = false;
            isHost         = false;
            lastSeenUtc    = NowUtcSeconds();
        }

        private static readonly DateTime ClockStartUtc = DateTime.UtcNow;

        /// <summary>
        /// Seconds since this clock started, in UTC, narrowed to float. Counting from a recent
        /// start keeps the float's sub-second steps (epoch seconds step by 128 s as a float).
        /// </summary>
        public static float NowUtcSeconds()
        {
            return (float)(DateTime.UtcNow - ClockStartUtc).TotalSeconds;
        }
    }
}
