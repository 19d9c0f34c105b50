/*
 * Builds the whole menu canvas in code and drives the title sequence. Build makes a canvas,
 * attaches this component and calls Make, which creates the title card, settings, credits, pause
 * and legends sheets and leaves them all hidden. Run is a coroutine that plays the splash, fades
 * the title in, waits until m_Begin is set by a button or a key, fades the title out and restores
 * the HUD. The InTitle and Paused flags decide what Update, SetPaused, Show and OnApplicationFocus
 * are allowed to do. Settings are written to PlayerPrefs, and ApplySavedQuality reads them back.
 * Fades and the camera drift use unscaled time, so they keep running while pausing holds
 * Time.timeScale at 0.
 */
using System.Collections;
using DorbeBex.Splash;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Slider = UnityEngine.UI.Slider;

namespace DorbeBex
{
    /// <summary>
    /// Title screen, pause menu, settings and credits. One component, built in code.
    /// </summary>
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Assigned by Build before Make runs; Make and PlaySplash parent everything under its
        /// transform.
        /// </summary>
        Canvas m_Canvas;
        /// <summary>
        /// m_Buttons is a child of m_Title, so hiding the title card hides the main buttons too;
        /// Show and SetPaused switch the sheets on and off.
        /// </summary>
        GameObject m_Title, m_Buttons, m_Settings, m_Credits, m_Pause;
        CanvasGroup m_TitleGroup;
        /// <summary>
        /// Cleared when Run reaches the title and set by the "Open the shop" button or by
        /// Keys.Continue; Run leaves its title loop as soon as it is true.
        /// </summary>
        bool m_Begin;
        /// <summary>
        /// Supplied through SetQuitToTitle and invoked by the Restart button; if it was never set,
        /// the null-conditional call does nothing.
        /// </summary>
        System.Action m_OnQuitToTitle;

        /// <summary>
        /// True from SetPaused(true) until SetPaused(false); Show checks it to bring the pause
        /// sheet back after settings close.
        /// </summary>
        public bool Paused { get; private set; }
        /// <summary>
        /// True from the end of the splash until the title has faded out; while it is true, Update
        /// and SetPaused do nothing and Show offers the main buttons.
        /// </summary>
        public bool InTitle { get; private set; }

        /// <summary>Relaxed clock: more time to think. Saved with the settings.</summary>
        public static bool Relaxed;

        // Book of Legends sheet.
        TextMeshProUGUI m_RunLabel, m_LegendsText;
        /// <summary>
        /// Filled again each time ShowLegends opens it; its Back button returns to the pause sheet,
        /// and SetPaused(false) closes it.
        /// </summary>
        GameObject m_Legends;

        /// <summary>
        /// Entries are joined with '|' and split in Make, so no entry may contain '|'; with seven
        /// entries, Random.Range(0, 7) picks an index from 0 to 6 because the int overload excludes
        /// the maximum.
        /// </summary>
        const string k_Proverbs =
            "Every seller swears. Inspect what they swear to.|" +
            "The lamp shows what daylight hides.|" +
            "A pledge kept is worth more than a pledge sold. Usually.|" +
            "Buyers bluff too. Know your piece before you call it.|" +
            "The one waiting in the hallway won't wait forever.|" +
            "The Order pays best for the curse it hunts.|" +
            "If the Guardia Civil is asking after something, don't buy it.";

        // ------------------------------------------------------------------
        public static MainMenu Build()
        {
            // m_Canvas must be assigned before Make, because every sheet is parented under
            // m_Canvas.transform.
            var canvas = Ui.Canvas("DorbeBex_Menu", 80);
            var menu = canvas.gameObject.AddComponent<MainMenu>();
            menu.m_Canvas = canvas;
            menu.Make();
            return menu;
        }

