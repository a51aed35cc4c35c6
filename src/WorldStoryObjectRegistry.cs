using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiSideMultiplayer
{
    /// <summary>
    /// The story "Location*" objects of the current World, by path, for WorldStoryObjectSync's
    /// tracked cache. The World/Quests subtree is left out: the sync walks that itself.
    /// </summary>
    public static class WorldStoryObjectRegistry
    {
        private const string StoryObjectPrefix = "Location";
        private const string QuestsPrefix = "World/Quests/";

        private static readonly Dictionary<string, GameObject> _tracked = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static int _builtFromVersion = -1;

        public static IReadOnlyDictionary<string, GameObject> AllTracked => _tracked;

        public static void ForceRescan()
        {
            WorldObjectRegistry.ForceRescan();
        }

        /// <summary>Filters the world index again only when it was walked anew.</summary>
        public static void EnsureScannedForCurrentScene()
        {
            List<KeyValuePair<string, GameObject>> nodes = WorldObjectRegistry.Nodes;
            if (_builtFromVersion == WorldObjectRegistry.Version) return;
            _builtFromVersion = WorldObjectRegistry.Version;
            _tracked.Clear();
            for (int i = 0; i < nodes.Count; i++)
            {
                GameObject go = nodes[i].Value;
                string path = nodes[i].Key;
                if (go == null || path.StartsWith(QuestsPrefix, StringComparison.Ordinal) ||
                    !go.name.StartsWith(StoryObjectPrefix, StringComparison.Ordinal))
                    continue;
                _tracked.TryAdd(path, go);
            }
            DiagnosticLog.Info("WorldStoryObjectRegistry: " + _tracked.Count + " story Location* object(s) in the World.");
        }
    }
}
