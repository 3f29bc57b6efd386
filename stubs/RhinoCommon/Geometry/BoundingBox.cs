// Stand-in for RhinoCommon's BoundingBox (Rhino.Geometry); Rhino3dm, on NuGet, lacks members the plug-in calls, so it is written here.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry;

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    // The smallest box around the points; none gives the empty box.
    public BoundingBox(IEnumerable<Point3d> points) : this(Empty.Min, Empty.Max)
    {
        foreach (Point3d point in points) Union(new BoundingBox(point, point));
    }

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    // Min above Max on X: valid for nothing.
    public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public Vector3d Diagonal => Max - Min;

    // Moves each side out by amount.
    public void Inflate(double amount)
    {
        if (!IsValid) return;
        Vector3d by = new Vector3d(amount, amount, amount);
        Min -= by;
        Max += by;
    }

    // Grows to hold other as well; an invalid box takes other as it is.
    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid) { this = other; return; }
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    // Becomes the box around its eight corners moved by xform.
    public bool Transform(Transform xform)
    {
        if (!IsValid) return false;
        var corners = new List<Point3d>();
        foreach (double x in new[] { Min.X, Max.X })
        foreach (double y in new[] { Min.Y, Max.Y })
        foreach (double z in new[] { Min.Z, Max.Z })
            corners.Add(xform * new Point3d(x, y, z));
        this = new BoundingBox(corners);
        return IsValid;
    }
}
