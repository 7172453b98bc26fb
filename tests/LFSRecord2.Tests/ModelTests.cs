/*
 * Tests three model helpers directly with fixed numbers: value equality of RDIdent, the easing
 * curve between two keys, and shortest-route interpolation of angles in degrees. The double
 * results are compared to 9 or 12 decimal places so that rounding noise does not fail them.
 */
using LFSRecord2.Model;
using Xunit;

namespace LFSRecord2.Tests
{
    public class ModelTests
    {
        [Fact]
        public void RDIdent_DefaultHasEmptyStringsAndIdentsCompareByValue()
        {
            RDIdent empty = new RDIdent();
            Assert.Equal("", empty.ReplayFilePath);
            Assert.Equal("", empty.PlayerName);

            RDIdent a = new RDIdent("race.rpd", "Driver", 2);
            Assert.True(a == new RDIdent("race.rpd", "Driver", 2));
            Assert.True(a != new RDIdent("race.rpd", "Driver", 3));
            Assert.True(a != new RDIdent("race.rpd", "Other", 2));
            // The == and != operators must accept null on one side without throwing; a constructed
            // ident is never equal to null.
            Assert.True(a != null);
            Assert.False(a == null);
        }

        [Fact]
        public void EasingCore_WithoutEaseIsLinearAndEasingSlowsTheEnds()
        {
            // Passing NoEase on both ends must give a plain linear curve, so 0.25 comes back as
            // 0.25.
            double none = CustomDoubleEase.NoEase;
            Assert.Equal(0.25, CustomDoubleEase.EasingCore(0.25, none, none), 12);
            // With 0 on both ends only the midpoint is checked, and it must stay at 0.5.
            Assert.Equal(0.5, CustomDoubleEase.EasingCore(0.5, 0, 0), 12);

            // easing out of the first key starts slower; easing into the second key ends slower
            Assert.True(CustomDoubleEase.EasingCore(0.1, 0, none) < 0.1);
            Assert.True(CustomDoubleEase.EasingCore(0.9, none, 0) > 0.9);
        }

        [Fact]
        public void ShortestRoute_CrossesZeroWhenShorterAndStaysWithin0To360()
        {
            // From 350 to 10 the short way is 20 degrees through 0, so halfway is 360, wrapped to
            // 0. From 10 to 340 the short way is 30 degrees backwards, so halfway is -5, wrapped
            // to 355. From 0 to 90 no wrap is needed, giving 45.
            Assert.Equal(0.0, CustomDoubleInterpolation.InterpolateLinearOrientationShortestRoute(350, 10, 0.5), 9);
            Assert.Equal(355.0, CustomDoubleInterpolation.InterpolateLinearOrientationShortestRoute(10, 340, 0.5), 9);
            Assert.Equal(45.0, CustomDoubleInterpolation.InterpolateLinearOrientationShortestRoute(0, 90, 0.5), 9);
        }
    }
}
