// Jobs B5 (inspect an item for clues) and B9 (the house dressed in code) of DorbeBex, through the pieces the director
// builds at the counter (ShopSet, ShopHud, Inspector, CounterCam) and the DorbeBex scene, and the rules they rest on.
using System.Collections.Generic;
using System.Linq;
using DorbeBex;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Builds the counter the way the director's Start does: a fresh world, the shop set with a
    /// CounterCam on its camera anchor, the house dressing, the HUD, a main camera parented to that
    /// anchor, and an Inspector wired to camera and HUD. The facts then run frames with pointer
    /// positions and scripted mouse and keyboard input. They check when glints yield clues, how the
    /// estimate range narrows, where End puts an item, how the counter view leans, and what the
    /// DorbeBex scene contains. Items are taken from the authored story by id and laid on the
    /// counter spot before each inspection.
    /// </summary>
    public class InspectorTests
    {
        /// <summary>
        /// xUnit makes a new instance for every fact, so these start null and only Counter fills
        /// them; the scene fact never touches them.
        /// </summary>
        ShopSet m_Set;
        Camera m_Cam;
        Inspector m_Inspector;

        /// <summary>The counter as CasaDirector.Start builds it, with the camera riding the counter view.</summary>
        void Counter()
        {
            World.Fresh();
            m_Set = ShopSet.Build();
            // The CounterCam sits on the anchor itself, which is why the lean fact finds it with
            // GetComponent on the anchor.
            m_Set.CameraAnchor.gameObject.AddComponent<CounterCam>();
            HouseDressing.Apply();
            var hud = ShopHud.Build();
            m_Cam = new GameObject("Main Camera").AddComponent<Camera>();
            // worldPositionStays is false, so the camera takes the anchor's pose; anything that
            // moves the anchor moves the camera that PointAt projects through.
            m_Cam.transform.SetParent(m_Set.CameraAnchor, false);
            m_Inspector = new GameObject("Director").AddComponent<Inspector>();
            m_Inspector.Setup(m_Cam, hud);
        }

        /// <summary>A seller's item from the authored story, laid on the counter as BuyFrom lays it.</summary>
        PawnItem OnCounter(string id, bool cursed = false)
        {
            // Flattens every day's cases and takes the first one with an item of this id; First
            // throws if none matches, which fails the fact.
            ItemDef def = Story.BuildDays(0).SelectMany(day => day).First(c => c.Item != null && c.Item.Id == id).Item;
            // Applied to the definition before ItemFactory.Build, so it acts on the def the item
            // is built from.
            if (cursed) Story.Curse(def);
            PawnItem item = ItemFactory.Build(def);
            // A fixed pose in every fact keeps the side of the item that faces the camera the same
            // from run to run.
            item.transform.SetPositionAndRotation(m_Set.CounterItemSpot.position, Quaternion.Euler(0f, 160f, 0f));
            return item;
        }

        /// <summary>Inspects the item and lets it glide onto the anchor.</summary>
        void Inspect(PawnItem item)
        {
            m_Inspector.Begin(item, m_Set.InspectAnchor);
            // Twenty frames is the glide time that EndPutsTheItemBack relies on when it checks the
            // item is within 0.05 of the anchor.
            World.Frames(20);
        }

        void PointAt(PawnItem item, int clue)
        {
            // Only x and y of the screen point are used; the depth is dropped when the mouse
            // position is set.
            Vector3 s = m_Cam.WorldToScreenPoint(item.GlintWorld(clue));
            InputTesting.Set("<Mouse>/position", new Vector2(s.x, s.y));
        }

        [Fact]
        public void B5_PointingAtAGlintFindsItsClueThenTellsTheCallerAndTheEstimateNarrows()
        {
            Counter();
            PawnItem watch = OnCounter("watch_paco");
            Vector2Int before = watch.Estimate();
            var told = new List<(int clue, bool found)>();
            // Records whether Found already holds the clue at the moment of the call, so a (1,
            // true) entry shows Found is updated before Discovered fires.
            m_Inspector.Discovered = i => told.Add((i, watch.Found.Contains(i)));
            Inspect(watch);
            Assert.True(m_Inspector.Active);

            PointAt(watch, 1);
            // After 20 frames of pointing nothing is found, but after 40 it is, so the pointer has
            // to rest on the glint for a span between those two counts.
            World.Frames(20);
            Assert.Empty(watch.Found);
            World.Frames(20);
            Assert.Equal(new[] { 1 }, watch.Found);
            Assert.Equal(new[] { (1, true) }, told);
            Vector2Int after = watch.Estimate();
            // Compares widths (y minus x) of the two ranges; the found clue must make the range
            // strictly narrower.
            Assert.True(after.y - after.x < before.y - before.x);
        }

        [Fact]
        public void AClueOnTheFarSideIsFoundOnlyOnceDraggedRoundAndThenProvesTheLie()
        {
            Counter();
            PawnItem watch = OnCounter("watch_paco");
            Inspect(watch);
            PointAt(watch, 0);
            // Clue 0 stays unfound through 60 frames of pointing while the item keeps its counter
            // pose.
            World.Frames(60);
            Assert.Empty(watch.Found);

            // Holds the left button with a mouse delta of (-55, 0) on each of the next five
            // frames, dragging the item round.
            World.Frames(5, new InputScript($"{Time.frameCount + 1}-{Time.frameCount + 5} <Mouse>/leftButton; " +
                                            $"{Time.frameCount + 1}-{Time.frameCount + 5} <Mouse>/delta=(-55,0)"));
            // Two idle frames, then the pointer is aimed again, because the glint moved with the
            // rotation.
            World.Frames(2);
            PointAt(watch, 0);
            World.Frames(40);
            Assert.Contains(0, watch.Found);
            // Once its clue is found, the claim is reported as proven false until it appears in
            // Called; after that ProvenLie gives null.
            Assert.Equal("Solid gold", watch.ProvenLie());
            watch.Called.Add("Solid gold");
            Assert.Null(watch.ProvenLie());
        }

        [Fact]
        public void ALampClueIsFoundOnlyUnderTheLampAndMakesTheCurseKnown()
        {
            Counter();
            PawnItem candle = OnCounter("candle_remedios", cursed: true);
            Inspect(candle);
            PointAt(candle, 2);
            World.Frames(60);
            // Pointing alone for 60 frames finds nothing for clue 2 and leaves the curse unknown.
            Assert.Empty(candle.Found);
            Assert.False(candle.CurseKnown);

            // A single press of F on the next frame; within 60 frames clue 2 is found, the curse
            // becomes known and the sigil is almost fully opaque.
            World.Frames(60, new InputScript($"{Time.frameCount + 1} <Keyboard>/f"));
            Assert.Equal(new[] { 2 }, candle.Found);
            Assert.True(candle.CurseKnown);
            Assert.True(candle.SigilAlpha > 0.9f);
        }

        [Fact]
        public void TheEstimateNarrowsTowardTheTrueValueAsCluesAreFound()
        {
            Counter();
            PawnItem watch = OnCounter("watch_paco");
            Vector2Int none = watch.Estimate();
            // Discover is called directly, without the Inspector. Each clue must narrow the range
            // strictly, and the final range must still hold TrueValue.
            watch.Discover(1);
            Vector2Int one = watch.Estimate();
            watch.Discover(0);
            Vector2Int all = watch.Estimate();
            Assert.True(one.y - one.x < none.y - none.x);
            Assert.True(all.y - all.x < one.y - one.x);
            Assert.InRange(watch.Def.TrueValue, all.x, all.y);
        }

        [Fact]
        public void EndPutsTheItemBackWhereItLayAndIsSafeWhenIdle()
        {
            Counter();
            // End with nothing under inspection must not throw.
            m_Inspector.End();
            PawnItem watch = OnCounter("watch_paco");
            Vector3 at = watch.transform.position;
            Inspect(watch);
            Assert.True(Vector3.Distance(watch.transform.position, m_Set.InspectAnchor.position) < 0.05f);
            m_Inspector.End();
            Assert.False(m_Inspector.Active);
            // End leaves the item unparented and back within 0.001 of its counter position; the
            // second End below is again idle.
            Assert.Null(watch.transform.parent);
            Assert.True(Vector3.Distance(watch.transform.position, at) < 0.001f);
            m_Inspector.End();
        }

        [Fact]
        public void CounterViewLeansTowardTheCustomerSmoothlyAndBack()
        {
            Counter();
            Transform view = m_Set.CameraAnchor;
            Vector3 rest = view.position;
            view.GetComponent<CounterCam>().Lean = 1f;
            World.Frames(3);
            float early = Vector3.Distance(view.position, rest);
            World.Frames(120);
            float leaned = Vector3.Distance(view.position, rest);
            // After 3 frames the view has moved, but by less than half its final distance, which
            // shows easing rather than a jump.
            Assert.InRange(early, 0.0001f, leaned * 0.5f);
            // After 120 frames the lean has settled between 0.1 and 0.13 units, with z lower than
            // at rest.
            Assert.InRange(leaned, 0.1f, 0.13f);
            Assert.True(view.position.z < rest.z, "toward the customer at the front of the counter");

            view.GetComponent<CounterCam>().Lean = 0f;
            World.Frames(180);
            // Setting Lean back to 0 returns the view to within 0.005 of rest in 180 frames.
            Assert.True(Vector3.Distance(view.position, rest) < 0.005f);
        }

        [Fact]
        public void B9_TheDorbeBexSceneDressesTheHouseWithTheGradeTheStreetAndTheSideTable()
        {
            World.Scene("DorbeBex");
            // Two frames let the scene's objects set themselves up before they are looked up by
            // name.
            World.Frames(2);

            Assert.NotNull(GameObject.Find("DorbeBex_Grade"));
            string[] street = GameObject.Find("DorbeBex_Street").transform.Cast<Transform>().Select(t => t.name).ToArray();
            // Enumerating a Transform gives its direct children only, so this expects exactly 1
            // balcony, 5 windows and 2 lamps directly under DorbeBex_Street.
            Assert.Equal(new[] { 1, 5, 2 }, new[] { "BalconyModule_001", "ApartmentWindow (4)", "WallLamp_001" }.Select(n => street.Count(s => s == n)));
            // The SetDressing copy of that wall segment must be inactive.
            Assert.False(GameObject.Find("SetDressing").transform.Find("WallSegment_Subdivision (16)").gameObject.activeSelf);
            // The hidden end wall's tiles stand on the facade line, not 18 units behind it.
            Assert.All(GameObject.Find("DorbeBex_Street").transform.Cast<Transform>().Where(t => t.name == "WallSegment_Subdivision (16)"),
                t => Assert.Equal(Street.FacadeZ, t.GetComponent<Renderer>().bounds.center.z, 3));
            // At least one StreetLife must exist in the loaded scene.
            Assert.NotNull(Object.FindAnyObjectByType<StreetLife>());
            Transform table = GameObject.Find("SideTable").transform;
            // The side table lies between z = -5.3 and the customer spot.
            Assert.True(table.position.z > -5.3f && table.position.z < ShopSet.CustomerSpot.z);
            Transform letter = GameObject.Find("Letter").transform;
            Assert.Equal(0.75f, letter.position.y, 3);
            // The letter is 0.75 up and sits 0.05 to 0.2 from the point 0.75 above the table's
            // origin, so it rests on the table but off its centre.
            Assert.InRange(Vector3.Distance(letter.position, table.position + Vector3.up * 0.75f), 0.05f, 0.2f);
        }
    }
}
