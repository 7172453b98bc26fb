/*
 * Tests the text conversions in TimeHelper: seconds to a minutes:seconds.milliseconds stamp, and
 * frame numbers to and from the minutes:seconds:frames play-head text at a given frame rate. The
 * parse tests check both the round trip and that rejected input leaves the caller's frame value
 * untouched.
 */
using LFSRecord2.Misc;
using Xunit;

namespace LFSRecord2.Tests
{
    public class TimeHelperTests
    {
        [Fact]
        public void Seconds2TimeStamp_WritesMinutesSecondsAndMilliseconds()
        {
            Assert.Equal("1:15.500", TimeHelper.Seconds2TimeStamp(75.5));
            // A negative time keeps its sign in front and still writes 0 minutes, with 2.25
            // seconds shown as 02.250.
            Assert.Equal("-0:02.250", TimeHelper.Seconds2TimeStamp(-2.25));
        }

        [Fact]
        public void FrameNumToPlayHeadText_SplitsMinutesSecondsAndFrames()
        {
            // At 25 fps, 1537 frames is 61 full seconds (1525 frames) plus 12 frames, which is 1
            // minute, 1 second and 12 frames.
            Assert.Equal("1:01:12", TimeHelper.FrameNumToPlayHeadText(1537, 25));
        }

        [Fact]
        public void PlayHeadTextToFrameNum_ReadsThePlayHeadTextBack()
        {
            double frame = 0;
            Assert.True(TimeHelper.PlayHeadTextToFrameNum(TimeHelper.FrameNumToPlayHeadText(1537, 25), 25, ref frame));
            Assert.Equal(1537, frame);
        }

        [Fact]
        public void PlayHeadTextToFrameNum_CountsPartsFromTheRightWhileTyping()
        {
            double frame = 0;
            // Parts are read from the right, so the empty part after the colon is the frames field
            // and 2 is seconds: 2 × 30 = 60 frames.
            Assert.True(TimeHelper.PlayHeadTextToFrameNum("2:", 30, ref frame));
            Assert.Equal(60, frame);
        }

        [Theory]
        [InlineData("1:x")]
        [InlineData("1:2:3:4")]
        [InlineData(":")]
        [InlineData("-5")]
        public void PlayHeadTextToFrameNum_RejectsMalformedStampAndKeepsTheFrame(string text)
        {
            // The frame starts at 7 so the test can show that a false result leaves it unchanged.
            double frame = 7;
            Assert.False(TimeHelper.PlayHeadTextToFrameNum(text, 25, ref frame));
            Assert.Equal(7, frame);
        }
    }
}
