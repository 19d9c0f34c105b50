// Jobs E1-E6 of 006's scene components, driven in the Courtyard scene as the Player builds it, and the rules they rest
// on: the light switch's delay and sounds, the cat's skip, the torch swap and revert, the ambience's mixer levels and
// steps, the audio emitter's bursts, and the sky's light angle and moon swing.
using System.Collections.Generic;
using System.Linq;
using Courtyard.VFX;
using Player;
using StylizedSky;
using TMPro;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class SceneComponentTests
    {
        static KinematicMover Mover => Scenes.PlayerObject.GetComponent<KinematicMover>();

        static Interactable Station(string name) => GameObject.Find(name).GetComponent<Interactable>();

        static T Step<T>(string interactable) where T : InteractionStep => Station(interactable).Steps.OfType<T>().First();

        /// <summary>The Courtyard with the player set down on the west side's path (x = -6) at this z, facing up it or turned by yaw.</summary>
        static InputScript West(float z, string input = "", float yaw = 0f)
        {
            InputScript script = World.Scene("Courtyard", input);
            World.Frames(1);
            Mover.Teleport(new Vector3(-6f, 0f, z), Quaternion.Euler(0f, yaw, 0f));
            return script;
        }

        [Fact]
        public void E1_TheOrreryTurnsTheSunTheLampAndTheEffectsToNightAndBackToDay()
        {
            InputScript script = World.Scene("Courtyard", "5-80 <Keyboard>/d; 100 <Keyboard>/e; 400 <Keyboard>/e");
            var cycle = Step<AnimateDayCycle>("half_day");
            cycle.DurationDay = 3f;
            cycle.DurationNight = 3f;
            Light sun = RenderSettings.sun;
            Color noonZenith = RenderSettings.skybox.GetColor("_ZenithColor");
            var lights = Object.FindAnyObjectByType<DayCycleLightController>();
            MeshRenderer lamp = lights.Lights[0].GetComponent<MeshRenderer>();
            GameObject bulb = lamp.GetComponentInChildren<Light>(true).gameObject;
            var vfx = lights.GetComponent<DayCycleVFXController>();
            ParticleSystem fireflies = lights.transform.Find("Fireflies").GetComponent<ParticleSystem>();
            AudioMixer mixer = Object.FindAnyObjectByType<TimeOfDay>().CurrentAudioMixer;
            float Level(string parameter) => mixer.GetFloat(parameter, out float value) ? value : float.NaN;
            World.Frames(99, script);
            Assert.Equal(2f, sun.intensity, 3);
            Assert.True(sun.transform.forward.y < -0.9f, "the noon sun shines down");
            Assert.True(Level("Day_Volume") == 0f && Level("Night_Volume") == -80f, "the noon mix is the day's");
            Assert.False(bulb.activeSelf || !vfx.IsDayTime);

            World.Frames(250, script);
            Assert.Equal(0f, sun.GetComponent<SkyLightController>().TimeOfDay, 3);
            Assert.Equal(0.1f, sun.intensity, 3);
            Assert.True(sun.transform.forward.y < -0.99f, "the midnight moon shines down from overhead");
            Assert.Equal(1f, sun.GetComponent<SkyController>().NightBlend);
            Assert.NotEqual(noonZenith, RenderSettings.skybox.GetColor("_ZenithColor"));
            Assert.True(bulb.activeSelf, "the lamp lights at night");
            Assert.Equal("Lamp_Night", lamp.sharedMaterial.name);
            Assert.True(fireflies.isPlaying && !vfx.IsDayTime);
            Assert.True(Level("Night_Volume") == 0f && Level("Day_Volume") == -80f, "the midnight mix is the night's");

            World.Frames(250, script);
            Assert.Equal(12f, sun.GetComponent<SkyLightController>().TimeOfDay, 3);
            Assert.Equal(2f, sun.intensity, 3);
            Assert.Equal(noonZenith, RenderSettings.skybox.GetColor("_ZenithColor"));
            Assert.False(bulb.activeSelf || !vfx.IsDayTime);
            Assert.Equal("Lamp_Day", lamp.sharedMaterial.name);
        }

        [Fact]
        public void TheLightSwitchFlipsTheLampAfterItsDelayWithTheClickAndTheBulbsHum()
        {
            InputScript script = West(3.5f, "10 <Keyboard>/e; 200 <Keyboard>/e");
            var lights = Object.FindAnyObjectByType<DayCycleLightController>();
            MeshRenderer lamp = lights.Lights[0].GetComponent<MeshRenderer>();
            GameObject bulb = lamp.GetComponentInChildren<Light>(true).gameObject;
            AudioSource hum = bulb.GetComponent<AudioSource>();
            AudioSource click = Object.FindAnyObjectByType<LightSwitchAudio>().GetComponent<AudioSource>();
            World.Frames(15, script);
            Assert.True(Station("light_switch").IsPlaying);
            Assert.False(bulb.activeSelf, "the switch changes the lights only after its delay");
            World.Frames(100, script);
            Assert.True(bulb.activeSelf);
            Assert.Equal("Lamp_Night", lamp.sharedMaterial.name);
            Assert.True(click.PlayCount == 1 && hum.isPlaying);
            Assert.Equal(0.8f, click.volume);
            Assert.Equal(0.3f, hum.volume);

            World.Frames(50, script);
            Assert.False(Station("light_switch").IsPlaying);
            Assert.True(bulb.activeSelf);
            World.Frames(150, script);
            Assert.False(bulb.activeSelf || hum.isPlaying);
            Assert.Equal("Lamp_Day", lamp.sharedMaterial.name);
            Assert.Equal(2, click.PlayCount);
        }

        [Fact]
        public void E2_PettingTheCatWalksUpPlaysTheClipWithItsSoundsAndHandsBack()
        {
            InputScript script = West(7.2f, "10 <Keyboard>/e", 90f);
            var step = Step<PetCatStep>("pet_cat");
            var audio = Object.FindAnyObjectByType<CatAudio>();
            var purr = audio.CatPurrGameObject.GetComponent<AudioSource>();
            var meow = audio.CatMeowGameObject.GetComponent<AudioSource>();
            var phases = new List<PetCatPhase>();
            bool mutedWhileMeowing = false;
            float fussedVolume = 0f;
            World.Frames(10, script);
            for (int i = 0; i < 900 && (i == 0 || Station("pet_cat").IsPlaying); i++)
            {
                World.Frames(1, script);
                if (phases.Count == 0 || phases[^1] != step.Phase)
                {
                    phases.Add(step.Phase);
                }
                mutedWhileMeowing |= meow.isPlaying && purr.volume == 0f;
                fussedVolume = Mathf.Max(fussedVolume, purr.volume);
            }
            Assert.Equal(new[] { PetCatPhase.Walking, PetCatPhase.Petting, PetCatPhase.HandingBack, PetCatPhase.Idle }, phases.Where(p => p != PetCatPhase.Settling));
            Assert.True(step.Walked);
            Assert.True(mutedWhileMeowing, "the purr pauses while the cat meows");
            Assert.Equal(1f, fussedVolume, 2);
            Assert.Equal(0.5f, purr.volume, 2);
            Vector3 feet = Mover.GetState().Position, spot = step.StandSpot.position;
            Assert.True(new Vector2(feet.x - spot.x, feet.z - spot.z).magnitude < 0.3f, "the player ends at the stand spot");
            Assert.False(Scenes.PlayerObject.GetComponent<Character>().IsLocked);
        }

        [Fact]
        public void PetCatSkipWorksOnlyAfterSkipAfterAndShortensThePetting()
        {
            West(7.2f);
            var step = Step<PetCatStep>("pet_cat");
            step.AllowSkip = true;
            Station("pet_cat").Play(Mover);
            int petting = 0;
            for (int i = 0; i < 900 && Station("pet_cat").IsPlaying; i++)
            {
                bool press = step.Phase == PetCatPhase.Petting && (petting == 10 || petting == 70);
                InputTesting.Set("<Keyboard>/e", press ? 1f : 0f);
                World.Frames(1);
                if (step.Phase == PetCatPhase.Petting)
                {
                    petting++;
                }
                if (petting == 30)
                {
                    Assert.False(step.Skipped, "a press before Skip After is ignored");
                }
            }
            Assert.True(step.Skipped);
            Assert.InRange(petting, 75, 125);
        }

        [Fact]
        public void E3_TheSwarmWakesOnTheHotkeyFollowsItsTargetAndLandsBackOnItsPerches()
        {
            InputScript script = World.Scene("Courtyard", "9-11 <Keyboard>/leftShift; 10 <Keyboard>/b; 400-402 <Keyboard>/rightShift; 401 <Keyboard>/b");
            var swarm = Object.FindAnyObjectByType<BoidsSwarm>();
            Transform[] birds = swarm.agents;
            Vector3[] perches = birds.Select(b => b.position).ToArray();
            Animator bird = birds[0].GetComponent<Animator>();
            World.Frames(11, script);
            Assert.Equal(BoidsSwarm.SwarmState.Following, swarm.State);
            Assert.True(birds[0].GetComponentInChildren<ParticleSystem>().isPlaying, "feathers fly at take-off");
            Assert.True(bird.ReadBool("Flying") && bird.ReadBool("Flapping"));
            World.Frames(299, script);
            Assert.All(birds, b => Assert.InRange((b.position - swarm.target.position).magnitude, 0.5f, 6f));
            AudioSource flap = birds[0].GetComponent<AudioSource>();
            Assert.True(flap.pitch != 1f && flap.pitch >= 0.9f && flap.pitch <= 1.1f, "the wing flap plays at a random pitch");

            World.Frames(91, script);
            Assert.Equal(BoidsSwarm.SwarmState.Returning, swarm.State);
            bool aboutToLand = false;
            for (int i = 0; i < 1800 && swarm.State != BoidsSwarm.SwarmState.Resting; i++)
            {
                World.Frames(1, script);
                aboutToLand |= bird.ReadBool("AboutToLand") && !bird.ReadBool("Flapping");
            }
            Assert.Equal(BoidsSwarm.SwarmState.Resting, swarm.State);
            Assert.True(aboutToLand, "the bird stops flapping and readies to land before touch-down");
            Assert.All(Enumerable.Range(0, birds.Length), i => Assert.True((birds[i].position - perches[i]).magnitude < 0.01f));
            Assert.False(bird.ReadBool("Flying") || bird.ReadBool("AboutToLand"));
        }

        [Fact]
        public void E4_SparksRunThePathToItsEndsAndTheWispFollowsWhenSent()
        {
            InputScript script = West(15.5f, "200 <Keyboard>/e");
            var path = Object.FindAnyObjectByType<VfxFollowPath>();
            ParticleSystem sparks = path.Emitters[0].System;
            Transform wisp = path.Followers[0].Target;
            Vector3 start = path.transform.position;
            Vector3[] ends = path.Destinations.Select(d => path.transform.TransformPoint(d)).ToArray();
            var reached = new HashSet<int>();
            for (int frame = 0; frame < 190; frame++)
            {
                World.Frames(1, script);
                for (int i = 0; i < sparks.particleCount; i++)
                {
                    if (sparks.m_Ages[i] < 1f / 60f)
                    {
                        Assert.True((sparks.m_Positions[i] - start).magnitude < 0.1f, "a spark starts at " + sparks.m_Positions[i]);
                    }
                    else if (sparks.m_Lifetimes[i] - sparks.m_Ages[i] < 1f / 60f)
                    {
                        int end = System.Array.FindIndex(ends, e => (sparks.m_Positions[i] - e).magnitude < 0.1f);
                        Assert.True(end >= 0, "a spark ends at " + sparks.m_Positions[i]);
                        reached.Add(end);
                    }
                }
            }
            Assert.Equal(2, reached.Count);
            Assert.Equal(start, wisp.position);

            World.Frames(100, script);
            Assert.True(wisp.position.y > 0.2f, "the wisp is on its way");
            World.Frames(120, script);
            Assert.Contains(ends, e => (e - wisp.position).magnitude < 0.01f);
            path.StartFollowers();
            Assert.True(wisp.position == start, "a replay starts again from the first start");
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
            World.Scene("Courtyard");
            World.Frames(1);
            var equip = Step<Unity.BuildingBlocks.Gameplay.Torch>("equip_torch");
            var stow = Step<Unity.BuildingBlocks.Gameplay.Torch>("reset_torch");
            Animator arms = equip.TargetAnimator;
            RuntimeAnimatorController own = arms.runtimeAnimatorController, lantern = equip.ReplacementController;
            equip.Speed = 2f;
            equip.Duration = 0.5f;
            equip.RevertWhenRunEnds = true;
            Station("equip_torch").Play(Mover);
            World.Frames(2);
            Assert.Same(lantern, arms.runtimeAnimatorController);
            Assert.Equal(2f, arms.speed);
            Assert.NotNull(arms.GetComponent<CameraPitchAnimatorDriver>());
            World.Frames(40);
            Assert.Same(own, arms.runtimeAnimatorController);
            Assert.Equal(1f, arms.speed);
            Assert.Null(arms.GetComponent<CameraPitchAnimatorDriver>());

            equip.Speed = 1f;
            equip.Duration = 0f;
            equip.RevertWhenRunEnds = false;
            Station("equip_torch").Play(Mover);
            World.Frames(2);
            stow.Duration = 5f;
            Station("reset_torch").Play(Mover);
            World.Frames(2);
            Assert.Same(own, arms.runtimeAnimatorController);
            Station("reset_torch").Stop();
            World.Frames(2);
            Assert.Same(lantern, arms.runtimeAnimatorController);
            Assert.NotNull(arms.GetComponent<CameraPitchAnimatorDriver>());
        }

        [Fact]
        public void E6_TheGateButtonGlowsAndPlaysTheGateWithItsBoardSignIconGlyphAndCreak()
        {
            InputScript script = West(11.5f, "10 <Keyboard>/e; 60 <Gamepad>/leftShoulder; 130 <Keyboard>/e");
            TextMeshProUGUI sign = Step<ChangeText>("Gate").Target;
            Image icon = Step<ChangeSpriteImage>("Gate").Target;
            MeshRenderer button = Step<MaterialPropertyFloatLerp>("gate_button").Target;
            TMP_Text glyph = Object.FindAnyObjectByType<DeviceGlyph>(FindObjectsInactive.Include).GetComponent<TMP_Text>();
            AudioSource creak = Object.FindAnyObjectByType<DoorAudio>().GetComponent<AudioSource>();
            World.Frames(8, script);
            Assert.False(sign.isActiveAndEnabled, "the board shows once the button is pressed");
            World.Frames(3, script);
            Assert.True(sign.isActiveAndEnabled);
            Assert.Equal("Open", sign.text);
            Assert.Equal("Sign_Open", icon.sprite.name);
            Assert.Equal("E", glyph.text);
            World.Frames(20, script);
            Assert.True(creak.isPlaying, "the gate's clip sounds its creak");
            Assert.True(Station("gate_button").IsPlaying, "the trigger step waits after the gate played");
            World.Frames(20, script);
            Assert.False(Station("gate_button").IsPlaying);
            Assert.Equal(1f, button.material.GetFloat("_EmissionIntensity"));

            World.Frames(10, script);
            Assert.Equal("X", glyph.text);
            World.Frames(70, script);
            Assert.Equal("Closed", sign.text);
            Assert.Equal("Sign_Closed", icon.sprite.name);
        }

        [Fact]
        public void TheAmbienceFadesInAndTheArcadeReverbStepsCatIdleFrameRateAndTouchCanvasFollow()
        {
            InputScript script = World.Scene("Courtyard", "5-76 <Keyboard>/a");
            AudioMixer mixer = Object.FindAnyObjectByType<TimeOfDay>().CurrentAudioMixer;
            float Level(string parameter) => mixer.GetFloat(parameter, out float value) ? value : float.NaN;
            AudioSource[] feet = Object.FindAnyObjectByType<FootstepAudio>().GetComponents<AudioSource>();
            World.Frames(2, script);
            Assert.True(Level("MasterVolume") < -40f, "the mix starts silent");
            Assert.Equal(-80f, Level("QualavoReverbSendLevel"));
            World.Frames(200, script);
            Assert.Equal(0f, Level("MasterVolume"), 3);
            Assert.True(feet.Sum(s => s.PlayCount) >= 5, "steps sound while walking");
            Assert.Equal("Step_Stone", feet[0].resource.name);
            Assert.Equal(0.48f, feet[0].volume, 3);

            Mover.Teleport(new Vector3(-6f, 0f, 14f), Quaternion.identity);
            World.Frames(2);
            Assert.Equal(20f * Mathf.Log10(1f - Camera.main.transform.position.y / 3f), Level("QualavoReverbSendLevel"), 2);
            Assert.Equal(60, Application.targetFrameRate);
            Assert.False(Object.FindAnyObjectByType<TouchControlsVisibility>().GetComponent<Canvas>().enabled, "no touch controls on a desktop");
            Animator cat = Object.FindAnyObjectByType<CatAudio>().GetComponent<Animator>();
            Assert.Equal("Anim_Cat_Idle", cat.GetCurrentAnimatorClipInfo(0)[0].clip.name);
        }

        [Fact]
        public void AnAudioEmitterPlaysInBurstsAndMovesOnTheEllipseBeforeEachBurst()
        {
            World.Scene("Courtyard");
            AudioSource source = Object.FindAnyObjectByType<AudioEmitter>().EmitterAudioSource;
            var plays = new List<(int frame, Vector3 at, float pitch)>();
            for (int i = 0; i < 600; i++)
            {
                int before = source.PlayCount;
                World.Frames(1);
                if (source.PlayCount > before)
                {
                    plays.Add((Time.frameCount, source.transform.localPosition, source.pitch));
                }
            }
            // A burst of three, 0.5 s apart; the first reset follows the first burst at once, later ones wait 2 s.
            int[] gaps = plays.Zip(plays.Skip(1), (a, b) => b.frame - a.frame).ToArray();
            Assert.Equal(new[] { 30, 30, 2, 30, 30 }, gaps.Take(5));
            Assert.InRange(gaps[5], 118, 122);
            Assert.Equal(new[] { 30, 30 }, gaps.Skip(6).Take(2));
            for (int burst = 0; burst < 3; burst++)
            {
                var (_, at, pitch) = plays[burst * 3];
                Assert.All(plays.Skip(burst * 3).Take(3), p => Assert.True(p.at == at && p.pitch == pitch));
                Assert.Equal(1f, at.x * at.x / 900f + at.z * at.z / 225f, 3);
                Assert.InRange(pitch, 0.8f, 1.2f);
            }
            Assert.NotEqual(plays[0].at, plays[3].at);
            Assert.Equal(0.5f, source.volume);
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

    }
}
