// Test helper: a fresh engine world per test, scenes built by the start program, frames run with scripted input.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    static class World
    {
        [ModuleInitializer]
        internal static void UseTempData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
        }

        /// <summary>An empty world with a keyboard and mouse (and the other devices if asked).</summary>
        public static void Fresh(bool gamepad = false, bool touchscreen = false)
        {
            EngineLoop.ResetWorld();
            InputTesting.EnsureDevices(gamepad, touchscreen);
        }

        /// <summary>The start program's scene, built as the Player builds it, before its first frame.</summary>
        public static InputScript Scene(string name, string input = "", params string[] sets)
        {
            var options = new Options { Scene = name, Input = input };
            options.Sets.AddRange(sets);
            Host.Start(options);
            return new InputScript(input);
        }

        /// <summary>Runs frames; with a script, its items for each frame are applied first.</summary>
        public static void Frames(int count, InputScript script = null)
        {
            for (int i = 0; i < count; i++)
            {
                script?.Apply(Time.frameCount + 1);
                EngineLoop.Step();
            }
        }

        /// <summary>The Awake and OnEnable of objects made in a test wait for this, as in a scene load.</summary>
        public static void Build(Action build)
        {
            EngineLoop.BeginSceneLoad();
            try
            {
                build();
            }
            finally
            {
                EngineLoop.EndSceneLoad();
            }
        }
    }
}
