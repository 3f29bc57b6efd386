using Xunit;

namespace Crayon.Tests
{
    // The viewport jobs, from the start as the host joins the plug-in.
    public class ViewportTests
    {
        [Fact]
        public void CrayonDrawsAStrokeOnABox()
        {
            string output = Start.Run("Crayon\nwait 300\nbox -5 -5 0 5 5 10\ndown 300 300\nmove 350 320\nmove 400 340\nup 420 350\nobjects\n");
            Assert.Contains("Crayon on.", output);
            Assert.Matches("Curve layer Sketch::Group 1 .*SketchingTool.Stroke=1", output);
        }
    }
}
