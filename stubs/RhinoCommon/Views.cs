// Stand-in for Rhino's views and viewports (Rhino.Display): a camera that maps world to screen and back, construction planes, and each view's picture.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Point = System.Drawing.Point;

namespace Rhino.Display
{
    public enum ViewportType { StandardModelingViewport = 0, PageViewMainViewport = 1, DetailViewport = 2 }

    public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7 }

    public class ViewEventArgs : EventArgs
    {
        internal ViewEventArgs(RhinoView view) { View = view; }
        public RhinoView View { get; }
    }

    public class RhinoView
    {
        static uint serials;
        bool dirty = true;

        internal RhinoView(RhinoDoc doc, DefinedViewportProjection projection, string name, int width, int height)
        {
            Document = doc;
            RuntimeSerialNumber = ++serials;
            ActiveViewport = new RhinoViewport(this, width, height);
            ActiveViewport.SetProjection(projection, name, true);
            Picture = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }

        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; }
        public RhinoViewport MainViewport => ActiveViewport;
        public Guid ActiveViewportID => ActiveViewport.Id;
        public uint RuntimeSerialNumber { get; }
        public IntPtr Handle => new IntPtr(0x20000 + (int)RuntimeSerialNumber);

        /// <summary>What the view shows, as of its last drawing.</summary>
        internal Bitmap Picture { get; }

        public static event EventHandler<ViewEventArgs> SetActive;

        /// <summary>Asks for the view to be drawn again; the host draws it when it next paints.</summary>
        public void Redraw() => dirty = true;

        /// <summary>The host's window puts the view's client area at the screen's origin.</summary>
        public Point ClientToScreen(Point clientPoint) => clientPoint;

        internal void Paint(bool always)
        {
            if (!dirty && !always) return;
            dirty = false;
            DisplayPipeline.Draw(this);
        }

        internal static void RaiseSetActive(RhinoView view) => Report.Raise(SetActive, view, new ViewEventArgs(view), "RhinoView.SetActive");
    }

    public class RhinoViewport
    {
        readonly List<ConstructionPlane> planes = new List<ConstructionPlane> { new ConstructionPlane() };

        internal RhinoViewport(RhinoView view, int width, int height)
        {
            ParentView = view;
            Camera = new ViewportInfo { Width = width, Height = height };
        }

        /// <summary>The viewport's camera, which ViewportInfo copies.</summary>
        internal ViewportInfo Camera { get; }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public RhinoView ParentView { get; }
        public ViewportType ViewportType => ViewportType.StandardModelingViewport;
        public Size Size => new Size(Camera.Width, Camera.Height);

        public bool IsParallelProjection => Camera.IsParallelProjection;
        public bool IsPerspectiveProjection => Camera.IsPerspectiveProjection;
        public Point3d CameraLocation => Camera.CameraLocation;
        public Vector3d CameraDirection => Camera.CameraDirection;
        public Vector3d CameraUp => Camera.CameraUp;
        public Point3d CameraTarget => Camera.TargetPoint;
        public Vector3d CameraX { get { Camera.Frame(out Vector3d x, out _, out _); return x; } }
        public Vector3d CameraY { get { Camera.Frame(out _, out Vector3d y, out _); return y; } }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance) =>
            Camera.GetFrustum(out left, out right, out bottom, out top, out nearDistance, out farDistance);

        public Point2d WorldToClient(Point3d worldPoint) => Camera.ToScreen(worldPoint, out _);

        /// <summary>The line through a pixel, from the near clipping plane to the far one.</summary>
        public Line ClientToWorld(Point clientPoint) => Camera.FromScreen(clientPoint.X, clientPoint.Y);
        public Line ClientToWorld(Point2d clientPoint) => Camera.FromScreen(clientPoint.X, clientPoint.Y);

        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit) => Camera.Scale(pointInFrustum, out pixelsPerUnit);

        /// <summary>Takes the camera and frustum of the given one, at this viewport's own size.</summary>
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            if (projection == null) return false;
            Camera.CopyFrom(projection, false);
            Camera.FrustumAspect = (double)Camera.Width / Camera.Height;
            ParentView.Redraw();
            return true;
        }

        /// <summary>Moves the target; the camera turns to it, or with updateCameraLocation moves along with it.</summary>
        public bool SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
        {
            if (!targetLocation.IsValid) return false;
            if (updateCameraLocation) Camera.Location += targetLocation - Camera.Target;
            else if (!(targetLocation - Camera.Location).IsTiny()) Camera.Direction = targetLocation - Camera.Location;
            Camera.Target = targetLocation;
            ParentView.Redraw();
            return true;
        }

        /// <summary>One of Rhino's standard views: three parallel ones looking along the axes, and a perspective from the front right.</summary>
        public bool SetProjection(DefinedViewportProjection projection, string viewName, bool updateConstructionPlane)
        {
            ViewportInfo c = Camera;
            Vector3d back, up = Vector3d.ZAxis;
            Plane plane = Plane.WorldXY;
            switch (projection)
            {
                case DefinedViewportProjection.Top: back = Vector3d.ZAxis; up = Vector3d.YAxis; break;
                case DefinedViewportProjection.Front: back = -Vector3d.YAxis; plane = new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis); break;
                case DefinedViewportProjection.Right: back = Vector3d.XAxis; plane = new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis); break;
                case DefinedViewportProjection.Perspective: back = new Vector3d(50, -70, 45); break;
                default: return false;
            }
            bool parallel = projection != DefinedViewportProjection.Perspective;
            double distance = parallel ? 1000 : back.Length;
            back.Unitize();
            c.Parallel = parallel;
            c.Target = Point3d.Origin;
            c.Location = Point3d.Origin + back * distance;
            c.Direction = -back;
            c.Up = up;
            // 30 units above and below in a parallel view; a 50 mm lens (0.24 across the smaller side at the near plane) in perspective.
            double half = parallel ? 30 : 0.24;
            c.SetFrustum(-half, half, -half, half, 1, parallel ? 2000 : 10000);
            c.FrustumAspect = (double)c.Width / c.Height;
            if (viewName != null) Name = viewName;
            if (updateConstructionPlane) SetConstructionPlane(new ConstructionPlane { Plane = plane, Name = viewName ?? "" });
            ParentView.Redraw();
            return true;
        }

        public Plane ConstructionPlane() => planes[planes.Count - 1].Plane;
        public ConstructionPlane GetConstructionPlane() => planes[planes.Count - 1].Copy();

        public bool SetConstructionPlane(ConstructionPlane cplane)
        {
            if (cplane == null) return false;
            planes[planes.Count - 1] = cplane.Copy();
            ParentView.Redraw();
            return true;
        }

        /// <summary>The plane goes on top of the viewport's stack of planes, the one in use before it kept under it.</summary>
        public bool PushConstructionPlane(ConstructionPlane cplane)
        {
            if (cplane == null) return false;
            planes.Add(cplane.Copy());
            ParentView.Redraw();
            return true;
        }
    }
}
