// The Photonic scene: the Courtyard plus the Photonic route behind the player's start (z < 0). The studio canvas (the
// shutter) and its two prompts, the amber and cyan bridges gated by the canvas, the goal lantern, three prisms, the
// bounce sensor with its world panel, the graft controller with its panel prefab, the torch, the sundial with its
// prompt, the sound feedback, the perf probe, the title flyover, and the session menu with the HUD on one UI object.
using System.Collections;
using Game;
using TMPro;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Player
{
    public static partial class Scenes
    {
        public static void Photonic()
        {
            Courtyard();

            // The studio canvas slides +z into the sunbeam. E at its prompt slides it; E on the walkway swaps its hue.
            GameObject canvas = PhotonicCube("StudioCanvas", new Vector3(3f, 1.2f, -5f), new Vector3(0.1f, 2f, 1.5f), null);
            var shutter = canvas.AddComponent<BouncePainterShutter>();
            canvas.AddComponent<PhotonicBounceEmitter>();
            PhotonicPrompt("CanvasPrompt", new Vector3(0f, 1f, -3.5f), "Slide canvas", canvas.transform).OnPressed.AddListener(shutter.Interact);
            PhotonicPrompt("WalkwayPrompt", new Vector3(0f, 1f, -10f), "Shift canvas hue", null).OnPressed.AddListener(shutter.SwapComplementary);

            SpectralGeometry amber = PhotonicBridge("AmberBridge", -7f, new Color(1f, 0.48f, 0.08f, 1f), shutter);
            SpectralGeometry cyan = PhotonicBridge("CyanBridge", -13f, new Color(0.08f, 0.82f, 1f, 1f), shutter);

            var goal = new GameObject("GoalLantern");
            goal.transform.position = new Vector3(0f, 0f, -16.5f);
            var beacon = new GameObject("Beacon");
            beacon.transform.SetParent(goal.transform, false);
            beacon.transform.localPosition = new Vector3(0f, 2f, 0f);
            Light goalLight = beacon.AddComponent<Light>();
            goalLight.type = LightType.Point;

            var prisms = new[]
            {
                PhotonicPrism("PrismAmber", new Vector3(0f, 1f, -9.5f), new Color(1f, 0.58f, 0.16f, 1f)),
                PhotonicPrism("PrismCyan", new Vector3(-3.5f, 1f, -13f), new Color(0.18f, 0.88f, 1f, 1f)),
                PhotonicPrism("PrismMagenta", new Vector3(3.5f, 1f, -13f), new Color(0.96f, 0.24f, 0.76f, 1f)),
            };

            GameObject plate = PhotonicCube("ReceiverPlate", new Vector3(2.5f, 1f, -8f), new Vector3(0.05f, 0.6f, 0.6f), null);
            var sensor = new GameObject("BounceSensor").AddComponent<PhotonicSurfaceSensor>();
            Set(sensor, "m_ReceiverPlate", plate.GetComponent<Renderer>());
            Set(sensor, "m_ReceiverLocalNormal", Vector3.left);
            Set(sensor, "m_ReferenceShutter", shutter);

            var prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = "GraftPanelPrefab";
            prefab.transform.localScale = new Vector3(1.2f, 0.9f, 0.06f);
            prefab.AddComponent<GraftedOpticPanel>();
            prefab.SetActive(false);
            var graft = new GameObject("GraftController").AddComponent<ArchitecturalGraftController>();
            Set(graft, "m_PanelPrefab", prefab);

            var torch = new GameObject("PhotonicTorch").AddComponent<PhotonicTorchRig>();

            var director = new GameObject("PhotonicDirector").AddComponent<PhotonicPuzzleDirector>();
            Set(director, "m_Shutter", shutter);
            Set(director, "m_AmberBridge", amber);
            Set(director, "m_CyanBridge", cyan);
            Set(director, "m_GraftController", graft);
            Set(director, "m_TorchRig", torch);
            Set(director, "m_PrismRelics", prisms);
            Set(director, "m_Goal", goal.transform);
            Set(director, "m_GoalLight", goalLight);

            var dial = new GameObject("Sundial");
            dial.transform.position = new Vector3(-3f, 0f, -2f);
            var sundial = dial.AddComponent<PhotonicSundial>();
            InputPrompt dialPrompt = PhotonicPrompt("SundialPrompt", new Vector3(-3f, 1f, -2f), "Sun", dial.transform);
            dialPrompt.OnPressed.AddListener(sundial.AdvancePhase);
            Set(sundial, "m_Prompt", dialPrompt);
            Set(sundial, "m_Director", director);

            var feedback = new GameObject("PuzzleFeedback").AddComponent<PhotonicPuzzleFeedback>();
            Set(feedback, "m_Shutter", shutter);
            Set(feedback, "m_Bridge", amber);
            Set(feedback, "m_SecondBridge", cyan);
            Set(feedback, "m_GraftController", graft);
            Set(feedback, "m_TorchRig", torch);
            Set(feedback, "m_PrismRelics", prisms);
            Set(feedback, "m_Director", director);
            Set(feedback, "m_ShutterAudio", canvas.AddComponent<AudioSource>());
            Set(feedback, "m_BridgeAudio", amber.gameObject.AddComponent<AudioSource>());
            Set(feedback, "m_SecondBridgeAudio", cyan.gameObject.AddComponent<AudioSource>());
            Set(feedback, "m_GoalAudio", goal.AddComponent<AudioSource>());
            foreach (string clip in new[] { "Slide", "Color", "Solidify", "Dissolve", "Complete" })
            {
                Set(feedback, "m_" + clip + "Clip", AudioClip.Create(clip, 11025, 1, 44100, false));
            }

            // The amber bridge's sensor panel, a world-space card beside the bridge.
            var panel = new GameObject("AmberSensorPanel", typeof(RectTransform));
            panel.transform.position = new Vector3(2.4f, 2f, -6f);
            panel.transform.localScale = Vector3.one * 0.005f;
            panel.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var indicator = panel.AddComponent<PhotonicSensorWorldIndicator>();
            Set(indicator, "m_Sensor", sensor);
            Set(indicator, "m_LinkedGate", amber);
            Set(indicator, "m_TitleText", PhotonicText(panel.transform, "Title", new Vector2(0f, 40f)));
            Set(indicator, "m_StateText", PhotonicText(panel.transform, "State", new Vector2(0f, -10f)));
            Image fill = PhotonicImage(panel.transform, "Fill", new Vector2(0f, -50f), new Vector2(300f, 12f));
            Set(indicator, "m_FillBar", fill);
            Set(indicator, "m_FillBarRect", fill.rectTransform);

            var probe = new GameObject("PerfProbe").AddComponent<PhotonicPerfProbe>();
            probe.StartCoroutine(LogProbeSummary(probe));
            new GameObject("EventSystem").AddComponent<EventSystem>();

            // The session menu and the HUD share one object; the title flyover hides the HUD canvas during the title.
            var ui = new GameObject("PhotonicUI");
            var menu = ui.AddComponent<PhotonicSessionMenu>();
            var hud = ui.AddComponent<PhotonicPuzzleHud>();
            Set(menu, "m_Director", director);
            Set(hud, "m_Director", director);
            Set(hud, "m_Sensor", sensor);
            Set(hud, "m_GraftController", graft);
            Set(hud, "m_TorchRig", torch);

            Transform hudCanvas = PhotonicCanvas(ui.transform, "HudCanvas");
            Set(hud, "m_RootGroup", hudCanvas.gameObject.AddComponent<CanvasGroup>());
            Set(hud, "m_ObjectiveAccentStrip", PhotonicImage(hudCanvas, "AccentStrip", new Vector2(-950f, 470f), new Vector2(6f, 110f)));
            Set(hud, "m_StageHeaderText", PhotonicText(hudCanvas, "StageHeader", new Vector2(-700f, 500f)));
            Set(hud, "m_ObjectiveBodyText", PhotonicText(hudCanvas, "ObjectiveBody", new Vector2(-700f, 460f)));
            Set(hud, "m_SensorHeaderText", PhotonicText(hudCanvas, "SensorHeader", new Vector2(700f, 500f)));
            Set(hud, "m_LiveSwatchImage", PhotonicImage(hudCanvas, "LiveSwatch", new Vector2(600f, 460f), new Vector2(40f, 40f)));
            Set(hud, "m_TargetSwatchImage", PhotonicImage(hudCanvas, "TargetSwatch", new Vector2(650f, 460f), new Vector2(40f, 40f)));
            Image meterFill = PhotonicImage(hudCanvas, "MeterFill", new Vector2(780f, 460f), new Vector2(200f, 12f));
            Set(hud, "m_MeterFillRect", meterFill.rectTransform);
            Set(hud, "m_MeterFillImage", meterFill);
            Set(hud, "m_SensorStatusText", PhotonicText(hudCanvas, "SensorStatus", new Vector2(700f, 420f)));
            Set(hud, "m_PrismTrackerText", PhotonicText(hudCanvas, "PrismTracker", new Vector2(-700f, 400f)));
            var pips = new Image[prisms.Length];
            for (int i = 0; i < pips.Length; i++)
            {
                pips[i] = PhotonicImage(hudCanvas, "PrismPip" + i, new Vector2(-880f + 30f * i, 370f), new Vector2(20f, 20f));
            }
            Set(hud, "m_PrismPipImages", pips);
            Set(hud, "m_ControlsHintText", PhotonicText(hudCanvas, "ControlsHint", new Vector2(0f, -500f)));
            CanvasGroup banner = PhotonicGroup(hudCanvas, "CompletionBanner", 0f);
            Set(hud, "m_CompletionBannerGroup", banner);
            Set(hud, "m_CompletionBannerTitle", PhotonicText(banner.transform, "BannerTitle", new Vector2(0f, 200f)));
            Set(hud, "m_CompletionSubtext", PhotonicText(banner.transform, "BannerSubtext", new Vector2(0f, 160f)));
            Set(hud, "m_ReticleGraphics", new[] { PhotonicImage(hudCanvas, "Reticle", Vector2.zero, new Vector2(6f, 6f)) });
            CanvasGroup reticleTag = PhotonicGroup(hudCanvas, "ReticleTag", 0f);
            Set(hud, "m_ReticleTagGroup", reticleTag);
            Set(hud, "m_ReticleTagText", PhotonicText(reticleTag.transform, "ReticleTagText", new Vector2(0f, -40f)));
            Set(hud, "m_FieldGuideGroup", PhotonicGroup(hudCanvas, "FieldGuide", 0f));

            Transform menuCanvas = PhotonicCanvas(ui.transform, "MenuCanvas");
            Set(menu, "m_GraphicRaycaster", menuCanvas.gameObject.AddComponent<GraphicRaycaster>());
            CanvasGroup title = PhotonicGroup(menuCanvas, "TitleCard", 1f);
            PhotonicText(title.transform, "TitleHeading", new Vector2(0f, 120f)).text = "PHOTONIC";
            Set(menu, "m_TitleCardGroup", title);
            Set(menu, "m_TitleRecordText", PhotonicText(title.transform, "TitleRecord", new Vector2(0f, 40f)));
            Set(menu, "m_EnterButton", PhotonicButton(title.transform, "EnterButton", "ENTER COURTYARD", new Vector2(0f, -80f)));
            CanvasGroup pause = PhotonicGroup(menuCanvas, "PauseCard", 1f);
            PhotonicText(pause.transform, "PauseHeading", new Vector2(0f, 120f)).text = "PAUSED";
            Set(menu, "m_PauseCardGroup", pause);
            Set(menu, "m_BestRecordText", PhotonicText(pause.transform, "BestRecord", new Vector2(0f, 40f)));
            Set(menu, "m_ResumeButton", PhotonicButton(pause.transform, "ResumeButton", "RESUME", new Vector2(0f, -40f)));
            Set(menu, "m_RestartButton", PhotonicButton(pause.transform, "RestartButton", "RESTART ROUTE", new Vector2(0f, -110f)));
            Set(menu, "m_QuitButton", PhotonicButton(pause.transform, "QuitButton", "QUIT", new Vector2(0f, -180f)));
            CanvasGroup victory = PhotonicGroup(menuCanvas, "VictoryCard", 1f);
            Set(menu, "m_VictoryCardGroup", victory);
            Set(menu, "m_VictoryHeadlineText", PhotonicText(victory.transform, "VictoryHeadline", new Vector2(0f, 120f)));
            Set(menu, "m_VictoryStatsText", PhotonicText(victory.transform, "VictoryStats", new Vector2(0f, 40f)));
            Set(menu, "m_VictoryContinueButton", PhotonicButton(victory.transform, "ContinueButton", "CONTINUE EXPLORING", new Vector2(0f, -80f)));
            Set(menu, "m_VictoryRestartButton", PhotonicButton(victory.transform, "ReplayButton", "REPLAY ROUTE", new Vector2(0f, -150f)));

            var flyover = new GameObject("TitleFlyover").AddComponent<PhotonicTitleFlyover>();
            Set(flyover, "m_Menu", menu);
            Set(flyover, "m_HideDuringTitle", new[] { hudCanvas.gameObject });
        }

        static GameObject PhotonicCube(string name, Vector3 position, Vector3 scale, Transform parent)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localScale = scale;
            return go;
        }

        /// <summary>A press prompt whose zone is a 3 x 2 x 1.5 m box around the given point.</summary>
        static InputPrompt PhotonicPrompt(string name, Vector3 zoneCenter, string label, Transform anchor)
        {
            var go = new GameObject(name);
            go.transform.position = zoneCenter;
            var zone = go.AddComponent<TriggerVolume>();
            zone.Box.isTrigger = true;
            zone.Box.size = new Vector3(3f, 2f, 1.5f);
            var prompt = go.AddComponent<InputPrompt>();
            Set(prompt, "m_Zone", zone);
            Set(prompt, "m_Label", label);
            Set(prompt, "m_Anchor", anchor);
            return prompt;
        }

        /// <summary>A 3 x 3 m deck 0.2 m high whose colliders follow the shutter's slide and colour.</summary>
        static SpectralGeometry PhotonicBridge(string name, float z, Color target, BouncePainterShutter shutter)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(0f, 0.1f, z);
            PhotonicCube("Deck", Vector3.zero, new Vector3(3f, 0.2f, 3f), go.transform);
            var bridge = go.AddComponent<SpectralGeometry>();
            Set(bridge, "m_GateSource", SpectralGeometry.GateSource.ShutterState);
            Set(bridge, "m_SourceShutter", shutter);
            Set(bridge, "m_TargetColor", target);
            return bridge;
        }

        static PhotonicPrismRelic PhotonicPrism(string name, Vector3 position, Color color)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var crystal = new GameObject("Crystal");
            crystal.transform.SetParent(go.transform, false);
            var relic = go.AddComponent<PhotonicPrismRelic>();
            Set(relic, "m_PrismColor", color);
            Set(relic, "m_VisualRoot", crystal.transform);
            Set(relic, "m_AuraLight", crystal.AddComponent<Light>());
            return relic;
        }

        static Transform PhotonicCanvas(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            return go.transform;
        }

        static CanvasGroup PhotonicGroup(Transform parent, string name, float alpha)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var group = go.AddComponent<CanvasGroup>();
            group.alpha = alpha;
            return group;
        }

        static TextMeshProUGUI PhotonicText(Transform parent, string name, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(600f, 36f);
            return go.AddComponent<TextMeshProUGUI>();
        }

        static Image PhotonicImage(Transform parent, string name, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return go.AddComponent<Image>();
        }

        static Button PhotonicButton(Transform parent, string name, string label, Vector2 position)
        {
            Image background = PhotonicImage(parent, name, position, new Vector2(360f, 56f));
            TextMeshProUGUI text = PhotonicText(background.transform, "Label", Vector2.zero);
            text.text = label;
            text.raycastTarget = false;
            return background.gameObject.AddComponent<Button>();
        }

        /// <summary>The probe's reader: logs its summary once the window is full.</summary>
        static IEnumerator LogProbeSummary(PhotonicPerfProbe probe)
        {
            while (probe.SampledFrames < Get<int>(probe, "m_WindowFrames"))
            {
                yield return null;
            }
            Debug.Log("[PerfProbe] " + probe.Summary);
        }
    }
}
