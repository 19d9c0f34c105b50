// The rules of DorbeBex's shop HUD (ShopHud) that jobs B4-B8 rest on: the item card's wording, once-only tips, the typewriter.
using System;
using DorbeBex;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class ShopHudTests
    {
        static ShopHud Hud()
        {
            World.Fresh();
            ShopHud hud = null;
            World.Build(() => hud = ShopHud.Build());
            World.Frames(1);
            return hud;
        }

        static string Screen() => string.Join("\n", UiScreen.VisibleTexts());

        [Fact]
        public void CardSaysAskingOrTheyOfferAndMarksAClaimAClueDisproves()
        {
            Hud();
            var def = new ItemDef
            {
                Id = "watch_test", Name = "Pocket watch", Kind = ItemKind.PocketWatch, TrueValue = 40, KindMin = 20, KindMax = 100,
                Claims = new[] { "Solid gold" },
                Clues = new[] { new Clue("Brass under the gold", Vector3.zero, 0.5f, exposes: "Solid gold") }
            };
            PawnItem item = ItemFactory.Build(def);

            string asking = ShopHud.CardText(item, 45, "Asking");
            Assert.Contains("Asking: <b>45 reales</b>", asking);
            Assert.Contains("Your estimate: 20–100", asking);
            Assert.DoesNotContain("a lie", asking);

            item.Discover(0);
            string proven = ShopHud.CardText(item, 45, "Asking");
            Assert.Contains("“Solid gold”  <color=#ff8a7a>a lie: you have proof", proven);
            Assert.Contains("Brass under the gold", proven);
            Assert.DoesNotContain("20–100", proven);
            item.Called.Add("Solid gold");
            Assert.Contains("lie called", ShopHud.CardText(item, 45, "Asking"));

            item.PaidPrice = 40;
            string offer = ShopHud.CardText(item, 90, "They offer");
            Assert.Contains("They offer: <b>90 reales</b>", offer);
            Assert.Contains("You paid 40</color> <color=#7fcf7f>(+50)", offer);
        }

        [Fact]
        public void ATipShowsOnceForItsKeyEvenInALaterRun()
        {
            string key = "test-" + Guid.NewGuid().ToString("N");
            ShopHud hud = Hud();
            hud.Tip(key, "Inspect before you buy.", 2f);
            hud.Tip(key, "Said again.", 2f);
            World.Frames(1);
            Assert.Contains("Inspect before you buy.", Screen());
            Assert.DoesNotContain("Said again.", Screen());
            World.Frames(130);
            Assert.DoesNotContain("Inspect before you buy.", Screen());

            hud = Hud();
            hud.Tip(key, "Inspect before you buy.", 2f);
            hud.Tip("other-" + key, "Another tip.", 2f);
            World.Frames(1);
            Assert.DoesNotContain("Inspect before you buy.", Screen());
            Assert.Contains("Another tip.", Screen());
        }

        [Fact]
        public void ATypedLineRevealsOverTimeAndCompleteRevealShowsItAll()
        {
            ShopHud hud = Hud();
            const string line = "Solid gold, Don José. Swiss made.";
            hud.Say("Paco", "a sailor", line, true, 1f);
            World.Frames(12);
            Assert.True(hud.Revealing);
            Assert.EndsWith("\nSolid", Screen());
            hud.CompleteReveal();
            Assert.False(hud.Revealing);
            Assert.Contains(line, Screen());

            hud.Say("Paco", "a sailor", "Well?", true, 1f);
            World.Frames(20);
            Assert.False(hud.Revealing, "a line finishes typing by itself");
            hud.Say("Paco", "a sailor", line, false, 1f);
            Assert.False(hud.Revealing);
            Assert.Contains(line, Screen());
        }
    }
}
