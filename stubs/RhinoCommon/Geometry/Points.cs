// Stand-in for RhinoCommon's points and vectors (Rhino.Geometry); Rhino3dm, on NuGet, lacks members the plug-in calls, so they are written here.
using System;
using System.Globalization;

namespace Rhino.Geometry;

/// <summary>
/// Value types for 3D points and vectors, with minimal 2D ones, that combine through operators:
/// subtracting two points gives a Vector3d, and adding or subtracting a vector moves a point.
/// Validity in both 3D types rests on the shared Valid check, which rejects the unset value, NaN
/// and infinity; Unitize consults it, so Vector3d.Unset is never scaled.
/// </summary>
public struct Point3d
{
    // Rhino's unset value: a coordinate holding it is not valid.
    internal const double UnsetValue = -1.23432101234321e+308;

    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Point3d Origin => new Point3d(0, 0, 0);

    public bool IsValid => Valid(X) && Valid(Y) && Valid(Z);

    public double DistanceTo(Point3d other) => (other - this).Length;

    public bool EpsilonEquals(Point3d other, double epsilon)
        => Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;

    internal static bool Valid(double value) => value != UnsetValue && !double.IsNaN(value) && !double.IsInfinity(value);

    public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
    public static Point3d operator -(Point3d point, Vector3d vector) => new Point3d(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);

    public override bool Equals(object obj) => obj is Point3d other && this == other;
    public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 31 ^ Z.GetHashCode() * 961;
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public static Vector3d Unset => new Vector3d(Point3d.UnsetValue, Point3d.UnsetValue, Point3d.UnsetValue);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public bool IsValid => Point3d.Valid(X) && Point3d.Valid(Y) && Point3d.Valid(Z);

    // Tiny when every component is within Rhino's zero tolerance, 2^-32.
    public bool IsTiny() => Math.Abs(X) <= 2.3283064365386963e-10 && Math.Abs(Y) <= 2.3283064365386963e-10 && Math.Abs(Z) <= 2.3283064365386963e-10;

    // Scales to length 1; an invalid or zero vector is left as it is and gives false.
    public bool Unitize()
    {
        double length = Length;
        if (!IsValid || !(length > 0)) return false;
        X /= length; Y /= length; Z /= length;
        return true;
    }

    public bool EpsilonEquals(Vector3d other, double epsilon)
        => Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;

    public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static Vector3d operator -(Vector3d vector) => new Vector3d(-vector.X, -vector.Y, -vector.Z);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    // The dot product.
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator *(Vector3d vector, double factor) => new Vector3d(vector.X * factor, vector.Y * factor, vector.Z * factor);
    public static Vector3d operator *(double factor, Vector3d vector) => vector * factor;

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }

    public double X { get; set; }
    public double Y { get; set; }

    public double DistanceTo(Point2d other) => Math.Sqrt((other.X - X) * (other.X - X) + (other.Y - Y) * (other.Y - Y));

    public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
    public static Point2d operator +(Point2d point, Vector2d vector) => new Point2d(point.X + vector.X, point.Y + vector.Y);
}

public struct Vector2d
{
    public Vector2d(double x, double y) { X = x; Y = y; }

    public double X { get; set; }
    public double Y { get; set; }

    public static Vector2d operator *(Vector2d vector, double factor) => new Vector2d(vector.X * factor, vector.Y * factor);
}
