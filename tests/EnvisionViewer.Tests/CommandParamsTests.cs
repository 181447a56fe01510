/*
 * Xunit tests for CommandParams.Parse on comma-separated command strings. Each string starts with
 * brightness, then an optional monitor number, then up to three sizes, then tagged fields. The
 * tests check how the parser tells a monitor apart from a size or a tag, and what defaults an
 * empty string gives.
 */
using EnvisionViewer.Models;
using Xunit;

namespace EnvisionViewer.Tests
{
    public class CommandParamsTests
    {
        [Fact]
        public void Parse_FullParameterList_FillsEveryField()
        {
            // Traced through: 80 is brightness and 1 is the monitor. The three sizes that follow
            // are image size, position and final size, and the position can be negative.
            // R:ROTATE_270 gives 270, and F:RM sets both flips.
            var p = CommandParams.Parse("80,1,1920x1080,-10x20,1280x720,T:42,R:ROTATE_270,L:2,F:RM");

            Assert.Equal(80, p.Brightness);
            Assert.Equal(1, p.Monitor);
            Assert.Equal((1920, 1080), p.ImageSize);
            Assert.Equal((-10, 20), p.ImagePosition);
            Assert.Equal((1280, 720), p.FinalImageSize);
            Assert.Equal("42", p.Timestamp);
            Assert.Equal(270, p.Rotation);
            Assert.Equal(2, p.Layer);
            Assert.True(p.FlipRotate180);
            Assert.True(p.FlipMirror);
        }

        [Fact]
        public void Parse_WithoutMonitor_TakesFirstSizeAsImageSize()
        {
            // The second field contains an x, so it is read as the image size instead of a
            // monitor, and the later sizes keep their order.
            var p = CommandParams.Parse("0,1920x1080,0x0,1920x1080");

            Assert.Null(p.Monitor);
            Assert.Equal((1920, 1080), p.ImageSize);
            Assert.Equal((0, 0), p.ImagePosition);
            Assert.Equal((1920, 1080), p.FinalImageSize);
        }

        [Fact]
        public void Parse_TagRightAfterBrightness_IsNotTakenAsMonitor()
        {
            // A tag straight after brightness must not be read as a monitor number.
            var p = CommandParams.Parse("50,T:123,R:ROTATE_90");

            Assert.Null(p.Monitor);
            Assert.Equal("123", p.Timestamp);
            Assert.Equal(90, p.Rotation);
        }

        [Fact]
        public void Parse_Empty_GivesDefaults()
        {
            // Every optional field stays null and both flips stay false.
            var p = CommandParams.Parse("");

            Assert.Equal(0, p.Brightness);
            Assert.Null(p.Monitor);
            Assert.Null(p.ImageSize);
            Assert.Null(p.ImagePosition);
            Assert.Null(p.FinalImageSize);
            Assert.Null(p.Timestamp);
            Assert.Null(p.Rotation);
            Assert.Null(p.Layer);
            Assert.False(p.FlipRotate180);
            Assert.False(p.FlipMirror);
        }
    }
}
