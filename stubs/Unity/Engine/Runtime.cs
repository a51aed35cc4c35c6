// Stand-in for Unity's runtime statics (Time, Debug, Application, Screen, Cursor, Resources):
// only the members the plug-in calls. Time advances with each frame of the loop in Engine.cs;
// Debug's lines go to Application.logMessageReceived, where the host prints them.
using System;
using System.Diagnostics;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => Engine.FrameCount;
        /// <summary>
        /// The clock starts when the Time class is initialised, not when the process starts; Unity
        /// counts from application start.
        /// </summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Write(Convert.ToString(message), LogType.Log);
        public static void LogWarning(object message) => Application.Write(Convert.ToString(message), LogType.Warning);
        public static void LogError(object message) => Application.Write(Convert.ToString(message), LogType.Error);
        public static void LogException(Exception exception) => Application.Write(exception.ToString(), LogType.Exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;
        public static string version => "1.0";

        /// <summary>What OpenURL was last asked to open (nothing is opened here).</summary>
        public static string LastOpenedUrl { get; private set; }

        /// <summary>
        /// The stack trace passed to listeners is always empty here, while Unity passes one.
        /// </summary>
        internal static void Write(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);

        public static void OpenURL(string url)
        {
            LastOpenedUrl = url;
            Debug.Log("Application.OpenURL: " + url);
        }

        public static void Quit() => Debug.Log("Application.Quit");
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, while Unity's width and height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Object>(Engine.FindAll(type.ManagedType).ToArray());

        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Engine.FindAll(typeof(T)).OfType<T>().ToArray());

        /// <summary>The built-in resources: a font by name; nothing else is built in here.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            return (T)(Object)(Engine.FindAll(typeof(Font)).OfType<Font>().FirstOrDefault(f => f.name == path) ?? new Font(path));
        }

        public static Object GetBuiltinResource(Il2CppSystem.Type type, string path) =>
            type.ManagedType == typeof(Font) ? GetBuiltinResource<Font>(path) : null;

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation(null, SceneManagement.LoadSceneMode.Additive, immediate: true);
            op.Finish();
            return op;
        }

        /// <summary>
        /// Always null here; Unity returns the asset at that path in a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
