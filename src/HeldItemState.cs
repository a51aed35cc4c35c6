using System.Collections.Generic;

namespace MiSideMultiplayer
{

    /// <summary>
    /// Holds the last RemotePlayerState per puppet for code outside HeldItemSync.
    /// </summary>
    public static class HeldItemState
    {
        // Static cache for out-of-class consumers.
        private static readonly Dictionary<PuppetController, RemotePlayerState> latest =
            new Dictionary<PuppetController, RemotePlayerState>();

        // Stores the latest remote-player snapshot for a puppet.
        public static void Record(PuppetController puppet, RemotePlayerState state)
        {
            if (puppet == null || state == null) return;
            // A newer snapshot replaces the older one. Entries stay until Remove is called.
            latest[puppet] = state;
        }

        // Returns the latest snapshot for a puppet, or null.
        public static RemotePlayerState GetLatestForPuppet(PuppetController puppet)
        {
            if (puppet == null) return null;
            RemotePlayerState state;
            return latest.TryGetValue(puppet, out state) ? state : null;
        }

        // Drop the cached entry for a puppet.
        public static void Remove(PuppetController puppet)
        {
            if (puppet == null) return;
            latest.Remove(puppet);
        }
    }
}
