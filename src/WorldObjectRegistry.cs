using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    /// <summary>
    /// Index of the active scene's World subtree: every node, inactive ones included, with its path
    /// (names from the scene root joined by '/', the form of LocalPlayerLocator.GetPath). It is
    /// walked once per scene and kept until the scene changes or ForceRescan, so the story-object
    /// and door lookups built on it stay cheap.
    /// </summary>
    public static class WorldObjectRegistry
    {
        private const string WorldRootName = "World";

        private static readonly List<KeyValuePair<string, GameObject>> _nodes = new List<KeyValuePair<string, GameObject>>();
        private static bool _scanned;
        private static int _sceneHandle;

        /// <summary>Raised by every walk, so derived lists know when to filter again.</summary>
        internal static int Version { get; private set; }

        /// <summary>Drops the index; the next reader walks the World again.</summary>
        public static void ForceRescan()
        {
            _scanned = false;
        }

        internal static List<KeyValuePair<string, GameObject>> Nodes
        {
            get
            {
                Scene scene = SceneManager.GetActiveScene();
                if (!_scanned || scene.handle != _sceneHandle) Scan(scene);
                return _nodes;
            }
        }

        private static void Scan(Scene scene)
        {
            _nodes.Clear();
            _sceneHandle = scene.handle;
            Version++;
            GameObject[] roots = scene.GetRootGameObjects();
            for (int i = 0; roots != null && i < roots.Length; i++)
            {
                if (roots[i] != null && string.Equals(roots[i].name, WorldRootName, StringComparison.Ordinal))
                    Collect(roots[i].transform, WorldRootName);
            }
            // A scene without its World yet is walked again on the next read, which only costs
            // the root list.
            _scanned = _nodes.Count > 0;
        }

        private static void Collect(Transform node, string path)
        {
            _nodes.Add(new KeyValuePair<string, GameObject>(path, node.gameObject));
            for (int i = 0; i < node.childCount; i++)
            {
                Transform child = node.GetChild(i);
                if (child != null) Collect(child, path + "/" + child.name);
            }
        }
    }
}
