// Stand-in for UnityEngine.SceneManagement: scenes by name, loaded by the builder that the host
// registers for each name (a scene with no builder loads empty), with Unity's events and its
// asynchronous load (progress, allowSceneActivation, isDone).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    internal sealed class SceneData
    {
        private static int _nextHandle = 1;
        public readonly int Handle = _nextHandle++;
        public string Name;
        public bool IsLoaded;
        public int BuildIndex = -1;
        public readonly List<GameObject> Roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData Data;

        internal Scene(SceneData data) { Data = data; }

        public string name => Data?.Name ?? "";
        /// <summary>
        /// The path is always a fixed folder plus the name; Unity gives the scene asset's real
        /// path.
        /// </summary>
        public string path => Data == null ? "" : "Assets/Scenes/" + Data.Name + ".unity";
        public bool isLoaded => Data != null && Data.IsLoaded;
        public int handle => Data?.Handle ?? 0;

        public bool IsValid() => Data != null;

        public Il2CppReferenceArray<GameObject> GetRootGameObjects() =>
            new Il2CppReferenceArray<GameObject>(Data == null ? new GameObject[0] : Data.Roots.Where(g => g.IsAlive).ToArray());

        public static bool operator ==(Scene a, Scene b) => a.Data == b.Data;
        public static bool operator !=(Scene a, Scene b) => a.Data != b.Data;
        public bool Equals(Scene other) => Data == other.Data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => Data?.Handle ?? 0;
    }

    public static class SceneManager
    {
        internal static readonly List<SceneData> Loaded = new List<SceneData>();
        internal static readonly SceneData DontDestroyOnLoadScene = new SceneData { Name = "DontDestroyOnLoad", IsLoaded = true };
        internal static readonly Dictionary<string, Action<Scene>> Builders = new Dictionary<string, Action<Scene>>(StringComparer.Ordinal);
        internal static readonly List<string> BuildOrder = new List<string>();
        internal static SceneData ActiveSceneData;

        private static UnityAction<Scene, LoadSceneMode> _sceneLoaded;
        private static UnityAction<Scene> _sceneUnloaded;
        private static UnityAction<Scene, Scene> _activeSceneChanged;

        static SceneManager()
        {
            ActiveSceneData = new SceneData { Name = "", IsLoaded = true };
            Loaded.Add(ActiveSceneData);
        }

        /// <summary>An IL2CPP delegate property, as the interop exposes it: += and - combine.</summary>
        public static UnityAction<Scene, LoadSceneMode> sceneLoaded
        {
            get => _sceneLoaded;
            set => _sceneLoaded = value;
        }

        /// <summary>An IL2CPP delegate property, as the interop exposes it: += and - combine.</summary>
        public static UnityAction<Scene> sceneUnloaded
        {
            get => _sceneUnloaded;
            set => _sceneUnloaded = value;
        }

        /// <summary>An IL2CPP delegate property, as the interop exposes it: += and - combine.</summary>
        public static UnityAction<Scene, Scene> activeSceneChanged
        {
            get => _activeSceneChanged;
            set => _activeSceneChanged = value;
        }

        public static int sceneCount => Loaded.Count;

        public static Scene GetActiveScene() => new Scene(ActiveSceneData);

        public static Scene GetSceneAt(int index) => new Scene(Loaded[index]);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        /// <summary>As in Unity, the load completes at the start of the next frame.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation(sceneName, mode, immediate: true);
            Engine.PendingLoads.Add(op);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation(sceneName, mode, immediate: false);
            Engine.PendingLoads.Add(op);
            return op;
        }

        internal static void Unload(SceneData data)
        {
            foreach (GameObject go in data.Roots.ToList()) Engine.DestroyNow(go);
            data.IsLoaded = false;
            Loaded.Remove(data);
            _sceneUnloaded?.Invoke(new Scene(data));
        }

        /// <summary>Builds the scene, makes it active for Single loads, and raises the events.</summary>
        internal static void CompleteLoad(AsyncOperation op)
        {
            if (op.Mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in Loaded.ToList()) Unload(old);
            }

            var data = new SceneData { Name = op.SceneName, IsLoaded = true, BuildIndex = BuildOrder.IndexOf(op.SceneName) };
            Loaded.Add(data);
            SceneData previous = ActiveSceneData;
            SceneData building = ActiveSceneData;
            ActiveSceneData = data;
            if (Builders.TryGetValue(op.SceneName, out var build))
            {
                try
                {
                    build(new Scene(data));
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            if (op.Mode == LoadSceneMode.Single)
            {
                if (previous != data) _activeSceneChanged?.Invoke(new Scene(previous), new Scene(data));
            }
            else
            {
                ActiveSceneData = building != null && building.IsLoaded ? building : data;
            }

            _sceneLoaded?.Invoke(new Scene(data), op.Mode);
            op.Finish();
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal readonly string SceneName;
        internal readonly SceneManagement.LoadSceneMode Mode;
        internal readonly bool Immediate;
        internal bool Unload;
        internal int FramesLoading;
        private bool _done;
        private float _progress;
        private Action<AsyncOperation> _completed;

        internal AsyncOperation(string sceneName, SceneManagement.LoadSceneMode mode, bool immediate)
        {
            SceneName = sceneName;
            Mode = mode;
            Immediate = immediate;
        }

        public bool isDone => _done;

        public float progress => _progress;

        public bool allowSceneActivation { get; set; } = true;

        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (_done) value?.Invoke(this);
                else _completed += value;
            }
            remove => _completed -= value;
        }

        /// <summary>One frame of loading: progress climbs to 0.9, then waits for activation.</summary>
        internal bool Step()
        {
            if (_done) return true;
            FramesLoading++;
            // Progress is a fixed 0.3 per frame, not a real load: 0.3, then 0.6, then 0.9 on the
            // third Step. At that point the scene completes if allowSceneActivation is true. While
            // it is false, Step keeps returning false at 0.9. Immediate loads reach 0.9 and
            // complete on their first Step whatever allowSceneActivation says.
            _progress = Immediate ? 0.9f : Math.Min(0.9f, _progress + 0.3f);
            if (_progress >= 0.9f && (Immediate || allowSceneActivation))
            {
                SceneManagement.SceneManager.CompleteLoad(this);
                return true;
            }
            return false;
        }

        internal void Finish()
        {
            _progress = 1f;
            _done = true;
            _completed?.Invoke(this);
            _completed = null;
        }
    }
}
