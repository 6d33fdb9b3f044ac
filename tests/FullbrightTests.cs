/*
 * Checks the Fullbright Toggle mod through F9 presses, its menu switch, a scene change and
 * quitting. Fullbright is expected to put every light at intensity 3 with no shadows and the
 * ambient at flat white, intensity 1.5. Turning it off must bring back exactly the lighting that
 * the example Game's LoadScene builds. The F9 key and the switch are expected to keep the switch's
 * value and the log in step.
 */
using System.Linq;
using BoneLib.BoneMenu;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
    public class FullbrightTests : GameTest
    {
        private const string Switch = "Fullbright Toggle/Enabled";

        [Fact]
        public void Load_LogsAndBuildsTheSwitch()
        {
            // With no commands run, the switch must start off.
            Start();
            Assert.Contains("[Fullbright Toggle] Fullbright Toggle mod loaded.", Log);
            Assert.False(Menu<BoolElement>(Switch).Value);
        }

        [Fact]
        public void F9_BrightensThenRestoresTheOriginalsAndTheSwitchFollows()
        {
            Start("key F9");
            AssertFullbright();
            Assert.True(Menu<BoolElement>(Switch).Value);
            Assert.Contains("[Fullbright Toggle] Fullbright ENABLED", Log);
            // The switch that follows the key must not capture the brightened lighting as original.
            Run("key F9");
            AssertScenesOwnLighting();
            Assert.False(Menu<BoolElement>(Switch).Value);
            Assert.Contains("[Fullbright Toggle] Fullbright disabled", Log);
        }

        [Fact]
        public void MenuSwitch_BrightensThenRestoresTheOriginals()
        {
            Start($"set {Switch} true");
            AssertFullbright();
            Assert.Contains("[Fullbright Toggle] Fullbright ENABLED (via BoneMenu)", Log);
            Run($"set {Switch} false");
            AssertScenesOwnLighting();
            Assert.Contains("[Fullbright Toggle] Fullbright disabled (via BoneMenu)", Log);
        }

        [Fact]
        public void NewScene_WhileOn_BrightensItsLightsAndOffRestoresThem()
        {
            // The new scene's lights are created at their own values while the mod is on, and the
            // test expects them brightened and then, on the next F9, given back those values.
            Start("key F9", "scene Arena");
            AssertFullbright();
            Run("key F9");
            AssertScenesOwnLighting();
        }

        [Fact]
        public void Off_SkipsLightsDestroyedSinceCapture()
        {
            Start("key F9");
            // Lights[0] is the first light made, 0.8; once destroyed, any later write to its
            // intensity throws, so turning off must pass it by.
            Object.Destroy(Lights[0]);
            Run("key F9");
            // Lights lists only live objects, so only the two remaining lights are checked.
            Assert.Equal(new[] { 1.2f, 0.5f }, Lights.Select(light => light.intensity));
            Assert.Equal(AmbientMode.Skybox, RenderSettings.ambientMode);
        }

        [Fact]
        public void Unload_WhileOn_RestoresTheOriginalLighting()
        {
            // "quit" calls each mod's OnDeinitializeMelon before the scene is printed, and the
            // lighting must already be restored by then.
            Start("key F9", "quit");
            AssertScenesOwnLighting();
        }

        private static void AssertFullbright()
        {
            Assert.All(Lights, light => Assert.Equal((3f, LightShadows.None), (light.intensity, light.shadows)));
            Assert.Equal((AmbientMode.Flat, Color.white, 1.5f),
                (RenderSettings.ambientMode, RenderSettings.ambientLight, RenderSettings.ambientIntensity));
        }

        // The lights and ambient settings that the example's scenes are made with.
        private static void AssertScenesOwnLighting()
        {
            // FindObjectsOfType keeps creation order, so the values line up with the lights in
            // LoadScene.
            Assert.Equal(new[] { 0.8f, 1.2f, 0.5f }, Lights.Select(light => light.intensity));
            Assert.Equal(new[] { LightShadows.Soft, LightShadows.Hard, LightShadows.None }, Lights.Select(light => light.shadows));
            Assert.Equal((AmbientMode.Skybox, new Color(0.2f, 0.2f, 0.25f), 1f),
                (RenderSettings.ambientMode, RenderSettings.ambientLight, RenderSettings.ambientIntensity));
        }
    }
}
