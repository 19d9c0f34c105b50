/*
 * Builds the whole overlay interface in code when the component wakes, then exposes small setters
 * that gameplay code calls to drive it. Awake hands the serialized fonts and card sprite to the
 * shared DetectiveUiKit helpers first, then creates one screen-space canvas and builds the HUD,
 * title, message card and fade layers under it in that order, the fade last. Each layer is a
 * CanvasGroup switched whole by SetVisible. The prompt, toast, match bar and fades ease on
 * unscaled time, so they keep moving while timeScale is zero. SetMatch and SetPrompt advance only
 * one frame's step per call, so they must be called every frame to finish easing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game.Detective;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Game.ShadowCourt
{
    /// <summary>
    /// Every word and panel in the game, drawn in code: the court's title, the
    /// puzzle and its clock, the two shadow views with their match bar, and the
    /// prompts and toasts that narrate it.
    /// 
    /// Overlay canvas, unscaled time, no prefabs at rest.
    /// </summary>
    public sealed class ShadowCourtUI : MonoBehaviour
    {
        [SerializeField] TMP_FontAsset m_BodyFont, m_DisplayFont;
        [SerializeField] Sprite m_CardSprite;

        RectTransform m_Root;
        CanvasGroup m_Hud;

        TextMeshProUGUI m_PuzzleKicker, m_PuzzleTitle, m_PuzzleHint;
        TextMeshProUGUI m_MatchText;
        Image m_MatchBar;
        RawImage m_Target, m_Live;
        TextMeshProUGUI m_Prompt;
        CanvasGroup m_PromptGroup;
        TextMeshProUGUI m_Toast;
        float m_ToastUntil;
        CanvasGroup m_ToastGroup;
        TextMeshProUGUI m_Clock;
        Image m_Reticle;

        CanvasGroup m_Title;
        CanvasGroup m_Card;
        TextMeshProUGUI m_CardKicker, m_CardTitle, m_CardBody;
        RectTransform m_CardButtons;
        CanvasGroup m_Fade;
        /// <summary>
        /// Reads alpha rather than keeping a flag. SetVisible sets alpha to exactly 0 or 1, so the
        /// 0.5 threshold cleanly separates the two states.
        /// </summary>
        public bool CardOpen => m_Card.alpha > 0.5f;

        void Awake()
        {
            // These must be set before any Build call, because every text, panel and button below
            // is made through the kit. They are shared by every user of the kit.
            DetectiveUiKit.Body = m_BodyFont;
            DetectiveUiKit.Display = m_DisplayFont;
            DetectiveUiKit.Card = m_CardSprite;

            var canvasObj = new GameObject("ShadowCourtCanvas", typeof(RectTransform));
            canvasObj.transform.SetParent(transform, false);
            var canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 60 draws this canvas above any overlay canvas with a lower order.
            canvas.sortingOrder = 60;
            var scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // With 0.5 the scale blends the width and height ratios in log space. At 2560x1080 the
            // width ratio is 1.333 and the height ratio is 1, which gives a scale of about 1.155.
            scaler.matchWidthOrHeight = 0.5f;
            canvasObj.AddComponent<GraphicRaycaster>();
            // m_Root is the parent for every layer the Build methods create.
            m_Root = canvasObj.transform as RectTransform;

            BuildHud();
            BuildTitle();
            BuildCard();
            BuildFade();
        }


        static CanvasGroup Group(Component c, bool visible)
        {
            var g = c.gameObject.AddComponent<CanvasGroup>();
            SetVisible(g, visible);
            return g;
        }
        /// <summary>
        /// Alpha, raycast blocking and interactability always change together, so a hidden group
        /// neither shows nor catches clicks.
        /// </summary>
        static void SetVisible(CanvasGroup g, bool v)
        {
            g.alpha = v ? 1 : 0;
            g.blocksRaycasts = v;
            g.interactable = v;
        }

        // ---- gameplay HUD -------------------------------------------------
        void BuildHud()
        {
            var hud = DetectiveUiKit.Stretch(m_Root, "Hud");
            m_Hud = Group(hud, false);
            m_Hud.blocksRaycasts = false;

            // Puzzle panel, top-left: what to do and how right you are.
            var puzzle = DetectiveUiKit.Rect(hud, "Puzzle", new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(36, -36), new Vector2(560, 0));
            DetectiveUiKit.Panel(puzzle, DetectiveUiKit.Ink);
            DetectiveUiKit.Column(puzzle.gameObject, 4, 22);
            // The panel's height is 0 and its pivot is top-left. The fitter sets the height to the
            // preferred size of its text, so a longer hint grows the panel downward.
            puzzle.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            m_PuzzleKicker = DetectiveUiKit.Text(puzzle, "Kicker", "", 17, DetectiveUiKit.Gold, true, TextAlignmentOptions.TopLeft);
            m_PuzzleTitle = DetectiveUiKit.Text(puzzle, "Title", "", 34, DetectiveUiKit.Ivory, true, TextAlignmentOptions.TopLeft);
            m_PuzzleHint = DetectiveUiKit.Text(puzzle, "Hint", "", 21, DetectiveUiKit.Muted, false, TextAlignmentOptions.TopLeft);

            // Judge, top-right: both shadows, the score, and the clock.
            var judge = DetectiveUiKit.Rect(hud, "Judge", new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-36, -36), new Vector2(430, 420));
            DetectiveUiKit.Panel(judge, DetectiveUiKit.Ink);
            var jk = DetectiveUiKit.Text(judge, "Kicker", "THE RENDERER JUDGES", 16, DetectiveUiKit.Gold, true, TextAlignmentOptions.TopLeft);
            // Place measures from the judge's top-left corner. The kicker and the clock share a
            // row; one is left-aligned and the other right-aligned, so both fit on it.
            Place(jk.rectTransform, 22, -16, 380, 24);
            m_Clock = DetectiveUiKit.Text(judge, "Clock", "", 18, DetectiveUiKit.Muted, false, TextAlignmentOptions.TopRight);
            Place(m_Clock.rectTransform, 22, -16, 386, 24);

            Place(DetectiveUiKit.Text(judge, "TargetLabel", "THE RIDDLE", 14, DetectiveUiKit.Muted, true, TextAlignmentOptions.TopLeft).rectTransform,
                22, -50, 190, 20);
            Place(DetectiveUiKit.Text(judge, "LiveLabel", "YOUR SHADOW", 14, DetectiveUiKit.Muted, true, TextAlignmentOptions.TopLeft).rectTransform,
                218, -50, 190, 20);
            // The two 190x127 views sit side by side at x 22 and x 218, with a 6 px gap (22 + 190
            // = 212). The right view ends at 408, leaving a 22 px margin in the 430 px panel.
            m_Target = View(judge, 22, -74);
            m_Live = View(judge, 218, -74);

            m_MatchText = DetectiveUiKit.Text(judge, "Match", "", 52, DetectiveUiKit.Ivory, true, TextAlignmentOptions.TopLeft);
            // Placed at y -214, just under the views, which end at -74 - 127 = -201.
            Place(m_MatchText.rectTransform, 22, -214, 386, 70);
            var bar = DetectiveUiKit.Rect(judge, "Track", new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(22, -296), new Vector2(386, 14));
            bar.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0.12f);
            // The fill stretches over the whole track. Its visible length comes from fillAmount,
            // because the image type is Filled and horizontal, not from resizing the rect.
            var fill = DetectiveUiKit.Rect(bar, "Fill", Vector2.zero, Vector2.one, new Vector2(0, .5f), Vector2.zero, Vector2.zero);
            m_MatchBar = fill.gameObject.AddComponent<Image>();
            m_MatchBar.color = DetectiveUiKit.Gold;
            m_MatchBar.type = Image.Type.Filled;
            m_MatchBar.fillMethod = Image.FillMethod.Horizontal;
            // Where "solved" sits on the track.
            var goal = DetectiveUiKit.Rect(bar, "Goal", new Vector2(0.8f, 0), new Vector2(0.8f, 1), new Vector2(.5f, .5f), Vector2.zero, new Vector2(3, 10));
            goal.gameObject.AddComponent<Image>().color = DetectiveUiKit.Ivory;

            // Each key name is wrapped in a rich-text colour tag, using the hex form of Gold.
            var keys = DetectiveUiKit.Text(judge, "Keys",
                $"<color={DetectiveUiKit.Hex(DetectiveUiKit.Gold)}>E</color> pick up / let go   <color={DetectiveUiKit.Hex(DetectiveUiKit.Gold)}>Q R</color> turn   " +
                $"<color={DetectiveUiKit.Hex(DetectiveUiKit.Gold)}>T G</color> tilt\n" +
                $"<color={DetectiveUiKit.Hex(DetectiveUiKit.Gold)}>Scroll</color> nearer / farther   <color={DetectiveUiKit.Hex(DetectiveUiKit.Gold)}>H</color> hint   <color={DetectiveUiKit.Hex(DetectiveUiKit.Gold)}>Backspace</color> reset",
                16, DetectiveUiKit.Muted, false, TextAlignmentOptions.TopLeft);
            Place(keys.rectTransform, 22, -326, 390, 70);

            // Prompt just above the bottom; the reticle sits at screen centre.
            var prompt = DetectiveUiKit.Rect(hud, "Prompt", new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 170), new Vector2(760, 60));
            m_Prompt = DetectiveUiKit.Text(prompt, "Text", "", 28, DetectiveUiKit.Ivory, false, TextAlignmentOptions.Center);
            m_Prompt.rectTransform.anchorMin = Vector2.zero;
            // The anchors are stretched so the text fills the whole 760x60 prompt rect.
            m_Prompt.rectTransform.anchorMax = Vector2.one;
            m_Prompt.fontStyle = FontStyles.Bold;
            m_Prompt.outlineWidth = 0.18f;
            m_Prompt.outlineColor = new Color32(0, 0, 0, 200);
            // The prompt starts hidden and is faded in and out by SetPrompt, never by SetVisible.
            m_PromptGroup = Group(prompt, false);

            // The toast sits 60 px above the bottom, below the prompt at 170, so both can show at
            // once. Its height comes from its content fitter.
            var toast = DetectiveUiKit.Rect(hud, "Toast", new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 60), new Vector2(820, 0));
            DetectiveUiKit.Panel(toast, DetectiveUiKit.Ink);
            DetectiveUiKit.Column(toast.gameObject, 0, 18);
            toast.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            m_Toast = DetectiveUiKit.Text(toast, "Text", "", 24, DetectiveUiKit.Ivory, false, TextAlignmentOptions.Center);
            m_ToastGroup = Group(toast, false);

            var reticle = DetectiveUiKit.Rect(hud, "Reticle", new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(8, 8));
            m_Reticle = reticle.gameObject.AddComponent<Image>();
            m_Reticle.color = new Color(1, 1, 1, .75f);
            // The reticle is not a raycast target, so it never takes a click.
            m_Reticle.raycastTarget = false;
        }
        /// <summary>
        /// Anchors and pivot go to top-left, so x and y are offsets from the parent's top-left
        /// corner and a negative y moves the rect downward.
        /// </summary>
        static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }
        static RawImage View(RectTransform parent, float x, float y)
        {
            // The zero anchors and size are placeholders; Place overwrites them on the next line.
            var rt = DetectiveUiKit.Rect(parent, "View", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            Place(rt, x, y, 190, 127);
            var raw = rt.gameObject.AddComponent<RawImage>();
            raw.raycastTarget = false;
            return raw;
        }

        public void ShowHud(bool show) => SetVisible(m_Hud, show);
        public void SetViews(Texture target, Texture live) { m_Target.texture = target; m_Live.texture = live; }
        public void SetPuzzle(string kicker, string title, string hint)
        {
            m_PuzzleKicker.text = kicker;
            m_PuzzleTitle.text = title;
            m_PuzzleHint.text = hint;
        }
        public void SetMatch(float match, float goal)
        {
            // Shows the match as a whole percent with a half-size suffix. For example, a match of
            // 0.734 becomes 73.4, which rounds to "73".
            m_MatchText.text = $"{Mathf.RoundToInt(match * 100)}<size=50%>% MATCH</size>";
            m_MatchText.color = match >= goal ? DetectiveUiKit.Gold : DetectiveUiKit.Ivory;
            // The bar moves at most 2 units per second, so going from empty to full takes half a
            // second. At 60 fps each call moves it by at most about 0.033.
            m_MatchBar.fillAmount = Mathf.MoveTowards(m_MatchBar.fillAmount, match, Time.unscaledDeltaTime * 2f);
            // InverseLerp clamps, so the colour is fully Muted at or below half the goal and fully
            // Gold at or above it. With a goal of 0.8, a match of 0.6 sits halfway between them.
            m_MatchBar.color = Color.Lerp(DetectiveUiKit.Muted, DetectiveUiKit.Gold, Mathf.InverseLerp(goal * 0.5f, goal, match));
        }
        public void SetClock(string text) => m_Clock.text = text;
        public void SetPrompt(string text)
        {
            // Null or empty text means hide. The old text is kept, so it stays readable while the
            // prompt fades out.
            bool show = !string.IsNullOrEmpty(text);
            if (show) m_Prompt.text = text;
            // The fade speed is 8 per second, so a full fade in or out takes 0.125 s.
            m_PromptGroup.alpha = Mathf.MoveTowards(m_PromptGroup.alpha, show ? 1 : 0, Time.unscaledDeltaTime * 8f);
            // The reticle colour switches at once rather than easing with the prompt.
            m_Reticle.color = show ? DetectiveUiKit.Gold : new Color(1, 1, 1, .75f);
        }
        /// <summary>
        /// Only sets the text and the deadline; Update does the fading. A second call replaces the
        /// text and restarts the timer.
        /// </summary>
        public void Toast(string text, float seconds = 4f)
        {
            m_Toast.text = text;
            m_ToastUntil = Time.unscaledTime + seconds;
        }

        void Update()
        {
            // The toast fades in within 0.25 s and stays until the deadline. For example, a toast
            // at time 10 with the default 4 s is fully gone by 14.25.
            m_ToastGroup.alpha = Mathf.MoveTowards(m_ToastGroup.alpha, Time.unscaledTime < m_ToastUntil ? 1f : 0f, Time.unscaledDeltaTime * 4f);
        }

        // ---- title --------------------------------------------------------
        void BuildTitle()
        {
            var title = DetectiveUiKit.Stretch(m_Root, "Title");
            // The backdrop is only half opaque, so the lit courtyard shows behind the title.
            title.gameObject.AddComponent<Image>().color = new Color(0.02f, 0.025f, 0.04f, 0.5f);
            // The column spans the full screen height on the left edge. It starts 140 px in, is
            // 1000 px wide, and has a middle-left pivot.
            var column = DetectiveUiKit.Rect(title, "Column", new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, .5f),
                new Vector2(140, 0), new Vector2(1000, 0));
            var layout = DetectiveUiKit.Column(column.gameObject, 18, 0);
            layout.childAlignment = TextAnchor.MiddleLeft;

            DetectiveUiKit.Text(column, "Kicker", "A SHADOW THEATRE IN THE QUALAVO", 24, DetectiveUiKit.Gold, true, TextAlignmentOptions.TopLeft);
            var headline = DetectiveUiKit.Text(column, "Headline", "SILHOUETTE COURT", 96, DetectiveUiKit.Ivory, true, TextAlignmentOptions.TopLeft);
            headline.characterSpacing = 10;
            headline.textWrappingMode = TextWrappingModes.NoWrap;
            DetectiveUiKit.Layout(headline, 120, -1, -1);
            var body = DetectiveUiKit.Text(column, "Premise",
                "Night in the courtyard. A lamp, a linen sheet, and a riddle written in shadow.\n\n" +
                "Hang the courtyard's things in the lamp's beam until their shadow matches the riddle. " +
                "There is no trick to it and no hidden answer key: the renderer reads the real shadow on " +
                "the sheet, pixel by pixel, and judges.",
                29, DetectiveUiKit.Ivory, false, TextAlignmentOptions.TopLeft);
            body.lineSpacing = 10;
            // An empty text row adds a gap before the "PRESS ENTER" line.
            var spacer = DetectiveUiKit.Text(column, "Spacer", "", 10, DetectiveUiKit.Ivory, false, TextAlignmentOptions.TopLeft);
            DetectiveUiKit.Layout(spacer, 20, -1, -1);
            DetectiveUiKit.Layout(DetectiveUiKit.Text(column, "Begin",
                $"<color={DetectiveUiKit.Hex(DetectiveUiKit.Gold)}>PRESS ENTER</color> TO LIGHT THE LAMP",
                26, DetectiveUiKit.Ivory, true, TextAlignmentOptions.TopLeft), 40, -1, -1);
            DetectiveUiKit.Layout(DetectiveUiKit.Text(column, "Keys",
                "WASD move   ·   E pick up, let go   ·   Q R turn   ·   T G tilt   ·   Scroll nearer, farther",
                20, DetectiveUiKit.Muted, false, TextAlignmentOptions.TopLeft), 30, -1, -1);
            // The title starts hidden until ShowTitle is called.
            m_Title = Group(title, false);
        }
        public void ShowTitle(bool show) => SetVisible(m_Title, show);

        // ---- message card --------------------------------------------------
        void BuildCard()
        {
            // The card is centred and 860 px wide. Its height comes from the content fitter below,
            // so a longer body makes a taller card.
            var card = DetectiveUiKit.Rect(m_Root, "Card", new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(860, 0));
            DetectiveUiKit.Panel(card, DetectiveUiKit.InkSoft);
            DetectiveUiKit.Column(card.gameObject, 12, 40);
            card.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            m_CardKicker = DetectiveUiKit.Text(card, "Kicker", "", 20, DetectiveUiKit.Gold, true, TextAlignmentOptions.TopLeft);
            m_CardTitle = DetectiveUiKit.Text(card, "Title", "", 54, DetectiveUiKit.Ivory, true, TextAlignmentOptions.TopLeft);
            m_CardBody = DetectiveUiKit.Text(card, "Body", "", 27, DetectiveUiKit.Ivory, false, TextAlignmentOptions.TopLeft);
            m_CardBody.lineSpacing = 8;
            // The zero rect is sized by the column layout. The horizontal group inside lays out
            // the buttons.
            m_CardButtons = DetectiveUiKit.Rect(card, "Buttons", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            var h = m_CardButtons.gameObject.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 18;
            h.childAlignment = TextAnchor.MiddleLeft;
            // The group controls child sizes but does not force them to expand, so each button
            // keeps the width it is given.
            h.childControlWidth = true; h.childControlHeight = true;
            h.childForceExpandWidth = false; h.childForceExpandHeight = false;
            DetectiveUiKit.Layout(h, 64, -1, -1);
            m_Card = Group(card, false);
        }
        /// <summary>
        /// Each call replaces all the text, recolours the kicker with the accent, and rebuilds the
        /// buttons from scratch. With no buttons the card stays open until code calls HideCard.
        /// </summary>
        public void ShowCard(string kicker, string title, string body, Color accent, params (string label, Action on)[] buttons)
        {
            m_CardKicker.text = kicker;
            m_CardKicker.color = accent;
            m_CardTitle.text = title;
            m_CardBody.text = body;
            DetectiveUiKit.Clear(m_CardButtons);
            foreach (var (label, on) in buttons)
            {
                var call = on;
                // The click callback only runs the given action and does not hide the card, so an
                // action that should close the card must call HideCard itself.
                var b = DetectiveUiKit.Button(m_CardButtons, label, () => call(), 60, 26);
                DetectiveUiKit.Layout(b, 60, -1, 330);
            }
            SetVisible(m_Card, true);
            StartCoroutine(Pop(m_Card.transform));
        }
        public void HideCard() => SetVisible(m_Card, false);
        /// <summary>
        /// Scales the card from 94% to full size over 0.22 s with a cubic ease-out. At u = 0.5, k =
        /// 0.875 and the scale is about 0.9875.
        /// </summary>
        static IEnumerator Pop(Transform t)
        {
            for (float u = 0; u < 1; u += Time.unscaledDeltaTime / 0.22f)
            {
                float k = 1 - Mathf.Pow(1 - u, 3);
                t.localScale = Vector3.one * Mathf.Lerp(0.94f, 1, k);
                yield return null;
            }
            // The loop can stop with u just below 1, so the scale is set exactly to one at the
            // end.
            t.localScale = Vector3.one;
        }

        void BuildFade()
        {
            var fade = DetectiveUiKit.Stretch(m_Root, "Fade");
            fade.gameObject.AddComponent<Image>().color = new Color(0.02f, 0.02f, 0.03f, 1f);
            // The fade layer starts fully opaque, so the game opens on black until FadeTo lifts
            // it. It never blocks raycasts, so the layers beneath stay clickable even under the
            // fade.
            m_Fade = Group(fade, true);
            m_Fade.blocksRaycasts = false;
        }
        /// <summary>
        /// Must be run as a coroutine. Alpha follows a smoothstep curve from the current value; at
        /// u = 0.25 the curve is 0.15625. With seconds at zero the loop is skipped and alpha snaps
        /// to the target.
        /// </summary>
        public IEnumerator FadeTo(float alpha, float seconds)
        {
            float from = m_Fade.alpha;
            for (float t = 0; t < seconds; t += Time.unscaledDeltaTime)
            {
                float u = t / seconds;
                m_Fade.alpha = Mathf.Lerp(from, alpha, u * u * (3 - 2 * u));
                yield return null;
            }
            m_Fade.alpha = alpha;
        }
    }
}
