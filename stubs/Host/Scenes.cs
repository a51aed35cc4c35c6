// Stand-in for the game's scenes: the host builds, in code, only the named objects that the
// plug-in looks up in each scene (no art, no scene files). Each area adds its part in its own
// Scenes.*.cs file.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn.Host
{
    internal static partial class Scenes
    {
        public const string Menu = "SceneMenu";
        public const string Loading = "SceneLoading";

        /// <summary>The levels: the scene picker's list and the lobby's default.</summary>
        public static readonly string[] Levels =
        {
            "Scene 1 - RealRoom", "Scene 2 - InGame", "Scene 3 - WeTogether", "Scene 4 - StartSecret",
            "Scene 5 - StartHorror", "Scene 6 - BasementFirst", "Scene 7 - Backrooms", "Scene 8 - ReRooms",
            "Scene 9 - ChibiMita", "Scene 11 - Backrooms", "Scene 12 - Freak", "Scene 14 - MobilePlayer",
            "Scene 15 - BasementAndDeath", "Scene 17 - Dreamer", "Scene 18 - 2D", "Scene 19 - Glasses",
            "Scene 20 - FightMita", "SceneAihasto"
        };

        public static void RegisterAll()
        {
            Engine.RegisterScene(Menu, _ => BuildMenu());
            Engine.RegisterScene(Loading, _ => BuildLoading());
            foreach (string level in Levels) Engine.RegisterScene(level, s => BuildLevel(s.name));
        }

        private static void BuildLevel(string scene)
        {
            BuildGameController(scene);
            BuildWorld(scene);
            BuildMita(scene);
            BuildMinigames(scene);
        }

        /// <summary>A named object under parent (a root when null), with the given components.</summary>
        internal static GameObject Make(string name, Transform parent = null, params Type[] components)
        {
            bool rect = components.Contains(typeof(RectTransform));
            var go = rect ? new GameObject(name, Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>()) : new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Type t in components.Where(t => t != typeof(RectTransform))) go.AddComponent(Il2CppInterop.Runtime.Il2CppType.From(t));
            return go;
        }

        /// <summary>Makes every object along a '/' path under parent, reusing those that exist.</summary>
        internal static GameObject Path(Transform parent, string path)
        {
            GameObject go = null;
            foreach (string part in path.Split('/'))
            {
                Transform found = parent != null ? parent.Find(part) : SceneManager.GetActiveScene().GetRootGameObjects().FirstOrDefault(g => g.name == part)?.transform;
                go = found != null ? found.gameObject : Make(part, parent);
                parent = go.transform;
            }
            return go;
        }
    }
}
