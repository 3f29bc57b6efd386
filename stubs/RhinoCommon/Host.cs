// Not part of Rhino's API: the stand-in host's own controls, for the start program and the tests to drive the stand-in Rhino as a user would.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Threading;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.UI;

namespace Rhino
{
    public static class Host
    {
        static bool pressed, taken;

        /// <summary>
        /// Starts Rhino with one document and its standard views (Top, Front, Right and Perspective, the active one), each
        /// 800 × 600 pixels. Plug-in settings are kept under settingsFolder; webView false starts Eto as on a machine without one.
        /// </summary>
        public static void Start(string settingsFolder, bool webView = true)
        {
            RhinoApp.UiThread = Thread.CurrentThread;
            PlugIn.SettingsFolder = settingsFolder;
            Eto.Headless.Headless.Start(webView);
            HostUtils.RegisterNamedCallback("Rhino.AutoCPlane.EnableAutoAlignCPlane", (sender, e) =>
            {
                if (e.TryGetBool("enable", out bool on)) ModelAidSettings.AutoAlignCPlane = on;
            });
            RhinoDoc doc = RhinoDoc.Create();
            foreach (var (projection, name) in new[] { (DefinedViewportProjection.Top, "Top"), (DefinedViewportProjection.Front, "Front"),
                (DefinedViewportProjection.Right, "Right"), (DefinedViewportProjection.Perspective, "Perspective") })
                doc.Views.Views.Add(new RhinoView(doc, projection, name, 800, 600));
            doc.Views.ActiveView = doc.Views.Find("Perspective", true);
            Panels.Start();
        }

        /// <summary>Loads the plug-in in the assembly as Rhino loads one that loads at start-up; null when it refuses to load.</summary>
        public static PlugIn Load(Assembly plugin) => PlugIn.Load(plugin);

        /// <summary>Makes a plug-in known to Rhino without loading it, enabled or disabled, for PlugIn.LoadPlugIn to load when asked.</summary>
        public static void Install(Assembly plugin, bool enabled)
        {
            Type type = Array.Find(plugin.GetTypes(), t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            PlugIn.Installed[PlugIn.IdOf(plugin, type)] = (plugin, enabled);
        }

        /// <summary>Runs what is typed on the command line; false when a command is unknown or fails.</summary>
        public static bool Run(string command) => RhinoApp.RunScript(command, true);

        /// <summary>
        /// The left button in the active view at (x, y), in its client pixels: down, move, up, double (the second click of a
        /// double click: its double-click event and its release) or leave. Moves while the button is down carry it. A click
        /// no callback took selects, as Rhino's does, outside a command.
        /// </summary>
        public static void Mouse(string kind, double x, double y)
        {
            RhinoView view = RhinoDoc.ActiveDoc?.Views.ActiveView;
            if (view == null) return;
            var at = new Point((int)Math.Round(x), (int)Math.Round(y));
            MouseCallbackEventArgs Args(MouseButton button) => new MouseCallbackEventArgs(view, at, button);
            switch (kind)
            {
                case "down":
                    pressed = true;
                    Eto.Headless.Headless.Buttons = Eto.Forms.MouseButtons.Primary;
                    taken = MouseCallback.Send("OnMouseDown", (c, e) => c.OnMouseDown(e), Args(MouseButton.Left));
                    break;
                case "move":
                    MouseCallback.Send("OnMouseMove", (c, e) => c.OnMouseMove(e), Args(pressed ? MouseButton.Left : MouseButton.None));
                    break;
                case "up":
                    pressed = false;
                    Eto.Headless.Headless.Buttons = Eto.Forms.MouseButtons.None;
                    if (!MouseCallback.Send("OnMouseUp", (c, e) => c.OnMouseUp(e), Args(MouseButton.Left)) && !taken && !Command.InCommand())
                        Select(view, at);
                    break;
                case "double":
                    MouseCallback.Send("OnMouseDoubleClick", (c, e) => c.OnMouseDoubleClick(e), Args(MouseButton.Left));
                    MouseCallback.Send("OnMouseUp", (c, e) => c.OnMouseUp(e), Args(MouseButton.Left));
                    break;
                case "leave":
                    pressed = false;
                    Eto.Headless.Headless.Buttons = Eto.Forms.MouseButtons.None;
                    MouseCallback.Send("OnMouseLeave", (c, e) => c.OnMouseLeave(e), Args(MouseButton.None));
                    break;
                default: throw new ArgumentException("Mouse events are down, move, up, double and leave, not " + kind + ".", nameof(kind));
            }
        }

        /// <summary>A click selects the object under it alone; one on nothing clears the selection.</summary>
        static void Select(RhinoView view, Point at)
        {
            RhinoObject picked = DisplayPipeline.Pick(view, at);
            view.Document.Objects.UnselectAll();
            if (picked != null) view.Document.Objects.Select(picked.Id);
            view.Redraw();
        }

        /// <summary>One pass of Rhino's idle loop: calls posted to the UI thread (Eto's and Rhino's) run, views asked to redraw are drawn, Idle fires.</summary>
        public static void Idle()
        {
            Eto.Headless.Headless.Pump(0);
            RhinoApp.RunPosted();
            foreach (RhinoDoc doc in RhinoDoc.OpenDocuments())
                foreach (RhinoView view in doc.Views) view.Paint(false);
            RhinoApp.RaiseIdle();
        }

        /// <summary>Draws the active view and saves its picture as a PNG.</summary>
        public static void SaveView(string pngPath)
        {
            RhinoView view = RhinoDoc.ActiveDoc?.Views.ActiveView;
            if (view == null) return;
            view.Paint(true);
            view.Picture.Save(pngPath, ImageFormat.Png);
        }

        /// <summary>Closes the document (its panels hear it, then CloseDocument fires), then each plug-in shuts down and saves its settings.</summary>
        public static void Shutdown()
        {
            Panels.CloseAll();
            foreach (RhinoDoc doc in RhinoDoc.OpenDocuments()) doc.Close();
            foreach (PlugIn plugin in PlugIn.Loaded.ToArray()) plugin.Shutdown();
            PlugIn.Loaded.Clear();
            Command.Registered.Clear();
        }
    }
}
