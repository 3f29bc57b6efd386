// Stand-in for RhinoCommon's curves (Rhino.Geometry): Curve, PolylineCurve and Polyline; Rhino3dm, on NuGet, lacks members the plug-in calls, so they are written here.
using System.Collections.Generic;

namespace Rhino.Geometry;

public abstract class Curve : GeometryBase
{
    // The curve's points when it is a polyline.
    public virtual bool TryGetPolyline(out Polyline polyline)
    {
        polyline = null;
        return false;
    }

    // A polyline within tolerance of the curve. A polyline is its own; any other curve has
    // no approximation here and gives null.
    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        => TryGetPolyline(out Polyline polyline) ? new PolylineCurve(polyline) : null;
}

public class PolylineCurve : Curve
{
    private readonly Polyline points;

    public PolylineCurve(IEnumerable<Point3d> points) { this.points = new Polyline(points); }

    public override bool TryGetPolyline(out Polyline polyline)
    {
        polyline = new Polyline(points);
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(points);
}

public class Polyline : List<Point3d>
{
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> points) : base(points) { }
}