        /// <summary>
        /// Later siblings draw over earlier ones, so the creation order matters: the legends sheet,
        /// made last, draws over the pause sheet. Every sheet ends inactive, so nothing shows until
        /// Run turns the title on.
        /// </summary>
        void Make()
        {
            var root = m_Canvas.transform;

            // Title card --------------------------------------------------
            var title = Ui.Rect(root, "Title", Vector2.zero, Vector2.one,
                                new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero).gameObject;
            m_Title = title;
            // Run fades this group's alpha, which fades the whole card at once, buttons included.
            m_TitleGroup = title.AddComponent<CanvasGroup>();
            var backing = title.AddComponent<Image>();
            backing.color = new Color(0.05f, 0.03f, 0.02f, 0.35f);
            // The backing covers the full screen; it is kept off raycasts so it does not catch
            // pointer events on empty areas.
            backing.raycastTarget = false;
            // One shade panel on the left, behind the text.
            Ui.Panel(title.transform, "Shade", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                     Vector2.zero, new Vector2(1100f, 4000f),
                     new Color(0.04f, 0.02f, 0.02f, 0.55f)).raycastTarget = false;
            // The mark sits in the top left corner.
            var markRt = Ui.Rect(title.transform, "Mark",
                                 new Vector2(0f, 1f), new Vector2(0f, 1f),
                                 new Vector2(0f, 1f), new Vector2(104f, -40f), new Vector2(170f, 170f));
            var mark = markRt.gameObject.AddComponent<RawImage>();
            mark.texture = Resources.Load<Texture2D>("Art/DJMark_Glow");
            mark.raycastTarget = false;
            markRt.gameObject.AddComponent<Pulse>();

            var name = Ui.Label(title.transform, "Name", "CASA DE\nEMPEÑOS", 110f, Ui.GoldText,
                     TextAlignmentOptions.TopLeft, Ui.Serif,
                     new Vector2(0f, 1f), new Vector2(0f, 1f));
            // Title elements use a top-left anchor and pivot, so anchoredPosition counts from the
            // top-left corner and negative y moves down: name at -215, subtitle at -470, record at
            // -545, buttons at -585, proverb at -930.
            name.rectTransform.pivot = new Vector2(0f, 1f);
            name.rectTransform.sizeDelta = new Vector2(1000f, 260f);
            name.rectTransform.anchoredPosition = new Vector2(110f, -215f);
            // A negative line spacing pulls the two lines of the name closer together.
            name.lineSpacing = -18f;
            name.fontStyle = FontStyles.Bold;

            var sub = Ui.Label(title.transform, "Sub", "de Don José de la Piedra", 56f,
                               Ui.Cream, TextAlignmentOptions.TopLeft, Ui.Script, new Vector2(0f, 1f), new Vector2(0f, 1f));
            sub.rectTransform.pivot = new Vector2(0f, 1f);
            sub.rectTransform.sizeDelta = new Vector2(1000f, 80f);
            sub.rectTransform.anchoredPosition = new Vector2(116f, -470f);

            // Main menu --------------------------------------------------
            m_Buttons = Ui.Rect(title.transform, "Buttons",
                                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                                new Vector2(110f, -585f), new Vector2(520f, 330f)).gameObject;
            // MenuButton places button i at y = -i*78, giving 0, -78, -156 and -234; each button
            // is 66 tall, so the last one ends at -300, inside the 330-high container.
            MenuButton(m_Buttons.transform, "Open the shop", 0, () => { m_Begin = true; });
            MenuButton(m_Buttons.transform, "Settings", 1, () => { Show(m_Settings); });
            MenuButton(m_Buttons.transform, "Credits", 2, () => { Show(m_Credits); });
            MenuButton(m_Buttons.transform, "Quit", 3, Quit);

            // "Houses saved" and the best run, carried between sessions.
            var recordNote = "";
            // Any exception from PlayerPrefs is swallowed, and recordNote keeps whatever was built
            // so far; if it is still empty, the record label is never created.
            try
            {
                int runs = PlayerPrefs.GetInt("dj.runs", 0);
                int saved = PlayerPrefs.GetInt("dj.saved", 0);
                // best defaults to -1, so "never recorded" differs from "kept 0". Example: runs 5,
                // saved 2, best 40, caught 0 gives "Houses saved: 2 of 5   ·   best: kept 40
                // reales".
                int best = PlayerPrefs.GetInt("dj.best", -1);
                int caught = PlayerPrefs.GetInt("dj.lies", 0);
                if (runs > 0)
                    recordNote = $"Houses saved: {saved} of {runs}" +
                                 (best >= 0 ? $"   ·   best: kept {best} reales" : "") +
                                 (caught > 0 ? $"   ·   lies caught: {caught}" : "");

                var owned = PlayerPrefs.GetString("dj.legends", "");
                // Empty entries are dropped, so "a,,b," counts as 2; the denominator is the fixed
                // 7.
                int legends = owned.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
                if (legends > 0)
                    recordNote += $"   ·   legends in your book: {legends} of 7";
            }
            catch { }
            var proverbs = k_Proverbs.Split('|');
            var proverb = Ui.Label(title.transform, "Proverb",
                     "<i>“" + proverbs[Random.Range(0, proverbs.Length)] + "”</i>",
                     22f, Ui.Muted, TextAlignmentOptions.TopLeft, Ui.Body,
                     new Vector2(0f, 1f), new Vector2(0f, 1f));
            proverb.rectTransform.pivot = new Vector2(0f, 1f);
            proverb.rectTransform.sizeDelta = new Vector2(900f, 40f);
            proverb.rectTransform.anchoredPosition = new Vector2(116f, -930f);
            // The record label sits at -545, between the subtitle and the buttons.
            if (recordNote.Length > 0)
            {
                var record = Ui.Label(title.transform, "Record",
                     recordNote, 22f, Ui.Muted,
                     TextAlignmentOptions.TopLeft, Ui.Body,
                     new Vector2(0f, 1f), new Vector2(0f, 1f));
                record.rectTransform.pivot = new Vector2(0f, 1f);
                record.rectTransform.sizeDelta = new Vector2(1000f, 40f);
                record.rectTransform.anchoredPosition = new Vector2(116f, -545f);
            }

            var foot = Ui.Label(title.transform, "Foot", "A LARKSPUR STUDIO GAME   ·   DEMO   ·   MADE WITH UNITY",
                     20f, new Color(1f, .93f, .8f, .6f),
                     TextAlignmentOptions.BottomLeft, Ui.Serif, new Vector2(0f, 0f), new Vector2(0f, 0f));
            foot.rectTransform.pivot = Vector2.zero;
            foot.rectTransform.sizeDelta = new Vector2(1200f, 40f);
            foot.rectTransform.anchoredPosition = new Vector2(116f, 50f);

            // Settings sheet ---------------------------------------------
            m_Settings = Sheet(root, "Settings", 620f, 620f);
            Ui.Label(m_Settings.transform, "H", "SETTINGS", 44f, Ui.GoldText, TextAlignmentOptions.Top, Ui.Serif,
                     null, null, new Vector4(0f, 26f, 0f, 0f));
            // Each slider writes straight back through its setter lambda on every change.
            Slider(m_Settings.transform, "Master volume", 110f, Music.MasterVolume,
                   v => { Music.MasterVolume = v; });
            Slider(m_Settings.transform, "Music volume", 200f, Music.MusicVolume,
                   v => { Music.MusicVolume = v; });
            Toggle(m_Settings.transform, "Full screen", 290f, Screen.fullScreen,
                   v => { Screen.fullScreen = v; });
            // The toggle starts On exactly when the current quality index is 0; changing it goes
            // through SetHighQuality with saving on.
            Toggle(m_Settings.transform, "High-quality graphics", 370f, QualitySettings.GetQualityLevel() == 0,
                   v => { SetHighQuality(v, true); });
            Toggle(m_Settings.transform, "Relaxed clock (more time to think)", 450f, Relaxed,
                   v =>
                   {
                       Relaxed = v;
                       // Relaxed is set in memory first, so it takes effect even if saving throws;
                       // PlayerPrefs.Save writes the value to disk right away.
                       try
                       {
                           PlayerPrefs.SetInt("dj.relaxed", v ? 1 : 0);
                           PlayerPrefs.Save();
                       }
                       catch { }
                   });
            // Show(null) closes settings and credits, then shows the main buttons if the title is
            // up, or reopens the pause sheet if the game is paused.
            Ui.Button(m_Settings.transform, "Back", "Back", new Vector2(0.5f, 0), new Vector2(0, 50), new Vector2(200, 54), () => Show(null));
            m_Settings.SetActive(false);

            // Credits sheet ----------------------------------------------
            m_Credits = Sheet(root, "Credits", 960f, 720f);
            Ui.Label(m_Credits.transform, "H", "CREDITS", 44f, Ui.GoldText, TextAlignmentOptions.Top, Ui.Serif,
                     null, null, new Vector4(0f, 26f, 0f, 0f));
            Ui.Label(m_Credits.transform, "T",
                "<b>Larkspur Studio</b>\n" +
                "Game design, story, art direction, music and code\n\n" +
                "Built in Unity 6.7 on Unity's <i>Qualavo</i> sample (Unity Asset Store)\n" +
                "Legends drawn from Andalusian and Galician folklore: the Santa Compaña, the duende, the Candilejo, Susona, Mañara, the mal de ojo\n\n" +
                "Fonts: Cinzel, Pinyon Script and Outfit (SIL Open Font License)\n" +
                "Characters, animations and props: Quaternius (CC0)\n" +
                "Sounds: Kenney (CC0) and original synthesis; street textures and music by Larkspur Studio\n" +
                "Flamenco theme: \"Spanish Flamenco\" by rosewoodaudio (Pixabay Content License)\n\n" +
                "Some characters and sounds are placeholders in this demo.",
                24f, Ui.Cream, TextAlignmentOptions.Top, Ui.Body, null, null, new Vector4(50f, 110f, 50f, 110f));
            Ui.Button(m_Credits.transform, "Back", "Back", new Vector2(0.5f, 0f), new Vector2(0, 50), new Vector2(200, 54), () => Show(null));
            m_Credits.SetActive(false);

            // Pause overlay ----------------------------------------------
            m_Pause = Sheet(root, "Pause", 560f, 545f);
            // A full dim behind the pause sheet.
            var pauseDim = Ui.Panel(m_Pause.transform, "Dim", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                     Vector2.zero, new Vector2(6000, 6000), new Color(0f, 0f, 0f, 0.55f));
            // Children render after their parent's own Image, so this 6000x6000 dim would cover
            // the sheet's panel; the Backing, sized to the sheet, repaints the panel above the
            // dim.
            pauseDim.transform.SetAsFirstSibling();
            // Neither the dim nor the backing intercepts pointer events; only the buttons do.
            pauseDim.raycastTarget = false;
            var pauseBacking = Ui.Panel(m_Pause.transform, "Backing", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                     Vector2.zero, ((RectTransform)m_Pause.transform).sizeDelta, new Color(0.07f, 0.05f, 0.045f, 0.95f)); // dim panel so the dark Resume/Quit buttons read
            pauseBacking.transform.SetSiblingIndex(1);
            pauseBacking.raycastTarget = false;
            Ui.Label(m_Pause.transform, "H", "PAUSED", 44f, Ui.GoldText, TextAlignmentOptions.Top, Ui.Serif,
                     null, null, new Vector4(0f, 26f, 0f, 0f));
            // Stays empty until SetPaused(true) fills it with the run number.
            m_RunLabel = Ui.Label(m_Pause.transform, "Run", "", 18f, Ui.Muted, TextAlignmentOptions.Bottom,
                                  Ui.Body, null, null, new Vector4(0, 0, 0, 14));
            // Created under the root canvas and then reparented with worldPositionStays true, so
            // it keeps its place at the bottom of the screen but shows and hides with the pause
            // sheet.
            Ui.Panel(root, "PauseKeysBand", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                     new Vector2(0f, 23f), new Vector2(1500f, 52f), Ui.Paper)
              .transform.SetParent(m_Pause.transform, true);
            var keysWithButtons = "<b>E</b> open the shop · interact     "
                + "<b>I</b> inspect     <b>F</b> lamp     <b>L</b> liar!     "
                + "<b>A / D</b> price     <b>Enter</b> offer     <b>X</b> refuse     "
                + "<b>S D S A</b> carve the mark";
            // Its anchors span the full width and 2.5% to 6.8% of the root's height; like the
            // band, it keeps that placement after reparenting.
            var keys = Ui.Label(root, "PauseKeys", keysWithButtons, 20f, Ui.Cream,
                     TextAlignmentOptions.Center, Ui.Body,
                     new Vector2(0f, 0.025f), new Vector2(1f, 0.068f));
            keys.transform.SetParent(m_Pause.transform, true);
            // The pause buttons are 75 units apart, starting 130 below the top of the sheet.
            Ui.Button(m_Pause.transform, "Resume", "Resume", new Vector2(0.5f, 1), new Vector2(0, -130), new Vector2(320, 58), () => SetPaused(false));
            Ui.Button(m_Pause.transform, "Settings", "Settings", new Vector2(0.5f, 1), new Vector2(0, -205), new Vector2(320, 58),
                      () => { m_Pause.SetActive(false); Show(m_Settings); });
            Ui.Button(m_Pause.transform, "Legends", "Book of Legends", new Vector2(0.5f, 1), new Vector2(0, -280), new Vector2(320, 58), ShowLegends);
            Ui.Button(m_Pause.transform, "Restart", "Restart the demo", new Vector2(0.5f, 1), new Vector2(0, -355), new Vector2(320, 58),
                      () => { SetPaused(false); m_OnQuitToTitle?.Invoke(); });
            Ui.Button(m_Pause.transform, "Quit", "Quit", new Vector2(0.5f, 1), new Vector2(0, -430), new Vector2(320, 58), Quit);

            // Book of Legends, opened from the pause sheet.
            m_Legends = Sheet(root, "Legends", 1100f, 700f);
            var legendsDim = Ui.Panel(m_Legends.transform, "Dim", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                     Vector2.zero, new Vector2(6000, 6000), new Color(0f, 0f, 0f, 0.6f));
            legendsDim.transform.SetAsFirstSibling();
            legendsDim.raycastTarget = false;
            var legendsBacking = Ui.Panel(m_Legends.transform, "Backing", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                     Vector2.zero, new Vector2(1100f, 700f), new Color(0.07f, 0.05f, 0.045f, 0.95f));
            legendsBacking.transform.SetSiblingIndex(1);
            legendsBacking.raycastTarget = false;
            m_LegendsText = Ui.Label(m_Legends.transform, "T", "", 24f, Ui.Cream,
                                     TextAlignmentOptions.Top, Ui.Body, null, null, new Vector4(50, 40, 50, 110));
            // Auto-sizing between 14 and 26 lets a long book fit inside the 1100x700 sheet.
            m_LegendsText.enableAutoSizing = true;
            m_LegendsText.fontSizeMin = 14;
            m_LegendsText.fontSizeMax = 26;
            Ui.Button(m_Legends.transform, "Back", "Back", new Vector2(0.5f, 0), new Vector2(0, 50), new Vector2(200, 54),
                      () => { m_Legends.SetActive(false); m_Pause.SetActive(true); });
            m_Legends.SetActive(false);

            // Everything starts hidden, and the title waits for Run.
            m_Pause.SetActive(false);
            m_Title.SetActive(false);
        }

