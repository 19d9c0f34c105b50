// The Courtyard's lever, off to the player's left: an Interactable with a Trigger Volume zone and an Input Prompt sharing
// one Interact action. Walking into the zone shows "E Pull the lever" (X on a gamepad); pressing it runs its step groups
// with the stock steps (lock, move, look, switch the lamp on for the run, take the key, a Unity Event, wait, release).
// Behind it, at z = -3.5 to -8.5, the shed: a door played by entering its Trigger Volume Group, with the animation steps.
using System.Collections.Generic;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.Playables;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The look of the Courtyard's prompts and the gate board's glyph, whose gamepad glyph is X, the Interact button.</summary>
        static InputPromptStyle s_PromptStyle;

        public static void CourtyardInteraction()
        {
            s_PromptStyle = ScriptableObject.CreateInstance<InputPromptStyle>();
            s_PromptStyle.Gamepad.GlyphText = "X";
            var zone = new GameObject("Lever Zone");
            zone.transform.position = new Vector3(-6f, 0f, 0f);
            var volume = zone.AddComponent<TriggerVolume>();
            var box = zone.GetComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(2f, 2f, 2f);
            box.center = Vector3.up;

            var mark = new GameObject("Lever Mark");
            mark.transform.position = new Vector3(-6f, 0f, 0.5f);
            var lamp = new GameObject("Lamp");
            lamp.transform.position = new Vector3(-8f, 2.5f, 2.5f);
            lamp.AddComponent<Light>();
            lamp.SetActive(false);
            var key = new GameObject("Key");
            key.transform.position = new Vector3(-6.5f, 1f, 1.6f);

            var lever = new GameObject("Lever");
            lever.transform.position = new Vector3(-6f, 1.1f, 1.6f);
            // The prompt comes first, so it hears the shared button before the lever takes the player.
            var prompt = lever.AddComponent<InputPrompt>();
            var interactable = lever.AddComponent<Interactable>();
            var lampOn = Set(Set(new SetActiveStep(), "m_Targets", new Object[] { lamp }), "m_Mode", SetActiveMode.On);
            Set(lampOn, "m_RevertWhenRunEnds", true);
            var hand = PlayerObject.GetComponentInChildren<Camera>().transform;
            var takeKey = Set(Set(new ParentToStep(), "m_Target", key.transform), "m_NewParent", hand);
            Set(takeKey, "m_Placement", ParentToPlacement.SnapToParent);
            Set(takeKey, "m_LocalOffset", new Vector3(0.25f, -0.2f, 0.4f));
            var pulled = new UnityEventStep();
            pulled.OnApplied.AddListener(who => Debug.Log("Lever pulled by " + (who != null ? who.name : "nobody")));
            Set(interactable, "m_PlayOn", InteractablePlayOn.Interact);
            Set(interactable, "m_Zone", volume);
            Set(interactable, "m_Groups", new List<StepGroup>
            {
                new StepGroup(
                    new LockPlayerStep(),
                    Set(new MoveToPoseStep(), "m_Target", mark.transform)),
                new StepGroup(
                    lampOn,
                    takeKey,
                    pulled,
                    Set(new LookAtStep(), "m_Target", lamp.transform),
                    Set(new WaitStep(), "m_Seconds", 1f)),
                new StepGroup(new ReleaseControlStep()),
            });

            Set(prompt, "m_Zone", volume);
            Set(prompt, "m_ShowWhileEnabled", interactable);
            Set(prompt, "m_Label", "Pull the lever");
            // One Interact action (E, the gamepad's X) for the prompt and the lever, so the glyph shown is the button that pulls.
            Set(prompt, "m_Button", interactable.Button);
            Set(prompt, "m_Style", s_PromptStyle);
            CourtyardShed();
        }

        /// <summary>
        /// The shed behind the lever: its zone is a Trigger Volume Group of the yard (priority 0) and the step before the
        /// door (priority 1), which overlap. Entering the group switches the shed door's Interactable on, which plays it: the
        /// door's Open parameter and its one-second timeline, then its two-second opening clip while the view rides the shed
        /// camera with that camera's field of view.
        /// </summary>
        static void CourtyardShed()
        {
            var door = new GameObject("Shed Door");
            door.transform.position = new Vector3(-6f, 0f, -9.5f);
            var controller = new RuntimeAnimatorController("Shed Door");
            controller.AddParameter("Open", AnimatorControllerParameterType.Bool);
            var animator = door.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;
            var timeline = door.AddComponent<PlayableDirector>();
            timeline.PlayOnAwake = false;
            timeline.Duration = 1.0;
            var view = new GameObject("Shed Camera");
            view.transform.SetPositionAndRotation(new Vector3(-4f, 2.2f, -6f), Quaternion.Euler(15f, 210f, 0f));
            var lens = view.AddComponent<Camera>();
            lens.fieldOfView = 40f;
            lens.enabled = false;

            var interactable = door.AddComponent<Interactable>();
            Set(interactable, "m_PlayOn", InteractablePlayOn.Enable);
            var opening = new UnityEventStep();
            opening.OnApplied.AddListener(_ => Debug.Log("Shed door timeline played; the door opens"));
            var clip = new PlayAnimationStep { Animators = new[] { animator }, Clip = AnimationClip.Make("Shed_Door_Open", 2f), PointOfView = view };
            Set(interactable, "m_Groups", new List<StepGroup>
            {
                new StepGroup(new SetAnimatorParameterStep { Animator = animator, Parameter = "Open" }, new PlayTimelineStep()),
                new StepGroup(opening, clip),
            });
            interactable.enabled = false;

            var zone = new GameObject("Shed Zone").AddComponent<TriggerVolumeGroup>();
            zone.AddVolume(ShedVolume("Shed Yard", -5f, 0));
            zone.AddVolume(ShedVolume("Shed Step", -7f, 1));
            zone.ActiveWhileInside = new Object[] { interactable };
            zone.OnEnteredAny.AddListener(c => Debug.Log(c.name + " entered the shed zone"));
            zone.OnExitedAll.AddListener(c => Debug.Log(c.name + " left the shed zone"));
        }

        static TriggerVolume ShedVolume(string name, float z, int priority)
        {
            var box = Box(name, new Vector3(-6f, 1f, z), new Vector3(4f, 2f, 3f));
            box.GetComponent<BoxCollider>().isTrigger = true;
            var volume = box.AddComponent<TriggerVolume>();
            volume.Priority = priority;
            volume.TriggerEnter.AddListener(c => Debug.Log(name + " reports " + c.name));
            return volume;
        }
    }
}
