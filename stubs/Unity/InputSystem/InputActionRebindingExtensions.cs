// Stand-in for UnityEngine.InputSystem.InputActionRebindingExtensions and InputActionSetupExtensions (Input System
// package): adding, erasing and overriding bindings at runtime, and saving/loading the overrides as Unity's JSON shape
// {"bindings":[{"action":"Map/Action","id":"...","path":"...","interactions":"","processors":""}]}.
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null, string processors = null, string groups = null)
        {
            return AddBinding(action, new InputBinding(path, null, groups, processors, interactions));
        }

        public static BindingSyntax AddBinding(this InputAction action, InputBinding binding)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            binding.action = action.name;
            if (binding.id == Guid.Empty)
            {
                binding.id = Guid.NewGuid();
            }
            InputBinding[] list = action.BindingArray;
            var grown = new InputBinding[list.Length + 1];
            Array.Copy(list, grown, list.Length);
            grown[list.Length] = binding;
            action.m_SingletonActionBindings = grown;
            return new BindingSyntax(action, list.Length);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite, string interactions = null, string processors = null)
        {
            if (string.IsNullOrEmpty(composite))
            {
                throw new ArgumentException("Composite name cannot be null or empty", nameof(composite));
            }
            var binding = new InputBinding(composite, null, null, processors, interactions, composite);
            binding.isComposite = true;
            BindingSyntax added = AddBinding(action, binding);
            return new CompositeSyntax(action, added.m_BindingIndex);
        }

        public static BindingSyntax ChangeBinding(this InputAction action, int index)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            if (index < 0 || index >= action.BindingArray.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return new BindingSyntax(action, index);
        }

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            InputBinding[] list = action.BindingArray;
            if (bindingIndex < 0 || bindingIndex >= list.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            }
            list[bindingIndex].overridePath = path;
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            InputBinding[] list = action.BindingArray;
            if (bindingIndex < 0 || bindingIndex >= list.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            }
            list[bindingIndex].RemoveOverrides();
        }

        internal static void RemoveAllBindingOverrides(this InputAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            InputBinding[] list = action.BindingArray;
            for (int i = 0; i < list.Length; i++)
            {
                list[i].RemoveOverrides();
            }
        }

        public static void RemoveAllBindingOverrides(this InputActionAsset asset)
        {
            if (asset == null)
            {
                throw new ArgumentNullException(nameof(asset));
            }
            foreach (InputActionMap map in asset.MapArray)
            {
                foreach (InputAction action in map.ActionArray)
                {
                    action.RemoveAllBindingOverrides();
                }
            }
        }

        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            if (asset == null)
            {
                throw new ArgumentNullException(nameof(asset));
            }
            var entries = new List<Dictionary<string, string>>();
            foreach (InputActionMap map in asset.MapArray)
            {
                foreach (InputAction action in map.ActionArray)
                {
                    foreach (InputBinding binding in action.BindingArray)
                    {
                        if (!binding.hasOverrides)
                        {
                            continue;
                        }
                        entries.Add(new Dictionary<string, string>
                        {
                            { "action", map.name + "/" + action.name },
                            { "id", binding.id.ToString() },
                            { "path", binding.overridePath ?? string.Empty },
                            { "interactions", binding.overrideInteractions ?? string.Empty },
                            { "processors", binding.overrideProcessors ?? string.Empty },
                        });
                    }
                }
            }
            var options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            return JsonSerializer.Serialize(new Dictionary<string, object> { { "bindings", entries } }, options);
        }

        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
        {
            if (asset == null)
            {
                throw new ArgumentNullException(nameof(asset));
            }
            if (removeExisting)
            {
                asset.RemoveAllBindingOverrides();
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object
                    || !document.RootElement.TryGetProperty("bindings", out JsonElement list)
                    || list.ValueKind != JsonValueKind.Array)
                {
                    return;
                }
                foreach (JsonElement entry in list.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    string id = Text(entry, "id");
                    if (string.IsNullOrEmpty(id) || !Guid.TryParse(id, out Guid guid))
                    {
                        continue;
                    }
                    ApplyOverride(asset, guid, Text(entry, "path"), Text(entry, "interactions"), Text(entry, "processors"));
                }
            }
        }

        static string Text(JsonElement entry, string key)
        {
            return entry.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        static void ApplyOverride(InputActionAsset asset, Guid id, string path, string interactions, string processors)
        {
            foreach (InputActionMap map in asset.MapArray)
            {
                foreach (InputAction action in map.ActionArray)
                {
                    InputBinding[] list = action.BindingArray;
                    for (int i = 0; i < list.Length; i++)
                    {
                        if (list[i].id != id)
                        {
                            continue;
                        }
                        if (!string.IsNullOrEmpty(path))
                        {
                            list[i].overridePath = path;
                        }
                        if (!string.IsNullOrEmpty(interactions))
                        {
                            list[i].overrideInteractions = interactions;
                        }
                        if (!string.IsNullOrEmpty(processors))
                        {
                            list[i].overrideProcessors = processors;
                        }
                        return;
                    }
                }
            }
        }

        public struct BindingSyntax
        {
            internal readonly InputAction m_Action;
            internal readonly int m_BindingIndex;

            internal BindingSyntax(InputAction action, int bindingIndex)
            {
                m_Action = action;
                m_BindingIndex = bindingIndex;
            }

            internal bool valid => m_Action != null && m_BindingIndex >= 0 && m_BindingIndex < m_Action.BindingArray.Length;

            // Removes the binding (a composite goes with its parts).
            public void Erase()
            {
                Check();
                InputBinding[] list = m_Action.BindingArray;
                int end = m_BindingIndex + 1;
                if (list[m_BindingIndex].isComposite)
                {
                    while (end < list.Length && list[end].isPartOfComposite)
                    {
                        end++;
                    }
                }
                var remaining = new List<InputBinding>(list);
                remaining.RemoveRange(m_BindingIndex, end - m_BindingIndex);
                m_Action.m_SingletonActionBindings = remaining.ToArray();
            }

            void Check()
            {
                if (!valid)
                {
                    throw new InvalidOperationException("Accessor is not valid");
                }
            }
        }

        public struct CompositeSyntax
        {
            internal CompositeSyntax(InputAction action, int compositeIndex)
            {
            }
        }
    }

    internal static class InputActionSetupExtensions
    {
        internal static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            if (asset == null)
            {
                throw new ArgumentNullException(nameof(asset));
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Action map name cannot be null or empty", nameof(name));
            }
            if (asset.FindActionMap(name) != null)
            {
                throw new InvalidOperationException("An action map called '" + name + "' already exists in '" + asset.name + "'");
            }
            var map = new InputActionMap(name) { m_Asset = asset };
            var maps = new List<InputActionMap>(asset.MapArray) { map };
            asset.m_ActionMaps = maps.ToArray();
            return map;
        }

        internal static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default(InputActionType), string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlType = null)
        {
            if (map == null)
            {
                throw new ArgumentNullException(nameof(map));
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Action name cannot be null or empty", nameof(name));
            }
            if (map.FindAction(name) != null)
            {
                throw new InvalidOperationException("An action called '" + name + "' already exists in map '" + map.name + "'");
            }
            var action = new InputAction(name, type, null, interactions, processors, expectedControlType) { m_ActionMap = map };
            action.m_Id = Guid.NewGuid().ToString();
            if (!string.IsNullOrEmpty(binding))
            {
                action.AddBinding(binding, groups: groups);
            }
            var actions = new List<InputAction>(map.ActionArray) { action };
            map.m_Actions = actions.ToArray();
            return action;
        }
    }
}
