// Stand-in for UnityEngine.InputSystem.InputSystem (Input System package): the device list, layouts registered from
// builders, the event queue, and Update, which applies queued state events (raising onEvent), then re-evaluates actions.
// Update runs at the start of every frame (EngineLoop.BeforeFrame); EngineLoop.Reset clears devices, layouts, queue, actions.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        internal const float k_DefaultButtonPressPoint = 0.5f;
        const int k_MaxEventsPerUpdate = 100000;

        // How many updates have run; "this frame" means "in update number s_UpdateCount".
        internal static int s_UpdateCount;

        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static readonly Queue<InputEventData> s_Queue = new Queue<InputEventData>();
        static readonly Dictionary<string, LayoutEntry> s_Layouts = new Dictionary<string, LayoutEntry>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string[]> s_PathCache = new Dictionary<string, string[]>(StringComparer.Ordinal);
        internal static readonly List<InputAction> s_EnabledActions = new List<InputAction>();
        static int s_NextDeviceId = 1;
        static bool s_Updating;

        // Base layouts of the built-in device and control layouts, for path matching (<Pointer> matches a Mouse).
        static readonly Dictionary<string, string> s_BuiltInBases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Mouse", "Pointer" },
            { "Touchscreen", "Pointer" },
            { "Key", "Button" },
            { "Button", "Axis" },
            { "Stick", "Vector2" },
            { "Dpad", "Vector2" },
            { "Delta", "Vector2" },
        };

        sealed class LayoutEntry
        {
            internal Func<InputControlLayout> m_Build;
            internal string m_BaseLayout;
        }

        static InputSystem()
        {
            EngineLoop.BeforeFrame += Update;
            EngineLoop.Reset += ResetAll;
        }

        // Touching the class runs its static constructor, which hooks the frame loop.
        internal static void EnsureHooked()
        {
        }

        public static event Action<InputEventPtr, InputDevice> onEvent;

        public static event Action onBeforeUpdate;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        internal static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(s_Devices.ToArray());

        public static void RegisterLayoutBuilder(Func<InputControlLayout> buildMethod, string name, string baseLayout = null)
        {
            if (buildMethod == null)
            {
                throw new ArgumentNullException(nameof(buildMethod));
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Layout name cannot be null or empty", nameof(name));
            }
            s_Layouts[name] = new LayoutEntry { m_Build = buildMethod, m_BaseLayout = baseLayout };
        }

        public static InputDevice AddDevice(string layout, string name = null, string variants = null)
        {
            if (string.IsNullOrEmpty(layout))
            {
                throw new ArgumentException("Layout name cannot be null or empty", nameof(layout));
            }
            InputDevice device;
            if (s_Layouts.TryGetValue(layout, out LayoutEntry entry))
            {
                InputControlLayout built = entry.m_Build();
                if (built == null)
                {
                    throw new InvalidOperationException("Layout builder for '" + layout + "' returned null");
                }
                device = CreateFromLayout(layout, built, entry.m_BaseLayout ?? built.m_BaseLayout);
            }
            else
            {
                Type type = BuiltInDeviceType(layout);
                if (type == null)
                {
                    throw new ArgumentException("Cannot find layout '" + layout + "'", nameof(layout));
                }
                device = CreateBuiltIn(type);
            }
            return Add(device, name);
        }

        internal static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            foreach (KeyValuePair<string, LayoutEntry> pair in s_Layouts)
            {
                InputControlLayout layout = pair.Value.m_Build();
                if (layout != null && layout.m_Type == typeof(TDevice))
                {
                    return (TDevice)Add(CreateFromLayout(pair.Key, layout, pair.Value.m_BaseLayout ?? layout.m_BaseLayout), name);
                }
            }
            return (TDevice)Add(CreateBuiltIn(typeof(TDevice)), name);
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            if (!device.m_Added)
            {
                return;
            }
            s_Devices.Remove(device);
            device.m_Added = false;
            device.CallOnRemoved();
            RaiseDeviceChange(device, InputDeviceChange.Removed);
        }

        internal static InputDevice GetDeviceById(int deviceId)
        {
            foreach (InputDevice device in s_Devices)
            {
                if (device.m_DeviceId == deviceId)
                {
                    return device;
                }
            }
            return null;
        }

        // The event is copied into the queue, so the caller may reuse its buffer at once.
        public static void QueueEvent(InputEventPtr eventPtr)
        {
            if (!eventPtr.valid)
            {
                throw new ArgumentException("Received a null event pointer", nameof(eventPtr));
            }
            EnsureHooked();
            InputEventData copy = eventPtr.m_Data.Clone();
            if (copy.m_Time == 0.0)
            {
                copy.m_Time = InputState.currentTime;
            }
            s_Queue.Enqueue(copy);
        }

        internal static void Update()
        {
            if (s_Updating)
            {
                return;
            }
            s_Updating = true;
            try
            {
                s_UpdateCount++;
                foreach (InputDevice device in s_Devices)
                {
                    Array.Copy(device.m_State, device.m_PreviousState, device.m_State.Length);
                    foreach (InputControl control in device.m_ResettingControls)
                    {
                        if (control is Vector2Control vector)
                        {
                            vector.WriteValueTo(device.m_State, Vector2.zero);
                        }
                        else if (control is AxisControl axis)
                        {
                            axis.WriteValueTo(device.m_State, 0f);
                        }
                    }
                }

                Raise(onBeforeUpdate);

                int processed = 0;
                while (s_Queue.Count > 0 && processed < k_MaxEventsPerUpdate)
                {
                    ProcessEvent(s_Queue.Dequeue());
                    processed++;
                }

                foreach (InputDevice device in s_Devices.ToArray())
                {
                    device.AfterEvents();
                }

                foreach (InputAction action in s_EnabledActions.ToArray())
                {
                    if (action.enabled)
                    {
                        action.Evaluate();
                    }
                }
            }
            finally
            {
                s_Updating = false;
            }
        }

        // Clears every device, layout, queued event and enabled action (EngineLoop.Reset, InputTesting.ResetAll).
        // Listeners on onEvent/onBeforeUpdate/onDeviceChange that belong to scene objects (components) are dropped with
        // the world; static listeners (installed by RuntimeInitializeOnLoadMethod hooks) stay.
        internal static void ResetAll()
        {
            onEvent = WithoutObjectListeners(onEvent);
            onBeforeUpdate = WithoutObjectListeners(onBeforeUpdate);
            onDeviceChange = WithoutObjectListeners(onDeviceChange);
            foreach (InputAction action in s_EnabledActions.ToArray())
            {
                action.ResetSilently();
            }
            s_EnabledActions.Clear();
            foreach (InputDevice device in s_Devices.ToArray())
            {
                device.m_Added = false;
                device.CallOnRemoved();
            }
            s_Devices.Clear();
            s_Queue.Clear();
            s_Layouts.Clear();
            s_PathCache.Clear();
            Keyboard.current = null;
            Mouse.current = null;
            Pointer.current = null;
            Touchscreen.current = null;
            Gamepad.current = null;
            Joystick.current = null;
        }

        static TDelegate WithoutObjectListeners<TDelegate>(TDelegate listeners) where TDelegate : Delegate
        {
            if (listeners == null)
            {
                return null;
            }
            Delegate kept = null;
            foreach (Delegate listener in listeners.GetInvocationList())
            {
                if (!(listener.Target is UnityEngine.Object))
                {
                    kept = Delegate.Combine(kept, listener);
                }
            }
            return (TDelegate)kept;
        }

        static void ProcessEvent(InputEventData data)
        {
            InputDevice device = GetDeviceById(data.m_DeviceId);
            if (device == null || !device.m_Added)
            {
                return;
            }
            var eventPtr = new InputEventPtr(data);
            Action<InputEventPtr, InputDevice> listeners = onEvent;
            if (listeners != null)
            {
                foreach (Delegate listener in listeners.GetInvocationList())
                {
                    try
                    {
                        ((Action<InputEventPtr, InputDevice>)listener)(eventPtr, device);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
            if (data.m_Handled)
            {
                return;
            }
            if (data.m_Type != StateEvent.Type && data.m_Type != DeltaStateEvent.Type)
            {
                return;
            }
            ApplyState(device, data);
        }

        static void ApplyState(InputDevice device, InputEventData data)
        {
            byte[] before = (byte[])device.m_State.Clone();
            int start = Math.Clamp(data.m_StateOffset, 0, device.m_State.Length);
            int length = Math.Min(data.m_State.Length, device.m_State.Length - start);
            if (length > 0)
            {
                Array.Copy(data.m_State, 0, device.m_State, start, length);
            }
            device.m_LastUpdate = s_UpdateCount;
            foreach (ButtonControl button in device.m_Buttons)
            {
                bool was = button.IsValueConsideredPressed(button.ReadValueFrom(before));
                bool now = button.IsValueConsideredPressed(button.ReadValueFrom(device.m_State));
                if (now && !was)
                {
                    button.m_PressedUpdate = s_UpdateCount;
                }
            }
            device.MakeCurrent();
        }

        static InputDevice Add(InputDevice device, string name)
        {
            EnsureHooked();
            string baseName = string.IsNullOrEmpty(name) ? device.m_Layout : name;
            string unique = baseName;
            for (int suffix = 1; NameTaken(unique); suffix++)
            {
                unique = baseName + suffix;
            }
            device.m_Name = unique;
            device.m_DeviceId = s_NextDeviceId++;
            device.m_Added = true;
            s_Devices.Add(device);
            device.CallOnAdded();
            device.MakeCurrent();
            RaiseDeviceChange(device, InputDeviceChange.Added);
            return device;
        }

        static bool NameTaken(string name)
        {
            foreach (InputDevice device in s_Devices)
            {
                if (string.Equals(device.m_Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        static Type BuiltInDeviceType(string layout)
        {
            switch (layout.ToLowerInvariant())
            {
                case "keyboard":
                    return typeof(Keyboard);
                case "mouse":
                    return typeof(Mouse);
                case "pointer":
                    return typeof(Pointer);
                case "touchscreen":
                    return typeof(Touchscreen);
                case "gamepad":
                    return typeof(Gamepad);
                case "joystick":
                    return typeof(Joystick);
                default:
                    return null;
            }
        }

        static InputDevice CreateBuiltIn(Type type)
        {
            var device = (InputDevice)Activator.CreateInstance(type, true);
            Type layoutType = type;
            while (layoutType != typeof(InputDevice) && BuiltInDeviceType(layoutType.Name) == null)
            {
                layoutType = layoutType.BaseType;
            }
            device.m_Layout = layoutType == typeof(InputDevice) ? type.Name : layoutType.Name;
            device.m_LayoutChain = LayoutChain(device.m_Layout, null);
            device.BuildControls();
            device.FinishSetup(0);
            return device;
        }

        static InputDevice CreateFromLayout(string layoutName, InputControlLayout layout, string baseLayout)
        {
            Type type = layout.m_Type ?? typeof(InputDevice);
            if (!typeof(InputDevice).IsAssignableFrom(type))
            {
                throw new InvalidOperationException("Layout '" + layoutName + "' is not a device layout");
            }
            var device = (InputDevice)Activator.CreateInstance(type, true);
            device.m_Layout = layoutName;
            device.m_DisplayName = layout.m_DisplayName;
            device.m_StateFormat = layout.m_StateFormat;
            device.m_LayoutChain = LayoutChain(layoutName, baseLayout);
            if (BuiltInDeviceType(type.Name) != null || (baseLayout != null && BuiltInDeviceType(baseLayout) != null))
            {
                device.BuildControls();
            }
            int nextOffset = 0;
            foreach (InputControlLayout.ControlItem item in layout.m_Controls)
            {
                InputControl control = CreateControl(item.m_Layout);
                if (control == null)
                {
                    Debug.LogWarning("Input System stand-in: no control layout '" + item.m_Layout + "' for control '" + item.m_Name + "' of layout '" + layoutName + "'; left out.");
                    continue;
                }
                int offset = item.m_Offset == uint.MaxValue ? nextOffset : (int)item.m_Offset;
                control.m_DisplayName = item.m_DisplayName;
                if (item.m_Format != default(FourCC))
                {
                    control.m_Format = item.m_Format;
                }
                device.AttachChild(control, item.m_Name, item.m_Layout, offset);
                nextOffset = Math.Max(nextOffset, offset + control.m_StateSize);
            }
            device.FinishSetup(layout.m_StateSizeInBytes);
            return device;
        }

        internal static InputControl CreateControl(string layout)
        {
            switch ((layout ?? "Button").ToLowerInvariant())
            {
                case "button":
                    return new ButtonControl();
                case "key":
                    return new KeyControl();
                case "axis":
                case "analog":
                    return new AxisControl();
                case "stick":
                    return new StickControl();
                case "vector2":
                    return new Vector2Control();
                case "delta":
                    return new DeltaControl();
                case "dpad":
                    return new DpadControl();
                case "touch":
                    return new TouchControl();
                default:
                    return null;
            }
        }

        static string[] LayoutChain(string layout, string baseLayout)
        {
            var chain = new List<string>();
            string current = layout;
            string next = baseLayout;
            while (!string.IsNullOrEmpty(current) && !chain.Contains(current) && chain.Count < 16)
            {
                chain.Add(current);
                if (next == null)
                {
                    if (s_BuiltInBases.TryGetValue(current, out string builtInBase))
                    {
                        next = builtInBase;
                    }
                    else if (s_Layouts.TryGetValue(current, out LayoutEntry entry) && current != layout)
                    {
                        next = entry.m_BaseLayout;
                    }
                }
                current = next;
                next = null;
            }
            return chain.ToArray();
        }

        // Whether a control layout is, or is based on, the given layout ("Key" is a "Button").
        static bool ControlLayoutIs(string layout, string wanted)
        {
            string current = layout;
            for (int i = 0; i < 8 && !string.IsNullOrEmpty(current); i++)
            {
                if (string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                s_BuiltInBases.TryGetValue(current, out current);
            }
            return false;
        }

        // Every control a binding path addresses: "<Layout>/control/child", "*/control", "/DeviceName/control".
        internal static void FindControls(string path, List<InputControl> results)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            if (!s_PathCache.TryGetValue(path, out string[] parts))
            {
                parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                s_PathCache[path] = parts;
            }
            if (parts.Length == 0)
            {
                return;
            }
            foreach (InputDevice device in s_Devices)
            {
                if (DeviceMatches(device, parts[0]))
                {
                    MatchChildren(device, parts, 1, results);
                }
            }
        }

        internal static List<InputControl> FindControls(string path)
        {
            var results = new List<InputControl>();
            FindControls(path, results);
            return results;
        }

        static bool DeviceMatches(InputDevice device, string part)
        {
            if (part == "*")
            {
                return true;
            }
            if (part.IndexOf('{') >= 0)
            {
                // Usages ({Submit}, <XRController>{LeftHand}) are not kept by the stand-in's devices.
                return false;
            }
            if (part.Length > 2 && part[0] == '<' && part[part.Length - 1] == '>')
            {
                string layout = part.Substring(1, part.Length - 2);
                foreach (string name in device.m_LayoutChain)
                {
                    if (string.Equals(name, layout, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            return string.Equals(device.m_Name, part, StringComparison.OrdinalIgnoreCase);
        }

        static void MatchChildren(InputControl control, string[] parts, int index, List<InputControl> results)
        {
            if (index == parts.Length)
            {
                if (!results.Contains(control))
                {
                    results.Add(control);
                }
                return;
            }
            string part = parts[index];
            foreach (InputControl child in control.m_Children)
            {
                if (ChildMatches(child, part))
                {
                    MatchChildren(child, parts, index + 1, results);
                }
            }
        }

        static bool ChildMatches(InputControl child, string part)
        {
            if (part == "*")
            {
                return true;
            }
            if (part.Length > 2 && part[0] == '<' && part[part.Length - 1] == '>')
            {
                return ControlLayoutIs(child.m_Layout, part.Substring(1, part.Length - 2));
            }
            if (part.StartsWith("#(", StringComparison.Ordinal) && part.EndsWith(")", StringComparison.Ordinal))
            {
                return string.Equals(child.displayName, part.Substring(2, part.Length - 3), StringComparison.OrdinalIgnoreCase);
            }
            if (part.IndexOf('{') >= 0)
            {
                return false;
            }
            return string.Equals(child.m_Name, part, StringComparison.OrdinalIgnoreCase);
        }

        static void RaiseDeviceChange(InputDevice device, InputDeviceChange change)
        {
            Action<InputDevice, InputDeviceChange> listeners = onDeviceChange;
            if (listeners == null)
            {
                return;
            }
            foreach (Delegate listener in listeners.GetInvocationList())
            {
                try
                {
                    ((Action<InputDevice, InputDeviceChange>)listener)(device, change);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        static void Raise(Action listeners)
        {
            if (listeners == null)
            {
                return;
            }
            foreach (Delegate listener in listeners.GetInvocationList())
            {
                try
                {
                    ((Action)listener)();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }
}
