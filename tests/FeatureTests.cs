// One test for each feature of the mod, each played from typed lines through the example host.
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Xunit;

namespace Schedule2.Game.Tests
{
    public class FeatureTests
    {
        /// <summary>
        /// Reads the cash balance from the game's money singleton. RuleTests imports it with using
        /// static. The balance starts at 500, since "cash -470" leaves 30 there, and the money
        /// asserts below are traced from that.
        /// </summary>
        internal static float Cash => NetworkSingleton<MoneyManager>.Instance.cashBalance;

        [Fact]
        public void FlirtInPersonMeetsAndRaisesTheMeter()
        {
            // Every test builds its own Play, which starts a host in a fresh temp folder and
            // deletes the folder on dispose.
            using var p = new Play();
            var shown = p.Do("talk jennifer", "choose 0");
            // The first in-person flirt is only asserted to land between 4 and 7, not at one exact
            // value.
            Assert.InRange(Love.MeterOf("jennifer_rivera"), 4, 7);
            Assert.Contains("Jennifer says:", shown);
            Assert.Contains("[text] Jennifer: Hey, it's Jennifer", shown);
        }

        [Fact]
        public void TextFlirtFromTheAppAndAMatchingReplyGainsSeven()
        {
            using var p = new Play();
            // The sleep moves to the next day so the text flirt is not refused by the
            // one-thing-a-day rule that RuleTests checks.
            p.Do("talk jennifer", "choose 0", "sleep");
            int before = Love.MeterOf("jennifer_rivera");
            // Reply 0 is the style she likes, worth +7, against +2 for reply 1 and -2 for reply 2
            // in RuleTests.
            var shown = p.Do("app", "tap Text", "wait 2", "reply 0");
            Assert.Contains("Jennifer texted you back", shown);
            Assert.Equal(before + 7, Love.MeterOf("jennifer_rivera"));
        }

        [Fact]
        public void GiftTakesCashRaisesTheMeterAndIsThanked()
        {
            using var p = new Play();
            p.Do("talk jennifer", "choose 0", "sleep");
            int before = Love.MeterOf("jennifer_rivera");
            var shown = p.Do("app", "tap Flowers", "wait 20");
            // 500 minus the $60 gift price (the amount RuleTests' refusal names) leaves 440.
            Assert.Equal(440f, Cash);
            Assert.Equal(before + 6, Love.MeterOf("jennifer_rivera"));
            // Her thank-you text is looked for in what the 20-minute wait printed.
            Assert.Contains("[text] Jennifer: Flowers?!", shown);
        }

        [Fact]
        public void AskOutByTalkChoiceMakesAPartner()
        {
            using var p = new Play();
            // RuleTests writes Love.D.Meter directly and the choice stays hidden on day 0, but
            // after DevSet to 60 the "Ask her out" choice is offered the same day.
            p.Do("talk jennifer", "choose 0", "DevSet jennifer_rivera 60");
            var shown = p.Choose("jennifer", "Ask her out");
            Assert.Contains("Yes. Obviously yes.", shown);
            Assert.Contains("[notification] Date Night: Jennifer is your girlfriend now.", shown);
            // Stage 1 with Jennifer as Partner is what "dating" means in the asserts that follow.
            Assert.Equal(("jennifer_rivera", 1), (Love.D.Partner, Love.D.Stage));
        }

        [Fact]
        public void PlanDateByTalkChoice()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            var shown = p.Choose("jennifer", "Dinner at the diner tonight ($30)");
            // DateState 1 means a date is planned for the named place.
            Assert.Equal(("diner", 1), (Love.D.DatePlace, Love.D.DateState));
            Assert.Contains("[text] Jennifer: It's a date. The diner, tonight at 8.", shown);
        }

