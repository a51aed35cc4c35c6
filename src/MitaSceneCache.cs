using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer;

/// <summary>
/// Shared scene scan for the Mita roots and loaded behaviours, refreshed at
/// most every 5 s, on scene change, or when no Mita was found.
/// </summary>
public static class MitaSceneCache
{
    private const float RefreshInterval = 5f;

    private static string _cachedScene = "";
    private static float _nextRefreshTime = 0f;
    private static readonly List<Transform> _mitaTransforms = new();
    private static readonly List<MonoBehaviour> _allBehaviours = new();

    /// <summary>Drop the cache.</summary>
    public static void Invalidate()
    {
        // An empty Mita list always triggers a refresh, so clearing the lists is enough to force
        // one on the next access.
        _cachedScene = "";
        _nextRefreshTime = 0f;
        _mitaTransforms.Clear();
        _allBehaviours.Clear();
        MitaMultiPlayerGaze.ClearPathCache();
    }

    /// <summary>Transforms of every active Mita root in the scene.</summary>
    public static IList<Transform> MitaTransforms { get { RefreshIfStale(); return _mitaTransforms; } }

    /// <summary>Every loaded MonoBehaviour in the scene (Il2Cpp view).</summary>
    public static IList<MonoBehaviour> AllBehaviours { get { RefreshIfStale(); return _allBehaviours; } }

    private static void RefreshIfStale()
    {
        string scene = SceneManager.GetActiveScene().name;
        // Also refreshes on every access while no Mita was found, so a scene without Mitas pays
        // for a full scan each time.
        if (scene != _cachedScene || Time.unscaledTime >= _nextRefreshTime || _mitaTransforms.Count == 0)
        {
            Refresh(scene);
        }
    }

    private static void Refresh(string scene)
    {
        _cachedScene = scene;
        // Set before the scan. After a failed scan the lists may be partial, and if no Mita was
        // added the next access scans again anyway.
        _nextRefreshTime = Time.unscaledTime + RefreshInterval;
        _mitaTransforms.Clear();
        _allBehaviours.Clear();

        try
        {
            // FindObjectsOfTypeAll also returns objects outside any scene. The scene checks keep
            // only objects in a loaded scene. Inactive Mitas are dropped, but behaviours are kept
            // whatever their active state.
            foreach (Object obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>()))
            {
                GameObject go = obj.TryCast<GameObject>();
                if (go == null || !go.scene.IsValid() || !go.scene.isLoaded)
                {
                    continue;
                }

                if (go.GetComponent("MitaPerson") != null && go.activeInHierarchy)
                {
                    _mitaTransforms.Add(go.transform);
                }
            }

            foreach (Object obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<MonoBehaviour>()))
            {
                MonoBehaviour mb = obj.TryCast<MonoBehaviour>();
                if (mb == null || !mb.gameObject.scene.IsValid() || !mb.gameObject.scene.isLoaded)
                {
                    continue;
                }

                _allBehaviours.Add(mb);
            }
        }
        catch
        {
            // Abort silently; the next stale check retries.
        }
    }
}
