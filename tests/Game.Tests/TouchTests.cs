// Jobs T1-T3 of the touch-input part (007, 008, 009) through the Touch scene, and the rules they rest on.
using System.Collections.Generic;
using System.IO;
using Player;
using Unity.BuildingBlocks.TouchInput;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class TouchTests
    {
        // The joystick rests at (200,200) with a radius of 100 pixels; the button's centre is at (1720,200).
        const string k_Drag = "10 <Mouse>/position=(200,200); 10-30 <Mouse>/leftButton; 15 <Mouse>/position=(260,200)";
        const string k_Tap = "40 <Mouse>/position=(1720,200); 41 <Mouse>/leftButton";

        static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();

        static InputActionAsset Actions => TouchInputBridge.Active.Actions;

        /// <summary>The Touch scene as a first run builds it: no mapping saved yet, so it maps and saves.</summary>
        static InputScript TouchScene(string input = "")
        {
            World.Fresh();
            string saved = Path.Combine(Application.persistentDataPath, TouchRebinding.FolderName, "TouchExample.json");
            Directory.CreateDirectory(Path.GetDirectoryName(saved));
            File.Delete(saved);
            return World.Scene("Touch", input);
        }

        static T Control<T>(string actionId) where T : Unity.BuildingBlocks.TouchInput.TouchControl
        {
            var go = new GameObject(actionId);
            var control = go.AddComponent<T>();
            control.ActionId = actionId;
            return control;
        }

        static PointerSample Sample(int id, float x, float y, PointerPhase phase, double time = 0) =>
            new PointerSample(id, new Vector2(x, y), phase, time);

        [Fact]
        public void T1_ADragOnTheJoystickAndATapOnTheButtonBecomeAValueAndAPress()
        {
            InputScript script = TouchScene(k_Drag + "; " + k_Tap);
            var joystick = Find<TouchJoystick>();
            var button = Find<TouchButton>();
            int pressed = 0;
            button.Pressed += () => pressed++;
            World.Frames(20, script);
            Assert.True(joystick.IsPressed);
            Assert.Equal(0.6f, joystick.Value.x, 3);
            Assert.Equal(1f, joystick.GetComponent<CanvasGroup>().alpha);
            World.Frames(25, script);
            Assert.Equal(Vector2.zero, joystick.Value);
            Assert.Equal(0.4f, joystick.GetComponent<CanvasGroup>().alpha, 3);
            Assert.Equal(1, pressed);
            Assert.False(button.IsPressed);
        }

        [Fact]
        public void T2_TheRigDeviceFeedsTheMappedActions()
        {
            InputScript script = TouchScene(k_Drag + "; " + k_Tap);
            World.Frames(20, script);
            Assert.Equal(new Vector2(0.6f, 0f), Actions.FindAction("Player/Move").ReadValue<Vector2>());
            Assert.Equal(new Vector2(0.6f, 0f), TouchRigDevice.current.Stick("Move").ReadValue());
            var jump = Actions.FindAction("Player/Jump");
            bool jumped = false;
            for (int i = 0; i < 25; i++)
            {
                World.Frames(1, script);
                jumped |= jump.WasPressedThisFrame();
            }
            Assert.True(jumped);
        }

        [Fact]
        public void ATapBetweenTwoPublishesStillReachesTheDeviceOnce()
        {
            TouchScene();
            World.Frames(2);
            var button = Find<TouchButton>();
            button.Feed(Sample(7, 0, 0, PointerPhase.Began));
            button.Feed(Sample(7, 0, 0, PointerPhase.Ended));
            World.Frames(1);
            Assert.True(TouchRigDevice.current.Button("Jump").isPressed);
            World.Frames(1);
            Assert.False(TouchRigDevice.current.Button("Jump").isPressed);
        }

        [Fact]
        public void RenamingAControlRebuildsTheDeviceUnderTheNewName()
        {
            TouchScene();
            World.Frames(2);
            var bridge = TouchInputBridge.Active;
            Find<TouchButton>().ActionId = "Leap";
            Find<TouchButton>().ActionId = "Hop";
            World.Frames(1);
            Assert.Equal(1, bridge.RebuildCount);
            Assert.NotNull(bridge.Device.Button("Hop"));
            Assert.Null(bridge.Device.Button("Jump"));
            World.Frames(1);
            Assert.Equal(1, bridge.RebuildCount);
        }

        [Fact]
        public void T3_ARebindIsSavedLoadedInTheNextRunAndReset()
        {
            TouchScene();
            World.Frames(1);
            InputAction jump = Actions.FindAction("Player/Jump");
            Assert.Equal(new[] { "<TouchRig>/jump" }, TouchRebinding.RuntimeMappings(jump));
            Assert.True(TouchRebinding.Rebind(jump, "Move").Clean);
            Assert.True(TouchRebinding.Save(Actions));

            World.Scene("Touch");
            World.Frames(1);
            jump = Actions.FindAction("Player/Jump");
            Assert.Equal("<TouchRig>/move", jump.bindings[0].effectivePath);
            TouchRebindResult reset = TouchRebinding.Reset(jump);
            Assert.Equal(1, reset.BindingsChanged);
            Assert.Equal("<TouchRig>/jump", jump.bindings[0].effectivePath);
        }

        [Fact]
        public void DeadZoneSaturationAndLeash()
        {
            Assert.Equal(Vector2.zero, JoystickMath.Normalize(new Vector2(10f, 0f), 100f, 0.15f, 0.9f));
            Assert.Equal(-0.6f, JoystickMath.Normalize(new Vector2(0f, -60f), 100f, 0.15f, 0.9f).y, 4);
            Vector2 past = JoystickMath.Normalize(new Vector2(300f, 400f), 100f, 0.15f, 0.9f);
            Assert.Equal(0.6f, past.x, 4);
            Assert.Equal(0.8f, past.y, 4);
            Assert.Equal(1f, JoystickMath.Normalize(new Vector2(20f, 0f), 100f, 0.15f, 0.1f).x);
            Assert.Equal(Vector2.zero, JoystickMath.Normalize(new Vector2(50f, 0f), 0f, 0.15f, 0.9f));

            Vector2 origin = Vector2.zero;
            Assert.False(JoystickMath.AdvanceLeash(ref origin, new Vector2(90f, 0f), 100f));
            Assert.True(JoystickMath.AdvanceLeash(ref origin, new Vector2(150f, 0f), 100f));
            Assert.Equal(new Vector2(50f, 0f), origin);
        }

        [Fact]
        public void FixedFloatingAndLeashedOriginsAndRelease()
        {
            World.Fresh();
            var results = new List<(Vector2 began, Vector2 moved, Vector2 origin)>();
            foreach (JoystickOriginMode mode in new[] { JoystickOriginMode.Fixed, JoystickOriginMode.Floating, JoystickOriginMode.FloatingWithLeash })
            {
                var stick = Control<TouchJoystick>("Move");
                stick.OriginMode = mode;
                stick.RestScreenPosition = new Vector2(100f, 100f);
                stick.Feed(Sample(1, 180f, 100f, PointerPhase.Began));
                Vector2 began = stick.Value;
                stick.Feed(Sample(1, 330f, 100f, PointerPhase.Moved));
                results.Add((began, stick.Value, stick.OriginScreenPosition));
            }
            Assert.Equal(0.867f, results[0].began.x, 3);
            Assert.Equal(1f, results[0].moved.magnitude, 4);
            Assert.Equal(Vector2.zero, results[1].began);
            Assert.Equal(new Vector2(180f, 100f), results[1].origin);
            Assert.Equal(new Vector2(230f, 100f), results[2].origin);

            var kept = Control<TouchJoystick>("Throttle");
            kept.RecenterOnRelease = false;
            int changed = 0;
            kept.Changed += _ => changed++;
            kept.Feed(Sample(2, 60f, 0f, PointerPhase.Began));
            kept.Feed(Sample(2, 60f, 0f, PointerPhase.Ended));
            Assert.Equal(0.6f, kept.Value.x, 3);
            kept.Cancel();
            Assert.Equal(Vector2.zero, kept.Value);
            Assert.Equal(3, changed);
        }

        [Fact]
        public void HoldTimeOwnershipAndCancel()
        {
            World.Fresh();
            var button = Control<TouchButton>("Jump");
            int released = 0;
            button.Released += () => released++;
            button.Cancel();
            Assert.Equal(0, released);

            Assert.True(button.Feed(Sample(4, 0, 0, PointerPhase.Began, 2.0)));
            Assert.False(button.Feed(Sample(7, 0, 0, PointerPhase.Began, 2.1)));
            Assert.False(button.Feed(Sample(7, 0, 0, PointerPhase.Moved, 2.2)));
            button.Feed(Sample(4, 0, 0, PointerPhase.Moved, 2.75));
            Assert.Equal(0.75f, button.HoldSeconds, 4);
            button.Feed(Sample(4, 0, 0, PointerPhase.Ended, 3.0));
            Assert.Equal(1f, button.HoldSeconds, 4);
            Assert.Equal(1, released);
            Assert.False(button.IsPressed);

            button.Feed(Sample(7, 0, 0, PointerPhase.Began, 4.0));
            button.Feed(Sample(7, 0, 0, PointerPhase.Moved, 4.5));
            button.Cancel();
            Assert.Equal(2, released);
            Assert.Equal(0f, button.HoldSeconds);
            Assert.Equal(Unity.BuildingBlocks.TouchInput.TouchControl.NoPointer, button.OwnerPointerId);
        }

        [Fact]
        public void VisibilityByPlatformAndHints()
        {
            Assert.False(TouchRig.ShouldShow(TouchPlatforms.Android | TouchPlatforms.IOS, TouchShowWhen.Always, TouchPlatforms.WebMobile, true, true));
            Assert.True(TouchRig.ShouldShow(TouchPlatform.All, TouchShowWhen.Always, TouchPlatforms.Desktop, false, false));
            Assert.False(TouchRig.ShouldShow(TouchPlatform.All, TouchShowWhen.TouchscreenPresent, TouchPlatforms.Android, false, true));
            Assert.True(TouchRig.ShouldShow(TouchPlatform.All, TouchShowWhen.LastInputWasTouch, TouchPlatforms.Android, false, true));
            Assert.Equal(TouchPlatforms.WebMobile, TouchPlatform.From(RuntimePlatform.WebGLPlayer, true));
            Assert.Equal(TouchPlatforms.WebDesktop, TouchPlatform.From(RuntimePlatform.WebGLPlayer, false));
            Assert.Equal(TouchPlatforms.Editor, TouchPlatform.From(RuntimePlatform.LinuxEditor, false));
            Assert.Equal(TouchPlatforms.Desktop, TouchPlatform.From(RuntimePlatform.LinuxPlayer, false));
            Assert.Equal(TouchPlatforms.Console, TouchPlatform.From(RuntimePlatform.tvOS, false));

            // A key press makes the last input physical, so a LastInputWasTouch rig hides and lets the drag through.
            InputScript script = TouchScene("3 <Keyboard>/space; " + k_Drag);
            Find<TouchRig>().ShowWhen = TouchShowWhen.LastInputWasTouch;
            World.Frames(20, script);
            Assert.False(TouchInputHints.LastInputWasTouch);
            Assert.False(Find<TouchJoystick>().IsPressed);
            Assert.Equal(0f, Find<TouchJoystickView>().CurrentAlpha);
            Assert.False(Find<TouchJoystick>().GetComponent<CanvasGroup>().blocksRaycasts);

            // Showing only on Android hides the rig on this desktop player.
            script = TouchScene(k_Drag);
            Find<TouchRig>().ShowOn = TouchPlatforms.Android;
            World.Frames(20, script);
            Assert.False(Find<TouchJoystick>().IsPressed);
        }

        [Fact]
        public void LayoutPlanDropsUnnamedAndClashingControls()
        {
            World.Fresh();
            var controls = new List<Unity.BuildingBlocks.TouchInput.TouchControl>
            {
                Control<TouchJoystick>("Move"), Control<TouchButton>(""), null, Control<TouchButton>("--"),
                Control<TouchButton>("move"), Control<TouchButton>("fire-primary"),
            };
            var problems = new List<string>();
            TouchRigLayout.Entry[] entries = TouchRigLayout.Plan(controls, problems);
            Assert.Equal(new[] { "move", "firePrimary" }, System.Array.ConvertAll(entries, e => e.Name));
            Assert.Equal(new[] { 0, 8 }, System.Array.ConvertAll(entries, e => e.ByteOffset));
            Assert.Equal(TouchRigLayout.Kind.Stick, entries[0].Kind);
            Assert.Equal(3, problems.Count);
            Assert.Contains("no ActionId", problems[0]);
            Assert.Contains("both become <TouchRig>/move", problems[2]);
            Assert.Equal("fIREX", TouchRigLayout.ControlName("FIRE-x"));
            Assert.Equal("_fire", TouchRigLayout.ControlName("_fire"));
        }

        [Fact]
        public void BindingsAnActionCanOrCannotAccept()
        {
            Assert.True(TouchRigLayout.Accepts(InputActionType.Value, "Vector2", true));
            Assert.False(TouchRigLayout.Accepts(InputActionType.Button, "Vector2", true));
            Assert.False(TouchRigLayout.Accepts(InputActionType.Value, "Axis", true));
            Assert.True(TouchRigLayout.Accepts(InputActionType.Button, "", false));
            Assert.True(TouchRigLayout.Accepts(InputActionType.Value, "axis", false));
            Assert.False(TouchRigLayout.Accepts(InputActionType.Value, "Vector2", false));

            TouchScene();
            World.Frames(1);
            InputActionMap map = Actions.FindActionMap("Player");
            TouchRebindResult refused = TouchRebinding.Map(map.AddAction("Fire", InputActionType.Button), "Move");
            Assert.False(refused.Succeeded);
            Assert.Contains("is a joystick", refused.Problems[0]);
            TouchRebindResult unchecked_ = TouchRebinding.Map(map.AddAction("Aim", InputActionType.Value, expectedControlType: "Vector2"), "Aim");
            Assert.True(unchecked_.Succeeded);
            Assert.Contains("no control 'aim' yet", unchecked_.Problems[0]);
            Assert.Equal(0, TouchRebinding.Map(Actions.FindAction("Player/Move"), "move").BindingsChanged);
        }

        [Fact]
        public void RebindResultsAndTheirProblems()
        {
            World.Fresh();
            var unbound = new InputAction("Unbound", InputActionType.Button, "<Keyboard>/space");
            Assert.Contains("map it first", TouchRebinding.Rebind(unbound, "Jump").Problems[0]);
            Assert.Contains("is not a control id", TouchRebinding.Rebind(unbound, "!!").Problems[0]);

            var two = new InputAction("Two", InputActionType.Button);
            two.AddBinding("<TouchRig>/jump");
            two.AddBinding("<TouchRig>/fire");
            Assert.Contains("name the control", TouchRebinding.Rebind(two, "Dash").Problems[0]);
            Assert.Contains("no binding to <TouchRig>/kick", TouchRebinding.Rebind(two, "kick", "Dash").Problems[0]);
            Assert.True(TouchRebinding.Rebind(two, "fire", "Dash").Clean);
            Assert.Equal("<TouchRig>/dash", two.bindings[1].effectivePath);
            Assert.True(TouchRebinding.Rebind(two, "dash", "fire").Succeeded);
            Assert.False(two.bindings[1].hasOverrides);
            Assert.Equal(0, TouchRebinding.Reset(two).BindingsChanged);
        }

        [Fact]
        public void ApplyAndLoadReconcileWhatWasSaved()
        {
            World.Fresh();
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "Reconcile";
            InputAction jump = asset.AddActionMap("Player").AddAction("Jump", InputActionType.Button, "<TouchRig>/jump");
            jump.ApplyBindingOverride(0, "<TouchRig>/fire");

            TouchRebindResult refused = TouchRebinding.Apply(asset, "{\"other\":1}");
            Assert.False(refused.Succeeded);
            Assert.Equal("<TouchRig>/fire", jump.bindings[0].effectivePath);
            Assert.False(TouchRebinding.Load(asset, Path.Combine(Path.GetTempPath(), "no-such-touch-file.json")).Succeeded);
            Assert.Equal("<TouchRig>/fire", jump.bindings[0].effectivePath);

            string json = "{\"bindings\":[{\"action\":\"Player/Jump\",\"id\":\"" + jump.bindings[0].id + "\",\"path\":\"<TouchRig>/dash\"},"
                + "{\"action\":\"Player/Gone\",\"id\":\"" + System.Guid.NewGuid() + "\",\"path\":\"<TouchRig>/x\"}]}";
            TouchRebindResult applied = TouchRebinding.Apply(asset, json);
            Assert.True(applied.Succeeded);
            Assert.Equal(1, applied.BindingsChanged);
            Assert.Contains("Player/Gone", applied.Problems[0]);
            Assert.Equal("<TouchRig>/dash", jump.bindings[0].effectivePath);

            Assert.True(TouchRebinding.Apply(asset, "").Succeeded);
            Assert.Equal("<TouchRig>/jump", jump.bindings[0].effectivePath);
        }
    }
}
