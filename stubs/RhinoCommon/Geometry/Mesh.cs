// Stand-in for RhinoCommon's Mesh and its meshing types (Rhino.Geometry); Rhino3dm, on NuGet, lacks members the plug-in calls, so they are written here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

public class Mesh : GeometryBase
{
    // Each face is four vertex indices; a triangle repeats its third, as Rhino's do.
    internal readonly List<Point3d> Vertices = new List<Point3d>();
    internal readonly List<int[]> Faces = new List<int[]>();

    public Mesh() { }

    // A box meshed as a grid of xCount by yCount by zCount quads on its sides.
    public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount)
    {
        Brep brep = Brep.CreateFromBox(box);
        if (brep == null || xCount < 1 || yCount < 1 || zCount < 1) return null;
        int Count(Vector3d edge) => edge.X != 0 ? xCount : edge.Y != 0 ? yCount : zCount;
        var mesh = new Mesh();
        foreach (var side in brep.Sides) mesh.AddGrid(side.Corner, side.U, side.V, Count(side.U), Count(side.V));
        return mesh;
    }

    // One mesh for each face of the brep. Its faces are flat, so one quad meshes each exactly.
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
        return brep.Sides.Select(side =>
        {
            var mesh = new Mesh();
            mesh.AddGrid(side.Corner, side.U, side.V, 1, 1);
            return mesh;
        }).ToArray();
    }

    // No SubD is ever made in this stand-in, so there is none to mesh.
    public static Mesh CreateFromSubD(SubD subd, int displayDensity)
        => throw new NotSupportedException("SubD objects are not part of the Rhino stand-in.");

    // The point of the mesh nearest testPoint, with its face's normal, and the face's index;
    // -1 when the mesh is empty or, with a positive maximumDistance, nothing lies that near.
    public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, out Vector3d normalAtPoint, double maximumDistance)
    {
        pointOnMesh = testPoint;
        normalAtPoint = Vector3d.Unset;
        int found = -1;
        double nearest = double.MaxValue;
        for (int f = 0; f < Faces.Count; f++)
        {
            foreach (var (a, b, c) in Triangles(f))
            {
                Point3d on = OnTriangle(testPoint, a, b, c);
                double distance = on.DistanceTo(testPoint);
                if (distance >= nearest) continue;
                nearest = distance;
                found = f;
                pointOnMesh = on;
                normalAtPoint = Vector3d.CrossProduct(b - a, c - a);
                normalAtPoint.Unitize();
            }
        }
        if (found >= 0 && maximumDistance > 0 && nearest > maximumDistance) return -1;
        return found;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices);

    // A face's triangles: a quad is split along its first diagonal.
    internal IEnumerable<(Point3d, Point3d, Point3d)> Triangles(int face)
    {
        int[] v = Faces[face];
        yield return (Vertices[v[0]], Vertices[v[1]], Vertices[v[2]]);
        if (v[3] != v[2]) yield return (Vertices[v[0]], Vertices[v[2]], Vertices[v[3]]);
    }

    // A rectangle from corner along u and v, cut into uCount by vCount quads that face u × v.
    private void AddGrid(Point3d corner, Vector3d u, Vector3d v, int uCount, int vCount)
    {
        int first = Vertices.Count;
        for (int j = 0; j <= vCount; j++)
            for (int i = 0; i <= uCount; i++)
                Vertices.Add(corner + u * ((double)i / uCount) + v * ((double)j / vCount));
        for (int j = 0; j < vCount; j++)
            for (int i = 0; i < uCount; i++)
            {
                int at = first + j * (uCount + 1) + i;
                Faces.Add(new[] { at, at + 1, at + uCount + 2, at + uCount + 1 });
            }
    }

    private static Point3d OnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
    {
        Vector3d normal = Vector3d.CrossProduct(b - a, c - a);
        double square = normal * normal;
        if (square > 0)
        {
            // Dropped onto the triangle's plane; kept when it falls inside all three edges.
            Point3d q = p - normal * (((p - a) * normal) / square);
            if (Vector3d.CrossProduct(b - a, q - a) * normal >= 0 && Vector3d.CrossProduct(c - b, q - b) * normal >= 0
                && Vector3d.CrossProduct(a - c, q - c) * normal >= 0) return q;
        }
        // Else the nearest point of its edges.
        Point3d best = OnSegment(p, a, b);
        foreach (Point3d on in new[] { OnSegment(p, b, c), OnSegment(p, c, a) })
            if (on.DistanceTo(p) < best.DistanceTo(p)) best = on;
        return best;
    }

    private static Point3d OnSegment(Point3d p, Point3d a, Point3d b)
    {
        Vector3d d = b - a;
        double square = d * d;
        return square > 0 ? a + d * Math.Max(0, Math.Min(1, ((p - a) * d) / square)) : a;
    }
}

public class MeshingParameters
{
    // Rhino's coarse, quick settings. The faces meshed here are flat, so every setting meshes them alike.
    public static MeshingParameters FastRenderMesh => new MeshingParameters();
}

public enum MeshType { Default = 0, Render = 1 }

// Rhino's subdivision surfaces; none is made in this stand-in, the type lets the plug-in test for one.
public abstract class SubD : GeometryBase { }
