/*
 * Drives the FOV Changer mod through the example Game's typed commands and checks the camera, the
 * menu, the log and the cfg file. Each test may first write a cfg into its own working directory,
 * then starts a Game, runs commands and asserts on Camera.main's fieldOfView, on both eyes' stereo
 * matrices and on the Field of View slider. Button commands are built as "press" plus the mod's
 * page name and the button's label. AssertBothEyes compares both eyes with a perspective matrix
 * built from the camera's own aspect and clip planes.
 */
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FOVChangerTests : GameTest
    {
        private const string Changer = "FOV Changer/";
        private const string Slider = Changer + "Field of View";
        private const string Increase = "press " + Changer + "+ Increase FOV";
        private const string Decrease = "press " + Changer + "- Decrease FOV";
        private const string Reset = "press " + Changer + "Reset FOV to Default (90)";
        private const string Status = "press " + Changer + "Print Current Status";

        /// <summary>
        /// Reads Camera.main on every use, so after a "scene" command it reads the new scene's
        /// camera.
        /// </summary>
        private static float Fov => Camera.main.fieldOfView;

        private static float SliderValue => Menu<FloatElement>(Slider).Value;

        [Fact]
        public void Load_LogsTheCreditsReadsTheCfgAndBuildsTheMenu()
        {
            WriteCfg("[FOVChanger]\nIncrementAmount = 12.5\nDecreaseKey = \"DownArrow\"\n");
            Start(Status);
            Assert.Contains("[FOV Changer] FOV Changer v3.0.0 loaded!", Log);
            // 12.5 lies halfway between 10 and 15, and a tie takes the smaller step.
            Assert.Contains("[FOV Changer] Current: 90° | Step: 10°", Log);
            Assert.True(Menu<BoolElement>(Changer + "Mod Enabled").Value);
            Assert.Equal(90f, SliderValue);
            Assert.Equal(7, Menu<Page>(Changer + "Increment Amount").Elements.Count);
            Menu<FunctionElement>(Changer + "Keybinds/Increase: PageUp");
            Menu<FunctionElement>(Changer + "Keybinds/Decrease: DownArrow");
            Menu<FunctionElement>(Changer + "Credits/Mod by: pelledex");
        }

        [Fact]
        public void Slider_SetsTheCameraClampedTo40Through179()
        {
            Start($"set {Slider} 100");
            Assert.Equal(100f, Fov);
            Run($"set {Slider} 500");
            // 500 lies past the top of the range, so the camera and the slider both end at 179.
            Assert.Equal((179f, 179f), (Fov, SliderValue));
            Run($"set {Slider} 10");
            Assert.Equal((40f, 40f), (Fov, SliderValue));
        }

        [Fact]
        public void Buttons_MoveByTheStepWithinTheClampAndTheSliderFollows()
        {
            // With a 10° step, one increase takes 90 to 100, and two decreases then take it to 80.
            Start($"press {Changer}Increment Amount/Set Increment: 10°", Increase);
            Assert.Equal((100f, 100f), (Fov, SliderValue));
            Run(Decrease, Decrease);
            Assert.Equal((80f, 80f), (Fov, SliderValue));
            // 175 plus 10 would be 185, but the clamp stops both the camera and the slider at 179.
            Run($"set {Slider} 175", Increase);
            Assert.Equal((179f, 179f), (Fov, SliderValue));
        }

        [Fact]
        public void Keys_NamedInTheCfgMoveByTheStepAndIncreaseWinsWhenBothGoDown()
        {
            // Only the increase key is named here, so the decrease key keeps its default,
            // PageDown.
            WriteCfg("[FOVChanger]\nIncreaseKey = \"UpArrow\"\n");
            Start("key UpArrow");
            Assert.Equal(91f, Fov);
            // Going from 91 back to 90 shows that PageUp no longer increases once the cfg names
            // UpArrow, while PageDown still decreases by the default 1° step.
            Run("key PageUp", "key PageDown");
            Assert.Equal((90f, 90f), (Fov, SliderValue));
            // PageDown is added by hand, so the next frame sees it down together with UpArrow; Run
            // clears the set once that frame ends.
            Input.KeysDownThisFrame.Add(KeyCode.PageDown);
            Run("key UpArrow");
            Assert.Equal(91f, Fov);
        }

        [Fact]
        public void Reset_GoesBackTo90AndLogsIt()
        {
            Start($"set {Slider} 120", Reset);
            Assert.Equal((90f, 90f), (Fov, SliderValue));
            Assert.Contains("[FOV Changer] FOV reset to default (90°)", Log);
        }

        [Fact]
        public void Status_LogsTheFovAndTheStep()
        {
            Start($"set {Slider} 120", Status);
            Assert.Contains("[FOV Changer] Current: 120° | Step: 1°", Log);
        }

        [Fact]
        public void Step_IsLoggedWrittenToTheCfgAtOnceAndReadBackOnTheNextStart()
        {
            Start($"press {Changer}Increment Amount/Set Increment: 5°");
            Assert.Contains("[FOV Changer] FOV increment set to 5°", Log);
            Assert.Contains("IncrementAmount = 5.0", Cfg);
            Start(Status);
            Assert.Contains("Current: 90° | Step: 5°", Log);
        }

        [Fact]
        public void Off_ReleasesTheHeadsetIgnoresButtonsAndKeysButStoresTheSliderAndReset()
        {
            Start("vr on");
            var headset = Camera.main.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left);
            // Increase is pressed right after the mod is switched off, so the status line still
            // shows the 120 set before.
            Run($"set {Slider} 120", $"set {Changer}Mod Enabled false", Increase, "key PageUp", Status);
            Assert.Contains("ModEnabled = false", Cfg);
            Assert.Contains("Current: 120°", Log);
            // 0.6 seconds runs 36 frames, past a half-second interval, yet the left eye keeps the
            // headset's own matrix.
            Run($"set {Slider} 150", Status, "wait 0.6");
            Assert.Contains("Current: 150°", Log);
            Assert.Equal(headset, Camera.main.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left));
            // Reset is stored while off, so switching back on puts 90 on both eyes.
            Run(Reset, $"set {Changer}Mod Enabled true");
            Assert.Contains("ModEnabled = true", Cfg);
            AssertBothEyes(90f);
        }

        [Fact]
        public void Enforcement_SetsAChangedFovBackEveryHalfSecondAndOnANewScenesCamera()
        {
            // Frames run until the interval fires, so that the next interval starts from zero.
            Start("fov 50");
            // Each "wait 0.0167" is one frame, since 0.0167 × 60 rounds to 1; at most 30 frames
            // are tried.
            for (var frame = 0; frame < 30 && Fov != 90f; frame++)
            {
                Run("wait 0.0167");
            }
            // 0.4 seconds is 24 frames, short of the interval; the 12 frames of the next wait take
            // the total to 36.
            Run("fov 50", "wait 0.4");
            Assert.Equal(50f, Fov);
            Run("wait 0.2");
            Assert.Equal(90f, Fov);
            // The test expects a difference this small from the slider's 90 to be left as it is.
            Run("fov 90.005", "wait 0.5");
            Assert.Equal(90.005f, Fov);
            // The new scene's camera starts at 60 from LoadScene, and the mod is expected to set
            // it to 90 within half a second.
            Run("scene Arena", "wait 0.5");
            Assert.Equal(90f, Fov);
        }

        [Fact]
        public void Vr_BothEyesGetThePerspectiveMatrixAgainEveryInterval()
        {
            Start("vr on", $"set {Slider} 100");
            AssertBothEyes(100f);
            // Drops both eye overrides, so each eye falls back to the headset's 100° until the mod
            // sets them again.
            Camera.main.ResetStereoProjectionMatrices();
            Run("wait 0.6");
            AssertBothEyes(100f);
            Run($"set {Slider} 200");
            // 200 is clamped, so both eyes get the 179° matrix.
            AssertBothEyes(179f);
        }

        private static void AssertBothEyes(float fov)
        {
            var camera = Camera.main;
            var expected = Matrix4x4.Perspective(fov, camera.aspect, camera.nearClipPlane, camera.farClipPlane);
            Assert.Equal(expected, camera.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left));
            Assert.Equal(expected, camera.GetStereoProjectionMatrix(Camera.StereoscopicEye.Right));
        }
    }
}
