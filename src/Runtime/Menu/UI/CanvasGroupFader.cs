using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu.UI
{
    /// <summary>
    /// Lightweight fader component you can attach to any GameObject
    /// to do smooth CanvasGroup alpha transitions without coupling to
    /// a specific text or element.
    ///
    /// The fader does not create its own CanvasGroup; it is passed in
    /// through Initialize. Without one it does nothing.
    /// </summary>
    public sealed class CanvasGroupFader : MonoBehaviour
    {
        /// <summary>
        /// Seconds for a full 0-to-1 sweep. Values under 0.01 are treated as 0.01 in Update.
        /// </summary>
        public float FadeDuration = 0.25f;

        private CanvasGroup _group;
        private float _currentAlpha;
        private float _targetAlpha;
        private bool _initialized;

        // Optional position-watch mode: instead of imperative SetVisible/SnapTo
        // calls, the fader polls a Transform's local position each frame and
        // targets alpha based on how far it is from a hidden anchor.
        //
        // When a watch is active, SetVisible/SnapTo are no-ops.
        private UnityEngine.Transform _watchTransform;
        private Vector3 _hiddenPosition;

        // Diagnostic tracking of watched position changes.
        private float _diagLastLogTime;
        private Vector3 _diagLastPos;
        private const float DiagInterval = 1.0f;
        private const float DiagDelta = 1.0f;   // log any position shift > 1 unit

        /// <summary>
        /// Update does nothing until this runs. The starting alpha is applied at once, with no
        /// fade.
        /// </summary>
        public void Initialize(CanvasGroup group, bool startVisible)
        {
            _group = group;
            _currentAlpha = startVisible ? 1f : 0f;
            _targetAlpha = _currentAlpha;
            _initialized = true;
            Apply();
        }

        /// <summary>
        /// When bound in position-watch mode, SetVisible is a no-op — the
        /// target is driven via position polling in Update.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_watchTransform != null) return;
            _targetAlpha = visible ? 1f : 0f;
        }

        /// <summary>
        /// When bound in position-watch mode, SnapTo is a no-op — the
        /// target is driven via position polling in Update.
        /// </summary>
        public void SnapTo(bool visible)
        {
            if (_watchTransform != null) return;
            _targetAlpha = visible ? 1f : 0f;
            _currentAlpha = _targetAlpha;
            Apply();
        }

        /// <summary>
        /// Bind the fader to a Transform so that its target alpha becomes
        /// a function of that transform's local position. Threshold is the
        /// local-position distance from hiddenPosition beyond which the
        /// alpha reads as fully visible.
        /// </summary>
        public void SetWatchPosition(UnityEngine.Transform target, Vector3 hiddenPosition, float threshold = 5f)
        {
            // Passing a null target leaves watch mode and re-enables SetVisible and SnapTo.
            _watchTransform = target;
            _hiddenPosition = hiddenPosition;
            _visibleThreshold = threshold;
            if (target != null)
                _diagLastPos = target.localPosition;
        }

        private float _visibleThreshold = 5f;

        private void Update()
        {
            if (!_initialized || _group == null) return;

            if (_watchTransform != null)
            {
                Vector3 pos = _watchTransform.localPosition;

                // Diagnostic: log position + distance over time.
                if (Time.unscaledTime - _diagLastLogTime > DiagInterval
                    && Vector3.Distance(pos, _diagLastPos) > DiagDelta)
                {
                    // Logs at most once per second, and only after the object has moved more than
                    // one unit since the last logged position.
                    _diagLastLogTime = Time.unscaledTime;
                    _diagLastPos = pos;
                    float dist = Vector3.Distance(pos, _hiddenPosition);
                    DiagnosticLog.Info(
                        $"CanvasGroupFader['{_watchTransform.name}']: " +
                        $"localPos={pos:F1} hiddenPos={_hiddenPosition:F1} " +
                        $"dist={dist:F1} threshold={_visibleThreshold:F1}");
                }

                float dist01 = Vector3.Distance(pos, _hiddenPosition);
                // The target is all or nothing, and a distance exactly equal to the threshold
                // counts as hidden. The change itself still fades over FadeDuration.
                _targetAlpha = dist01 > _visibleThreshold ? 1f : 0f;
            }

            if (Mathf.Approximately(_currentAlpha, _targetAlpha)) return;
            // Unscaled time keeps fades running when timeScale is 0. At 0.25 s and 60 fps each
            // step is about 0.067, so a full fade takes about 15 frames.
            float step = Time.unscaledDeltaTime / Mathf.Max(0.01f, FadeDuration);
            _currentAlpha = Mathf.MoveTowards(_currentAlpha, _targetAlpha, step);
            Apply();
        }

        private void Apply()
        {
            if (_group == null) return;
            _group.alpha = _currentAlpha;
            // During a fade the group blocks clicks without accepting them. It accepts input only
            // above 0.99 alpha.
            _group.interactable = _currentAlpha > 0.99f;
            _group.blocksRaycasts = _currentAlpha > 0.01f;
        }
    }
}
