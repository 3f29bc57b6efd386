using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using DisplayColor = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace RhinoSketchingTool
{
    public sealed partial class SketchController
    {
        /// <summary>
        /// A user string on a stroke, holding the key of the named view the stroke was drawn over.
        /// </summary>
        internal const string ViewStrokeKey = "Crayon.NamedView";
        /// <summary>
        /// A document string section that maps a viewport id to a named view key, so bindings
        /// survive saving.
        /// </summary>
        private const string ViewBindingsSection = "Crayon.ViewBindings";
        public const string LayerName = "Sketch";
        public const string StrokeKey = "SketchingTool.Stroke";
        /// <summary>
        /// The minimum screen distance, in pixels, between kept stroke points.
        /// </summary>
        private const double MinPointSpacing = 2;
        /// <summary>
        /// The eraser radius and the resampling step, in screen pixels.
        /// </summary>
        private const double EraseRadius = 10;
        private const double EraseStep = 3;
        /// <summary>
        /// The sine of the smallest angle between a ray and a plane that still counts as a hit,
        /// about 1.15 degrees.
        /// </summary>
        private const double GrazingLimit = 0.02;
        private const double StartPressure = 0.2;
        private const double FastPressure = 0.3;
        /// <summary>
        /// The mouse speeds, in pixels per second, between which pressure falls from full to
        /// FastPressure.
        /// </summary>
        private const double SlowSpeed = 300;
        private const double FastSpeed = 3000;
        private const double MouseSmoothing = 16;
        /// <summary>
        /// A finished mouse stroke tapers over the longer of 14 pixels and two brush sizes.
        /// </summary>
        private const double LiftOffPixels = 14;
        private const double LiftOffSizes = 2;
        private const double PenSmoothing = 3;
        private const double PenCurve = 0.6;
        private const double FlowFloor = 0.35;
        private const double MinStrokePixels = 1;

        private SketchTool tool;
        private DrawMethod method = DrawMethod.Plane;
        private EraseMode erase;
        private Point3d cursor = Point3d.Origin;
        private DisplayColor strokeColor = DisplayColor.FromArgb(151, 49, 176);
        private readonly SketchMouse mouse;
        private readonly SketchConduit conduit;
        private bool active;
        private DrawDrag drawing;
        private EraseDrag erasing;
        private int liveVersion;
        private uint undoRecord;
        private RhinoDoc undoDoc;
        private PickMode picking = PickMode.None;
        private String overView;
        private uint overViewDoc;
        private readonly Dictionary<UInt32, Scene> scenes = new Dictionary<UInt32, Scene>();   // one per document, since they are not to share
        private readonly Dictionary<String, LabelPicture> labels = new Dictionary<String, LabelPicture>();
        private readonly Dictionary<Guid, SavedView> savedViews = new Dictionary<Guid, SavedView>();
        /// <summary>
        /// The plane each viewport had before one was borrowed from a surface.
        /// </summary>
        private readonly Dictionary<Guid, BorrowedPlane> borrowed = new Dictionary<Guid, BorrowedPlane>();

        public SketchController()
        {
            mouse = new SketchMouse(this);
            conduit = new SketchConduit(this);
            Toolbar = new Toolbar(this);
        }

        internal Toolbar Toolbar { get; }

        public event EventHandler Changed;

        public DisplayColor StrokeColor
        {
            get { return strokeColor; }
            set
            {
                // Compared as ARGB, so setting the same colour again changes nothing.
                if (strokeColor.ToArgb() == value.ToArgb()) return;
                EndDrag();   // a change of colour belongs to strokes drawn after it
                // The alpha is forced to 255.
                strokeColor = DisplayColor.FromArgb(255, value.R, value.G, value.B);
                Refresh();
            }
        }

        private Boolean snapShapes;
        public Boolean SnapShapes
        {
            get { return snapShapes; }
            set { if (snapShapes != value) { EndDrag(); snapShapes = value; Refresh(); } }
        }

        public void SetCursor(Point3d value)
        {
            // An unset or unchanged position is ignored.
            if (!value.IsValid || cursor == value) return;
            EndDrag();   // a drag already under way belongs to the position it began in
            cursor = value;
            Refresh();
        }

        /// <summary>
        /// The active document's named views, in their table order.
        /// </summary>
        public IReadOnlyList<String> NamedViewNames
        {
            get
            {
                List<String> names = new List<String>();
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                    for (Int32 i = 0; i < doc.NamedViews.Count; i++)
                        names.Add(doc.NamedViews[i].Name);
                return names;
            }
        }

        /// <summary>
        /// The named view the active viewport is showing, or null when it is not showing one.
        /// </summary>
        public String CurrentViewName
        {
            get
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                RhinoViewport viewport = doc == null || doc.Views.ActiveView == null ? null : doc.Views.ActiveView.ActiveViewport;
                if (viewport == null) return null;
                // Found through the binding, which also recognises a viewport showing a named
                // view's camera without having been bound.
                String key = ViewKeyFor(doc, viewport);
                Int32 index = NamedViewIndex(doc, key);
                return index >= 0 ? doc.NamedViews[index].Name : null;
            }
        }

        /// <summary>
        /// Saves the active viewport's camera as a named view and binds it to the viewport.
        /// Returns the name kept, which numbers past any taken one.
        /// </summary>
        public String CaptureView(string name = null) {
          return CaptureView(name, RhinoDoc.ActiveDoc == null ? null : RhinoDoc.ActiveDoc.Views.ActiveView);
        }

        /// <summary>The same, for one view's own viewport and document.</summary>
        private String CaptureView(string name, RhinoView view) {
            RhinoDoc doc = view == null ? null : view.Document;
            // Page layout views are refused.
            if (doc == null || view.ActiveViewport.ViewportType == ViewportType.PageViewMainViewport) return null;
            EndDrag();
            String label = String.IsNullOrWhiteSpace(name) ? "View" : name.Trim();
            String kept = label;
            Int32 n = 1;
            // An unnamed capture is numbered from "View 1". A named one keeps its name if it is
            // free, else gets "Plan 1", "Plan 2" and so on for "Plan".
            if (String.IsNullOrWhiteSpace(name)) kept = label + " " + n++;
            while (doc.NamedViews.FindByName(kept) >= 0)
                kept = label + " " + n++;

            // 0 means no record was opened, and then EndUndoRecord is skipped.
            uint record = doc.BeginUndoRecord("Capture Crayon view");
            Int32 index;
            try { index = doc.NamedViews.Add(kept, view.ActiveViewport.Id); }
            finally { if (record != 0) doc.EndUndoRecord(record); }
            if (index < 0) return null;
            // Persisted, so after reopening the viewport is still taken as showing this view.
            BindView(doc, view.ActiveViewport, NamedViewKey(doc.NamedViews[index]), true);
            Refresh();
            return kept;
        }

        /// <summary>
        /// Restores a named view into the active viewport and binds it there again.
        /// Returns whether the named view was there to restore.
        /// </summary>
        public Boolean RestoreView(string name) {
          return RestoreView(name, RhinoDoc.ActiveDoc == null ? null : RhinoDoc.ActiveDoc.Views.ActiveView);
        }

        /// <summary>The same, for one view's own viewport and document.</summary>
        private Boolean RestoreView(string name, RhinoView view) {
          RhinoDoc doc = view == null ? null : view.Document;
          if (doc == null || String.IsNullOrEmpty(name)) return false;
          Int32 index = doc.NamedViews.FindByName(name);
          if (index < 0) return false;
          EndDrag();
          // Restore can fail, and then nothing is bound.
          if (!doc.NamedViews.Restore(index, view.ActiveViewport)) return false;
          BindView(doc, view.ActiveViewport, NamedViewKey(doc.NamedViews[index]), true);
          Refresh();
          return true;
        }

        /// <summary>The name of the view drawn over, while its document is the active one.</summary>
        public String OverViewName
        {
            get
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                // Only in the document the view was chosen in.
                if (doc == null || overView == null || overViewDoc != doc.RuntimeSerialNumber) return null;
                Int32 index = NamedViewIndex(doc, overView);
                return index >= 0 ? doc.NamedViews[index].Name : null;
            }
        }

        /// <summary>
        /// Restores a named view, remembers it and switches to drawing over it.
        /// Returns whether the view was there.
        /// </summary>
        public Boolean DrawOverView(string name)
        {
            RhinoView view = RhinoDoc.ActiveDoc == null ? null : RhinoDoc.ActiveDoc.Views.ActiveView;
            if (!RestoreView(name, view)) return false;
            RhinoDoc doc = view.Document;
            // Remembered by its key, which is the id where the view has one, so renaming the view
            // keeps the link then.
            overView = NamedViewKey(doc.NamedViews[doc.NamedViews.FindByName(name)]);
            overViewDoc = doc.RuntimeSerialNumber;
            SetTool(SketchTool.Draw);
            SetMethod(DrawMethod.View);
            Refresh();
            return true;
        }

        /// <summary>
        /// The named view a stroke was drawn over, or null.
        /// </summary>
        internal static String ViewNameOf(RhinoDoc doc, ObjectAttributes attributes)
        {
            Int32 index = NamedViewIndex(doc, attributes.GetUserString(ViewStrokeKey));
            return index >= 0 ? doc.NamedViews[index].Name : null;
        }

        /// <summary>
        /// True only for a stroke drawn over a named view that no longer exists.
        /// </summary>
        internal static Boolean ViewGone(RhinoDoc doc, ObjectAttributes attributes)
        {
            String key = attributes.GetUserString(ViewStrokeKey);
            return !String.IsNullOrEmpty(key) && NamedViewIndex(doc, key) < 0;
        }

        /// <summary>
        /// Deletes a named view from the active document, and with it the strokes that were
        /// drawn over it.
        /// </summary>
        public Boolean DeleteView(string name)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || String.IsNullOrEmpty(name)) return false;
            Int32 index = doc.NamedViews.FindByName(name);
            if (index < 0) return false;
            EndDrag();
            String key = NamedViewKey(doc.NamedViews[index]);

            uint record = doc.BeginUndoRecord("Delete Crayon view");
            Boolean removed;
            try
            {
                // The strokes are deleted only once the view itself is, and both undo as a single
                // step.
                removed = doc.NamedViews.Delete(index);
                if (removed)
                {
                    foreach (RhinoObject obj in StrokeObjects(doc))
                    {
                        if (obj.Attributes.GetUserString(ViewStrokeKey) == key) doc.Objects.Delete(obj, true, true);
                    }
                }
            }
            finally { if (record != 0) doc.EndUndoRecord(record); }
            Refresh();
            return removed;
        }

        /// <summary>
        /// A named view's key: its id where it has one, else its name.
        /// </summary>
        private static String NamedViewKey(ViewInfo info)
        {
            // The "name:" prefix keeps a name from ever matching an id's text.
            return info.NamedViewId != Guid.Empty ? info.NamedViewId.ToString("D") : "name:" + info.Name;
        }

        /// <summary>
        /// A linear search, giving -1 for no document, an empty key or no match.
        /// </summary>
        private static Int32 NamedViewIndex(RhinoDoc doc, String key)
        {
            if (doc == null || String.IsNullOrEmpty(key)) return -1;
            for (Int32 i = 0; i < doc.NamedViews.Count; i++)
                if (NamedViewKey(doc.NamedViews[i]) == key) return i;
            return -1;
        }

        private static void BindView(RhinoDoc doc, RhinoViewport viewport, String key, Boolean persist = false)
        {
            Dictionary<Guid, ViewBinding> views;
            if (!viewBindings.TryGetValue(doc.RuntimeSerialNumber, out views))
                viewBindings[doc.RuntimeSerialNumber] = views = new Dictionary<Guid, ViewBinding>();

            ViewBinding replaced;
            // The replaced binding's camera copy is disposed.
            if (views.TryGetValue(viewport.Id, out replaced)) replaced.Camera.Dispose();
            views[viewport.Id] = new ViewBinding
            {
                Key = key,
                Camera = new ViewportInfo(viewport)
            };

            // Only captures and restores persist. Bindings found by matching cameras stay in
            // memory only.
            if (persist) doc.Strings.SetString(ViewBindingsSection, viewport.Id.ToString("D"), key);
        }

        internal static void ForgetViewBindings(RhinoDoc doc)
        {
            Dictionary<Guid, ViewBinding> views;
            if (doc == null || !viewBindings.TryGetValue(doc.RuntimeSerialNumber, out views)) return;
            foreach (ViewBinding binding in views.Values) binding.Camera.Dispose();
            viewBindings.Remove(doc.RuntimeSerialNumber);
        }

        /// <summary>
        /// Three sources are tried in order. First the in-memory binding, if its view still exists
        /// and the camera has not moved. Then the persisted binding, and then the first named view
        /// with the same camera. Any camera move makes all three fail, and null means the viewport
        /// shows no named view.
        /// </summary>
        internal static String ViewKeyFor(RhinoDoc doc, RhinoViewport viewport)
        {
            if (doc == null || viewport == null) return null;

            Dictionary<Guid, ViewBinding> views;
            ViewBinding binding;
            if (viewBindings.TryGetValue(doc.RuntimeSerialNumber, out views) && views.TryGetValue(viewport.Id, out binding)
                && NamedViewIndex(doc, binding.Key) >= 0 && SameCamera(viewport, binding.Camera)) return binding.Key;

            String persisted = doc.Strings.GetValue(ViewBindingsSection, viewport.Id.ToString("D"));
            Int32 index = NamedViewIndex(doc, persisted);
            if (index >= 0 && SameCamera(viewport, doc.NamedViews[index].Viewport)) {
              BindView(doc, viewport, persisted);
              return persisted;
            }

            // A tie goes to the earliest view in table order.
            for (Int32 i = 0; i < doc.NamedViews.Count; i++) {
              ViewInfo view = doc.NamedViews[i];
              if (!SameCamera(viewport, view.Viewport)) continue;
              String key = NamedViewKey(view);
              BindView(doc, viewport, key);
              return key;
            }
            return null;
        }

        private static Boolean SameCamera(RhinoViewport viewport, ViewportInfo saved)
        {
            if (viewport.IsParallelProjection != saved.IsParallelProjection) return false;
            // The location tolerance is 1e-7 of the camera-to-target distance, and at least 1e-7
            // units.
            Double scale = Math.Max(1, viewport.CameraLocation.DistanceTo(viewport.CameraTarget));
            if (viewport.CameraLocation.DistanceTo(saved.CameraLocation) > scale * 1e-7) return false;

            Vector3d direction = viewport.CameraDirection, saved_direction = saved.CameraDirection;
            Vector3d up = viewport.CameraUp, saved_up = saved.CameraUp;
            direction.Unitize(); saved_direction.Unitize();
            up.Unitize(); saved_up.Unitize();
            // Direction and up are compared as unit vectors.
            if ((direction - saved_direction).Length > 1e-7 || (up - saved_up).Length > 1e-7) return false;

            Double left, right, bottom, top, near, far;
            if (!viewport.GetFrustum(out left, out right, out bottom, out top, out near, out far)) return false;
            // In perspective the frustum sizes are divided by the near distance, so the view angle
            // is compared rather than where the near plane lies. In parallel views the sizes are
            // compared directly.
            Double range = viewport.IsParallelProjection ? 1 : near;
            Double saved_range = saved.IsParallelProjection ? 1 : saved.FrustumNear;
            // A zero, negative or NaN range fails the match.
            if (!(range > 0) || !(saved_range > 0)) return false;

            Double width = Math.Min(right - left, top - bottom) / range;
            Double saved_width = saved.FrustumMinimumDiameter / saved_range;
            // The tolerance is 1e-6 of the saved width, and never below 1e-8.
            Double tolerance = Math.Max(1e-8, Math.Abs(saved_width) * 1e-6);
            // The frustum centre is compared too, so a shifted view does not match.
            return Math.Abs(width - saved_width) <= tolerance
                && Math.Abs((left + right) / range - (saved.FrustumLeft + saved.FrustumRight) / saved_range) <= tolerance
                && Math.Abs((bottom + top) / range - (saved.FrustumBottom + saved.FrustumTop) / saved_range) <= tolerance;
        }

        internal static Boolean StrokeVisibleInView(RhinoDoc doc, RhinoViewport viewport, ObjectAttributes attributes)
        {
            String key = attributes.GetUserString(ViewStrokeKey);
            // A stroke not drawn over a view shows everywhere.
            return String.IsNullOrEmpty(key) || key == ViewKeyFor(doc, viewport);
        }

        /// <summary>
        /// Whether the stroke being drawn right now is part of what a viewport shows:
        /// true for a stroke not drawn over a view, or for one still in the view it began in.
        /// </summary>
        internal Boolean LiveVisibleInView(RhinoDoc doc, RhinoViewport viewport)
        {
            if (drawing == null || drawing.View.Document != doc) return false;
            if (drawing.ViewKey == null) return true;
            // A stroke over a view shows only in the viewport it began in, and only while that
            // viewport still shows the view.
            return drawing.View.ActiveViewport.Id == viewport.Id && drawing.ViewKey == ViewKeyFor(doc, viewport);
        }

        /// <summary>
        /// Whether the stroke being drawn is drawn over a named view.
        /// </summary>
        internal Boolean LiveIsView
        {
            get { return drawing != null && drawing.ViewKey != null; }
        }

        /// <summary>
        /// A shape recognized in the stroke replaces its points, laid back onto the stroke's
        /// plane; anything else keeps its points and pressures exactly as drawn.
        /// </summary>
        private static void SnapStroke(DrawDrag stroke, ref Point3d[] points, ref StrokePaint paint)
        {
            // Fewer than three points are never recognised.
            if (points.Length < 3) return;
            RhinoViewport viewport = stroke.View.ActiveViewport;
            Point2d[] screen = new Point2d[points.Length];
            for (Int32 i = 0; i < points.Length; i++) screen[i] = viewport.WorldToClient(points[i]);
            Point2d[] clean = ShapeRecognition.Recognize(screen);
            // null means no shape was recognised.
            if (clean == null) return;

            Point3d[] cut = new Point3d[clean.Length];
            Double[] places = new Double[clean.Length];
            for (Int32 i = 0; i < clean.Length; i++)
            {
                Point pixel = new Point((int)Math.Round(clean[i].X), (int)Math.Round(clean[i].Y));
                Line ray;
                // Any corrected point that misses the plane abandons the whole correction.
                if (!ViewLine(viewport, pixel, out ray)) return;
                Hit hit = HitPlane(viewport, ray, stroke.Plane);
                if (hit == null) return;   // nothing to lay a correction onto: keep the drawing as it is
                cut[i] = hit.Point;
                // Maps each new point to a fractional index along the original points, so the
                // pressures can be resampled. 10 original points and 4 new ones give 0, 3, 6 and
                // 9.
                places[i] = (Double)i * (points.Length - 1) / (clean.Length - 1);
            }

            points = cut;
            paint = paint.At(places);
        }

        /// <summary>
        /// A line through the pointed-to pixel, running away from the camera.
        /// </summary>
        private static Boolean ViewLine(RhinoViewport viewport, Point point, out Line line)
        {
            line = viewport.ClientToWorld(point);
            if (!line.IsValid || line.Length <= 0) return false;
            // Flipped to run away from the camera, so ray parameters grow with depth.
            if ((line.To - line.From) * viewport.CameraDirection < 0) line.Flip();
            return true;
        }

        private static Hit HitPlane(RhinoViewport viewport, Line line, Plane plane)
        {
            Vector3d direction = line.Direction; direction.Unitize();
            // A ray nearly parallel to the plane is refused, since its hit would be far off and
            // unsteady.
            if (Math.Abs(direction * plane.Normal) < GrazingLimit) return null;
            double parameter;
            if (!Intersection.LinePlane(line, plane, out parameter)) return null;
            Point3d point = line.PointAt(parameter);
            // In perspective, a hit at or behind the camera is refused.
            if (viewport.IsPerspectiveProjection && (point - viewport.CameraLocation) * viewport.CameraDirection <= 0) return null;
            // The normal is the plane's own, unflipped; callers turn it toward the viewer.
            return new Hit { Point = point, Normal = plane.Normal };
        }

        // The nearest surface the line meets, with its normal there.
        private static Hit HitSurface(RhinoViewport viewport, Line line, List<Target> targets)
        {
            // The ray keeps the line's direction as it is. Every target shares this ray, so their
            // parameters can be compared.
            Ray3d ray = new Ray3d(line.From, line.Direction);
            Target nearest = null;
            Double reached = Double.MaxValue;
            foreach (Target target in targets)
            {
                Interval along;
                // Boxes are tested first, and only targets whose box the line crosses are meshed.
                if (!Intersection.LineBox(line, target.Box, 0, out along)) continue;
                target.Prepare();
                if (target.Meshes == null) continue;
                foreach (Mesh part in target.Meshes)
                {
                    if (part == null) continue;
                    Double where = Intersection.MeshRay(part, ray);
                    // A negative parameter means no hit, and the smallest one is the nearest.
                    if (where >= 0 && where < reached) { reached = where; nearest = target; }
                }
            }
            if (nearest == null) return null;
            Hit hit = new Hit { Point = ray.PointAt(reached), ObjectId = nearest.Id, Normal = Vector3d.Unset };

            // The normal from the brep where there is one, else from the mesh, else facing the camera.
            if (nearest.Brep != null)
            {
                // The closest-point search reaches up to 5% of the box diagonal, and at least
                // 1e-6.
                Double precision = Math.Max(nearest.Box.Diagonal.Length * 0.05, 1e-6);
                Vector3d normal;
                Point3d on;
                ComponentIndex part;
                Double u, v;
                if (nearest.Brep.ClosestPoint(hit.Point, out on, out part, out u, out v, precision, out normal))
                {
                    // The point is moved onto the exact brep surface.
                    hit.Point = on;
                    hit.Normal = normal;
                }
            }
            if (!hit.Normal.IsValid || hit.Normal.IsTiny())
            {
                // Falls back to the first mesh that gives a closest point within 1% of the box
                // diagonal.
                foreach (Mesh part in nearest.Meshes)
                {
                    if (part == null) continue;
                    Vector3d normal;
                    Point3d on;
                    if (part.ClosestPoint(hit.Point, out on, out normal, nearest.Box.Diagonal.Length * 0.01) >= 0)
                    {
                        hit.Normal = normal;
                        break;
                    }
                }
            }
            // The last resort is a normal facing the camera.
            if (!hit.Normal.IsValid || hit.Normal.IsTiny()) hit.Normal = -viewport.CameraDirection;
            hit.Normal.Unitize();
            return hit;
        }

        /// <summary>
        /// The visible surfaces, breps, extrusions, meshes and SubDs a pointer can land on,
        /// each with slightly inflated bounds.
        /// </summary>
        private static List<Target> CollectTargets(RhinoDoc doc)
        {
            var targets = new List<Target>();
            // Hidden objects are left out; locked ones are kept.
            var settings = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion,
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = false,
                DeletedObjects = false,
                VisibleFilter = true
            };
            foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
            {
                BoundingBox box = obj.Geometry.GetBoundingBox(false);
                if (!box.IsValid) continue;
                // Inflated by 0.01% of the diagonal or by the model tolerance, whichever is
                // larger, so a flat object with a zero-thickness box is still crossed.
                box.Inflate(Math.Max(box.Diagonal.Length * 0.0001, doc.ModelAbsoluteTolerance));
                targets.Add(new Target { Id = obj.Id, Object = obj, Box = box });
            }
            return targets;
        }

        /// <summary>
        /// The geometry searched for a surface, meshed only when a ray first reaches its bounds.
        /// </summary>
        private sealed class Target
        {
            public Guid Id;
            public RhinoObject Object;
            public BoundingBox Box;
            public Mesh[] Meshes;
            public Brep Brep;

            private bool prepared;

            public void Prepare()
            {
                // Meshed once only. Later calls return at once, even if meshing found nothing.
                if (prepared) return;
                prepared = true;

                var geometry = Object.Geometry;
                var mesh = geometry as Mesh;
                if (mesh != null) { Meshes = new[] { mesh }; return; }
                var brep = geometry as Brep;
                if (brep != null) Brep = brep;
                else { var surface = geometry as Surface; if (surface != null) Brep = surface.ToBrep(); }
                // Render meshes come first, then a fast mesh from the brep, then a SubD meshed at
                // density 3.
                Meshes = Object.GetMeshes(MeshType.Render);
                if (Meshes != null && Meshes.Length > 0) return;
                if (Brep != null) { Meshes = Mesh.CreateFromBrep(Brep, MeshingParameters.FastRenderMesh); return; }
                var subd = geometry as SubD;
                if (subd != null) Meshes = new[] { Mesh.CreateFromSubD(subd, 3) };
            }
        }

        #region Workspace

        /// <summary>
        /// Draws on the surface under the pointer: a construction plane is borrowed there,
        /// tangent to it. A miss returns a borrowed plane, or - where none was borrowed and
        /// resetOnMiss allows - sets the default plane.
        /// </summary>
        private void PickDrawPlane(RhinoView view, Point point, Boolean resetOnMiss = true)
        {
            RhinoViewport viewport = view.ActiveViewport;
            Hit hit = null;
            Line ray;
            if (ViewLine(viewport, point, out ray))
                hit = HitSurface(viewport, ray, CollectTargets(view.Document));
            if (hit != null)
            {
                Vector3d normal = hit.Normal;
                // The normal is turned toward the camera.
                if (normal * viewport.CameraDirection > 0) normal = -normal;
                // The plane's X axis runs level, as Z × normal. For a level face that product is
                // zero, and the world X axis is used instead.
                Vector3d heading = Vector3d.CrossProduct(Vector3d.ZAxis, normal);
                if (heading.Length < 1e-6) heading = Vector3d.XAxis;
                heading.Unitize();
                // Y = normal × X, so the plane's normal is the surface normal.
                BorrowPlane(viewport, new Plane(hit.Point, heading, Vector3d.CrossProduct(normal, heading)));
            }
            else
            {
                if (!ReturnPlane(viewport))
                {
                    // Ctrl+Shift picks pass false, so a miss with nothing borrowed changes
                    // nothing.
                    if (!resetOnMiss) return;
                    ConstructionPlane grid = viewport.GetConstructionPlane();
                    grid.Plane = DefaultPlane(viewport);
                    // Pushed onto the viewport's construction plane stack rather than set.
                    viewport.PushConstructionPlane(grid);
                }
            }
            SetTool(SketchTool.Draw);
            method = DrawMethod.Plane;
            Refresh();
        }

        /// <summary>
        /// Puts the viewport onto a borrowed construction plane, keeping whatever it was on
        /// to go back to.
        /// </summary>
        private void BorrowPlane(RhinoViewport viewport, Plane plane)
        {
            BorrowedPlane carried;
            // A new Before is taken only when the viewport is not still on the last borrowed
            // plane. After several borrows in a row, Before stays the plane from before the first.
            if (!borrowed.TryGetValue(viewport.Id, out carried)
                || !Same(viewport.ConstructionPlane(), carried.Moved))
            {
                carried = new BorrowedPlane { Before = viewport.GetConstructionPlane() };
                borrowed[viewport.Id] = carried;
            }
            carried.Moved = plane;
            carried.Parked = false;
            MovePlane(viewport, plane);
        }

        /// <summary>
        /// Puts a viewport back onto the plane it was on before one was borrowed for it,
        /// unless its plane has been changed since.
        /// </summary>
        private bool ReturnPlane(RhinoViewport viewport)
        {
            BorrowedPlane carried;
            if (!borrowed.TryGetValue(viewport.Id, out carried)) return false;
            borrowed.Remove(viewport.Id);
            // A plane changed by hand since is left where it is. The borrow is forgotten and true
            // is returned either way.
            if (Same(viewport.ConstructionPlane(), carried.Moved)) viewport.SetConstructionPlane(carried.Before);
            return true;
        }

        /// <summary>
        /// The borrowed planes are put back while a document is saved, and borrowed again after.
        /// </summary>
        private void OnBeginSave(object sender, DocumentSaveEventArgs e)
        {
            ParkPlanes(e.Document, true);
        }

        private void OnEndSave(object sender, DocumentSaveEventArgs e)
        {
            ParkPlanes(e.Document, false);
        }

        private void ParkPlanes(RhinoDoc doc, Boolean park)
        {
            if (borrowed.Count == 0 || doc == null) return;
            foreach (RhinoViewport viewport in Viewports(doc))
            {
                BorrowedPlane carried;
                // Parked keeps a plane from being parked or restored twice.
                if (!borrowed.TryGetValue(viewport.Id, out carried) || carried.Parked == park) continue;
                if (park)
                {
                    if (!Same(viewport.ConstructionPlane(), carried.Moved)) continue;   // already put on something: leave it
                    viewport.SetConstructionPlane(carried.Before);
                }
                else MovePlane(viewport, carried.Moved);
                carried.Parked = park;
            }
        }

        /// <summary>
        /// Puts every borrowed plane back and forgets them.
        /// </summary>
        private void ReturnPlanes()
        {
            if (borrowed.Count == 0) return;
            foreach (RhinoViewport viewport in Viewports(null)) ReturnPlane(viewport);
            // Also forgets borrows for viewports whose views have been closed.
            borrowed.Clear();
        }

        private static void MovePlane(RhinoViewport viewport, Plane plane)
        {
            ConstructionPlane grid = viewport.GetConstructionPlane();
            grid.Plane = plane;
            viewport.SetConstructionPlane(grid);
        }

        /// <summary>
        /// Each open view's active viewport, of one document or of all of them.
        /// </summary>
        private static IEnumerable<RhinoViewport> Viewports(RhinoDoc only)
        {
            foreach (RhinoDoc doc in RhinoDoc.OpenDocuments())
            {
                if (only != null && doc.RuntimeSerialNumber != only.RuntimeSerialNumber) continue;
                foreach (RhinoView view in doc.Views) yield return view.ActiveViewport;
            }
        }

        /// <summary>
        /// Whether two planes hold the same place and facing, within a small tolerance.
        /// </summary>
        private static Boolean Same(Plane a, Plane b)
        {
            // The origin tolerance grows with distance from the world origin, as 1e-6 × (1 + |x| +
            // |y| + |z|): about 0.001 at (1000, 0, 0). The axes use a fixed 1e-6.
            Double originTolerance = 1e-6 * (1 + Math.Abs(a.Origin.X) + Math.Abs(a.Origin.Y) + Math.Abs(a.Origin.Z));
            return a.Origin.EpsilonEquals(b.Origin, originTolerance)
                && a.XAxis.EpsilonEquals(b.XAxis, 1e-6) && a.YAxis.EpsilonEquals(b.YAxis, 1e-6);
        }

        #endregion

        /// <summary>
        /// The plane a viewport draws on by default: the camera's own plane in a parallel
        /// view looking along the world X or Y axis, else the world XY plane.
        /// </summary>
        private static Plane DefaultPlane(RhinoViewport viewport)
        {
            Vector3d looking = viewport.CameraDirection;
            looking.Unitize();
            // Within about 0.8 degrees of the X or Y axis.
            Boolean axial = Math.Abs(looking.X) > 0.9999 || Math.Abs(looking.Y) > 0.9999;
            if (viewport.IsParallelProjection && axial)
                return new Plane(Point3d.Origin, viewport.CameraX, viewport.CameraY);
            return Plane.WorldXY;
        }

        /// <summary>
        /// Moves the 3D cursor to where the pointer falls: on a surface where there is one,
        /// else on the drawing plane.
        /// </summary>
        private void MoveCursor(RhinoView view, Point point)
        {
            RhinoViewport viewport = view.ActiveViewport;
            Line ray;
            if (!ViewLine(viewport, point, out ray)) return;
            // In a parallel view the plane runs through the cursor and faces the camera, so the
            // cursor keeps its depth. In perspective the construction plane is used.
            Plane plane = viewport.IsParallelProjection ? new Plane(cursor, viewport.CameraDirection) : viewport.ConstructionPlane();
            Hit hit = HitSurface(viewport, ray, CollectTargets(view.Document)) ?? HitPlane(viewport, ray, plane);
            if (hit == null) return;     // off the drawing entirely: leave the cursor where it was
            cursor = hit.Point;
            view.Document.Views.Redraw();
        }

        /// <summary>
        /// 0 takes the active view back to its perspective, 1 to 3 put it on the right,
        /// front or top axis through the cursor.
        /// </summary>
        public void SetView(Int32 key)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            RhinoView view = doc == null ? null : doc.Views.ActiveView;
            // Keys outside 0 to 3 do nothing.
            if (view == null || key < 0 || key > 3) return;
            EndDrag();

            RhinoViewport viewport = view.ActiveViewport;
            if (key == 0)
            {
                RestorePerspective(viewport);
            }
            else
            {
                ShowAxisView(doc, viewport, key);
                SetTool(SketchTool.Draw);
                SetMethod(DrawMethod.Cursor);
            }
            Refresh();
        }

        private void ShowAxisView(RhinoDoc doc, RhinoViewport viewport, Int32 key)
        {
            Vector3d toViewpoint, up;
            String name;
            switch (key)
            {
                case 1: name = "Right"; toViewpoint = Vector3d.XAxis; up = Vector3d.ZAxis; break;
                case 2: name = "Front"; toViewpoint = -Vector3d.YAxis; up = Vector3d.ZAxis; break;
                default: name = "Top"; toViewpoint = Vector3d.ZAxis; up = Vector3d.YAxis; break;
            }

            ViewportInfo info = new ViewportInfo(viewport);
            if (viewport.IsPerspectiveProjection)
            {
                // Saved only when leaving a perspective, so switching between axis views keeps the
                // first perspective to go back to.
                savedViews[viewport.Id] = new SavedView { Info = new ViewportInfo(viewport), Target = viewport.CameraTarget, Name = viewport.Name };

                Double left, right, bottom, top, near, far;
                info.GetFrustum(out left, out right, out bottom, out top, out near, out far);

                // The parallel view shows as much as the perspective did at the cursor's depth.
                Vector3d toward = viewport.CameraDirection;
                toward.Unitize();
                // The cursor's depth along the view. If that is not past the near plane, the
                // target's depth is used, and failing that the near distance.
                Double range = (cursor - viewport.CameraLocation) * toward;
                if (range <= near) range = (viewport.CameraTarget - viewport.CameraLocation) * toward;
                if (range <= near) range = near;

                // By similar triangles, the near-plane half size is grown to that depth. Example:
                // a half width of 0.5 at near 1, with the cursor 20 away, gives 10.
                Double halfWidth = (right - left) / 2 * range / near;
                Double halfHeight = (top - bottom) / 2 * range / near;
                info.ChangeToParallelProjection(true);
                info.GetFrustum(out left, out right, out bottom, out top, out near, out far);
                // Centred on the view axis.
                info.SetFrustum(-halfWidth, halfWidth, -halfHeight, halfHeight, near, far);
            }

            Double distance = viewport.CameraLocation.DistanceTo(cursor);
            BoundingBox bounds = doc.Objects.BoundingBox;
            // The camera stands at least twice the model's bounding diagonal from the cursor, and
            // at least 1 unit, so the model stays in front of it.
            if (bounds.IsValid) distance = Math.Max(distance, bounds.Diagonal.Length * 2);
            if (distance < 1) distance = 1;
            info.SetCameraLocation(cursor + toViewpoint * distance);
            info.SetCameraDirection(-toViewpoint);
            info.SetCameraUp(up);
            info.TargetPoint = cursor;

            viewport.SetViewProjection(info, true);
            viewport.SetCameraTarget(cursor, false);
            viewport.Name = name;
        }

        private void RestorePerspective(RhinoViewport viewport)
        {
            SavedView saved;
            if (savedViews.TryGetValue(viewport.Id, out saved))
            {
                savedViews.Remove(viewport.Id);
                Size size = viewport.Size;
                // The saved camera takes the viewport's current aspect, which may have changed
                // since it was saved.
                if (size.Width > 0 && size.Height > 0) saved.Info.FrustumAspect = (Double)size.Width / size.Height;
                viewport.SetViewProjection(saved.Info, true);
                viewport.SetCameraTarget(saved.Target, false);
                viewport.Name = saved.Name;
                return;
            }

            // Without a saved perspective, a parallel viewport gets the default perspective.
            if (viewport.IsParallelProjection)
                viewport.SetProjection(DefinedViewportProjection.Perspective, "Perspective", false);
        }

        private sealed class Hit
        {
            public Point3d Point;
            public Vector3d Normal;
            public Guid ObjectId;     // the object the point is on, if any
        }

        /// <summary>
        /// A viewport's construction plane before one was borrowed, and the borrowed one.
        /// </summary>
        private sealed class BorrowedPlane
        {
            public ConstructionPlane Before;
            public Plane Moved;
            /// <summary>
            /// True while the borrowed plane is put back for a save.
            /// </summary>
            public bool Parked;
        }

        private sealed class ViewBinding
        {
            public String Key;
            public ViewportInfo Camera;
        }
    }
}
