// Stand-in for the smaller Unity modules the plug-in touches: ScriptableObject, LayerMask,
// UnityEngine.EventSystems, UnityEngine.Rendering and the post-processing stack v2 (as data:
// nothing is rendered).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6,
        DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData : Il2CppSystem.Object
    {
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
    }

    public sealed class EventSystem : Behaviour
    {
        /// <summary>
        /// Looked up with FindObjectOfType on every read, whereas Unity returns the event system it
        /// tracks as current.
        /// </summary>
        public static EventSystem current => Object.FindObjectOfType<EventSystem>();

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only stores the object, whereas Unity also sends deselect and select events.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
    }

    public sealed class BoolParameter : ParameterOverride<bool> { }

    public sealed class FloatParameter : ParameterOverride<float> { }

    public enum KernelSize
    {
        Small, Medium, Large, VeryLarge
    }

    public sealed class KernelSizeParameter : ParameterOverride<KernelSize> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter();
    }

    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter();
        public FloatParameter aperture = new FloatParameter();
        public FloatParameter focalLength = new FloatParameter();
        public KernelSizeParameter kernelSize = new KernelSizeParameter();
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        /// <summary>
        /// A second effect of the same type is accepted here, whereas the post-processing stack
        /// throws because the effect already exists.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings, new()
        {
            var s = new T();
            settings.Add(s);
            return s;
        }
    }

    public sealed class PostProcessVolume : Behaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public PostProcessProfile profile { get; set; }
    }

    public sealed class PostProcessLayer : Behaviour
    {
        public LayerMask volumeLayer;
    }
}
