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
using UnityEngine.InputSystem;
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

        /// <summary>The cat beside the Courtyard's path, an Interactable with a Pet Cat step on the player's arms.</summary>
        static (Interactable cat, PetCatStep step, CatAudio audio) Cat(bool allowSkip)
        {
            Animator arms = Object.FindAnyObjectByType<FirstPersonArmsWallPullback>().GetComponent<Animator>();
            arms.gameObject.AddComponent<PlayerArmsAnimationEvents>();
            var cam = new GameObject("cam").transform;
            cam.SetParent(arms.transform, false);
            cam.localPosition = new Vector3(0f, 0.3f, -0.2f);
            AnimationClip clip = AnimationClip.Make("Anim_PetCat", 3f);
            clip.AddEvent(0.8f, "CatMeowAudio");
            clip.AddEvent(1.5f, "CatFussedAudioStart");
            clip.AddEvent(2.2f, "CatFussedAudioStop");

            var cat = new GameObject("Cat_2");
            cat.transform.position = new Vector3(1.5f, 0f, 2.2f);
            var purr = new GameObject("Purr").AddComponent<AudioSource>();
            purr.clip = AudioClip.Create("Purr", 44100, 1, 44100, false);
            purr.loop = true;
            var meow = new GameObject("Meow").AddComponent<AudioSource>();
            meow.clip = AudioClip.Create("Meow", 22050, 1, 44100, false);
            purr.transform.SetParent(cat.transform, false);
            meow.transform.SetParent(cat.transform, false);
            var audio = cat.AddComponent<CatAudio>();
            audio.CatPurrGameObject = purr.gameObject;
            audio.CatMeowGameObject = meow.gameObject;
            cat.AddComponent<Animator>().runtimeAnimatorController = Controller("Cat");
            cat.AddComponent<CatAnimationAudio>();
            purr.Play();

            var spot = new GameObject("Start Point").transform;
            spot.position = new Vector3(1.5f, 0f, 1.4f);
            var step = new PetCatStep { StandSpot = spot, Clip = clip, ArmsAnimator = arms, ClipCamera = cam, AlsoPlayOn = new[] { cat.GetComponent<Animator>() }, AllowSkip = allowSkip };
            return (Manual("Pet the cat", step), step, audio);
        }

        [Fact]
        public void E2_PettingTheCatWalksUpPlaysTheClipWithItsSoundsAndHandsBack()
        {
            World.Scene("Courtyard");
            World.Frames(2);
            var (cat, step, audio) = Cat(false);
            var purr = audio.CatPurrGameObject.GetComponent<AudioSource>();
            var meow = audio.CatMeowGameObject.GetComponent<AudioSource>();
            var phases = new List<PetCatPhase>();
            bool mutedWhileMeowing = false;
            float fussedVolume = 0f;
            cat.Play(Mover);
            for (int i = 0; i < 900 && cat.IsPlaying; i++)
            {
                World.Frames(1);
                if (phases.Count == 0 || phases[^1] != step.Phase)
                {
                    phases.Add(step.Phase);
                }
                mutedWhileMeowing |= meow.isPlaying && purr.volume == 0f;
                fussedVolume = Mathf.Max(fussedVolume, purr.volume);
            }
            Assert.False(cat.IsPlaying);
            Assert.Equal(new[] { PetCatPhase.Walking, PetCatPhase.Settling, PetCatPhase.Petting, PetCatPhase.HandingBack, PetCatPhase.Idle }, phases);
            Assert.True(step.Walked);
            Assert.True(mutedWhileMeowing, "the purr pauses while the cat meows");
            Assert.Equal(1f, fussedVolume, 2);
            Assert.Equal(0.5f, purr.volume, 2);
            Vector3 feet = Mover.GetState().Position;
            Assert.True(new Vector2(feet.x - 1.5f, feet.z - 1.4f).magnitude < 0.3f, "the player ends at the stand spot");
            Assert.False(Scenes.PlayerObject.GetComponent<Character>().IsLocked);
        }

        [Fact]
        public void PetCatSkipWorksOnlyAfterSkipAfterAndShortensThePetting()
        {
            World.Scene("Courtyard");
            World.Frames(2);
            var (cat, step, _) = Cat(true);
            cat.Play(Mover);
            int petting = 0;
            for (int i = 0; i < 900 && cat.IsPlaying; i++)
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
            World.Fresh();
            BoidsSwarm swarm = null;
            Transform target = null;
            var birds = new Transform[4];
            World.Build(() =>
            {
                target = new GameObject("Target").transform;
                for (int i = 0; i < birds.Length; i++)
                {
                    birds[i] = new GameObject("Bird " + i).transform;
                    birds[i].position = new Vector3(i * 1.5f, 0.5f, 0f);
                    RuntimeAnimatorController controller = Controller("Bird", "Flying", "Flapping", "AboutToLand");
                    AnimationClip idle = AnimationClip.Make("Bird_Idle", 1f, looping: true);
                    idle.AddEvent(0.5f, "BirdFlapAudio");
                    controller.AddState("Idle Loop", idle);
                    birds[i].gameObject.AddComponent<Animator>().runtimeAnimatorController = controller;
                    birds[i].gameObject.AddComponent<AudioSource>().clip = AudioClip.Create("Flap", 4410, 1, 44100, false);
                    birds[i].gameObject.AddComponent<BirdAnimationAudio>();
                    new GameObject("Feathers").AddComponent<ParticleSystem>().transform.SetParent(birds[i], false);
                }
                swarm = new GameObject("Swarm").AddComponent<BoidsSwarm>();
                swarm.agents = birds;
                swarm.target = target;
                var sequencer = swarm.gameObject.AddComponent<BoidsSwarmSequencer>();
                sequencer.swarm = swarm;
                sequencer.wakeSequence.Add(new BoidsSwarmSequencer.SequenceEvent
                {
                    stateChange = BoidsSwarmSequencer.StateChange.Wake,
                    randomTargetArea = new Bounds(new Vector3(0f, 6f, 6f), Vector3.one),
                });
                sequencer.restSequence.Add(new BoidsSwarmSequencer.SequenceEvent { stateChange = BoidsSwarmSequencer.StateChange.Rest });
            });
            Vector3[] perches = birds.Select(b => b.position).ToArray();
            Animator bird = birds[0].GetComponent<Animator>();
            var script = new InputScript("9-11 <Keyboard>/leftShift; 10 <Keyboard>/b; 400-402 <Keyboard>/rightShift; 401 <Keyboard>/b");
            World.Frames(11, script);
            Assert.Equal(BoidsSwarm.SwarmState.Following, swarm.State);
            Assert.True(birds[0].GetComponentInChildren<ParticleSystem>().isPlaying, "feathers fly at take-off");
            Assert.True(bird.ReadBool("Flying") && bird.ReadBool("Flapping"));
            World.Frames(299, script);
            Assert.All(birds, b => Assert.InRange((b.position - target.position).magnitude, 0.5f, 6f));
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

        /// <summary>A path object at x = 2 with one emitter and one follower, both starting at its origin.</summary>
        static (VfxFollowPath path, ParticleSystem sparks, Transform wisp) Path(params Vector3[] destinations)
        {
            VfxFollowPath path = null;
            ParticleSystem sparks = null;
            Transform wisp = null;
            World.Build(() =>
            {
                path = new GameObject("Path").AddComponent<VfxFollowPath>();
                path.transform.position = new Vector3(2f, 0f, 0f);
                sparks = new GameObject("Sparks").AddComponent<ParticleSystem>();
                sparks.transform.position = path.transform.position;
                ParticleSystem.MainModule main = sparks.main;
                main.startLifetime = 2f;
                main.startSpeed = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                ParticleSystem.ShapeModule shape = sparks.shape;
                shape.radius = 0f;
                path.Emitters.Add(new VfxFollowPath.PathEmitter { System = sparks, NoiseMultiplier = 0f });
                path.Destinations.AddRange(destinations);
                wisp = new GameObject("Wisp").transform;
                wisp.position = path.transform.position;
                path.Followers.Add(new VfxFollowPath.PathFollower { Target = wisp, Duration = 1f });
            });
            return (path, sparks, wisp);
        }

        [Fact]
        public void E4_ParticlesAndAFollowerTravelTheBakedPathInThePathsSpace()
        {
            World.Fresh();
            var (path, sparks, wisp) = Path();
            World.Frames(90);
            Assert.True(sparks.particleCount > 10);
            for (int i = 0; i < sparks.particleCount; i++)
            {
                float t = sparks.m_Ages[i] / sparks.m_Lifetimes[i];
                Assert.True((sparks.m_Positions[i] - new Vector3(2f, 2f * t, 4f * t)).magnitude < 0.05f, "particle " + i + " at life " + t);
            }

            path.StartFollowers();
            World.Frames(30);
            Assert.InRange(wisp.position.z, 0.5f, 3.5f);
            World.Frames(40);
            Assert.True(wisp.position == new Vector3(2f, 2f, 4f));
            path.StartFollowers();
            Assert.True(wisp.position == new Vector3(2f, 0f, 0f), "a replay starts again from the first start");
        }

        [Fact]
        public void EachParticleAndFollowerEndsAtOneOfTheDestinations()
        {
            World.Fresh();
            var (path, sparks, wisp) = Path(new Vector3(3f, 0f, 4f), new Vector3(-3f, 0f, 4f));
            var ends = new[] { new Vector3(5f, 0f, 4f), new Vector3(-1f, 0f, 4f) };
            var reached = new HashSet<int>();
            path.StartFollowers();
            for (int frame = 0; frame < 240; frame++)
            {
                World.Frames(1);
                for (int i = 0; i < sparks.particleCount; i++)
                {
                    if (sparks.m_Lifetimes[i] - sparks.m_Ages[i] < 1f / 60f)
                    {
                        int end = System.Array.FindIndex(ends, e => (sparks.m_Positions[i] - e).magnitude < 0.05f);
                        Assert.True(end >= 0, "a particle ends at " + sparks.m_Positions[i]);
                        reached.Add(end);
                    }
                }
            }
            Assert.Equal(2, reached.Count);
            Assert.Contains(wisp.position, ends);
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
        public void E6_AStepTriggersAnotherInteractableWhoseStepsToggleTextAndSpriteBack()
        {
            World.Fresh();
            TextMeshProUGUI label = null;
            Image icon = null;
            MeshRenderer lamp = null;
            Canvas touch = null;
            Sprite closed = null, open = null;
            Interactable button = null;
            World.Build(() =>
            {
                new GameObject("Frame Rate").AddComponent<SetTargetFPSTo60>();
                var canvas = new GameObject("Canvas").AddComponent<Canvas>();
                label = new GameObject("Label").AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(canvas.transform, false);
                label.text = "Closed";
                icon = new GameObject("Icon").AddComponent<Image>();
                icon.transform.SetParent(canvas.transform, false);
                closed = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero);
                open = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero);
                icon.sprite = closed;
                touch = new GameObject("Touch Controls").AddComponent<TouchControlsVisibility>().GetComponent<Canvas>();
                Interactable sign = Manual("Sign",
                    new ChangeText { Target = label, Text = "Open", Toggle = true },
                    new ChangeSpriteImage { Target = icon, Sprite = open, Toggle = true });
                lamp = new GameObject("Lamp").AddComponent<MeshRenderer>();
                lamp.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                var glow = new MaterialPropertyFloatLerp { Target = lamp };
                Scenes.Set(glow, "m_PropertyName", "_Glow");
                Scenes.Set(glow, "m_Duration", 0.5f);
                button = Manual("Button", new TriggerInteractableStep { Target = sign.gameObject, DelayAfterTrigger = 1f }, glow);
            });
            World.Frames(1);
            Assert.Equal(60, Application.targetFrameRate);
            Assert.False(touch.enabled, "no touch controls on a desktop");

            button.Play();
            World.Frames(1);
            Assert.Equal("Open", label.text);
            Assert.Same(open, icon.sprite);
            World.Frames(40);
            Assert.True(button.IsPlaying, "the trigger step waits after the sign played");
            Assert.Equal(1f, lamp.material.GetFloat("_Glow"));
            World.Frames(30);
            Assert.False(button.IsPlaying);

            button.Play();
            World.Frames(1);
            Assert.Equal("Closed", label.text);
            Assert.Same(closed, icon.sprite);
        }

        [Fact]
        public void AnAudioEmitterPlaysInBurstsAndMovesOnTheEllipseBeforeEachBurst()
        {
            World.Fresh();
            AudioSource source = null;
            World.Build(() =>
            {
                var dogs = new GameObject("Dogs");
                var bark = new GameObject("Bark");
                bark.transform.SetParent(dogs.transform, false);
                source = bark.AddComponent<AudioSource>();
                source.playOnAwake = false;
                var emitter = bark.AddComponent<AudioEmitter>();
                emitter.EmitterAudioSource = source;
                emitter.AudioContent = AudioClip.Create("Bark", 4410, 1, 44100, false);
                emitter.TriggerSampleCountMinMax = new Vector2(3f, 3f);
                emitter.MinMaxDelayBetweenSampleTrigger = new Vector2(0.5f, 0.5f);
                emitter.MinMaxDelayBetweenEmitterReset = new Vector2(2f, 2f);
                emitter.MinMaxPitch = new Vector2(0.8f, 1.2f);
                emitter.Volume = 0.5f;
                var place = bark.AddComponent<AudioEmitterAngleDistance>();
                place.MinMaxAngle = new Vector2(0f, 180f);
                place.MinMaxDistance = new Vector2(10f, 10f);
                place.DistanceScaleX = 1f;
                place.DistanceScaleZ = 0.5f;
                place.SetRandomSubsequentAngle = true;
                place.SetRandomSubsequentDistance = true;
                bark.AddComponent<AudioObject>();
            });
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
                Assert.Equal(1f, at.x * at.x / 100f + at.z * at.z / 25f, 3);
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
