/*
 * Checks that ShortToLongTrack turns the short codes BL2R and SO4 into full track names, and that
 * an unrecognised code gives an empty string rather than null.
 */
using LFSRecord2.Misc;
using Xunit;

namespace LFSRecord2.Tests
{
    public class LfsHelperTests
    {
        [Fact]
        public void ShortToLongTrack_NamesKnownTracksAndLeavesUnknownEmpty()
        {
            Assert.Equal("Blackwood", LfsHelper.ShortToLongTrack("BL2R"));
            Assert.Equal("South City", LfsHelper.ShortToLongTrack("SO4"));
            Assert.Equal("", LfsHelper.ShortToLongTrack("XX1"));
        }
    }
}
