using System.Collections.Generic;
using System;
using System.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace RhinoSketchingTool
{
    /// <summary>
    /// Draws the document's sketch strokes, the stroke in hand and the axis
    /// cursor in the viewports.
    ///
    /// Strokes tied to a named view are drawn only in that view, in the
    /// foreground; the others are drawn after the document's objects. The
    /// stroke curves themselves are kept hidden, or shown while strokes are
    /// selectable, in which case the host's own drawing of them is suppressed
    /// unless they are selected, highlighted or have their grips on.
    /// </summary>
    internal sealed class SketchConduit : DisplayConduit
    {
        /// <summary>
        /// The length of each of the three axes, in screen pixels.
        /// </summary>
        private const double CursorPixels = 28;

        /// <summary>
        /// Red, green and blue: the X, Y and Z axis colors.
        /// </summary>
        private static readonly Color AxisX = Color.FromArgb(214, 60, 48);
        private static readonly Color AxisY = Color.FromArgb(52, 160, 88);
        private static readonly Color AxisZ = Color.FromArgb(46, 110, 224);

        private readonly SketchController controller;
        private int frameNumber;
        private StrokeDabs live;
        private int liveVersion = -1;
        private readonly Hairlines hairlines;
        private bool selectable;

        /// <summary>
        /// The ink each document draws, by its runtime serial number.
        /// </summary>
        private readonly Dictionary<uint, Sheet> sheets = new Dictionary<uint, Sheet>();
        /// <summary>
        /// Starts far in the past, so the very first drawing may ask for a redraw at once.
        /// </summary>
        private int redrawFrame = -100;

        public SketchConduit(SketchController controller)
        {
            this.controller = controller;
            // A second conduit, enabled only while strokes are selectable.
            hairlines = new Hairlines(this);
        }

        protected override void OnEnable(bool enable)
        {
            if (enable)
            {
                RhinoDoc.AddRhinoObject += OnObject;
                RhinoDoc.DeleteRhinoObject += OnObject;
                RhinoDoc.UndeleteRhinoObject += OnObject;
                RhinoDoc.PurgeRhinoObject += OnObject;
                RhinoDoc.ReplaceRhinoObject += OnReplaced;
                RhinoDoc.ModifyObjectAttributes += OnAttributes;
                RhinoDoc.LayerTableEvent += OnLayers;
                RhinoDoc.EndOpenDocument += OnOpened;
                RhinoDoc.CloseDocument += OnClosed;
                AnnotationGroups.Changed += Changed;
                // Turned off with the conduit; back on where strokes are still selectable.
                hairlines.Enabled = selectable;
            }
            else
            {
                RhinoDoc.AddRhinoObject -= OnObject;
                RhinoDoc.DeleteRhinoObject -= OnObject;
                RhinoDoc.UndeleteRhinoObject -= OnObject;
                RhinoDoc.PurgeRhinoObject -= OnObject;
                RhinoDoc.ReplaceRhinoObject -= OnReplaced;
                RhinoDoc.ModifyObjectAttributes -= OnAttributes;
                RhinoDoc.LayerTableEvent -= OnLayers;
                RhinoDoc.EndOpenDocument -= OnOpened;
                RhinoDoc.CloseDocument -= OnClosed;
                AnnotationGroups.Changed -= Changed;
                // Sheets are dropped; Read makes fresh, stale ones when drawing resumes.
                sheets.Clear();
                // With this off, the host draws the stroke curves as it normally would.
                hairlines.Enabled = false;
            }
        }

        private void OnObject(object sender, RhinoObjectEventArgs e) => Changed(e.TheObject);

        private void OnReplaced(object sender, RhinoReplaceObjectEventArgs e) => Changed(e.NewRhinoObject);

        private void OnAttributes(object sender, RhinoModifyObjectAttributesEventArgs e) => Changed(e.RhinoObject);

        private void OnLayers(object sender, Rhino.DocObjects.Tables.LayerTableEventArgs e) => Changed(e.Document);

        private void OnOpened(object sender, DocumentOpenEventArgs e)
        {
            // A new sheet starts stale; an existing one is marked stale by Changed.
            if (e.Document != null && !sheets.ContainsKey(e.Document.RuntimeSerialNumber))
                sheets[e.Document.RuntimeSerialNumber] = new Sheet();
            Changed(e.Document);
        }

        private void OnClosed(object sender, DocumentEventArgs e)
        {
            if (e.Document != null)
                sheets.Remove(e.Document.RuntimeSerialNumber);
            // The view bindings go with their document.
            SketchController.ForgetViewBindings(e.Document);
        }

        private void Changed(RhinoObject obj)
        {
            // Only curve objects make a sheet stale.
            if (obj != null && obj.ObjectType == ObjectType.Curve)
                Changed(obj.Document);
        }

        private void Changed(RhinoDoc doc)
        {
            Sheet sheet;
            // A document without a sheet is ignored; Read creates its sheet, already stale, when
            // it is first drawn.
            if (doc != null && sheets.TryGetValue(doc.RuntimeSerialNumber, out sheet))
                sheet.Stale = true;
        }

        /// <summary>
        /// The document's sheet, read again from its stroke objects where it is
        /// stale. Dabs are reused where a stroke's color has not changed.
        /// </summary>
        private Sheet Read(RhinoDoc doc)
        {
            Sheet sheet;
            if (!sheets.TryGetValue(doc.RuntimeSerialNumber, out sheet))
                sheets[doc.RuntimeSerialNumber] = sheet = new Sheet();
            if (!sheet.Stale)
                return sheet;
            sheet.Stale = false;
            var previous = sheet.Dabs;
            // A new dictionary, so strokes gone from the document drop out. Dabs from the previous
            // one are reused where the ARGB color still matches.
            sheet.Dabs = new Dictionary<uint, StrokeDabs>();
            sheet.Strokes.Clear();
            sheet.Misplaced.Clear();
            foreach (var obj in SketchController.StrokeObjects(doc))
            {
                var color = obj.Attributes.DrawColor(doc);
                var key = obj.RuntimeSerialNumber;
                StrokeDabs stroke;
                if (!previous.TryGetValue(key, out stroke) || stroke.Color.ToArgb() != color.ToArgb())
                    stroke = Build(obj, color);
                // Objects Build rejects are neither drawn nor checked for hiding.
                if (stroke == null)
                    continue;
                sheet.Dabs[key] = stroke;
                var visible = AnnotationGroups.Visible(doc, obj.Attributes);
                // A stroke drawn within a named view is shown only in that view.
                var view = obj.Attributes.GetUserString("Crayon.NamedView");
                var placed = new Painted
                {
                    Dabs = stroke,
                    Layer = obj.Attributes.LayerIndex,
                    ViewKey = view,
                    Visible = visible
                };
                sheet.Strokes.Add(placed);
                // The curve is to be shown only while strokes are selectable and
                // it is visible outside any named view; otherwise it is hidden.
                var shown = selectable && visible && string.IsNullOrEmpty(view);
                // IsHidden equal to shown means the curve is in the wrong state: hidden where it
                // should be shown, or shown where it should be hidden. Refused curves are not
                // tried again.
                if (obj.IsHidden == shown && !sheet.Refused.Contains(obj.Id))
                    sheet.Misplaced.Add(obj.Id);
            }
            return sheet;
        }

        private static StrokeDabs Build(RhinoObject obj, Color color)
        {
            // Only strokes this tool wrote.
            if (obj.Attributes.GetUserString("SketchingTool.Brush") == null)
                return null;
            var curve = obj.Geometry as Curve;
            if (curve == null)
                return null;
            // Points are sampled at the model's absolute tolerance, or 0.01 without a document.
            double tolerance = obj.Document != null ? obj.Document.ModelAbsoluteTolerance : 0.01;
            var points = SketchController.StrokePoints(curve, tolerance);
            if (points == null)
                return null;
            return StrokeDabs.Build(points, StrokePaint.Read(obj.Attributes, points.Length), color);
        }

        private IEnumerable<StrokeDabs> Strokes(DrawEventArgs e, bool viewOnly = false)
        {
            var doc = e.RhinoDoc;
            if (doc == null)
                yield break;
            // Nothing is drawn in a layout page's own viewport.
            if (e.Viewport.ViewportType == ViewportType.PageViewMainViewport)
                yield break;
            // A layer's visibility is looked up only when the layer differs from the previous
            // stroke's. -1 forces the first lookup. A layer index outside the table counts as
            // visible.
            int layer = -1;
            bool visible = true;
            string currentView = null;
            bool holdsCurrent = false;
            foreach (var painted in Read(doc).Strokes)
            {
                if (!painted.Visible)
                    continue;
                bool named = !string.IsNullOrEmpty(painted.ViewKey);
                // Each call yields either the view-bound strokes or the others, never both.
                if (named != viewOnly)
                    continue;
                if (named)
                {
                    // The current view's key is looked up once, at the first
                    // named stroke.
                    if (!holdsCurrent)
                    {
                        currentView = SketchController.ViewKeyFor(doc, e.Viewport);
                        holdsCurrent = true;
                    }
                    if (painted.ViewKey != currentView)
                        continue;
                }
                if (painted.Layer != layer)
                {
                    layer = painted.Layer;
                    var owner = layer >= 0 && layer < doc.Layers.Count ? doc.Layers[layer] : null;
                    visible = owner == null || owner.IsVisible;
                }
                if (visible)
                    yield return painted.Dabs;
            }
        }

        /// <summary>
        /// Whether the stroke curves are shown so that they may be picked, with
        /// the host's own drawing of them suppressed.
        /// </summary>
        public bool StrokesSelectable
        {
            get => selectable;
            set
            {
                // On a real change, refused curves get another try and every sheet is read again
                // under the new rule.
                if (selectable == value)
                    return;
                selectable = value;
                hairlines.Enabled = value;
                foreach (var sheet in sheets.Values)
                {
                    sheet.Refused.Clear();
                    sheet.Stale = true;
                }
            }
        }

        /// <summary>
        /// Reads every stale sheet, and where any stroke is misplaced and
        /// changes are allowed, puts it right.
        /// </summary>
        public void Tidy(bool mayChange)
        {
            bool any = false;
            foreach (var pair in sheets)
            {
                var sheet = pair.Value;
                if (sheet.Stale)
                {
                    // Only documents that already have a sheet are read; one that no longer
                    // resolves is skipped.
                    var doc = RhinoDoc.FromRuntimeSerialNumber(pair.Key);
                    if (doc != null)
                        Read(doc);
                }
                any |= sheet.Misplaced.Count > 0;
            }
            // Without leave to change, the misplaced lists are kept for a later call.
            if (any && mayChange)
                HideOrShowStrokes();
        }

        /// <summary>
        /// Shows or hides each misplaced stroke curve, without recording undo and
        /// without marking the document modified. A stroke the host refuses to
        /// change is left alone until the selectability changes again.
        /// </summary>
        private void HideOrShowStrokes()
        {
            foreach (var pair in sheets)
            {
                var sheet = pair.Value;
                if (sheet.Misplaced.Count == 0)
                    continue;
                // Copied and cleared first, so an id that fails goes to Refused and is not kept as
                // misplaced.
                var misplaced = sheet.Misplaced.ToArray();
                sheet.Misplaced.Clear();
                var doc = RhinoDoc.FromRuntimeSerialNumber(pair.Key);
                if (doc == null)
                    continue;
                // The modified flag and undo recording are restored in finally, so hiding and
                // showing leave neither an undo record nor a modified document, even if something
                // throws.
                bool wasModified = doc.Modified;
                bool wasRecording = doc.UndoRecordingEnabled;
                doc.UndoRecordingEnabled = false;
                try
                {
                    foreach (var id in misplaced)
                    {
                        var obj = doc.Objects.FindId(id);
                        // The same rule Read uses, checked again against the object as it is now.
                        bool done = selectable && obj != null && AnnotationGroups.Visible(doc, obj.Attributes)
                            && string.IsNullOrEmpty(obj.Attributes.GetUserString("Crayon.NamedView"))
                            ? doc.Objects.Show(id, true)
                            : doc.Objects.Hide(id, true);
                        if (!done)
                            sheet.Refused.Add(id);
                    }
                }
                finally
                {
                    doc.UndoRecordingEnabled = wasRecording;
                    doc.Modified = wasModified;
                }
                // Read again next time, so the result of hiding and showing is checked.
                sheet.Stale = true;
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Whether an object is one of the strokes this conduit paints.
        /// </summary>
        private bool IsPainted(RhinoObject obj)
        {
            var doc = obj.Document;
            Sheet sheet;
            return doc != null && sheets.TryGetValue(doc.RuntimeSerialNumber, out sheet)
                && sheet.Dabs.ContainsKey(obj.RuntimeSerialNumber);
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            foreach (var stroke in Strokes(e))
                e.IncludeBoundingBox(stroke.PaintedBox(e.Viewport));
            // View-bound strokes count toward the view's box so they are not clipped. Zoom extents
            // counts only the other strokes.
            foreach (var stroke in Strokes(e, true))
                e.IncludeBoundingBox(stroke.PaintedBox(e.Viewport));
            var live = Live();
            if (live != null && controller.LiveVisibleInView(e.RhinoDoc, e.Viewport))
                e.IncludeBoundingBox(live.PaintedBox(e.Viewport));
            if (controller.CursorVisible)
            {
                double length = AxisLength(e.Viewport);
                var half = new Vector3d(length, length, length);
                // A cube reaching one axis length each way holds all three axes.
                e.IncludeBoundingBox(new BoundingBox(controller.Cursor - half, controller.Cursor + half));
            }
        }

        protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
        {
            foreach (var stroke in Strokes(e))
                e.IncludeBoundingBox(stroke.PaintedBox(e.Viewport));
        }

        /// <summary>
        /// The stroke in hand, remade only where its version changes; nought
        /// while it has fewer than two points.
        /// </summary>
        private StrokeDabs Live()
        {
            int version = controller.LiveVersion;
            // Rebuilt only when the version changes.
            if (version != liveVersion)
            {
                liveVersion = version;
                var points = controller.LivePoints;
                live = points != null && points.Count >= 2
                    ? StrokeDabs.Build(points, controller.LivePaint, controller.LiveColor)
                    : null;
            }
            return live;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Counts drawing passes; Paint uses it to space out redraw requests.
            frameNumber++;
            foreach (var stroke in Strokes(e))
                Paint(e.Display, e.Viewport, stroke);
            var live = Live();
            // A stroke in hand tied to a view is drawn in the foreground instead.
            if (live != null && !controller.LiveIsView && controller.LiveVisibleInView(e.RhinoDoc, e.Viewport))
                Paint(e.Display, e.Viewport, live);
        }

        /// <summary>
        /// Draws a stroke without writing depth. Where the stroke reports its lift
        /// cramped by the near plane, a redraw is asked for, at most every few frames.
        /// </summary>
        private void Paint(DisplayPipeline display, RhinoViewport viewport, StrokeDabs stroke)
        {
            // Strokes write no depth, so they do not hide one another or what is drawn after them.
            // The pop sits in finally to keep the push paired.
            display.PushDepthWriting(false);
            bool cramped;
            try
            {
                cramped = stroke.Paint(display, viewport);
            }
            finally
            {
                display.PopDepthWriting();
            }
            // At most one redraw every 9 frames. It is posted for the active document, not
            // necessarily the one being drawn.
            if (cramped && frameNumber - redrawFrame > 8)
            {
                redrawFrame = frameNumber;
                Application.Instance.AsyncInvoke(() => RhinoDoc.ActiveDoc?.Views.Redraw());
            }
        }

        /// <summary>
        /// Draws the view's own strokes with depth testing off, then the cursor.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            var strokes = new List<StrokeDabs>(Strokes(e, true));
            var viewLive = Live();
            if (viewLive != null && controller.LiveIsView && controller.LiveVisibleInView(e.RhinoDoc, e.Viewport))
                strokes.Add(viewLive);
            if (strokes.Count > 0)
            {
                // Depth testing is off, so view-bound strokes show over the model.
                e.Display.PushDepthTesting(false);
                try
                {
                    foreach (var stroke in strokes)
                        Paint(e.Display, e.Viewport, stroke);
                }
                finally
                {
                    e.Display.PopDepthTesting();
                }
            }
            if (!controller.CursorVisible)
                return;
            var at = controller.Cursor;
            double length = AxisLength(e.Viewport);
            e.Display.DrawLine(at, at + Vector3d.XAxis * length, AxisX, 2);
            e.Display.DrawLine(at, at + Vector3d.YAxis * length, AxisY, 2);
            e.Display.DrawLine(at, at + Vector3d.ZAxis * length, AxisZ, 2);
            // A small dark mark where the axes meet.
            e.Display.DrawPoint(at, PointStyle.X, 3, Color.FromArgb(31, 35, 41));
        }

        /// <summary>
        /// The length, in world units in this view, of an axis of
        /// <see cref="CursorPixels"/> pixels; one unit where the view gives no
        /// scale at the cursor.
        /// </summary>
        private double AxisLength(RhinoViewport viewport)
        {
            // The scale is pixels per world unit: at 2, the axis is 28 / 2 = 14 units long.
            if (viewport.GetWorldToScreenScale(controller.Cursor, out double scale) && scale > 0)
                return CursorPixels / scale;
            return 1;
        }

        /// <summary>
        /// One document's ink: its strokes in drawing order, their dabs by
        /// object, and the curves to be shown or hidden.
        /// </summary>
        private sealed class Sheet
        {
            /// <summary>
            /// Starts stale, so the first Read builds the sheet.
            /// </summary>
            public bool Stale = true;

            /// <summary>
            /// Every stroke this tool draws, in the document's order.
            /// </summary>
            public readonly List<Painted> Strokes = new List<Painted>();
            /// <summary>
            /// Keyed by the object's runtime serial number, which IsPainted looks up.
            /// </summary>
            public Dictionary<uint, StrokeDabs> Dabs = new Dictionary<uint, StrokeDabs>();

            /// <summary>
            /// The stroke curves shown or hidden where they should not be.
            /// </summary>
            public readonly List<Guid> Misplaced = new List<Guid>();

            /// <summary>
            /// The stroke curves the host would not show or hide.
            /// </summary>
            public readonly HashSet<Guid> Refused = new HashSet<Guid>();
        }

        /// <summary>
        /// Keeps the host from drawing a stroke curve this conduit paints, unless
        /// the curve is selected, highlighted or has its grips on.
        /// </summary>
        private sealed class Hairlines : DisplayConduit
        {
            private readonly SketchConduit conduit;

            public Hairlines(SketchConduit conduit) => this.conduit = conduit;

            protected override void PreDrawObject(DrawObjectEventArgs e)
            {
                var obj = e.RhinoObject;
                if (obj == null || obj.ObjectType != ObjectType.Curve || !conduit.IsPainted(obj))
                    return;
                // A non-zero count from IsSelected or IsHighlighted means the curve is selected or
                // highlighted.
                if (!(obj.IsSelected(false) != 0 || obj.IsHighlighted(false) != 0 || obj.GripsOn))
                    e.DrawObject = false;
            }
        }

        private struct Painted
        {
            public StrokeDabs Dabs;
            public int Layer;
            public string ViewKey;
            public bool Visible;
        }
    }
}
