/*
 * A MelonLoader mod that lets the player set the main camera's field of view from a BoneMenu page
 * or two configurable keys, always clamped to 40–179 degrees. Menu buttons, keys and the slider
 * all feed SetFov, which stores the value in shared static state, applies it through ApplyFov and
 * mirrors it back into the slider. ApplyFov writes fieldOfView directly on a non-stereo camera and
 * builds one perspective matrix for both eyes on a stereo camera. Each frame OnUpdate reads the
 * keys, then every half second of unscaled time re-applies the stored value. Preferences must
 * exist before BuildMenu runs, because the menu reads their values.
 */
using System;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(FOVChanger.FOVChangerMod), "FOV Changer", "3.0.0", "ralrolix, pelledex")]

namespace FOVChanger
{
    public class FOVChangerMod : MelonMod
    {
        private const float MIN_FOV = 40f;
        private const float MAX_FOV = 179f;
        private const float DEFAULT_FOV = 90f;
        /// <summary>
        /// Seconds of unscaled time between re-applications in EnforceFov, so a changed
        /// Time.timeScale does not stretch or shrink the interval.
        /// </summary>
        private const float ENFORCE_INTERVAL = 0.5f;

        // Fixed step options available in the menu.
        private static readonly float[] INCREMENT_STEPS = { 1f, 5f, 10f, 15f, 20f, 25f, 30f };

        // Preferences and BoneMenu elements
        private static MelonPreferences_Category _prefsCategory;
        /// <summary>
        /// Only the step is persisted here; on load it is snapped into _currentIncrement, which is
        /// what the buttons and keys actually use.
        /// </summary>
        private static MelonPreferences_Entry<float> _incrementEntry;
        /// <summary>
        /// Gates AdjustFov, ApplyFov, HandleInput and EnforceFov; the menu toggle writes it and
        /// saves the file at once.
        /// </summary>
        private static MelonPreferences_Entry<bool> _modEnabledEntry;
        /// <summary>
        /// Read through .Value on every frame in HandleInput, so the chosen key comes from the
        /// preference entry rather than from a copy.
        /// </summary>
        private static MelonPreferences_Entry<KeyCode> _increaseKeyEntry;
        private static MelonPreferences_Entry<KeyCode> _decreaseKeyEntry;
        /// <summary>
        /// Kept so SetFov can push key and reset changes back into the slider; it stays null if
        /// building the menu threw.
        /// </summary>
        private static FloatElement _fovSliderElement;
        private static BoolElement _modEnabledElement;

        // FOV state
        private static float _currentFov = DEFAULT_FOV;
        private static float _currentIncrement = INCREMENT_STEPS[0];
        private static float _enforceTimer = 0f;
        /// <summary>
        /// Unity's overloaded == makes a destroyed camera compare equal to null, so GetActiveCamera
        /// and EnforceFov fetch Camera.main again after a scene change.
        /// </summary>
        private static Camera _cachedCamera;

        public override void OnInitializeMelon()
        {
            PrintCredits();
            SetupPreferences();
            BuildMenu();
            // The FOV itself is not persisted, so every launch starts at 90; only the step, the
            // enabled flag and the keys are saved.
            _currentFov = DEFAULT_FOV;
        }

        private void PrintCredits()
        {
            LoggerInstance.Msg("========================================");
            LoggerInstance.Msg("FOV Changer v3.0.0 loaded!");
            LoggerInstance.Msg("Credits: ralrolix, pelledex");
            LoggerInstance.Msg("Creators: ralrolix, pelledex");
            LoggerInstance.Msg("========================================");
        }

        private void SetupPreferences()
        {
            _prefsCategory = MelonPreferences.CreateCategory("FOVChanger");
            _incrementEntry = _prefsCategory.CreateEntry("IncrementAmount", INCREMENT_STEPS[0], "Increment Amount");
            _modEnabledEntry = _prefsCategory.CreateEntry("ModEnabled", true, "Mod Enabled");
            _increaseKeyEntry = _prefsCategory.CreateEntry("IncreaseKey", KeyCode.PageUp, "Increase FOV Key");
            _decreaseKeyEntry = _prefsCategory.CreateEntry("DecreaseKey", KeyCode.PageDown, "Decrease FOV Key");

            // Snap saved value back to the nearest valid step in case the user hand-edited the cfg
            _currentIncrement = SnapToNearestStep(_incrementEntry.Value);
        }

