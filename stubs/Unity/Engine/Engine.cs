// Stand-in for the Unity player: the frame loop (scene loads, Start, Update, LateUpdate, OnGUI,
// destruction at the end of the frame, time), activation messages, Instantiate and the object
// searches. The host example and the tests drive it through the public members of Engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Built-in components that move on their own each frame (NavMeshAgent).</summary>
    internal interface IEngineTick
    {
        void EngineTick();
    }

    public static class Engine
    {
        private static readonly List<Object> All = new List<Object>();
        private static readonly List<(Object Obj, float At)> DestroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<AsyncOperation> PendingLoads = new List<AsyncOperation>();

        /// <summary>The number of frames run so far.</summary>
        public static int FrameCount { get; private set; }

        /// <summary>The host registers how each scene is built; a scene with no builder loads empty.</summary>
        public static void RegisterScene(string name, Action<Scene> builder)
        {
            SceneManager.Builders[name] = builder;
            if (!SceneManager.BuildOrder.Contains(name)) SceneManager.BuildOrder.Add(name);
        }

        /// <summary>
        /// Runs one frame of dt seconds, as the Unity player does; input (the host's typed
        /// commands) is taken at the start of the frame, after the scene loads and before Update.
        /// </summary>
        public static void Step(float dt, Action input = null)
        {
            Time.Advance(dt);
            FrameCount++;

            foreach (AsyncOperation op in PendingLoads.ToList())
            {
                if (op.Step()) PendingLoads.Remove(op);
            }
            input?.Invoke();

            // Unity also sends FixedUpdate at a fixed time step between these messages; this stub
            // never sends FixedUpdate, so code that only moves in FixedUpdate stays still here.
            List<MonoBehaviour> live = ActiveBehaviours();
            foreach (MonoBehaviour b in live)
            {
                if (!b.D.Started && b.isActiveAndEnabled)
                {
                    b.D.Started = true;
                    Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in live)
            {
                if (b.isActiveAndEnabled && b.D.Started) Send(b, "Update");
            }
            foreach (Component c in ActiveComponents().OfType<IEngineTick>().Cast<Component>().ToList())
            {
                if (c.IsAlive) ((IEngineTick)c).EngineTick();
            }
            foreach (MonoBehaviour b in ActiveBehaviours())
            {
                if (b.isActiveAndEnabled && b.D.Started) Send(b, "LateUpdate");
            }

            GUI.BeginFrame();
            // Unity sends a Layout event ahead of each of these events, so OnGUI runs at least
            // twice per event there; here each taken event and the one Repaint reach OnGUI only
            // once, and no Layout event is ever sent.
            foreach (Event e in Input.TakeEvents().Append(new Event { type = EventType.Repaint }))
            {
                Event.current = e;
                foreach (MonoBehaviour b in ActiveBehaviours())
                {
                    if (b.isActiveAndEnabled) Send(b, "OnGUI");
                }
            }
            Event.current = null;
            GUI.EndFrame();

            foreach (var d in DestroyQueue.ToList())
            {
                if (d.At <= Time.time)
                {
                    DestroyQueue.Remove(d);
                    DestroyNow(d.Obj);
                }
            }
            Input.EndFrame();
        }

        internal static void Track(Object o)
        {
            lock (All) All.Add(o);
        }

        internal static void Send(Component c, string message)
        {
            MethodInfo m = FindMessage(c.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out var m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                Messages[(type, message)] = m;
                return m;
            }
        }

        // ── Activation ────────────────────────────────────────────────────

        internal static Component CreateComponent(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("Not a component type: " + type);
            string assembly = type.Assembly.GetName().Name;
            if (type.Assembly != typeof(Engine).Assembly && assembly != "Assembly-CSharp" && !ClassInjector.IsTypeRegisteredInIl2Cpp(type))
            {
                throw new NotSupportedException("Type " + type.FullName + " is not registered in IL2CPP (ClassInjector.RegisterTypeInIl2Cpp)");
            }
            ConstructorInfo plain = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (plain != null) return (Component)plain.Invoke(null);
            ConstructorInfo wrapper = type.GetConstructor(new[] { typeof(IntPtr) });
            return (Component)wrapper.Invoke(new object[] { Il2CppObjectPool.AllocateFor(type) });
        }

        internal static void Activate(Component c)
        {
            if (!c.IsAlive) return;
            if (c is MonoBehaviour && !c.D.Awoken)
            {
                c.D.Awoken = true;
                Send(c, "Awake");
            }
            if (c is MonoBehaviour && c.IsAlive && c.D.Enabled && !c.D.OnEnableCalled && c.go.activeInHierarchy)
            {
                c.D.OnEnableCalled = true;
                Send(c, "OnEnable");
            }
        }

        private static void Deactivate(Component c)
        {
            if (!c.D.OnEnableCalled) return;
            c.D.OnEnableCalled = false;
            Send(c, "OnDisable");
        }

        internal static void OnHierarchyActiveChanged(GameObject go, bool active)
        {
            if (active && !go.G.ActiveSelf) return;
            foreach (Component c in go.G.Components.ToList())
            {
                if (active) Activate(c);
                else Deactivate(c);
            }
            foreach (Transform child in go.transform.Children.ToList())
            {
                if (child.go.G.ActiveSelf) OnHierarchyActiveChanged(child.go, active);
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (b.go == null || !b.go.activeInHierarchy) return;
            if (b.D.Enabled) Activate(b);
            else Deactivate(b);
        }

        // ── Destruction ───────────────────────────────────────────────────

        internal static void ScheduleDestroy(Object o, float delay)
        {
            DestroyQueue.Add((o, Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.D.Destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) DestroyNow(child.go);
                foreach (Component c in go.G.Components.ToList()) Deactivate(c);
                foreach (Component c in go.G.Components.ToList())
                {
                    if (c.D.Awoken) Send(c, "OnDestroy");
                    c.D.Destroyed = true;
                }
                go.D.Destroyed = true;
                Transform t = go.transform;
                if (t.T.Parent != null) t.T.Parent.T.Children.Remove(t);
                else go.G.Scene?.Roots.Remove(go);
            }
            else if (o is Component c)
            {
                // Unity also refuses to destroy a Transform but logs an error saying so; here the
                // call just returns with no message.
                if (c is Transform) return;
                Deactivate(c);
                if (c.D.Awoken) Send(c, "OnDestroy");
                c.D.Destroyed = true;
                c.go?.G.Components.Remove(c);
            }
            else
            {
                o.D.Destroyed = true;
            }
        }

        // ── Searches ──────────────────────────────────────────────────────

        internal static IEnumerable<GameObject> AllSceneGameObjects()
        {
            var roots = SceneManager.Loaded.SelectMany(s => s.Roots).Concat(SceneManager.DontDestroyOnLoadScene.Roots).ToList();
            var stack = new Stack<GameObject>(Enumerable.Reverse(roots));
            while (stack.Count > 0)
            {
                GameObject g = stack.Pop();
                if (!g.IsAlive) continue;
                yield return g;
                var kids = g.transform.Children;
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i].go);
            }
        }

        internal static IEnumerable<GameObject> ActiveGameObjects()
        {
            return AllSceneGameObjects().Where(g => g.activeInHierarchy);
        }

        private static IEnumerable<Component> ActiveComponents()
        {
            return ActiveGameObjects().SelectMany(g => g.G.Components.ToList()).Where(c => c.IsAlive);
        }

        private static List<MonoBehaviour> ActiveBehaviours()
        {
            return ActiveComponents().OfType<MonoBehaviour>().ToList();
        }

        internal static IEnumerable<Object> FindActive(Type type)
        {
            if (typeof(GameObject).IsAssignableFrom(type)) return ActiveGameObjects().Where(type.IsInstanceOfType);
            return ActiveComponents().Where(type.IsInstanceOfType);
        }

        internal static IEnumerable<Object> FindAll(Type type)
        {
            lock (All)
            {
                All.RemoveAll(o => o.D.Destroyed);
                return All.Where(o => type.IsInstanceOfType(o) && (!(o is Component c) || c.go != null)).ToList();
            }
        }

        internal static GameObject FindGameObject(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            bool rooted = path.StartsWith("/", StringComparison.Ordinal);
            string[] parts = path.Trim('/').Split('/');
            foreach (GameObject g in ActiveGameObjects())
            {
                Transform t = g.transform;
                bool match = true;
                for (int i = parts.Length - 1; i >= 0; i--)
                {
                    if (t == null || t.go.name != parts[i]) { match = false; break; }
                    if (i > 0) t = t.T.Parent;
                }
                if (match && (!rooted || t.T.Parent == null)) return g;
            }
            return null;
        }

        internal static IEnumerable<T> InChildren<T>(GameObject root, bool includeInactive) where T : class
        {
            if (!includeInactive && !root.activeInHierarchy) yield break;
            foreach (Component c in root.G.Components.ToList())
            {
                if (c.IsAlive && c is T t) yield return t;
            }
            foreach (Transform child in root.transform.Children.ToList())
            {
                if (!includeInactive && !child.go.G.ActiveSelf) continue;
                foreach (T t in InChildren<T>(child.go, includeInactive)) yield return t;
            }
        }

        internal static Il2CppArrayBase<T> Array<T>(IEnumerable<T> items)
        {
            return new Il2CppReferenceArray<T>(items.ToArray());
        }

        internal static bool TypeNameMatches(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.Name == name || t.FullName == name) return true;
            }
            return false;
        }

        // ── Instantiate ───────────────────────────────────────────────────

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 Position, Quaternion Rotation)? pose)
        {
            if (original is null || original.D.Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            original = (Object)original.Owner;
            GameObject source = original as GameObject ?? (original as Component)?.go;
            if (source == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType());
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            }
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (pose.HasValue) root.transform.SetPositionAndRotation(pose.Value.Position, pose.Value.Rotation);
            else if (parent == null || worldPositionStays)
            {
                root.transform.position = source.transform.position;
                root.transform.rotation = source.transform.rotation;
            }
            foreach (var pair in map)
            {
                if (pair.Key is GameObject g) ((GameObject)pair.Value).G.ActiveSelf = g.G.ActiveSelf;
            }
            if (root.activeInHierarchy) OnHierarchyActiveChanged(root, true);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            bool rect = source.transform is RectTransform;
            var copy = new GameObject(source.name, rect ? new[] { Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>() } : null);
            copy.G.ActiveSelf = false;
            copy.G.Tag = source.G.Tag;
            copy.G.Layer = source.G.Layer;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.G.Components.Skip(1))
            {
                if (!c.IsAlive) continue;
                Component made = CreateComponent(c.GetType());
                copy.Attach(made);
                made.D.Enabled = c.D.Enabled;
                map[c] = made;
            }
            foreach (Transform child in source.transform.Children.ToList())
            {
                if (!child.IsAlive) continue;
                GameObject childCopy = CloneTree(child.go, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static readonly HashSet<Type> EngineTypes = new HashSet<Type>
        {
            typeof(Il2CppObjectBase), typeof(Il2CppSystem.Object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour)
        };

        /// <summary>
        /// Copies what Unity serialises: every field of the engine's and the game's classes, with
        /// references into the copied hierarchy pointing at their copies. Injected (plug-in)
        /// classes start fresh, as their managed fields are not serialised.
        /// </summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            Type type = from.GetType();
            string assembly = type.Assembly.GetName().Name;
            if (type.Assembly != typeof(Engine).Assembly && assembly != "Assembly-CSharp") return;
            // Unity's Instantiate copies only serialised fields (public or marked SerializeField,
            // not NonSerialized, of a serialisable type); this loop copies every instance field,
            // private and non-serialised ones included, so state that starts at its initial value
            // in a Unity clone carries over into the clone here.
            for (Type t = type; t != null && !EngineTypes.Contains(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType == typeof(TransformData))
                    {
                        var src = (TransformData)f.GetValue(from);
                        var dst = (TransformData)f.GetValue(to);
                        dst.LocalPosition = src.LocalPosition;
                        dst.LocalRotation = src.LocalRotation;
                        dst.LocalScale = src.LocalScale;
                        continue;
                    }
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }

            // The native fields: bytes copied, object pointers remapped.
            var layout = Il2CppClassLayout.Of(type);
            unsafe { Buffer.MemoryCopy((void*)(from.Pointer + 0x10), (void*)(to.Pointer + 0x10), layout.Size - 0x10, layout.Size - 0x10); }
            foreach (int offset in layout.ReferenceOffsets())
            {
                IntPtr p = Marshal.ReadIntPtr(to.Pointer + offset);
                if (Il2CppObjectPool.Owner(p) is Object o && map.TryGetValue(o, out var mapped)) Marshal.WriteIntPtr(to.Pointer + offset, mapped.Pointer);
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue((Object)o.Owner, out var mapped) ? mapped : o;
                case UnityEventBase e:
                    // Unity copies the persistent listeners of a serialised UnityEvent into the
                    // clone; here the clone always gets a new event with no listeners.
                    return Activator.CreateInstance(e.GetType());
                case System.Array a:
                    var arr = System.Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Remap(a.GetValue(i), map), i);
                    return arr;
                case Delegate _:
                    // Unity does not serialise delegates, so a Unity clone does not receive this
                    // value; here the clone shares the same delegate as the original.
                    return value;
                case object holder when holder.GetType().Assembly == typeof(Engine).Assembly && holder.GetType().IsClass:
                    // An engine state holder: each copy gets its own.
                    return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(holder, null);
                case System.Collections.IList list when value.GetType().IsGenericType:
                    var copy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map));
                    return copy;
                default:
                    return value;
            }
        }
    }
}
