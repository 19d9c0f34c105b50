// The start program: plays the host's part for the project's scripts. It runs the RuntimeInitializeOnLoadMethod
// hooks, builds the named scene in code, runs frames of 1/60 s on scripted input and prints the log and the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = Options.Parse(args);
            if (options == null)
            {
                Console.Error.WriteLine("usage: Player <Scene> [--frames N] [--input SCRIPT] [--show F,F,...] [--tree Root ...] [--set Type.field=value ...] [-- game args]");
                Console.Error.WriteLine("scenes: " + string.Join(", ", Scenes.Names));
                return 2;
            }
            if (!Scenes.Has(options.Scene))
            {
                Console.Error.WriteLine("unknown scene '" + options.Scene + "'; scenes: " + string.Join(", ", Scenes.Names));
                return 2;
            }
            Run(options);
            return 0;
        }

        /// <summary>Starts a fresh world, builds the scene and runs the frames; the tests use it too.</summary>
        public static void Run(Options options)
        {
            Host.Start(options);
            var script = new InputScript(options.Input);
            for (int frame = 1; frame <= options.Frames; frame++)
            {
                script.Apply(frame);
                EngineLoop.Step();
                if (options.Show.Contains(frame))
                {
                    Host.PrintScreen(frame, options.Trees);
                }
                if (EngineLoop.s_QuitRequested)
                {
                    Console.WriteLine("[frame " + frame + "] application quit");
                    break;
                }
            }
            if (!options.Show.Contains(Time.frameCount))
            {
                Host.PrintScreen(Time.frameCount, options.Trees);
            }
        }
    }

    /// <summary>What the command line asked for.</summary>
    public sealed class Options
    {
        public string Scene;
        public int Frames = 120;
        public string Input = string.Empty;
        public HashSet<int> Show = new HashSet<int>();
        public List<string> Sets = new List<string>();
        public List<string> Trees = new List<string>();
        public List<string> GameArgs = new List<string>();

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                switch (a)
                {
                    case "--frames":
                        o.Frames = int.Parse(args[++i], CultureInfo.InvariantCulture);
                        break;
                    case "--input":
                        o.Input = args[++i];
                        break;
                    case "--show":
                        foreach (string f in args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            o.Show.Add(int.Parse(f.Trim(), CultureInfo.InvariantCulture));
                        }
                        break;
                    case "--tree":
                        o.Trees.Add(args[++i]);
                        break;
                    case "--set":
                        o.Sets.Add(args[++i]);
                        break;
                    case "--":
                        o.GameArgs.AddRange(args.Skip(i + 1));
                        i = args.Length;
                        break;
                    default:
                        if (o.Scene != null || a.StartsWith("--", StringComparison.Ordinal))
                        {
                            return null;
                        }
                        o.Scene = a;
                        break;
                }
            }
            return o.Scene == null ? null : o;
        }
    }
}
