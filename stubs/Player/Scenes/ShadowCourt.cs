// The ShadowCourt scene: the Courtyard plus what ShadowCourtGame holds or finds. The game object (ShadowCourtGame,
// ShadowCourtUI, DetectiveAudio), the linen sheet with its ShadowScreen (which makes its own camera) against the wall,
// the lamp behind the stage, the stage between them, the start point, and the seven props hanging at eye height by the
// arcades to the player's left, with the names the riddles ask for. An EventSystem lets the cards' buttons be clicked.
using Game.Detective;
using Game.ShadowCourt;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Player
{
    public static partial class Scenes
    {
        static readonly string[] s_ShadowProps =
        {
            "the shield", "the stool", "the bottle", "the axe", "the sword", "the palette", "the paint can",
        };

        public static void ShadowCourt()
        {
            Courtyard();

            // The sheet faces the lamp (its forward axis is -z), just in front of the wall.
            var sheet = new GameObject("Sheet");
            sheet.transform.SetPositionAndRotation(new Vector3(0f, 1.5f, 5.8f), Quaternion.Euler(0f, 180f, 0f));
            var screen = sheet.AddComponent<ShadowScreen>();

            var lamp = new GameObject("Lamp").AddComponent<Light>();
            lamp.type = LightType.Spot;
            lamp.shadows = LightShadows.Soft;
            lamp.transform.SetPositionAndRotation(new Vector3(0f, 1.6f, 2.4f), Quaternion.identity);

            var stage = new GameObject("Stage");
            stage.transform.position = new Vector3(0f, 1.5f, 4.2f);

            var start = new GameObject("ShadowStart");
            start.transform.position = new Vector3(1.2f, 0f, 1f);

            var gameGo = new GameObject("ShadowCourt");
            var game = gameGo.AddComponent<ShadowCourtGame>();
            Set(game, "m_UI", gameGo.AddComponent<ShadowCourtUI>());
            Set(game, "m_Screen", screen);
            Set(game, "m_Audio", gameGo.AddComponent<DetectiveAudio>());
            Set(game, "m_Lamp", lamp);
            Set(game, "m_Stage", stage.transform);
            Set(game, "m_StartPoint", start.transform);
            new GameObject("EventSystem").AddComponent<EventSystem>();

            for (int i = 0; i < s_ShadowProps.Length; i++)
            {
                var prop = new GameObject("Prop_" + s_ShadowProps[i].Substring(4));
                prop.transform.position = new Vector3(-1.8f, 1.6f, 1f + 0.6f * i);
                Set(prop.AddComponent<ShadowProp>(), "m_DisplayName", s_ShadowProps[i]);
            }
        }
    }
}
