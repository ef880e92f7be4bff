using Xunit;

namespace Schedule2.Game.Tests
{
    public class JobTests
    {
        [Fact]
        public void FlirtInPersonMeetsAndRaisesTheMeter()
        {
            using var p = new Play();
            var shown = p.Do("talk jennifer", "choose 0");
            Assert.InRange(Love.MeterOf("jennifer_rivera"), 4, 7);
            Assert.Contains("Jennifer says:", shown);
            Assert.Contains("[text] Jennifer: Hey, it's Jennifer", shown);
        }
    }
}
