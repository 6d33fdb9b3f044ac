// Plays the game's and the loader's part: a scene, the two mods loaded as the loader loads them,
// and typed commands that do what a player or the game does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Example
{
    /// <summary>
    /// Stands in for the game and its loader: the constructor builds a scene and loads the mods,
    /// and Run turns one typed line into a menu action, key frames, waiting time, camera changes, a
    /// scene change or quitting.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// Mods are loaded and called back in this order, since every callback walks _mods from the
        /// start.
        /// </summary>
        private static readonly string[] ModAssemblies = { "FOVChanger", "FullbrightMod" };

        private readonly List<MelonMod> _mods = new();
        /// <summary>
        /// Handed to OnSceneWasLoaded on "scene" commands; the scene built by the constructor is
        /// never announced to the mods.
        /// </summary>
        private int _buildIndex;

        public Game()
        {
            // A fresh root is needed before any mod starts, because the mods add their pages to
            // Page.Root and a second Game would otherwise stack them on the first one's.
            Page.Root = new Page("Root");
            // A fixed 60 frames per second; "wait" turns seconds into a frame count with it.
            Time.unscaledDeltaTime = 1f / 60f;
            // The scene exists before the mods are created, so their initialization can already
            // find a camera and lights.
            LoadScene(false);
            // As the loader does: each mod assembly's MelonInfo names the type to create.
            foreach (var assembly in ModAssemblies)
            {
                var info = Assembly.Load(assembly).GetCustomAttribute<MelonInfoAttribute>();
                // The type named in MelonInfo is created, and the cast needs it to derive from
                // MelonMod.
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                _mods.Add(mod);
                mod.OnInitializeMelon();
            }
        }

        // Runs one command line and prints the scene; false once the game has closed.
        public bool Run(string line)
        {
            // At most two parts, so a path with spaces stays whole: "set FOV Changer/Field of View
            // 100" gives "set" and "FOV Changer/Field of View 100". An empty line gives "" and
            // ends in the default case.
            var parts = line.Trim().Split(' ', 2);
            var argument = parts.Length > 1 ? parts[1] : "";
            var running = true;
            try
            {
                switch (parts[0])
                {
                    case "menu":
                        PrintPage(Page.Root, "");
                        break;
                    // A path that is missing or not a button fails the guard and falls to the
                    // default message.
                    case "press" when Find(argument) is FunctionElement button:
                        button.Press();
                        break;
                    case "set":
                        Set(argument);
                        break;
                    case "key":
                        // The key stays down for exactly one frame, so GetKeyDown sees it once; an
                        // unknown key name throws ArgumentException, which is caught below.
                        Input.KeysDownThisFrame.Add(Enum.Parse<KeyCode>(argument));
                        RunFrame();
                        Input.KeysDownThisFrame.Clear();
                        break;
                    case "wait":
                        // "wait 0.5" gives 0.5 / (1/60) = 30 frames; zero or a negative time runs
                        // none.
                        for (var frame = Math.Round(Parse(argument) / Time.unscaledDeltaTime); frame > 0; frame--)
                        {
                            RunFrame();
                        }
                        break;
                    case "fov":
                        Camera.main.fieldOfView = Parse(argument);
                        break;
                    case "vr" when argument is "on" or "off":
                        Camera.main.stereoEnabled = argument == "on";
                        break;
                    case "scene":
                        // The headset state is read from the old camera before LoadScene destroys
                        // it.
                        LoadScene(Camera.main.stereoEnabled);
                        _mods.ForEach(mod => mod.OnSceneWasLoaded(++_buildIndex, argument));
                        break;
                    case "quit":
                        // Mods are shut down before the save, so values they set while closing are
                        // written too.
                        _mods.ForEach(mod => mod.OnDeinitializeMelon());
                        // The loader saves every preference when the game closes.
                        MelonPreferences.Save();
                        running = false;
                        break;
                    default:
                        Console.WriteLine($"No such command or path: {line}");
                        break;
                }
            }
            catch (Exception e) when (e is FormatException or ArgumentException)
            {
                Console.WriteLine($"Bad value in: {line}");
            }
            // The scene is printed after every line, even after bad input or "quit".
            PrintScene();
            return running;
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same on every machine.
        /// </summary>
        private static float Parse(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private void RunFrame() => _mods.ForEach(mod => mod.OnUpdate());

        // A scene change: the old camera and lights go, the new scene's come with its own ambient
        // settings, and a headset that is on stays on.
        private static void LoadScene(bool stereo)
        {
            // FindObjectsOfType returns an array, so destroying while looping is fine; old objects
            // a mod still holds compare equal to null afterwards.
            foreach (var old in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>())
            {
                UnityEngine.Object.Destroy(old);
            }
            // Objects register themselves when made; the camera comes first, so it is Camera.main.
            new Camera { fieldOfView = 60f, stereoEnabled = stereo };
            new Light { intensity = 0.8f, shadows = LightShadows.Soft };
            new Light { intensity = 1.2f, shadows = LightShadows.Hard };
            new Light { intensity = 0.5f, shadows = LightShadows.None };
            RenderSettings.ambientMode = AmbientMode.Skybox;
            RenderSettings.ambientLight = new Color(0.2f, 0.2f, 0.25f);
            RenderSettings.ambientIntensity = 1f;
        }

        // The menu element at a path of page names, e.g. "FOV Changer/Keybinds/Increase: PageUp".
        public static Element Find(string path)
        {
            Element element = Page.Root;
            // Each name is looked up by exact match in the current page, and the first match wins;
            // a step into a non-page or a missing name leaves null for the rest of the walk.
            foreach (var name in path.Split('/'))
            {
                element = (element as Page)?.Elements.Find(each => each.Name == name);
            }
            return element;
        }

        // The value follows the last space; names hold spaces.
        private static void Set(string argument)
        {
            // "FOV Changer/Field of View 100" splits into the path "FOV Changer/Field of View" and
            // the value "100".
            var space = argument.LastIndexOf(' ');
            var path = argument[..space];
            var value = argument[(space + 1)..];
            switch (Find(path))
            {
                case BoolElement toggle:
                    // Writing Value raises the element's callback only when the value changes.
                    toggle.Value = bool.Parse(value);
                    break;
                case FloatElement slider:
                    slider.Value = Parse(value);
                    break;
                default:
                    Console.WriteLine($"No such switch or slider: {path}");
                    break;
            }
        }

        private static void PrintPage(Page page, string indent)
        {
            foreach (var element in page.Elements)
            {
                // Toggles and sliders show " = value" and pages a trailing "/"; each level below
                // is indented two more spaces.
                Console.WriteLine(indent + element.Name + element switch
                {
                    BoolElement toggle => $" = {toggle.Value}",
                    FloatElement slider => $" = {slider.Value}",
                    Page => "/",
                    _ => ""
                });
                if (element is Page subPage)
                {
                    PrintPage(subPage, indent + "  ");
                }
            }
        }

        private static void PrintScene()
        {
            var camera = Camera.main;
            Console.WriteLine(camera.stereoEnabled
                ? $"Camera: left eye {EyeFov(camera, Camera.StereoscopicEye.Left):0.##}°, right eye {EyeFov(camera, Camera.StereoscopicEye.Right):0.##}°"
                : $"Camera: field of view {camera.fieldOfView:0.##}°");
            // Lights are numbered from 1 in creation order.
            var lights = UnityEngine.Object.FindObjectsOfType<Light>();
            for (var i = 0; i < lights.Length; i++)
            {
                Console.WriteLine($"Light {i + 1}: intensity {lights[i].intensity:0.##}, shadows {lights[i].shadows}");
            }
            Console.WriteLine($"Ambient: {RenderSettings.ambientMode}, {RenderSettings.ambientLight}, intensity {RenderSettings.ambientIntensity:0.##}");
        }

        // The vertical field of view that an eye's projection matrix holds.
        private static float EyeFov(Camera camera, Camera.StereoscopicEye eye) =>
            360f / MathF.PI * MathF.Atan(1f / camera.GetStereoProjectionMatrix(eye).m11);
    }
}
