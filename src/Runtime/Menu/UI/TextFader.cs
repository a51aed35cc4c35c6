/*
 * Fades the alpha of a single UI Text over time, without changing its RGB. Initialize binds the
 * Text; SetAlpha applies an alpha at once and cancels any fade. FadeTo starts a fade from the
 * current alpha that Update advances in unscaled time, so it still runs while the game's timescale
 * is paused.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.Runtime.Menu.UI
{
    public sealed class TextFader : MonoBehaviour
    {
        private Text _text;
        private float _startAlpha;
        private float _targetAlpha;
        private float _duration;
        private float _elapsed;
        private bool _fading;
        private Color _baseColor;

        public bool IsFading => _fading;

        public void Initialize(Text textComponent)
        {
            _text = textComponent;
            if (_text != null)
                _baseColor = _text.color;
        }

        public void SetAlpha(float alpha)
        {
            if (_text == null)
                return;

            // Start and target are set equal, and fading is cleared, so a fade in progress stops
            // here.
            _startAlpha = alpha;
            _targetAlpha = alpha;
            _fading = false;
            _baseColor = _text.color;
            _baseColor.a = alpha;
            _text.color = _baseColor;
        }

        public void FadeTo(float targetAlpha, float duration)
        {
            if (_text == null)
                return;

            // The fade starts from whatever alpha the text has now, so FadeTo can be called again
            // mid-fade without a jump.
            _baseColor = _text.color;
            _startAlpha = _baseColor.a;
            _targetAlpha = targetAlpha;
            // A duration of 0 becomes 0.01 s, which keeps the division in Update finite.
            _duration = Mathf.Max(0.01f, duration);
            _elapsed = 0f;
            _fading = true;
        }

        private void Update()
        {
            if (!_fading || _text == null)
                return;

            _elapsed += Time.unscaledDeltaTime;
            // For example, going from 0 to 1 over 0.5 s, after 0.2 s t = 0.4 and the alpha is 0.4.
            float t = Mathf.Clamp01(_elapsed / _duration);
            float alpha = Mathf.Lerp(_startAlpha, _targetAlpha, t);
            Color c = _baseColor;
            c.a = alpha;
            _text.color = c;

            // At the end the exact target is written and IsFading turns false.
            if (t >= 1f)
            {
                _fading = false;
                c.a = _targetAlpha;
                _text.color = c;
            }
        }
    }
}