        /// <summary>
        /// Returns a fixed-size, semi-opaque panel centred on root, used as the base of every
        /// sheet.
        /// </summary>
        static GameObject Sheet(Transform root, string name, float w, float h)
        {
            return Ui.Panel(root, name, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                            Vector2.zero, new Vector2(w, h), new Color(.08f, .05f, .04f, 0.95f)).gameObject;
        }

        /// <summary>
        /// The fully transparent Image gives the Button a Graphic to receive raycasts. MenuHover is
        /// given the label, and every click plays Sfx.Ui before running the action.
        /// </summary>
        void MenuButton(Transform parent, string text, int i, System.Action onClick)
        {
            var rt = Ui.Rect(parent, text, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                             new Vector2(0, -i * 78f), new Vector2(520, 66));
            rt.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            var btn = rt.gameObject.AddComponent<Button>();
            var label = Ui.Label(rt, "Text", text.ToUpper(), 40, Ui.Cream, TextAlignmentOptions.MidlineLeft, Ui.Serif);
            rt.gameObject.AddComponent<MenuHover>().Label = label;
            btn.onClick.AddListener(() => { Sfx.Ui(); onClick(); });
        }

        /// <summary>
        /// Assembles a Unity Slider by hand. The label goes at (50, -y), and a 240x12 track goes at
        /// x 320, y -y-14 (y=110 puts the track at -124). Fill and Handle sit inside full-stretch
        /// area rects, where the Slider moves them for a value from 0 to 1.
        /// </summary>
        static void Slider(Transform parent, string label, float y, float value, System.Action<float> set)
        {
            Ui.Label(parent, label, label, 26f, Ui.Cream, TextAlignmentOptions.MidlineLeft, Ui.Body,
                     new Vector2(0f, 1f), new Vector2(0f, 1f)).rectTransform.Also(r =>
            {
                r.pivot = new Vector2(0f, 1f);
                r.sizeDelta = new Vector2(260, 40);
                r.anchoredPosition = new Vector2(50, -y);
            });

            var bg = Ui.Panel(parent, label + "Track", new Vector2(0f, 1f), new Vector2(0f, 1f),
                              new Vector2(320, -y - 14), new Vector2(240, 12), new Color(1, 1, 1, .15f));
            var slider = bg.gameObject.AddComponent<Slider>();
            var fill = Ui.Panel(Ui.Rect(bg.transform, "Fill Area", Vector2.zero, Vector2.one,
                                        new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero), "Fill", new Vector2(0, 0), new Vector2(0, 0),
                                Vector2.zero, Vector2.zero, Ui.GoldText);
            // The fill is anchored at its left edge; the Slider moves anchorMax.x to match the
            // value.
            fill.rectTransform.anchorMin = Vector2.zero;
            fill.rectTransform.anchorMax = new Vector2(0, 1);
            fill.rectTransform.pivot = new Vector2(0, .5f);
            var handle = Ui.Panel(Ui.Rect(bg.transform, "Handle Area", Vector2.zero, Vector2.one,
                                          new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero), "Handle", new Vector2(0, .5f), new Vector2(0, .5f),
                                  Vector2.zero, new Vector2(24, 32), Ui.Cream);
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.minValue = 0;
            slider.maxValue = 1;
            // The value is set before the listener is added, so this first assignment never calls
            // set.
            slider.value = value;
            slider.onValueChanged.AddListener(v => set(v));
        }

