// The Courtyard's sky, orrery and torch, away from the player's path at x = +6: the directional light named Sun with
// its sky controllers, the orrery Interactable half_day that turns the day, the player's torch in the first-person
// arms, and the equip_torch / reset_torch Interactables that take it up and put it away.
using System.Collections.Generic;
using StylizedSky;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;

namespace Player
{
    public static partial class Scenes
    {
        public static void CourtyardSky()
        {
            var sun = new GameObject("Sun");
            sun.transform.position = new Vector3(6f, 8f, 0f);
            var light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            RenderSettings.sun = light;
            var sky = sun.AddComponent<SkyController>();
            Set(sky, "_skyMaterial", new Material(Shader.Find("StylizedSky/Skybox")) { name = "SkyStylized_001" });
            sun.AddComponent<SkyLightController>();

            Station("half_day", new Vector3(6f, 0f, 0f), "Turn the day",
                new AnimateDayCycle { DayCycleControl = sun.transform });

            // The torch sits in the first-person arms under the camera, unlit until it is equipped.
            Transform eye = PlayerObject.transform.Find("CameraRig/Main Camera");
            var arms = new GameObject("Arms");
            arms.transform.SetParent(eye, false);
            arms.transform.localPosition = new Vector3(0f, -0.3f, 0.2f);
            var armsAnimator = arms.AddComponent<Animator>();
            armsAnimator.runtimeAnimatorController = new RuntimeAnimatorController("Arms");
            arms.AddComponent<FirstPersonArmsWallPullback>();
            var lantern = new RuntimeAnimatorController("Arms_Lantern");
            lantern.AddParameter("Blend", AnimatorControllerParameterType.Float);

            var torch = new GameObject("Torch");
            torch.transform.SetParent(arms.transform, false);
            torch.transform.localPosition = new Vector3(0.2f, 0f, 0.25f);
            var day = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Torch_Day" };
            torch.AddComponent<MeshRenderer>().sharedMaterial = day;
            var swap = torch.AddComponent<DayCycleMaterialSwap>();
            swap.DayMaterial = day;
            swap.NightMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Torch_Night" };
            var spot = new GameObject("Spot Light");
            spot.transform.SetParent(torch.transform, false);
            spot.AddComponent<Light>().type = LightType.Spot;
            var torchLight = torch.AddComponent<ToggleTorchLight>();
            var source = torch.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = AudioClip.Create("Torch_On", 22050, 1, 44100, false);
            torch.AddComponent<TorchAudio>();

            var equip = new Unity.BuildingBlocks.Gameplay.Torch { TargetAnimator = armsAnimator, ReplacementController = lantern };
            var lightOn = new UnityEventStep();
            lightOn.OnApplied.AddListener(_ => torchLight.SetLightState(true));
            Station("equip_torch", new Vector3(6f, 0f, -3f), "Take the torch", equip, lightOn);

            var stow = new Unity.BuildingBlocks.Gameplay.Torch
            {
                TargetAnimator = armsAnimator,
                ReplacementController = armsAnimator.runtimeAnimatorController,
                LinkPitchToBlend = false,
            };
            var lightOff = new UnityEventStep();
            lightOff.OnApplied.AddListener(_ => torchLight.SetLightState(false));
            Station("reset_torch", new Vector3(6f, 0f, -6f), "Put the torch away", stow, lightOff);
        }

        /// <summary>An Interactable played by the button inside its zone, with a press prompt 1.1 m up sharing its Interact
        /// action, running the steps together.</summary>
        static Interactable Station(string name, Vector3 position, string label, params InteractionStep[] steps)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var zoneObject = Box(name + " Zone", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f), go.transform);
            zoneObject.GetComponent<BoxCollider>().isTrigger = true;
            var zone = zoneObject.AddComponent<TriggerVolume>();
            var prompt = go.AddComponent<InputPrompt>();
            var interactable = go.AddComponent<Interactable>();
            Set(interactable, "m_PlayOn", InteractablePlayOn.Interact);
            Set(interactable, "m_Zone", zone);
            Set(interactable, "m_Groups", new List<StepGroup> { new StepGroup(steps) });
            Set(prompt, "m_Zone", zone);
            Set(prompt, "m_ShowWhileEnabled", interactable);
            Set(prompt, "m_Label", label);
            var anchor = new GameObject(name + " Prompt");
            anchor.transform.SetParent(go.transform, false);
            anchor.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            Set(prompt, "m_Anchor", anchor.transform);
            Set(prompt, "m_Button", interactable.Button);
            Set(prompt, "m_Style", s_PromptStyle);
            return interactable;
        }
    }
}
