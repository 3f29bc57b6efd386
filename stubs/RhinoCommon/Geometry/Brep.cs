// Stand-in for RhinoCommon's Brep and Surface (Rhino.Geometry), for breps with flat rectangular faces such as boxes; Rhino3dm, on NuGet, lacks members the plug-in calls, so they are written here.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry;

public class Brep : GeometryBase
{
    // Each face: a rectangle from Corner along U and V, with U × V pointing out of the solid.
    internal readonly List<(Point3d Corner, Vector3d U, Vector3d V)> Sides = new List<(Point3d Corner, Vector3d U, Vector3d V)>();

    // The six faces of the box; null for a box that is not valid.
    public static Brep CreateFromBox(BoundingBox box)
    {
        if (!box.IsValid) return null;
        Point3d min = box.Min, max = box.Max;
        Vector3d x = Vector3d.XAxis * (max.X - min.X), y = Vector3d.YAxis * (max.Y - min.Y), z = Vector3d.ZAxis * (max.Z - min.Z);
        var brep = new Brep();
        brep.Sides.Add((min, y, x));
        brep.Sides.Add((min + z, x, y));
        brep.Sides.Add((min, x, z));
        brep.Sides.Add((min + y, z, x));
        brep.Sides.Add((min, z, y));
        brep.Sides.Add((min + x, y, z));
        return brep;
    }

    // The nearest point on the faces, with the face's index, its parameters there (distances
    // along U and V) and its outward normal. False when there are no faces, or when a positive
    // maximumDistance is not reached.
    public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t,
        double maximumDistance, out Vector3d normal)
    {
        closestPoint = Point3d.Origin;
        ci = new ComponentIndex(ComponentIndexType.InvalidType, -1);
        s = t = 0;
        normal = Vector3d.Unset;
        double nearest = double.MaxValue;
        for (int i = 0; i < Sides.Count; i++)
        {
            var side = Sides[i];
            double uLength = side.U.Length, vLength = side.V.Length;
            if (!(uLength > 0) || !(vLength > 0)) continue;
            Vector3d offset = testPoint - side.Corner;
            double along = Math.Max(0, Math.Min(1, offset * side.U / (uLength * uLength)));
            double across = Math.Max(0, Math.Min(1, offset * side.V / (vLength * vLength)));
            Point3d on = side.Corner + side.U * along + side.V * across;
            double distance = on.DistanceTo(testPoint);
            if (distance >= nearest) continue;
            nearest = distance;
            closestPoint = on;
            ci = new ComponentIndex(ComponentIndexType.BrepFace, i);
            s = along * uLength;
            t = across * vLength;
            normal = Vector3d.CrossProduct(side.U, side.V);
            normal.Unitize();
        }
        return ci.Index >= 0 && !(maximumDistance > 0 && nearest > maximumDistance);
    }

    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var corners = new List<Point3d>();
        foreach (var side in Sides) corners.AddRange(new[] { side.Corner, side.Corner + side.U, side.Corner + side.V, side.Corner + side.U + side.V });
        return new BoundingBox(corners);
    }
}

public abstract class Surface : GeometryBase
{
    public abstract Brep ToBrep();
}

public struct ComponentIndex
{
    public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }

    public ComponentIndexType ComponentIndexType { get; }
    public int Index { get; }
}

public enum ComponentIndexType { InvalidType = 0, BrepFace = 3 }