        private void BuildMenu()
        {
            try
            {
                // Any BoneMenu exception is caught below, so the mod still loads and keys plus
                // enforcement keep working without a menu.
                var page = Page.Root.CreatePage("FOV Changer", Color.cyan);

                _modEnabledElement = page.CreateBool(
                    "Mod Enabled",
                    Color.white,
                    _modEnabledEntry.Value,
                    OnModEnabledChanged);

                // The slider uses a step of 1 and the same 40–179 bounds as the clamps elsewhere.
                _fovSliderElement = page.CreateFloat(
                    "Field of View",
                    Color.white,
                    DEFAULT_FOV,
                    1f,
                    MIN_FOV,
                    MAX_FOV,
                    OnFovChanged);

                page.CreateFunction("+ Increase FOV", Color.green, () => AdjustFov(_currentIncrement));
                page.CreateFunction("- Decrease FOV", Color.red, () => AdjustFov(-_currentIncrement));
                page.CreateFunction("Reset FOV to Default (90)", Color.yellow, ResetFov);
                page.CreateFunction("Print Current Status", Color.gray, PrintStatus);

                // Sub-page: fixed increment step options
                var incPage = page.CreatePage("Increment Amount", Color.green);
                // Each lambda captures its own step because a C# foreach variable is fresh per
                // iteration, so every button sets its own value.
                foreach (var step in INCREMENT_STEPS)
                {
                    incPage.CreateFunction(
                        $"Set Increment: {FormatStep(step)}",
                        Color.green,
                        () => SetIncrement(step));
                }

                var keyPage = page.CreatePage("Keybinds", Color.blue);
                // A null action makes these display-only labels; the key names are captured when
                // the menu is built, so cfg edits show only after the next build.
                keyPage.CreateFunction($"Increase: {_increaseKeyEntry.Value}", Color.white, null);
                keyPage.CreateFunction($"Decrease: {_decreaseKeyEntry.Value}", Color.white, null);
                keyPage.CreateFunction("Edit in UserData\\MelonPreferences.cfg", Color.gray, null);

                var creditsPage = page.CreatePage("Credits", Color.magenta);
                creditsPage.CreateFunction("Mod by: ralrolix", Color.white, null);
                creditsPage.CreateFunction("Mod by: pelledex", Color.white, null);
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Failed to build BoneMenu UI: " + ex);
            }
        }

        private static string FormatStep(float step) => $"{step:0}°";

        private static string BuildStatusText() =>
            $"Current: {_currentFov:0}° | Step: {FormatStep(_currentIncrement)}";

        private void PrintStatus() => LoggerInstance.Msg(BuildStatusText());

        private void OnModEnabledChanged(bool enabled)
        {
            _modEnabledEntry.Value = enabled;
            // Saved immediately so the toggle survives a restart without waiting for MelonLoader
            // to write preferences.
            _prefsCategory.SaveToFile(false);

            if (!enabled)
            {
                // Release the VR projection override so the camera returns to normal — the mod
                // literally shuts down its FOV control when disabled.
                ReleaseVrOverride(GetActiveCamera());
            }
            else
            {
                // Re-apply immediately so the mod's FOV setting is active right away after being re-enabled.
                ApplyFov(_currentFov);
            }

            LoggerInstance.Msg(enabled
                ? "FOV Changer enabled"
                : "FOV Changer disabled (FOV control released)");
        }

        /// <summary>
        /// Returns the closest entry in INCREMENT_STEPS: 12 is 2 from 10 and 3 from 15, so it gives
        /// 10. The strict &lt; keeps the earlier step on a tie, so 12.5 also gives 10.
        /// </summary>
        private static float SnapToNearestStep(float value)
        {
            var best = INCREMENT_STEPS[0];
            var bestDelta = Math.Abs(value - best);
            foreach (var s in INCREMENT_STEPS)
            {
                var d = Math.Abs(value - s);
                if (d < bestDelta) { bestDelta = d; best = s; }
            }
            return best;
        }

        private void SetIncrement(float step)
        {
            _currentIncrement = step;
            _incrementEntry.Value = step;
            _prefsCategory.SaveToFile(false);
            LoggerInstance.Msg($"FOV increment set to {FormatStep(step)}");
        }

        private void AdjustFov(float delta)
        {
            if (!_modEnabledEntry.Value) return;
            // The clamp keeps keys and menu buttons within 40–179; at 175 with a step of 10 the
            // result is 179, not 185.
            SetFov(Mathf.Clamp(_currentFov + delta, MIN_FOV, MAX_FOV));
        }

