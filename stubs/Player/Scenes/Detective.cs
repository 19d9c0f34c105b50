// The Detective scene: the Courtyard plus what DetectiveGame holds or finds. The game object (DetectiveGame,
// DetectiveUI, DetectiveAudio), the sun (DetectiveSun over a SkyLightController), the start point and look-at, the five
// residents with their Animators, one alibi mark per claim, the orrery, the clue spots, and the roofs and beams that
// shade the marks for the sun traces. Facing -z from the start: Sela ahead, the sundial to the right, the orrery to the
// left and Sela's bench beyond it, each 3 m apart, so strafing reaches them. Roofs keep Lucan's, Bram's and Sela's
// spots in shade at every candidate hour; beams over Odile's easel cut the sun partly except at one o'clock, so one
// o'clock is the only hour whose trace splits cleanly.
using StylizedSky;
using Game.Detective;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Player
{
    public static partial class Scenes
    {
        public static void Detective()
        {
            Courtyard();

            // DetectiveSun hangs on the Courtyard's Sun.
            var sunGo = GameObject.Find("Sun");
            var sun = sunGo.AddComponent<DetectiveSun>();
            Set(sun, "m_SkyLightController", sunGo.GetComponent<SkyLightController>());
            Set(sun, "m_SunLight", sunGo.GetComponent<Light>());

            var start = new GameObject("DetectiveStart");
            start.transform.SetPositionAndRotation(new Vector3(0f, 0f, -3f), Quaternion.Euler(0f, 180f, 0f));
            var lookAt = new GameObject("DetectiveLookAt");
            lookAt.transform.position = new Vector3(0f, 1.55f, -6f);

            var gameGo = new GameObject("Detective");
            var game = gameGo.AddComponent<DetectiveGame>();
            Set(game, "m_UI", gameGo.AddComponent<DetectiveUI>());
            Set(game, "m_Sun", sun);
            Set(game, "m_Audio", gameGo.AddComponent<DetectiveAudio>());
            Set(game, "m_StartPoint", start.transform);
            Set(game, "m_StartLookAt", lookAt.transform);
            new GameObject("EventSystem").AddComponent<EventSystem>();

            Resident("sela", new Vector3(0f, 0f, -6f), 0f);
            Resident("lucan", new Vector3(1.5f, 0f, -11f), 0f);
            Resident("wren", new Vector3(-10f, 0f, 6f), 180f);
            Resident("odile", new Vector3(13.5f, 0f, -2f), 270f);
            Resident("bram", new Vector3(-13.5f, 0f, -4f), 90f);

            Clue("sundial", "Examine", "the broken sundial", new Vector3(-3f, 0f, -6f));
            Clue("sword", "Examine", "the sword rack", new Vector3(-12f, 0f, -7f));
            Clue("letters", "Look at", "the post boxes", new Vector3(10f, 0f, -10f));
            Clue("gnomon", "Search", "the rain barrel", new Vector3(-11.5f, 0f, 5f));

            var orrery = Box("Orrery", new Vector3(3f, 1f, -6f), new Vector3(1f, 2f, 1f)).AddComponent<DetectiveOrrery>();
            var view = new GameObject("OrreryView");
            view.transform.position = new Vector3(3f, 1.6f, -16f);
            var hand = new GameObject("HourHand");
            hand.transform.SetParent(orrery.transform, false);
            Set(orrery, "m_ViewTarget", view.transform);
            Set(orrery, "m_HourHand", hand.transform);

            Mark("sela", new Vector3(6f, 0f, -6f));
            Mark("lucan", new Vector3(3f, 0f, -10f));
            Mark("wren", new Vector3(-10f, 0f, 4f));
            Mark("odile", new Vector3(12f, 0f, -2f));
            Mark("bram", new Vector3(-12f, 0f, -4f));

            Box("BenchArches", new Vector3(6f, 2.7f, -6f), new Vector3(4f, 0.2f, 4f));
            Box("GalleryRoof", new Vector3(3f, 2.7f, -10f), new Vector3(4f, 0.2f, 4f));
            Box("BalconyRoof", new Vector3(-12f, 2.7f, -4f), new Vector3(4f, 0.2f, 4f));
            // One beam 3 m up the sun's line from the easel's sample point at 11, 12, 14 and 15.
            Vector3 easel = new Vector3(12f, 1.25f, -2f);
            foreach (float hour in new[] { 11f, 12f, 14f, 15f })
            {
                Vector3 toSun = -(SkyLightController.CalculateLightRotation(hour, -67f, -90f) * Vector3.forward);
                Vector3 side = Vector3.Cross(toSun, Vector3.up).normalized;
                Box("EaselBeam", easel + toSun * 3f + side * 0.09f, new Vector3(0.3f, 0.3f, 0.3f));
            }
        }

        static void Resident(string id, Vector3 position, float yaw)
        {
            var go = new GameObject("Resident_" + id);
            // Ignore Raycast: people are left out of the sun traces.
            go.layer = 2;
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            var body = go.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.height = 1.8f;
            body.radius = 0.35f;
            var head = new GameObject("Head");
            head.transform.SetParent(go.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.6f, 0f);

            var controller = new RuntimeAnimatorController("Resident");
            controller.AddState("Idle_Loop", AnimationClip.Make("Idle_Loop", 4f, true));
            controller.AddState("Fixing_Kneeling", AnimationClip.Make("Fixing_Kneeling", 5f, true));
            controller.AddState("Idle_Talking_Loop", AnimationClip.Make("Idle_Talking_Loop", 3f, true));
            controller.AddState("Hit_Chest", AnimationClip.Make("Hit_Chest", 1.2f));
            var animator = go.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;
            animator.avatar = new Avatar("Resident");
            Set(go.AddComponent<DetectiveResident>(), "m_SuspectId", id);
        }

        static void Clue(string id, string verb, string noun, Vector3 position)
        {
            var spot = Box("Clue_" + id, position + Vector3.up, new Vector3(1f, 2f, 1f));
            spot.GetComponent<BoxCollider>().isTrigger = true;
            var clue = spot.AddComponent<DetectiveClue>();
            Set(clue, "m_ClueId", id);
            Set(clue, "m_Verb", verb);
            Set(clue, "m_Noun", noun);
        }

        static void Mark(string claimId, Vector3 position)
        {
            var go = new GameObject("AlibiMark_" + claimId);
            go.transform.position = position;
            var area = go.AddComponent<SphereCollider>();
            area.isTrigger = true;
            area.center = new Vector3(0f, 1.2f, 0f);
            area.radius = 0.5f;
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            var orb = new GameObject("Orb");
            orb.transform.SetParent(visual.transform, false);
            orb.transform.localPosition = new Vector3(0f, 1.25f, 0f);
            var label = new GameObject("Label");
            label.transform.SetParent(visual.transform, false);
            label.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            var mark = go.AddComponent<DetectiveAlibiMark>();
            Set(mark, "m_ClaimId", claimId);
            Set(mark, "m_Visual", visual);
            Set(mark, "m_Label", label.AddComponent<TextMeshPro>());
            Set(mark, "m_Orb", orb.transform);
        }
    }
}
