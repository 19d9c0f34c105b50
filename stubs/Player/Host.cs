// The start program's host duties: a fresh world, the RuntimeInitializeOnLoadMethod hooks in Unity's order, the scene
// built with --set values applied before Awake, and the screen printout (texts, main camera, lights, animator
// parameters, root objects).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Player
{
    public static class Host
    {
        static readonly RuntimeInitializeLoadType[] k_BeforeScene =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad
        };

        static List<string> s_Sets = new List<string>();

        /// <summary>A fresh world with the scene built and its hooks run, ready for the first frame.</summary>
        public static void Start(Options options)
        {
            EngineLoop.ResetWorld();
            s_Sets = options.Sets;
            foreach (string dir in ResourceRoots())
            {
                Resources.AddRoot(dir);
            }
            QualitySettings.ReadNames(Path.Combine(FindProjectRoot() ?? ".", "ProjectSettings", "QualityLevels.txt"));
            InputTesting.EnsureDevices(options.Input.Contains("<Gamepad>"), options.Input.Contains("<Touchscreen>"));
            foreach (RuntimeInitializeLoadType phase in k_BeforeScene)
            {
                RunHooks(phase);
            }
            EngineLoop.SceneBuilder = Build;
            EngineLoop.LoadSceneNow(options.Scene);
            RunHooks(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void Build(string scene)
        {
            Scenes.Build(scene);
            foreach (string set in s_Sets)
            {
                ApplySet(set);
            }
        }

        static IEnumerable<string> ResourceRoots()
        {
            string root = FindProjectRoot();
            if (root == null)
            {
                yield break;
            }
            foreach (string part in Directory.GetDirectories(root, "0*_*").OrderBy(d => d, StringComparer.Ordinal))
            {
                foreach (string dir in Directory.GetDirectories(part, "Resources", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal))
                {
                    yield return dir;
                }
            }
        }

        static string FindProjectRoot()
        {
            for (string dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            {
                if (File.Exists(Path.Combine(dir, "Game.csproj")))
                {
                    return dir;
                }
            }
            return null;
        }

        static void RunHooks(RuntimeInitializeLoadType phase)
        {
            Assembly game = typeof(Unity.BuildingBlocks.Gameplay.Character).Assembly;
            foreach (Type type in game.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr != null && attr.loadType == phase)
                    {
                        try
                        {
                            method.Invoke(null, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                    }
                }
            }
        }

        /// <summary>--set Type.field=value: a serialized field of the scene's component of that type.</summary>
        static void ApplySet(string set)
        {
            int eq = set.IndexOf('=');
            int dot = set.LastIndexOf('.', eq < 0 ? set.Length - 1 : eq);
            if (eq < 0 || dot < 0)
            {
                throw new ArgumentException("--set wants Type.field=value, got '" + set + "'");
            }
            string typeName = set.Substring(0, dot);
            string fieldName = set.Substring(dot + 1, eq - dot - 1);
            string text = set.Substring(eq + 1);
            Component target = EngineLoop.FindComponents<Component>(true).FirstOrDefault(c => c.GetType().Name == typeName || c.GetType().FullName == typeName);
            if (target == null)
            {
                throw new ArgumentException("--set: the scene has no component of type " + typeName);
            }
            FieldInfo field = null;
            for (Type t = target.GetType(); t != null && field == null; t = t.BaseType)
            {
                field = t.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            }
            if (field == null)
            {
                throw new ArgumentException("--set: " + typeName + " has no field " + fieldName);
            }
            field.SetValue(target, Parse(text, field.FieldType));
        }

        static object Parse(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(bool))
            {
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>The texts the screen shows, the main camera (its field of view too), each active light wherever it hangs,
        /// the parameters of each animator that has any, each active root object (its rotation when turned), and the children
        /// of each root named by --tree (a name that repeats is counted).</summary>
        public static void PrintScreen(int frame, List<string> trees)
        {
            Console.WriteLine("--- screen at frame " + frame + " ---");
            foreach (string text in UiScreen.VisibleTexts())
            {
                Console.WriteLine(text);
            }
            Camera camera = Camera.main;
            if (camera != null)
            {
                Console.WriteLine("camera " + Format(camera.transform.position) + " rotation " + Format(camera.transform.eulerAngles)
                    + " fov " + camera.fieldOfView.ToString("0.0", CultureInfo.InvariantCulture));
            }
            List<string> lights = EngineLoop.FindComponents<Light>(false).Where(l => l.enabled)
                .Select(l => l.name + " " + l.intensity.ToString("0.00", CultureInfo.InvariantCulture)).ToList();
            if (lights.Count > 0)
            {
                Console.WriteLine("lights " + string.Join(", ", lights));
            }
            foreach (Animator animator in EngineLoop.FindComponents<Animator>(false))
            {
                AnimatorControllerParameter[] parameters = animator.parameters;
                if (parameters.Length > 0)
                {
                    Console.WriteLine("animator " + animator.name + " " + string.Join(" ", parameters.Select(p => p.name + "=" + Value(animator, p))));
                }
            }
            foreach (GameObject go in EngineLoop.Objects)
            {
                if (go.transform.parent == null && go.activeInHierarchy)
                {
                    bool turned = go.GetComponent<Light>() != null || go.transform.rotation != Quaternion.identity;
                    Console.WriteLine("object " + go.name + " " + Format(go.transform.position)
                        + (turned ? " rotation " + Format(go.transform.eulerAngles) : ""));
                }
            }
            foreach (string name in trees)
            {
                GameObject root = GameObject.Find(name);
                if (root != null)
                {
                    Console.WriteLine("tree " + name + ": " + string.Join(", ", root.transform.Cast<Transform>().GroupBy(c => c.name)
                        .Select(g => g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key)));
                }
            }
        }

        static string Value(Animator animator, AnimatorControllerParameter parameter)
        {
            switch (parameter.type)
            {
                case AnimatorControllerParameterType.Float:
                    return animator.ReadFloat(parameter.name).ToString("0.00", CultureInfo.InvariantCulture);
                case AnimatorControllerParameterType.Int:
                    return animator.ReadInteger(parameter.name).ToString(CultureInfo.InvariantCulture);
                case AnimatorControllerParameterType.Bool:
                    return animator.ReadBool(parameter.name) ? "true" : "false";
                default:
                    return animator.IsTriggerSet(parameter.name) ? "set" : "unset";
            }
        }

        static string Format(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
    }
}
