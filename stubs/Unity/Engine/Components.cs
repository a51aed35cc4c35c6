// Stand-in for Unity's built-in components and assets (rendering, physics, animation, audio,
// navigation): only the members the plug-in calls. Nothing is drawn or simulated beyond what a
// caller reads back: colliders have bounds for raycasts, the NavMeshAgent walks straight to its
// destination, the Animator keeps its parameters and states.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum FilterMode
    {
        Point, Bilinear, Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat, Clamp, Mirror, MirrorOnce
    }

    public enum TextureFormat
    {
        Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        /// <summary>
        /// Format and mipChain are ignored; Unity builds the texture in the requested format, with
        /// mipmaps if asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[Math.Max(0, width * height)];
        }

        public void SetPixels32(Color32[] colors) => _pixels = colors.Select(c => (Color)c).ToArray();
        /// <summary>
        /// Does nothing here; Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color[w * h];
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; the pixels are not decoded here.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            // Data not starting like a PNG returns false, so JPEG fails here while Unity decodes
            // both PNG and JPEG.
            byte[] b = data;
            if (tex == null || b == null || b.Length < 24 || b[0] != 0x89 || b[1] != (byte)'P') return false;
            int w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
            int h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            tex.Resize(w, h);
            return true;
        }

        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable) => LoadImage(tex, data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Pivot and pixelsPerUnit are ignored here; Unity uses them to place and scale the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public sealed class Font : Object
    {
        public Font() { }

        public Font(string name) { this.name = name; }

        public int fontSize { get; set; }

        /// <summary>
        /// Loads no OS font, only a named font object; Unity builds it from installed system fonts.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };

    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        private Shader(string name) { this.name = name; }

        /// <summary>
        /// Any non-empty name gives a shader here, while Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader(name);
            return s;
        }

        /// <summary>
        /// Always zero here; Unity counts the shader's declared properties.
        /// </summary>
        public int GetPropertyCount() => 0;

        public string GetPropertyName(int index) => null;

    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var p in source._props) _props[p.Key] = p.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>A property exists once it has been set (the stand-in shaders declare nothing).</summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => _props[name] = value;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => _props[name] = (float)value;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        /// <summary>
        /// Ignored here; in Unity keywords pick shader variants and override tags change the
        /// material's tags.
        /// </summary>
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
        public void SetOverrideTag(string tag, string value) { }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public Material material
        {
            // Returns the shared material, while Unity's material and materials getters give the
            // renderer its own copy.
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get => sharedMaterials;
            set => sharedMaterials = value;
        }

        /// <summary>
        /// A unit cube at the transform's position; Unity gives the world bounds of the rendered
        /// mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public sealed class Mesh : Object
    {
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Font font { get; set; }
    }

    public enum TextAlignment
    {
        Left, Center, Right
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

    }

    // ── Physics ──────────────────────────────────────────────────────────

    public enum QueryTriggerInteraction
    {
        UseGlobal, Ignore, Collide
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Rigidbody rigidbody => collider?.GetComponent<Rigidbody>();
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) =>
            Raycast(ray, out hit, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask) =>
            Raycast(ray, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>The nearest enabled collider whose world bounds the ray crosses.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            float best = maxDistance;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (query == QueryTriggerInteraction.Ignore && c.isTrigger)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // As in Unity, a ray that starts inside a collider does not hit it.
                if (c.bounds.Contains(ray.origin)) continue;
                // Tests axis-aligned world bounds, so spheres and capsules act as boxes and a
                // MeshCollider as a unit cube, while Unity tests the real shapes.
                if (c.bounds.IntersectRay(ray, out float d) && d <= best)
                {
                    best = d;
                    hit = new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) };
                }
            }
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) =>
            Raycast(new Ray(origin, direction), out hit, maxDistance);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
            }
        }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public sealed class MeshCollider : Collider
    {
    }

    public sealed class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));

        /// <summary>
        /// Moves through anything in the way and returns nothing; Unity's Move slides along
        /// colliders and returns collision flags.
        /// </summary>
        public void Move(Vector3 motion) => transform.position += motion;
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Only stored, never moving the body; Unity's physics applies it each step.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    // ── Animation and audio ──────────────────────────────────────────────

    public enum AnimatorCullingMode
    {
        AlwaysAnimate, CullUpdateTransforms, CullCompletely
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1, Int = 3, Bool = 4, Trigger = 9
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length => 1f;
        public float speed => 1f;
        public bool loop => false;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public sealed class Animator : Behaviour
    {
        private readonly List<AnimatorControllerParameter> _parameters = new List<AnimatorControllerParameter>();
        private readonly Dictionary<int, float> _values = new Dictionary<int, float>();
        private readonly List<float> _layerWeights = new List<float> { 1f };
        private readonly Dictionary<int, AnimatorStateInfo> _states = new Dictionary<int, AnimatorStateInfo>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public int parameterCount => _parameters.Count;
        public int layerCount => _layerWeights.Count;
        public Il2CppReferenceArray<AnimatorControllerParameter> parameters => new Il2CppReferenceArray<AnimatorControllerParameter>(_parameters.ToArray());

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return h;
            }
        }

        /// <summary>The stand-in's controller: declares a parameter (the game's assets declare theirs).</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type) =>
            _parameters.Add(new AnimatorControllerParameter { name = name, type = type });

        public AnimatorControllerParameter GetParameter(int index) => _parameters[index];

        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _values.TryGetValue(id, out var v) && v != 0f;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => _values[id] = value ? 1f : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => _values[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => (int)GetFloat(id);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => _values[id] = value;
        public float GetLayerWeight(int layer) => layer >= 0 && layer < _layerWeights.Count ? _layerWeights[layer] : 0f;
        public void SetLayerWeight(int layer, float weight) { if (layer >= 0 && layer < _layerWeights.Count) _layerWeights[layer] = weight; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => _states.TryGetValue(layer, out var s) ? s : default;

        public void Play(string stateName) => Play(StringToHash(stateName), 0, 0f);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            int l = Math.Max(0, layer);
            _states[l] = new AnimatorStateInfo { fullPathHash = stateNameHash, shortNameHash = stateNameHash, normalizedTime = Math.Max(0f, normalizedTime) };
        }

        /// <summary>
        /// Switches at once with no blend; Unity crossfades over the duration.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float duration) => Play(stateName);
        public void CrossFadeInFixedTime(int stateHash, float duration, int layer, float fixedTime) => Play(stateHash, layer, 0f);
        /// <summary>
        /// Does nothing, so states never advance; Unity's Update evaluates the animator by
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
        public void Rebind() { }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        private bool _paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Nothing is heard and time stays put; isPlaying stays true until Stop or Pause, while
        /// Unity clears it when an unlooped clip ends.
        /// </summary>
        public void Play() { isPlaying = true; _paused = false; }
        public void Stop() { isPlaying = false; _paused = false; time = 0f; }
        public void Pause() { if (isPlaying) { isPlaying = false; _paused = true; } }
        public void UnPause() { if (_paused) { isPlaying = true; _paused = false; } }
    }

    /// <summary>Marks a field for Unity's serialiser.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.AI
{
    /// <summary>Walks straight to its destination at its speed while enabled.</summary>
    public sealed class NavMeshAgent : Behaviour, IEngineTick
    {
        private sealed class State
        {
            public Vector3 Destination;
            public bool HasPath;
            public bool Stopped;
        }

        private State _s = new State();

        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool updateRotation { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        /// <summary>
        /// True whenever enabled and active; Unity requires the agent to stand on a baked NavMesh.
        /// </summary>
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public bool hasPath => _s.HasPath;
        /// <summary>
        /// Not updated by movement here; in Unity it follows the agent's motion.
        /// </summary>
        public Vector3 velocity { get; set; }

        public Vector3 destination
        {
            get => _s.HasPath ? _s.Destination : transform.position;
            set => SetDestination(value);
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _s.Destination = target;
            _s.HasPath = true;
            return true;
        }

        public void ResetPath() => _s.HasPath = false;

        void IEngineTick.EngineTick()
        {
            if (!enabled || !_s.HasPath || _s.Stopped || !updatePosition) return;
            Vector3 next = Vector3.MoveTowards(transform.position, _s.Destination, speed * Time.deltaTime);
            Vector3 step = next - transform.position;
            if (updateRotation && new Vector3(step.x, 0f, step.z).sqrMagnitude > 1E-8f) transform.rotation = Quaternion.LookRotation(new Vector3(step.x, 0f, step.z));
            transform.position = next;
            if (Vector3.Distance(next, _s.Destination) <= Math.Max(stoppingDistance, 0.01f)) _s.HasPath = false;
        }
    }
}
