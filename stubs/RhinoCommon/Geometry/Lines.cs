// Stand-in for RhinoCommon's Line, Ray3d and Interval (Rhino.Geometry); Rhino3dm, on NuGet, lacks members the plug-in calls, so they are written here.
namespace Rhino.Geometry;

public struct Line
{
    public Line(Point3d from, Point3d to) { From = from; To = to; }

    public Point3d From { get; set; }
    public Point3d To { get; set; }

    public Vector3d Direction => To - From;
    public double Length => Direction.Length;
    public bool IsValid => From.IsValid && To.IsValid && From != To;

    // 0 is From and 1 is To; the line runs on past both.
    public Point3d PointAt(double t) => From + Direction * t;

    public void Flip() { Point3d from = From; From = To; To = from; }
}

public struct Ray3d
{
    public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }

    public Point3d Position { get; }
    public Vector3d Direction { get; }

    // Parameters count in lengths of Direction.
    public Point3d PointAt(double t) => Position + Direction * t;
}

public struct Interval
{
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

    public double T0 { get; set; }
    public double T1 { get; set; }
}
