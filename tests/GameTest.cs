using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Example;
using UnityEngine;
using Xunit;

// The mods and the stand-ins hold static state, and each test changes the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each test gets its own working directory for the cfg and a captured console for the log; a
    // new Game brings a fresh scene and menu.
    public abstract class GameTest : IDisposable
    {
        private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new();

        protected GameTest()
        {
            Directory.SetCurrentDirectory(_directory);
            Console.SetOut(_log);
        }

        protected Game Game { get; private set; }

        protected string Log => _log.ToString();

        protected static string Cfg => File.ReadAllText("UserData/MelonPreferences.cfg");

        protected static Light[] Lights => UnityEngine.Object.FindObjectsOfType<Light>();

        protected void WriteCfg(string text)
        {
            Directory.CreateDirectory("UserData");
            File.WriteAllText("UserData/MelonPreferences.cfg", text);
        }

        protected void Start(params string[] commands)
        {
            Game = new Game();
            Run(commands);
        }

        protected void Run(params string[] commands)
        {
            foreach (var command in commands)
            {
                Game.Run(command);
            }
        }

        protected static T Menu<T>(string path) => Assert.IsType<T>(Game.Find(path));

        public void Dispose()
        {
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(_directory, true);
        }
    }
}
