using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.Runtime.Menu.UI
{
    /// <summary>
    /// Forces a Text component to a fixed color every frame, so that
    /// other code re-tinting it is overridden in LateUpdate.
    /// </summary>
    public sealed class TextColorLock : MonoBehaviour
    {
        private Text _text;
        private Color _target;

        public void Initialize(Text text, Color target)
        {
            _text = text;
            _target = target;
            Apply();
        }

        public void SetColor(Color c)
        {
            _target = c;
            Apply();
        }

        /// <summary>
        /// LateUpdate runs after every Update of the frame, so a tint set in any Update is
        /// overwritten before rendering.
        /// </summary>
        private void LateUpdate()
        {
            Apply();
        }

        private void Apply()
        {
            if (_text == null) return;
            Color c = _text.color;
            // Writes only when a component differs, so an unchanged colour does not dirty the Text
            // each frame.
            if (c.r != _target.r || c.g != _target.g || c.b != _target.b || c.a != _target.a)
                _text.color = _target;
        }
    }
}
