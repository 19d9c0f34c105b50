// The Touch scene: the touch-input library's one short example. An overlay canvas with its raycaster and an event
// system, a touch rig published as an input device by its bridge, a joystick and a button with their views and images,
// and an action asset whose Move and Jump actions read the rig's device through TouchRebinding's mappings.
using System;
using System.Linq;
using Unity.BuildingBlocks.TouchInput;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Player
{
    public static partial class Scenes
    {
        public static void Touch()
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "TouchExample";
            InputActionMap map = asset.AddActionMap("Player");
            map.AddAction("Move", InputActionType.Value, expectedControlType: "Vector2");
            map.AddAction("Jump", InputActionType.Button);

            new GameObject("EventSystem").AddComponent<EventSystem>();
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<GraphicRaycaster>();

            var rig = new GameObject("Touch Rig", typeof(RectTransform));
            rig.transform.SetParent(canvas.transform, false);
            rig.AddComponent<TouchSafeArea>();
            rig.AddComponent<TouchRig>();
            Set(rig.AddComponent<TouchInputBridge>(), "m_Actions", asset);

            TouchControlPart<TouchJoystick, TouchJoystickView>(rig.transform, "Move", new Vector2(0f, 0f), new Vector2(200f, 200f), 200f);
            TouchControlPart<TouchButton, TouchButtonView>(rig.transform, "Jump", new Vector2(1f, 0f), new Vector2(-200f, 200f), 160f);

            Set(new GameObject("Touch Actions Log").AddComponent<TouchActionsLog>(), "m_Actions", asset);
        }

        static void TouchControlPart<TControl, TView>(Transform rig, string actionId, Vector2 anchor, Vector2 position, float size)
            where TControl : TouchControl where TView : TouchControlView
        {
            var go = new GameObject(actionId, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(rig, false);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(size, size);
            go.AddComponent<Image>();
            Set(go.AddComponent<TControl>(), "m_ActionId", actionId);
            go.AddComponent<TView>();
        }
    }

    /// <summary>
    /// The example's host code: loads the saved mapping, or maps Move and Jump onto the rig's controls and saves them;
    /// runs the -touch-rebind Action=id, -touch-unmap Action=id and -touch-reset Action game arguments, saving after
    /// each; then logs each action's value when it changes.
    /// </summary>
    public sealed class TouchActionsLog : MonoBehaviour
    {
        [SerializeField] InputActionAsset m_Actions = null;

        InputAction m_Move;
        InputAction m_Jump;
        Vector2 m_LastMove;
        bool m_LastJump;

        void Start()
        {
            m_Move = m_Actions.FindAction("Player/Move");
            m_Jump = m_Actions.FindAction("Player/Jump");
            TouchRebindResult loaded = TouchRebinding.Load(m_Actions);
            if (loaded.Succeeded)
            {
                Debug.Log("loaded the saved mapping: " + loaded + " Move reads " + string.Join(", ", TouchRebinding.RuntimeMappings(m_Move))
                    + ", Jump reads " + JumpReads());
            }
            else
            {
                Debug.Log("mapped Move: " + TouchRebinding.Map(m_Move, "Move") + " Jump: " + TouchRebinding.Map(m_Jump, "Jump")
                    + " saved: " + TouchRebinding.Save(m_Actions));
            }
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                string[] job = args[i + 1].Split('=');
                InputAction action = m_Actions.FindAction("Player/" + job[0]);
                string id = job.Length > 1 ? job[1] : null;
                TouchRebindResult result = args[i] == "-touch-rebind" ? TouchRebinding.Rebind(action, id)
                    : args[i] == "-touch-unmap" ? TouchRebinding.Unmap(action, id)
                    : args[i] == "-touch-reset" ? TouchRebinding.Reset(action) : null;
                if (result != null)
                {
                    Debug.Log(args[i] + " " + args[i + 1] + ": " + result + " saved: " + (result.Succeeded && TouchRebinding.Save(m_Actions))
                        + ", Jump reads " + JumpReads());
                }
            }
            m_Actions.Enable();
        }

        string JumpReads() => string.Join(", ", m_Jump.bindings.Select(b => b.effectivePath));

        void Update()
        {
            Vector2 move = m_Move.ReadValue<Vector2>();
            bool jump = m_Jump.IsPressed();
            if (move != m_LastMove)
            {
                Debug.Log("Move " + move.ToString("0.00"));
            }
            if (jump != m_LastJump)
            {
                Debug.Log(jump ? "Jump pressed" : "Jump released");
            }
            m_LastMove = move;
            m_LastJump = jump;
        }
    }
}
