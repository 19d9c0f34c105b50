// The Courtyard's lever, off to the player's left: an Interactable with a Trigger Volume zone and an Input Prompt. Walking
// into the zone shows "E Pull the lever"; pressing E runs its step groups with the stock steps (lock, move, look, switch
// the lamp on for the run, take the key, a Unity Event, wait, release).
using System.Collections.Generic;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;

namespace Player
{
    public static partial class Scenes
    {
        public static void CourtyardInteraction()
        {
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
            var interactable = lever.AddComponent<Interactable>();
            var lampOn = Set(Set(new SetActiveStep(), "m_Targets", new Object[] { lamp }), "m_Mode", SetActiveMode.On);
            Set(lampOn, "m_RevertWhenRunEnds", true);
            var hand = PlayerObject.GetComponentInChildren<Camera>().transform;
            var takeKey = Set(Set(new ParentToStep(), "m_Target", key.transform), "m_NewParent", hand);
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

            var prompt = lever.AddComponent<InputPrompt>();
            Set(prompt, "m_Zone", volume);
            Set(prompt, "m_ShowWhileEnabled", interactable);
            Set(prompt, "m_Label", "Pull the lever");
        }
    }
}
