// Stand-in for RhinoCommon's GeometryBase and Point (Rhino.Geometry); Rhino3dm, on NuGet, lacks members the plug-in calls, so they are written here.
namespace Rhino.Geometry;

public abstract class GeometryBase
{
    // accurate asks for the tightest box; each geometry here gives its exact box either way.
    public abstract BoundingBox GetBoundingBox(bool accurate);
}

public class Point : GeometryBase
{
    public Point(Point3d location) { Location = location; }

    public Point3d Location { get; set; }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
}
