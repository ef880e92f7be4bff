// The rules the features rest on, related cases grouped, each played in the stand-in world.
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Xunit;
using static Schedule2.Game.Tests.FeatureTests;

namespace Schedule2.Game.Tests
{
    public class RuleTests
    {
        private const string Jen = "jennifer_rivera";

        /// <summary>
        /// Add clamps to 0..100. Touching an unmet person does not mark them as talked to. Each
        /// person allows one meter action per day.
        /// </summary>
        [Fact]
        public void MeterIsClampedAndOneThingADay()
        {
            using var p = new Play();
            // Lily is unmet, so -5 clamps at 0 and leaves no Talked entry.
            Love.Add("lily_turner", -5);
            Assert.Equal(0, Love.MeterOf("lily_turner"));
            Assert.False(Love.D.Talked.ContainsKey("lily_turner"));
            Love.D.Meter["lily_turner"] = 98;
            // 98 + 6 clamps to 100.
            Love.Add("lily_turner", 6);
            Assert.Equal(100, Love.MeterOf("lily_turner"));

            p.Do("talk jennifer", "choose 0");
            int m = Love.MeterOf(Jen);
            // The second flirt and a text on the same day are both refused, and the meter is
            // unchanged.
            Assert.Contains("You already made me blush today.", p.Do("talk jennifer", "choose 0"));
            Assert.StartsWith("You already did something with Jennifer today.", p.Do("DevText jennifer_rivera"));
            Assert.Equal(m, Love.MeterOf(Jen));
            p.Do("sleep", "talk jennifer", "choose 0");
            Assert.True(Love.MeterOf(Jen) > m);
        }

        /// <summary>
        /// Asking out needs day 3 after meeting and a meter of at least 50.
        /// </summary>
        [Fact]
        public void AskOutWaitsThreeDaysAndAMeterOfFifty()
        {
            using var p = new Play();
            p.Do("talk jennifer", "choose 0");
            Assert.Equal(3, Love.AskOutDay(Jen));
            Love.D.Meter[Jen] = 60;
            // Day 0 with meter 60 still hides the choice and refuses directly.
            Assert.DoesNotContain("Ask her out", p.Do("wait 2", "talk jennifer"));
            Assert.Equal("Slow down. Get to know me a little first.", Love.AskOut(Love.Find(Jen)));
            p.Do("sleep", "sleep", "sleep");
            Love.D.Meter[Jen] = 40;
            // After three nights the choice shows, but 40 is refused while 50 is accepted.
            Assert.Contains("Ask her out", p.Do("wait 2", "talk jennifer"));
            Assert.Equal("Slow down. Get to know me a little first.", Love.AskOut(Love.Find(Jen)));
            Love.D.Meter[Jen] = 50;
            Assert.Equal("Yes. Obviously yes.", Love.AskOut(Love.Find(Jen)));
            Love.D.Meter["lily_turner"] = 90;
            // Once Jennifer is the partner, anyone else answers that the player is taken.
            Assert.Equal("Aren't you seeing someone?", Love.AskOut(Love.Find("lily_turner")));
        }

        [Fact]
        public void MoveInNeedsDaysDatesMeterAndABed()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            var jen = Love.Find(Jen);
            // The refusal lists every unmet need: days, dates, and "need to be sure" when the
            // meter is low.
            Assert.Equal("Move in? It's a little soon. Give it 7 more days. Take me on 3 more dates first. I need to be sure about us.", Love.AskMoveIn(jen));
            Love.D.Dates = 2; Love.D.Since = Love.Day - 6; Love.D.Meter[Jen] = 80;
            // Two dates and six days in, with the meter at 80, leave one day and one date and drop
            // the meter sentence.
            Assert.Equal("Move in? It's a little soon. Give it 1 more day. Take me on 1 more date first.", Love.AskMoveIn(jen));
            Love.D.Dates = 3; Love.D.Since = Love.Day - 7;
            Assert.True(Love.CanMoveIn(Jen));
            Assert.False(Love.CanMoveIn("lily_turner"));
            // Removing every bed makes the reply point to the missing bed, and Stage stays at 1.
            foreach (var bed in UnityEngine.Object.FindObjectsByType<Bed>(UnityEngine.FindObjectsSortMode.None)) UnityEngine.Object.Destroy(bed.gameObject);
            Assert.Equal("Move in where? You need a place with a bed first.", Love.AskMoveIn(jen));
            Assert.Equal(1, Love.D.Stage);
        }

