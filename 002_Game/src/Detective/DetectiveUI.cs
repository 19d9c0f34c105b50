/*
 * Builds every overlay of the detective game in code during Awake, all on one screen-space canvas,
 * and exposes methods that fill and show those overlays. Each overlay is a CanvasGroup whose
 * alpha, raycast blocking and interactivity are switched together, and the Open and Showing
 * properties read that alpha, so hiding never deactivates anything. Game code pushes state in
 * through setters for the prompt, clock, sundown timer and orrery; the prompt fade and the sundown
 * pulse only move while these setters are called every frame. One-shot calls fill the dialogue,
 * pages, cards, choices and ending, and take callbacks that fire on clicks. Update drives only the
 * toast fade and the dialogue typewriter, and both run on unscaled time, so they keep moving when
 * Time.timeScale is zero.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace Game.Detective
{
    /// The detective panel, all of it: the case board top-left, the orrery clock
    /// top-right, dialogue and pages, a choice card.
    public sealed class DetectiveUI : MonoBehaviour
    {
        // --- Dialogue box -------------------------------------------------------

        private CanvasGroup m_Dialogue;
        /// <summary>
        /// Name and role share one row at the top of the speech column, the line sits below them,
        /// and the hint sits at the bottom.
        /// </summary>
        private TextMeshProUGUI m_DlgName, m_DlgRole, m_DlgText, m_DlgHint;
        private RectTransform m_DlgTopics;
        private CanvasGroup m_DlgTopicsGroup;
        /// <summary>
        /// The unscaled time at which the current line began typing. FinishLine pushes it far into
        /// the past, so the computed count stays at the full line.
        /// </summary>
        private float m_TypeStart;
        /// <summary>
        /// The visible character count of the current line, read from the TextMeshPro mesh; the
        /// typewriter never reveals more than this.
        /// </summary>
        private int m_TypeTotal;

        private void BuildDialogue()
        {
            // The box is anchored along the bottom edge across the full width. A width delta of
            // -280 pulls it in 140 on each side, and it is raised 40 and given a height of 330.
            var box = DetectiveUiKit.Rect(m_Root, "Dialogue", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(-280f, 330f));
            DetectiveUiKit.Panel(box, DetectiveUiKit.Ink);

            // Left column: who, and what they are saying.
            var speech = DetectiveUiKit.Rect(box, "Speech", new Vector2(0f, 0f), new Vector2(0.56f, 1f), new Vector2(0f, 0.5f), Vector2.zero, Vector2.zero);
            // The insets keep the text clear of the panel border: 44 on the left, 20 against the
            // divider, and 30 at the top and bottom.
            speech.offsetMin = new Vector2(44f, 30f);
            speech.offsetMax = new Vector2(-20f, -30f);

            m_DlgName = DetectiveUiKit.Text(speech, "Name", "", 34f, DetectiveUiKit.Gold, bold: true, align: TextAlignmentOptions.TopLeft);
            // Name and role occupy the same band, 0.78 to 1 of the column height. Because one is
            // aligned top-left and the other top-right, they share a single row.
            Place(m_DlgName.rectTransform, 0.78f, 1f);
            m_DlgRole = DetectiveUiKit.Text(speech, "Role", "", 19f, DetectiveUiKit.Muted, bold: true, align: TextAlignmentOptions.TopRight);
            Place(m_DlgRole.rectTransform, 0.78f, 1f);

            m_DlgText = DetectiveUiKit.Text(speech, "Text", "", 29f, DetectiveUiKit.Ivory, align: TextAlignmentOptions.TopLeft);
            m_DlgText.lineSpacing = 10f;
            // The spoken line fills 0.14 to 0.74 of the column, between the hint band below it and
            // the name row above it.
            Place(m_DlgText.rectTransform, 0.14f, 0.74f);

            m_DlgHint = DetectiveUiKit.Text(speech, "Hint", "", 18f, DetectiveUiKit.Muted, align: TextAlignmentOptions.BottomLeft);
            Place(m_DlgHint.rectTransform, 0f, 0.12f);

            // Right column: the witness's questions.
            var divider = DetectiveUiKit.Rect(box, "Divider", new Vector2(0.565f, 0.1f), new Vector2(0.565f, 0.9f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(2f, 0f));
            // The divider is a 2-unit-wide line at 0.565 of the box width, spanning the middle 80
            // percent of its height.
            divider.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.12f);

            // The question list starts at 0.575, just right of the divider, and runs to the right
            // edge with 24 of padding top and bottom.
            m_DlgTopics = DetectiveUiKit.Rect(box, "Topics", new Vector2(0.575f, 0f), new Vector2(1f, 1f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            m_DlgTopics.offsetMin = new Vector2(10f, 24f);
            m_DlgTopics.offsetMax = new Vector2(-30f, -24f);
            var topics = DetectiveUiKit.Column(m_DlgTopics.gameObject, 6f);
            topics.childAlignment = TextAnchor.MiddleLeft;
            // The topics have their own group so they can be hidden while a line types, while the
            // dialogue box itself stays open.
            m_DlgTopicsGroup = Group(m_DlgTopics, false);

            // The whole box starts hidden. LineTyping and TickDialogue both treat an alpha at or
            // below 0.5 as closed.
            m_Dialogue = Group(box, false);
        }

        /// <summary>
        /// Stretches the rect across the full width of its parent and vertically between two
        /// fractions of the parent's height, with no margins. For example, (0.14, 0.74) puts the
        /// text in the middle 60 percent.
        /// </summary>
        private static void Place(RectTransform rt, float yMin, float yMax)
        {
            rt.anchorMin = new Vector2(0f, yMin);
            rt.anchorMax = new Vector2(1f, yMax);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        public void OpenDialogue(string name, string role)
        {
            m_DlgName.text = name;
            // The role is shown in capitals whatever case the caller passes.
            m_DlgRole.text = role.ToUpperInvariant();
            SetVisible(m_Dialogue, true);
            // Opening a conversation always starts with the question list hidden; ShowTopics is
            // what brings it back.
            SetVisible(m_DlgTopicsGroup, false);
        }

        public void CloseDialogue()
        {
            SetVisible(m_Dialogue, false);
        }

        public void SayLine(string speaker, string text, bool narration)
        {
            // A null or empty speaker keeps whatever name is already shown, so narration lines can
            // leave the name alone.
            if (!string.IsNullOrEmpty(speaker))
            {
                m_DlgName.text = speaker;
            }

            m_DlgText.fontStyle = narration ? FontStyles.Italic : FontStyles.Normal;
            m_DlgText.color = narration ? DetectiveUiKit.Muted : DetectiveUiKit.Ivory;
            // Spoken lines are wrapped in curly quotes and drawn in ivory. Narration is drawn in
            // muted italics without quotes.
            m_DlgText.text = narration ? text : "“" + text + "”";

            // Type it out. ForceMeshUpdate gives us the character count synchronously.
            m_DlgText.ForceMeshUpdate();
            // The count includes the added quotes. For example, Hi becomes “Hi”, which is 4
            // characters and is fully typed after about 0.06 seconds at 70 per second.
            m_TypeTotal = m_DlgText.textInfo.characterCount;
            // Hiding every character and stamping the start time is what restarts the typewriter;
            // TickDialogue reveals the characters from here.
            m_DlgText.maxVisibleCharacters = 0;
            m_TypeStart = Time.unscaledTime;

            // The hint is reset on every line because ShowTopics replaces it with the question
            // hint.
            m_DlgHint.text = "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">Enter</color> or click to continue";
            // While a line is playing, the questions are hidden even if they were showing before.
            SetVisible(m_DlgTopicsGroup, false);
        }

        /// True while the current line is still appearing.
        public bool LineTyping => m_Dialogue.alpha > 0.5f && m_DlgText.maxVisibleCharacters < m_TypeTotal;

        /// Show the line in full. If it already is, the caller moves on.
        public void FinishLine()
        {
            // The line is shown in full at once.
            m_DlgText.maxVisibleCharacters = m_TypeTotal;
            // With a start 1000 seconds in the past, TickDialogue computes at least 70,000
            // characters and clamps to the total, so the line stays complete.
            m_TypeStart = -1000f;
        }

        private void TickDialogue()
        {
            // A closed dialogue freezes the typewriter, so the reveal does not advance while the
            // box is hidden.
            if (m_Dialogue == null || m_Dialogue.alpha < 0.5f)
            {
                return;
            }

            const float rate = 70f;
            // The count is elapsed unscaled time times 70, floored and capped at the line length.
            // For example, 0.5 seconds into a 100-character line shows 35 characters.
            int shown = Mathf.Min(m_TypeTotal, Mathf.FloorToInt((Time.unscaledTime - m_TypeStart) * rate));
            if (shown != m_DlgText.maxVisibleCharacters)
            {
                // The text is only touched when the count changes. A start time ahead of the clock
                // would give a negative count, which is clamped to zero.
                m_DlgText.maxVisibleCharacters = Mathf.Max(shown, 0);
            }
        }

        /// <summary>
        /// The labels, asked and fresh arrays are read by the same index, so asked and fresh need
        /// at least as many entries as labels. The pick callback receives the zero-based index, and
        /// leave is called from the final button.
        /// </summary>
        public void ShowTopics(string[] labels, bool[] asked, bool[] fresh, System.Action<int> pick, System.Action leave)
        {
            // The list is rebuilt on every call, so the old buttons are cleared before the new
            // ones are added.
            DetectiveUiKit.Clear(m_DlgTopics);

            for (int i = 0; i < labels.Length; i++)
            {
                // A for-loop variable is shared by every closure made in the loop, so each button
                // captures its own copy; without it, every button would call pick with
                // labels.Length.
                int index = i;
                // Fresh questions get a gold marker appended. Questions already asked are drawn
                // muted instead of ivory.
                string suffix = fresh[i] ? "  <color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">◆ new</color>" : "";
                var asked1 = asked[i] ? DetectiveUiKit.Muted : DetectiveUiKit.Ivory;
                // Buttons are numbered from 1 to match the number keys, while pick gets the
                // zero-based index. For example, the third question shows 3 and calls pick(2).
                DetectiveUiKit.Button(m_DlgTopics, "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">" + (i + 1) + "</color>   " + labels[i] + suffix, () => pick(index),
                    height: 44f, fontSize: 23f, color: asked1);
            }

            // The goodbye button is always added last, below every question.
            DetectiveUiKit.Button(m_DlgTopics, "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">Esc</color>  Goodbye", leave, height: 44f, fontSize: 23f, color: DetectiveUiKit.Muted);
            m_DlgHint.text = "Choose a question  ·  number keys or click";
            SetVisible(m_DlgTopicsGroup, true);
        }

        // --- Full-screen pages ----------------------------------------------------

        private CanvasGroup m_Page;
        private TextMeshProUGUI m_PageTitle;
        private RectTransform m_PageContent;
        private RectTransform m_PageFooter;

        /// <summary>
        /// This reads alpha only, so the page counts as closed whenever its group is hidden.
        /// </summary>
        public bool PageOpen => m_Page.alpha > 0.5f;

        private void BuildPage()
        {
            // A translucent dark backdrop covers the whole screen, and a 1600 by 900 card sits
            // centred on top of it.
            var root = DetectiveUiKit.Stretch(m_Root, "Page");
            root.gameObject.AddComponent<Image>().color = new Color(0.01f, 0.012f, 0.02f, 0.6f);

            var card = DetectiveUiKit.Rect(root, "Card", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1600f, 900f));
            DetectiveUiKit.Panel(card, DetectiveUiKit.InkSoft);

            m_PageTitle = DetectiveUiKit.Text(card, "Title", "", 46f, DetectiveUiKit.Gold, bold: true);
            m_PageTitle.rectTransform.anchorMin = new Vector2(0f, 1f);
            m_PageTitle.rectTransform.anchorMax = new Vector2(1f, 1f);
            m_PageTitle.rectTransform.pivot = new Vector2(0.5f, 1f);
            m_PageTitle.rectTransform.anchoredPosition = new Vector2(0f, -40f);
            // The title is pinned 40 below the top of the card, 70 tall, and inset 60 on each
            // side.
            m_PageTitle.rectTransform.sizeDelta = new Vector2(-120f, 70f);

            m_PageContent = DetectiveUiKit.Rect(card, "Content", Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            // The content insets leave 130 at the top for the title and 120 at the bottom for the
            // footer buttons. OpenPage repeats these exact values.
            m_PageContent.offsetMin = new Vector2(60f, 120f);
            m_PageContent.offsetMax = new Vector2(-60f, -130f);

            // The footer is a 60-tall row, raised 36 from the card's bottom edge and inset 60 on
            // each side.
            m_PageFooter = DetectiveUiKit.Rect(card, "Footer", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 36f), new Vector2(-120f, 60f));
            var footer = m_PageFooter.gameObject.AddComponent<HorizontalLayoutGroup>();
            footer.spacing = 18f;
            footer.childAlignment = TextAnchor.MiddleRight;
            footer.childControlWidth = true;
            footer.childControlHeight = true;
            // The row does not force children to expand, so each button keeps the width given in
            // AddPageButton, and the row packs them against the right edge.
            footer.childForceExpandWidth = false;
            footer.childForceExpandHeight = false;

            m_Page = Group(root, false);
        }

        /// <summary>
        /// Each call replaces the content area with a fresh, empty rect and returns it for the
        /// caller to fill. Footer buttons must be added with AddPageButton after this call, because
        /// the call clears the footer.
        /// </summary>
        public RectTransform OpenPage(string title)
        {
            m_PageTitle.text = title;
            var parent = m_PageContent.parent;
            // Destroy only takes effect at the end of the frame, so the old content is deactivated
            // first; otherwise it would still draw and lay out alongside the new content for that
            // frame.
            m_PageContent.gameObject.SetActive(false);
            Destroy(m_PageContent.gameObject);
            // These anchors and offsets must match BuildPage, or a reopened page would be laid out
            // differently from the first one.
            m_PageContent = DetectiveUiKit.Rect(parent, "Content", Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            m_PageContent.offsetMin = new Vector2(60f, 120f);
            m_PageContent.offsetMax = new Vector2(-60f, -130f);

            DetectiveUiKit.Clear(m_PageFooter);
            SetVisible(m_Page, true);
            return m_PageContent;
        }

        /// <summary>
        /// Appends one button to the current page's footer. The width defaults to 280 and the
        /// height is fixed at 58.
        /// </summary>
        public void AddPageButton(string label, System.Action onClick, Color? color = null, float width = 280f)
        {
            var btn = DetectiveUiKit.Button(m_PageFooter, label, onClick, height: 58f, fontSize: 24f, color: color);
            DetectiveUiKit.Layout(btn, height: 58f, width: width);
        }

        public void ClosePage()
        {
            SetVisible(m_Page, false);
        }

        /// <summary>
        /// Unlike PageOpen, this checks for null, so it is usable before BuildFun has run.
        /// </summary>
        public bool ChoiceOpen => m_Choice != null && m_Choice.alpha > 0.5f;

        private CanvasGroup m_Choice;
        private TextMeshProUGUI m_ChoiceKicker, m_ChoiceTitle, m_ChoiceBody;
        private RectTransform m_ChoiceButtons;
        /// <summary>
        /// The sundown panel is built under the HUD, so it disappears whenever the HUD is hidden.
        /// </summary>
        private RectTransform m_DaylightPanel;
        private TextMeshProUGUI m_Daylight;
        private Image m_DaylightBar;
        private TextMeshProUGUI m_TitlePremise;
        /// <summary>
        /// A single line of muted text at the bottom-left, set through SetEye.
        /// </summary>
        private TextMeshProUGUI m_Eye;
        private CanvasGroup m_Probe;
        private RawImage m_ProbeImage;
        private TextMeshProUGUI m_ProbeCaption;

        public void ShowProbe(Texture view, string caption)
        {
            // Without the probe panel or a texture, the call does nothing and keeps whatever was
            // last shown.
            if (m_Probe == null || view == null)
            {
                return;
            }

            m_ProbeImage.texture = view;
            m_ProbeCaption.text = caption;
            // SetVisible turns raycast blocking on, so it has to be switched off after that call
            // and not before.
            SetVisible(m_Probe, true);

            // It must never catch clicks meant for the game.
            m_Probe.blocksRaycasts = false;
        }

        public void HideProbe()
        {
            if (m_Probe != null)
            {
                SetVisible(m_Probe, false);
            }
        }

        private void BuildFun()
        {
            // The printed-card decision panel, hidden until a moment fires.
            var panel = DetectiveUiKit.Rect(m_Root, "Choice", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 70f), new Vector2(980f, 0f));
            // The choice card is pinned 70 above the bottom centre, 980 wide. Its height comes
            // from the size fitter below.
            DetectiveUiKit.Panel(panel, DetectiveUiKit.InkSoft);
            DetectiveUiKit.Column(panel.gameObject, 10f, 36);
            // It has to grow with its text, or a long dilemma runs off the card.
            panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            m_ChoiceKicker = DetectiveUiKit.Text(panel, "Kicker", "", 20f, DetectiveUiKit.Gold, bold: true);
            m_ChoiceTitle = DetectiveUiKit.Text(panel, "Title", "", 40f, DetectiveUiKit.Ivory, bold: true);
            m_ChoiceBody = DetectiveUiKit.Text(panel, "Body", "", 25f, DetectiveUiKit.Ivory);
            m_ChoiceBody.lineSpacing = 6f;

            // The zero-size rect is sized by the card's column layout; its own row layout only
            // arranges the option buttons.
            m_ChoiceButtons = DetectiveUiKit.Rect(panel, "Buttons", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            var row = m_ChoiceButtons.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 18f;
            row.childAlignment = TextAnchor.MiddleCenter;
            row.childControlWidth = true;
            row.childControlHeight = true;
            // Forcing width expansion makes the options share the row equally. With two options,
            // each takes half the width minus the 18 spacing.
            row.childForceExpandWidth = true;
            row.childForceExpandHeight = false;
            DetectiveUiKit.Layout(row, height: 70f);

            m_Choice = Group(panel, false);

            // The probe's camera, linked into this panel: what it is seeing, at the top
            // of the screen.
            var probe = DetectiveUiKit.Rect(m_Root, "ProbeView", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(300f, 340f));
            DetectiveUiKit.Panel(probe, DetectiveUiKit.Ink);
            m_ProbeCaption = DetectiveUiKit.Text(probe, "Caption", "", 15f, DetectiveUiKit.Gold, bold: true, align: TextAlignmentOptions.Top);
            m_ProbeCaption.rectTransform.anchorMin = new Vector2(0f, 1f);
            m_ProbeCaption.rectTransform.anchorMax = new Vector2(1f, 1f);
            m_ProbeCaption.rectTransform.pivot = new Vector2(0.5f, 1f);
            m_ProbeCaption.rectTransform.anchoredPosition = new Vector2(0f, -12f);
            m_ProbeCaption.rectTransform.sizeDelta = new Vector2(-24f, 40f);

            var viewRT = DetectiveUiKit.Rect(probe, "View", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 20f), new Vector2(256f, 256f));
            m_ProbeImage = viewRT.gameObject.AddComponent<RawImage>();
            // The image itself never takes clicks either; this pairs with the raycast switch in
            // ShowProbe.
            m_ProbeImage.raycastTarget = false;

            m_Probe = Group(probe, false);

            // The daily cycle: the time left until sundown.
            m_DaylightPanel = DetectiveUiKit.Rect(m_Hud.transform, "Daylight", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-36f, -160f), new Vector2(300f, 74f));
            // The sundown panel sits 160 below the top-right corner. The HUD clock starts 36 down
            // and is 112 tall, so it ends at 148, leaving a gap of 12.
            DetectiveUiKit.Panel(m_DaylightPanel, DetectiveUiKit.Ink);

            // The kicker and the time both fill the whole panel; one is aligned top-left and the
            // other middle-right, so they do not overlap.
            var dlKicker = DetectiveUiKit.Text(m_DaylightPanel, "Kicker", "SUNDOWN IN", 16f, DetectiveUiKit.Gold, bold: true, align: TextAlignmentOptions.TopLeft);
            dlKicker.rectTransform.anchorMin = Vector2.zero;
            dlKicker.rectTransform.anchorMax = Vector2.one;
            dlKicker.rectTransform.offsetMin = new Vector2(20f, 12f);
            dlKicker.rectTransform.offsetMax = new Vector2(-20f, -12f);

            m_Daylight = DetectiveUiKit.Text(m_DaylightPanel, "Time", "", 34f, DetectiveUiKit.Ivory, bold: true, align: TextAlignmentOptions.MidlineRight);
            m_Daylight.rectTransform.anchorMin = Vector2.zero;
            m_Daylight.rectTransform.anchorMax = Vector2.one;
            m_Daylight.rectTransform.offsetMin = new Vector2(20f, 8f);
            m_Daylight.rectTransform.offsetMax = new Vector2(-22f, -4f);

            // The bar is a 4-tall strip along the bottom of the panel, inset 20 on each side.
            // Being a horizontal filled image, it shrinks from the right as fillAmount drops.
            var barBG = DetectiveUiKit.Rect(m_DaylightPanel, "Bar", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(20f, 10f), new Vector2(-40f, 4f));
            m_DaylightBar = barBG.gameObject.AddComponent<Image>();
            m_DaylightBar.color = DetectiveUiKit.Gold;
            m_DaylightBar.type = Image.Type.Filled;
            m_DaylightBar.fillMethod = Image.FillMethod.Horizontal;

            // One line of text at the bottom of the screen.
            m_Eye = DetectiveUiKit.Text(m_Hud.transform, "Eye", "", 19f, DetectiveUiKit.Muted);
            // The pivot and anchor are both at the bottom-left, so the line starts 40 in and 36 up
            // from the screen corner, in a 700 by 30 box.
            m_Eye.rectTransform.pivot = new Vector2(0f, 0f);
            m_Eye.rectTransform.anchorMin = m_Eye.rectTransform.anchorMax = new Vector2(0f, 0f);
            m_Eye.rectTransform.anchoredPosition = new Vector2(40f, 36f);
            m_Eye.rectTransform.sizeDelta = new Vector2(700f, 30f);
        }

        /// <summary>
        /// Fills the decision card and rebuilds one button per option. The pick callback receives
        /// the zero-based index of the chosen option; the card stays up until HideChoice is called.
        /// </summary>
        public void ShowChoice(string kicker, string title, string body, string[] options, System.Action<int> pick)
        {
            m_ChoiceKicker.text = kicker;
            m_ChoiceTitle.text = title;
            m_ChoiceBody.text = body;

            DetectiveUiKit.Clear(m_ChoiceButtons);
            for (int i = 0; i < options.Length; i++)
            {
                int index = i;
                // As with the topics, the index is copied for each closure, and the shown number
                // is one higher than the index passed to pick.
                var btn = DetectiveUiKit.Button(m_ChoiceButtons, "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">" + (i + 1) + "</color>   " + options[i], () => pick(index), height: 64f, fontSize: 28f);
                DetectiveUiKit.Layout(btn, 64f, 1f, -1f);
            }

            SetVisible(m_Choice, true);
            // The card is shown at full alpha straight away, and only its scale is animated by
            // Pop.
            StartCoroutine(Pop(m_Choice.transform));
        }

        public void HideChoice()
        {
            SetVisible(m_Choice, false);
        }

        /// <summary>
        /// Meant to be called every frame. The last-minute pulse is computed from the current time
        /// on each call, so it only animates while calls keep coming.
        /// </summary>
        public void SetDaylight(float seconds, float total, bool running)
        {
            // Before BuildFun has run, the call is ignored.
            if (m_Daylight == null)
            {
                return;
            }

            // The clock only shows when the sun is actually going to go.
            m_DaylightPanel.gameObject.SetActive(running || seconds < total);

            // Negative time is shown as 0:00. The visibility test above uses the value before this
            // clamp.
            seconds = Mathf.Max(0f, seconds);
            int mins = (int)(seconds / 60f);
            // For example, 125.7 seconds gives 2 minutes and 5 seconds, shown as 2:05.
            int secs = (int)(seconds % 60f);
            m_Daylight.text = mins + ":" + secs.ToString("00");

            // Last minute: it beats. Last three: it goes red.
            float urgency = seconds < 60f ? 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f)) : 1f;
            // Under 60 seconds, the red blend pulses between 0.6 and 1, with |sin(4t)| peaking
            // about every 0.79 seconds. From 60 to 180 seconds it holds at 0.4, and above 180 the
            // text is plain ivory.
            m_Daylight.color = Color.Lerp(DetectiveUiKit.Ivory, DetectiveUiKit.Red, seconds < 60f ? urgency : (seconds < 180f ? 0.4f : 0f));
            // A total of zero or less shows an empty bar instead of dividing by zero.
            m_DaylightBar.fillAmount = total > 0f ? seconds / total : 0f;
            // The bar runs from red at zero to gold at 180 seconds and above. For example, 90
            // seconds is halfway between the two.
            m_DaylightBar.color = Color.Lerp(DetectiveUiKit.Red, DetectiveUiKit.Gold, Mathf.Clamp01(seconds / 180f));
        }

        public void SetEye(string text)
        {
            // The eye line only exists after BuildFun; until then the text is dropped.
            if (m_Eye != null)
            {
                m_Eye.text = text;
            }
        }

        public void SetPremise(string premise)
        {
            // This replaces the premise text built by BuildTitle, which starts out as
            // DetectiveCase.Premise.
            if (m_TitlePremise != null)
            {
                m_TitlePremise.text = premise;
            }
        }

        // --- The title screen, the hour on the orrery, the closing case card ------

        private void BuildTitle()
        {
            var root = DetectiveUiKit.Stretch(m_Root, "Title");
            root.gameObject.AddComponent<Image>().color = new Color(0.02f, 0.025f, 0.04f, 0.55f);

            // A full-height column 980 wide, 140 in from the left edge. Lower-left alignment
            // stacks its text toward the bottom of the screen.
            var col = DetectiveUiKit.Rect(root, "Column", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(140f, 0f), new Vector2(980f, 0f));
            var layout = DetectiveUiKit.Column(col.gameObject, 18f);
            layout.childAlignment = TextAnchor.LowerLeft;

            DetectiveUiKit.Text(col, "Kicker", "AN QUALAVO MYSTERY", 24f, DetectiveUiKit.Gold, bold: true);
            var headline = DetectiveUiKit.Text(col, "Headline", DetectiveCase.Title.ToUpperInvariant(), 96f, DetectiveUiKit.Ivory, bold: true);
            headline.characterSpacing = 10f;
            // The headline never wraps, so a long case title runs wider than the column instead of
            // breaking onto two lines.
            headline.textWrappingMode = TextWrappingModes.NoWrap;
            DetectiveUiKit.Layout(headline, 120f);

            var premise = DetectiveUiKit.Text(col, "Premise", DetectiveCase.Premise, 29f, DetectiveUiKit.Ivory);
            premise.lineSpacing = 10f;
            // The premise text is kept so SetPremise can replace it later.
            m_TitlePremise = premise;

            // An empty text given a 20 layout height serves only as a gap above the start prompt.
            DetectiveUiKit.Layout(DetectiveUiKit.Text(col, "Spacer", "", 10f, DetectiveUiKit.Ivory), 20f);
            DetectiveUiKit.Layout(DetectiveUiKit.Text(col, "Begin", "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">PRESS ENTER</color> TO TAKE THE CASE", 26f, DetectiveUiKit.Ivory, bold: true), 40f);
            DetectiveUiKit.Layout(DetectiveUiKit.Text(col, "Keys", "WASD move   ·   E talk, examine, use   ·   Tab notebook   ·   Esc leave   ·   Beat the sundown", 20f, DetectiveUiKit.Muted), 30f);

            // The title screen starts hidden; ShowTitle is what reveals it.
            m_Title = Group(root, false);
        }

        public void ShowTitle(bool show)
        {
            SetVisible(m_Title, show);
        }

        private CanvasGroup m_Title;

        private void BuildEnding()
        {
            var root = DetectiveUiKit.Stretch(m_Root, "Ending");
            root.gameObject.AddComponent<Image>().color = new Color(0.02f, 0.025f, 0.04f, 0.82f);

            // A centred 1100 by 760 column whose children are centred, so the title, body and
            // buttons stack in the middle of the screen.
            var col = DetectiveUiKit.Rect(root, "Column", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100f, 760f));
            var layout = DetectiveUiKit.Column(col.gameObject, 22f);
            layout.childAlignment = TextAnchor.MiddleCenter;

            m_EndingTitle = DetectiveUiKit.Text(col, "Title", "", 80f, DetectiveUiKit.Gold, bold: true, align: TextAlignmentOptions.Center);
            // The ending title never wraps.
            m_EndingTitle.textWrappingMode = TextWrappingModes.NoWrap;
            m_EndingBody = DetectiveUiKit.Text(col, "Body", "", 28f, DetectiveUiKit.Ivory, align: TextAlignmentOptions.Center);
            m_EndingBody.lineSpacing = 10f;

            // The button row is sized by the column layout. Its children keep their own widths,
            // centred with 20 between them.
            m_EndingButtons = DetectiveUiKit.Rect(col, "Buttons", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            var row = m_EndingButtons.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 20f;
            row.childAlignment = TextAnchor.MiddleCenter;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = false;
            DetectiveUiKit.Layout(row, height: 60f);

            m_Ending = Group(root, false);
        }

        /// <summary>
        /// The title takes the given colour, and the buttons are rebuilt on every call: the replay
        /// button always comes first and quit second.
        /// </summary>
        public void ShowEnding(string title, string body, Color color, System.Action replay, System.Action quit)
        {
            m_EndingTitle.text = title;
            m_EndingTitle.color = color;
            m_EndingBody.text = body;

            DetectiveUiKit.Clear(m_EndingButtons);
            var retry = DetectiveUiKit.Button(m_EndingButtons, "Take the case again", replay, height: 60f, fontSize: 26f);
            DetectiveUiKit.Layout(retry, 60f, -1f, 340f);
            var exit = DetectiveUiKit.Button(m_EndingButtons, "Quit", quit, height: 60f, fontSize: 26f);
            DetectiveUiKit.Layout(exit, 60f, -1f, 160f);

            SetVisible(m_Ending, true);
        }

        private CanvasGroup m_Ending;
        private TextMeshProUGUI m_EndingTitle;
        private TextMeshProUGUI m_EndingBody;
        private RectTransform m_EndingButtons;

        private void BuildOrrery()
        {
            // The orrery panel is 900 by 190, anchored 60 above the bottom centre.
            var panel = DetectiveUiKit.Rect(m_Root, "Orrery", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 60f), new Vector2(900f, 190f));
            DetectiveUiKit.Panel(panel, DetectiveUiKit.Ink);

            var kicker = DetectiveUiKit.Text(panel, "Kicker", "THE ORRERY", 20f, DetectiveUiKit.Gold, bold: true, align: TextAlignmentOptions.Top);
            kicker.rectTransform.anchorMin = Vector2.zero;
            kicker.rectTransform.anchorMax = Vector2.one;
            kicker.rectTransform.offsetMin = new Vector2(20f, 20f);
            kicker.rectTransform.offsetMax = new Vector2(-20f, -18f);

            // The hour text fills 0.35 to 0.85 of the panel height, between the kicker above and
            // the track below.
            m_OrreryHour = DetectiveUiKit.Text(panel, "Hour", "", 58f, DetectiveUiKit.Ivory, bold: true, align: TextAlignmentOptions.Center);
            m_OrreryHour.rectTransform.anchorMin = new Vector2(0f, 0.35f);
            m_OrreryHour.rectTransform.anchorMax = new Vector2(1f, 0.85f);
            m_OrreryHour.rectTransform.offsetMin = Vector2.zero;
            m_OrreryHour.rectTransform.offsetMax = Vector2.zero;

            // A row of hours with a gold sun on it, and a red mark where the murder was.
            var track = DetectiveUiKit.Rect(panel, "Track", new Vector2(0.08f, 0.26f), new Vector2(0.92f, 0.26f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(0f, 4f));
            // The track is a thin line from 8 to 92 percent of the panel width, at 26 percent of
            // its height. The crime tick and the sun are positioned along it by anchor.
            track.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.2f);

            var crime = DetectiveUiKit.Rect(track, "Crime", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4f, 22f));
            crime.gameObject.AddComponent<Image>().color = DetectiveUiKit.Red;
            // ShowOrrery finds this tick by this exact name. If the name changes, the lookup fails
            // and the tick stays at the left end.
            crime.name = "CrimeTick";

            // The sun starts at the left end of the track; SetOrreryHour moves it.
            m_OrrerySun = DetectiveUiKit.Rect(track, "Sun", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(20f, 20f));
            var sunImage = m_OrrerySun.gameObject.AddComponent<Image>();
            sunImage.color = DetectiveUiKit.Gold;
            // With a card sprite assigned, the sun is drawn sliced from it. Without one, it is a
            // plain gold square.
            if (DetectiveUiKit.Card != null)
            {
                sunImage.sprite = DetectiveUiKit.Card;
                sunImage.type = Image.Type.Sliced;
                sunImage.pixelsPerUnitMultiplier = 0.4f;
            }

            var hint = DetectiveUiKit.Text(panel, "Hint", "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">A / D</color>  turn the hours     <color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">E</color>  step away", 20f, DetectiveUiKit.Muted, align: TextAlignmentOptions.Bottom);
            hint.rectTransform.anchorMin = Vector2.zero;
            hint.rectTransform.anchorMax = Vector2.one;
            hint.rectTransform.offsetMin = new Vector2(20f, 14f);
            hint.rectTransform.offsetMax = new Vector2(-20f, -14f);

            m_Orrery = Group(panel, false);
        }

        /// <summary>
        /// The min and max hours are stored even when hiding, and SetOrreryHour uses the stored
        /// range. Call this before SetOrreryHour so the sun and the crime tick share the same
        /// scale.
        /// </summary>
        public void ShowOrrery(bool show, float min, float max)
        {
            SetVisible(m_Orrery, show);
            m_OrreryMin = min;
            m_OrreryMax = max;

            // Put the crime where it is on the track.
            var crimeTick = m_OrrerySun.parent.Find("CrimeTick");
            // The tick is looked up as a sibling of the sun, under the track.
            if (crimeTick != null)
            {
                var rt = (RectTransform)crimeTick;
                // InverseLerp maps the hour to 0..1 and clamps it, so hours outside the range pin
                // to an end. For example, with a range of 7 to 17.5, hour 12 sits at 5/10.5, about
                // 0.48.
                float x = Mathf.InverseLerp(min, max, DetectiveCase.CrimeHour);
                rt.anchorMin = rt.anchorMax = new Vector2(x, 0.5f);
            }
        }

        /// <summary>
        /// These are the range used until the first ShowOrrery call.
        /// </summary>
        private float m_OrreryMin = 7f, m_OrreryMax = 17.5f;

        /// <summary>
        /// The text shows the target hour while the sun sits at the shown hour, so the sun can
        /// glide toward a value the label already reads.
        /// </summary>
        public void SetOrreryHour(float shown, float target)
        {
            m_OrreryHour.text = DetectiveCase.FormatHour(target);
            // Within 0.01 of the crime hour, the label turns gold, which allows for small float
            // drift in the target.
            m_OrreryHour.color = Mathf.Abs(target - DetectiveCase.CrimeHour) < 0.01f ? DetectiveUiKit.Gold : DetectiveUiKit.Ivory;
            float x = Mathf.InverseLerp(m_OrreryMin, m_OrreryMax, shown);
            m_OrrerySun.anchorMin = m_OrrerySun.anchorMax = new Vector2(x, 0.5f);
        }

        private CanvasGroup m_Orrery;
        private TextMeshProUGUI m_OrreryHour;
        private RectTransform m_OrrerySun;

        /// <summary>
        /// This checks for null as well as alpha, so the card can be queried before BuildCard has
        /// run.
        /// </summary>
        public bool CardOpen => m_CardGroup != null && m_CardGroup.alpha > 0.5f;

        /// <summary>
        /// These are copied into DetectiveUiKit at the start of Awake, before anything is built, so
        /// every element created afterwards uses them.
        /// </summary>
        [SerializeField] private TMP_FontAsset m_BodyFont;
        [SerializeField] private TMP_FontAsset m_DisplayFont;
        [SerializeField] private Sprite m_CardSprite;

        private RectTransform m_Root;
        private CanvasGroup m_Hud;
        private TextMeshProUGUI m_Objective;
        private TextMeshProUGUI m_Clock, m_ClockSub;
        private TextMeshProUGUI m_Prompt;
        private CanvasGroup m_PromptGroup;
        private TextMeshProUGUI m_Toast;
        private CanvasGroup m_ToastGroup;
        /// <summary>
        /// The unscaled time until which the toast stays up; Update fades it toward visible or
        /// hidden against this.
        /// </summary>
        private float m_ToastUntil;
        private Image m_Reticle;
        private CanvasGroup m_CardGroup;
        private TextMeshProUGUI m_CardKicker, m_CardTitle, m_CardBody;
        private Image m_CardAccent;
        /// <summary>
        /// The callback for the open card. It is cleared before it is invoked, so it runs at most
        /// once per ShowCard.
        /// </summary>
        private System.Action m_CardClosed;
        /// <summary>
        /// The whole-screen fade layer, built last so it draws over every other overlay.
        /// </summary>
        private CanvasGroup m_Fade;

        private void Awake()
        {
            // These are static, so they apply to everything built through DetectiveUiKit after
            // this point.
            DetectiveUiKit.Body = m_BodyFont;
            DetectiveUiKit.Display = m_DisplayFont;
            DetectiveUiKit.Card = m_CardSprite;

            var canvasGO = new GameObject("DetectiveCanvas", typeof(RectTransform));
            canvasGO.transform.SetParent(transform, false);
            var canvas = canvasGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 60 draws this overlay canvas above overlay canvases with a lower
            // order.
            canvas.sortingOrder = 60;

            var scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scaling is relative to 1920 by 1080. A match of 0.5 weighs width and height equally,
            // so all the unit sizes in this class are in that reference space.
            scaler.matchWidthOrHeight = 0.5f;
            canvasGO.AddComponent<GraphicRaycaster>();
            m_Root = (RectTransform)canvasGO.transform;

            // Later siblings draw on top, so this order stacks the ending over the title and the
            // fade over everything. BuildFun must come after BuildHud because it parents into the
            // HUD.
            BuildHud();
            BuildDialogue();
            BuildPage();
            BuildOrrery();
            BuildCard();
            BuildFun();
            BuildTitle();
            BuildEnding();
            BuildFade();
        }

        /// <summary>
        /// Adds a CanvasGroup to the component's object and sets its starting visibility. Every
        /// panel is shown and hidden through a group like this.
        /// </summary>
        private static CanvasGroup Group(Component c, bool visible)
        {
            var g = c.gameObject.AddComponent<CanvasGroup>();
            SetVisible(g, visible);
            return g;
        }

        /// <summary>
        /// Alpha, raycast blocking and interactivity switch together, so a hidden group neither
        /// draws nor catches clicks. Callers that must never catch clicks switch raycasts off again
        /// afterwards.
        /// </summary>
        public static void SetVisible(CanvasGroup g, bool visible)
        {
            g.alpha = visible ? 1f : 0f;
            g.blocksRaycasts = visible;
            g.interactable = visible;
        }

        private void BuildHud()
        {
            // The HUD is a full-screen layer that starts hidden; ShowHud reveals it.
            var hudRoot = DetectiveUiKit.Stretch(m_Root, "Hud");
            m_Hud = Group(hudRoot, false);

            // The case: top left.
            var obj = DetectiveUiKit.Rect(hudRoot, "Objective", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(36f, -36f), new Vector2(560f, 0f));
            // The case panel sits 36 in from the top-left, 560 wide, and grows downward with its
            // text.
            DetectiveUiKit.Panel(obj, DetectiveUiKit.Ink);
            DetectiveUiKit.Column(obj.gameObject, 4f, left: 22);
            obj.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            DetectiveUiKit.Text(obj, "Kicker", "THE CASE", 17f, DetectiveUiKit.Gold, bold: true);
            m_Objective = DetectiveUiKit.Text(obj, "Body", "", 24f, DetectiveUiKit.Ivory);

            // The clock: top right.
            var clock = DetectiveUiKit.Rect(hudRoot, "Clock", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-36f, -36f), new Vector2(300f, 112f));
            // The clock panel sits 36 in from the top-right, 300 by 112. Its kicker, hour and
            // sub-line all fill the panel with different alignments.
            DetectiveUiKit.Panel(clock, DetectiveUiKit.Ink);
            var kicker = DetectiveUiKit.Text(clock, "Kicker", "ORRERY TIME", 17f, DetectiveUiKit.Gold, bold: true, align: TextAlignmentOptions.TopRight);
            kicker.rectTransform.anchorMin = Vector2.zero;
            kicker.rectTransform.anchorMax = Vector2.one;
            kicker.rectTransform.offsetMin = new Vector2(20f, 16f);
            kicker.rectTransform.offsetMax = new Vector2(-22f, -16f);

            m_Clock = DetectiveUiKit.Text(clock, "Hour", "", 40f, DetectiveUiKit.Ivory, bold: true, align: TextAlignmentOptions.MidlineRight);
            m_Clock.rectTransform.anchorMin = Vector2.zero;
            m_Clock.rectTransform.anchorMax = Vector2.one;
            m_Clock.rectTransform.offsetMin = new Vector2(20f, 8f);
            m_Clock.rectTransform.offsetMax = new Vector2(-22f, -14f);

            m_ClockSub = DetectiveUiKit.Text(clock, "Sub", "", 18f, DetectiveUiKit.Muted, align: TextAlignmentOptions.BottomRight);
            m_ClockSub.rectTransform.anchorMin = Vector2.zero;
            m_ClockSub.rectTransform.anchorMax = Vector2.one;
            m_ClockSub.rectTransform.offsetMin = new Vector2(20f, 12f);
            m_ClockSub.rectTransform.offsetMax = new Vector2(-22f, -16f);

            // The context prompt: bottom centre.
            var promptRT = DetectiveUiKit.Rect(hudRoot, "Prompt", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 200f), new Vector2(720f, 60f));
            // The prompt sits 200 above the bottom centre. A dark outline keeps it readable
            // without a panel behind it.
            m_Prompt = DetectiveUiKit.Text(promptRT, "Text", "", 28f, DetectiveUiKit.Ivory, align: TextAlignmentOptions.Center);
            m_Prompt.rectTransform.anchorMin = Vector2.zero;
            m_Prompt.rectTransform.anchorMax = Vector2.one;
            m_Prompt.fontStyle = FontStyles.Bold;
            m_Prompt.outlineWidth = 0.18f;
            m_Prompt.outlineColor = new Color32(0, 0, 0, 200);
            // Only alpha is animated for the prompt, in SetPrompt, so it keeps the raycast and
            // interactable settings from Group.
            m_PromptGroup = Group(promptRT, false);

            // Toasts: top centre.
            var toastRT = DetectiveUiKit.Rect(hudRoot, "Toast", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(760f, 0f));
            // The toast sits 40 below the top centre, 760 wide, and grows with its text.
            DetectiveUiKit.Panel(toastRT, DetectiveUiKit.Ink);
            DetectiveUiKit.Column(toastRT.gameObject, 0f, 18);
            toastRT.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            m_Toast = DetectiveUiKit.Text(toastRT, "Text", "", 24f, DetectiveUiKit.Ivory, align: TextAlignmentOptions.Center);
            m_ToastGroup = Group(toastRT, false);
            // The toast fades in and out by alpha alone in Update, and it must never catch clicks.
            m_ToastGroup.blocksRaycasts = false;

            // A small reticle at the centre; it turns gold when something can be used.
            var retRT = DetectiveUiKit.Rect(hudRoot, "Reticle", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(8f, 8f));
            // The reticle is an 8 by 8 dot at the exact screen centre that ignores raycasts.
            m_Reticle = retRT.gameObject.AddComponent<Image>();
            m_Reticle.color = new Color(1f, 1f, 1f, 0.75f);
            m_Reticle.raycastTarget = false;
        }

        public void ShowHud(bool show)
        {
            SetVisible(m_Hud, show);
        }

        public void SetObjective(string text)
        {
            m_Objective.text = text;
        }

        /// Shows the hour, and a line under it, in the top-right clock.
        public void SetClock(float hour, string sub)
        {
            // The hour is formatted by DetectiveCase.FormatHour, the same formatting the orrery
            // uses.
            m_Clock.text = DetectiveCase.FormatHour(hour);
            m_ClockSub.text = sub;
        }

        public void SetPrompt(string text)
        {
            // A null or empty text means there is nothing to use.
            bool any = !string.IsNullOrEmpty(text);
            if (any)
            {
                // The old text is kept when the prompt empties, so it stays readable while fading
                // out.
                m_Prompt.text = "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">[E]</color>  " + text;
            }

            // Alpha moves 8 per second, so a full fade takes 0.125 seconds. It only advances while
            // the method is called every frame.
            m_PromptGroup.alpha = Mathf.MoveTowards(m_PromptGroup.alpha, any ? 1f : 0f, Time.unscaledDeltaTime * 8f);
            // The reticle colour switches instantly, gold when something can be used and
            // translucent white otherwise.
            m_Reticle.color = any ? DetectiveUiKit.Gold : new Color(1f, 1f, 1f, 0.75f);
        }

        public void Toast(string text, float seconds = 3.5f)
        {
            m_Toast.text = text;
            // A new toast replaces the text and restarts the deadline. For example, the default
            // 3.5 seconds keeps it up until 3.5 seconds from now.
            m_ToastUntil = Time.unscaledTime + seconds;
        }

        private void Update()
        {
            // The toast fades at 4 per second, so a full fade takes 0.25 seconds.
            m_ToastGroup.alpha = Mathf.MoveTowards(m_ToastGroup.alpha, Time.unscaledTime < m_ToastUntil ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            // The typewriter advances here once per frame, on unscaled time.
            TickDialogue();
        }

        private void BuildCard()
        {
            // The card is centred 40 above the screen middle, 820 wide, and its height grows with
            // its text.
            var panel = DetectiveUiKit.Rect(m_Root, "Card", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 40f), new Vector2(820f, 0f));
            DetectiveUiKit.Panel(panel, DetectiveUiKit.InkSoft);
            DetectiveUiKit.Column(panel.gameObject, 12f, 40);
            panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The accent is a 4-tall coloured strip at the top of the card, tinted by ShowCard.
            m_CardAccent = DetectiveUiKit.Rect(panel, "Accent", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
            DetectiveUiKit.Layout(m_CardAccent, 4f, -1f, -1f);

            m_CardKicker = DetectiveUiKit.Text(panel, "Kicker", "", 20f, DetectiveUiKit.Gold, bold: true);
            m_CardTitle = DetectiveUiKit.Text(panel, "Title", "", 44f, DetectiveUiKit.Ivory, bold: true);
            m_CardBody = DetectiveUiKit.Text(panel, "Body", "", 27f, DetectiveUiKit.Ivory);
            m_CardBody.lineSpacing = 8f;
            DetectiveUiKit.Layout(DetectiveUiKit.Text(panel, "Hint", "Press Enter or click to continue", 19f, DetectiveUiKit.Muted, align: TextAlignmentOptions.Right), 40f);

            // The whole card is one button with no visual transition, so a click anywhere on it
            // closes the card.
            var btn = panel.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(CloseCard);

            m_CardGroup = Group(panel, false);
        }

        /// <summary>
        /// Fills the card and stores onClosed, replacing any earlier callback without running it.
        /// The callback runs when the card is closed by a click or by a call to CloseCard.
        /// </summary>
        public void ShowCard(string kicker, string title, string body, Color accent, System.Action onClosed)
        {
            m_CardKicker.text = kicker;
            m_CardKicker.color = accent;
            m_CardAccent.color = accent;
            m_CardTitle.text = title;
            m_CardBody.text = body;
            m_CardClosed = onClosed;

            SetVisible(m_CardGroup, true);
            // Every show replays the pop-in scale animation.
            StartCoroutine(Pop(m_CardGroup.transform));
        }

        public void CloseCard()
        {
            // A second close does nothing, so the callback cannot fire twice.
            if (!CardOpen)
            {
                return;
            }

            SetVisible(m_CardGroup, false);
            var cb = m_CardClosed;
            // The callback is taken and cleared before it runs. If it opens a new card, the new
            // callback survives.
            m_CardClosed = null;
            cb?.Invoke();
        }

        // A letter landing on a desk: it grows in a touch, then settles.
        private static IEnumerator Pop(Transform t)
        {
            // Over 0.22 seconds the scale eases out from 0.94 to 1. For example, at k = 0.5 the
            // ease is 0.875 and the scale about 0.9875.
            float dur = 0.22f;
            // Progress advances by unscaled frame time, so the pop plays even when Time.timeScale
            // is zero.
            for (float k = 0f; k < 1f; k += Time.unscaledDeltaTime / dur)
            {
                // This is a cubic ease-out: fast at first, settling at the end.
                float e = 1f - Mathf.Pow(1f - k, 3f);
                t.localScale = Vector3.one * Mathf.Lerp(0.94f, 1f, e);
                yield return null;
            }
            // The last loop step can stop short of 1, so the scale is set exactly at the end.
            t.localScale = Vector3.one;
        }

        private void BuildFade()
        {
            var fade = DetectiveUiKit.Stretch(m_Root, "Fade");
            // The fade is an opaque, near-black full-screen layer.
            fade.gameObject.AddComponent<Image>().color = new Color(0.02f, 0.02f, 0.03f, 1f);
            // The fade starts fully visible, so the game opens on black until something fades it
            // out.
            m_Fade = Group(fade, true);
            // Even while opaque, the fade must not block clicks on the UI beneath it.
            m_Fade.blocksRaycasts = false;
        }

        /// Whole-screen fade.
        public IEnumerator FadeTo(float alpha, float seconds)
        {
            // The fade starts from whatever alpha is current, so an interrupted fade continues
            // from where it was.
            float from = m_Fade.alpha;
            // With zero or negative seconds, the loop is skipped and the target alpha is applied
            // at once.
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                float k = t / seconds;
                // Ease in and out.
                float e = k * k * (3f - 2f * k);
                // The smoothstep ease starts and ends slowly. For example, at k = 0.25, e = 0.0625
                // × 2.5, which is about 0.156.
                m_Fade.alpha = Mathf.Lerp(from, alpha, e);
                yield return null;
            }

            // The loop ends before t reaches seconds, so the exact target is set afterwards.
            m_Fade.alpha = alpha;
        }
    }
}
