/*
 * Drives the press and result feedback on two buttons told apart by a chest flag, plus a shake of
 * the tiles belonging to each. The static entry points pick the active ButtonFeel for that flag.
 * Each calls Wake to capture the resting pose and enable Update, then kicks a spring or restarts a
 * timed sine. Update integrates everything each frame and disables itself once all effects are
 * idle. WeightShake runs the same kind of self-disabling per-tile shake, and FeelReset calls
 * ResetNow when its object is disabled.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroDor
{
    // Feedback on the two buttons: the icon grows, hops and rocks, and flashes
    // when a click resolves - hop + tilt when items were stacked, a bounce
    // when restocked.
    internal sealed class ButtonFeel : MonoBehaviour
    {
        /// <summary>
        /// Holds the last value passed to Hover for either button, and ResetNow clears it.
        /// </summary>
        internal static bool AnyHovered { get; private set; }

        /// <summary>
        /// Registers the instance with For and starts it disabled, so Update costs nothing until an
        /// effect wakes it. The label is only used to look up its TMP_Text.
        /// </summary>
        internal void Setup(RectTransform icon, RectTransform label, Image iconImage, bool chest)
        {
            _icon = icon;
            _label = label;
            _iconImage = iconImage;
            _chest = chest;
            _labelText = label != null ? label.GetComponent<TMP_Text>() : null;
            All.Add(this);
            enabled = false;
        }

        private void OnDestroy() { All.Remove(this); }

        // Called once the icon sprite exists: capture its tint.
        internal void IconReady()
        {
            // Until this runs, Apply leaves the icon tint alone, so the flash only brightens the
            // label.
            if (_iconImage == null) return;
            _iconColor = _iconImage.color;
            _iconColorKnown = true;
        }

        // First animation: capture the resting pose the update restores.
        private void Wake()
        {
            // The base is captured only on the first wake, not on later ones. Waking mid-animation
            // therefore cannot record a displaced pose as the new rest.
            if (!_hasBase)
            {
                if (_icon != null) { _iconPos = _icon.localPosition; _iconScale = _icon.localScale; }
                if (_labelText != null) _labelColor = _labelText.color;
                _hasBase = true;
            }
            enabled = true;
        }

        /// <summary>
        /// Returns the first registered instance with a matching flag whose object is active in the
        /// hierarchy. If there is none it returns null, and every caller then silently does
        /// nothing.
        /// </summary>
        private static ButtonFeel For(bool chest)
        {
            foreach (ButtonFeel feel in All)
                if (feel != null && feel._chest == chest && feel.gameObject.activeInHierarchy) return feel;
            return null;
        }

        internal static void Result(StackifyEffects.Kind kind, int count, bool chest)
        {
            ButtonFeel feel = For(chest);
            if (feel != null) feel.Play(kind, count);
        }

        internal static void Hover(bool chest, bool on) { AnyHovered = on; }

        // Open feedback on whichever button was just pushed.
        internal static void Pop(bool chest, bool open)
        {
            ButtonFeel feel = For(chest);
            if (feel == null) return;
            feel.Wake();
            // These are velocity kicks, not positions. Opening pushes the icon to swell and hop,
            // while closing adds -0.70 so it briefly shrinks before the spring returns it.
            feel._grow.V += open ? 1.30f : -0.70f;
            if (open) feel._hop.V += 3f;
        }

        // Rocks the button icon in a decaying sine; a fresh trigger restarts
        // the cycle and ResetNow cuts it.
        internal static void Wiggle(bool chest, float dir)
        {
            ButtonFeel feel = For(chest);
            if (feel == null) return;
            feel.Wake();
            feel._wiggleAge = 0f;
            feel._wiggleDir = dir;
        }

        // A quick squeeze-and-release on the button icon.
        internal static bool Squeeze(bool chest)
        {
            ButtonFeel feel = For(chest);
            if (feel == null) return false;
            feel.Wake();
            feel._squeezeAge = 0f;
            // False tells the caller that no active button was found to animate.
            return true;
        }

        /// <summary>
        /// An age of -1 marks an effect as idle, and Update advances only ages that are 0 or above.
        /// </summary>
        private float _bounceAge = -1f;
        private float _wiggleAge = -1f;
        private float _wiggleDir = 1f;
        private float _squeezeAge = -1f;
        private float _squeeze = 1f;

        private void Play(StackifyEffects.Kind kind, int count)
        {
            // A count of 0 or less gives no feedback at all, not even a Wake.
            if (count <= 0) return;
            Wake();
            _flash = 1f;
            _grow.V += 1.6f;
            if (kind == StackifyEffects.Kind.Stack)
            {
                _hop.V += 9f;
                // The 120 velocity in a random direction becomes degrees of Z rotation through the
                // tilt spring in Apply.
                _tilt.V += (Random.value < 0.5f ? -1f : 1f) * 120f;
            }
            else
            {
                // Restock: bounce the icon.
                _bounceAge = 0f;
            }
        }

        private void Update()
        {
            // Unscaled time keeps the animation running while game time is paused. The 0.05 cap
            // stops one long frame from destabilising the explicit spring step.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            _grow.Step(dt, 420f, 24f);
            _hop.Step(dt, 260f, 15f);
            _tilt.Step(dt, 300f, 14f);
            // Starting from 1, the flash fades to 0 in about 0.29 s.
            _flash = Mathf.Max(0f, _flash - dt * 3.5f);

            // Restock bounce: a decaying sine in the icon's height over 0.4s.
            float bounce = 0f;
            if (_bounceAge >= 0f)
            {
                _bounceAge += dt;
                // The 5π span gives 2.5 oscillations. At b = 0.1 the sine is 1, so bounce = -4 ×
                // 0.9 = -3.6 units of icon height.
                float b = _bounceAge / 0.4f;
                if (b >= 1f) _bounceAge = -1f;
                else bounce = -Mathf.Sin(b * Mathf.PI * 5f) * 4f * (1f - b);
            }

            // Wiggle: a decaying sine rotation over 0.42s.
            _wiggle = 0f;
            if (_wiggleAge >= 0f)
            {
                _wiggleAge += dt;
                // The 4π span gives two full cycles. At wb = 0.125, the rotation is 11 × 0.875 =
                // 9.6 degrees, signed by _wiggleDir.
                float wb = _wiggleAge / 0.42f;
                if (wb >= 1f) _wiggleAge = -1f;
                else _wiggle = Mathf.Sin(wb * Mathf.PI * 4f) * 11f * (1f - wb) * _wiggleDir;
            }

            // Squeeze: the scale dips by up to 14% and back over 0.16s.
            _squeeze = 1f;
            if (_squeezeAge >= 0f)
            {
                _squeezeAge += dt;
                // At d = 0.5, 0.08 s in, the scale bottoms out at 0.86.
                float d = _squeezeAge / 0.16f;
                if (d >= 1f) _squeezeAge = -1f;
                else _squeeze = 1f - 0.14f * Mathf.Sin(d * Mathf.PI);
            }

            Apply(bounce);
            // Settled still allows small residuals, so the springs are zeroed and the exact base
            // applied before disabling.
            if (_grow.Settled && _hop.Settled && _tilt.Settled && _bounceAge < 0f && _flash <= 0f && _wiggleAge < 0f && _squeezeAge < 0f)
            {
                _grow = default;
                _hop = default;
                _tilt = default;
                _wiggle = 0f;
                _squeeze = 1f;
                Apply(0f);
                enabled = false;
            }
        }

        private void Apply(float bounce)
        {
            // Before the first Wake the base fields are still zero, and writing them would
            // collapse the icon.
            if (!_hasBase) return;

            if (_icon != null)
            {
                // X = 0.1 on the grow spring with no squeeze gives 1.1 × the resting scale.
                _icon.localScale = _iconScale* ((1f + _grow.X)* _squeeze);
                _icon.localPosition = _iconPos + new Vector3(0f, _hop.X * 7f + bounce, 0f);
                _icon.localRotation = Quaternion.Euler(0f, 0f, _tilt.X + _wiggle);
            }
            if (_iconImage != null && _iconColorKnown)
            {
                // Keeps the icon's own alpha; a flash of 1 gives full white on both icon and
                // label.
                Color bright = new Color(1f, 1f, 1f, _iconColor.a);
                _iconImage.color = Color.Lerp(_iconColor, bright, _flash);
            }
            if (_labelText != null) _labelText.color = Color.Lerp(_labelColor, Color.white, _flash);
        }

        // Restore the resting look now.
        internal void ResetNow()
        {
            _grow = default;
            _hop = default;
            _tilt = default;
            _bounceAge = -1f;
            _flash = 0f;
            _wiggleAge = -1f;
            _squeezeAge = -1f;
            _wiggle = 0f;
            _squeeze = 1f;
            AnyHovered = false;
            Apply(0f);
            // Only a later Wake turns Update back on; the captured base is kept.
            enabled = false;
        }

        /// <summary>
        /// Shared by every instance, and scanned by For in registration order.
        /// </summary>
        private static readonly List<ButtonFeel> All = new List<ButtonFeel>();

        private RectTransform _icon;
        private RectTransform _label;
        private Image _iconImage;
        private TMP_Text _labelText;
        private bool _chest;
        private Vector3 _iconPos;
        private Vector3 _iconScale;
        private Color _iconColor;
        private Color _labelColor;
        private bool _hasBase;
        private bool _iconColorKnown;

        // Damped springs: displacement 0 at rest.
        private Spring _grow, _hop, _tilt;
        private float _flash;
        private float _wiggle;

        private struct Spring
        {
            public float X, V;
            public void Step(float dt, float stiffness, float damping)
            {
                // The velocity is updated first and the position uses the new velocity, which is
                // semi-implicit Euler.
                V += (-X * stiffness - V * damping) * dt;
                X += V * dt;
            }
            public bool Settled { get { return Mathf.Abs(X) < 0.002f && Mathf.Abs(V) < 0.02f; } }
        }
    }

    // Horizontal shake of a tile's icon, for every tile registered to the
    // given button.
    internal sealed class WeightShake : MonoBehaviour
    {
        public bool Chest;
        private RectTransform _icon;
        private float _age = -1f;

        private static readonly List<WeightShake> All = new List<WeightShake>();

        internal static void Add(RectTransform block, bool chest)
        {
            // Skips null blocks and blocks that already carry a WeightShake, so repeated calls add
            // at most one per block.
            if (!block || block.GetComponent<WeightShake>()) return;
            WeightShake shake = block.gameObject.AddComponent<WeightShake>();
            shake.Chest = chest;
            // The icon child only: the first image whose name holds "icon".
            foreach (Image image in block.GetComponentsInChildren<Image>(true))
                if (image.name.IndexOf("icon", System.StringComparison.OrdinalIgnoreCase) >= 0) { shake._icon = image.rectTransform; break; }
            // If no child image name contains "icon", _icon stays null and Shake passes this tile
            // over.
            All.Add(shake);
            shake.enabled = false;
        }

        private void OnDestroy() { All.Remove(this); }

        internal static void Shake(bool chest)
        {
            foreach (WeightShake s in All)
                if (s != null && s.Chest == chest && s._icon != null && s.gameObject.activeInHierarchy)
                {
                    // Capturing only when idle means a retrigger mid-shake restarts from the true
                    // rest position, not from an offset.
                    if (s._age < 0f) s._base = s._icon.localPosition;
                    s._age = 0f;
                    s.enabled = true;
                }
        }

        private Vector3 _base;

        private void Update()
        {
            _age += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Three cycles over 0.3 s. At n = 1/12 the offset is 3 × 11/12 = 2.75 units.
            float n = _age / 0.30f;
            if (n >= 1f || _icon == null)
            {
                if (_icon != null) _icon.localPosition = _base;
                _age = -1f;
                enabled = false;
                return;
            }
            _icon.localPosition = _base + new Vector3(Mathf.Sin(n * Mathf.PI * 6f) * 3f * (1f - n), 0f, 0f);
        }

        private void OnDisable()
        {
            // If the tile is hidden mid-shake, this puts the icon back and marks it idle, so the
            // next Shake captures a fresh base.
            if (_age >= 0f && _icon != null) _icon.localPosition = _base;
            _age = -1f;
        }
    }

    // Restores the button's resting look when its panel goes inactive.
    internal sealed class FeelReset : MonoBehaviour
    {
        public ButtonFeel Feel;
        private void OnDisable() { if (Feel != null) Feel.ResetNow(); }
    }
}
