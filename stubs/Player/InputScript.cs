// The --input script of the start program: "F <path>" presses on frame F and releases on F+1, "F-G <path>" holds from
// F to G, and "F <path>=<value>" (or "F-G <path>=<value>") sets a value such as (40,0) or 0.5.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    public sealed class InputScript
    {
        readonly List<(int from, int to, string path, string value)> m_Items = new List<(int, int, string, string)>();

        public InputScript(string script)
        {
            foreach (string raw in (script ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string item = raw.Trim();
                int space = item.IndexOf(' ');
                if (space < 0)
                {
                    throw new ArgumentException("input item '" + item + "' wants '<frame> <path>'");
                }
                string frames = item.Substring(0, space);
                string rest = item.Substring(space + 1).Trim();
                int dash = frames.IndexOf('-');
                int from = int.Parse(dash < 0 ? frames : frames.Substring(0, dash), CultureInfo.InvariantCulture);
                int to = dash < 0 ? from : int.Parse(frames.Substring(dash + 1), CultureInfo.InvariantCulture);
                int eq = rest.IndexOf('=');
                string path = eq < 0 ? rest : rest.Substring(0, eq).Trim();
                string value = eq < 0 ? null : rest.Substring(eq + 1).Trim();
                m_Items.Add((from, to, path, value));
            }
        }

        /// <summary>Queues this frame's changes; the Input System applies them at the start of the frame.</summary>
        public void Apply(int frame)
        {
            foreach (var item in m_Items)
            {
                if (item.value == null)
                {
                    if (frame == item.from)
                    {
                        InputTesting.Set(item.path, 1f);
                    }
                    else if (frame == item.to + 1)
                    {
                        InputTesting.Set(item.path, 0f);
                    }
                }
                else if (frame >= item.from && frame <= item.to)
                {
                    SetValue(item.path, item.value);
                }
                else if (frame == item.to + 1 && item.to > item.from && !item.path.EndsWith("/position", StringComparison.Ordinal))
                {
                    SetValue(item.path, item.value.StartsWith("(", StringComparison.Ordinal) ? "(0,0)" : "0");
                }
            }
        }

        static void SetValue(string path, string value)
        {
            if (value.StartsWith("(", StringComparison.Ordinal))
            {
                string[] parts = value.Trim('(', ')').Split(',');
                InputTesting.Set(path, new Vector2(
                    float.Parse(parts[0], CultureInfo.InvariantCulture),
                    float.Parse(parts[1], CultureInfo.InvariantCulture)));
            }
            else
            {
                InputTesting.Set(path, float.Parse(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