        /// <summary>Switches to the Desktop_High or Desktop_Low quality level, found by name.</summary>
        public static void SetHighQuality(bool high, bool save)
        {
            // Names must match exactly. If none matches, the quality stays the same, but the
            // choice is still saved when save is true. If several match, each is applied and the
            // last one wins.
            string wanted = high ? "Desktop_High" : "Desktop_Low";
            var names = QualitySettings.names;
            for (int i = 0; i < names.Length; i++)
                if (names[i] == wanted) QualitySettings.SetQualityLevel(i, true);
            if (save)
            {
                try
                {
                    PlayerPrefs.SetInt("dj.gfxHigh", high ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs with save false so nothing is rewritten. Quality changes only if a choice was ever
        /// saved, so a first launch keeps the default level. Each read has its own try, so a
        /// failure in one does not skip the other.
        /// </summary>
        public static void ApplySavedQuality()
        {
            try
            {
                if (PlayerPrefs.HasKey("dj.gfxHigh"))
                    SetHighQuality(PlayerPrefs.GetInt("dj.gfxHigh") == 1, false);
            }
            catch { }
            try
            {
                Relaxed = PlayerPrefs.GetInt("dj.relaxed", 0) == 1;
            }
            catch { }
        }

        /// <summary>
        /// The state lives in the captured local on and is never read back from its target. stamp
        /// is assigned once Ui.Button returns, before any click can happen, so the lambda always
        /// finds it. The label goes at x 50 and the button at x 390.
        /// </summary>
        static void Toggle(Transform parent, string label, float y, bool value, System.Action<bool> set)
        {
            bool on = value;
            TextMeshProUGUI stamp = null;
            var btn = Ui.Button(parent, label, "", new Vector2(0, 1), new Vector2(390, -y - 20), new Vector2(140, 46), () =>
            {
                on = !on;
                set(on);
                stamp.text = on ? "On" : "Off";
            });
            stamp = btn.GetComponentInChildren<TextMeshProUGUI>();
            stamp.text = on ? "On" : "Off";
            Ui.Label(parent, label + "L", label, 26f, Ui.Cream, TextAlignmentOptions.MidlineLeft, Ui.Body,
                     new Vector2(0f, 1f), new Vector2(0f, 1f)).rectTransform.Also(r =>
            {
                r.pivot = new Vector2(0f, 1f);
                r.sizeDelta = new Vector2(260, 40);
                r.anchoredPosition = new Vector2(50, -y);
            });
        }

        /// <summary>
        /// Settings and credits are each active only when named. The main buttons appear only on
        /// the title with no sheet open. The pause sheet is reopened only when closing to null
        /// while paused, and never hidden here.
        /// </summary>
        void Show(GameObject sheet)
        {
            m_Settings.SetActive(sheet == m_Settings);
            m_Credits.SetActive(sheet == m_Credits);
            m_Buttons.SetActive(sheet == null && InTitle);
            if (sheet == null && Paused) m_Pause.SetActive(true);
        }

        static void Quit()
        {
            // In the editor, Application.Quit has no effect.
            Application.Quit();
        }

        // ------------------------------------------------------------------
        public IEnumerator Run(Transform cameraDrift)
        {
            // The splash must finish before InTitle is set, so pausing stays possible while the
            // splash plays.
            yield return PlaySplash();
            // A pause taken during the splash holds the title back until the player resumes.
            while (Paused) yield return null;

            InTitle = true;
            m_Begin = false;
            var hud = FindAnyObjectByType<ShopHud>();
            // The HUD is hidden for the title and turned back on after the fade-out, if one was
            // found.
            if (hud) hud.gameObject.SetActive(false);

            m_Title.SetActive(true);
            // With InTitle now true, this shows the main buttons and hides both sheets.
            Show(null);
            Music.Play("theme_flamenco", .55f, 2f);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // A 1-second fade-in; alpha is set to exactly 1 afterwards because t can stop just
            // short of 1.
            float t = 0f;
            while (t < 1f)
            {
                m_TitleGroup.alpha = t;
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            m_TitleGroup.alpha = 1f;

            float drift = 0f;
            while (!m_Begin)
            {
                drift += Time.unscaledDeltaTime;
                // Pitch swings between -7 and -1 degrees over about 57 seconds (2π/0.11), while
                // yaw turns 2.2 degrees a second, a full circle in about 164 seconds.
                if (cameraDrift) cameraDrift.localRotation = Quaternion.Euler(
                    -4f + Mathf.Sin(drift * .11f) * 3f, drift * 2.2f, 0f);
                // The key is ignored while settings or credits are open, so pressing it there does
                // not start the game.
                if (Keys.Continue && !m_Settings.activeSelf && !m_Credits.activeSelf) m_Begin = true;
                yield return null;
            }

            Music.Play(null, 0f, 2.5f);
            t = 1f;
            // The fade-out runs 1.5 times faster, taking about 0.67 seconds.
            while (t > 0f)
            {
                m_TitleGroup.alpha = t;
                yield return null;
                t -= Time.unscaledDeltaTime * 1.5f;
            }
            m_Title.SetActive(false);
            // InTitle is cleared only after the fade, so pausing works again from this point.
            InTitle = false;
            if (hud) hud.gameObject.SetActive(true);
        }

        IEnumerator PlaySplash()
        {
            // A full-screen black card with its own CanvasGroup; the Inner rect is the host handed
            // to NuezSplash.
            var card = Ui.Rect(m_Canvas.transform, "Larkspur", Vector2.zero, Vector2.one,
                               new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            card.gameObject.AddComponent<Image>().color = Color.black;
            var group = card.gameObject.AddComponent<CanvasGroup>();
            var host = Ui.Rect(card, "Inner", Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

            NuezSplash show = null;
            // If construction throws, a warning is logged and show stays null; the loop then times
            // only the black card.
            try { show = new NuezSplash(host, QualavoProps.Instance ? QualavoProps.Instance.Script : null); }
            catch (System.Exception e) { Debug.LogWarning($"Larkspur splash: {e.Message}"); }
            Sfx.Pluck();

            // A short brand card; a key or a click cuts it short.
            const float k_HoldSeconds = 2.6f, k_FadeSeconds = 0.38f;
            float fadeAt = -1f;
            float t = 0f;
            while (true)
            {
                show?.Tick(t);
                // fadeAt is recorded once, on the first frame that reaches 2.6 seconds or sees a
                // key or click. Example: a skip at t=1.0 starts a fade that ends at about 1.38.
                if (fadeAt < 0f && (t >= k_HoldSeconds || Keys.Continue || Keys.Click)) fadeAt = t;
                if (fadeAt >= 0f)
                {
                    float a = (t - fadeAt) / k_FadeSeconds;
                    group.alpha = NuezSplash.FadeOut(Mathf.Clamp01(a));
                    // Alpha is set for the clamped final value before the loop breaks.
                    if (a >= 1f) break;
                }
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            // Destroying the card removes the host and whatever was built inside it.
            Object.Destroy(card.gameObject);
        }

        /// <summary>What the pause menu's restart button runs after unpausing.</summary>
        public void SetQuitToTitle(System.Action quitToTitle) => m_OnQuitToTitle = quitToTitle;

        /// <summary>
        /// Only in a built player, outside the title, and only when the game is not already paused.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            // Losing focus in a build pauses the shop.
            if (!focused && !Application.isEditor && !InTitle && !Paused)
                SetPaused(true);
        }

        void ShowLegends()
        {
            // Falls back to the placeholder text when there is no director or it returns an empty
            // string.
            var text = CasaDirector.Instance ? CasaDirector.Instance.BookOfLegends(true) : "";
            m_LegendsText.text = string.IsNullOrEmpty(text)
                ? "<size=120%><color=#ffd27a>BOOK OF LEGENDS</color></size>\n\nNo cursed thing has passed through the shop yet."
                : text;
            m_Pause.SetActive(false);
            m_Legends.SetActive(true);
        }

        public void SetPaused(bool on)
        {
            // Ignored on the title, so neither key presses nor focus loss can pause it.
            if (InTitle) return;
            Paused = on;
            m_Pause.SetActive(on);
            // The run label is refreshed on every pause, provided a director exists.
            if (on && m_RunLabel && CasaDirector.Instance)
                m_RunLabel.text = $"Run #{CasaDirector.Instance.RunSeed}  ·  every run has different lies and curses";
            if (!on)
            {
                // Unpausing also closes any sub-sheet that was left open.
                m_Settings.SetActive(false);
                m_Credits.SetActive(false);
                if (m_Legends) m_Legends.SetActive(false);
            }
            // A time scale of 0 freezes scaled time; this class's fades use unscaled time and keep
            // working.
            Time.timeScale = on ? 0f : 1f;
            AudioListener.pause = on;
            if (on)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (CasaDirector.Instance && CasaDirector.Instance.WantsCursorLocked)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

        }

        void Update()
        {
            if (InTitle) return;
            // Either device may be null when it is not connected; the checks below skip it.
            var k = Keyboard.current;
            var pad = Gamepad.current;
            // P always toggles the pause. Escape toggles it only when there is no director or the
            // director is not EscapeBusy. A gamepad's Start button also toggles it.
            if ((k != null && (k.pKey.wasPressedThisFrame ||
                 (k.escapeKey.wasPressedThisFrame && (CasaDirector.Instance == null || !CasaDirector.Instance.EscapeBusy)))) ||
                (pad != null && pad.startButton.wasPressedThisFrame))
                SetPaused(!Paused);
        }
    }
}
