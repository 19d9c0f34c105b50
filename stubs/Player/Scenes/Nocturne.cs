// The Nocturne scene: Courtyard plus one night's objects. The director with the session menu (title, pause and outcome
// cards), the torch, the Hollow (stalker with its NavMeshAgent, aura and light meter; the player's meter), the fountain
// statue, three candles, the exit, the HUD texts and bars, the light-view overlay, the danger volume, the audio, the
// cinematics fade, the camera feel, the sting source, and a sundial prompt whose OnPressed calls SunBurst.
using Game;
using Game.Nocturne;
using TMPro;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Player
{
    public static partial class Scenes
    {
        public static void Nocturne()
        {
            Courtyard();
            Transform player = PlayerObject.transform;
            Camera eye = PlayerObject.GetComponentInChildren<Camera>();

            var canvas = Ui("Canvas", null);
            canvas.gameObject.AddComponent<Canvas>();
            var raycaster = canvas.gameObject.AddComponent<GraphicRaycaster>();
            CanvasGroup hudGroup = Ui("HUD", canvas).gameObject.AddComponent<CanvasGroup>();
            CanvasGroup lightView = Ui("LightView", canvas).gameObject.AddComponent<CanvasGroup>();
            lightView.alpha = 0f;
            CanvasGroup fade = Ui("Fade", canvas).gameObject.AddComponent<CanvasGroup>();
            CanvasGroup title = Ui("TitleCard", canvas).gameObject.AddComponent<CanvasGroup>();
            Label(title.transform, "Title", "NOCTURNE");
            Label(title.transform, "Prompt", "Gather the candles before dark, then get out.  [Enter] begin");
            CanvasGroup pause = Ui("PauseCard", canvas).gameObject.AddComponent<CanvasGroup>();
            Label(pause.transform, "Paused", "PAUSED  ·  [Esc] resume  ·  [R] restart");
            CanvasGroup outcome = Ui("OutcomeCard", canvas).gameObject.AddComponent<CanvasGroup>();

            var menu = new GameObject("SessionMenu").AddComponent<PhotonicSessionMenu>();
            Set(menu, "m_GraphicRaycaster", raycaster);
            Set(menu, "m_TitleCardGroup", title);
            Set(menu, "m_PauseCardGroup", pause);
            Set(menu, "m_VictoryCardGroup", outcome);
            Set(menu, "m_VictoryHeadlineText", Label(outcome.transform, "Headline"));
            Set(menu, "m_VictoryStatsText", Label(outcome.transform, "Stats"));

            var torch = new GameObject("Torch").AddComponent<PhotonicTorchRig>();
            Set(torch, "m_FollowCamera", eye);

            var statue = new GameObject("FountainStatue");
            statue.transform.position = new Vector3(10f, 0f, 10f);
            var hollow = new GameObject("Hollow");
            hollow.transform.position = statue.transform.position;
            var stalker = hollow.AddComponent<NocturneStalker>();
            var aura = new GameObject("Aura");
            aura.transform.SetParent(hollow.transform, false);
            aura.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            var auraLight = aura.AddComponent<Light>();
            auraLight.intensity = 1.5f;
            Set(stalker, "m_Aura", auraLight);
            Set(stalker, "m_Player", player);
            Set(stalker, "m_SelfMeter", Meter(hollow.transform));
            Set(stalker, "m_PlayerMeter", Meter(player));

            var candles = new NocturneCandle[3];
            Vector3[] spots = { new Vector3(0f, 0.3f, 4.5f), new Vector3(-3f, 0.3f, -3f), new Vector3(3f, 0.3f, -3f) };
            for (int i = 0; i < candles.Length; i++)
            {
                candles[i] = new GameObject("Candle" + (i + 1)).AddComponent<NocturneCandle>();
                candles[i].transform.position = spots[i];
                var flame = new GameObject("Flame");
                flame.transform.SetParent(candles[i].transform, false);
                Set(candles[i], "m_Flame", flame.AddComponent<Light>());
            }
            var exit = new GameObject("Exit");
            exit.transform.position = new Vector3(0f, 0f, -10f);

            var volume = new GameObject("DangerVolume").AddComponent<Volume>();
            var audio = new GameObject("NocturneAudio").AddComponent<NocturneAudio>();
            var feel = eye.gameObject.AddComponent<NocturneCameraFeel>();
            Set(feel, "m_Camera", eye);
            var cinematics = new GameObject("NocturneCinematics").AddComponent<NocturneCinematics>();
            Set(cinematics, "m_Fade", fade);
            Set(cinematics, "m_FadeImage", fade.gameObject.AddComponent<Image>());
            Set(cinematics, "m_Feel", feel);
            Set(cinematics, "m_Audio", audio);
            Set(cinematics, "m_DangerVolume", volume);
            Set(cinematics, "m_HudGroups", new[] { hudGroup });

            var directorObject = new GameObject("NocturneDirector");
            var director = directorObject.AddComponent<NocturneDirector>();
            Set(director, "m_Menu", menu);
            Set(director, "m_Player", PlayerObject.GetComponent<KinematicMover>());
            Set(director, "m_Torch", torch);
            Set(director, "m_Stalker", stalker);
            Set(director, "m_FountainStatue", statue);
            Set(director, "m_Candles", candles);
            Set(director, "m_Exit", exit.transform);
            Set(director, "m_HeaderText", Label(hudGroup.transform, "Header"));
            Set(director, "m_BodyText", Label(hudGroup.transform, "Body"));
            Set(director, "m_StatusText", Label(hudGroup.transform, "Status"));
            Set(director, "m_MeterLabel", Label(hudGroup.transform, "MeterLabel"));
            Image meterFill = Ui("MeterFill", hudGroup.transform).gameObject.AddComponent<Image>();
            Set(director, "m_MeterFill", meterFill.rectTransform);
            Set(director, "m_MeterFillImage", meterFill);
            Set(director, "m_HollowMeterText", Label(hudGroup.transform, "HollowMeterLabel"));
            Image hollowFill = Ui("HollowMeterFill", hudGroup.transform).gameObject.AddComponent<Image>();
            Set(director, "m_HollowMeterFill", hollowFill.rectTransform);
            Set(director, "m_HollowMeterFillImage", hollowFill);
            Set(director, "m_PlayerSafeTick", Ui("PlayerSafeTick", hudGroup.transform));
            Set(director, "m_HollowHaltTick", Ui("HollowHaltTick", hudGroup.transform));
            Set(director, "m_LightViewGroup", lightView);
            Set(director, "m_PlayerProbeImage", Ui("PlayerProbe", lightView.transform).gameObject.AddComponent<RawImage>());
            Set(director, "m_HollowProbeImage", Ui("HollowProbe", lightView.transform).gameObject.AddComponent<RawImage>());
            Set(director, "m_LightViewText", Label(lightView.transform, "LightViewText"));
            Set(director, "m_DangerVolume", volume);
            Set(director, "m_Audio", audio);
            Set(director, "m_Cinematics", cinematics);
            Set(director, "m_Feel", feel);
            Set(director, "m_StingSource", directorObject.AddComponent<AudioSource>());

            // The sundial: a press prompt in its own zone, its OnPressed wired to the sun-burst.
            var sundial = Box("Sundial", new Vector3(-3f, 1f, 5f), new Vector3(2f, 2f, 2f));
            sundial.GetComponent<BoxCollider>().isTrigger = true;
            var prompt = sundial.AddComponent<InputPrompt>();
            prompt.Zone = sundial.AddComponent<TriggerVolume>();
            prompt.Label = "Sundial";
            prompt.OnPressed.AddListener(director.SunBurst);
        }

        static RectTransform Ui(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<RectTransform>();
        }

        static TextMeshProUGUI Label(Transform parent, string name, string text = "")
        {
            var label = Ui(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        static PhotonicSurfaceSensor Meter(Transform parent)
        {
            var meter = new GameObject("LightMeter");
            meter.transform.SetParent(parent, false);
            meter.transform.localPosition = new Vector3(0f, 1f, 0f);
            return meter.AddComponent<PhotonicSurfaceSensor>();
        }
    }
}
