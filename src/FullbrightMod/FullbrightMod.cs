/*
 * Switches the scene between its normal lighting and a "fullbright" look, using either the F9 key
 * polled in OnUpdate or a BoneMenu bool. Turning it on records each Light's intensity and shadow
 * mode and the RenderSettings ambient values, then brightens everything; turning it off writes
 * those records back. _fullbrightEnabled is the state both routes flip, and after a key press the
 * menu control is updated to match. Scene loads reapply the effect to new lights while it is on,
 * and deinitialization restores lighting.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using BoneLib.BoneMenu;

[assembly: MelonInfo(typeof(FullbrightMod.FullbrightMod), "Fullbright Toggle", "1.0.0", null)]

namespace FullbrightMod
{
    public class FullbrightMod : MelonMod
    {
        private const KeyCode ToggleKey = KeyCode.F9;
        private bool _fullbrightEnabled = false;

        /// <summary>
        /// Holds entries only while fullbright is on: EnableFullbright fills it and
        /// DisableFullbright empties it after restoring.
        /// </summary>
        private readonly Dictionary<Light, OriginalLightData> _originalLights = new();
        private float _originalAmbientIntensity;
        private Color _originalAmbientColor;
        private AmbientMode _originalAmbientMode;

        /// <summary>
        /// Stays null until SetupBoneMenu runs, so ToggleFullbright checks it before writing.
        /// </summary>
        private BoolElement _menuToggle;

        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("Fullbright Toggle mod loaded. Press F9 or use BoneMenu to toggle fullbright.");
            SetupBoneMenu();
        }

        private void SetupBoneMenu()
        {
            var page = Page.Root.CreatePage("Fullbright Toggle", Color.yellow, 0, true);
            _menuToggle = page.CreateBool("Enabled", Color.white, _fullbrightEnabled, OnMenuToggled);
        }

        private void OnMenuToggled(bool value)
        {
            // If the menu reports the state already held, running EnableFullbright again would
            // record the brightened values (intensity 3) as the originals, so this returns early.
            if (value == _fullbrightEnabled) return;

            _fullbrightEnabled = value;
            if (_fullbrightEnabled)
                EnableFullbright();
            else
                DisableFullbright();

            LoggerInstance.Msg($"Fullbright {(_fullbrightEnabled ? "ENABLED" : "disabled")} (via BoneMenu)");
        }

        public override void OnUpdate()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding F9 toggles once.
            if (Input.GetKeyDown(ToggleKey))
            {
                ToggleFullbright();
            }
        }

        private void ToggleFullbright()
        {
            _fullbrightEnabled = !_fullbrightEnabled;

            if (_fullbrightEnabled)
            {
                EnableFullbright();
            }
            else
            {
                DisableFullbright();
            }

            if (_menuToggle != null)
                _menuToggle.Value = _fullbrightEnabled;

            LoggerInstance.Msg($"Fullbright {(_fullbrightEnabled ? "ENABLED" : "disabled")}");
        }

        private void EnableFullbright()
        {
            // Clearing drops records of lights from a previously loaded scene.
            _originalLights.Clear();
            foreach (Light light in Object.FindObjectsOfType<Light>())
            {
                // Unity's null check also catches destroyed lights.
                if (light == null) continue;
                _originalLights[light] = new OriginalLightData
                {
                    Intensity = light.intensity,
                    Shadows = light.shadows
                };
                // A light at intensity 0.4 with soft shadows becomes 3.0 with no shadows, and 0.4
                // and soft are kept for restoring.
                light.intensity = 3.0f;
                light.shadows = LightShadows.None;
            }

            // The settings must be saved before they are overwritten below, or DisableFullbright
            // would restore the fullbright values.
            _originalAmbientIntensity = RenderSettings.ambientIntensity;
            _originalAmbientColor = RenderSettings.ambientLight;
            _originalAmbientMode = RenderSettings.ambientMode;

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = Color.white;
            RenderSettings.ambientIntensity = 1.5f;
        }

        private void DisableFullbright()
        {
            foreach (var kvp in _originalLights)
            {
                Light light = kvp.Key;
                // Lights destroyed since enabling compare equal to null and are skipped.
                if (light != null)
                {
                    light.intensity = kvp.Value.Intensity;
                    light.shadows = kvp.Value.Shadows;
                }
            }
            _originalLights.Clear();

            RenderSettings.ambientMode = _originalAmbientMode;
            RenderSettings.ambientLight = _originalAmbientColor;
            RenderSettings.ambientIntensity = _originalAmbientIntensity;
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // The new scene's lights were never recorded, so enabling again records and brightens
            // them.
            if (_fullbrightEnabled)
            {
                EnableFullbright();
            }
        }

        public override void OnDeinitializeMelon()
        {
            // Restores lighting so the changes do not outlast the mod.
            if (_fullbrightEnabled)
            {
                DisableFullbright();
            }
        }

        private class OriginalLightData
        {
            public float Intensity;
            public LightShadows Shadows;
        }
    }
}
