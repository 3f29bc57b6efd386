// Stand-in for RhinoCommon's Plane (Rhino.Geometry); Rhino3dm, on NuGet, lacks members the plug-in calls, so it is written here.
namespace Rhino.Geometry;

public struct Plane
{
    // A plane through origin facing normal; its X axis is level (world Z × normal), or the
    // world X axis when the normal is upright, and Y completes a right-handed frame.
    public Plane(Point3d origin, Vector3d normal)
    {
        Vector3d z = normal;
        z.Unitize();
        Vector3d x = Vector3d.CrossProduct(Vector3d.ZAxis, z);
        if (!x.Unitize()) x = z.Z < 0 ? -Vector3d.XAxis : Vector3d.XAxis;
        Origin = origin;
        XAxis = x;
        YAxis = Vector3d.CrossProduct(z, x);
        ZAxis = z;
    }

    // X along xDirection; Y is yDirection made square to it; Z = X × Y.
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        Vector3d x = xDirection;
        x.Unitize();
        Vector3d y = yDirection - x * (yDirection * x);
        y.Unitize();
        Origin = origin;
        XAxis = x;
        YAxis = y;
        ZAxis = Vector3d.CrossProduct(x, y);
    }

    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public Vector3d Normal => ZAxis;

    public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
}
