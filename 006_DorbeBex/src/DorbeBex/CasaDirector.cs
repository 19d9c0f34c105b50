/*
 * Runs a whole play session as one long coroutine begun in Start. It finds the player, camera rig,
 * sky and orrery already in the scene, builds the shop, HUD, Inspector and NightWatch, and draws
 * all three days of customers from one seed. It then loops day, close, night and dawn until the
 * third day, which ends in the debt count. Each customer goes through Serve, which walks them in,
 * lets a missed curse wake, then runs BuyFrom or SellTo. Both hand their rules to the shared
 * Haggle loop as closures over local ask, reserve and patience. The purse, Stock, the tallies and
 * the m_Fates map are shared state that the day ledger, the ending card and the saved PlayerPrefs
 * totals all read back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.BuildingBlocks.Gameplay;

namespace DorbeBex
{
    /// Runs the shop: the title and cold open, three days of customers at the counter,
    /// the nights in between, and the final reckoning with Mendoza.
    public class CasaDirector : MonoBehaviour
    {
        /// Seed for the run's customers and curses; a negative value picks one at random.
        public int RunSeed = -1;

        /// <summary>
        /// The testing flags are read only once, inside Start. SkipIntro bypasses the title menu,
        /// the cold open and the intro cards together.
        /// </summary>
        [Header("Testing")]
        public bool SkipIntro;
        /// <summary>
        /// Clamped to 0..2 before use, so any larger value starts on the last day.
        /// </summary>
        public int StartDay;
        /// <summary>
        /// When set, RunDay goes straight to the counter instead of waiting for the player to walk
        /// behind it and press the interact key.
        /// </summary>
        public bool AutoOpen;
        /// <summary>
        /// Only takes effect when SkipIntro is also set, because it is checked in the else branch
        /// of the intro test.
        /// </summary>
        public bool TestColdOpen;
        /// <summary>
        /// Puts every item from the start day's sellers on the shelves at their reserve price, then
        /// skips that day's serving and goes straight to closing and the night.
        /// </summary>
        public bool TestNight;

        /// <summary>
        /// Non-null only while a Haggle is running. Haggle assigns a wrapper that clamps the value
        /// at zero and clears it in its finally block, and Haggling simply tests it.
        /// </summary>
        public System.Action<int> SetPrice;
        /// <summary>
        /// Set to the customer's current-figure getter at the start of each haggle and left in
        /// place afterwards, so check Haggling before relying on it.
        /// </summary>
        public System.Func<int> Theirs;

        /// <summary>
        /// Assigned in Awake. If more than one director exists, the last to wake wins.
        /// </summary>
        public static CasaDirector Instance { get; private set; }
        public ShopSet Set { get; private set; }
        public ShopHud Hud { get; private set; }
        public Inspector Inspector { get; private set; }
        public NightWatch Night { get; private set; }

        /// <summary>
        /// Holds one of the stage names set by the coroutines below: boot, coldopen, intro,
        /// morning, await_open, serving, erupt, closing, night, dawn, ending or done.
        /// WantsCursorLocked compares against several of them.
        /// </summary>
        public string Phase { get; private set; } = "boot";
        public int Day { get; private set; }
        /// <summary>
        /// Starting money. The debt of 250 is written directly into every ledger call and into
        /// Ending.
        /// </summary>
        public int Purse { get; private set; } = 120;
        public bool DebtPaid { get; private set; }
        public MainMenu Menu { get; private set; }
        /// <summary>
        /// Holds the hidden limit of the current haggle: the seller's reserve, lowered when a lie
        /// is called, or the buyer's ceiling when selling.
        /// </summary>
        public int DebugLimit { get; private set; }
        /// <summary>
        /// Number of correct strokes carved during a daytime eruption, from 0 to 4. It is reset to
        /// 0 when an eruption starts and again when it ends.
        /// </summary>
        public int SealProgress { get; private set; }

        /// <summary>
        /// Everything the shop owns. Items are added by ToShelf and removed on a sale,
        /// confiscation, redemption, an escape or a smash. The curse counts and the ending card
        /// read cursed entries from here.
        /// </summary>
        public readonly List<PawnItem> Stock = new List<PawnItem>();

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true while the Inspector is active or
        /// while NightWatch is sealing. A null component counts as false.
        /// </summary>
        public bool EscapeBusy => Inspector && Inspector.Active || Night && Night.Sealing;

        /// <summary>
        /// False while seated at the counter and on the full-screen intro, ending and done stages.
        /// True everywhere else, including the night.
        /// </summary>
        public bool WantsCursorLocked => !m_AtCounter && Phase != "intro" && Phase != "ending" && Phase != "done";

        /// <summary>
        /// True exactly while Haggle's loop is running, since SetPrice is assigned when it starts
        /// and cleared in its finally block.
        /// </summary>
        public bool Haggling => SetPrice != null;

        private Character m_Player;
        private FirstPersonCameraRig m_Rig;
        private Camera m_Cam;
        private Interactable m_Orrery;
        private AnimateDayCycle m_DayCycle;
        private StylizedSky.SkyLightController m_Sky;
        /// <summary>
        /// One list of callers per day, indexed 0 to 2, from Story.BuildDays(RunSeed).
        /// </summary>
        private List<CustomerDef>[] m_Days;
        /// <summary>
        /// m_Customer is the figurine at the counter. m_Next and m_NextDef are the caller waiting
        /// near the door, and Arrive reuses that figurine only if its def matches the one being
        /// served.
        /// </summary>
        private Figurine m_Customer;
        private Figurine m_Next;
        private CustomerDef m_NextDef;
        /// <summary>
        /// Guards EnterCounter and ExitCounter so that repeated calls do nothing. Also gates the
        /// camera lean in Update and the cursor lock.
        /// </summary>
        private bool m_AtCounter;
        private CounterCam m_CounterCam;
        /// <summary>
        /// m_Sales, m_Bought and m_DayProfit are reset at the start of each RunDay and are only
        /// written here.
        /// </summary>
        private int m_Sales;
        private int m_Bought;
        private int m_DayProfit;
        /// <summary>
        /// m_LiesCaught and m_CursesSealed count over the whole run and feed the ending card and
        /// the saved totals. m_DayLies and m_DaySealed are reset every morning for the day ledger.
        /// </summary>
        private int m_LiesCaught;
        private int m_CursesSealed;
        private int m_DayLies;
        private int m_DaySealed;
        /// <summary>
        /// Any daytime eruption makes LosingTip suggest the lamp, unless no lie was ever caught.
        /// </summary>
        private int m_Eruptions;
        /// <summary>
        /// Holds "caught" if the gold claim was called, "fooled" if the watch was bought without
        /// calling it, and null otherwise. A non-null value adds a return visit at the front of day
        /// three.
        /// </summary>
        private string m_PacoFate;
        /// <summary>
        /// Set after a deal with an honest seller when the price reached at least 60% of the item's
        /// true value. It raises the ceiling and changes the lines of a sealed-relic buyer.
        /// </summary>
        private bool m_FairToPura;
        /// <summary>
        /// Set when a stolen item's seller was refused. The next lawman pays a 40-real reward and
        /// clears it, so the reward is paid once.
        /// </summary>
        private bool m_TurnedAwayStolen;
        /// <summary>
        /// The pawned item, its loan, whether it was sold on, and whether its owner redeemed it.
        /// Redemption and the day-three return visit both repay twice the loan.
        /// </summary>
        private PawnItem m_Pledge;
        private int m_PledgeLoan;
        private bool m_PledgeSold;
        private bool m_KeptPledge;
        /// <summary>
        /// Id of the one curse the Order hunts this run. It stays null when no cursed item appears
        /// on days 0 or 1.
        /// </summary>
        private string m_OrderWants;
        /// <summary>
        /// Purse at the start of the day, so the day ledger can show the change.
        /// </summary>
        private int m_OpeningPurse;

        /// <summary>
        /// Cursed items bought without their curse known. The next Serve takes entries from the
        /// front, and RunDay clears the list at day's end.
        /// </summary>
        private readonly List<PawnItem> m_Unnoticed = new List<PawnItem>();
        /// <summary>
        /// m_GaveUp holds callers who left while waiting, and Serve skips them. m_Served holds
        /// callers already met. WhoWants excludes both.
        /// </summary>
        private readonly HashSet<CustomerDef> m_GaveUp = new HashSet<CustomerDef>();
        private readonly HashSet<CustomerDef> m_Served = new HashSet<CustomerDef>();
        /// <summary>
        /// Records what became of cursed items that left the shop. Texts begin with "sealed" or
        /// "still awake" where that applies, and CountSealed, CountAwake and BookOfLegends match on
        /// those prefixes. A later fate for the same def overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<ItemDef, string> m_Fates = new Dictionary<ItemDef, string>();
        /// <summary>
        /// Lines for the day ledger, with a tab between the description and the amount. The tab is
        /// turned into spaces when shown, and the list is cleared every morning.
        /// </summary>
        private readonly List<string> m_Log = new List<string>();
        /// <summary>
        /// Where a queued caller stands to wait, in place of the fourth entry point.
        /// </summary>
        private static readonly Vector3 k_WaitSpot = new Vector3(0.75f, 0.02f, -7.9f);
        /// <summary>
        /// Seconds per patience point before the relaxed-mode scaling in PatienceSeconds.
        /// </summary>
        public static float PatienceSecondsBase = 15f;
        private static readonly string[] k_Impatient =
        {
            "Well? I haven't got all day.", "Tick, tock, Don José.",
            "Are you buying or praying?", "Others are waiting, you know."
        };

        /// <summary>
        /// The counter camera leans in only when the player is seated, the customer's Talk is above
        /// half and nothing is being inspected. Otherwise the lean is 0.
        /// </summary>
        private void Update()
        {
            // only lean in when they're speaking, not while you're poking something curious
            if (m_CounterCam)
                m_CounterCam.Lean = m_AtCounter && m_Customer && m_Customer.Talk > 0.5f &&
                                   (!Inspector || !Inspector.Active) ? 1f : 0f;
        }

        /// <summary>
        /// Set as early as possible so other components can reach the director during their own
        /// setup.
        /// </summary>
        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Waits one frame before looking anything up, so every other scene object has run its own
        /// Start.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;

            m_Player = FindAnyObjectByType<Character>();
            m_Rig    = FindAnyObjectByType<FirstPersonCameraRig>();
            m_Cam    = Camera.main;
            m_Sky    = FindAnyObjectByType<StylizedSky.SkyLightController>();
            // the orrery on the gallery turns the day into night
            foreach (var it in FindObjectsByType<Interactable>(FindObjectsInactive.Include))
                if (it.name.Contains("half_day"))
                    m_Orrery = it;
            // The name search above keeps the last Interactable, active or inactive, whose name
            // contains the substring. Of its steps, the last AnimateDayCycle is kept. Either may
            // stay null, and every later use is guarded.
            if (m_Orrery)
                foreach (var st in m_Orrery.Steps)
                    if (st is AnimateDayCycle ad)
                        m_DayCycle = ad;
            // Normal daytime timings: 14 for the day, 7 before the lights come on, 0 for the
            // night. They are written into the cycle's private fields by reflection.
            SetDayCycleDurations(14f, 7f, 0f);

            // The order matters here: the counter camera hangs from the set's anchor, and
            // Inspector.Setup needs the HUD already built.
            Set = ShopSet.Build();
            m_CounterCam = Set.CameraAnchor.gameObject.AddComponent<CounterCam>();
            HouseDressing.Apply();
            Hud = ShopHud.Build();
            Inspector = gameObject.AddComponent<Inspector>();
            Inspector.Setup(m_Cam, Hud);
            Night = gameObject.AddComponent<NightWatch>();
            Night.Setup(this);

            // the whole run is drawn from one seed
            if (RunSeed < 0) RunSeed = UnityEngine.Random.Range(1, 100000);
            // Range(1, 100000) on ints excludes the upper bound, so a drawn seed lies in 1..99999
            // and can never be negative. The seed is shown on the ending card so the run can be
            // repeated.
            m_Days = Story.BuildDays(RunSeed);
            var weird = new List<ItemDef>();
            // Only days 0 and 1 are searched for cursed goods. The pick uses a System.Random
            // seeded from RunSeed, so the same seed always hunts the same curse.
            for (int d2 = 0; d2 < 2; d2++)
                foreach (var cu in m_Days[d2])
                    if (cu.Item != null && cu.Item.Cursed) weird.Add(cu.Item);
            // the Order's list names one curse as the greatest prize of the run
            if (weird.Count > 0)
                m_OrderWants = weird[new System.Random(RunSeed + 17).Next(weird.Count)].Id;

            // StartDay decides the first day run. The HUD ledger shows the fixed goal of 250.
            Day = Mathf.Clamp(StartDay, 0, 2);
            Hud.Ledger(Day, Purse, 250, DebtPaid);
            SetOrreryEnabled(false);
            // Places the keeper just beside the counter spot facing 180°, with the camera looking
            // slightly down. Dawn uses the same pose.
            m_Player.Mover.Teleport(ShopSet.KeeperSpot + new Vector3(0.6f, 0f, 0.1f),
                                    Quaternion.Euler(0f, 180f, 0f));
            m_Rig.SetLook(180f, 5f);

            // Saved quality is applied before the menu is built. Quitting to the title reloads the
            // active scene, which starts a fresh run.
            MainMenu.ApplySavedQuality();
            Menu = MainMenu.Build();
            // quitting to the title reloads the scene
            Menu.SetQuitToTitle(() => UnityEngine.SceneManagement.SceneManager.LoadScene(
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex));

            // The title menu runs with the camera fixed on a temporary drift transform and the
            // cursor free. After it returns, the screen fades to black, the rig and player are
            // given back, the drift is destroyed, and the cold open and intro cards follow.
            if (!SkipIntro)
            {
                var drift = new GameObject("TitleDrift").transform;
                drift.position = new Vector3(0.4f, 1.55f, 3.2f);
                m_Player.Lock();
                m_Rig.LockCursor = false;
                m_Rig.AttachTo(drift, Quaternion.identity, copyFieldOfView: false, blendSeconds: 0f);
                yield return Menu.Run(drift);
                yield return Hud.Fade(1f, 0.8f);
                m_Rig.Release(0f);
                m_Rig.LockCursor = true;
                m_Player.Unlock();
                Destroy(drift.gameObject);
                Hud.TitleCard(true);
                yield return ColdOpen();
                yield return Hud.Fade(0f, 0.05f);
                yield return Intro();
            }
            else if (TestColdOpen)
            {
                // In the test-only path there is no menu or intro, so the title card is hidden and
                // the fade is lifted here.
                yield return ColdOpen();
                Hud.TitleCard(false);
                yield return Hud.Fade(0f, 0.3f);
            }

            bool skipDay = false;
            if (TestNight)
            {
                // straight to the night with the day's goods already on the shelves
                foreach (var cu in m_Days[Day])
                    if (cu.Item != null)
                    {
                        // Each item is built directly from its def with its paid price set to the
                        // seller's reserve, so later sales show a margin against that.
                        var it = ItemFactory.Build(cu.Item);
                        it.PaidPrice = cu.Reserve;
                        yield return ToShelf(it);
                    }
                skipDay = true;
            }

            // Trace from day 0: RunDay(0), close, night, dawn, Day=1; RunDay(1), close, night,
            // dawn, Day=2; RunDay(2), then break. Ending therefore always runs with Day equal to
            // 2.
            while (Day < 3)
            {
                // skipDay is true only after the TestNight setup, and only for the first pass of
                // the loop.
                if (!skipDay) yield return RunDay();
                skipDay = false;

                // the last day ends with Mendoza, not with a night
                if (Day == 2) break;

                yield return CloseShop();
                Phase = "night";
                Music.Play(null, 0f, 4f);
                yield return Night.Run(Day);
                yield return Dawn();

                Day++;
            }

            yield return Ending();
        }

        /// <summary>The cold open: night has fallen, a cursed music box plays on the counter
        /// and the Santa Compaña comes down the street to the door, until José faces it down
        /// and the procession is snuffed out.</summary>
        private IEnumerator ColdOpen()
        {
            // Locks the player and hides the ledger for the scripted scene. The two bare yields
            // give the fade two more frames before the sky changes.
            Phase = "coldopen";
            m_Player.Lock();
            Hud.TitleCard(false);
            Hud.ShowLedger(false);
            yield return Hud.Fade(1f, 0.05f);
            yield return null;
            yield return null;
            Music.Play(null, 0f, 0.5f);

            // With all durations at zero, the cycle's enumerator is drained by hand. That runs
            // every step in this frame and ignores any waits it yields, so the change is instant.
            if (m_DayCycle != null) SetDayCycleDurations(0f, 0f, 0f);
            if (m_DayCycle != null)
            {
                var dusk = m_DayCycle.Run(null);
                while (dusk != null && dusk.MoveNext()) { }
            }
            // every light but the moon goes out while it is here
            var asleep = new System.Collections.Generic.List<Light>();
            // Only lights that were on are switched off and remembered, so the restore at the end
            // never turns on a light that was already off. Directional lights are left alone.
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type != LightType.Directional && l.enabled) { l.enabled = false; asleep.Add(l); }
            m_Player.Mover.Teleport(ShopSet.KeeperSpot + new Vector3(0.6f, 0f, 0.1f),
                                    Quaternion.Euler(0f, 180f, 0f));
            m_Rig.SetLook(180f, 13f);
            Set.SetStreetDoor(1f);

            ItemDef music = null;
            // Always built from seed 0, not RunSeed, so every run opens with the same music box.
            // The last MusicBox seller found wins, and Story.Curse supplies its cursed def. With
            // none found, the scene plays without the box or its tune.
            foreach (var d in Story.BuildDays(0))
                foreach (var cu in d)
                    if (cu.Item != null && cu.Item.Kind == ItemKind.MusicBox) music = Story.Curse(cu.Item);
            PawnItem box = null;
            AudioSource tune = null;
            if (music != null)
            {
                box = ItemFactory.Build(music);
                box.transform.SetPositionAndRotation(new Vector3(0.5f, 1.02f, -3.62f), Quaternion.Euler(0, 165, 0));
                tune = Sfx.Play(Sfx.MusicBox, box.transform.position, 0.9f, 1f, loop: true);
            }

            // the procession comes down the street to the door
            var path = new Vector3[]
            {
                new Vector3(0.0f, 0.02f, -14.2f), new Vector3(0.0f, 0.02f, -11.6f),
                new Vector3(0.0f, 0.02f, -9.85f),  new Vector3(0.0f, 0.02f, -7.4f),
                new Vector3(0.0f, 0.02f, -5.6f),   new Vector3(0.0f, 0.02f, -4.8f)
            };
            var proc = Procession.Build(path, 5, 4.2f);
            yield return Hud.Fade(0f, 1.4f);

            // Elapsed time drives the scene: the lamp lights the box after 1 s and the thought
            // appears after 2.5 s. The loop stops at 8 s, when the procession arrives, or on a
            // skip.
            var t0 = Time.time;
            bool said = false;
            bool skip = false;
            Hud.Prompt(TestColdOpen ? "" : "Space: skip");
            while (Time.time - t0 < 8f && !proc.Arrived)
            {
                // Skip keys are ignored for the first half second.
                if (Time.time - t0 > 0.5f && (Keys.Continue || Keys.Back)) { skip = true; break; }
                if (box) box.SetLampExposure(Time.time - t0 > 1f ? 1f : 0f);
                if (!said && Time.time - t0 > 2.5f)
                {
                    said = true;
                    Hud.Thought("The Santa Compaña. In my house.", 4f);
                }
                yield return null;
            }
            Hud.Prompt("");
            // Without a skip, the whisper and José's line play and the box stays lit for another
            // 1.6 s before the procession is put out.
            if (!skip)
            {
                Sfx.Play(Sfx.Whisper, new Vector3(0f, 1.5f, -4.6f), 0.8f, 1f, true, false);
                Hud.Thought("Not tonight. Not my house.", 2.2f);
                for (float w = 0f; w < 1.6f; w += Time.deltaTime)
                {
                    if (box) box.SetLampExposure(1f);
                    yield return null;
                }
            }
            // The procession is put out before the fade to black, and the props are destroyed only
            // once the screen is dark.
            if (box) Sfx.Seal(box.transform.position);
            proc.Snuff();
            if (tune) tune.Stop();
            yield return Hud.Fade(1f, 0.2f);
            Destroy(proc.gameObject);
            if (tune) Destroy(tune.gameObject);
            if (box) Destroy(box.gameObject);
            Set.SetStreetDoor(0f);

            // A light destroyed in the meantime is skipped by the null check.
            foreach (var l in asleep) if (l) l.enabled = true;
            // Restores the daytime timings and drains the cycle again, so the shop is back in
            // daylight before the ledger reappears.
            if (m_DayCycle != null) SetDayCycleDurations(14f, 7f, 0f);
            if (m_DayCycle != null)
            {
                var morning = m_DayCycle.Run(null);
                while (morning != null && morning.MoveNext()) { }
            }
            Hud.ShowLedger(true);
            yield return new WaitForSeconds(0.6f);
        }

        private IEnumerator Intro()
        {
            // Each story card stays until continue or 6 s. The how-to card waits up to 60 s, so in
            // practice it waits for the player.
            Phase = "intro";
            m_Player.Lock();
            Hud.TitleCard(true);

            for (int i = 0; i < Story.Intro.Length; i++)
            {
                Hud.TitleCard(true, i == 0 ? "CASA DE EMPEÑOS" : "", Story.Intro[i]);
                yield return WaitContinue(6f);
            }
            Hud.TitleCard(true, "HOW TO SAVE THE HOUSE",
                Story.HowToWin + "\n\n" + 
                "<size=24><color=#bfae90>E: open the shop    I: inspect    F: lamp    L: liar!    Enter: offer    X: refuse    S D S A: carve the mark\nSpace / click to begin</color></size>");
            yield return WaitContinue(60f);

            Hud.TitleCard(false);
            m_Player.Unlock();
        }

        /// <summary>The last morning: Mendoza returns and the purse is counted against the debt.</summary>
        private IEnumerator Ending()
        {
            Phase = "ending";

            yield return EnterCounter();
            var customer = Story.MendozaReturns(Purse >= 250, Purse);
            yield return Arrive(customer);
            // Paid is decided from the full purse, but the count stops at 250.
            bool paid = Purse >= 250;
            yield return Line(customer, customer.Hello[0], 2.5f);
            // Trace with Purse 173: counted is 173, banners go 10, 20 … 170, and at 170 the test
            // 180 > 173 adds "...and that's all?". With Purse 300: counted is 250 and the last
            // banner, 250, adds "reales". A remainder under 10 is never shown.
            int counted = Mathf.Min(Purse, 250);

            // the count rolls up ten at a time while the coins fall
            StartCoroutine(Coins(Mathf.Max(6, counted / 2), true));
            // Coins is given max(6, counted/2), and Coins itself clamps the pile to 3..14 coins.
            for (int t = 10; t <= counted; t += 10)
            {
                Hud.Banner(t.ToString(),
                    t + 10 > counted
                        ? (paid ? "reales" : "...and that's all?")
                        : "",
                    0.6f);
                Sfx.Tick();
                // The gap between ticks grows from 0.16 s towards 0.3 s as t nears 250.
                yield return new WaitForSeconds(Mathf.Lerp(0.16f, 0.3f, t / 250f));
            }
            // With under 10 reales the loop never runs, so a single zero banner stands in for the
            // count.
            if (counted < 10) Hud.Banner("0", "...nothing?", 1.5f);
            yield return new WaitForSeconds(1.1f);

            // Only a paid debt subtracts 250. The ledger then shows DebtPaid, and the card reports
            // what is left.
            if (paid)
            {
                Purse -= 250;
                DebtPaid = true;
                Hud.Ledger(Day, Purse, 250, DebtPaid);
                Sfx.Seal(Set.CounterItemSpot.position);
            }
            else Sfx.Walkout();

            // The first Hello line was already spoken before the count, so the closing lines are
            // the rest of the list.
            var closing = new List<string>(customer.Hello);
            closing.RemoveAt(0);
            yield return Lines(customer, closing);
            yield return Leave();

            yield return Hud.Fade(1f, 1.5f);
            // The ending card joins the result, the sealed and awake curse counts with singular
            // and plural forms, the run totals, a tip on a loss, the Book of Legends if it is
            // non-empty, and the run seed.
            Hud.TitleCard(true, paid ? "THE HOUSE IS YOURS" : "THE HOUSE IS LOST",
                (paid
                    ? $"You paid Señor Mendoza and kept {Purse} reales."
                    : $"You were {250 - Purse} reales short.")
                + $"\n\n{CountSealed()} cursed thing{(CountSealed() == 1 ? "" : "s")} sleep{(CountSealed() == 1 ? "s" : "")} under your mark. " +
                $" {CountAwake()} still wake{(CountAwake() == 1 ? "s" : "")} at night."
                + $"\n<color=#ffd27a>Lies caught: {m_LiesCaught}    Curses sealed: {m_CursesSealed}</color>"
                + (paid ? "" : "\n<color=#9fc7ff>" + LosingTip() + "</color>")
                + (BookOfLegends() is string lb && lb.Length > 0 ? "\n\n" + lb : "")
                + $"\n\n<size=26><color=#bfae90>Run #{RunSeed}. Every run has different lies and curses." +
                "\nComing in the full game: a year in Seville, from Holy Week to the Feria, and every legend the grandmothers whisper." +
                "\nEnd of the demo. Thank you for playing.</color></size>");
            yield return Hud.Fade(0f, 0.1f);

            // the house book: what the shop gathered this run, kept between runs
            if (!Application.isEditor)
            {
                // The house book is written only in builds. The bare catch drops any storage
                // error, so the ending still finishes.
                try
                {
                    // Totals add up across runs: run count, lies caught, and the set of cursed ids
                    // ever seen. The ids come from m_Fates and from the cursed stock still held,
                    // joined with commas and read back with empty entries removed, so each id is
                    // kept once.
                    PlayerPrefs.SetInt("dj.runs", PlayerPrefs.GetInt("dj.runs", 0) + 1);
                    PlayerPrefs.SetInt("dj.lies", PlayerPrefs.GetInt("dj.lies", 0) + m_LiesCaught);
                    var seen = new HashSet<string>(PlayerPrefs.GetString("dj.legends", "")
                        .Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
                    foreach (var k in m_Fates.Keys) seen.Add(k.Id);
                    foreach (var it in Stock) if (it.Def.Cursed) seen.Add(it.Def.Id);
                    PlayerPrefs.SetString("dj.legends", string.Join(",", seen));
                    if (paid)
                    {
                        PlayerPrefs.SetInt("dj.saved", PlayerPrefs.GetInt("dj.saved", 0) + 1);
                        // dj.best defaults to -1, so the first paid run is always recorded, even
                        // with 0 left.
                        if (Purse > PlayerPrefs.GetInt("dj.best", -1))
                            PlayerPrefs.SetInt("dj.best", Purse);
                    }
                    PlayerPrefs.Save();
                }
                catch { }
            }
            // The final stage: WantsCursorLocked now stays false and nothing else runs.
            Phase = "done";
        }

        private string LosingTip()
        {
            // The tips are tried in priority order and only the first that applies is given: no
            // lie ever caught, then any daytime eruption, then curses still awake, then a pricing
            // tip.
            if (m_LiesCaught == 0)
                return "Next time: inspect what sellers swear to. When a clue proves a" +
                       " lie, call it (L) and their price collapses.";
            if (m_Eruptions > 0)
                return "Next time: look at everything under the lamp (F) before you" +
                       " buy. A missed curse wakes in the shop and costs you.";
            if (CountAwake() > 0)
                return "Next time: seal every curse at night." +
                       " The Order on Sunday pays a fortune for sealed relics.";
            return "Next time: ask buyers for more. Their first offer is never their" +
                   " best, and their patience is a clock you can read.";
        }

        /// <summary>Every curse in the run, catalogued with its fate. Cursed stock still on the
        /// shelf is included.</summary>
        public string BookOfLegends(bool onlyKnown = false)
        {
            // onlyKnown leaves out fates beginning "still awake", and cursed shelf items whose
            // curse is neither known nor sealed.
            var sb = new System.Text.StringBuilder();
            var ids = new List<ItemDef>();
            foreach (var kv in m_Fates) if (!onlyKnown || !kv.Value.StartsWith("still awake"))
                    ids.Add(kv.Key);
            // A def already added from m_Fates is not added again from the shelf.
            foreach (var it in Stock) if (it.Def.Cursed && !ids.Contains(it.Def))
                        if (!onlyKnown || it.CurseKnown || it.Sealed)
                            ids.Add(it.Def);
            foreach (var def in ids)
            {
                // Fates recorded in m_Fates come first. Otherwise the shelf copy's sealed flag
                // decides the text, and the last matching shelf item wins.
                string fate = m_Fates.TryGetValue(def, out var f) ? f : null;
                if (fate == null)
                    foreach (var it in Stock)
                        if (it.Def == def)
                            fate = it.Sealed ? "sealed on your shelf" : "still awake on your shelf";
                // The legend is used when present, otherwise the curse name.
                string full = string.IsNullOrEmpty(def.Legend) ? def.CurseName : def.Legend;
                // Text over 120 characters is cut after the first full stop at or beyond index 40,
                // but only if that stop falls before index 140. Example: a 200-character legend
                // whose first stop after 40 is at 95 keeps 96 characters. A text with no stop in
                // that range is kept whole.
                if (full.Length > 120)
                {
                    int cut = full.IndexOf('.', 40);
                    if (cut > 0 && cut < 140) full = full.Substring(0, cut + 1);
                }
                sb.Append($"<b>{def.Name}</b>  <color=#bfae90>({fate})</color>\n<size=66%><i>{full}</i></size>\n");
            }
            // An empty book returns "" so the ending card can leave the section out.
            if (sb.Length == 0) return "";
            return "<size=78%><color=#ffd27a>BOOK OF LEGENDS</color></size>\n<size=72%>" + sb.ToString().TrimEnd() + "</size>";
        }

        private int CountSealed()
        {
            // Counts sealed cursed items on the shelf plus fates beginning "sealed". Fates such as
            // being taken by the lawman or escaping fall into neither this count nor CountAwake.
            int n = 0;
            foreach (var it in Stock) if (it.Def.Cursed && it.Sealed) n++;
            foreach (var f in m_Fates.Values) if (f.StartsWith("sealed")) n++;
            return n;
        }

        private int CountAwake()
        {
            // Unsealed cursed stock plus fates beginning "still", which covers awake items that
            // were sold or redeemed.
            int n = 0;
            foreach (var it in Stock) if (it.Def.Cursed && !it.Sealed) n++;
            foreach (var f in m_Fates.Values) if (f.StartsWith("still")) n++;
            return n;
        }

        private IEnumerator RunDay()
        {
            Phase = "morning";
            // The hour is fixed per day: 10, 13 and 16.8.
            if (m_Sky) m_Sky.TimeOfDay = Day == 0 ? 10f : Day == 1 ? 13f : 16.8f;
            // Daily tallies and the log start empty, and the opening purse is saved for the
            // ledger's change line.
            m_Sales = m_Bought = m_DayProfit = 0;
            m_DayLies = m_DaySealed = 0;
            m_Log.Clear();
            m_OpeningPurse = Purse;
            Hud.Ledger(Day, Purse, 250, DebtPaid);
            Hud.Banner(Story.DayNames[Day].ToUpper(), Story.DayGoals[Day], 6f);
            // The day's rumour, if any, appears as a thought 6.5 s later and lasts 6 s, after the
            // 6-second day banner.
            var rumour = Story.Rumour(m_Days[Day]);
            if (rumour != null) StartCoroutine(ThinkLater(rumour, 6.5f, 6f));
            Sfx.Sting();
            Music.Play(Day == 0 ? "Music/land_park" : Day == 1 ? "Music/land_city" : "Music/land_canal",
                       0.22f, 3f);

            // Nobody knocks until you step behind the counter.
            if (!AutoOpen)
            {
                Phase = "await_open";
                while (true)
                {
                    // Distance is measured on the ground plane only. Within 1.6 m the prompt
                    // changes and the interact key opens the shop.
                    var d = Vector3.Distance(Flat(m_Player.transform.position), Flat(ShopSet.KeeperSpot));
                    Hud.Prompt(d < 1.6f ? "E: open the shop" : "Go behind the counter to open the shop");
                    if (d < 1.6f && Keys.Interact) break;
                    yield return null;
                }
            }
            Hud.Prompt("");

            // Sitting at the counter moves the camera and frees the cursor before the first caller
            // walks in.
            yield return EnterCounter();
            Phase = "serving";

            // Works on a copy so the run's day lists are never changed by the return visits added
            // below.
            var today = new List<CustomerDef>(m_Days[Day]);
            // Both return visits go to the front. The pledge owner's is inserted last, so on day
            // three it comes first, then the watch seller's, then the scheduled callers.
            if (Day == 2 && m_PacoFate != null)
                today.Insert(0, Story.PacoReturns(m_PacoFate == "caught", m_Days[Day]));
            if (Day == 2)
            {
                // The pledge counts as kept only if it still sits in Stock and was never sold.
                // What is owed is twice the loan, so a loan of 30 means 60.
                bool kept = !m_PledgeSold && m_Pledge != null && Stock.Contains(m_Pledge);
                int owed = Mathf.RoundToInt(m_PledgeLoan * 2f);
                // The pledge owner returns only if a pledge is still held or was sold. Redemption
                // at the counter sets m_Pledge to null first.
                if (m_Pledge != null || m_PledgeSold) today.Insert(0, Story.RemediosReturns(kept, owed));
            }
            // On day 1, an extra visit from the debt collector's man is served after all scheduled
            // callers.
            bool mendozasMan = Day == 1;

            // On the last day, with the purse well short, Mendoza's man watches from the street.
            Figurine watcher = null;
            // Only on day three, with the debt unpaid and under 150 in the purse, a silent watcher
            // stands in the street for the whole day and is removed at its end.
            if (Day == 2 && !DebtPaid && Purse < 150f)
            {
                var w = Story.MendozasMan(Purse, 250);
                watcher = Figurine.Build(w.Look, w.Name);
                watcher.transform.SetPositionAndRotation(new Vector3(-0.8f, 0.02f, -8.6f),
                    Quaternion.Euler(0, 15, 0));
                watcher.LookTarget = m_Cam.transform;
                StartCoroutine(ThinkLater("Mendoza sent his dog to watch me. Let him watch.", 7f, 4f));
            }

            // Each caller is served with the following one passed along, so Serve can queue that
            // figurine early. The last gets none.
            for (int i = 0; i < today.Count; i++)
                yield return Serve(today[i], i + 1 < today.Count ? today[i + 1] : null);

            if (mendozasMan) yield return Serve(Story.MendozasMan(Purse, 250));
            if (watcher) Destroy(watcher.gameObject);

            // Unnoticed curses not woken by day's end are dropped from the list. They stay on the
            // shelf unsealed and count as awake.
            m_Unnoticed.Clear();
            Hud.HideCard();
            Hud.Haggle(false);
            Hud.HideSay();
            yield return DayLedger();
        }

        /// <summary>At-a-glance review of the day before the night or the next morning.</summary>
        private IEnumerator DayLedger()
        {
            // The ledger lists the day's log, the purse change, the day's lies and seals, and the
            // debt reminder while unpaid. It adds the Order's letter on the first day only, the
            // number of curses due to wake tonight, and the next day's goal.
            var sb = new System.Text.StringBuilder();
            if (m_Log.Count == 0) sb.Append("<color=#bfae90>No business today.</color>\n");
            foreach (var e in m_Log)
                sb.Append(e.Replace("\t", "    ")).Append('\n');
            // Example: opening 120, closing 95 gives -25 in red. A change of zero shows +0 in
            // green.
            int delta = Purse - m_OpeningPurse;
            string sign = delta >= 0 ? $"<color=#7fcf7f>+{delta}</color>" : $"<color=#ff8a7a>{delta}</color>";
            sb.Append($"\n<size=30>Purse {m_OpeningPurse} → <b>{Purse}</b> reales  ({sign})</size>\n");
            if (m_DayLies + m_DaySealed > 0)
                sb.Append($"<color=#ffd27a>Lies caught: <b>{m_DayLies}</b>    Curses sealed: <b>{m_DaySealed}</b></color>\n");
            int awake = 0;
            foreach (var it in Stock) if (it.Def.Cursed && !it.Sealed) awake++;
            if (!DebtPaid) sb.Append($"<color=#ff8a7a>Señor Mendoza wants {250} by Sunday evening.</color>\n");
            // The letter is added once for every caller on any day whose item carries the hunted
            // id.
            if (Day == 0 && m_OrderWants != null)
                foreach (var d in m_Days)
                    foreach (var c in d)
                        if (c.Item != null && c.Item.Id == m_OrderWants)
                            sb.Append($"<color=#ffd27a>A letter from the Order: the brothers hunt " +
                                      $"<b>the curse that {c.Item.CurseName}</b> above all. Seal it, " +
                                      "and they will pay a premium for it.</color>\n");
            // The waking warning is left out on day three, since no night follows it.
            if (awake > 0 && Day < 2) sb.Append($"<color=#b48aff>{awake} cursed thing{(awake == 1 ? "" : "s")} will wake tonight.</color>\n");
            if (Day + 1 < 3) sb.Append($"\n<color=#cfc2a8><b>{Story.DayNames[Day + 1]}:</b> {Story.DayGoals[Day + 1]}</color>\n");
            sb.Append("\n<size=22><color=#a89a86>Space / click to continue</color></size>");
            Sfx.Sting();
            Hud.TitleCard(true, Story.DayNames[Day].ToUpper() + "'S LEDGER", sb.ToString());
            // Waits for continue, or 8 s, before hiding the card.
            yield return WaitContinue(8f);
            Hud.TitleCard(false);
        }

        /// <summary>
        /// Drops the height so distances compare positions on the floor only.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>Take your seat: the camera moves down to the counter and the first-person
        /// rig lets go, so what you see and what you click on is the same thing.</summary>
        private IEnumerator EnterCounter()
        {
            // Seated already means no change. The player is locked and placed at the keeper spot,
            // and the rig blends to the counter anchor over 0.7 s, which the wait at the end
            // matches.
            if (m_AtCounter) yield break;
            m_AtCounter = true;
            m_Player.Lock();
            m_Player.Mover.Teleport(ShopSet.KeeperSpot, Quaternion.Euler(0f, 180f, 0f));
            m_Rig.LockCursor = false;
            m_Rig.AttachTo(Set.CameraAnchor, Quaternion.identity, copyFieldOfView: false, blendSeconds: 0.7f);
            Grade.Focus(true);
            // The cursor is freed and shown so the HUD buttons and items can be clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Hud.Crosshair(false);
            yield return new WaitForSeconds(0.7f);
        }

        /// <summary>Leave the counter (the shop has closed).</summary>
        private IEnumerator ExitCounter()
        {
            // The reverse of EnterCounter: the rig is released, the grade unfocused, the cursor
            // locked and hidden, and the player unlocked.
            if (!m_AtCounter) yield break;
            m_AtCounter = false;
            m_Rig.Release(blendSeconds: 0.6f);
            Grade.Focus(false);
            m_Rig.LockCursor = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            m_Player.Unlock();
            Hud.Crosshair(true);
            yield return new WaitForSeconds(0.6f);
        }

        /// <summary>Build the next caller while the current one is still at the counter, so there
        /// is no empty doorway between visits. They walk in and wait by the door until the current
        /// visit is done.</summary>
        private IEnumerator Queue(CustomerDef c)
        {
            // A random delay of 2 to 5 s. If someone is already waiting by then, nothing is built.
            yield return new WaitForSeconds(UnityEngine.Random.Range(2f, 5f));
            if (m_Next) yield break;
            var f = Figurine.Build(c.Look, c.Name);
            m_Next = f;
            m_NextDef = c;
            // Walks entry points 1 to 3, then stops at the wait spot in place of point 4. The door
            // opens before point 2 and closes after arrival.
            var path = ShopSet.Entry;
            f.transform.position = path[0];
            f.Walking = true;
            for (int i = 1; i <= 4; i++)
            {
                if (i == 2) StartCoroutine(StreetDoor(true));
                // Arrive may take the figurine, or destroy it, while it is still walking. The leg
                // is stepped here frame by frame and stops in either case, and so does this coroutine.
                var leg = WalkTo(f.transform, i == 4 ? k_WaitSpot : path[i], 1.6f);
                while (f && m_Next == f && leg.MoveNext()) yield return leg.Current;
                if (!f || m_Next != f) yield break;   // came for the counter before the door
            }
            StartCoroutine(StreetDoor(false));
            f.Walking = false;
            f.LookTarget = m_Cam.transform;
            yield return TurnTo(f.transform, 0f);
        }

        /// <summary>They come in. A caller already waiting in the doorway steps up to the
        /// counter; otherwise a new figurine walks in from the street.</summary>
        private IEnumerator Arrive(CustomerDef c)
        {
            var path = ShopSet.Entry;
            // The waiting figurine is reused only if it was queued for this same caller. It covers
            // the last two entry points. Otherwise any waiting figurine is destroyed and a fresh
            // one walks the whole path.
            if (m_Next && m_NextDef == c)
            {
                m_Customer = m_Next;
                m_Next = null;
                m_NextDef = null;
                m_Customer.LookTarget = m_Cam.transform;
                m_Customer.Walking = true;
                yield return WalkTo(m_Customer.transform, path[path.Length - 2], 1.9f);
                yield return WalkTo(m_Customer.transform, path[path.Length - 1], 1.9f);
            }
            else
            {
                if (m_Next) { Destroy(m_Next.gameObject); m_Next = null; m_NextDef = null; }
                m_Customer = Figurine.Build(c.Look, c.Name);
                m_Customer.LookTarget = m_Cam.transform;
                m_Customer.transform.position = path[0];
                m_Customer.Walking = true;
                // The door opens before point 2 and starts closing once point 4 is reached. The
                // path is expected to have at least five points.
                for (int i = 1; i < path.Length; i++)
                {
                    if (i == 2) StartCoroutine(StreetDoor(true));
                    yield return WalkTo(m_Customer.transform, path[i], 1.9f);
                    if (i == 4) StartCoroutine(StreetDoor(false));
                }
            }
            // The customer turns to face 0° yaw, and the shop bell rings as they reach the
            // counter.
            m_Customer.Walking = false;
            yield return TurnTo(m_Customer.transform, 0f);
            Sfx.Bell(Set.Bell.position);
        }

        /// <summary>They walk back out, and the figurine goes with them.</summary>
        private IEnumerator Leave()
        {
            // The current customer is cleared at once, so the next Serve can build a new one while
            // this one is still walking out.
            if (!m_Customer) yield break;
            var f = m_Customer;
            m_Customer = null;
            f.Talk = 0f;
            f.LookTarget = null;
            f.Walking = true;
            var path = ShopSet.Entry;
            // Walks back from the second-to-last point to point 1, opening the door before point
            // 3, then closes it.
            for (int i = path.Length - 2; i >= 1; i--)
            {
                if (i == 3) StartCoroutine(StreetDoor(true));
                yield return WalkTo(f.transform, path[i], 2.1f);
            }
            StartCoroutine(StreetDoor(false));
            // The last leg runs on its own, so Leave returns while the figure is still in the
            // street.
            StartCoroutine(WalkOff(f, path[0]));
        }

        /// <summary>Walk a figurine off down the street, away from the door, and remove it.</summary>
        private IEnumerator WalkOff(Figurine f, Vector3 to)
        {
            // The end point is 3 m past the first entry point, continuing the line from point 1 to
            // point 0.
            yield return WalkTo(f.transform, to + (to - ShopSet.Entry[1]).normalized * 3f, 2.1f);
            if (f) Destroy(f.gameObject);
        }

        /// <summary>A caller who gives up waiting leaves by the door, like anyone else who walked in.</summary>
        private IEnumerator WalkAway(Figurine f)
        {
            // Used for a queued caller who gave up. They go out through entry point 2 to point 0
            // and are destroyed.
            f.LookTarget = null;
            f.Walking = true;
            var path = ShopSet.Entry;
            StartCoroutine(StreetDoor(true));
            yield return WalkTo(f.transform, path[2], 1.8f);
            StartCoroutine(StreetDoor(false));
            yield return WalkTo(f.transform, path[0], 1.8f);
            if (f) Destroy(f.gameObject);
        }

        /// <summary>The street door swings open as anyone crosses it, and shuts behind them.</summary>
        private IEnumerator StreetDoor(bool open)
        {
            // The door moves at 1.6 units a second, so a full swing takes about 0.625 s. The final
            // set makes sure it ends fully open or shut.
            for (float t = 0f; t < 1f; t += Time.deltaTime * 1.6f)
            {
                Set.SetStreetDoor(open ? t : 1f - t);
                yield return null;
            }
            Set.SetStreetDoor(open ? 1f : 0f);
        }

        private static IEnumerator WalkTo(Transform t, Vector3 to, float speed)
        {
            // A footstep about each half second of travel, pitched a little off the last.
            float footT = UnityEngine.Random.value * 0.45f;
            // A random starting phase and pitch for each walker. A step sounds every 0.48 s of
            // travel and only where z is above -12.6.
            float pitch = UnityEngine.Random.Range(0.85f, 1.15f);
            while (true)
            {
                // Stops at once if the figurine was destroyed mid-walk.
                if (!t) yield break;
                footT += Time.deltaTime;
                if (footT > 0.48f)
                {
                    footT = 0f;
                    // no footsteps far out in the street
                    if (t.position.z > -12.6f)
                        Sfx.Step(t.position, pitch * UnityEngine.Random.Range(0.92f, 1.08f));
                }
                // Height is ignored. The walk ends within 0.03 m of the target, and each frame
                // moves at most speed times deltaTime without overshooting.
                var v = to - t.position;
                v.y = 0f;
                if (v.magnitude < 0.03f) break;
                float step = Mathf.Min(v.magnitude, speed * Time.deltaTime);
                t.position += v.normalized * step;
                // Turns towards the direction of travel, easing at eight times deltaTime each
                // frame.
                t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(v.normalized), Time.deltaTime * 8f);
                yield return null;
            }
            // Snaps to the exact target, height included.
            if (t) t.position = to;
        }

        private static IEnumerator TurnTo(Transform t, float yaw)
        {
            var want = Quaternion.Euler(0f, yaw, 0f);
            // Turns at 360° a second until within 1° of the wanted yaw.
            while (Quaternion.Angle(t.rotation, want) > 1f)
            {
                t.rotation = Quaternion.RotateTowards(t.rotation, want, 360f * Time.deltaTime);
                yield return null;
            }
        }

        #region dialogue and text

        /// <summary>
        /// auto is 0, so every line waits for the player.
        /// </summary>
        private IEnumerator Lines(CustomerDef c, IEnumerable<string> lines)
        {
            foreach (var line in lines)
                yield return Line(c, line, auto: 0f);
        }

        /// <summary>Show one line from a customer, arriving like type. Enter first completes the
        /// typing, then continues. The voice pitch comes from their build and gender.</summary>
        private IEnumerator Line(CustomerDef c, string line, float auto = 0f)
        {
            Hud.Say(c.Name, c.Title, line, true, Voice(c));
            if (m_Customer) m_Customer.Talk = 1f;
            // How long the mouth moves: 0.035 s per character, clamped to 0.6..2.5 s. A
            // 40-character line gives 1.4 s.
            float talk = Mathf.Clamp(line.Length * 0.035f, 0.6f, 2.5f);
            float t0 = Time.time;
            yield return null;                        // let the click that opened us pass
            while (true)
            {
                if (m_Customer) m_Customer.Talk = (Time.time - t0) < talk ? 1f : 0f;
                // Either the key or a HUD click counts. While the type is still appearing, the
                // first press only finishes it, and a second press continues.
                bool go = Keys.Continue || m_ContinueClicked;
                if (go && Hud.Revealing)             // first press reveals it
                {
                    Hud.CompleteReveal();
                    m_ContinueClicked = false;
                    yield return null;
                    continue;
                }
                // A positive auto also ends the line once that many seconds have passed.
                if (go || (auto > 0f && Time.time - t0 > auto)) break;
                yield return null;
            }
            // A click that ended the line is cleared so it does not carry into the next one.
            m_ContinueClicked = false;
            if (m_Customer) m_Customer.Talk = 0f;
        }

        /// <summary>
        /// Female voices are raised ×1.55. The name's hash adds 0.90..1.09, with the absolute value
        /// taken because % can be negative. Girth lowers pitch, dividing by at least 0.8. Example:
        /// female, remainder −7, girth 1.2 → 1.55 × 0.97 / 1.08 ≈ 1.39.
        /// </summary>
        private static float Voice(CustomerDef c) =>
            (c.Look.Female ? 1.55f : 1f) * (0.9f + Mathf.Abs(c.Name.GetHashCode() % 20) / 100f)
            / Mathf.Max(0.8f, c.Look.Girth * 0.9f);

        /// <summary>A sudden line, shown straight away.</summary>
        private void SayNow(CustomerDef c, string line)
        {
            // The line is shown without typing, and the figurine talks for the same clamped time
            // used by Line.
            Hud.Say(c.Name, c.Title, line, false, Voice(c));
            if (m_Customer) StartCoroutine(TalkFor(m_Customer, Mathf.Clamp(line.Length * 0.035f, 0.6f, 2.5f)));
        }

        private static IEnumerator TalkFor(Figurine f, float seconds)
        {
            f.Talk = 1f;
            yield return new WaitForSeconds(seconds);
            if (f) f.Talk = 0f;
        }

        /// <summary>
        /// Callers who gave up while waiting are skipped entirely. Everyone else is marked served
        /// before walking in.
        /// </summary>
        private IEnumerator Serve(CustomerDef c, CustomerDef next = null)
        {
            if (m_GaveUp.Contains(c)) yield break;
            m_Served.Add(c);
            yield return Arrive(c);
            // Removing before adding keeps exactly one subscription however many customers are
            // served.
            Hud.ContinuePressed -= OnContinue;
            Hud.ContinuePressed += OnContinue;
            // a missed curse wakes when the next customer arrives
            while (m_Unnoticed.Count > 0)
            {
                // Stale entries, already sold, destroyed or sealed, are dropped. The first live
                // one erupts and ends this visit: Erupt sends the customer away, and the next
                // caller is not queued.
                var curse = m_Unnoticed[0];
                m_Unnoticed.RemoveAt(0);
                if (curse && Stock.Contains(curse) && !curse.Sealed)
                {
                    yield return Erupt(curse, c);
                    Hud.HideSay();
                    yield return new WaitForSeconds(0.6f);
                    yield break;
                }
            }
            // Queued only after any eruption, so the doorway stays empty while a curse is loose.
            if (next != null) StartCoroutine(Queue(next));
            if (c.Hello != null) yield return Lines(c, c.Hello);

            // The pledge owner buys it back before any other business, and only if it is still on
            // the shelf.
            if (c.Redeems && m_Pledge && Stock.Contains(m_Pledge))
                yield return Redeem(c);

            switch (c.Visit)
            {
                case Visit.Sell: yield return BuyFrom(c); break;
                case Visit.Buy:  yield return SellTo(c);  break;
            }

            Hud.HideSay();
            Hud.HideCard();
            Hud.Haggle(false);
            // Leave waits only until the figure reaches point 1. The further 0.6 s pause spaces
            // out the visits.
            yield return Leave();
            yield return new WaitForSeconds(0.6f);
        }

        private void OnContinue() => m_ContinueClicked = true;

        /// <summary>A seller brings something to the counter. You offer, they defend their price,
        /// and if there is a deal you pay and it goes on your shelf.</summary>
        private IEnumerator BuyFrom(CustomerDef c)
        {
            // The figurine plays its hand-over before the item appears on the counter.
            if (m_Customer)
            {
                m_Customer.Give();
                yield return new WaitForSeconds(0.75f);
            }

            var item = ItemFactory.Build(c.Item);
            item.transform.SetPositionAndRotation(Set.CounterItemSpot.position, Quaternion.Euler(0f, 160f, 0f));
            Sfx.Thunk(item.transform.position);

            // ask, reserve and patience are locals changed by the closures below. c.Patience stays
            // the maximum shown on the patience bar.
            int ask     = c.Ask;
            int reserve = c.Reserve;
            int patience = c.Patience;
            DebugLimit = reserve;
            // The player's first offer is half the ask, rounded, and never below 1. An ask of 60
            // starts at 30.
            int offer = System.Math.Max(1, Mathf.RoundToInt(ask * 0.5f));
            Hud.Card(item.Def.Name, ShopHud.CardText(item, ask, "Asking"));
            yield return Line(c, c.Pitch, auto: 0f);
            if (!string.IsNullOrEmpty(c.Hint)) Hud.Thought(c.Hint, 5f);

            // The deal's price is the offer at the moment of agreement, not the ask.
            int outcome = 0;
            int dealAt = 0;
            // The closures set outcome to 1 for a deal, -1 for a refusal or -2 for a walk-out, and
            // Haggle stops once it is non-zero. dealAt keeps the offer that was accepted.
            yield return Haggle(item, c, "Your offer", () => ask, v => offer = v, () => offer, () =>
            {
                // An offer above the purse is rejected with a toast and returns null, so Haggle
                // shows no reply and nothing changes.
                if (offer > Purse)
                {
                    Hud.Toast($"You only have {Purse} reales.", 2.5f);
                    return null;
                }
                // An honest seller takes any offer of at least 1 that the purse can cover.
                if (c.Honesty && offer >= 1)
                {
                    dealAt = offer;
                    outcome = 1;
                    return c.Deal;
                }
                if (offer >= ask) { dealAt = offer; outcome = 1; return c.Deal; }
                // Trace with ask 60, reserve 40, patience 4: an offer of 30 costs 1 patience and
                // the seller counters max(40, 45) = 45. An offer of 44 costs 1 more, is within
                // max(2, 2.7) of 45, and is at least 40, so it is a deal at 44.
                int gap = ask - offer;
                // a lowball bid costs two turns of patience
                if (offer < reserve * 0.5f) patience -= 2; else patience--;
                // out of patience with an acceptable bid in hand: take it rather than walk out
                if (patience <= 0 && offer >= reserve) { dealAt = offer; outcome = 1; return c.Deal; }
                // When patience runs out on an offer below reserve, the seller walks.
                if (patience <= 0)
                {
                    outcome = -2;
                    return c.Walk;
                }
                // A close offer at or over reserve closes the deal: within 6% of the ask, or 2
                // reales, whichever is more.
                if (offer >= reserve && gap <= Mathf.Max(2f, ask * 0.06f))
                { dealAt = offer; outcome = 1; return c.Deal; }
                int target = Mathf.Max(reserve, Mathf.RoundToInt((ask + offer) / 2f));
                // Below half the reserve, the ask drops by only 1 and never under reserve, and the
                // seller answers with an insult. An offer of 15 against ask 60 and reserve 40
                // leaves ask at 59 and costs 2 patience.
                if (offer < reserve * 0.5f)
                {
                    ask = Mathf.Max(reserve, ask - 1);
                    return c.Insult;
                }
                // Otherwise the seller meets the offer halfway, rounded, but never below reserve.
                // The counter line's {0} is filled with the new ask.
                ask = target;
                return string.Format(c.Counter, ask);
            }, () =>
            {
                // A refusal ends the haggle, and the seller's refusal line is spoken.
                outcome = -1;
                return c.Refused;
            }, () => outcome != 0, patience: () => patience, patienceMax: c.Patience, onLie: () =>
            {
                // A proven lie cuts reserve to 75% and ask to 60% (not below the new reserve) and
                // restores full patience. Example: reserve 40, ask 60 → reserve 30, ask 36. The
                // lie is added to Called, so the same clue cannot be used twice.
                var lie = item.ProvenLie();
                if (lie != null)
                {
                    item.Called.Add(lie);
                    m_LiesCaught++; m_DayLies++;
                    reserve = Mathf.Max(1, Mathf.RoundToInt(reserve * 0.75f));
                    ask = Mathf.Max(reserve, Mathf.RoundToInt(ask * 0.6f));
                    patience = c.Patience;
                    DebugLimit = reserve;
                    StartCoroutine(Exposed(lie));
                    return c.Caught;
                }
                // Calling a lie without proof costs 2 patience and can end the haggle.
                patience -= 2;
                if (patience <= 0)
                {
                    outcome = -2;
                    return c.Walk;
                }
                StartCoroutine(ThinkLater("I had no proof. Find it first, then call it.", 1.2f, 3f));
                return c.Wronged;
            }, onTick: () =>
            {
                // One point is lost for every PatienceSeconds spent without acting. At zero the
                // seller walks.
                patience--;
                if (patience <= 0) outcome = -2;
            });

            // The watch seller's return visit is settled here. Calling "Solid gold" means caught,
            // buying without calling it means fooled, and anything else gives no return.
            if (c.Item.Id == "watch_paco")
                m_PacoFate = item.Called.Contains("Solid gold") ? "caught" : (outcome == 1 ? "fooled" : null);
            // Only a stolen item that the player refused sets the flag. A walk-out does not.
            if (item.Def.Stolen && outcome == -1) m_TurnedAwayStolen = true;

            if (c.Honesty && outcome == 1)
            {
                // 60% of the true value is the line between a fair and an unfair price to the
                // honest seller.
                m_FairToPura = dealAt >= item.Def.TrueValue * 0.6f;
                StartCoroutine(ThinkLater(m_FairToPura
                    ? "She'll eat well this winter. Antonio would have done the same."
                    : "...She'll never know. I will.", 2.5f, 4f));
            }

            if (outcome == 1)
            {
                // A deal pays dealAt from the purse, logs it with a mark for cursed items, and
                // records the paid price on the item.
                Purse -= dealAt;
                m_Bought++;
                m_DayProfit -= dealAt;
                m_Log.Add($"Bought <b>{item.Def.Name}</b> from {c.Name}\t<color=#ff8a7a>−{dealAt} r</color>" +
                          (item.Def.Cursed ? "  <color=#c9a2ff>✶</color>" : ""));
                item.PaidPrice = dealAt;
                // A pawn becomes the single tracked pledge, with its loan and the owner's name. A
                // later pawn replaces it.
                if (c.Pawn)
                {
                    item.PledgedBy = c.Name;
                    m_Pledge = item;
                    m_PledgeLoan = dealAt;
                    StartCoroutine(ThinkLater(
                        $"Pawned, not sold: she'll redeem it on Sunday for {Mathf.RoundToInt(dealAt * 2f)}."
                        + " Unless I sell it first.", 2.5f, 5f));
                }
                // A curse bought without being found under the lamp goes on the unnoticed list, to
                // wake when the next caller arrives.
                if (item.Def.Cursed && !item.CurseKnown) m_Unnoticed.Add(item);
                Sfx.Coins(item.transform.position);
                Sfx.Deal();
                StartCoroutine(Coins(dealAt, toCustomer: true));
                Hud.Toast($"Bought for {dealAt} reales", 2.5f);
                // The coin pile and the walk to the shelf play out, and the item enters Stock only
                // when ToShelf ends.
                yield return ToShelf(item);
            }
            else
            {
                // A failed deal destroys the item and logs either a walk-out or a refusal.
                if (outcome == -2) Sfx.Walkout();
                m_Log.Add(outcome == -2 ? $"{c.Name} walked out" : $"Turned away {c.Name}");
                Destroy(item.gameObject);
            }
            Hud.Ledger(Day, Purse, 250, DebtPaid);
        }

        /// <summary>A buyer wants something; you name the price. They come up toward their
        /// limit; if you ask too much, they leave.</summary>
        private IEnumerator SellTo(CustomerDef c)
        {
            // The Guardia rewards turning away the stolen ring.
            if (c.Lawman && m_TurnedAwayStolen)
            {
                // The reward is paid before any confiscation, adds 40 to the purse and clears the
                // flag.
                m_TurnedAwayStolen = false;
                yield return Line(c, "Don José. Don Álvaro de Arcos tried to pawn a stolen ring here, I hear. " +
                    "And you turned him away.", auto: 0f);
                Purse += 40;
                Sfx.Coins(Set.CounterItemSpot.position);
                StartCoroutine(Coins(40, toCustomer: false));
                m_Log.Add($"Reward from the Guardia Civil for turning away a stolen ring\t<color=#9fdc94>+40 r</color>");
                Hud.Toast($"Reward: +40 reales", 3f);
                Hud.Ledger(Day, Purse, 250, DebtPaid);
                yield return Line(c, "The Mañara family is grateful. So is the Guardia Civil.", auto: 0f);
            }
            // The constable confiscates stolen goods from the shelves.
            if (c.Lawman)
                foreach (var s in new List<PawnItem>(Stock))
                    if (s.Def.Stolen)
                    {
                        // Iterates over a copy because Stock.Remove runs inside the loop. Each
                        // stolen item is carried to the counter, taken off the shelf list and
                        // destroyed. A cursed one gets its fate recorded.
                        yield return Line(c, $"Don José. That {s.Def.Name.ToLower()} on your shelf. " +
                            "It was reported stolen on Thursday.", auto: 0f);
                        s.transform.SetParent(null, true);
                        yield return MoveItem(s.transform, Set.CounterItemSpot.position,
                                          s.transform.rotation, 0.4f);
                        Sfx.Walkout();
                        yield return Line(c, "Evidence. I'll take it. And be careful who you buy from.", auto: 0f);
                        Stock.Remove(s);
                        if (s.Def.Cursed) m_Fates[s.Def] = "taken by the Guardia Civil";
                        m_Log.Add($"Capitán Ortega confiscated the {s.Def.Name.ToLower()} (stolen)\t<color=#ff8a7a>lost</color>");
                        Hud.Toast($"Confiscated: {s.Def.Name}", 3f);
                        Destroy(s.gameObject);
                        Hud.Ledger(Day, Purse, 250, DebtPaid);
                    }
            yield return Line(c, c.Pitch, auto: 0f);

            // A sealed-relic buyer wants every sealed cursed item. Other buyers want items whose
            // kind appears in their list, except unsealed curses, which are never offered.
            var wants = new List<PawnItem>();
            foreach (var it in Stock)
            {
                if (c.WantsSealedRelic) { if (it.Def.Cursed && it.Sealed) wants.Add(it); continue; }
                if (c.Wants == null || System.Array.IndexOf(c.Wants, it.Def.Kind) < 0) continue;
                // an unsealed curse is not offered; sealing it makes it a relic to them
                if (it.Def.Cursed && !it.Sealed) continue;
                wants.Add(it);
            }
            // With nothing to offer, the visit ends after one line and no haggle takes place.
            if (wants.Count == 0)
            {
                yield return Line(c, c.WantsSealedRelic
                    ? "Nothing under your seal yet? Then the night is still ahead of you."
                    : "Nothing like that on your shelves? A pity.", auto: 0f);
                yield break;
            }

            // One customer buys one thing: the kind they list first.
            var item = wants[0];
            // The item picked is the one whose kind comes earliest in the buyer's list. On a tie,
            // the earliest in Stock order wins.
            if (c.Wants != null)
            {
                int best = int.MaxValue;
                foreach (var w in wants)
                {
                    int rank = System.Array.IndexOf(c.Wants, w.Def.Kind);
                    if (rank >= 0 && rank < best) { best = rank; item = w; }
                }
            }
            // The Order takes every sealed relic at once, and pays extra for the one it hunts.
            int worth = 0;
            // worth adds up the true value of everything the buyer wanted, not only the item
            // picked. It sets the opening price for ordinary buyers and the bid and ceiling for
            // the relic buyer.
            foreach (var w in wants) worth += w.Def.TrueValue;
            // Only the relic buyer takes the whole set at once. Everyone else takes the single
            // item picked.
            var lot = c.WantsSealedRelic ? wants : new List<PawnItem> { item };
            // The hunted relic, if offered, adds its true value again to worth, but no more than
            // 45.
            PawnItem hunted = null;
            if (c.WantsSealedRelic)
                foreach (var w in wants)
                    if (w.Def.Id == m_OrderWants) { hunted = w; worth += Mathf.Min(w.Def.TrueValue, 45); }

            // The relic buyer opens at 90% of worth and will go up to double it, capped at 320.
            // After fair dealing or a redeemed pledge the rate is 2.45 and the cap 360. Example:
            // worth 100 gives a bid of 90 and a ceiling of 200, or 245.
            int bid = c.WantsSealedRelic ? Mathf.RoundToInt(worth * 0.9f) : c.Ask;
            int max = c.WantsSealedRelic
                ? Mathf.Min(Mathf.RoundToInt(worth * (m_FairToPura || m_KeptPledge ? 2.45f : 2.0f)), m_FairToPura || m_KeptPledge ? 360 : 320)
                : c.Reserve;
            DebugLimit = max;
            int patience = c.Patience;
            // Each item's parent and local pose are saved, so a failed sale can put it back where
            // it came from.
            var homes = new List<(PawnItem item, Transform parent, Vector3 pos, Quaternion rot)>();
            for (int i = 0; i < lot.Count; i++)
            {
                var w = lot[i];
                homes.Add((w, w.transform.parent, w.transform.localPosition, w.transform.localRotation));
                w.transform.SetParent(null, true);
                // Items are spread 0.3 m apart along the counter's right axis, centred on the
                // spot. Three items sit at −0.3, 0 and +0.3.
                var spot = Set.CounterItemSpot.position
                         + Set.CounterItemSpot.right * ((i - (lot.Count - 1) / 2f) * 0.3f);
                yield return MoveItem(w.transform, spot, Quaternion.Euler(0f, 160f, 0f), 0.35f);
            }
            string title = lot.Count > 1 ? $"{lot.Count} sealed relics" : item.Def.Name;
            if (lot.Contains(m_Pledge)) StartCoroutine(ThinkLater(
                $"That's {m_Pledge.PledgedBy}'s pledge. She comes for it on Sunday, with {Mathf.RoundToInt(m_PledgeLoan * 2f)} reales.", 0.5f, 5f));
            // The player's opening price is the larger of bid + 5 and 1.5 × worth. With worth 100
            // and bid 90 that is 150.
            int price = Mathf.Max(bid + 5, Mathf.RoundToInt(worth * 1.5f));
            Hud.Card(title,
                ShopHud.CardText(item, bid, "They offer") +
                (lot.Count > 1 ? $"\n<size=20>…and {lot.Count - 1} more</size>" : ""));
            if (hunted)
            {
                yield return Line(c, $"The {hunted.Def.Name.ToLower()}... The brothers have " +
                    "hunted that one for forty years.", auto: 0f);
                Sfx.Sting();
            }
            else if (c.WantsSealedRelic && m_OrderWants != null)
            {
                // If the hunted curse already left the shop, its recorded fate is quoted back with
                // the first letter capitalised.
                foreach (var kv in m_Fates)
                    if (kv.Key.Id == m_OrderWants)
                    {
                        yield return Line(c, "And the " + kv.Key.Name.ToLower() + " we wrote to you about? " +
                            char.ToUpper(kv.Value[0]) + kv.Value.Substring(1) + ". A pity, Don José.", auto: 0f);
                        break;
                    }
            }
            if (c.WantsSealedRelic && m_FairToPura)
                yield return Line(c, "Abuela Pura told the brothers how you treated her. We pay honest men better.", auto: 0f);
            else if (c.WantsSealedRelic && m_KeptPledge)
                yield return Line(c, "The widow from San Bernardo told the brothers you kept her pledge. We pay honest men better.", auto: 0f);
            yield return Line(c, lot.Count > 1 ? "These. All of them. Name your price."
                : $"That {item.Def.Name.ToLower()}. How much?", auto: 0f);

            // Some buyers bluff about a cheaper one elsewhere; the estimate can prove it.
            string bluff = null;
            int bluffPrice = 0;
            // Ordinary buyers bluff six times in ten, quoting 45% of the true value but at least
            // 5. Only when a bluff is made does Haggle get a lie handler.
            if (!c.WantsSealedRelic && UnityEngine.Random.value < 0.6f)
            {
                bluffPrice = Mathf.Max(5, Mathf.RoundToInt(item.Def.TrueValue * 0.45f));
                bluff = $"I saw one just like it in Triana for {bluffPrice} reales, you know.";
                yield return Line(c, bluff, auto: 0f);
                Hud.Thought("In Triana? For that? I know what this is worth.", 3f);
            }
            int outcome = 0, dealAt = 0;
            yield return Haggle(item, c, "Your price", () => bid, v => price = v, () => price, () =>
            {
                // Any price at or under the buyer's current bid is taken at once.
                if (price <= bid)
                {
                    dealAt = price;
                    outcome = 1;
                    return c.Deal;
                }
                // A price over 1.6 × the ceiling costs 2 patience. With a ceiling of 200, asking
                // 330 does so and, if the haggle continues, brings the insult line.
                patience -= price > max * 1.6f ? 2 : 1;
                // When patience runs out, a price within the ceiling still sells, and anything
                // above it makes the buyer walk.
                if (patience <= 0 && price <= max)
                {
                    dealAt = price;
                    outcome = 1;
                    return c.Deal;
                }
                if (patience <= 0)
                {
                    outcome = -2;
                    return c.Walk;
                }
                // A price within the ceiling and within 6% (or 2 reales) of the bid is accepted.
                if (price <= max && price - bid <= Mathf.Max(2f, bid * 0.06f))
                {
                    dealAt = price;
                    outcome = 1;
                    return c.Deal;
                }
                if (price > max * 1.6f)
                    return c.Insult;
                // Otherwise the buyer moves halfway to the price, but never past the ceiling.
                bid = Mathf.Min(max, Mathf.RoundToInt((bid + price) / 2f));
                return string.Format(c.Counter, bid);
            }, () =>
            {
                outcome = -1;
                return c.Refused;
            }, () => outcome != 0,
            true,
            () => patience, c.Patience,
            bluff == null ? (System.Func<string>)null : () =>
            {
                var est = item.Estimate();
                // The bluff is proven when the low end of the item's estimate is above the quoted
                // price. The bid jumps to at least 85% of the ceiling, patience is restored, and
                // the bluff can be called only once.
                if (bluff != null && est.x > bluffPrice)
                {
                    bluff = null;
                    m_LiesCaught++; m_DayLies++;
                    bid = Mathf.Max(bid, Mathf.RoundToInt(max * 0.85f));
                    patience = c.Patience;
                    StartCoroutine(Exposed($"One in Triana for {bluffPrice} reales"));
                    return "...Fine. There was no Triana. What do you want for it?";
                }
                // An unproven call costs 2 patience, the same as when buying.
                patience -= 2;
                if (patience <= 0) { outcome = -2; return c.Walk; }
                StartCoroutine(ThinkLater("I don't know enough about this piece to call that. Its clues would tell me.", 1.2f, 3.5f));
                return "Call me a liar? Prove it, Don José.";
            }, () =>
            {
                patience--;
                if (patience <= 0) outcome = -2;
            });

            if (outcome == 1)
            {
                Purse += dealAt;
                m_Sales++;
                m_DayProfit += dealAt;
                m_Log.Add($"Sold <b>{title}</b> to {c.Name}\t<color=#9fdc94>+{dealAt} r</color>");
                Sfx.Coins(Set.CounterItemSpot.position);
                Sfx.Deal();
                StartCoroutine(Coins(dealAt, toCustomer: false));
                Hud.Toast($"Sold for {dealAt} reales", 2.5f);
                // Every item in the lot leaves Stock. Cursed ones get a fate naming the buyer, and
                // selling the pledge sets the flag the pledge owner's return visit reads.
                foreach (var w in lot)
                {
                    if (w == m_Pledge) m_PledgeSold = true;
                    if (w.Def.Cursed)
                        m_Fates[w.Def] = (w.Sealed ? "sealed, sold to " : "still awake, sold to ") + c.Name;
                    Stock.Remove(w);
                    Destroy(w.gameObject, 0.1f);
                }
            }
            else
            {
                // With no sale, the items return to their saved parents one after another.
                foreach (var h in homes)
                {
                    h.item.transform.SetParent(h.parent, true);
                    yield return MoveItemLocal(h.item.transform, h.pos, h.rot, 0.35f);
                }
            }
            Hud.Ledger(Day, Purse, 250, DebtPaid);
        }

        /// <summary>Which of the coming buyers still want a thing of this kind.</summary>
        public string WhoWants(ItemDef def)
        {
            var who = new List<string>();
            // Looks at today and the days after. Each buyer who is not yet served, has not given
            // up and lists this kind is added once, as name and day. Returns null when there are
            // none.
            for (int d = Day; d < 3 && m_Days != null; d++)
                foreach (var c in m_Days[d])
                    if (c.Visit == Visit.Buy && !m_Served.Contains(c) && !m_GaveUp.Contains(c) &&
                        c.Wants != null && System.Array.IndexOf(c.Wants, def.Kind) >= 0)
                    {
                        string w = c.Name + " (" + Story.DayNames[d] + ")";
                        if (!who.Contains(w)) who.Add(w);
                    }
            return who.Count > 0 ? string.Join(", ", who) : null;
        }

        /// <summary>
        /// The public counter for seals made elsewhere. It adds to the run total only, not to the
        /// day's tally.
        /// </summary>
        public void NoteSealed() => m_CursesSealed++;

        /// <summary>A customer looks away for a moment, then back.</summary>
        private IEnumerator GlanceAway(Figurine f)
        {
            // A temporary target 1.2 m to the left or right, 0.6 m up and 0.4 m back draws the
            // gaze. The old target comes back after 0.9 to 1.5 s, if the figurine still exists.
            var was = f.LookTarget;
            var away = new GameObject("GlanceAway").transform;
            away.position = f.transform.position + new Vector3(Random.value < 0.5f ? -1.2f : 1.2f, 0.6f, -0.4f);
            f.LookTarget = away;
            yield return new WaitForSeconds(Random.Range(0.9f, 1.5f));
            if (f) f.LookTarget = was;
            Destroy(away.gameObject);
        }

        /// <summary>Whether the item still hides a lie the player has not called.</summary>
        private static bool HasUncalledLie(PawnItem item)
        {
            // True while any clue that exposes a claim has a claim not yet in Called. It drives
            // the seller's glances away.
            foreach (var c in item.Def.Clues)
                if (!string.IsNullOrEmpty(c.Exposes) && !item.Called.Contains(c.Exposes))
                    return true;
            return false;
        }

        /// <summary>
        /// Set by the HUD continue event through OnContinue, and cleared by Line once used.
        /// </summary>
        private bool m_ContinueClicked;
        /// <summary>
        /// The earliest time the customer may react to the next price change.
        /// </summary>
        private float m_MoodT;

        /// <summary>Seconds per turn of a customer's patience; longer in relaxed mode.</summary>
        public static float PatienceSeconds {
            // With the base of 15, relaxed mode gives 22.5 seconds per patience point.
            get { return PatienceSecondsBase * (MainMenu.Relaxed ? 1.5f : 1f); }
        }

        /// <summary>
        /// The banner, sound, thought and short camera shake all start at once. The coroutine only
        /// bundles them and ends at once.
        /// </summary>
        private IEnumerator Exposed(string lie)
        {
            Sfx.Sting();
            Sfx.Lash(Set.CounterItemSpot.position);
            StartCoroutine(Shake(0.3f, 0.03f));
            Hud.Banner("¡MENTIRA!", $"“{lie}”: your proof is on the counter.", 2.6f);
            Hud.Thought("I've heard a thousand stories like that. Not one of them was true.", 3f);
            yield break;
        }

        private IEnumerator ThinkLater(string text, float delay, float seconds)
        {
            yield return new WaitForSeconds(delay);
            Hud.Thought(text, seconds);
        }

        /// <summary>The owner of a pledge buys it back for twice the loan.</summary>
        private IEnumerator Redeem(CustomerDef c)
        {
            // The owner repays twice the loan. The pledge is cleared and taken out of Stock before
            // it moves to the counter, and m_KeptPledge raises the relic buyer's ceiling later in
            // the run.
            int repay = Mathf.RoundToInt(m_PledgeLoan * 2f);
            m_KeptPledge = true;
            var it = m_Pledge;
            m_Pledge = null;
            Stock.Remove(it);
            it.transform.SetParent(null, true);
            yield return MoveItem(it.transform, Set.CounterItemSpot.position, Quaternion.Euler(0f, 160f, 0f), 0.5f);
            Purse += repay;
            Sfx.Coins(Set.CounterItemSpot.position);
            Sfx.Deal();
            StartCoroutine(Coins(repay, false));
            if (it.Def.Cursed) m_Fates[it.Def] = it.Sealed ? "sealed, redeemed by its owner"
                                                           : "still awake, redeemed by its owner";
            m_Log.Add($"{c.Name} redeemed her {it.Def.Name.ToLower()}\t<color=#9fdc94>+{repay} r</color>");
            Hud.Toast($"Redeemed: +{repay} reales", 3f);
            Hud.Ledger(Day, Purse, 250, DebtPaid);
            yield return new WaitForSeconds(0.8f);
            // The item is destroyed 0.8 s after the coins, once the player has seen it change
            // hands.
            Destroy(it.gameObject);
        }

        private IEnumerator HideSayAfter(float s)
        {
            yield return new WaitForSeconds(s);
            Hud.HideSay();
        }

        #endregion

        /// <summary>How each kind of curse wakes: (seconds, coins drained a second, coins taken
        /// if it escapes, douses the lights, lashes out, line shown).</summary>
        private static (float sec, int drain, int theft, bool douse, bool fatal, string said) Waking(string id)
        {
            // The item id is matched by the part before its first underscore, so an id with the
            // prefix fan behaves as a fan. Unknown prefixes get the default timings and no line.
            switch (id.Split('_')[0])
            {
                case "fan":      return (10, 5, 10, false, false, "The duende is emptying your purse!");
                case "watch":    return (7,  2, 10, false, false, "The evil eye: the hours run fast!");
                case "dagger":   return (10, 2, 20, false, true,  "King Pedro's blade wants a hand. Yours.");
                case "candle":   return (10, 2, 10, true,  false, "Every light goes out but hers.");
                case "mirror":   return (9,  3, 10, false, false, "The dead barber is climbing out of the glass!");
                case "ring":     return (10, 2, 15, false, false, "A funeral bell tolls for Mañara. Or for you.");
                case "musicbox": return (11, 2, 10, false, false, "The hymn of the Santa Compaña fills the shop.");
                default:         return (10, 2, 10, false, false, null);
            }
        }

        /// <summary>A missed curse wakes in the shop: the customer flees and the mark has to be
        /// carved before the time runs out, or it escapes with your coins.</summary>
        private IEnumerator Erupt(PawnItem it, CustomerDef c)
        {
            // The eruption counter and the shared injected stroke are reset, and all haggle UI is
            // hidden before the curse wakes.
            Phase = "erupt";
            SealProgress = 0;
            m_Eruptions++;
            NightWatch.InjectStroke = Stroke.None;
            Hud.HideCard();
            Hud.Haggle(false);
            Hud.Prompt("");
            string name = it.Def.Name.ToLower();
            // The item's parent and local pose are saved so a seal can put it back on its shelf
            // slot.
            var home = it.transform.parent;
            var homePos = it.transform.localPosition;
            var homeRot = it.transform.localRotation;
            var lights = new List<(Light light, float intensity)>();
            // Only lights that are enabled, not directional, and within 7 m of the counter are
            // recorded with their intensity, and all changes below are undone from these values.
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.enabled && l.type != LightType.Directional &&
                    Vector3.Distance(l.transform.position, ShopSet.CounterCentre) < 7f)
                    lights.Add((l, l.intensity));
            Sfx.Lash(it.transform.position);
            StartCoroutine(Shake(0.6f, 0.05f));

            // the lights flicker, then sink low
            for (float t = 0f; t < 0.9f; t += Time.deltaTime)
            {
                // For 0.9 s each light flips at random between full and 10% every frame, then
                // settles at 25%.
                foreach (var li in lights)
                    li.light.intensity = Random.value < 0.5f ? li.intensity * 0.1f : li.intensity;
                yield return null;
            }
            foreach (var li in lights) li.light.intensity = li.intensity * 0.25f;

            it.transform.SetParent(null, true);
            // The curse floats 1.15 m in front of the camera, measured level, and 0.2 m below it.
            var spot = m_Cam.transform.position
                     + Vector3.ProjectOnPlane(m_Cam.transform.forward, Vector3.up).normalized * 1.15f
                     + Vector3.down * 0.2f;
            yield return MoveItem(it.transform, spot, it.transform.rotation, 0.45f);

            var stir = it.gameObject.AddComponent<Stirring>();
            stir.Begin(it, spot);
            // The customer recoils and stares at the curse, and their Leave runs alongside the
            // eruption rather than before it.
            if (m_Customer)
            {
                m_Customer.React(Reaction.Recoil);
                m_Customer.LookTarget = it.transform;
            }
            SayNow(c, "¡Santo Dios! ¡Está vivo!");
            m_Log.Add(c.Name + " fled when the " + name + " woke");
            StartCoroutine(Leave());
            StartCoroutine(HideSayAfter(1.6f));
            Hud.Banner("IT WAKES", "You missed the curse on the " + name + ". Carve your mark before it wrecks the shop!", 3f);
            if (!string.IsNullOrEmpty(it.Def.Legend)) Hud.Thought("Santo Dios. " + it.Def.Legend, 6f);

            var mark = new GameObject("Mark").transform;
            // The mark sits 0.12 m in front of the curse, towards the camera, and faces away from
            // it. Its strokes stay hidden until carved.
            mark.position = spot + (m_Cam.transform.position - spot).normalized * 0.12f;
            mark.rotation = Quaternion.LookRotation(mark.position - m_Cam.transform.position, m_Cam.transform.up);
            var glow = Mats.Glow(Mats.MarkGold, 3f);
            var strokes = DJMark.Draw(mark, glow, 0.22f, 0.02f, 4);
            foreach (var s in strokes) s.enabled = false;

            int carved = 0;
            int smashed = 0;
            float drainT = 0f;
            var wake = Waking(it.Def.Id);
            // Relaxed mode gives 1.5× the time. A watch gets 7 s, or 10.5 s.
            float left = wake.sec * (MainMenu.Relaxed ? 1.5f : 1f);
            if (!string.IsNullOrEmpty(wake.said)) Hud.Toast(wake.said, 3f);
            // A dousing curse puts out the recorded lights entirely until the end.
            if (wake.douse)
                foreach (var li in lights) li.light.intensity = 0f;
            float lashT = 0f;
            Hud.MarkGuide(true, 0, false);

            while (left > 0f && carved < 4)
            {
                left -= Time.deltaTime;
                Hud.Clock($"<size=44>{left:0.0}</size>\n<size=20>before it breaks loose</size>");
                it.SetLampExposure(1f);
                drainT += Time.deltaTime;
                // Every full second the curse drains its rate from the purse, which never goes
                // below 0. A watch left for its full 7 s drains up to 14.
                if (drainT >= 1f && Purse > 0)
                {
                    drainT = 0f;
                    Purse = Mathf.Max(0, Purse - wake.drain);
                    Hud.Ledger(Day, Purse, 250, DebtPaid);
                    Sfx.Coins(spot);
                }
                // Only the fatal kind lashes, once every 1.2 s, with a shake and a sound.
                if (wake.fatal)
                {
                    lashT += Time.deltaTime;
                    if (lashT > 1.2f)
                    {
                        lashT = 0f;
                        stir.Lash();
                        StartCoroutine(Shake(0.25f, 0.07f));
                        Sfx.Lash(spot);
                    }
                }
                // Stock is smashed twice at most: once when under 5 s remain and once when under 2
                // s remain.
                if (smashed == 0 && left < 5f || smashed == 1 && left < 2f)
                {
                    smashed++;
                    Smash(it);
                }
                // A key stroke comes first. Otherwise a stroke injected through
                // NightWatch.InjectStroke is used once and then cleared.
                var stroke = Keys.StrokePressed;
                if (stroke == Stroke.None && NightWatch.InjectStroke != Stroke.None)
                {
                    stroke = NightWatch.InjectStroke;
                    NightWatch.InjectStroke = Stroke.None;
                }
                if (stroke != Stroke.None)
                {
                    // The next stroke in DJMark.Strokes lights its segment. Any wrong stroke hides
                    // them all and carving starts again from zero.
                    if (stroke == DJMark.Strokes[carved])
                    {
                        strokes[carved].enabled = true;
                        Sfx.Stroke(spot, carved);
                        carved++;
                        Hud.MarkGuide(true, carved, false);
                    }
                    else
                    {
                        // a wrong stroke wipes the mark
                        Sfx.Lash(spot);
                        StartCoroutine(Shake(0.3f, 0.05f));
                        foreach (var s in strokes) s.enabled = false;
                        carved = 0;
                        Hud.MarkGuide(true, 0, true);
                    }
                    SealProgress = carved;
                }
                yield return null;
            }

            Hud.MarkGuide(false, 0, false);
            Hud.Clock("");
            stir.End();
            // Four correct strokes seal the item in place. It returns to its saved slot and counts
            // towards both the run and day totals.
            if (carved == 4)
            {
                Sfx.Seal(spot);
                it.Sealed = true;
                it.SetLampExposure(0f);
                m_CursesSealed++;
                m_DaySealed++;
                Hud.Banner("SEALED", "It sleeps under your mark. A relic now: the Order pays well for these.", 3f);
                m_Log.Add("Sealed the " + name + " as it woke\t<color=#ffd27a>✶ relic</color>");
                it.transform.SetParent(home, true);
                yield return MoveItemLocal(it.transform, homePos, homeRot, 0.6f);
            }
            else
            {
                Sfx.Lash(spot);
                Sfx.Walkout();
                Hud.Banner("IT GOT AWAY", $"The {name} tore out into the street. −{wake.theft} r", 3f);
                // When time runs out, the item flies to the third entry point and is gone. It
                // leaves Stock, gets its fate, and the theft amount is taken from the purse, not
                // below 0.
                yield return MoveItem(it.transform, ShopSet.Entry[2] + Vector3.up * 1.4f, it.transform.rotation, 0.8f);
                Stock.Remove(it);
                m_Fates[it.Def] = "escaped into the street by day";
                Destroy(it.gameObject);
                Purse = Mathf.Max(0, Purse - wake.theft);
                m_Log.Add($"The {name} escaped into the street\t<color=#ff8a7a>−{wake.theft} r</color>");
            }

            // The mark's glow fades over half a second before the mark is removed.
            for (float k = 1f; k > 0f; k -= Time.deltaTime * 2f)
            {
                glow.SetColor("_BaseColor", Mats.MarkGold * 2.5f * k);
                yield return null;
            }
            Destroy(mark.gameObject);
            // Lights destroyed in the meantime are skipped. The rest get their recorded intensity
            // back, and Phase returns to serving.
            foreach (var li in lights)
                if (li.light) li.light.intensity = li.intensity;
            Hud.Ledger(Day, Purse, 250, DebtPaid);
            Phase = "serving";
            SealProgress = 0;
            yield return new WaitForSeconds(1.2f);
        }

        /// <summary>The haggle at the counter, shared by buying and selling: adjust the price,
        /// offer, inspect, call a lie or refuse, while the customer's patience burns down and
        /// the next caller waits in the doorway.</summary>
        private IEnumerator Haggle(PawnItem item, CustomerDef c, string label, System.Func<int> theirs,
            System.Action<int> set, System.Func<int> mine, System.Func<string> onOffer, System.Func<string> onRefuse,
            System.Func<bool> done, bool sellMode = false, System.Func<int> patience = null, int patienceMax = 0,
            System.Func<string> onLie = null, System.Action onTick = null)
        {
            // The flags are set by HUD button events and used up by the loop, and keyboard input
            // is read each frame next to them. delta gathers plus and minus clicks between frames.
            bool offerClicked = false;
            bool refuseClicked = false;
            bool inspectClicked = false;
            bool lieClicked = false;
            int delta = 0;
            System.Action onLiePressed = () => lieClicked = true;
            System.Action onOfferPressed = () => offerClicked = true;
            System.Action onRefusePressed = () => refuseClicked = true;
            System.Action onInspectPressed = () => inspectClicked = true;
            System.Action onMinus = () => delta--;
            System.Action onPlus = () => delta++;

            Hud.LiePressed += onLiePressed;
            float tick = 0f;
            float glance = Random.Range(3f, 5f);
            bool glanceNoted = false;
            float waited = 0f;
            bool nextWarned = false;
            Hud.OfferPressed += onOfferPressed;
            Hud.RefusePressed += onRefusePressed;
            Hud.InspectPressed += onInspectPressed;
            Hud.MinusPressed += onMinus;
            Hud.PlusPressed += onPlus;
            // SetPrice and Theirs let other components set the player's figure and read the
            // customer's while this haggle runs. The Inspector callback refreshes the card and
            // flags proof of a lie when buying.
            SetPrice = v => set(Mathf.Max(0, v));
            Theirs = theirs;
            Inspector.Discovered = _ =>
            {
                Hud.Card(item.Def.Name, ShopHud.CardText(item, theirs(), sellMode ? "They offer" : "Asking"));
                if (!sellMode && onLie != null && item.ProvenLie() != null)
                {
                    Sfx.Aha();
                    Hud.Thought("¡Ajá! That's not what they told me.", 2.5f);
                    Hud.Tip("lie", "That's proof they lied. Close the inspection and call it: L, or the Liar! button. Accuse without proof and they'll take offence.", 8f);
                }
            };

            // The finally block removes every HUD handler, ends any inspection and clears
            // SetPrice, whether the loop ends through done() or a yield break.
            try
            {
                while (!done())
                {
                    // the caller waiting in the doorway grows restless, then leaves
                    waited += Time.deltaTime;
                    // waited starts at zero for each haggle. With the 15-second base, the queued
                    // caller huffs after 52.5 s and walks out after 75 s. They are added to
                    // m_GaveUp so Serve skips them.
                    if (m_Next && !nextWarned && waited > PatienceSeconds * 3.5f)
                    {
                        nextWarned = true;
                        m_Next.React(Reaction.Huff);
                        Sfx.Murmur(m_Next.transform.position, m_NextDef.Look.Female);
                        Hud.Toast(m_NextDef.Name + " is getting restless in the hallway.", 2.5f);
                    }
                    if (m_Next && waited > PatienceSeconds * 5f)
                    {
                        var f = m_Next;
                        var fd = m_NextDef;
                        m_Next = null;
                        m_NextDef = null;
                        m_GaveUp.Add(fd);
                        f.React(Reaction.Huff);
                        Sfx.Murmur(f.transform.position, fd.Look.Female);
                        Hud.Toast(fd.Name + " got tired of waiting and left.", 3f);
                        m_Log.Add(fd.Name + " got tired of waiting and left");
                        StartCoroutine(WalkAway(f));
                    }

                    // Only haggles given onTick run the patience clock. Each full PatienceSeconds
                    // calls onTick once and starts the bar again.
                    if (onTick != null)
                    {
                        float was = tick;
                        tick += Time.deltaTime;
                        Hud.PatienceClock(1f - tick / PatienceSeconds);
                        // With one patience point or fewer left, a tock sounds each whole second
                        // during the last 5 s of the current turn.
                        if (patience != null && patience() <= 1 && tick > PatienceSeconds - 5f &&
                            Mathf.FloorToInt(was) != Mathf.FloorToInt(tick))
                            Sfx.Tock();
                        if (tick >= PatienceSeconds)
                        {
                            tick = 0f;
                            onTick();
                            // If that tick used up the last patience, the walk-out line plays and
                            // the haggle ends at once. Otherwise the customer huffs an impatient
                            // line.
                            if (done())
                            {
                                Inspector.End();
                                if (m_Customer) m_Customer.React(Reaction.Huff);
                                yield return Line(c, c.Walk, 2.2f);
                                yield break;
                            }
                            SayNow(c, k_Impatient[Random.Range(0, k_Impatient.Length)]);
                            if (m_Customer) m_Customer.React(Reaction.Huff);
                            if (m_Next) m_Next.React(Reaction.Huff);
                        }
                    }

                    // a seller with a lie to hide won't meet your eyes
                    if (!sellMode && onLie != null && m_Customer && HasUncalledLie(item))
                    {
                        // When buying with an uncalled lie, the seller glances away every 4 to 7
                        // s, after a first delay of 3 to 5 s. The player's thought about it
                        // appears once, and not during an inspection.
                        glance -= Time.deltaTime;
                        if (glance <= 0f)
                        {
                            glance = Random.Range(4f, 7f);
                            StartCoroutine(GlanceAway(m_Customer));
                            if (!glanceNoted && !Inspector.Active)
                            {
                                glanceNoted = true;
                                Hud.Thought("Hm. They won't meet my eyes.", 2.8f);
                            }
                        }
                    }

                    // The haggle panel is hidden while inspecting, and the liar button appears
                    // only when a lie handler exists. Card, scale and patience bar refresh every
                    // frame.
                    Hud.Haggle(!Inspector.Active, label, onLie != null);
                    Hud.LieReady(!sellMode && onLie != null && item.ProvenLie() != null);
                    if (sellMode)
                        Hud.Tip("sell", "A buyer! Name your price high. They'll come up toward their limit, but push too far and they leave.", 7f);
                    else
                        Hud.Tip("buy", "Their patience burns down while you think. Inspect (I) for clues: some prove the seller is lying.", 7f);
                    Hud.OfferValue(mine());
                    var est = item.Estimate();
                    Hud.Scale(est.x, est.y, theirs(), mine(), sellMode);
                    if (patience != null) Hud.Patience(Mathf.Max(0, patience()), patienceMax);
                    Hud.Card(item.Def.Name, ShopHud.CardText(item, theirs(), sellMode ? "They offer" : "Asking"));

                    // While inspecting, only the back or inspect key, or the inspect button, does
                    // anything. Each ends the inspection and the customer prompts with "Well?".
                    if (Inspector.Active)
                    {
                        Hud.HideSay();
                        if (Keys.Back || inspectClicked || Keys.Inspect)
                        {
                            Inspector.End();
                            inspectClicked = false;
                            Hud.Say(c.Name, c.Title, "Well?", false, 1f);
                        }
                        yield return null;
                        continue;
                    }

                    Hud.Prompt(onLie == null
                        ? "<b>A / D</b>  price      <b>Enter</b>  offer      <b>X</b>  refuse"
                        : "<b>A / D</b>  price      <b>Enter</b>  offer      <b>I</b>  inspect      <b>L</b>  liar!      <b>X</b>  refuse");

                    // Each frame's change is the key adjustment plus any button clicks, and the
                    // price never goes below 0.
                    int step = Keys.Adjust + delta;
                    delta = 0;
                    if (step != 0)
                    {
                        set(Mathf.Max(0, mine() + step));
                        Sfx.Tick();
                        // When buying, the ratio is offer over ask; when selling, it is their
                        // offer over the price asked. At 0.85 or above they nod, under 0.4 they
                        // huff, with a cooldown of 1.2 or 1.6 s. Example: ask 60 and offer 52
                        // gives 0.87, a nod.
                        if (m_Customer && Time.time > m_MoodT)
                        {
                            float ratio = sellMode
                                ? (float)theirs() / Mathf.Max(1, mine())
                                : (float)mine() / Mathf.Max(1, theirs());
                            if (ratio >= 0.85f)
                            {
                                m_Customer.React(Reaction.Nod);
                                m_MoodT = Time.time + 1.2f;
                            }
                            else if (ratio < 0.4f)
                            {
                                m_Customer.React(Reaction.Huff);
                                m_MoodT = Time.time + 1.6f;
                            }
                        }
                    }

                    // Starting an inspection moves the item to the inspect anchor, and the loop
                    // takes the inspecting branch from the next frame.
                    if (inspectClicked || Keys.Inspect)
                    {
                        inspectClicked = false;
                        Inspector.Begin(item, Set.InspectAnchor);
                        Hud.Prompt("");
                        yield return null;
                        continue;
                    }

                    if (offerClicked || Keys.Offer)
                    {
                        offerClicked = false;
                        // A null reply means the offer was refused before any customer logic ran.
                        // A final reply is spoken in full, so the loop ends on its next done()
                        // check; otherwise it flashes up at once.
                        string reply = onOffer();
                        Debug.Log(string.Format("[Haggle] {0} offer {1} -> theirs {2} patience {3} done {4} reply: {5}",
                            c.Name, mine(), theirs(), patience == null ? -1 : patience(), done(), reply));
                        if (m_Customer)
                        {
                            if (done() && reply == c.Deal) m_Customer.React(Reaction.Happy);
                            else if (done()) m_Customer.React(Reaction.Huff);
                            else if (reply == c.Insult)
                            {
                                m_Customer.React(Reaction.Recoil);
                                StartCoroutine(Shake(0.25f, 0.015f));
                            }
                            else m_Customer.React(Reaction.Nod);
                        }
                        if (reply == null) { yield return null; continue; }
                        if (done())
                        {
                            yield return Line(c, reply, 2.2f);
                            continue;
                        }
                        SayNow(c, reply);
                        yield return null;
                        continue;
                    }

                    if (onLie != null && (lieClicked || Keys.CallLie))
                    {
                        lieClicked = false;
                        // Proof is checked before onLie runs, because onLie can add the lie to
                        // Called. In sell mode the reaction is always a huff.
                        bool proven = !sellMode && item.ProvenLie() != null;
                        string reply = onLie();
                        if (m_Customer) m_Customer.React(proven ? Reaction.Recoil : Reaction.Huff);
                        if (reply != null)
                        {
                            if (done()) yield return Line(c, reply, 2.2f);
                            else SayNow(c, reply);
                        }
                        // Any lie call resets the patience clock's turn.
                        tick = 0f;
                        yield return null;
                        continue;
                    }

                    if (refuseClicked || Keys.Refuse)
                    {
                        refuseClicked = false;
                        // onRefuse sets the outcome, so after its line the loop ends.
                        yield return Line(c, onRefuse(), 2f);
                        continue;
                    }

                    yield return null;
                }
            }
            finally
            {
                Debug.Log($"[Haggle] end {c.Name} done={done()}");
                Inspector.End();
                Hud.OfferPressed -= onOfferPressed;
                Hud.RefusePressed -= onRefusePressed;
                Hud.InspectPressed -= onInspectPressed;
                Hud.MinusPressed -= onMinus;
                Hud.PlusPressed -= onPlus;
                Hud.LiePressed -= onLiePressed;
                Hud.Haggle(false);
                Hud.Prompt("");
                SetPrice = null;
            }
        }

        /// <summary>The curse lashes out at the cheapest uncursed piece of stock.</summary>
        private void Smash(PawnItem curse)
        {
            PawnItem victim = null;
            // The victim is the uncursed stock item with the lowest true value, other than the
            // curse. On a tie, the first in Stock order.
            foreach (var it in Stock)
                if (it && it != curse && !it.Def.Cursed)
                    if (!victim || it.Def.TrueValue < victim.Def.TrueValue) victim = it;

            Sfx.Thunk(curse.transform.position);
            Sfx.Lash(curse.transform.position);
            StartCoroutine(Shake(0.25f, 0.04f));
            // With no such item there is only a toast, and nothing is lost.
            if (!victim)
            {
                Hud.Toast("It hurls itself at the shelves!", 1.5f);
                return;
            }
            // The victim leaves Stock at once, is flung by physics and removed 2.5 s later. No
            // fate is recorded, since it is not cursed.
            Stock.Remove(victim);
            victim.transform.SetParent(null, true);
            var rb = victim.gameObject.AddComponent<Rigidbody>();
            rb.mass = 0.5f;
            victim.gameObject.AddComponent<BoxCollider>();
            rb.AddForce((Vector3.forward + Vector3.up * 0.6f + Random.insideUnitSphere * 0.4f) * 3.2f, ForceMode.Impulse);
            rb.AddTorque(Random.insideUnitSphere * 4f, ForceMode.Impulse);
            Destroy(victim.gameObject, 2.5f);
            Hud.Toast($"It smashed the {victim.Def.Name.ToLower()}!", 2f);
            m_Log.Add($"The {curse.Def.Name.ToLower()} smashed the {victim.Def.Name.ToLower()}\t<color=#ff8a7a>lost</color>");
        }

        private IEnumerator Coins(int amount, bool toCustomer)
        {
            // amount/6 clamped to 3..14: 10 gives 3 coins, 40 gives 6, and 250 gives 14.
            int n = Mathf.Clamp(amount / 6, 3, 14);
            // coins drop in a little pile on the counter
            var gold = Mats.Metal(Mats.Gold, 0.8f);
            var coins = new List<Transform>();
            var basePos = Set.CounterItemSpot.position + new Vector3(-0.12f, 0f, 0.14f);
            for (int i = 0; i < n; i++)
            {
                var spot = basePos + new Vector3(Random.Range(-0.08f, 0.08f), 0.25f + i * 0.03f, Random.Range(-0.06f, 0.06f));
                var con = PropKit.Spawn("Coin", null, spot, Random.Range(0f, 360f));
                GameObject coin;
                // A spawned coin prop is used when one exists, with its own colliders removed.
                // Otherwise a small gold cylinder is built. Either way it gets a light rigidbody
                // and a capsule collider.
                if (con)
                {
                    coin = con;
                    coin.transform.position = spot;
                    foreach (var col in coin.GetComponentsInChildren<Collider>()) Destroy(col);
                }
                else
                {
                    coin = MeshKit.Part(null, "Coin", MeshKit.Cylinder, gold, spot,
                                    new Vector3(0.032f, 0.003f, 0.032f),
                                    new Vector3(Random.Range(-30, 30), 0f, Random.Range(-30, 30)));
                }
                coin.AddComponent<Rigidbody>().mass = 0.01f;
                coin.AddComponent<CapsuleCollider>().radius = 0.5f;
                coins.Add(coin.transform);
                // A coin sound plays for every third coin, as the coins drop 0.04 s apart.
                if (i % 3 == 0) Sfx.Coins(coin.transform.position);
                yield return new WaitForSeconds(0.04f);
            }
            yield return new WaitForSeconds(1.1f);

            // then they are pushed along the counter to whoever earned them
            var dir = toCustomer ? Vector3.back : Vector3.forward;
            // After 1.1 s the rigidbodies are removed, and the coins slide 0.8 m (0.5 s at 1.6
            // m/s) along the chosen axis before being destroyed.
            foreach (var t in coins)
            {
                var rb = t.GetComponent<Rigidbody>();
                if (rb) Destroy(rb);
            }
            for (float t = 0f; t < 0.5f; t += Time.deltaTime)
            {
                foreach (var coin in coins) if (coin) coin.position += dir * Time.deltaTime * 1.6f;
                yield return null;
            }
            foreach (var coin in coins) if (coin) Destroy(coin.gameObject);
        }

        private IEnumerator Shake(float seconds, float amount)
        {
            var cam = m_Cam.transform;
            var start = cam.localPosition;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                // The camera jitters by up to amount, shrinking linearly to nothing, and then
                // returns to the local position it had at the start.
                cam.localPosition = start + Random.insideUnitSphere * amount * (1f - t / seconds);
                yield return null;
            }
            cam.localPosition = start;
        }

        private IEnumerator ToShelf(PawnItem item)
        {
            // Every shelf is full: the piece stays where it is but still counts as stock.
            Transform slot = null;
            // The first empty shelf slot is used. With every slot full, the item stays where it is
            // but still joins Stock.
            foreach (var s in Set.ShelfSlots)
                if (s.childCount == 0) { slot = s; break; }
            if (!slot)
            {
                Stock.Add(item);
                yield break;
            }
            item.transform.SetParent(slot, true);
            yield return MoveItemLocal(item.transform, Vector3.zero, Quaternion.identity, 0.6f);
            Stock.Add(item);
        }

        private static IEnumerator MoveItem(Transform t, Vector3 pos, Quaternion rot, float seconds)
        {
            var p0 = t.position;
            var r0 = t.rotation;
            float k = 0f;
            while (k < 1f)
            {
                // Eased by smoothstep, with a sine arc lifting the item up to 0.15 m at
                // mid-flight. k grows after the yield, so the first frame shows the start pose,
                // and the end is snapped exactly.
                float a = k * k * (3f - 2f * k);
                t.SetPositionAndRotation(Vector3.Lerp(p0, pos, a) + Vector3.up * Mathf.Sin(a * Mathf.PI) * 0.15f,
                                         Quaternion.Slerp(r0, rot, a));
                yield return null;
                k += Time.deltaTime / seconds;
            }
            t.SetPositionAndRotation(pos, rot);
        }

        private static IEnumerator MoveItemLocal(Transform t, Vector3 pos, Quaternion rot, float seconds)
        {
            var p0 = t.localPosition;
            var r0 = t.localRotation;
            float k = 0f;
            while (k < 1f)
            {
                float a = k * k * (3f - 2f * k);
                // The same ease as MoveItem in local space, with a higher 0.2 m arc, used when
                // moving to a shelf slot or back to a saved pose.
                t.localPosition = Vector3.Lerp(p0, pos, a) + Vector3.up * Mathf.Sin(a * Mathf.PI) * 0.2f;
                t.localRotation = Quaternion.Slerp(r0, rot, a);
                yield return null;
                k += Time.deltaTime / seconds;
            }
            t.localPosition = pos;
            t.localRotation = rot;
        }

        private IEnumerator CloseShop()
        {
            Phase = "closing";
            Music.Play("Music/land_canal", 0.2f, 3f);
            // The player leaves the counter and the orrery is enabled only for the closing.
            yield return ExitCounter();
            SetOrreryEnabled(true);
            Hud.Banner("Close for the night", "Climb to the gallery and turn the orrery.", 5f);
            // the player brings the night themselves by turning the orrery
            while (true)
            {
                Hud.Prompt("Turn the orrery on the upstairs gallery to bring the night.");
                // The orrery must be turned and finish playing. If the sky is then not night, the
                // prompt comes back and it must be turned again.
                if (m_Orrery && m_Orrery.IsPlaying)
                {
                    Hud.Prompt("");
                    while (m_Orrery.IsPlaying) yield return null;
                    if (IsNight) break;
                }
                yield return null;
            }
            Hud.Prompt("");
            // The orrery is disabled again so it cannot be turned during the night or the next
            // day.
            SetOrreryEnabled(false);
        }

        private IEnumerator Dawn()
        {
            Phase = "dawn";
            yield return Hud.Fade(1f, 1.2f);
            // Behind a fade to black, the daytime timings are restored and the cycle drained, the
            // night is cleaned up and the lantern stowed, and the keeper is put back beside the
            // counter.
            if (m_DayCycle != null) SetDayCycleDurations(14f, 7f, 0f);
            if (m_DayCycle != null)
            {
                var morning = m_DayCycle.Run(null);
                while (morning != null && morning.MoveNext()) { }
            }
            Night.Cleanup();
            yield return Night.StowLantern();
            m_Player.Mover.Teleport(ShopSet.KeeperSpot + new Vector3(0.6f, 0f, 0.1f),
                                    Quaternion.Euler(0f, 180f, 0f));
            m_Rig.SetLook(180f, 5f);
            Hud.Clock("");
            yield return new WaitForSeconds(0.5f);
            yield return Hud.Fade(0f, 1.2f);
        }

        /// <summary>
        /// Night means a sky hour after 19.5 or before 5. It is false when there is no sky
        /// controller.
        /// </summary>
        public bool IsNight => m_Sky && (m_Sky.TimeOfDay > 19.5f || m_Sky.TimeOfDay < 5f);

        private void SetOrreryEnabled(bool on)
        {
            if (m_Orrery) m_Orrery.enabled = on;
        }

        private void SetDayCycleDurations(float dusk, float lightsOn, float dawn)
        {
            if (m_DayCycle == null) return;
            var t = typeof(AnimateDayCycle);
            const System.Reflection.BindingFlags f = System.Reflection.BindingFlags.Instance |
                                                     System.Reflection.BindingFlags.NonPublic;
            // Writes the cycle's private timing fields by name. A field that is missing is skipped
            // by ?., and the lights-off delay is always set to 0.
            t.GetField("m_DurationDay", f)?.SetValue(m_DayCycle, dusk);
            t.GetField("m_LightsOnDelay", f)?.SetValue(m_DayCycle, lightsOn);
            t.GetField("m_DurationNight", f)?.SetValue(m_DayCycle, dawn);
            t.GetField("m_LightsOffDelay", f)?.SetValue(m_DayCycle, 0f);
        }

        /// <summary>
        /// For charges made outside the counter. The purse never goes below 0, and the toast shows
        /// the full amount asked.
        /// </summary>
        public void Spend(int amount, string why)
        {
            Purse = Mathf.Max(0, Purse - amount);
            Hud.Ledger(Day, Purse, 250, DebtPaid);
            Hud.Toast($"−{amount} r: {why}", 3f);
        }

        private IEnumerator WaitContinue(float auto)
        {
            float t0 = Time.time;
            // The first frame is skipped so the press that opened the card does not close it.
            // After that, continue, a click, or the time limit ends the wait.
            yield return null;
            while (!Keys.Continue && !Keys.Click && Time.time - t0 < auto)
                yield return null;
        }
    }
}
