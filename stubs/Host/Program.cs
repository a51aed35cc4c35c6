// The host example: plays BepInEx (creates the plug-in class from the built assembly, gives it a
// config folder and calls Load), plays the game (builds the scenes in code, see Scenes.cs) and
// runs the Unity frame loop at a steady rate. A person drives it with typed commands on standard
// input (see Help); every log line is printed.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace StandIn.Host
{
    internal static class Program
    {
        private const string Help =
            "usage: Host [--config <folder>] [--fps <n>] [--set Section.Key=Value]... [--plugin <path.dll>]...\n" +
            "commands: click <text> | key <KeyCode> | type <text> | wait <seconds> | page | screen | tree [path]\n" +
            "          move <x> <y> <z> | look <x> <y> <z> | active <path> on|off | call <path> <Component>.<Method> [args]\n" +
            "          set|get <path> <Component>.<field> [value] | where <path> | watch on|off | scene <name> | help | quit";

        private static readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
        private static bool _inputClosed;
        private static bool _watchGui;
        private static string _lastGui = "";

        private static int Main(string[] args)
        {
            string config = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            int fps = 30;
            var settings = new System.Collections.Generic.List<string>();
            var plugins = new System.Collections.Generic.List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
                else if (args[i] == "--fps" && i + 1 < args.Length) fps = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--set" && i + 1 < args.Length) settings.Add(args[++i]);
                else if (args[i] == "--plugin" && i + 1 < args.Length) plugins.Add(args[++i]);
            }

            Application.logMessageReceived += (text, stack, type) =>
                Console.WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text);
            Paths.ConfigPath = config;
            Scenes.RegisterAll();

            // BepInEx's part: the chainloader creates the plug-in and calls Load before the first scene.
            Type pluginType = typeof(MiSideMultiplayer.MiSideMultiplayerPlugin);
            WriteSettings(pluginType, config, settings);
            // An exception from Load leaves Main and ends the host, where BepInEx's chainloader
            // catches it, logs it and goes on with the other plug-ins.
            var plugin = (BasePlugin)Activator.CreateInstance(pluginType);
            plugin.Load();
            // Other plug-ins (--plugin path.dll) load after it, as BepInEx loads dependants.
            foreach (string path in plugins)
            {
                // Every BasePlugin type marked with BepInPlugin in each --plugin assembly loads in
                // the order found, where BepInEx orders plug-ins by their declared dependencies.
                foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    ((BasePlugin)Activator.CreateInstance(type)).Load();
                }
            }
            SceneManager.LoadScene(Scenes.Menu);

            new Thread(ReadInput) { IsBackground = true }.Start();
            Console.WriteLine(Help);
            float dt = 1f / fps;
            var clock = Stopwatch.StartNew();
            double next = 0;
            double waitUntil = 0;
            bool quit = false;
            while (!quit)
            {
                // One command a frame, taken as the frame's input.
                Engine.Step(dt, () =>
                {
                    if (Time.unscaledTime < waitUntil) return;
                    if (!Commands.TryDequeue(out string line))
                    {
                        quit = _inputClosed && Commands.IsEmpty;
                        return;
                    }
                    line = line.Trim();
                    if (line == "quit" || line == "exit")
                    {
                        quit = true;
                        return;
                    }
                    try
                    {
                        double wait = Run(line);
                        if (wait > 0) waitUntil = Time.unscaledTime + wait;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("> error: " + ex.Message);
                    }
                });
                if (_watchGui) WatchGui();
                next += dt;
                double ahead = next - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            Console.WriteLine("> quit");
            return 0;
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null) Commands.Enqueue(line);
            _inputClosed = true;
        }

        /// <summary>The user's own settings (--set Section.Key=Value), written to the plug-in's .cfg.</summary>
        private static void WriteSettings(Type pluginType, string config, System.Collections.Generic.List<string> settings)
        {
            if (settings.Count == 0) return;
            var info = pluginType.GetCustomAttribute<BepInPlugin>();
            string file = Path.Combine(config, info.GUID + ".cfg");
            Directory.CreateDirectory(config);
            string text = File.Exists(file) ? File.ReadAllText(file) : "";
            foreach (string s in settings)
            {
                int dot = s.IndexOf('.'), eq = s.IndexOf('=');
                if (dot < 0 || eq < dot) throw new ArgumentException("--set takes Section.Key=Value");
                string section = s.Substring(0, dot), key = s.Substring(dot + 1, eq - dot - 1), value = s.Substring(eq + 1);
                var existing = new Regex("^" + Regex.Escape(key) + @"\s*=.*$", RegexOptions.Multiline);
                string header = "[" + section + "]";
                int at = text.IndexOf(header, StringComparison.Ordinal);
                int end = at < 0 ? -1 : text.IndexOf("\n[", at + header.Length, StringComparison.Ordinal);
                if (at >= 0 && existing.IsMatch(end < 0 ? text.Substring(at) : text.Substring(at, end - at)))
                {
                    string part = end < 0 ? text.Substring(at) : text.Substring(at, end - at);
                    text = text.Replace(part, existing.Replace(part, key + " = " + value));
                }
                else
                {
                    text += "\n" + header + "\n" + key + " = " + value + "\n";
                }
            }
            File.WriteAllText(file, text);
        }

        /// <summary>Runs one command; returns the seconds to wait before the next.</summary>
        private static double Run(string line)
        {
            if (line.Length == 0) return 0;
            Console.WriteLine("> " + line);
            if (line.StartsWith("#", StringComparison.Ordinal)) return 0;
            string[] words = Split(line);
            string rest = line.Contains(' ') ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
            switch (words[0])
            {
                case "help":
                    Console.WriteLine(Help);
                    return 0;
                case "wait":
                    return double.Parse(words[1], CultureInfo.InvariantCulture);
                case "key":
                    Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                    return 0;
                case "type":
                    Input.TypeText(rest);
                    return 0;
                case "click":
                    Click(rest);
                    return 0;
                case "page":
                    PrintPage();
                    return 0;
                case "screen":
                    PrintScreen();
                    return 0;
                case "tree":
                    PrintTree(words.Length > 1 ? Find(words[1]) : null);
                    return 0;
                case "move":
                    Player().position = ParseVector(words, 1);
                    return 0;
                case "look":
                    Camera cam = Camera.main ?? throw new InvalidOperationException("no camera");
                    cam.transform.LookAt(ParseVector(words, 1));
                    return 0;
                case "active":
                    Find(words[1]).SetActive(words[2] == "on");
                    return 0;
                case "call":
                    Call(Find(words[1]), words[2], words.Skip(3).ToArray());
                    return 0;
                case "watch":
                    _watchGui = words[1] == "on";
                    return 0;
                case "where":
                    Transform at = Find(words[1]).transform;
                    Console.WriteLine("> " + words[1] + " at " + at.position.ToString("F2") + " facing " + at.eulerAngles.ToString("F0"));
                    return 0;
                case "set":
                case "get":
                    Member(Find(words[1]), words[2], words[0] == "set" ? words[3] : null);
                    return 0;
                case "scene":
                    // The load completes next frame; the next command waits until the scene has started.
                    SceneManager.LoadScene(rest);
                    return 0.1;
                default:
                    throw new ArgumentException("unknown command (help lists them)");
            }
        }

        private static string[] Split(string line)
        {
            return Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        }

        private static Vector3 ParseVector(string[] words, int at) => new Vector3(
            float.Parse(words[at], CultureInfo.InvariantCulture), float.Parse(words[at + 1], CultureInfo.InvariantCulture), float.Parse(words[at + 2], CultureInfo.InvariantCulture));

        private static Transform Player() =>
            (GameObject.Find("GameController/Player") ?? throw new InvalidOperationException("no GameController/Player here")).transform;

        /// <summary>An object by path ("A/B/C" from a root), inactive ones included.</summary>
        private static GameObject Find(string path)
        {
            string[] parts = path.Split('/');
            foreach (GameObject root in RootObjects())
            {
                if (root.name != parts[0]) continue;
                Transform t = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                if (t != null) return t.gameObject;
            }
            throw new ArgumentException("no object at '" + path + "'");
        }

        private static GameObject[] RootObjects()
        {
            var roots = new System.Collections.Generic.List<GameObject>();
            for (int i = 0; i < SceneManager.sceneCount; i++) roots.AddRange(SceneManager.GetSceneAt(i).GetRootGameObjects());
            var ddol = UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.root.gameObject).Where(g => g.scene.name == "DontDestroyOnLoad");
            return roots.Concat(ddol).Distinct().ToArray();
        }

        private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]+>", "").Trim();

        private static bool OnShownPage(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                MenuLocation page = t.GetComponent<MenuLocation>();
                if (page != null) return page.active;
            }
            return true;
        }

        /// <summary>The visible options and buttons: their object and shown text.</summary>
        private static (GameObject Option, string Text)[] Clickables()
        {
            var found = new System.Collections.Generic.List<(GameObject, string)>();
            foreach (ButtonMouseClick b in UnityEngine.Object.FindObjectsOfType<ButtonMouseClick>())
            {
                if (!OnShownPage(b.transform)) continue;
                Text text = b.GetComponentInChildren<Text>();
                if (text != null) found.Add((b.gameObject, Plain(text.text)));
            }
            foreach (Button b in UnityEngine.Object.FindObjectsOfType<Button>())
            {
                Text text = b.GetComponentInChildren<Text>();
                if (text != null && OnShownPage(b.transform) && b.GetComponent<ButtonMouseClick>() == null) found.Add((b.gameObject, Plain(text.text)));
            }
            return found.ToArray();
        }

        private static void Click(string label)
        {
            var all = Clickables();
            var hit = all.FirstOrDefault(c => string.Equals(c.Text, label, StringComparison.OrdinalIgnoreCase));
            if (hit.Option == null) hit = all.FirstOrDefault(c => c.Text.StartsWith(label, StringComparison.OrdinalIgnoreCase));
            if (hit.Option == null) throw new ArgumentException("no visible option '" + label + "' (page lists them)");
            ButtonMouseClick mouse = hit.Option.GetComponent<ButtonMouseClick>();
            if (mouse != null)
            {
                mouse.OnPointerDown(new UnityEngine.EventSystems.PointerEventData());
                mouse.PointerUp();
            }
            else
            {
                hit.Option.GetComponent<Button>().onClick.Invoke();
            }
        }

        private static void PrintPage()
        {
            foreach (MenuLocation page in UnityEngine.Object.FindObjectsOfType<MenuLocation>().Where(p => p.active))
            {
                Transform title = page.transform.Find("Text");
                Console.WriteLine("page '" + page.name + "'" + (title != null ? " — " + Plain(title.GetComponent<Text>()?.text) : ""));
                foreach (Transform child in Enumerable.Range(0, page.transform.childCount).Select(page.transform.GetChild).OrderByDescending((Transform c) => c.localPosition.y))
                {
                    if (child != title) PrintEntry(child);
                    else foreach (Transform inTitle in child) PrintEntry(inTitle);
                }
            }
        }

        /// <summary>An option as "[its texts]", a text as "(text)"; hidden ones are left out.</summary>
        private static void PrintEntry(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t.GetComponent<ButtonMouseClick>() != null || t.GetComponent<Button>() != null)
            {
                string text = string.Join(" | ", t.GetComponentsInChildren<Text>().Where(x => x.color.a > 0.05f).Select(x => Plain(x.text)).Where(x => x.Length > 0));
                if (text.Length > 0) Console.WriteLine("  [" + text + "]");
                return;
            }
            Text own = t.GetComponent<Text>();
            if (own != null && own.color.a > 0.05f && Plain(own.text).Length > 0) Console.WriteLine("  (" + Plain(own.text) + ")");
            foreach (Transform child in t) PrintEntry(child);
        }

        /// <summary>While watching, the IMGUI texts are printed each time they change.</summary>
        private static void WatchGui()
        {
            string now = string.Join(" | ", GUI.DrawnTexts.Select(Plain));
            if (now == _lastGui) return;
            _lastGui = now;
            Console.WriteLine("gui: " + now);
        }

        private static void PrintScreen()
        {
            Console.WriteLine("scene '" + SceneManager.GetActiveScene().name + "' time " + Time.time.ToString("F1", CultureInfo.InvariantCulture) + " timeScale " + Time.timeScale.ToString(CultureInfo.InvariantCulture));
            foreach (string text in GUI.DrawnTexts) Console.WriteLine("  gui: " + Plain(text));
            foreach (Text text in UnityEngine.Object.FindObjectsOfType<Text>())
            {
                if (text.color.a <= 0.05f || text.transform.root.name == "MenuGame" || Plain(text.text).Length == 0) continue;
                CanvasGroup group = text.GetComponentInParent<CanvasGroup>();
                if (group != null && group.alpha <= 0.05f) continue;
                Console.WriteLine("  text: " + Plain(text.text) + "   (" + PathOf(text.transform) + ")");
            }
        }

        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        private static void PrintTree(GameObject from)
        {
            if (from != null)
            {
                PrintNode(from.transform, 0);
                return;
            }
            foreach (GameObject root in RootObjects()) PrintNode(root.transform, 0);
        }

        private static void PrintNode(Transform t, int depth)
        {
            string texts = string.Join("", t.GetComponents<Text>().Select(x => " \"" + Plain(x.text) + "\"")
                .Concat(t.GetComponents<TextMesh>().Select(x => " \"" + x.text + "\"")));
            string comps = string.Join(",", t.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            Console.WriteLine(new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (inactive)")
                + (comps.Length > 0 ? " [" + comps + "]" : "") + texts);
            foreach (Transform child in t) PrintNode(child, depth + 1);
        }

        /// <summary>Calls Component.Method on the object, with arguments parsed to its parameters.</summary>
        private static void Call(GameObject target, string member, string[] args)
        {
            int dot = member.LastIndexOf('.');
            string typeName = member.Substring(0, dot), methodName = member.Substring(dot + 1);
            Component component = target.GetComponent(typeName) ?? throw new ArgumentException("no " + typeName + " on " + target.name);
            MethodInfo method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length)
                ?? throw new ArgumentException("no " + methodName + " with " + args.Length + " argument(s)");
            object[] values = method.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray();
            object result = method.Invoke(component, values);
            Console.WriteLine("> " + member + (result != null ? " = " + result : " done"));
        }

        /// <summary>
        /// Reads, or sets when a value is given, Component.member (a field or property); a read
        /// follows a chain of members (Component.a.b).
        /// </summary>
        private static void Member(GameObject target, string member, string value)
        {
            string[] parts = member.Split('.');
            object owner = target.GetComponent(parts[0]) ?? throw new ArgumentException("no " + parts[0] + " on " + target.name);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (int i = 1; i < parts.Length; i++)
            {
                FieldInfo field = owner.GetType().GetField(parts[i], flags);
                PropertyInfo property = field == null ? owner.GetType().GetProperty(parts[i], flags) ?? throw new ArgumentException("no " + parts[i]) : null;
                if (value != null && i == parts.Length - 1)
                {
                    object converted = value == "null" ? null : Convert(value, field?.FieldType ?? property.PropertyType);
                    if (field != null) field.SetValue(owner, converted);
                    else property.SetValue(owner, converted);
                }
                owner = field != null ? field.GetValue(owner) : property.GetValue(owner);
                if (owner == null) break;
            }
            Console.WriteLine("> " + member + " = " + owner);
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(GameObject)) return Find(text);
            if (type == typeof(Transform)) return Find(text).transform;
            if (typeof(Component).IsAssignableFrom(type)) return Find(text).GetComponent(Il2CppInterop.Runtime.Il2CppType.From(type));
            if (type == typeof(UnityEngine.Events.UnityEvent)) return null;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
