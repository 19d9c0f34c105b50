/*
 * Builds the shop's whole screen-space HUD in code with Ui's helpers and drives its moving parts.
 * Build makes one canvas, attaches this component and lays out every element, all hidden except
 * the ledger and the crosshair. Later siblings draw over earlier ones: the counter's pieces (prompt,
 * mark guide, item card, haggle panel, dialogue) sit under the black fade, and the ledger, thought,
 * toast, tip, banner and title card sit over it, so the dawn's damage still reads on a dimmed
 * screen. Banner, toast, thought and tip each keep an end time that Update checks, fading out
 * over their last moments. Say types a line out in Update a character at a time; Revealing and
 * CompleteReveal let the caller's first press finish it. Fade is a coroutine the caller yields.
 * The seven button events are raised by the haggle panel's buttons and by a click on the
 * dialogue box; the caller subscribes and polls its own flags.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DorbeBex
{
    /// <summary>
    /// The shop's HUD: ledger, clock, prompt, toasts, banners, José's thoughts, once-only tips,
    /// the customer's dialogue, the item card, the haggle panel and the mark guide. One
    /// component, built in code.
    /// </summary>
    public class ShopHud : MonoBehaviour
    {
        /// <summary>
        /// Seconds per character of a typed line: the same 0.035 s the director gives a
        /// customer's mouth for each character, so the type keeps pace with the talking.
        /// </summary>
        const float k_SecondsPerChar = 0.035f;
        /// <summary>
        /// Timed texts fade out over this many seconds before their end.
        /// </summary>
        const float k_FadeOut = 0.4f;
        /// <summary>
        /// Prefix of the PlayerPrefs keys that remember which tips were shown, beside the other
        /// "dj." settings and records.
        /// </summary>
        const string k_TipPrefix = "dj.tip.";

        /// <summary>Raised by a click on the dialogue box.</summary>
        public event System.Action ContinuePressed;
        /// <summary>Raised by the haggle panel's buttons.</summary>
        public event System.Action OfferPressed, RefusePressed, InspectPressed, MinusPressed, PlusPressed, LiePressed;

        Canvas m_Canvas;
        GameObject m_Ledger, m_Crosshair, m_Prompt, m_Guide, m_Card, m_Haggle, m_Say, m_Title;
        TextMeshProUGUI m_LedgerText, m_ClockText, m_PromptText, m_GuideHead, m_CardTitle, m_CardBody;
        TextMeshProUGUI m_SayName, m_SayLine, m_SayMore, m_TitleHead, m_TitleBody;
        readonly TextMeshProUGUI[] m_GuideSteps = new TextMeshProUGUI[4];
        Image m_Fade;

        // Haggle panel.
        TextMeshProUGUI m_HagLabel, m_HagValue, m_ScaleText, m_PatienceText, m_Proof;
        RectTransform m_EstBand, m_TheirsMark, m_MineMark;
        GameObject m_PatienceRow, m_ClockBar, m_LiarButton;
        Image m_ClockFill;
        Image m_LiarFrame;
        TextMeshProUGUI m_LiarLabel;
        bool m_LieReady;

        // Timed texts: each group hides itself at its end time.
        CanvasGroup m_Banner, m_Toast, m_Thought, m_Tip;
        TextMeshProUGUI m_BannerHead, m_BannerSub, m_ToastText, m_ThoughtText, m_TipText;
        float m_BannerUntil, m_ToastUntil, m_ThoughtUntil, m_TipUntil;

        // Typewriter.
        int m_TypeTotal;
        float m_TypeT;
        float m_Voice;

        /// <summary>
        /// Keys already asked for in this HUD's life, so the haggle's call on every frame reads
        /// PlayerPrefs only once per key.
        /// </summary>
        readonly HashSet<string> m_TipsAsked = new HashSet<string>();

        // ------------------------------------------------------------------
        public static ShopHud Build()
        {
            // Below the menu's canvas (80), so the title and pause sheets draw over the HUD.
            var canvas = Ui.Canvas("DorbeBex_Hud", 40);
            var hud = canvas.gameObject.AddComponent<ShopHud>();
            hud.m_Canvas = canvas;
            hud.Make();
            return hud;
        }

        /// <summary>
        /// Creation order is draw order. Everything but the ledger and the crosshair ends
        /// hidden.
        /// </summary>
        void Make()
        {
            var root = m_Canvas.transform;

            // Crosshair: a small dot in the middle, for walking the house.
            var dot = Ui.Panel(root, "Crosshair", new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                               Vector2.zero, new Vector2(6f, 6f), new Color(1f, .95f, .85f, .8f));
            dot.raycastTarget = false;
            m_Crosshair = dot.gameObject;

            // Clock, top right; callers size its lines themselves.
            m_ClockText = Place(Ui.Label(root, "Clock", "", 34f, Ui.Cream, TextAlignmentOptions.TopRight, Ui.Serif,
                                         new Vector2(1f, 1f), new Vector2(1f, 1f)),
                                new Vector2(1f, 1f), new Vector2(-40f, -24f), new Vector2(460f, 150f));

            // Prompt band at the bottom.
            var prompt = Ui.Panel(root, "Prompt", new Vector2(.5f, 0f), new Vector2(.5f, 0f),
                                  new Vector2(0f, 20f), new Vector2(1500f, 52f), Ui.Paper);
            prompt.raycastTarget = false;
            m_Prompt = prompt.gameObject;
            m_PromptText = Ui.Label(prompt.transform, "Text", "", 22f, Ui.Cream, TextAlignmentOptions.Center, Ui.Body);
            m_Prompt.SetActive(false);

            MakeGuide(root);
            MakeCard(root);
            MakeHaggle(root);
            MakeSay(root);

            // The black fade over the counter's pieces.
            m_Fade = Ui.Rect(root, "Fade", Vector2.zero, Vector2.one, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero)
                       .gameObject.AddComponent<Image>();
            m_Fade.color = new Color(0f, 0f, 0f, 0f);
            m_Fade.raycastTarget = false;
            m_Fade.gameObject.SetActive(false);

            // Ledger, top left.
            var ledger = Ui.Panel(root, "Ledger", new Vector2(0f, 1f), new Vector2(0f, 1f),
                                  new Vector2(24f, -24f), new Vector2(560f, 96f), Ui.Paper);
            ledger.rectTransform.pivot = new Vector2(0f, 1f);
            ledger.raycastTarget = false;
            m_Ledger = ledger.gameObject;
            m_LedgerText = Ui.Label(ledger.transform, "Text", "", 24f, Ui.Cream, TextAlignmentOptions.MidlineLeft, Ui.Body,
                                    null, null, new Vector4(22f, 10f, 22f, 10f));

            // José's thoughts, above the dialogue box.
            m_Thought = Group(root, "Thought", new Vector2(0f, 0f), new Vector2(40f, 320f), new Vector2(1260f, 70f));
            m_ThoughtText = Ui.Label(m_Thought.transform, "Text", "", 28f, Ui.Cream, TextAlignmentOptions.BottomLeft, Ui.Body);
            m_ThoughtText.fontStyle = FontStyles.Italic;

            // Toast, top centre.
            m_Toast = Group(root, "Toast", new Vector2(.5f, 1f), new Vector2(0f, -40f), new Vector2(760f, 54f));
            Ui.Panel(m_Toast.transform, "Back", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                     new Vector2(760f, 54f), Ui.Paper).raycastTarget = false;
            m_ToastText = Ui.Label(m_Toast.transform, "Text", "", 24f, Ui.Cream, TextAlignmentOptions.Center, Ui.Body);

            // Tip, on the left under the ledger.
            m_Tip = Group(root, "Tip", new Vector2(0f, 1f), new Vector2(24f, -150f), new Vector2(460f, 220f));
            Ui.Panel(m_Tip.transform, "Back", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                     new Vector2(460f, 220f), Ui.Paper).raycastTarget = false;
            Ui.Label(m_Tip.transform, "H", "TIP", 20f, Ui.GoldText, TextAlignmentOptions.TopLeft, Ui.Serif,
                     null, null, new Vector4(22f, 14f, 22f, 0f)).characterSpacing = 4f;
            m_TipText = Ui.Label(m_Tip.transform, "Text", "", 22f, Ui.Cream, TextAlignmentOptions.TopLeft, Ui.Body,
                                 null, null, new Vector4(22f, 46f, 22f, 14f));
            m_TipText.enableAutoSizing = true;
            m_TipText.fontSizeMin = 14;
            m_TipText.fontSizeMax = 22;

            // Banner across the upper middle.
            m_Banner = Group(root, "Banner", new Vector2(.5f, .5f), new Vector2(0f, 170f), new Vector2(1920f, 260f));
            Ui.Panel(m_Banner.transform, "Band", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                     new Vector2(2400f, 260f), new Color(0f, 0f, 0f, .5f)).raycastTarget = false;
            m_BannerHead = Ui.Label(m_Banner.transform, "Title", "", 68f, Ui.GoldText, TextAlignmentOptions.Center, Ui.Serif,
                                    new Vector2(0f, .5f), new Vector2(1f, 1f));
            m_BannerSub = Ui.Label(m_Banner.transform, "Sub", "", 28f, Ui.Cream, TextAlignmentOptions.Top, Ui.Body,
                                   new Vector2(0f, 0f), new Vector2(1f, .5f), new Vector4(200f, 4f, 200f, 8f));
            m_BannerSub.enableAutoSizing = true;
            m_BannerSub.fontSizeMin = 16;
            m_BannerSub.fontSizeMax = 28;

            // Title card over everything: the story cards, the day's ledger and the ending.
            var title = Ui.Rect(root, "TitleCard", Vector2.zero, Vector2.one, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            var back = title.gameObject.AddComponent<Image>();
            back.color = new Color(.04f, .025f, .02f, .96f);
            back.raycastTarget = false;
            m_Title = title.gameObject;
            m_TitleHead = Ui.Label(title, "Title", "", 64f, Ui.GoldText, TextAlignmentOptions.Center, Ui.Serif,
                                   new Vector2(0f, .74f), new Vector2(1f, .9f));
            m_TitleHead.characterSpacing = 6f;
            m_TitleBody = Ui.Label(title, "Body", "", 30f, Ui.Cream, TextAlignmentOptions.Top, Ui.Body,
                                   new Vector2(.16f, .05f), new Vector2(.84f, .72f));
            m_TitleBody.enableAutoSizing = true;
            m_TitleBody.fontSizeMin = 16;
            m_TitleBody.fontSizeMax = 30;
            m_Title.SetActive(false);
        }

        /// <summary>The four strokes of the mark, with their keys, and a line for a wrong one.</summary>
        void MakeGuide(Transform root)
        {
            var guide = Ui.Panel(root, "MarkGuide", new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                                 new Vector2(0f, -260f), new Vector2(760f, 150f), Ui.Paper);
            guide.raycastTarget = false;
            m_Guide = guide.gameObject;
            m_GuideHead = Place(Ui.Label(guide.transform, "H", "", 24f, Ui.GoldText, TextAlignmentOptions.Center, Ui.Serif,
                                         new Vector2(.5f, 1f), new Vector2(.5f, 1f)),
                                new Vector2(.5f, 1f), new Vector2(0f, -12f), new Vector2(720f, 34f));
            // Steps 180 apart, centred: -270, -90, 90, 270.
            for (int i = 0; i < 4; i++)
                m_GuideSteps[i] = Place(Ui.Label(guide.transform, "Step" + i, "", 30f, Ui.Muted, TextAlignmentOptions.Top, Ui.Body,
                                                 new Vector2(.5f, 1f), new Vector2(.5f, 1f)),
                                        new Vector2(.5f, 1f), new Vector2(-270f + i * 180f, -52f), new Vector2(170f, 90f));
            m_Guide.SetActive(false);
        }

        /// <summary>The item card on the right, above the haggle panel.</summary>
        void MakeCard(Transform root)
        {
            var card = Ui.Panel(root, "Card", new Vector2(1f, 0f), new Vector2(1f, 0f),
                                new Vector2(-30f, 500f), new Vector2(540f, 400f), Ui.Paper);
            card.raycastTarget = false;
            m_Card = card.gameObject;
            m_CardTitle = Place(Ui.Label(card.transform, "Title", "", 34f, Ui.GoldText, TextAlignmentOptions.Center, Ui.Serif,
                                         new Vector2(.5f, 1f), new Vector2(.5f, 1f)),
                                new Vector2(.5f, 1f), new Vector2(0f, -16f), new Vector2(500f, 50f));
            m_CardBody = Ui.Label(card.transform, "Body", "", 22f, Ui.Cream, TextAlignmentOptions.TopLeft, Ui.Body,
                                  null, null, new Vector4(28f, 76f, 28f, 18f));
            m_CardBody.enableAutoSizing = true;
            m_CardBody.fontSizeMin = 14;
            m_CardBody.fontSizeMax = 22;
            m_Card.SetActive(false);
        }

        /// <summary>
        /// The haggle panel, bottom right: the caller's figure between minus and plus, the price
        /// scale, patience and its clock, and the four action buttons.
        /// </summary>
        void MakeHaggle(Transform root)
        {
            var panel = Ui.Panel(root, "Haggle", new Vector2(1f, 0f), new Vector2(1f, 0f),
                                 new Vector2(-30f, 110f), new Vector2(540f, 370f), Ui.Paper);
            m_Haggle = panel.gameObject;
            var p = panel.transform;
            var top = new Vector2(.5f, 1f);

            m_HagLabel = Place(Ui.Label(p, "Label", "", 22f, Ui.Muted, TextAlignmentOptions.Center, Ui.Body, top, top),
                               top, new Vector2(0f, -14f), new Vector2(480f, 30f));
            m_HagValue = Place(Ui.Label(p, "Value", "", 52f, Ui.GoldText, TextAlignmentOptions.Center, Ui.Serif, top, top),
                               top, new Vector2(0f, -44f), new Vector2(240f, 66f));
            Ui.Button(p, "Minus", "−", top, new Vector2(-170f, -78f), new Vector2(70f, 58f), () => MinusPressed?.Invoke());
            Ui.Button(p, "Plus", "+", top, new Vector2(170f, -78f), new Vector2(70f, 58f), () => PlusPressed?.Invoke());

            // The scale: a faint bar with the estimate as a band and a mark for each figure.
            var bar = Ui.Panel(p, "Scale", top, new Vector2(.5f, .5f), new Vector2(0f, -136f), new Vector2(460f, 10f),
                               new Color(1f, 1f, 1f, .15f));
            bar.raycastTarget = false;
            m_EstBand = Mark(bar.transform, "Estimate", new Color(Ui.GoldText.r, Ui.GoldText.g, Ui.GoldText.b, .45f));
            m_TheirsMark = Mark(bar.transform, "Theirs", new Color(1f, .54f, .48f));
            m_MineMark = Mark(bar.transform, "Mine", Ui.GoldText);
            m_ScaleText = Place(Ui.Label(p, "ScaleText", "", 20f, Ui.Cream, TextAlignmentOptions.Center, Ui.Body, top, top),
                                top, new Vector2(0f, -150f), new Vector2(510f, 30f));

            // Patience: pips, and under them the clock of the current turn.
            m_PatienceRow = Place(Ui.Label(p, "Patience", "", 22f, Ui.Cream, TextAlignmentOptions.Center, Ui.Body, top, top),
                                  top, new Vector2(0f, -188f), new Vector2(500f, 32f)).gameObject;
            m_PatienceText = m_PatienceRow.GetComponent<TextMeshProUGUI>();
            var clock = Ui.Panel(p, "PatienceClock", top, new Vector2(.5f, .5f), new Vector2(0f, -230f), new Vector2(300f, 8f),
                                 new Color(1f, 1f, 1f, .15f));
            clock.raycastTarget = false;
            m_ClockBar = clock.gameObject;
            m_ClockFill = Ui.Rect(clock.transform, "Fill", Vector2.zero, Vector2.one, new Vector2(.5f, .5f),
                                  Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
            m_ClockFill.color = Ui.GoldText;
            m_ClockFill.type = Image.Type.Filled;
            m_ClockFill.fillMethod = Image.FillMethod.Horizontal;
            m_ClockFill.raycastTarget = false;

            // Four buttons 126 apart: -189, -63, 63, 189.
            Ui.Button(p, "Offer", "Offer", top, new Vector2(-189f, -294f), new Vector2(118f, 54f), () => OfferPressed?.Invoke());
            Ui.Button(p, "Inspect", "Inspect", top, new Vector2(-63f, -294f), new Vector2(118f, 54f), () => InspectPressed?.Invoke());
            var liar = Ui.Button(p, "Liar", "Liar!", top, new Vector2(63f, -294f), new Vector2(118f, 54f), () => LiePressed?.Invoke(), Ui.Red);
            Ui.Button(p, "Refuse", "Refuse", top, new Vector2(189f, -294f), new Vector2(118f, 54f), () => RefusePressed?.Invoke());
            m_LiarButton = liar.gameObject;
            // Ui.Button's first child is its frame (the Rule), the second its label.
            m_LiarFrame = liar.transform.GetChild(0).GetComponent<Image>();
            m_LiarLabel = liar.GetComponentInChildren<TextMeshProUGUI>();
            m_Proof = Place(Ui.Label(p, "Proof", "proof in hand", 16f, Ui.GoldText, TextAlignmentOptions.Center, Ui.Body, top, top),
                            top, new Vector2(63f, -326f), new Vector2(160f, 24f));
            m_Proof.gameObject.SetActive(false);
            m_Haggle.SetActive(false);
        }

        /// <summary>The dialogue box, bottom left: the speaker, the line and a continue mark.</summary>
        void MakeSay(Transform root)
        {
            var box = Ui.Panel(root, "Say", new Vector2(0f, 0f), new Vector2(0f, 0f),
                               new Vector2(40f, 110f), new Vector2(1260f, 200f), Ui.Paper);
            box.rectTransform.pivot = Vector2.zero;
            m_Say = box.gameObject;
            // A click anywhere on the box continues, like the key.
            box.gameObject.AddComponent<Button>().onClick.AddListener(() => ContinuePressed?.Invoke());
            m_SayName = Place(Ui.Label(box.transform, "Name", "", 30f, Ui.GoldText, TextAlignmentOptions.TopLeft, Ui.Serif,
                                       new Vector2(0f, 1f), new Vector2(0f, 1f)),
                              new Vector2(0f, 1f), new Vector2(30f, -14f), new Vector2(1200f, 42f));
            m_SayLine = Ui.Label(box.transform, "Line", "", 28f, Ui.Cream, TextAlignmentOptions.TopLeft, Ui.Body,
                                 null, null, new Vector4(30f, 62f, 60f, 18f));
            m_SayMore = Place(Ui.Label(box.transform, "More", "▸", 26f, Ui.GoldText, TextAlignmentOptions.BottomRight, Ui.Body,
                                       new Vector2(1f, 0f), new Vector2(1f, 0f)),
                              new Vector2(1f, 0f), new Vector2(-20f, 12f), new Vector2(50f, 34f));
            m_Say.SetActive(false);
        }

        // ------------------------------------------------------------------
        // Small layout helpers.

        /// <summary>
        /// Gives a label anchored at one point its pivot, position and size there, in the way
        /// MainMenu places its title texts.
        /// </summary>
        static TextMeshProUGUI Place(TextMeshProUGUI t, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            var r = t.rectTransform;
            r.pivot = pivot;
            r.sizeDelta = size;
            r.anchoredPosition = pos;
            return t;
        }

        /// <summary>An empty rect with a CanvasGroup, for a timed text; it starts hidden.</summary>
        static CanvasGroup Group(Transform root, string name, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var g = Ui.Rect(root, name, anchor, anchor, anchor, pos, size).gameObject.AddComponent<CanvasGroup>();
            g.blocksRaycasts = false;
            g.gameObject.SetActive(false);
            return g;
        }

        /// <summary>A full-height strip on the scale bar, placed later by its x anchors.</summary>
        static RectTransform Mark(Transform bar, string name, Color color)
        {
            var r = Ui.Rect(bar, name, Vector2.zero, new Vector2(0f, 1f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            var img = r.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return r;
        }

        // ------------------------------------------------------------------
        // Fades and cards.

        /// <summary>
        /// Eases the black fade from where it is to alpha over the seconds, in game time; yield it
        /// from a coroutine. Zero seconds sets it at once.
        /// </summary>
        public IEnumerator Fade(float alpha, float seconds)
        {
            float from = m_Fade.color.a;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                SetFade(Mathf.Lerp(from, alpha, t / seconds));
                yield return null;
            }
            SetFade(alpha);
        }

        /// <summary>The fade object is off while clear.</summary>
        void SetFade(float a)
        {
            m_Fade.color = new Color(0f, 0f, 0f, a);
            m_Fade.gameObject.SetActive(a > 0f);
        }

        /// <summary>
        /// The full-screen card. A null title or body shows as empty, so TitleCard(true) alone
        /// is a blank dark card.
        /// </summary>
        public void TitleCard(bool on, string title = null, string body = null)
        {
            m_TitleHead.text = title ?? "";
            m_TitleBody.text = body ?? "";
            m_Title.SetActive(on);
        }

        /// <summary>The day, the purse and what is owed; a paid debt says so instead.</summary>
        public void Ledger(int day, int purse, int goal, bool paid)
        {
            m_LedgerText.text = $"<b>{Story.DayNames[day].ToUpper()}</b>\n" +
                                $"Purse <b>{purse}</b> reales   " +
                                (paid ? "<color=#9fdc94>Debt paid</color>"
                                      : $"<color=#bfae90>{Story.Creditor} wants {goal}</color>");
        }

        public void ShowLedger(bool on) => m_Ledger.SetActive(on);

        /// <summary>An empty text hides the clock.</summary>
        public void Clock(string text) => m_ClockText.text = text ?? "";

        /// <summary>An empty text hides the prompt band.</summary>
        public void Prompt(string text)
        {
            m_PromptText.text = text ?? "";
            m_Prompt.SetActive(!string.IsNullOrEmpty(text));
        }

        public void Crosshair(bool on) => m_Crosshair.SetActive(on);

        // ------------------------------------------------------------------
        // Timed texts.

        public void Banner(string title, string sub, float seconds)
        {
            m_BannerHead.text = title;
            m_BannerSub.text = sub ?? "";
            Show(m_Banner, ref m_BannerUntil, seconds);
        }

        public void Toast(string text, float seconds)
        {
            m_ToastText.text = text;
            Show(m_Toast, ref m_ToastUntil, seconds);
        }

        /// <summary>José's inner voice, in italics over the counter.</summary>
        public void Thought(string text, float seconds)
        {
            m_ThoughtText.text = text;
            Show(m_Thought, ref m_ThoughtUntil, seconds);
        }

        /// <summary>
        /// Shows the tip the first time its key is asked for, ever: the key is kept in PlayerPrefs
        /// like the menu's settings, so a tip read in one run stays quiet in the next. Later calls
        /// with the same key, such as the haggle's on every frame, do nothing.
        /// </summary>
        public void Tip(string onceKey, string text, float seconds)
        {
            if (!m_TipsAsked.Add(onceKey)) return;
            try
            {
                if (PlayerPrefs.GetInt(k_TipPrefix + onceKey, 0) == 1) return;
                PlayerPrefs.SetInt(k_TipPrefix + onceKey, 1);
                PlayerPrefs.Save();
            }
            catch { }
            m_TipText.text = text;
            Show(m_Tip, ref m_TipUntil, seconds);
        }

        static void Show(CanvasGroup g, ref float until, float seconds)
        {
            until = Time.time + seconds;
            g.alpha = 1f;
            g.gameObject.SetActive(true);
        }

        /// <summary>Fades a shown group over its last k_FadeOut seconds and hides it at its end.</summary>
        static void Tick(CanvasGroup g, float until)
        {
            if (!g.gameObject.activeSelf) return;
            float left = until - Time.time;
            if (left <= 0f) g.gameObject.SetActive(false);
            else g.alpha = Mathf.Clamp01(left / k_FadeOut);
        }

        // ------------------------------------------------------------------
        // Dialogue.

        /// <summary>
        /// Shows a customer's line under their name and title. A typed line appears a character
        /// at a time with a blip in the speaker's voice; an untyped one shows whole.
        /// </summary>
        public void Say(string name, string title, string line, bool typed, float voicePitch)
        {
            m_SayName.text = string.IsNullOrEmpty(title) ? name
                : $"{name}  <size=22><color=#bfae90>{title}</color></size>";
            m_SayLine.text = line;
            m_Voice = voicePitch;
            // The count comes without rich-text tags, as the characters are shown.
            m_SayLine.ForceMeshUpdate();
            m_TypeTotal = m_SayLine.textInfo.characterCount;
            m_TypeT = 0f;
            m_SayLine.maxVisibleCharacters = typed ? 0 : m_TypeTotal;
            m_Say.SetActive(true);
            m_SayMore.gameObject.SetActive(!typed);
        }

        public void HideSay() => m_Say.SetActive(false);

        /// <summary>True while a shown line is still typing out.</summary>
        public bool Revealing => m_Say.activeSelf && m_SayLine.maxVisibleCharacters < m_TypeTotal;

        /// <summary>Shows the rest of the line at once.</summary>
        public void CompleteReveal()
        {
            m_SayLine.maxVisibleCharacters = m_TypeTotal;
            m_SayMore.gameObject.SetActive(true);
        }

        /// <summary>
        /// Reveals the characters due by now. Every other new letter blips, so a line sounds like
        /// speech without a blip on each character; spaces and punctuation stay silent.
        /// </summary>
        void TypeOn()
        {
            if (!Revealing) return;
            m_TypeT += Time.deltaTime;
            int was = m_SayLine.maxVisibleCharacters;
            int shown = Mathf.Min(m_TypeTotal, Mathf.FloorToInt(m_TypeT / k_SecondsPerChar));
            if (shown == was) return;
            string text = m_SayLine.text;
            for (int i = was; i < shown; i++)
                if (i % 2 == 0 && i < text.Length && char.IsLetter(text[i]))
                {
                    Sfx.Blip(m_Voice, text[i]);
                    break;
                }
            m_SayLine.maxVisibleCharacters = shown;
            if (shown >= m_TypeTotal) m_SayMore.gameObject.SetActive(true);
        }

        // ------------------------------------------------------------------
        // Item card and haggle panel.

        public void Card(string title, string body)
        {
            m_CardTitle.text = title;
            m_CardBody.text = body;
            m_Card.SetActive(true);
        }

        public void HideCard() => m_Card.SetActive(false);

        /// <summary>
        /// What the card says about an item: its blurb, the customer's figure under the label
        /// ("Asking" when they sell, "They offer" when they buy), the estimate its found clues
        /// allow, what was paid for it, the claims sworn about it (a claim a found clue disproves
        /// is marked, a called one struck out), the clues found, and its curse once known.
        /// </summary>
        public static string CardText(PawnItem item, int price, string label)
        {
            var d = item.Def;
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(d.Blurb)) sb.Append("<i>").Append(d.Blurb).Append("</i>\n\n");
            sb.Append($"{label}: <b>{price} reales</b>\n");
            var est = item.Estimate();
            sb.Append($"<color=#bfae90>Your estimate: {est.x}–{est.y} reales</color>\n");
            // Example: paid 40, offered 90 gives "You paid 40 (+50)".
            if (item.PaidPrice > 0)
            {
                int margin = price - item.PaidPrice;
                sb.Append($"<color=#bfae90>You paid {item.PaidPrice}</color> " +
                          (margin >= 0 ? $"<color=#7fcf7f>(+{margin})</color>" : $"<color=#ff8a7a>({margin})</color>") + "\n");
            }
            if (!string.IsNullOrEmpty(item.PledgedBy))
                sb.Append($"<color=#bfae90>Pledged by {item.PledgedBy}</color>\n");
            if (d.Claims != null && d.Claims.Length > 0)
            {
                sb.Append("\n<size=80%><color=#ffd27a>THEY SWEAR</color></size>\n");
                foreach (var claim in d.Claims)
                {
                    if (item.Called.Contains(claim))
                        sb.Append($"<s>“{claim}”</s>  <color=#ff8a7a>lie called</color>\n");
                    else if (Disproved(item, claim))
                        sb.Append($"“{claim}”  <color=#ff8a7a>a lie: you have proof</color>\n");
                    else
                        sb.Append($"“{claim}”\n");
                }
            }
            if (item.Found.Count > 0)
            {
                sb.Append("\n<size=80%><color=#ffd27a>FOUND</color></size>\n");
                foreach (var i in item.Found) sb.Append("· ").Append(d.Clues[i].Label).Append('\n');
            }
            if (item.Sealed)
                sb.Append("\n<color=#ffd27a>Sealed under your mark: a relic.</color>");
            else if (item.CurseKnown)
                sb.Append($"\n<color=#c9a2ff>Cursed: it {d.CurseName}.</color>");
            return sb.ToString().TrimEnd();
        }

        /// <summary>Whether a found clue exposes this claim.</summary>
        static bool Disproved(PawnItem item, string claim)
        {
            foreach (var i in item.Found)
                if (item.Def.Clues[i].Exposes == claim) return true;
            return false;
        }

        /// <summary>
        /// Shows or hides the haggle panel. The label names the caller's figure ("Your offer",
        /// "Your price"); the liar button shows only when a lie can be called. Patience and its
        /// clock stay hidden on each opening until their first values come.
        /// </summary>
        public void Haggle(bool on, string label = null, bool showLiar = false)
        {
            if (on && !m_Haggle.activeSelf)
            {
                m_PatienceRow.SetActive(false);
                m_ClockBar.SetActive(false);
            }
            if (label != null) m_HagLabel.text = label;
            m_LiarButton.SetActive(showLiar);
            m_Proof.gameObject.SetActive(showLiar && m_LieReady);
            m_Haggle.SetActive(on);
        }

        /// <summary>The caller's own figure, between minus and plus.</summary>
        public void OfferValue(int value) => m_HagValue.text = $"{value} r";

        /// <summary>
        /// Places the estimate band and the two figures on one scale running from the lowest to
        /// the highest of them, with a tenth of the span spare at each end.
        /// </summary>
        public void Scale(int estLo, int estHi, int theirs, int mine, bool sellMode)
        {
            float lo = Mathf.Min(estLo, Mathf.Min(theirs, mine));
            float hi = Mathf.Max(estHi, Mathf.Max(theirs, mine));
            float pad = Mathf.Max(1f, (hi - lo) * .1f);
            lo -= pad;
            hi += pad;
            // Example: estimate 30-60, theirs 45, mine 30 gives a scale of 27-63; the band spans
            // 0.08 to 0.92 and their mark sits at 0.5.
            m_EstBand.anchorMin = new Vector2(Mathf.InverseLerp(lo, hi, estLo), 0f);
            m_EstBand.anchorMax = new Vector2(Mathf.InverseLerp(lo, hi, estHi), 1f);
            SetMark(m_TheirsMark, Mathf.InverseLerp(lo, hi, theirs));
            SetMark(m_MineMark, Mathf.InverseLerp(lo, hi, mine));
            m_ScaleText.text = $"<color=#ffd27a>worth {estLo}–{estHi}</color>      " +
                               $"<color=#ff8a7a>{(sellMode ? "they offer" : "asking")} {theirs}</color>      you {mine}";
        }

        /// <summary>A 4-wide mark, taller than the bar, at x on the bar.</summary>
        static void SetMark(RectTransform m, float x)
        {
            m.anchorMin = new Vector2(x, 0f);
            m.anchorMax = new Vector2(x, 1f);
            m.sizeDelta = new Vector2(4f, 18f);
        }

        /// <summary>Filled pips for the patience left, hollow ones for what is spent.</summary>
        public void Patience(int current, int max)
        {
            m_PatienceText.text = "Patience  " + new string('●', Mathf.Min(current, max)) +
                                  new string('○', Mathf.Max(0, max - current));
            m_PatienceRow.SetActive(true);
        }

        /// <summary>The share of the current patience turn still left, 1 at its start.</summary>
        public void PatienceClock(float fraction)
        {
            m_ClockFill.fillAmount = fraction;
            m_ClockBar.SetActive(true);
        }

        /// <summary>With proof in hand the liar button brightens and says so.</summary>
        public void LieReady(bool ready)
        {
            m_LieReady = ready;
            m_LiarFrame.color = ready ? Ui.GoldText : new Color(Ui.Red.r, Ui.Red.g, Ui.Red.b, .7f);
            m_LiarLabel.color = ready ? Ui.GoldText : Color.Lerp(Ui.Cream, Ui.Red, .55f);
            m_Proof.gameObject.SetActive(ready && m_LiarButton.activeSelf);
        }

        // ------------------------------------------------------------------
        // Mark guide.

        /// <summary>
        /// The four strokes in order with their keys and names: carved ones in gold, the next in
        /// cream, the rest muted. A wrong stroke says the mark was wiped.
        /// </summary>
        public void MarkGuide(bool on, int carved, bool wrong)
        {
            m_Guide.SetActive(on);
            if (!on) return;
            m_GuideHead.text = wrong ? "<color=#ff8a7a>Wrong stroke: the mark is wiped. Start again.</color>"
                                     : "CARVE YOUR MARK";
            for (int i = 0; i < 4; i++)
            {
                m_GuideSteps[i].text = $"<b>{Key(DJMark.Strokes[i])}</b>\n<size=18>{DJMark.Names[i]}</size>";
                m_GuideSteps[i].color = i < carved ? Ui.GoldText : i == carved ? Ui.Cream : Ui.Muted;
            }
        }

        /// <summary>The keyboard key Keys.StrokePressed reads for a stroke.</summary>
        static string Key(Stroke s)
        {
            switch (s)
            {
                case Stroke.Down: return "S";
                case Stroke.Up: return "W";
                case Stroke.Left: return "A";
                default: return "D";
            }
        }

        // ------------------------------------------------------------------
        void Update()
        {
            TypeOn();
            Tick(m_Banner, m_BannerUntil);
            Tick(m_Toast, m_ToastUntil);
            Tick(m_Thought, m_ThoughtUntil);
            Tick(m_Tip, m_TipUntil);
        }
    }
}
