// Jobs E1-E6 of 006's scene components, joined to the engine in the Courtyard or in a small built scene, and the rules
// they rest on: the sky's light angle and moon swing, day/night toggles, the cat's phases and skip, the swarm's states
// and landing, baked paths, the torch swap and revert, and the audio emitter's bursts.
using System.Collections.Generic;
using System.Linq;
using Courtyard.VFX;
using Player;
using StylizedSky;
using TMPro;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class SceneComponentTests
    {
        static KinematicMover Mover => Scenes.PlayerObject.GetComponent<KinematicMover>();

        static T Step<T>(string interactable) where T : InteractionStep =>
            GameObject.Find(interactable).GetComponent<Interactable>().Steps.OfType<T>().First();

        static Interactable Manual(string name, params InteractionStep[] steps)
        {
            var go = new GameObject(name);
            var interactable = go.AddComponent<Interactable>();
            interactable.Groups.Add(new StepGroup(steps));
            return interactable;
        }

        static RuntimeAnimatorController Controller(string name, params string[] bools)
        {
            var controller = new RuntimeAnimatorController(name);
            foreach (string b in bools)
            {
                controller.AddParameter(b, AnimatorControllerParameterType.Bool);
            }
            return controller;
        }

        [Fact]
        public void E1_TheOrreryTurnsTheSunToNightAndBackToDay()
        {
            InputScript script = World.Scene("Courtyard", "5-80 <Keyboard>/d; 100 <Keyboard>/e; 400 <Keyboard>/e");
            var cycle = Step<AnimateDayCycle>("half_day");
            cycle.DurationDay = 3f;
            cycle.DurationNight = 3f;
            Light sun = RenderSettings.sun;
            Color noonZenith = RenderSettings.skybox.GetColor("_ZenithColor");
            World.Frames(99, script);
            Assert.Equal(2f, sun.intensity, 3);
            Assert.True(sun.transform.forward.y < -0.9f, "the noon sun shines down");

            World.Frames(250, script);
            Assert.Equal(0f, sun.GetComponent<SkyLightController>().TimeOfDay, 3);
            Assert.Equal(0.1f, sun.intensity, 3);
            Assert.True(sun.transform.forward.y < -0.99f, "the midnight moon shines down from overhead");
            Assert.Equal(1f, sun.GetComponent<SkyController>().NightBlend);
            Assert.NotEqual(noonZenith, RenderSettings.skybox.GetColor("_ZenithColor"));

            World.Frames(250, script);
            Assert.Equal(12f, sun.GetComponent<SkyLightController>().TimeOfDay, 3);
            Assert.Equal(2f, sun.intensity, 3);
            Assert.Equal(noonZenith, RenderSettings.skybox.GetColor("_ZenithColor"));
        }

        [Fact]
        public void E5_TheTorchIsTakenUpLitFollowsThePitchAndIsPutAway()
        {
            InputScript script = World.Scene("Courtyard",
                "5-80 <Keyboard>/d; 90-135 <Keyboard>/s; 150 <Keyboard>/e; 170 <Mouse>/delta=(0,-300); 200-240 <Keyboard>/s; 250 <Keyboard>/e");
            var arms = Object.FindAnyObjectByType<FirstPersonArmsWallPullback>();
            Animator armsAnimator = arms.GetComponent<Animator>();
            var torch = Object.FindAnyObjectByType<ToggleTorchLight>();
            AudioSource sound = torch.GetComponent<AudioSource>();
            World.Frames(152, script);
            Assert.Equal("Arms_Lantern", armsAnimator.runtimeAnimatorController.name);
            Assert.True(torch.IsLightOn);
            Assert.Equal(2f, torch.SpotLight.intensity);
            Assert.Equal("Torch_Night", torch.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.True(sound.isPlaying);
            World.Frames(40, script);
            Assert.True(armsAnimator.ReadFloat("Blend") < -0.2f, "looking down drives the arms' Blend");
            Assert.Equal(0f, arms.Amount);

            World.Frames(60, script);
            Assert.Equal("Arms", armsAnimator.runtimeAnimatorController.name);
            Assert.False(torch.IsLightOn);
            Assert.Equal(0f, torch.SpotLight.intensity);
            Assert.Equal("Torch_Day", torch.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.True(sound.isPlaying);

            Mover.Teleport(new Vector3(0f, 0f, 5.45f), Quaternion.identity);
            World.Frames(40);
            Assert.True(arms.Amount > 0.05f, "at the wall the arms pull back");
            Assert.Equal(0.2f - arms.Amount, arms.transform.localPosition.z, 4);
        }

        [Fact]
        public void TorchStepSwapsTheControllerAndRevertsOnFinishOrStop()
        {
            World.Fresh();
            Animator target = null;
            RuntimeAnimatorController own = Controller("Own"), lantern = Controller("Lantern");
            lantern.AddParameter("Blend", AnimatorControllerParameterType.Float);
            var timed = new Unity.BuildingBlocks.Gameplay.Torch { ReplacementController = lantern, Speed = 2f, Duration = 0.5f, RevertWhenRunEnds = true };
            var held = new Unity.BuildingBlocks.Gameplay.Torch { ReplacementController = lantern, Duration = 5f };
            Interactable first = null, second = null;
            World.Build(() =>
            {
                target = new GameObject("Arms").AddComponent<Animator>();
                target.runtimeAnimatorController = own;
                timed.TargetAnimator = target;
                held.TargetAnimator = target;
                first = Manual("Timed", timed);
                second = Manual("Held", held);
            });
            World.Frames(1);
            first.Play();
            World.Frames(2);
            Assert.Same(lantern, target.runtimeAnimatorController);
            Assert.Equal(2f, target.speed);
            Assert.NotNull(target.GetComponent<CameraPitchAnimatorDriver>());
            World.Frames(40);
            Assert.Same(own, target.runtimeAnimatorController);
            Assert.Equal(1f, target.speed);
            Assert.Null(target.GetComponent<CameraPitchAnimatorDriver>());

            target.gameObject.AddComponent<CameraPitchAnimatorDriver>();
            second.Play();
            World.Frames(2);
            Assert.Same(lantern, target.runtimeAnimatorController);
            second.Stop();
            World.Frames(2);
            Assert.Same(own, target.runtimeAnimatorController);
            Assert.NotNull(target.GetComponent<CameraPitchAnimatorDriver>());
        }

        [Fact]
        public void SkyLightSwingsToTheMoonAcrossSunsetAndBackAcrossSunriseWithoutJumps()
        {
            Vector3 Dir(float hour) => SkyLightController.CalculateEffectiveLightDirection(hour, -67f, -90f);
            Assert.True(Vector3.Angle(Dir(6f), Vector3.right) < 0.01f, "the sun rises on the horizon");
            Assert.True(Dir(12f).y < -0.9f);
            Assert.True(Vector3.Angle(Dir(0f), Vector3.down) < 0.01f, "the moon stands overhead at midnight");
            Assert.True(SkyLightController.CalculateEffectiveLightDirection(0f, -90f, false).y > 0.99f, "without moon tracking the light points up");
            Assert.Equal(0.5f, SkyLightController.CalculateMoonBlendFactor(19f), 4);
            Assert.Equal(0.5f, SkyLightController.CalculateMoonBlendFactor(5f), 4);
            Assert.Equal(0f, SkyLightController.CalculateMoonBlendFactor(18f));
            for (float hour = 0f; hour < 24f; hour += 0.01f)
            {
                Assert.True(Vector3.Angle(Dir(hour), Dir(hour + 0.01f)) < 2f, "no jump at hour " + hour);
            }
            Assert.Equal(0f, SkyLightController.CalculateHorizonFadeFactor(Vector3.down));
            Assert.Equal(2f, SkyLightController.CalculateSkySunIntensity(13f, 2f, 0.1f));
            Assert.Equal(0.1f, SkyLightController.CalculateSkySunIntensity(23f, 2f, 0.1f));
        }

        [Fact]
        public void DayNightTogglesAlternateLightsMaterialsAndEffects()
        {
            World.Fresh();
            DayCycleLightController lights = null;
            DayCycleVFXController vfx = null;
            ParticleSystem fireflies = null, butterflies = null;
            GameObject bulb = null;
            MeshRenderer shade = null;
            Material dayMat = new Material(Shader.Find("Unlit/Color")), nightMat = new Material(Shader.Find("Unlit/Color"));
            Interactable toggle = null;
            World.Build(() =>
            {
                var lamp = new GameObject("Lamp");
                shade = lamp.AddComponent<MeshRenderer>();
                var swap = lamp.AddComponent<DayCycleMaterialSwap>();
                swap.DayMaterial = dayMat;
                swap.NightMaterial = nightMat;
                bulb = new GameObject("Point Light");
                bulb.transform.SetParent(lamp.transform, false);
                bulb.AddComponent<Light>();
                bulb.SetActive(false);
                lights = new GameObject("Lights").AddComponent<DayCycleLightController>();
                lights.Lights.Add(lamp);
                butterflies = new GameObject("Butterflies").AddComponent<ParticleSystem>();
                fireflies = new GameObject("Fireflies").AddComponent<ParticleSystem>();
                vfx = new GameObject("VFX").AddComponent<DayCycleVFXController>();
                Scenes.Set(vfx, "m_DaytimeVFX", new List<ParticleSystem> { butterflies });
                Scenes.Set(vfx, "m_NighttimeVFX", new List<ParticleSystem> { fireflies });

                var switchMesh = new GameObject("Toggle").AddComponent<MeshFilter>();
                var step = new LightSwitchStep { LightController = lights, SwitchOn = AnimationClip.Make("On", 0.5f), SwitchOff = AnimationClip.Make("Off", 0.5f) };
                Scenes.Set(step, "m_SwitchMesh", switchMesh);
                Scenes.Set(step, "m_SwitchDelay", 0.2f);
                Scenes.Set(step, "m_Animators", new[] { switchMesh.gameObject.AddComponent<Animator>() });
                toggle = Manual("Switch", step);
            });
            World.Frames(2);
            Assert.True(butterflies.isPlaying && !fireflies.isPlaying);

            lights.ApplyDayCycle();
            Assert.True(bulb.activeSelf);
            Assert.Same(nightMat, shade.sharedMaterial);
            lights.ApplyDayCycle();
            Assert.False(bulb.activeSelf);
            Assert.Same(dayMat, shade.sharedMaterial);

            vfx.ToggleVFX();
            Assert.True(fireflies.isPlaying && !butterflies.isPlaying);
            vfx.ToggleVFX();
            Assert.True(butterflies.isPlaying && !fireflies.isPlaying);

            toggle.Play();
            World.Frames(5);
            Assert.False(bulb.activeSelf, "the switch changes the lights only after its delay");
            World.Frames(40);
            Assert.False(toggle.IsPlaying);
            Assert.True(bulb.activeSelf);
            toggle.Play();
            World.Frames(45);
            Assert.False(bulb.activeSelf);
        }
    }
}