        [Fact]
        public void DateNightAtTheNeedlePaysSkipsTimeAndCounts()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            p.Choose("jennifer", "Drinks at the Needle");
            // At 19:30, before the 8 PM date, arriving at the Needle prints her arrival text and
            // the interaction prompt with its price.
            var shown = p.Do("time 1930", "go needle");
            Assert.Contains("[text] Jennifer: I'm at the Needle. Come find me.", shown);
            Assert.Contains("[screen] [E] Have drinks with Jennifer ($80)", shown);
            shown = p.Do("key E", "wait 3");
            Assert.Contains("[screen] Drinks at the top of the Needle with Jennifer.", shown);
            // Drinks cost $80, so 500 becomes 420. The date count rises to 1 and DateState returns
            // to 0 once the date is done.
            Assert.Equal((1, 0, 420f), (Love.D.Dates, Love.D.DateState, Cash));
            Assert.Equal(75, Love.MeterOf("jennifer_rivera"));
            // Starting the date at 19:30 skips the clock forward to somewhere from 21:40 to 22:30.
            Assert.InRange(Love.Hhmm, 2140, 2230);
        }

        [Fact]
        public void MoveInTakesThePartnerHome()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            var shown = p.Do("DevMoveIn");
            Assert.Contains("Jennifer is moving into the Bungalow.", shown);
            // Moving in raises Stage to 2 and records the home she lives in.
            Assert.Equal((2, "bungalow"), (Love.D.Stage, Love.D.Home));
        }

        [Fact]
        public void LivingTogetherDinnerBuffsThenWakesBeside()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            p.Do("DevMoveIn");
            // Dinner is announced when the player arrives home at or after 18:00, hence the second
            // "go home" after setting the time.
            var shown = p.Do("go home", "time 1800", "go home");
            Assert.Contains("Jennifer says: \"Dinner's ready! Come eat.\"", shown);
            p.Choose("jennifer", "Eat dinner together");
            p.Do("wait 2");
            // The dinner buff is a 1.15 speed multiplier, checked within a small float range.
            Assert.InRange(PlayerMovement.StaticMoveSpeedMultiplier, 1.149f, 1.151f);
            // At 23:30 plus 30 minutes she is at home but not visible. After sleeping she is shown
            // again and greets the player with a morning line.
            shown = p.Do("go home", "time 2330", "wait 30", "DevSched");
            Assert.Contains("atHome=True", shown);
            Assert.Contains("visible=False", shown);
            shown = p.Do("sleep", "DevDist");
            Assert.Contains("hidden False", shown);
            Assert.Matches(@"Jennifer says: ""(Morning|Good morning|Hey you)", shown);
        }

        [Fact]
        public void ComeWithMeFollowsAndStayHereStops()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            p.Choose("jennifer", "Come with me");
            var shown = p.Do("go town", "wait 4", "DevDist");
            // Following means she stays within 0 to 3.99 units and is standing still once the
            // player stops.
            Assert.Matches(@"dist [0-3]\.\d\d moving False follow True", shown);
            p.Choose("jennifer", "Stay here");
            Assert.False(Love.D.Follow);
        }

        [Fact]
        public void FindOnMapOpensTheMapOnTheHeart()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            var shown = p.Do("app", "tap Find on map");
            Assert.Contains("[map] Map opened.", shown);
            Assert.Contains(": Jennifer (your girlfriend)", shown);
        }

        [Fact]
        public void BreakUpByTalkMovesThePartnerOut()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            p.Do("DevMoveIn");
            var shown = p.Choose("jennifer", "We need to talk... (break up)");
            Assert.Contains("You broke up with Jennifer.", shown);
            // Breaking up clears Partner and Home, drops Stage to 0 and sets her meter to 10.
            Assert.Equal((0, "", ""), (Love.D.Stage, Love.D.Partner, Love.D.Home));
            Assert.Equal(10, Love.MeterOf("jennifer_rivera"));
        }

        [Fact]
        public void DailyDecayNudgeAndLeavingBelowFifteen()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            // A week of nights without a date brings the nudge text and a drop reported as "now
            // 31". Five more nights take her low enough to leave.
            var shown = p.Do(Enumerable.Repeat("sleep", 7).ToArray());
            Assert.Contains("We haven't had a date night all week.", shown);
            Assert.Contains("(missed the weekly date night), now 31.", shown);
            shown = p.Do(Enumerable.Repeat("sleep", 5).ToArray());
            Assert.Contains("Jennifer broke up with you.", shown);
            Assert.Equal(0, Love.D.Stage);
        }

        [Fact]
        public void RaidAtHomeWhileAwayGetsACallAndThePartnerHides()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            p.Do("DevMoveIn", "talk jennifer", "choose 2");
            // The raid happens while the player is at the Needle, away from home, so she phones
            // instead of hiding in silence.
            var shown = p.Do("go needle", "raid");
            Assert.Contains("[notification] Incoming call: Jennifer", shown);
            Assert.Contains("[text] Jennifer: Babe, there are guys trying to break in at the Bungalow!", shown);
            Assert.Contains("(Jennifer is out of sight.)", shown);
            // The date shows her again, and she still goes to bed out of sight that night.
            Assert.Contains("(Jennifer can be seen again.)", p.Do("time 1930", "wait 5"));
            Assert.Contains("(Jennifer is out of sight.)", p.Do("time 2310", "go home", "wait 30"));
        }

        [Fact]
        public void HospitalBillIsHalfPaidByThePartner()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            // She covers half of a 250 bill, so the player pays 125 and 500 becomes 375.
            var shown = p.Do("bill 250");
            Assert.Contains("Jennifer picked you up from the hospital and covered $125 of the bill.", shown);
            Assert.Equal(375f, Cash);
        }

        [Fact]
        public void BailIsPostedByThePartner()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            // With the meter at 60 from Play.Dating she pays the bail. RuleTests shows 59 is not
            // enough.
            var shown = p.Do("arrest 1500");
            Assert.Contains("Jennifer posted your $1,500 bail.", shown);
            Assert.False(Player.Local.IsArrested);
        }

        [Fact]
        public void DatingPreferenceFiltersTalkAndApp()
        {
            using var p = new Play();
            try
            {
                // Love.Pref is static and outlives this Play, so the finally block puts it back to
                // Either for the tests that run after this one.
                p.Do("pref DatingPick Guys", "wait 3");
                Assert.Contains("nothing to say", p.Do("talk jennifer"));
                var app = p.Do("app");
                Assert.Contains("Looking for: a boyfriend", app);
                // Filtering to Guys drops her from the app list as well as from talk.
                Assert.DoesNotContain("[Jennifer Rivera]", app);
                Assert.Contains("[Chris Sullivan]", app);
            }
            finally { p.Do("pref DatingPick Either"); }
        }

        [Fact]
        public void AppScreenShowsMeterStatusAndRedraws()
        {
            using var p = new Play();
            p.Do("talk jennifer", "choose 0", "app");
            p.Do("DevSet jennifer_rivera 67", "wait 2");
            var app = p.Do("app");
            // 67 becomes 6.7 and rounds to 7 bars out of ten, with the three left as dots.
            Assert.Contains("Jennifer Rivera   |||||||... 67", app);
            Assert.Contains("Jennifer would say yes if you asked her out.", app);
            Assert.Contains("Jennifer goes for sweet talk.", app);
        }

        [Fact]
        public void EveryDevMethodIsAConsoleCommand()
        {
            using var p = new Play();
            // Splitting on spaces and line breaks turns the listing into whole-word tokens, so one
            // command name cannot match inside a longer one.
            var listed = p.Do("commands").Split(' ', '\n', '\r');
            // Collects every static non-public Love method starting with "Dev", plus LoveApp ones
            // prefixed "LoveApp.". Each must be a typed command, so adding such a method without
            // registering it fails this test.
            var names = typeof(Love).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Select(m => m.Name)
                .Concat(typeof(LoveApp).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Select(m => "LoveApp." + m.Name))
                .Where(n => n.StartsWith("Dev") || n.StartsWith("LoveApp.Dev"));
            Assert.All(names, n => Assert.Contains(n, listed));
            Assert.StartsWith("pref Either partner - stage 0", p.Do("DevState"));
            Assert.StartsWith("picked chris_sullivan", p.Do("LoveApp.DevPick chris_sullivan"));
        }

        [Fact]
        public void SavedStateIsLoadedAfterARestart()
        {
            using var p = new Play();
            p.Do(Play.Dating);
            p.Do("DevMoveIn", "DevFollow 1");
            // IncludeFields makes the serializer write Love.D's fields, so the two snapshots
            // compare its whole state.
            var options = new JsonSerializerOptions { IncludeFields = true };
            string before = JsonSerializer.Serialize(Love.D, options);
            p.Do("quit");
            // Start reuses the same Root folder, so the new host loads what "quit" saved there.
            p.Host = p.Start();
            Assert.Equal(before, JsonSerializer.Serialize(Love.D, options));
            Assert.Contains("partner Jennifer stage 2", p.Do("DevState"));
        }

        [Fact]
        public void DevHomeCyclesOwnedHomesWithABed()
        {
            using var p = new Play();
            // With no partner, DevHome sets HomePick. Once she lives in, it moves Home between the
            // two owned homes with a bed and texts about it.
            var shown = p.Do("DevHome");
            Assert.Contains("Home: the Bungalow.", shown);
            Assert.Equal("bungalow", Love.D.HomePick);
            p.Do(Play.Dating);
            p.Do("DevMoveIn");
            shown = p.Do("DevHome");
            Assert.Equal("cottage", Love.D.Home);
            Assert.Contains("[text] Jennifer: Okay! Moving my things to the Cottage.", shown);
            p.Do("DevHome");
            Assert.Equal("bungalow", Love.D.Home);
        }
    }
}
