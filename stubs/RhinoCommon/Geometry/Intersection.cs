// Stand-in for RhinoCommon's Intersection (Rhino.Geometry.Intersect); Rhino3dm, on NuGet, lacks members the plug-in calls, so it is written here.
using System;

namespace Rhino.Geometry.Intersect;

public static class Intersection
{
    // Where the endless line meets the plane, as a parameter on the line; false when the line
    // runs along the plane.
    public static bool LinePlane(Line line, Plane plane, out double lineParameter)
    {
        double facing = line.Direction * plane.Normal;
        lineParameter = 0;
        if (Math.Abs(facing) <= 1e-12 * line.Length) return false;
        lineParameter = (plane.Origin - line.From) * plane.Normal / facing;
        return true;
    }

    // The span of the endless line inside the box, grown on every side by a positive tolerance.
    public static bool LineBox(Line line, BoundingBox box, double tolerance, out Interval lineParameters)
    {
        lineParameters = new Interval(0, 0);
        if (!box.IsValid || !line.IsValid) return false;
        if (tolerance > 0) box.Inflate(tolerance);
        double enter = double.NegativeInfinity, leave = double.PositiveInfinity;
        double[] from = { line.From.X, line.From.Y, line.From.Z }, toward = { line.Direction.X, line.Direction.Y, line.Direction.Z };
        double[] low = { box.Min.X, box.Min.Y, box.Min.Z }, high = { box.Max.X, box.Max.Y, box.Max.Z };
        for (int axis = 0; axis < 3; axis++)
        {
            if (toward[axis] == 0)
            {
                // Parallel to this pair of sides: inside them all along, or never.
                if (from[axis] < low[axis] || from[axis] > high[axis]) return false;
                continue;
            }
            double a = (low[axis] - from[axis]) / toward[axis], b = (high[axis] - from[axis]) / toward[axis];
            enter = Math.Max(enter, Math.Min(a, b));
            leave = Math.Min(leave, Math.Max(a, b));
        }
        if (enter > leave) return false;
        lineParameters = new Interval(enter, leave);
        return true;
    }

    // The first place the ray meets a face of the mesh, in lengths of its direction; -1 for none.
    public static double MeshRay(Mesh mesh, Ray3d ray)
    {
        double first = -1;
        for (int f = 0; f < mesh.Faces.Count; f++)
            foreach (var (a, b, c) in mesh.Triangles(f))
            {
                // Möller-Trumbore: solve position + t·direction = a + u·(b − a) + v·(c − a).
                Vector3d ab = b - a, ac = c - a;
                Vector3d p = Vector3d.CrossProduct(ray.Direction, ac);
                double det = ab * p;
                if (Math.Abs(det) <= 1e-12 * ab.Length * ac.Length * ray.Direction.Length) continue;   // parallel to the face
                Vector3d s = ray.Position - a;
                double u = s * p / det;
                if (u < 0 || u > 1) continue;
                Vector3d q = Vector3d.CrossProduct(s, ab);
                double v = ray.Direction * q / det;
                if (v < 0 || u + v > 1) continue;
                double t = ac * q / det;
                if (t >= 0 && (first < 0 || t < first)) first = t;
            }
        return first;
    }
}
