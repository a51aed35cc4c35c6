// Stand-in for Unity's object model (UnityEngine.CoreModule): Object, GameObject, Component,
// Transform, Behaviour and MonoBehaviour, with a real hierarchy, activation, component lookup,
// destruction (a destroyed object compares equal to null) and the MonoBehaviour messages, which
// the frame loop in Engine.cs calls as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Mimics Unity's object model: each Object keeps its state in an ObjectData record,
    /// GameObjects own an ordered component list whose first entry is the Transform, and Transforms
    /// form the parent and child tree that scenes hold as root lists. Creating, destroying,
    /// activating and enabling objects calls into Engine, which tracks every object, runs the
    /// MonoBehaviour messages and answers the Find and Instantiate calls. An object counts as null
    /// once it is destroyed, both in equality and in the bool conversion. Re-parenting moves a
    /// GameObject between its parent's child list and its scene's root list, and reports any change
    /// in activeInHierarchy to Engine.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    /// <summary>The state of one engine object, shared by every wrapper of it.</summary>
    internal sealed class ObjectData
    {
        public string Name = "";
        public bool Destroyed;
        public HideFlags HideFlags;
        public int InstanceId;
        public bool Enabled = true;
        public bool Awoken;
        public bool Started;
        public bool OnEnableCalled;
    }

    public class Object : Il2CppSystem.Object
    {
        private static int _nextId = 1;
        internal ObjectData D = new ObjectData();

        public Object()
        {
            D.InstanceId = _nextId++;
            Engine.Track(this);
        }

        public Object(IntPtr pointer) : base(pointer)
        {
            if (Owner == this)
            {
                D.InstanceId = _nextId++;
                Engine.Track(this);
            }
        }

        public virtual string name
        {
            get => D.Name;
            set => D.Name = value ?? "";
        }

        public HideFlags hideFlags
        {
            get => D.HideFlags;
            set => D.HideFlags = value;
        }

        internal bool IsAlive => !D.Destroyed;

        public int GetInstanceID() => D.InstanceId;

        public override string ToString() => IsAlive ? name + " (" + GetType().Name + ")" : "null";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.D.Destroyed;
            bool bNull = b is null || b.D.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return a.Pointer == b.Pointer;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.D.Destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.D.Destroyed) return;
            Engine.ScheduleDestroy((Object)obj.Owner, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored here, so every object goes to Engine.DestroyNow; Unity
        /// refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.D.Destroyed) return;
            Engine.DestroyNow((Object)obj.Owner);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyOnLoadScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Engine.Clone(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Engine.Clone(original, null, true, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Engine.Clone(original, parent, true, (position, rotation));

        public static Object Instantiate(Object original) => Engine.Clone(original, null, false, null);

        public static T FindObjectOfType<T>() where T : Object => Engine.FindActive(typeof(T)).OfType<T>().FirstOrDefault();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            (includeInactive ? Engine.FindAll(typeof(T)) : Engine.FindActive(typeof(T))).OfType<T>().FirstOrDefault();

        public static Object FindObjectOfType(Il2CppSystem.Type type) => Engine.FindActive(type.ManagedType).FirstOrDefault();

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Engine.FindActive(typeof(T)).OfType<T>().ToArray());

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            new Il2CppReferenceArray<T>((includeInactive ? Engine.FindAll(typeof(T)) : Engine.FindActive(typeof(T))).OfType<T>().ToArray());

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Object>(Engine.FindActive(type.ManagedType).ToArray());

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type, bool includeInactive) =>
            new Il2CppReferenceArray<Object>((includeInactive ? Engine.FindAll(type.ManagedType) : Engine.FindActive(type.ManagedType)).ToArray());
    }

    internal sealed class GameObjectData
    {
        public bool ActiveSelf = true;
        public string Tag = "Untagged";
        public int Layer;
        public SceneData Scene;
        public readonly List<Component> Components = new List<Component>();
    }

    public sealed class GameObject : Object
    {
        internal GameObjectData G = new GameObjectData();

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(IntPtr pointer) : base(pointer)
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Il2CppSystem.Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(c => c != null && c.ManagedType == typeof(RectTransform));
            Transform t = rect ? new RectTransform() : new Transform();
            Attach(t);
            G.Scene = SceneManager.ActiveSceneData;
            G.Scene.Roots.Add(this);
            if (components != null)
            {
                foreach (var c in components)
                {
                    if (c != null && !typeof(Transform).IsAssignableFrom(c.ManagedType)) AddComponent(c);
                }
            }
        }

        public Transform transform => G.Components.Count > 0 ? (Transform)G.Components[0] : null;

        public GameObject gameObject => this;

        public bool activeSelf => G.ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.G.ActiveSelf) return false;
                }
                return !D.Destroyed;
            }
        }

        public string tag
        {
            get => G.Tag;
            // Any string is accepted here, and null becomes "Untagged"; Unity throws when the tag
            // is not defined in the project's tag list.
            set => G.Tag = value ?? "Untagged";
        }

        public int layer
        {
            get => G.Layer;
            // Any int is stored here; Unity rejects a layer outside 0 to 31.
            set => G.Layer = value;
        }

        public Scene scene => new Scene(G.Scene);

        public bool CompareTag(string t) => string.Equals(G.Tag, t, StringComparison.Ordinal);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool value)
        {
            if (D.Destroyed || G.ActiveSelf == value) return;
            bool wasActive = activeInHierarchy;
            G.ActiveSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) Engine.OnHierarchyActiveChanged(this, isActive);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            c.D.Name = name;
            G.Components.Add(c);
        }

        internal void MoveToScene(SceneData target)
        {
            if (G.Scene == target) return;
            G.Scene?.Roots.Remove(this);
            target.Roots.Add(this);
            SetSceneRecursive(target);
        }

        internal void SetSceneRecursive(SceneData target)
        {
            G.Scene = target;
            foreach (Transform child in transform.Children) child.gameObject.SetSceneRecursive(target);
        }

        public override string name
        {
            get => base.name;
            set
            {
                base.name = value;
                foreach (var c in G.Components) c.D.Name = base.name;
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.ManagedType);

        internal Component AddComponent(Type type)
        {
            if (D.Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed.");
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            Component c = Engine.CreateComponent(type);
            Attach(c);
            if (activeInHierarchy) Engine.Activate(c);
            return c;
        }

        /// <summary>As in Unity, adding a RectTransform turns the object's Transform into one in place.</summary>
        private Component ReplaceTransform(Type type)
        {
            Transform old = transform;
            if (type.IsInstanceOfType(old)) return old;
            var made = (Transform)Engine.CreateComponent(type);
            made.go = this;
            made.D.Name = name;
            made.T = old.T;
            old.T = new TransformData();
            if (made.T.Parent != null) made.T.Parent.T.Children[made.T.Parent.T.Children.IndexOf(old)] = made;
            foreach (Transform child in made.T.Children) child.T.Parent = made;
            G.Components[0] = made;
            old.D.Destroyed = true;
            return made;
        }

        public T GetComponent<T>() where T : class => (T)(object)G.Components.FirstOrDefault(c => c is T && c.IsAlive);

        public Component GetComponent(Il2CppSystem.Type type) => G.Components.FirstOrDefault(c => type.ManagedType.IsInstanceOfType(c) && c.IsAlive);

        public Component GetComponent(string type) => G.Components.FirstOrDefault(c => c.IsAlive && Engine.TypeNameMatches(c.GetType(), type));

        public bool TryGetComponent<T>(out T component) where T : class
        {
            component = GetComponent<T>();
            return component != null;
        }

        public Il2CppArrayBase<T> GetComponents<T>() where T : class => Engine.Array(G.Components.Where(c => c.IsAlive).OfType<T>());

        public Il2CppReferenceArray<Component> GetComponents(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Component>(G.Components.Where(c => c.IsAlive && type.ManagedType.IsInstanceOfType(c)).ToArray());

        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => Engine.InChildren<T>(this, includeInactive).FirstOrDefault();

        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive) =>
            Engine.InChildren<Component>(this, includeInactive).FirstOrDefault(type.ManagedType.IsInstanceOfType);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class => Engine.Array(Engine.InChildren<T>(this, includeInactive));

        public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive) =>
            new Il2CppReferenceArray<Component>(Engine.InChildren<Component>(this, includeInactive).Where(type.ManagedType.IsInstanceOfType).ToArray());

        public T GetComponentInParent<T>() where T : class => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) where T : class
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.G.Components.Where(c => c.IsAlive).OfType<T>());
            }
            return Engine.Array(list);
        }

        public static GameObject Find(string name) => Engine.FindGameObject(name);

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        public static GameObject FindGameObjectWithTag(string tag) => Engine.ActiveGameObjects().FirstOrDefault(g => g.CompareTag(tag));

    }

    public class Component : Object
    {
        internal GameObject go;

        public Component()
        {
        }

        public Component(IntPtr pointer) : base(pointer)
        {
        }

        public GameObject gameObject => go;

        public Transform transform => go?.transform;

        public string tag
        {
            get => go.tag;
            set => go.tag = value;
        }

        public override string name
        {
            get => go != null ? go.name : base.name;
            set { if (go != null) go.name = value; else base.name = value; }
        }

        public bool CompareTag(string t) => go.CompareTag(t);

        public T GetComponent<T>() where T : class => go.GetComponent<T>();

        public Component GetComponent(Il2CppSystem.Type type) => go.GetComponent(type);

        public Component GetComponent(string type) => go.GetComponent(type);

        public bool TryGetComponent<T>(out T component) where T : class => go.TryGetComponent(out component);

        public Il2CppArrayBase<T> GetComponents<T>() where T : class => go.GetComponents<T>();

        public T GetComponentInChildren<T>() where T : class => go.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => go.GetComponentInChildren<T>(includeInactive);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : class => go.GetComponentsInChildren<T>();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class => go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() where T : class => go.GetComponentInParent<T>();

        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) where T : class => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public Behaviour()
        {
        }

        public Behaviour(IntPtr pointer) : base(pointer)
        {
        }

        public bool enabled
        {
            get => D.Enabled;
            set
            {
                if (D.Enabled == value) return;
                D.Enabled = value;
                Engine.OnEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => D.Enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction
    {
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    internal sealed class TransformData
    {
        public Vector3 LocalPosition;
        public Quaternion LocalRotation = Quaternion.identity;
        public Vector3 LocalScale = Vector3.one;
        public Transform Parent;
        public readonly List<Transform> Children = new List<Transform>();
        public bool HasChanged = true;
    }

    public class Transform : Component, IEnumerable
    {
        internal TransformData T = new TransformData();

        public Transform()
        {
        }

        public Transform(IntPtr pointer) : base(pointer)
        {
        }

        internal List<Transform> Children => T.Children;

        public Transform parent
        {
            get => T.Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.T.Parent != null) t = t.T.Parent;
                return t;
            }
        }

        public int childCount => T.Children.Count;

        public Transform GetChild(int index) => T.Children[index];

        public IEnumerator GetEnumerator() => T.Children.ToList().GetEnumerator();

        public bool hasChanged
        {
            get => T.HasChanged;
            set => T.HasChanged = value;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.IsChildOf(this)) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = go.activeInHierarchy;
            if (T.Parent != null) T.Parent.T.Children.Remove(this);
            else go.G.Scene?.Roots.Remove(go);
            T.Parent = p;
            if (p != null)
            {
                p.T.Children.Add(this);
                go.SetSceneRecursive(p.go.G.Scene);
            }
            else
            {
                (go.G.Scene ?? SceneManager.ActiveSceneData).Roots.Add(go);
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            T.HasChanged = true;
            bool isActive = go.activeInHierarchy;
            if (wasActive != isActive) Engine.OnHierarchyActiveChanged(go, isActive);
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1E-12f ? a : a / b;

        public Vector3 localPosition
        {
            get => T.LocalPosition;
            set { T.LocalPosition = value; T.HasChanged = true; }
        }

        public Quaternion localRotation
        {
            get => T.LocalRotation;
            set { T.LocalRotation = Quaternion.Normalize(value); T.HasChanged = true; }
        }

        public Vector3 localScale
        {
            get => T.LocalScale;
            set { T.LocalScale = value; T.HasChanged = true; }
        }

        public Vector3 localEulerAngles
        {
            get => T.LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => T.Parent == null ? T.LocalPosition : T.Parent.TransformPoint(T.LocalPosition);
            set => localPosition = T.Parent == null ? value : T.Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => T.Parent == null ? T.LocalRotation : T.Parent.rotation * T.LocalRotation;
            set => localRotation = T.Parent == null ? value : Quaternion.Inverse(T.Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => T.Parent == null ? T.LocalScale : Vector3.Scale(T.Parent.lossyScale, T.LocalScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public void LookAt(Transform target) => LookAt(target.position);

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.T.Parent)
            {
                if (t == p) return true;
            }
            return false;
        }

        public int GetSiblingIndex() => T.Parent != null ? T.Parent.T.Children.IndexOf(this) : go.G.Scene?.Roots.IndexOf(go) ?? 0;

        public void SetSiblingIndex(int index)
        {
            var list = T.Parent?.T.Children;
            // A root transform has no parent list, so nothing moves here; Unity reorders root
            // objects within their scene.
            if (list == null) return;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        /// <summary>A path of child names joined by '/', inactive children included.</summary>
        public Transform Find(string path)
        {
            if (path == null) return null;
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.T.Children.FirstOrDefault(c => c.IsAlive && c.go.name == part);
                if (t == null) return null;
            }
            return t;
        }

    }
}