        [Fact]
        public void EligibleFollowsTheDatingPick()
        {
            using var p = new Play();
            try
            {
                Love.Pref.Value = DatingPick.Girls;
                Assert.All(Love.Eligible(), x => Assert.True(x.Woman));
                // Girls gives three people, and Either gives all six.
                Assert.Equal(3, Love.Eligible().Count());
                Love.Pref.Value = DatingPick.Guys;
                Assert.All(Love.Eligible(), x => Assert.False(x.Woman));
                Love.Pref.Value = DatingPick.Either;
                Assert.Equal(6, Love.Eligible().Count());
            }
            finally { Love.Pref.Value = DatingPick.Either; }
        }

        [Fact]
        public void OthersFadeAfterFourDaysAndLivingTogetherGivesTwoDaysGrace()
        {
            using var p = new Play();
            p.Do("talk lily", "choose 0");
            p.Do(Play.Dating);
            p.Do("DevMoveIn");
            // Lily was met before Jennifer. For three nights neither meter moves; on the fourth,
            // Jennifer loses 4 and Lily loses 1.
            int jen = Love.MeterOf(Jen), lily = Love.MeterOf("lily_turner");
            p.Do("sleep", "sleep", "sleep");
            Assert.Equal((jen, lily), (Love.MeterOf(Jen), Love.MeterOf("lily_turner")));
            p.Do("sleep");
            Assert.Equal((jen - 4, lily - 1), (Love.MeterOf(Jen), Love.MeterOf("lily_turner")));
        }

        [Fact]
        public void TextRepliesGainTwoForANeighbourStyleAndLoseTwoForTheOpposite()
        {
            using var p = new Play();
            p.Do("talk jennifer", "choose 0", "sleep");
            int m = Love.MeterOf(Jen);
            // Each reply follows a sleep so the one-a-day rule is not hit. Reply 1 adds 2 and
            // reply 2 takes 2 back, ending at m.
            p.Do("DevText jennifer_rivera", "reply 1", "sleep");
            Assert.Equal(m + 2, Love.MeterOf(Jen));
            p.Do("DevText jennifer_rivera", "reply 2");
            Assert.Equal(m, Love.MeterOf(Jen));
        }

