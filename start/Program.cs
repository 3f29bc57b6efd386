using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Eto.Headless;
using Rhino;
using Rhino.Geometry;

namespace RhinoSketchingTool.Start
{
    // The start: a short example program that does Rhino's part. It starts the stand-in Rhino with
    // one document and its views, loads the plug-in as Rhino loads one that loads at start-up, then
    // reads typed lines until the input ends and prints what the command line prints.
    //
    //   start.exe [--no-webview] [--settings FOLDER] [--rhinomcp missing|disabled|enabled]
    //
    //   Crayon                      any other line: a command, as on Rhino's command line
    //   down|move|up|double X Y     the left button in the active view, in its pixels
    //   leave                       the mouse leaves the view
    //   box X0 Y0 Z0 X1 Y1 Z1       adds a box to the document, as Rhino's Box command does
    //   click TEXT                  a button, menu item or tab in the open panel or window
    //   type TEXT                   typing into the focused text field
    //   key Return|Escape           a key in the open panel or window
    //   file PATH                   the file the next file dialog answers
    //   rhinomcp enabled|disabled   RhinoMCP installed from now on, as Options > Plug-ins leaves it
    //   page header|body|agent JSON an action that page hands back through its take()
    //   state header|body|agent     the last state that page was sent
    //   wait MS                     pumps the idle loop, timers and posted calls
    //   objects                     the document's objects with their Crayon user strings
    //   panel                       what the open panels and windows show
    //   png PATH                    the active view as a PNG
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Crayon", "rhino");
            int at = Array.IndexOf(args, "--settings");
            if (at >= 0 && at + 1 < args.Length) settings = args[at + 1];
            Host.Start(settings, !args.Contains("--no-webview"));
            // RhinoMCP is installed only where the option says so, enabled or disabled.
            at = Array.IndexOf(args, "--rhinomcp");
            string mcp = at >= 0 && at + 1 < args.Length ? args[at + 1] : "missing";
            if (mcp != "missing") Host.Install(typeof(RhMcp.RhinoMcpHost).Assembly, mcp == "enabled");
            if (Host.Load(typeof(SketchPlugin).Assembly) == null) return 1;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                try { Do(line); }
                catch (Exception e) { Console.WriteLine("start: " + e.Message); }
            }
            Host.Shutdown();
            return 0;
        }

        private static void Do(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            string verb = words[0], rest = words.Length > 1 ? words[1] : "";
            double[] numbers = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : double.NaN).ToArray();
            switch (verb)
            {
                case "down": case "move": case "up": case "double":
                    Host.Mouse(verb, numbers[0], numbers[1]);
                    break;
                case "leave": Host.Mouse(verb, 0, 0); break;
                case "box":
                    RhinoDoc.ActiveDoc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(
                        new Point3d(numbers[0], numbers[1], numbers[2]), new Point3d(numbers[3], numbers[4], numbers[5]))), null);
                    RhinoDoc.ActiveDoc.Views.Redraw();
                    break;
                case "click": if (!Headless.Click(rest)) Console.WriteLine("start: nothing shows \"" + rest + "\""); break;
                case "type": Headless.Type(rest); break;
                case "key": Headless.Key(rest); break;
                case "file": Headless.NextFile = rest; break;
                case "rhinomcp": Host.Install(typeof(RhMcp.RhinoMcpHost).Assembly, rest == "enabled"); break;
                case "page":
                    string[] page = rest.Split(new[] { ' ' }, 2);
                    Headless.Queue(page[0], page[1]);
                    break;
                case "state": Console.WriteLine(Headless.State(rest) ?? "(no state)"); break;
                case "wait":
                    // Pass by pass, 50 ms of timers each, so they fire as often however long the idle passes take.
                    double left = numbers.Length > 0 ? numbers[0] : 500;
                    do { Host.Idle(); Headless.Pump(50); } while ((left -= 50) > 0);
                    break;
                case "objects": Objects(); break;
                case "panel": Console.WriteLine(Headless.Dump()); break;
                case "png": Host.SaveView(rest); break;
                default: Host.Run(line); break;
            }
        }

        private static void Objects()
        {
            var doc = RhinoDoc.ActiveDoc;
            foreach (var obj in doc.Objects)
            {
                var strings = obj.Attributes.GetUserStrings();
                string crayon = string.Join(" ", strings.AllKeys
                    .Where(key => key.StartsWith("SketchingTool.", StringComparison.Ordinal) || key.StartsWith("Crayon.", StringComparison.Ordinal))
                    .Select(key => key + "=" + Shorten(strings[key])));
                Console.WriteLine(obj.Id + " " + obj.ObjectType + " layer " + doc.Layers[obj.Attributes.LayerIndex].FullPath
                    + (obj.IsHidden ? " hidden" : "") + (obj.IsSelected(false) > 0 ? " selected" : "") + (crayon.Length > 0 ? " " + crayon : ""));
            }
        }

        private static string Shorten(string text) => text.Length > 60 ? text.Substring(0, 59) + "…" : text;
    }
}
