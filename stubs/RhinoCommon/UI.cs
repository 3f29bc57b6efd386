// Stand-in for Rhino's user interface (Rhino.UI): mouse callbacks fed from the host's input, panels in dock bars, the main window and SVG icons.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Rhino.Display;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4 }

    public class MouseCallbackEventArgs : CancelEventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, Point point, MouseButton button) { View = view; ViewportPoint = point; MouseButton = button; }
        public RhinoView View { get; }
        public Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
        public bool ShiftKeyDown => false;
        public bool CtrlKeyDown => false;
    }

    /// <summary>Sees the mouse in every view before Rhino acts on it; Cancel keeps Rhino from acting.</summary>
    public abstract class MouseCallback
    {
        static readonly List<MouseCallback> enabled = new List<MouseCallback>();

        public bool Enabled
        {
            get => enabled.Contains(this);
            set { if (value != Enabled) { if (value) enabled.Add(this); else enabled.Remove(this); } }
        }

        protected internal virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected internal virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        protected internal virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected internal virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }
        protected internal virtual void OnMouseEnter(MouseCallbackEventArgs e) { }
        protected internal virtual void OnMouseLeave(MouseCallbackEventArgs e) { }

        /// <summary>Hands one mouse event to each enabled callback in turn; they share the event, so a Cancel holds for the rest.</summary>
        internal static bool Send(string name, Action<MouseCallback, MouseCallbackEventArgs> call, MouseCallbackEventArgs e)
        {
            foreach (MouseCallback callback in enabled.ToArray())
                if (callback.Enabled) Report.Run(callback.GetType().Name + "." + name, () => call(callback, e));
            return e.Cancel;
        }
    }

    public enum PanelType { PerDoc = 0, System = 1 }

    public enum ShowPanelReason { Show = 0, Hide = 1, HideOnDeactivate = 2, ShowOnDeactivate = 3 }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public class ShowPanelEventArgs : EventArgs
    {
        internal ShowPanelEventArgs(Guid panelId, uint documentSerialNumber, bool show) { PanelId = panelId; DocumentSerialNumber = documentSerialNumber; Show = show; }
        public Guid PanelId { get; }
        public uint DocumentSerialNumber { get; }
        public bool Show { get; }
    }

    public static class PanelIds
    {
        public static Guid Layers => new Guid("3610bf83-047d-4f7f-93fd-163ea305b493");
        public static Guid ObjectProperties => new Guid("34ffb674-c504-49d9-9fcd-99cc811dcd65");
    }

    /// <summary>
    /// Panels live as tabs in dock bars, one tab of each bar showing. Opening a plug-in's panel the first time creates its
    /// registered class (handed to the Eto stand-in's open windows); showing, hiding and closing it call its IPanel members.
    /// </summary>
    public static class Panels
    {
        sealed class Entry
        {
            public Type Type;
            public string Caption;
            public Icon Icon;
            public object Instance;
        }

        static readonly Dictionary<Guid, Entry> registered = new Dictionary<Guid, Entry>();
        static readonly Dictionary<Guid, List<Guid>> bars = new Dictionary<Guid, List<Guid>>();
        static readonly Dictionary<Guid, Guid> showing = new Dictionary<Guid, Guid>();

        public static Size IconSizeInPixels => new Size(24, 24);

        public static event EventHandler<ShowPanelEventArgs> Show;

        public static void RegisterPanel(PlugIn plugIn, Type type, string caption, Icon icon, PanelType panelType) =>
            registered[type.GUID] = new Entry { Type = type, Caption = caption, Icon = icon };

        public static void ChangePanelIcon(Type panelType, Icon icon)
        {
            if (registered.TryGetValue(panelType.GUID, out Entry entry)) entry.Icon = icon;
        }

        /// <summary>The dock bar the open panel is in; none for a closed one.</summary>
        public static Guid PanelDockBar(Guid panelId) => bars.FirstOrDefault(b => b.Value.Contains(panelId)).Key;

        public static Guid[] GetOpenPanelIds() => bars.Values.SelectMany(tabs => tabs).ToArray();

        public static bool IsPanelVisible(Guid panelId, bool isSelectedTab)
        {
            Guid bar = PanelDockBar(panelId);
            return bar != Guid.Empty && (!isSelectedTab || showing[bar] == panelId);
        }

        /// <summary>Opens the panel where it is, or else beside Rhino's Layers panel, or else in a dock bar of its own.</summary>
        public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
        {
            Guid bar = PanelDockBar(panelId);
            if (bar == Guid.Empty) bar = PanelDockBar(PanelIds.Layers);
            if (bar == Guid.Empty) bar = NewBar();
            OpenPanel(bar, panelId, makeSelectedPanel);
        }

        /// <summary>Opens or moves the panel into the dock bar; the bar's id, or none where there is no such bar or panel.</summary>
        public static Guid OpenPanel(Guid dockBarId, Guid panelId, bool makeSelectedPanel)
        {
            if (!bars.ContainsKey(dockBarId) || !registered.TryGetValue(panelId, out Entry entry)) return Guid.Empty;
            Guid from = PanelDockBar(panelId);
            if (from != dockBarId)
            {
                if (from != Guid.Empty) Leave(from, panelId);
                bars[dockBarId].Add(panelId);
                if (entry.Type != null && entry.Instance == null)
                    Report.Run(entry.Type.Name + " constructor", () => entry.Instance = Create(entry.Type));
                if (entry.Instance is Eto.Forms.Control control) Eto.Headless.Headless.Roots.Add(control);
            }
            if (makeSelectedPanel || showing[dockBarId] == Guid.Empty) Select(dockBarId, panelId);
            return dockBarId;
        }

        public static void ClosePanel(Guid panelId) => Close(panelId, false);

        /// <summary>Rhino's own panels, Properties and Layers, open in one dock bar with Layers showing.</summary>
        internal static void Start()
        {
            registered.Clear();
            bars.Clear();
            showing.Clear();
            registered[PanelIds.ObjectProperties] = new Entry { Caption = "Properties" };
            registered[PanelIds.Layers] = new Entry { Caption = "Layers" };
            Guid bar = NewBar();
            OpenPanel(bar, PanelIds.ObjectProperties, false);
            OpenPanel(bar, PanelIds.Layers, true);
        }

        /// <summary>The document is closing: each open plug-in panel hears so.</summary>
        internal static void CloseAll()
        {
            foreach (Guid id in GetOpenPanelIds()) Close(id, true);
        }

        static object Create(Type type)
        {
            uint serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            return type.GetConstructor(new[] { typeof(uint) }) != null ? Activator.CreateInstance(type, serial) : Activator.CreateInstance(type);
        }

        static Guid NewBar()
        {
            Guid bar = Guid.NewGuid();
            bars[bar] = new List<Guid>();
            showing[bar] = Guid.Empty;
            return bar;
        }

        static void Close(Guid panelId, bool onCloseDocument)
        {
            Guid bar = PanelDockBar(panelId);
            if (bar == Guid.Empty) return;
            Leave(bar, panelId);
            Entry entry = registered[panelId];
            if (entry.Instance is IPanel panel) Report.Run(entry.Type.Name + ".PanelClosing", () => panel.PanelClosing(Serial, onCloseDocument));
            if (entry.Instance is Eto.Forms.Control control) Eto.Headless.Headless.Roots.Remove(control);
        }

        /// <summary>Takes the tab out of its bar; where it was showing, the next tab shows.</summary>
        static void Leave(Guid bar, Guid panelId)
        {
            List<Guid> tabs = bars[bar];
            int at = tabs.IndexOf(panelId);
            if (showing[bar] == panelId) Hide(bar);
            tabs.Remove(panelId);
            if (showing[bar] == Guid.Empty && tabs.Count > 0) Select(bar, tabs[Math.Min(at, tabs.Count - 1)]);
        }

        static void Select(Guid bar, Guid panelId)
        {
            if (showing[bar] == panelId) return;
            Hide(bar);
            showing[bar] = panelId;
            Report.Raise(Show, null, new ShowPanelEventArgs(panelId, Serial, true), "Panels.Show");
            Entry entry = registered[panelId];
            if (entry.Instance is IPanel panel) Report.Run(entry.Type.Name + ".PanelShown", () => panel.PanelShown(Serial, ShowPanelReason.Show));
        }

        static void Hide(Guid bar)
        {
            Guid panelId = showing[bar];
            if (panelId == Guid.Empty) return;
            showing[bar] = Guid.Empty;
            Report.Raise(Show, null, new ShowPanelEventArgs(panelId, Serial, false), "Panels.Show");
            Entry entry = registered[panelId];
            if (entry.Instance is IPanel panel) Report.Run(entry.Type.Name + ".PanelHidden", () => panel.PanelHidden(Serial, ShowPanelReason.Hide));
        }

        static uint Serial => RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
    }

    public static class RhinoEtoApp
    {
        static Eto.Forms.Window main;

        /// <summary>Rhino's main window, which owns the plug-ins' dialogs.</summary>
        public static Eto.Forms.Window MainWindow => main ??= new Eto.Forms.Form { Title = "Rhinoceros" };
    }

    public static class DrawingUtilities
    {
        /// <summary>
        /// The SVG drawn into a bitmap of the given size, its view box stretched over it. This stand-in draws the
        /// filled rectangles and circles the SVG holds; anything else in it is left out.
        /// </summary>
        public static Bitmap BitmapFromSvg(string svg, int width, int height)
        {
            var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            XElement root = XDocument.Parse(svg).Root;
            double[] box = ((string)root.Attribute("viewBox") ?? ("0 0 " + (string)root.Attribute("width") + " " + (string)root.Attribute("height")))
                .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.ScaleTransform((float)(width / box[2]), (float)(height / box[3]));
                graphics.TranslateTransform((float)-box[0], (float)-box[1]);
                foreach (XElement shape in root.Descendants())
                {
                    string fill = (string)shape.Attribute("fill") ?? "#000";
                    if (fill == "none") continue;
                    using (var brush = new SolidBrush(ColorTranslator.FromHtml(fill)))
                    {
                        double At(string name) => Number((string)shape.Attribute(name) ?? "0");
                        if (shape.Name.LocalName == "rect") graphics.FillRectangle(brush, (float)At("x"), (float)At("y"), (float)At("width"), (float)At("height"));
                        else if (shape.Name.LocalName == "circle")
                            graphics.FillEllipse(brush, (float)(At("cx") - At("r")), (float)(At("cy") - At("r")), (float)(2 * At("r")), (float)(2 * At("r")));
                    }
                }
            }
            return bitmap;
        }

        static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }
}
