// The Courtyard's scene components of part 006, up the west path at x = -6 past the lever, where no game plays. The
// light_switch station is the switch of the lights (its street lamp, the orrery's LightsControl, and the butterflies
// and fireflies the orrery swaps); the pet_cat station has the cat; the gate_button station glows and plays the Gate,
// which opens and shows its notice board; the spark_path station sends the wisp up its path of sparks. Beside the path
// perch the birds (Shift+B wakes the swarm, and brings it back); the Ambience fades the mix in, sets the time-of-day
// levels, has dogs barking round it and reverb in its arcade; the touch controls stay hidden on a desktop; the player's
// steps sound on the stone floor. No art: clips pose nothing but the ambience's level curves, sprites are blank.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Courtyard.VFX;
using StylizedSky;
using TMPro;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace Player
{
    public static partial class Scenes
    {
        public static void CourtyardComponents()
        {
            CourtyardLights();
            CourtyardCat();
            CourtyardGate();
            CourtyardAmbience();

            // The birds perch by the path; Shift+B wakes them into the sky over it and, again, brings them back.
            var swarm = new GameObject("Swarm").AddComponent<BoidsSwarm>();
            swarm.transform.position = new Vector3(-9f, 0f, 9f);
            swarm.agents = new Transform[3];
            for (int i = 0; i < swarm.agents.Length; i++)
            {
                var bird = new GameObject("Bird " + i);
                bird.transform.SetParent(swarm.transform, false);
                bird.transform.localPosition = new Vector3(0f, 2.6f, i * 0.6f);
                var controller = new RuntimeAnimatorController("Bird");
                foreach (string parameter in new[] { "Flying", "Flapping", "AboutToLand" })
                {
                    controller.AddParameter(parameter, AnimatorControllerParameterType.Bool);
                }
                AnimationClip idle = AnimationClip.Make("Anim_Bird_Idle", 1f, looping: true);
                idle.AddEvent(0.5f, "BirdFlapAudio");
                controller.AddState("Idle Loop", idle);
                bird.AddComponent<Animator>().runtimeAnimatorController = controller;
                Sound(bird, "Wing_Flap", 0.1f);
                bird.AddComponent<BirdAnimationAudio>();
                Particles("Feathers", bird.transform);
                swarm.agents[i] = bird.transform;
            }
            swarm.target = new GameObject("Swarm Target").transform;
            swarm.target.SetParent(swarm.transform, false);
            var sequencer = swarm.gameObject.AddComponent<BoidsSwarmSequencer>();
            sequencer.swarm = swarm;
            sequencer.wakeSequence.Add(new BoidsSwarmSequencer.SequenceEvent
            {
                stateChange = BoidsSwarmSequencer.StateChange.Wake,
                randomTargetArea = new Bounds(new Vector3(-9f, 7f, 13f), new Vector3(4f, 2f, 4f)),
            });
            sequencer.restSequence.Add(new BoidsSwarmSequencer.SequenceEvent { stateChange = BoidsSwarmSequencer.StateChange.Rest });

            // Sparks run from the path's origin up to one of its two ends; the station sends the wisp the same way.
            var path = new GameObject("Spark Path");
            path.transform.position = new Vector3(-9f, 0f, 16f);
            ParticleSystem sparks = path.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = sparks.main;
            main.startLifetime = 2f;
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.ShapeModule shape = sparks.shape;
            shape.radius = 0f;
            var follow = path.AddComponent<VfxFollowPath>();
            follow.Emitters.Add(new VfxFollowPath.PathEmitter { System = sparks });
            follow.Destinations.AddRange(new[] { new Vector3(1.5f, 2f, 4f), new Vector3(-1.5f, 2f, 4f) });
            var wisp = new GameObject("Wisp").transform;
            wisp.SetParent(path.transform, false);
            follow.Followers.Add(new VfxFollowPath.PathFollower { Target = wisp, Duration = 3f });
            var send = new UnityEventStep();
            send.OnApplied.AddListener(_ =>
            {
                follow.StartFollowers();
                Debug.Log("Spark path: " + sparks.particleCount + " sparks on the way, the wisp sets off from " + Format(wisp.position));
            });
            var arrived = new UnityEventStep();
            arrived.OnApplied.AddListener(_ => Debug.Log("Spark path: the wisp is at " + Format(wisp.position)));
            Interactable station = Station("spark_path", new Vector3(-6f, 0f, 16f), "Send the wisp", send, new WaitStep { Seconds = 3.2f });
            station.Groups.Add(new StepGroup(arrived));
            path.transform.SetParent(station.transform, true);
        }

        /// <summary>The light_switch station: the switch that lights the street lamp, the lights' controller that the orrery
        /// also drives, and the day and night effects that the orrery swaps once a turn is done.</summary>
        static void CourtyardLights()
        {
            var lamp = new GameObject("Street Lamp");
            lamp.transform.position = new Vector3(-7.5f, 2.5f, 4f);
            var day = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lamp_Day" };
            lamp.AddComponent<MeshRenderer>().sharedMaterial = day;
            var swap = lamp.AddComponent<DayCycleMaterialSwap>();
            swap.DayMaterial = day;
            swap.NightMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lamp_Night" };
            var bulb = new GameObject("Point Light");
            bulb.transform.SetParent(lamp.transform, false);
            bulb.AddComponent<Light>().type = LightType.Point;
            AudioSource hum = Sound(bulb, "Bulb_Hum", 1f);
            hum.loop = true;
            bulb.SetActive(false);

            var flip = new LightSwitchStep
            {
                SwitchOn = AnimationClip.Make("Anim_Switch_On", 2f),
                SwitchOff = AnimationClip.Make("Anim_Switch_Off", 2f),
            };
            Interactable station = Station("light_switch", new Vector3(-6f, 0f, 4f), "Flip the switch", flip);
            GameObject lights = station.gameObject;
            lamp.transform.SetParent(lights.transform, true);
            var controller = lights.AddComponent<DayCycleLightController>();
            controller.Lights.Add(lamp);
            flip.LightController = controller;
            Set(flip, "m_SwitchMesh", lights.AddComponent<MeshFilter>());
            Set(flip, "m_Animators", new[] { lights.AddComponent<Animator>() });
            Sound(lights, "Switch_Click", 0.1f);
            var switchAudio = lights.AddComponent<LightSwitchAudio>();
            switchAudio.LightSwitchOnOffAudioRandomContainer = lights.GetComponent<AudioSource>().clip;
            switchAudio.LightSwitchVolume = 0.8f;
            switchAudio.LightBulbVolume = 0.3f;
            switchAudio.LightGameObject = bulb;
            flip.OnSwitchOn.AddListener(switchAudio.LightSwitchOn);
            flip.OnSwitchOn.AddListener(() => Debug.Log("Light switch: the lamp is on, its bulb hums at volume " + hum.volume.ToString("0.00", CultureInfo.InvariantCulture)));
            flip.OnSwitchOff.AddListener(switchAudio.LightSwitchOff);
            flip.OnSwitchOff.AddListener(() => Debug.Log("Light switch: the lamp is off, its bulb " + (hum.isPlaying ? "hums" : "is silent")));

            var vfx = lights.AddComponent<DayCycleVFXController>();
            Set(vfx, "m_DaytimeVFX", new List<ParticleSystem> { Particles("Butterflies", lights.transform) });
            Set(vfx, "m_NighttimeVFX", new List<ParticleSystem> { Particles("Fireflies", lights.transform) });
            Interactable orrery = GameObject.Find("half_day").GetComponent<Interactable>();
            orrery.Steps.OfType<AnimateDayCycle>().First().LightsControl = lights.transform;
            var effects = new UnityEventStep();
            effects.OnApplied.AddListener(_ =>
            {
                vfx.ToggleVFX();
                Debug.Log("Day cycle: " + (vfx.IsDayTime ? "butterflies" : "fireflies") + " out, the lamp is " + (bulb.activeSelf ? "on" : "off"));
            });
            orrery.Groups.Add(new StepGroup(effects));
        }

        /// <summary>The cat by the pet_cat station, petted with the arms' clip; its purr and meow follow the clip's events, and
        /// it idles on its default clip.</summary>
        static void CourtyardCat()
        {
            Transform arms = PlayerObject.transform.Find("CameraRig/Main Camera/Arms");
            arms.gameObject.AddComponent<PlayerArmsAnimationEvents>();
            var clipCamera = new GameObject("cam").transform;
            clipCamera.SetParent(arms, false);
            clipCamera.localPosition = new Vector3(0f, 0.3f, -0.2f);
            AnimationClip clip = AnimationClip.Make("Anim_PetCat", 3f);
            clip.AddEvent(0.8f, "CatMeowAudio");
            clip.AddEvent(1.5f, "CatFussedAudioStart");
            clip.AddEvent(2.2f, "CatFussedAudioStop");

            var cat = new GameObject("Cat_2");
            cat.transform.position = new Vector3(-6f, 0f, 9.4f);
            AudioSource purr = Sound(cat, "Cat_Purr", 1f);
            purr.loop = true;
            purr.playOnAwake = true;
            var meow = new GameObject("Meow");
            meow.transform.SetParent(cat.transform, false);
            Sound(meow, "Cat_Meow", 0.5f);
            var catAudio = cat.AddComponent<CatAudio>();
            catAudio.CatPurrGameObject = cat;
            catAudio.CatMeowGameObject = meow;
            var controller = new RuntimeAnimatorController("Cat");
            controller.AddState("Cat_Sit", AnimationClip.Make("Anim_Cat_Sit", 2f, looping: true));
            Animator animator = cat.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;
            cat.AddComponent<CatAnimationAudio>();
            cat.AddComponent<DefaultAnimationStarter>().DefaultClip = AnimationClip.Make("Anim_Cat_Idle", 4f, looping: true);

            var spot = new GameObject("Start Point").transform;
            spot.position = new Vector3(-6f, 0f, 8.6f);
            var pet = new PetCatStep
            {
                StandSpot = spot,
                Clip = clip,
                ArmsAnimator = arms.GetComponent<Animator>(),
                ClipCamera = clipCamera,
                AlsoPlayOn = new[] { animator },
                LogPhases = true,
            };
            Transform station = Station("pet_cat", new Vector3(-6f, 0f, 8f), "Pet the cat", pet).transform;
            cat.transform.SetParent(station, true);
            spot.SetParent(station, true);
        }

        /// <summary>The gate_button station: the button glows and plays the Gate, which shows its notice board (sign, icon and
        /// the device's glyph for the button), turns its sign and icon, and swings open with a creak.</summary>
        static void CourtyardGate()
        {
            var gate = new GameObject("Gate");
            gate.transform.position = new Vector3(-7.5f, 0f, 12f);
            var board = new GameObject("Board");
            board.transform.SetParent(gate.transform, false);
            board.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var sign = new GameObject("Sign").AddComponent<TextMeshProUGUI>();
            sign.transform.SetParent(board.transform, false);
            sign.text = "Closed";
            var icon = new GameObject("Icon").AddComponent<Image>();
            icon.transform.SetParent(board.transform, false);
            icon.sprite = Blank("Sign_Closed");
            var glyph = new GameObject("Glyph");
            glyph.transform.SetParent(board.transform, false);
            var glyphText = glyph.AddComponent<TextMeshProUGUI>();
            Set(Set(glyph.AddComponent<DeviceGlyph>(), "_glyphText", glyphText), "_style", s_PromptStyle);
            board.SetActive(false);

            Sound(gate, "Gate_Creak", 1f);
            gate.AddComponent<DoorAudio>();
            AnimationClip open = AnimationClip.Make("Anim_Gate_Open", 1.5f);
            open.AddEvent(0.2f, "DoorOpenAudioEvent");
            gate.AddComponent<Interactable>().Groups.Add(new StepGroup(
                Set(Set(new SetActiveStep(), "m_Targets", new Object[] { board }), "m_Mode", SetActiveMode.On),
                new ChangeText { Target = sign, Text = "Open", Toggle = true },
                new ChangeSpriteImage { Target = icon, Sprite = Blank("Sign_Open"), Toggle = true },
                new PlayAnimationStep { Clip = open, Animators = new[] { gate.AddComponent<Animator>() } }));

            var glow = new MaterialPropertyFloatLerp();
            Set(Set(glow, "m_PropertyName", "_EmissionIntensity"), "m_Duration", 0.5f);
            var press = new TriggerInteractableStep { Target = gate, DelayAfterTrigger = 0.5f };
            Interactable station = Station("gate_button", new Vector3(-6f, 0f, 12f), "Press the button", press, glow);
            glow.Target = station.gameObject.AddComponent<MeshRenderer>();
            glow.Target.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Button" };
            gate.transform.SetParent(station.transform, true);
        }

        /// <summary>The courtyard's sound in its arcade by the gate: the mix fades in once the ambience streams, the
        /// time-of-day levels follow the sky, dogs bark round about, the arcade adds reverb to the listener inside it, and the
        /// player's steps sound on the stone floor. The touch controls canvas and the frame rate request sit here too.</summary>
        static void CourtyardAmbience()
        {
            var mixer = new AudioMixer("Courtyard");
            foreach (string parameter in new[] { "MasterVolume", "Dusk_Volume", "Day_Volume", "Night_Volume", "QualavoReverbSendLevel" })
            {
                mixer.ExposeParameter(parameter, 0f);
            }
            foreach (string parameter in new[] { "Dogs_LowPassCutoff", "QualavoAmbienceLowPassFilter", "QualavoAmbienceHighPassFilter", "InsideQualavo_DayAmbienceLPF" })
            {
                mixer.ExposeParameter(parameter, 22000f);
            }

            var ambience = Box("Ambience", new Vector3(-6f, 1.5f, 14f), new Vector3(4f, 3f, 8f));
            ambience.GetComponent<BoxCollider>().isTrigger = true;
            ambience.AddComponent<Reverb>().Mixer = mixer;
            ambience.AddComponent<SetTargetFPSTo60>();
            AudioSource stream = Sound(ambience, "Courtyard_Ambience", 10f);
            stream.loop = true;
            stream.playOnAwake = true;
            Set(Set(ambience.AddComponent<MasterVolumeFade>(), "audioMixer", mixer), "streamedAmbience", stream);
            var time = ambience.AddComponent<TimeOfDay>();
            // The levels over the clip's 24 s, one key every six hours from midnight: Night at midnight, Dusk at dawn and
            // dusk, Day at noon.
            AnimationClip levels = AnimationClip.Make("Anim_Ambience_Day", 24f);
            foreach ((string field, float[] keys) in new[] { ("Night", new[] { 1f, 0f, 0f, 0f, 1f }), ("Dusk", new[] { 0f, 1f, 0f, 1f, 0f }), ("Day", new[] { 0f, 0f, 1f, 0f, 0f }) })
            {
                levels.SetCurve(string.Empty, typeof(TimeOfDay), field, new AnimationCurve(keys.Select((v, i) => new Keyframe(i * 6f, v)).ToArray()));
            }
            Set(Set(time, "animationClip", levels), "SkylightController", Object.FindAnyObjectByType<SkyLightController>());
            time.CurrentAudioMixer = mixer;
            time.DayVolumeScaler = 1f;
            time.NightVolumeScaler = 1f;
            time.DawnDuskVolumeScaler = 1f;

            var dogs = new GameObject("Dogs");
            dogs.transform.SetParent(ambience.transform, false);
            var emitter = dogs.AddComponent<AudioEmitter>();
            emitter.EmitterAudioSource = Sound(dogs, "Dog_Bark", 0.1f);
            emitter.AudioContent = emitter.EmitterAudioSource.clip;
            emitter.TriggerSampleCountMinMax = new Vector2(3f, 3f);
            emitter.MinMaxDelayBetweenSampleTrigger = new Vector2(0.5f, 0.5f);
            emitter.MinMaxDelayBetweenEmitterReset = new Vector2(2f, 2f);
            emitter.MinMaxPitch = new Vector2(0.8f, 1.2f);
            emitter.Volume = 0.5f;
            var place = dogs.AddComponent<AudioEmitterAngleDistance>();
            place.MinMaxAngle = new Vector2(0f, 180f);
            place.MinMaxDistance = new Vector2(30f, 30f);
            place.DistanceScaleX = 1f;
            place.DistanceScaleZ = 0.5f;
            place.SetRandomSubsequentAngle = true;
            place.SetRandomSubsequentDistance = true;
            dogs.AddComponent<AudioObject>();

            var touch = new GameObject("Touch Controls");
            touch.transform.SetParent(ambience.transform, false);
            touch.AddComponent<TouchControlsVisibility>();

            var stone = ScriptableObject.CreateInstance<FootstepSurfaceType>();
            stone.name = "Stone";
            stone.Volume = 0.6f;
            stone.StepAudioRandomContainer = AudioClip.Create("Step_Stone", 8820, 1, 44100, false);
            stone.LandAudioRandomContainer = AudioClip.Create("Land_Stone", 8820, 1, 44100, false);
            GameObject.Find("Floor").AddComponent<FootstepSurface>().SurfaceType = stone;
            var feet = new GameObject("Footsteps");
            feet.transform.SetParent(PlayerObject.transform, false);
            feet.AddComponent<AudioSource>().playOnAwake = false;
            feet.AddComponent<AudioSource>().playOnAwake = false;
            feet.AddComponent<FootstepAudio>();
        }

        /// <summary>An AudioSource holding a blank clip of that many seconds, waiting to be played.</summary>
        static AudioSource Sound(GameObject go, string clip, float seconds)
        {
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = AudioClip.Create(clip, (int)(seconds * 44100), 1, 44100, false);
            return source;
        }

        static ParticleSystem Particles(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<ParticleSystem>();
        }

        static Sprite Blank(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero);
            sprite.name = name;
            return sprite;
        }

        static string Format(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
    }
}
