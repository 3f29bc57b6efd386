/*
 * Drives the whole program through Start.Run and checks the panel. With the default web view, page
 * header and page body commands post JSON actions, state prints what a page was sent, panel prints
 * the control tree and objects lists the model's objects. With --no-webview the tests click native
 * controls by their text instead. The Page helper appends a wait after every action. The bare page
 * body lines in a script go out back to back, and only the last one in a run, sent through Page,
 * is followed by a wait.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Crayon.Tests
{
    // The panel's jobs, from the start as the host creates the panel: the header and body pages'
    // actions through the stand-in web view, and without one the tab strip, its fallback page and
    // the plain chat.
    public class PanelTests
    {
        /// <summary>
        /// Four pointer events make one stroke: down, two moves, up.
        /// </summary>
        const string Stroke = "down 300 300\nmove 350 320\nmove 400 340\nup 420 350\n";

        static string Page(string page, string json) => "page " + page + " " + json.Replace('\'', '"') + "\nwait 400\n";

        /// <summary>
        /// Switches the tab through the header page, which swaps what the body page shows.
        /// </summary>
        static string Tab(string tab) => Page("header", "{'type':'tab','value':'" + tab + "'}");

        // The states the pages were sent, in the order the input printed them.
        static string[] States(string output) => output.Split('\n').Where(line => line.StartsWith("{")).ToArray();

        [Fact]
        public void HeaderSwitchesTabs()
        {
            // The regex fixes the order: the agent page first, the body page after choosing
            // sketch, the body states for sketch and layers, then agent again. chatHistory then
            // turns historyOpen from false to true.
            string output = Start.Run("Crayon\nwait 300\npanel\n" + Tab("sketch") + "panel\nstate body\n"
                + Tab("layers") + "state body\n" + Tab("agent") + "panel\nstate header\n"
                + Page("header", "{'type':'chatHistory'}") + "state header\n");
            Assert.Matches(new Regex("page=agent.*page=body.*\"tab\":\"sketch\".*\"tab\":\"layers\".*\"sketchGroups\".*page=agent"
                + ".*\"tab\":\"agent\".*\"historyOpen\":false.*\"historyOpen\":true", RegexOptions.Singleline), output);
        }

        [Fact]
        public void HeaderTurnsCrayonOffAndOnAndSetsTheTheme()
        {
            // Each power action toggles Crayon and prints a message; each theme action sets dark
            // or light.
            string output = Start.Run("Crayon\nwait 300\n" + Page("header", "{'type':'power'}") + Page("header", "{'type':'theme','value':'dark'}")
                + "state header\n" + Page("header", "{'type':'power'}") + Page("header", "{'type':'theme','value':'light'}") + "state header\n");
            Assert.Matches(new Regex("Crayon on\\..*Crayon off\\..*Crayon on\\.", RegexOptions.Singleline), output);
            string[] states = States(output);
            // Header states begin with active, tab and dark: off and dark after the first pair, on
            // and light after the second.
            Assert.StartsWith("{\"active\":false,\"tab\":\"agent\",\"dark\":true", states[0]);
            Assert.StartsWith("{\"active\":true,\"tab\":\"agent\",\"dark\":false", states[1]);
        }

        [Fact]
        public void BodySetsEverySketchSetting()
        {
            // Every sketch setting is changed in one run; only the cursor action, sent through
            // Page, waits before the state print.
            string output = Start.Run("Crayon\nwait 300\n" + Tab("sketch") + "state body\n"
                + "page body {\"type\":\"tool\",\"value\":\"1\"}\npage body {\"type\":\"method\",\"value\":\"0\"}\npage body {\"type\":\"erase\",\"value\":\"1\"}\n"
                + "page body {\"type\":\"color\",\"value\":\"#12AB34\"}\npage body {\"type\":\"brush\",\"value\":\"size\",\"number\":9}\n"
                + "page body {\"type\":\"brush\",\"value\":\"opacity\",\"number\":50}\npage body {\"type\":\"brush\",\"value\":\"hardness\",\"number\":30}\n"
                + "page body {\"type\":\"brush\",\"value\":\"pressure\",\"number\":40}\npage body {\"type\":\"sizePressure\"}\n"
                + "page body {\"type\":\"opacityPressure\"}\npage body {\"type\":\"hardnessPressure\"}\npage body {\"type\":\"snap\"}\n"
                + Page("body", "{'type':'cursor','xyz':[1,2.5,-3]}") + "state body\n"
                + Page("body", "{'type':'preset','value':'soft'}") + "state body\n");
            string[] states = States(output);
            // Defaults, printed before any change.
            Assert.Contains("\"tool\":0,\"method\":1,\"erase\":0,\"color\":\"#9731B0\",\"size\":6,\"opacity\":80,\"hardness\":60,\"pressure\":70,"
                + "\"sizePressure\":true,\"opacityPressure\":true,\"hardnessPressure\":false,\"preset\":\"crayon\",\"snap\":false,\"cursor\":[0,0,0]", states[0]);
            // Every value set as sent, and each pressure toggle and snap flipped from its default.
            Assert.Contains("\"tool\":1,\"method\":0,\"erase\":1,\"color\":\"#12AB34\",\"size\":9,\"opacity\":50,\"hardness\":30,\"pressure\":40,"
                + "\"sizePressure\":false,\"opacityPressure\":false,\"hardnessPressure\":true,\"preset\":\"crayon\",\"snap\":true,\"cursor\":[1,2.5,-3]", states[1]);
            // A preset sets the brush and switches to drawing; only crayon's sets the colour.
            Assert.Contains("\"tool\":0,\"method\":0,\"erase\":1,\"color\":\"#12AB34\",\"size\":24,\"opacity\":45,\"hardness\":15,\"pressure\":80,"
                + "\"sizePressure\":true,\"opacityPressure\":true,\"hardnessPressure\":false,\"preset\":\"soft\"", states[2]);
        }

        [Fact]
        public void BodyIgnoresActionsItCannotRead()
        {
            // Every action carries something unreadable: tool 9, a method name instead of a
            // number, a colour name, two coordinates, a brush without a number, an unknown preset
            // and an unknown action.
            string output = Start.Run("Crayon\nwait 300\n" + Tab("sketch") + "state body\n"
                + "page body {\"type\":\"tool\",\"value\":\"9\"}\npage body {\"type\":\"method\",\"value\":\"plane\"}\n"
                + "page body {\"type\":\"color\",\"value\":\"red\"}\npage body {\"type\":\"cursor\",\"xyz\":[1,2]}\n"
                + "page body {\"type\":\"brush\",\"value\":\"size\"}\npage body {\"type\":\"preset\",\"value\":\"chalk\"}\n"
                + Page("body", "{'type':'look','value':'4'}") + "state body\n");
            string[] states = States(output);
            // The state after all of them equals the state before.
            Assert.Equal(states[0], states[1]);
        }

        [Fact]
        public void LayersTabActsOnGroups()
        {
            // One stroke, then a new sketch group and a new comment group, so the first state has
            // two sketch groups and one comment group.
            string output = Start.Run("Crayon\nwait 300\n" + Stroke + Tab("layers")
                + "page body {\"type\":\"groupNew\",\"value\":\"sketch\"}\n" + Page("body", "{'type':'groupNew','value':'comment'}") + "state body\n"
                + "page body {\"type\":\"groupRename\",\"value\":\"sketch:1\",\"name\":\"Walls\"}\npage body {\"type\":\"groupActive\",\"value\":\"sketch:1\"}\n"
                + "page body {\"type\":\"groupContext\",\"value\":\"sketch:2\"}\npage body {\"type\":\"groupVisible\",\"value\":\"sketch:1\"}\n"
                + "page body {\"type\":\"activeOnly\"}\npage body {\"type\":\"newGroup\"}\npage body {\"type\":\"hideUsed\"}\n"
                + Page("body", "{'type':'groupDelete','value':'comment:1'}") + "state body\nobjects\n");
            string[] states = States(output);
            // The newly made group 2 is the active sketch group, and activeOnly, newGroup and
            // hideUsed all start true.
            Assert.Contains("\"sketchGroups\":[{\"id\":1,\"name\":\"Group 1\",\"visible\":true,\"context\":true,\"active\":false},"
                + "{\"id\":2,\"name\":\"Group 2\",\"visible\":true,\"context\":true,\"active\":true}],"
                + "\"commentGroups\":[{\"id\":1,\"name\":\"Group 1\",\"visible\":true,\"context\":true,\"active\":true}],"
                + "\"activeOnly\":true,\"newGroup\":true,\"hideUsed\":true", states[0]);
            Assert.Contains("\"visible\":false,\"overlay\":false", states[1]);
            // Group 1 is renamed Walls, made active and hidden, and group 2 is dropped from
            // context. The three options are turned off and the only comment group is deleted.
            Assert.Contains("\"sketchGroups\":[{\"id\":1,\"name\":\"Walls\",\"visible\":false,\"context\":true,\"active\":true},"
                + "{\"id\":2,\"name\":\"Group 2\",\"visible\":true,\"context\":false,\"active\":false}],"
                + "\"commentGroups\":[],\"activeOnly\":false,\"newGroup\":false,\"hideUsed\":false", states[1]);
            // The stroke's curve sits on a layer under Sketch named after its renamed group.
            Assert.Contains("Curve layer Sketch::Walls", output);
        }

        [Fact]
        public void LayersTabActsOnOneSketch()
        {
            // The callback acts on the first state line: it reads the first sketch's id and
            // returns actions that rename, select, hide and delete that sketch. Other lines return
            // null.
            string output = Start.Run("Crayon\nwait 300\n" + Stroke + Tab("layers") + "state body\n", "", line =>
            {
                if (!line.StartsWith("{")) return null;
                string sketch = "'value':'" + Regex.Match(line, "\"sketches\":\\[\\{\"id\":\"([^\"]+)\"").Groups[1].Value + "'";
                // The name is sent with spaces around it, and the state shows it trimmed to Door.
                return Page("body", "{'type':'rename'," + sketch + ",'name':' Door '}") + Page("body", "{'type':'select'," + sketch + "}")
                    + "state body\nobjects\n" + Page("body", "{'type':'visible'," + sketch + "}") + "state body\nobjects\n"
                    + Page("body", "{'type':'delete'," + sketch + "}") + "state body\nobjects\n";
            });
            string[] states = States(output);
            // Selecting switches to the select tool, which shows the strokes so they can be picked.
            Assert.Matches("\"tool\":2,.*\"name\":\"Door\",\"group\":1,\"ownVisible\":true", states[1]);
            // The selected curve stays on its group's layer.
            Assert.Matches("Curve layer Sketch::Group 1 selected SketchingTool.Stroke=1 ", output);
            Assert.Contains("\"name\":\"Door\",\"group\":1,\"ownVisible\":false", states[2]);
            // Hidden on its own, the curve is hidden and carries Crayon.Hidden=1.
            Assert.Matches("Curve layer Sketch::Group 1 hidden SketchingTool.Stroke=1 .*Crayon.Hidden=1", output);
            // After delete, the body lists no sketches.
            Assert.Contains("\"sketches\":[]", states[3]);
            // Of the three objects dumps, only the two before delete show the curve.
            Assert.Equal(2, Regex.Matches(output, " Curve ").Count);
        }

        [Fact]
        public void HeaderReportsItsHeight()
        {
            // The first height is printed before any report; the next two follow the reports of
            // 100 and 150.
            string output = Start.Run("Crayon\nwait 300\npanel\n" + Page("header", "{'type':'height','value':'100','dpr':1.5}") + "panel\n"
                + Page("header", "{'type':'height','value':'150','dpr':1.5}") + "panel\n");
            // In device pixels at the page's ratio, kept to 60..200 panel units.
            Assert.Equal(new[] { "92", "150", "150" }, Regex.Matches(output, "page=header height=(\\d+)").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void WithoutAWebViewTheTabStripShowsTheFallbackAndTheChat()
        {
            // The tab strip marks the current tab with *. Dumps 1 to 4 show agent at start, sketch
            // after turning off, layers after a stroke, then agent again.
            string output = Start.Run("Crayon\nwait 300\npanel\nclick Sketch\nclick Turn Crayon off\npanel\nclick Turn Crayon on\n"
                + Stroke + "click Layers\npanel\nclick Agent\npanel\n", "--no-webview");
            string[] panels = output.Split(new[] { "SketchPanel" }, System.StringSplitOptions.None);
            Assert.Contains("SegmentedButton [*Agent] [Sketch] [Layers]", panels[1]);
            Assert.Contains("ChatView", panels[1]);
            Assert.Contains("SegmentedButton [Agent] [*Sketch] [Layers]", panels[2]);
            // Turned off, the fallback's first button offers to turn Crayon on, followed by the
            // draw-method buttons in this order.
            Assert.Matches("Button \"Turn Crayon on\"\\s+Button \"Object\"\\s+Button \"Plane\"\\s+Button \"Cursor\"\\s+Button \"Over view\"", panels[2]);
            // The off message comes out before the second dump.
            Assert.Matches("Crayon off\\.\\s+SketchPanel", output);
            // The layers fallback counts the one stroke drawn after turning Crayon back on.
            Assert.Contains("Label \"1 sketches · 0 comments\"", panels[3]);
            Assert.Contains("ChatView", panels[4]);
        }

        [Fact]
        public void WithoutAWebViewTheFallbackChoosesTheDrawMethod()
        {
            // The same pointer path is drawn with each draw method, and the objects are listed
            // after each; every curve prints its points.
            string output = Start.Run("Crayon\nwait 300\nclick Sketch\nclick Object\n" + Stroke + "objects\nclick Plane\n" + Stroke
                + "objects\nclick Cursor\n" + Stroke + "objects\n", "--no-webview");
            string[] strokes = Regex.Matches(output, "SketchingTool.Points=(\\S+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            // Nothing is under the pointer to draw on; then the construction plane; then the
            // cursor's plane, facing the camera.
            Assert.Equal(3, strokes.Length);
            // Only the first and last sets of points are compared; the same path lands elsewhere
            // on the cursor's plane.
            Assert.NotEqual(strokes[0], strokes[2]);
        }
    }
}