        private void OnFovChanged(float newValue)
        {
            // Slider changes go through SetFov even while the mod is disabled; the value is stored
            // but ApplyFov skips it until re-enabling applies it.
            SetFov(Mathf.Clamp(newValue, MIN_FOV, MAX_FOV));
        }

        private void ResetFov()
        {
            // Like the slider, reset only stores the value while the mod is disabled.
            SetFov(DEFAULT_FOV);
            LoggerInstance.Msg("FOV reset to default (" + DEFAULT_FOV.ToString("0") + "°)");
        }

        private void SetFov(float value)
        {
            // Stored before applying so EnforceFov and re-enabling use the new value even when
            // ApplyFov returns early.
            _currentFov = value;
            ApplyFov(value);
            // Keep the menu slider in sync with whatever the keys or Reset moved us to
            if (_fovSliderElement != null)
            {
                _fovSliderElement.Value = value;
            }
        }

        private void ApplyFov(float value)
        {
            if (!_modEnabledEntry.Value) return;
            var cam = GetActiveCamera();
            if (cam == null) return;

            // Desktop / non-VR path: set fieldOfView directly.
            if (!IsVrActive(cam))
            {
                cam.fieldOfView = value;
                return;
            }

            // VR path: compute the projection ourselves from the same vertical FOV input the
            // desktop path uses.
            ApplyVrFov(cam, value);
        }

        private void ApplyVrFov(Camera cam, float value)
        {
            // Build a conventional Unity projection from the vertical FOV and use it for both eyes.
            float aspect = GetEyeAspect(cam);
            // Matrix4x4.Perspective takes a vertical FOV in degrees, matching what the non-stereo
            // path writes to fieldOfView.
            Matrix4x4 matrix = Matrix4x4.Perspective(value, aspect, cam.nearClipPlane, cam.farClipPlane);

            cam.SetStereoProjectionMatrix(Camera.StereoscopicEye.Left, matrix);
            cam.SetStereoProjectionMatrix(Camera.StereoscopicEye.Right, matrix);
            // fieldOfView is also set so code reading it sees the same value as the stereo
            // matrices.
            cam.fieldOfView = value;
        }

        private float GetEyeAspect(Camera cam)
        {
            return cam.aspect;
        }

        private bool IsVrActive(Camera cam)
        {
            return cam != null && cam.stereoEnabled;
        }

        private void ReleaseVrOverride(Camera cam)
        {
            if (cam == null) return;
            try
            {
                // Both stereo and mono matrices are reset so Unity computes the projection itself
                // again; exceptions are swallowed so the menu toggle never throws.
                cam.ResetStereoProjectionMatrices();
                cam.ResetProjectionMatrix();
            }
            catch
            {
                // Best-effort.
            }
        }

        private Camera GetActiveCamera()
        {
            if (_cachedCamera == null)
            {
                _cachedCamera = Camera.main;
            }
            return _cachedCamera;
        }

        public override void OnUpdate()
        {
            HandleInput();
            EnforceFov();
        }

        private void HandleInput()
        {
            if (!_modEnabledEntry.Value) return;

            // With else-if, pressing both keys in the same frame only increases the FOV.
            if (Input.GetKeyDown(_increaseKeyEntry.Value))
            {
                AdjustFov(_currentIncrement);
            }
            else if (Input.GetKeyDown(_decreaseKeyEntry.Value))
            {
                AdjustFov(-_currentIncrement);
            }
        }

        private void EnforceFov()
        {
            if (!_modEnabledEntry.Value) return;

            _enforceTimer += Time.unscaledDeltaTime;
            if (_enforceTimer < ENFORCE_INTERVAL) return;
            // The timer is zeroed rather than reduced by the interval, so overshoot is dropped: at
            // 90 fps it fires about every 45 frames.
            _enforceTimer = 0f;

            // Pick up the main camera again if the cached one is gone.
            if (_cachedCamera == null)
            {
                _cachedCamera = Camera.main;
            }

            var cam = _cachedCamera;
            if (cam == null) return;

            // Stereo matrices are re-set on every interval unconditionally, while the non-stereo
            // path below writes only when the value has drifted.
            if (IsVrActive(cam))
            {
                // In VR the projection is re-applied on every interval.
                ApplyVrFov(cam, _currentFov);
                return;
            }

            // A tolerance of 0.01 degrees skips writes caused by float rounding, so only a real
            // outside change is overwritten.
            if (Math.Abs(cam.fieldOfView - _currentFov) > 0.01f)
            {
                cam.fieldOfView = _currentFov;
            }
        }
    }
}
