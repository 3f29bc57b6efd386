// Stand-in for Rhino's document objects (Rhino.DocObjects): objects and their attributes, layers, named views, cameras and construction planes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100, TextDot = 0x2000,
        SubD = 0x40000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF
    }

    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

    public class ObjectAttributes
    {
        Dictionary<string, string> strings = new Dictionary<string, string>();

        public Guid ObjectId { get; set; }
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public ObjectMode Mode { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.strings = new Dictionary<string, string>(strings);
            return copy;
        }

        public string GetUserString(string key) => strings.TryGetValue(key, out string value) ? value : null;

        /// <summary>A null value removes the key.</summary>
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) strings.Remove(key); else strings[key] = value;
            return true;
        }

        public NameValueCollection GetUserStrings()
        {
            var all = new NameValueCollection();
            foreach (var pair in strings) all.Add(pair.Key, pair.Value);
            return all;
        }

        /// <summary>The colour the object is drawn in: its own, or its layer's.</summary>
        public Color DrawColor(RhinoDoc document)
        {
            if (ColorSource == ObjectColorSource.ColorFromObject || document == null) return ObjectColor;
            return LayerIndex >= 0 && LayerIndex < document.Layers.Count ? document.Layers[LayerIndex].Color : Color.Black;
        }
    }

    public class RhinoObject
    {
        static uint serials;
        internal int Selected;

        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes;
            RuntimeSerialNumber = ++serials;
        }

        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public uint RuntimeSerialNumber { get; }
        public Guid Id => Attributes.ObjectId;
        public string Name => Attributes.Name;
        public bool IsDeleted { get; internal set; }
        public bool IsHidden => Attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => Attributes.Mode == ObjectMode.Locked;
        public bool GripsOn => false;

        public ObjectType ObjectType =>
            Geometry is Curve ? ObjectType.Curve : Geometry is Geometry.Point ? ObjectType.Point : Geometry is Brep ? ObjectType.Brep
            : Geometry is Mesh ? ObjectType.Mesh : Geometry is Surface ? ObjectType.Surface : Geometry is SubD ? ObjectType.SubD : ObjectType.None;

        /// <summary>0 when not selected, 1 when selected.</summary>
        public int IsSelected(bool checkSubObjects) => Selected;

        public int IsHighlighted(bool checkSubObjects) => Selected;

        /// <summary>The meshes Rhino made to show the object; none are made here until something renders it.</summary>
        public Mesh[] GetMeshes(MeshType meshType) => Geometry is Mesh mesh ? new[] { mesh } : new Mesh[0];

        /// <summary>Drawn on screen and picked: not deleted, not hidden, on a layer shown with all its parents.</summary>
        internal bool Visible => !IsDeleted && !IsHidden && Document.Layers.Shown(Attributes.LayerIndex);
    }

    public class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool VisibleFilter { get; set; }
        public bool IncludeLights { get; set; }
        public int LayerIndexFilter { get; set; } = -1;

        internal bool Takes(RhinoObject obj)
        {
            if (obj.IsDeleted && !DeletedObjects) return false;
            if ((ObjectTypeFilter & obj.ObjectType) == 0) return false;
            if (LayerIndexFilter >= 0 && obj.Attributes.LayerIndex != LayerIndexFilter) return false;
            if (VisibleFilter && !obj.Visible) return false;
            return obj.IsHidden ? HiddenObjects : obj.IsLocked ? LockedObjects : NormalObjects;
        }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            RhinoObject = obj; OldAttributes = oldAttributes; NewAttributes = newAttributes;
        }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }

    /// <summary>A layer; one got from the document's table is the document's own, and a change to it is a change to the table.</summary>
    public class Layer
    {
        string name = "";
        Color color = Color.Black;
        bool visible = true, locked;
        Guid parent;
        internal Tables.LayerTable Table;
        internal bool? PersistentVisibility;

        public static Layer GetDefaultLayerProperties() => new Layer();

        public Guid Id { get; internal set; }
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
        public bool IsReference => false;

        public string Name { get => name; set => Change(() => name = value ?? ""); }
        public Color Color { get => color; set => Change(() => color = value); }
        public bool IsVisible { get => visible; set => Change(() => visible = value); }
        public bool IsLocked { get => locked; set => Change(() => locked = value); }
        public Guid ParentLayerId { get => parent; set => Change(() => parent = value); }

        /// <summary>The visibility the layer takes back when its hidden parent is shown again.</summary>
        public void SetPersistentVisibility(bool persistentVisibility) => Change(() => PersistentVisibility = persistentVisibility);

        public string FullPath
        {
            get
            {
                Layer up = Table?.ById(parent);
                return up != null ? up.FullPath + "::" + name : name;
            }
        }

        public Layer[] GetChildren()
        {
            Layer[] children = Table?.Where(l => l.parent == Id && Id != Guid.Empty).ToArray();
            return children == null || children.Length == 0 ? null : children;
        }

        /// <summary>Whether this layer lies anywhere under the given one.</summary>
        public bool IsChildOf(int layerIndex)
        {
            for (Layer up = Table?.ById(parent); up != null; up = Table.ById(up.parent))
                if (up.Index == layerIndex) return true;
            return false;
        }

        internal Layer Copy() => (Layer)MemberwiseClone();

        internal void Restore(Layer state)
        {
            name = state.name; color = state.color; visible = state.visible; locked = state.locked;
            parent = state.parent; PersistentVisibility = state.PersistentVisibility;
        }

        void Change(Action change)
        {
            Layer before = Copy();
            change();
            Table?.Modified(this, before);
        }
    }

    /// <summary>A construction plane: the plane a viewport draws and snaps on.</summary>
    public class ConstructionPlane
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string Name { get; set; } = "";
        internal ConstructionPlane Copy() => (ConstructionPlane)MemberwiseClone();
    }

    /// <summary>A named view: a camera kept under a name in the document.</summary>
    public class ViewInfo
    {
        internal ViewInfo(string name, ViewportInfo viewport) { Name = name; Viewport = viewport; NamedViewId = Guid.NewGuid(); }
        public string Name { get; set; }
        public Guid NamedViewId { get; }
        public ViewportInfo Viewport { get; }
    }

    /// <summary>
    /// A camera: where it stands, where it looks and which way is up, and its frustum (left, right, bottom, top
    /// at the near plane, near and far), parallel or perspective, shown on a screen port of so many pixels.
    /// </summary>
    public class ViewportInfo : IDisposable
    {
        internal Point3d Location, Target;
        internal Vector3d Direction = new Vector3d(0, 0, -1), Up = Vector3d.YAxis;
        internal double Left = -1, Right = 1, Bottom = -1, Top = 1, Near = 1, Far = 1000;
        internal bool Parallel = true;
        internal int Width = 800, Height = 600;

        public ViewportInfo() { }

        public ViewportInfo(RhinoViewport rhinoViewport) => CopyFrom(rhinoViewport.Camera, true);

        internal ViewportInfo(ViewportInfo other) => CopyFrom(other, true);

        internal void CopyFrom(ViewportInfo other, bool port)
        {
            Location = other.Location; Target = other.Target; Direction = other.Direction; Up = other.Up;
            Left = other.Left; Right = other.Right; Bottom = other.Bottom; Top = other.Top; Near = other.Near; Far = other.Far;
            Parallel = other.Parallel;
            if (port) { Width = other.Width; Height = other.Height; }
        }

        public bool IsParallelProjection => Parallel;
        public bool IsPerspectiveProjection => !Parallel;
        public Point3d CameraLocation => Location;
        public Vector3d CameraDirection => Direction;
        public Vector3d CameraUp => Up;
        public Point3d TargetPoint { get => Target; set => Target = value; }
        public double FrustumLeft => Left;
        public double FrustumRight => Right;
        public double FrustumBottom => Bottom;
        public double FrustumTop => Top;
        public double FrustumNear => Near;
        public double FrustumFar => Far;
        public double FrustumMinimumDiameter => Math.Min(Math.Abs(Right - Left), Math.Abs(Top - Bottom));

        /// <summary>Width over height; setting it keeps the view angle across the smaller side and the frustum's centre.</summary>
        public double FrustumAspect
        {
            get => (Right - Left) / (Top - Bottom);
            set
            {
                if (!(value > 0)) return;
                double half = FrustumMinimumDiameter / 2, x = (Left + Right) / 2, y = (Bottom + Top) / 2;
                double w = value >= 1 ? half * value : half, h = value >= 1 ? half : half / value;
                Left = x - w; Right = x + w; Bottom = y - h; Top = y + h;
            }
        }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            left = Left; right = Right; bottom = Bottom; top = Top; nearDistance = Near; farDistance = Far;
            return Right > Left && Top > Bottom;
        }

        public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
        {
            if (!(right > left && top > bottom && nearDistance > 0 && farDistance > nearDistance)) return false;
            Left = left; Right = right; Bottom = bottom; Top = top; Near = nearDistance; Far = farDistance;
            return true;
        }

        public bool SetCameraLocation(Point3d location) { Location = location; return location.IsValid; }

        public bool SetCameraDirection(Vector3d direction)
        {
            if (direction.IsTiny()) return false;
            Direction = direction;
            return true;
        }

        public bool SetCameraUp(Vector3d up)
        {
            if (up.IsTiny()) return false;
            Up = up;
            return true;
        }

        /// <summary>A perspective becomes parallel, showing as much as it showed at the target's depth.</summary>
        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            if (Parallel) return true;
            Vector3d toward = Direction; toward.Unitize();
            double depth = (Target - Location) * toward;
            double grow = depth > Near ? depth / Near : 1;
            Left *= grow; Right *= grow; Bottom *= grow; Top *= grow;
            if (symmetricFrustum) { double w = (Right - Left) / 2, h = (Top - Bottom) / 2; Left = -w; Right = w; Bottom = -h; Top = h; }
            Parallel = true;
            return true;
        }

        public void Dispose() { }

        /// <summary>The camera's axes: X to the right, Y up and Z toward the viewer.</summary>
        internal void Frame(out Vector3d x, out Vector3d y, out Vector3d z)
        {
            z = -Direction; z.Unitize();
            x = Vector3d.CrossProduct(Up, z);
            if (!x.Unitize()) { x = Vector3d.CrossProduct(Vector3d.ZAxis, z); if (!x.Unitize()) x = Vector3d.XAxis; }
            y = Vector3d.CrossProduct(z, x);
        }

        /// <summary>A world point in screen pixels (y down), and its depth in front of the camera.</summary>
        internal Point2d ToScreen(Point3d point, out double depth)
        {
            Frame(out Vector3d x, out Vector3d y, out Vector3d z);
            Vector3d v = point - Location;
            depth = -(v * z);
            double u = v * x, w = v * y;
            if (!Parallel) { u *= Near / depth; w *= Near / depth; }
            return new Point2d((u - Left) / (Right - Left) * Width, (Top - w) / (Top - Bottom) * Height);
        }

        /// <summary>The line through a pixel from the near plane to the far plane.</summary>
        internal Line FromScreen(double px, double py)
        {
            Frame(out Vector3d x, out Vector3d y, out Vector3d z);
            double u = Left + px / Width * (Right - Left), w = Top - py / Height * (Top - Bottom);
            Vector3d across = x * u + y * w;
            return Parallel
                ? new Line(Location + across - z * Near, Location + across - z * Far)
                : new Line(Location + across - z * Near, Location + across * (Far / Near) - z * Far);
        }

        /// <summary>Pixels per world unit at a point; none at or behind a perspective camera.</summary>
        internal bool Scale(Point3d point, out double pixelsPerUnit)
        {
            pixelsPerUnit = Width / (Right - Left);
            if (Parallel) return true;
            ToScreen(point, out double depth);
            if (!(depth > 0)) { pixelsPerUnit = 0; return false; }
            pixelsPerUnit *= Near / depth;
            return true;
        }
    }
}
