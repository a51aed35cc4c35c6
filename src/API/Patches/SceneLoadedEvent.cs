/*
 * Subscribes once to Unity's scene-loaded event and calls MenuManager.Initialize each time a scene
 * named 'SceneMenu' loads.
 */
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.API.Patches
{
    public static class SceneLoadedEvent
    {
        private static bool _registered;

        public static void RegisterEvent()
        {
            // The flag stops repeat calls from adding a second handler that would initialise the
            // menu twice per load.
            if (_registered) return;
            _registered = true;
            SceneManager.sceneLoaded += (UnityEngine.Events.UnityAction<Scene, LoadSceneMode>)(System.Action<Scene, LoadSceneMode>)OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "SceneMenu")
                MenuManager.Initialize();
        }
    }
}