        [Fact]
        public void DinnerLateAtNightSkipsPastMidnight()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            // Dinner at 23:30 skips the clock past midnight to 00:15–00:30, yet Love.Day stays 0
            // and the buff still applies.
            p.Do("DevMoveIn", "go home", "time 2250", "time 2330");
            p.Choose("jennifer", "Eat dinner together");
            p.Do("wait 2");
            Assert.InRange(Love.Hhmm, 15, 30);
            Assert.Equal(0, Love.Day);
            Assert.InRange(PlayerMovement.StaticMoveSpeedMultiplier, 1.149f, 1.151f);
        }

        [Fact]
        public void GiftsAreRefusedUnmetForOthersAndWithoutCash()
        {
            using var p = new Play();
            // The gift is refused before meeting her.
            Assert.Equal("You haven't met Jennifer yet.", Love.Gift(Love.Find(Jen), 0));
            p.Do("talk jennifer", "choose 0", "talk lily", "choose 0", "sleep", "cash -470");
            // 30 cash is below the $60 price. The refusal takes no money and does not use up the
            // day's action.
            Assert.Equal("You need $60 cash.", Love.Gift(Love.Find(Jen), 0));
            Assert.Equal(30f, Cash);
            Assert.False(Love.DidToday(Jen));
            p.Do("DevSet jennifer_rivera 60", "DevAskOut jennifer_rivera");
            // While dating Jennifer, gifts to Lily are refused.
            Assert.Equal("You're seeing someone else.", Love.Gift(Love.Find("lily_turner"), 1));
        }

        [Fact]
        public void PlanDateRefusesWhenNotDatingOrPlannedAndLateMeansTomorrow()
        {
            using var p = new Play();
            p.Do("talk jennifer", "choose 0");
            var jen = Love.Find(Jen);
            // Planning needs a partner. An unknown place returns an empty string.
            Assert.Equal("Not dating Jennifer.", Love.PlanDate(jen, "needle"));
            p.Do("DevSet jennifer_rivera 60", "DevAskOut jennifer_rivera", "time 2030");
            Assert.Equal("", Love.PlanDate(jen, "moon"));
            // At 20:30 the 8 PM date moves to tomorrow, DateDay becomes 1, and a second plan is
            // refused.
            Assert.Contains("Date with Jennifer tomorrow night at 8 PM at the diner.", p.Do("app", "tap Date: the diner"));
            Assert.Equal(1, Love.D.DateDay);
            Assert.Equal("You already have a date planned.", Love.PlanDate(jen, "needle"));
        }

        [Fact]
        public void MissingTheDateStandsThePartnerUp()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            p.Choose("jennifer", "Dinner at the diner");
            // Sleeping through the date counts as standing her up, dropping her from 60 to 50 and
            // clearing DateState.
            var shown = p.Do("sleep");
            Assert.Contains("(stood up), now 50.", shown);
            Assert.Contains("You stood Jennifer up.", shown);
            Assert.Equal(0, Love.D.DateState);

            p.Choose("jennifer", "Dinner at the diner");
            // At 19:30 DateState is 2. Not arriving by 23:00 stands her up again, dropping 50 to
            // 35, and DevSched then reports schedule=True.
            p.Do("time 1930");
            Assert.Equal(2, Love.D.DateState);
            shown = p.Do("time 2300", "DevSched");
            Assert.Contains("(stood up), now 35.", shown);
            Assert.Contains("schedule=True", shown);
        }

        [Fact]
        public void PartnerHelpNeedsTheMeterAndWaitsOutItsCooldown()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            // The first bill is half covered and the second is paid in full: 500 − 125 − 250 =
            // 125.
            p.Do("bill 250", "bill 250");
            Assert.Equal(125f, Cash);
            Love.D.Meter[Jen] = 59;
            // At meter 59 the bail is not posted.
            p.Do("arrest 1500");
            Assert.True(Player.Local.IsArrested);
            p.Do("DevMoveIn", "go home");
            Love.D.Meter[Jen] = 29;
            // A home raid at meter 29 brings no warning. At 30, on a later day, it does.
            Assert.DoesNotContain("Someone's at the door!", p.Do("raid"));
            Love.D.Meter[Jen] = 30;
            Assert.Contains("Someone's at the door!", p.Do("sleep", "go home", "raid"));
        }

        [Theory]
        [InlineData(-1, "<color=#777777>not met yet</color>")]
        [InlineData(39, "<color=#9a9a9a>||||</color><color=#444444>||||||</color> 39")]
        [InlineData(45, "<color=#f5bd45>||||</color><color=#444444>||||||</color> 45")]
        [InlineData(70, "<color=#ff6fa0>|||||||</color><color=#444444>|||</color> 70")]
        public void AppBarRoundsHalvesToEvenInColourBands(int v, string bar)
        {
            // Bar is private and static, so it is reached through reflection and invoked with no
            // instance.
            var m = typeof(LoveApp).GetMethod("Bar", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(bar, m.Invoke(null, new object[] { v }));
        }
    }
}
