// Stand-in for the Input System's built-in devices (Keyboard, Pointer, Mouse, Touchscreen, Gamepad, Joystick) and the
// Key enum: fixed control trees over float state, each device the `current` of its kind once added or used.
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space,
        Enter,
        Tab,
        Backquote,
        Quote,
        Semicolon,
        Comma,
        Period,
        Slash,
        Backslash,
        LeftBracket,
        RightBracket,
        Minus,
        Equals,
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        Digit8,
        Digit9,
        Digit0,
        LeftShift,
        RightShift,
        LeftAlt,
        RightAlt,
        LeftCtrl,
        RightCtrl,
        LeftMeta,
        RightMeta,
        ContextMenu,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Backspace,
        PageDown,
        PageUp,
        Home,
        End,
        Insert,
        Delete,
        CapsLock,
        NumLock,
        PrintScreen,
        ScrollLock,
        Pause,
        NumpadEnter,
        NumpadDivide,
        NumpadMultiply,
        NumpadPlus,
        NumpadMinus,
        NumpadPeriod,
        NumpadEquals,
        Numpad0,
        Numpad1,
        Numpad2,
        Numpad3,
        Numpad4,
        Numpad5,
        Numpad6,
        Numpad7,
        Numpad8,
        Numpad9,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
        OEM1,
        OEM2,
        OEM3,
        OEM4,
        OEM5
    }

    public class Keyboard : InputDevice
    {
        internal const int KeyCount = (int)Key.OEM5;

        KeyControl[] m_Keys = Array.Empty<KeyControl>();

        public static Keyboard current { get; internal set; }

        public KeyControl this[Key key]
        {
            get
            {
                int index = (int)key - 1;
                if (index < 0 || index >= m_Keys.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(key));
                }
                return m_Keys[index];
            }
        }

        public ButtonControl shiftKey { get; private set; }

        internal ButtonControl ctrlKey { get; private set; }

        internal ButtonControl altKey { get; private set; }

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl iKey => this[Key.I];
        public KeyControl lKey => this[Key.L];
        public KeyControl pKey => this[Key.P];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];

        // The control name Unity gives a key: "a", "space", "leftShift", "1" for Digit1, "numpad0", "f1", "oem1".
        internal static string ControlNameOf(Key key)
        {
            string text = key.ToString();
            if (text.StartsWith("Digit", StringComparison.Ordinal))
            {
                return text.Substring(5);
            }
            if (text.StartsWith("OEM", StringComparison.Ordinal))
            {
                return "oem" + text.Substring(3);
            }
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        internal override void BuildControls()
        {
            m_Keys = new KeyControl[KeyCount];
            for (int i = 0; i < KeyCount; i++)
            {
                var key = (Key)(i + 1);
                var control = new KeyControl();
                control.keyCode = key;
                control.m_DisplayName = key.ToString().StartsWith("Digit", StringComparison.Ordinal) ? key.ToString().Substring(5) : key.ToString();
                AttachChild(control, ControlNameOf(key), "Key", i * 4);
                m_Keys[i] = control;
            }
            shiftKey = AddEither("shift", Key.LeftShift, Key.RightShift);
            ctrlKey = AddEither("ctrl", Key.LeftCtrl, Key.RightCtrl);
            altKey = AddEither("alt", Key.LeftAlt, Key.RightAlt);
        }

        ButtonControl AddEither(string controlName, Key first, Key second)
        {
            var control = new EitherButtonControl();
            control.m_First = this[first];
            control.m_Second = this[second];
            AttachChild(control, controlName, "Button", control.m_First.m_StateOffset);
            return control;
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        protected override void OnRemoved()
        {
            base.OnRemoved();
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; internal set; }

        public Vector2Control position { get; internal set; }

        public DeltaControl delta { get; internal set; }

        public ButtonControl press { get; internal set; }

        internal override void BuildControls()
        {
            position = AddChild<Vector2Control>("position", "Vector2", 0);
            delta = AddChild<DeltaControl>("delta", "Delta", 8);
            press = AddChild<ButtonControl>("press", "Button", 16);
            MarkNoisy(position);
            MarkNoisy(delta);
        }

        internal static void MarkNoisy(InputControl control)
        {
            control.m_Noisy = true;
            foreach (InputControl child in control.m_Children)
            {
                MarkNoisy(child);
            }
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        protected override void OnRemoved()
        {
            base.OnRemoved();
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; internal set; }

        public DeltaControl scroll { get; private set; }

        public ButtonControl leftButton { get; private set; }

        internal ButtonControl rightButton { get; private set; }

        internal ButtonControl middleButton { get; private set; }

        internal ButtonControl forwardButton { get; private set; }

        internal ButtonControl backButton { get; private set; }

        internal override void BuildControls()
        {
            position = AddChild<Vector2Control>("position", "Vector2", 0);
            delta = AddChild<DeltaControl>("delta", "Delta", 8);
            scroll = AddChild<DeltaControl>("scroll", "Delta", 16);
            leftButton = AddChild<ButtonControl>("leftButton", "Button", 24);
            rightButton = AddChild<ButtonControl>("rightButton", "Button", 28);
            middleButton = AddChild<ButtonControl>("middleButton", "Button", 32);
            forwardButton = AddChild<ButtonControl>("forwardButton", "Button", 36);
            backButton = AddChild<ButtonControl>("backButton", "Button", 40);
            // The pointer's press is the left button's state.
            press = AddChild<ButtonControl>("press", "Button", 24);
            MarkNoisy(position);
            MarkNoisy(delta);
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        protected override void OnRemoved()
        {
            base.OnRemoved();
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class Touchscreen : Pointer
    {
        internal const int k_TouchCount = 10;

        TouchControl[] m_Touches = Array.Empty<TouchControl>();

        public static new Touchscreen current { get; internal set; }

        internal TouchControl primaryTouch { get; private set; }

        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(m_Touches);

        internal override void BuildControls()
        {
            // The primary touch shares the first touch's state; the pointer controls read the primary touch.
            primaryTouch = AddChild<TouchControl>("primaryTouch", "Touch", 0);
            m_Touches = new TouchControl[k_TouchCount];
            for (int i = 0; i < k_TouchCount; i++)
            {
                m_Touches[i] = AddChild<TouchControl>("touch" + i, "Touch", i * TouchControl.k_SizeInBytes);
            }
            position = AddChild<Vector2Control>("position", "Vector2", 4);
            delta = AddChild<DeltaControl>("delta", "Delta", 12);
            press = AddChild<ButtonControl>("press", "Button", 0);
            MarkNoisy(position);
            MarkNoisy(delta);
            foreach (TouchControl touch in m_Touches)
            {
                MarkNoisy(touch.position);
                MarkNoisy(touch.delta);
                MarkNoisy(touch.phase);
            }
            MarkNoisy(primaryTouch.position);
            MarkNoisy(primaryTouch.delta);
            MarkNoisy(primaryTouch.phase);
        }

        // Works out each touch's phase (and delta) from how press and position changed in this update.
        internal override void AfterEvents()
        {
            foreach (TouchControl touch in m_Touches)
            {
                bool was = touch.press.IsValueConsideredPressed(touch.press.ReadValueFrom(m_PreviousState));
                bool now = touch.press.IsValueConsideredPressed(touch.press.ReadValueFrom(m_State));
                Vector2 before = touch.position.ReadValueFrom(m_PreviousState);
                Vector2 after = touch.position.ReadValueFrom(m_State);
                TouchPhase phase;
                if (now && !was)
                {
                    phase = TouchPhase.Began;
                }
                else if (now)
                {
                    phase = after != before ? TouchPhase.Moved : TouchPhase.Stationary;
                }
                else if (was)
                {
                    phase = TouchPhase.Ended;
                }
                else
                {
                    phase = TouchPhase.None;
                }
                touch.phase.WriteValueTo(m_State, phase);
                touch.delta.WriteValueTo(m_State, now && was ? after - before : Vector2.zero);
            }
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        protected override void OnRemoved()
        {
            base.OnRemoved();
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }

        public ButtonControl buttonSouth { get; private set; }

        public ButtonControl buttonEast { get; private set; }

        public ButtonControl buttonWest { get; private set; }

        public ButtonControl buttonNorth { get; private set; }

        public ButtonControl leftShoulder { get; private set; }

        public ButtonControl rightShoulder { get; private set; }

        internal ButtonControl leftTrigger { get; private set; }

        internal ButtonControl rightTrigger { get; private set; }

        public ButtonControl startButton { get; private set; }

        internal ButtonControl selectButton { get; private set; }

        internal ButtonControl leftStickButton { get; private set; }

        internal ButtonControl rightStickButton { get; private set; }

        public DpadControl dpad { get; private set; }

        internal StickControl leftStick { get; private set; }

        internal StickControl rightStick { get; private set; }

        internal override void BuildControls()
        {
            buttonSouth = AddChild<ButtonControl>("buttonSouth", "Button", 0);
            buttonEast = AddChild<ButtonControl>("buttonEast", "Button", 4);
            buttonWest = AddChild<ButtonControl>("buttonWest", "Button", 8);
            buttonNorth = AddChild<ButtonControl>("buttonNorth", "Button", 12);
            leftShoulder = AddChild<ButtonControl>("leftShoulder", "Button", 16);
            rightShoulder = AddChild<ButtonControl>("rightShoulder", "Button", 20);
            leftTrigger = AddChild<ButtonControl>("leftTrigger", "Button", 24);
            rightTrigger = AddChild<ButtonControl>("rightTrigger", "Button", 28);
            startButton = AddChild<ButtonControl>("start", "Button", 32);
            selectButton = AddChild<ButtonControl>("select", "Button", 36);
            leftStickButton = AddChild<ButtonControl>("leftStickPress", "Button", 40);
            rightStickButton = AddChild<ButtonControl>("rightStickPress", "Button", 44);
            dpad = AddChild<DpadControl>("dpad", "Dpad", 48);
            leftStick = AddChild<StickControl>("leftStick", "Stick", 64);
            rightStick = AddChild<StickControl>("rightStick", "Stick", 72);
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        protected override void OnRemoved()
        {
            base.OnRemoved();
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class Joystick : InputDevice
    {
        internal static Joystick current { get; set; }

        internal ButtonControl trigger { get; private set; }

        internal StickControl stick { get; private set; }

        internal override void BuildControls()
        {
            trigger = AddChild<ButtonControl>("trigger", "Button", 0);
            stick = AddChild<StickControl>("stick", "Stick", 4);
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        protected override void OnRemoved()
        {
            base.OnRemoved();
            if (current == this)
            {
                current = null;
            }
        }
    }
}
