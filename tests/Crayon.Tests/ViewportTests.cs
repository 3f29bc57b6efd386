using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Crayon.Tests
{
    // The viewport jobs, from the start as the host joins the plug-in: typed commands, mouse drags in
    // the Perspective view (the origin at pixel 400, 300) and the sidebar body's actions.
    public class ViewportTests
    {
        const string Sketching = "Crayon\npage header {\"type\":\"tab\",\"value\":\"sketch\"}\nwait 300\n";

        static string Act(string type, string value = "") => "page body {\"type\":\"" + type + "\",\"value\":\"" + value + "\"}\nwait 300\n";

        // A press at the first point, a move to each of the others and a release at the last.
        static string Drag(params int[] xy) =>
            string.Concat(Enumerable.Range(0, xy.Length / 2).Select(i => (i == 0 ? "down " : "move ") + xy[2 * i] + " " + xy[2 * i + 1] + "\n"))
            + "up " + xy[xy.Length - 2] + " " + xy[xy.Length - 1] + "\n";

        static string[] Curves(string printed) => printed.Split('\n').Where(line => line.Contains(" Curve layer ")).ToArray();

        static string Id(string line) => line.Split(' ')[0];

        [Fact]
        public void LoadingIntroducesTheSidebarAndChecksRhinoMcpOnTheFirstIdle()
        {
            string output = Start.Run("panel\nwait 100\npanel\n");
            Assert.StartsWith("\nCrayon on.\n", output);
            Assert.Contains("SketchPanel", output.Substring(output.IndexOf("Crayon on.")));
            Assert.Contains("Crayon: Install RhinoMCP from Rhino's Package Manager", output);
        }

        [Fact]
        public void CrayonOpensThePanelAndSketchingUntilShutdown()
        {
            string output = Start.Run("Crayon\npanel\nwait 100\n");
            Assert.StartsWith("Command: Crayon\nCrayon on.\n", output);
            Assert.Contains("SketchPanel\n  TableLayout\n    SidebarView\n", output);
            Assert.True(output.IndexOf("SketchPanel") < output.IndexOf("Install RhinoMCP"));
            Assert.EndsWith("Crayon off.\n", output);
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void StrokesLandOnThePlaneTheCursorsPlaneAndABox()
        {
            string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            try
            {
                string[] strokes = Curves(Start.Run(Sketching + Drag(200, 300, 250, 300, 300, 300, 350, 300) + "png " + png + "\n"
                    + Act("method", "2") + Drag(300, 30, 350, 30, 400, 30)
                    + Act("method", "0") + "box -5 -5 0 5 5 10\n" + Drag(250, 250, 300, 250, 350, 250, 400, 250, 450, 250, 550, 250) + "objects\n"));
                Assert.Equal(3, strokes.Length);
                // Hidden curves: only the conduit paints them.
                Assert.All(strokes, stroke => Assert.Contains("Sketch::Group 1 hidden SketchingTool.Stroke=1", stroke));
                Assert.Matches(@"Points=[0-9A-F]{16}$", strokes[0]);
                using (var view = new Bitmap(png))
                    Assert.Contains(Enumerable.Range(296, 9).Select(y => view.GetPixel(275, y)), c => c.B - c.G > 30);
                // At the cursor's depth (the origin's scale), not far off on the construction plane.
                Assert.Matches(@"Brush=[^ ]*;12\.87", strokes[1]);
                // Only the three points over the box: a surface stroke has nothing to land on beside it.
                Assert.Matches(@"Points=[0-9A-F]{12}$", strokes[2]);
            }
            finally { File.Delete(png); }
        }

        [Fact]
        public void SnappingTurnsRoughShapesIntoRectanglesAndEllipses()
        {
            string[] strokes = Curves(Start.Run(Sketching + Act("snap")
                + Drag(200, 200, 300, 202, 400, 199, 401, 270, 399, 350, 300, 352, 200, 349, 199, 280, 201, 205)
                + Drag(500, 150, 550, 120, 600, 150, 620, 200, 600, 250, 550, 280, 500, 250, 480, 200, 498, 152) + "objects\n"));
            // Nine points drawn, 65 kept: the printed paint is cut short past 15.
            Assert.Equal(2, strokes.Length);
            Assert.All(strokes, stroke => Assert.Matches(@"Points=[0-9A-F]{59}…$", stroke));
        }

        [Fact]
        public void ErasingTakesAWholeStrokeOrPartOfOne()
        {
            string output = Start.Run(Sketching + Drag(200, 300, 250, 300, 300, 300, 350, 300, 400, 300)
                + Drag(200, 400, 250, 400, 300, 400, 350, 400, 400, 400) + "objects\n"
                + Act("tool", "1") + Act("tool", "9") + Drag(300, 300, 300, 300) + Act("erase", "1") + Drag(300, 400, 300, 400) + "state body\nobjects\n");
            string[] drawn = Curves(output.Substring(0, output.IndexOf("{\"active\"")));
            string[] left = Curves(output.Substring(output.IndexOf("{\"active\"")));
            Assert.Contains("\"tool\":1,\"method\":1,\"erase\":1", output);
            Assert.Equal(2, drawn.Length);
            // The first is gone; the second is cut in two, each piece a stroke of its own.
            Assert.Equal(2, left.Length);
            Assert.DoesNotContain(left, line => drawn.Any(stroke => Id(stroke) == Id(line)));
        }

        [Fact]
        public void SelectingLeavesTheClickToRhino()
        {
            string output = Start.Run(Sketching + Drag(200, 300, 250, 300, 300, 300, 350, 300) + Drag(300, 300, 300, 300) + "objects\n"
                + Act("tool", "2") + Drag(300, 300, 300, 300) + "objects\n" + Drag(300, 500, 300, 500) + "objects\n");
            string[] seen = Curves(output);
            // Drawing takes the click (a single point is no stroke); the select tool shows the
            // stroke to Rhino, whose click picks it, and a click on nothing lets it go.
            Assert.Equal(3, seen.Length);
            Assert.Contains(" hidden ", seen[0]);
            Assert.Contains("Sketch::Group 1 selected ", seen[1]);
            Assert.Contains("Sketch::Group 1 SketchingTool", seen[2]);
        }

        [Fact]
        public void NamedViewsAndAxisViews()
        {
            string output = Start.Run(Sketching + Act("capture") + Act("look", "3") + "state body\n"
                + Act("capture") + Act("view", "View 1") + "state body\n");
            string[] states = output.Split('\n').Where(line => line.StartsWith("{")).ToArray();
            // The top view through the cursor shows no named view and draws on the cursor's plane.
            Assert.Contains("\"method\":2", states[0]);
            Assert.EndsWith("\"views\":[\"View 1\"],\"view\":\"\"}", states[0]);
            Assert.EndsWith("\"views\":[\"View 1\",\"View 2\"],\"view\":\"View 1\"}", states[1]);
        }

        [Fact]
        public void TurningCrayonOffLeavesTheViewToRhino()
        {
            string output = Start.Run(Sketching + "page header {\"type\":\"power\"}\nwait 300\n"
                + Drag(200, 300, 250, 300, 300, 300, 350, 300) + "objects\nstate header\n");
            Assert.Contains("Crayon off.\n{\"active\":false", output);
            Assert.Empty(Curves(output));
        }
    }
}
