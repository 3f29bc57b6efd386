// Stand-in for RhinoCommon's Transform (Rhino.Geometry), a 4x4 matrix on column points; Rhino3dm, on NuGet, lacks members the plug-in calls, so it is written here.
using System;

namespace Rhino.Geometry;

public struct Transform
{
    public double M00 { get; set; } public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
    public double M10 { get; set; } public double M11 { get; set; } public double M12 { get; set; } public double M13 { get; set; }
    public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } public double M23 { get; set; }
    public double M30 { get; set; } public double M31 { get; set; } public double M32 { get; set; } public double M33 { get; set; }

    /// <summary>
    /// This indexer can only be read, whereas RhinoCommon's Transform indexer also has a setter.
    /// </summary>
    public double this[int row, int column] => (row * 4 + column) switch
    {
        0 => M00, 1 => M01, 2 => M02, 3 => M03, 4 => M10, 5 => M11, 6 => M12, 7 => M13,
        8 => M20, 9 => M21, 10 => M22, 11 => M23, 12 => M30, 13 => M31, 14 => M32, 15 => M33,
        _ => throw new IndexOutOfRangeException()
    };

    public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

    public static Transform Translation(Vector3d motion)
    {
        Transform xform = Identity;
        xform.M03 = motion.X; xform.M13 = motion.Y; xform.M23 = motion.Z;
        return xform;
    }

    // Scales about anchor, which stays where it is.
    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
        Transform xform = Identity;
        xform.M00 = xform.M11 = xform.M22 = scaleFactor;
        xform.M03 = (1 - scaleFactor) * anchor.X; xform.M13 = (1 - scaleFactor) * anchor.Y; xform.M23 = (1 - scaleFactor) * anchor.Z;
        return xform;
    }

    // a * b applies b first, then a.
    public static Transform operator *(Transform a, Transform b)
    {
        double At(int i, int j) => a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
        return new Transform
        {
            M00 = At(0, 0), M01 = At(0, 1), M02 = At(0, 2), M03 = At(0, 3),
            M10 = At(1, 0), M11 = At(1, 1), M12 = At(1, 2), M13 = At(1, 3),
            M20 = At(2, 0), M21 = At(2, 1), M22 = At(2, 2), M23 = At(2, 3),
            M30 = At(3, 0), M31 = At(3, 1), M32 = At(3, 2), M33 = At(3, 3)
        };
    }

    public static Point3d operator *(Transform m, Point3d point)
    {
        double x = point.X, y = point.Y, z = point.Z;
        double w = m.M30 * x + m.M31 * y + m.M32 * z + m.M33;
        if (w == 0) w = 1;
        return new Point3d((m.M00 * x + m.M01 * y + m.M02 * z + m.M03) / w,
            (m.M10 * x + m.M11 * y + m.M12 * z + m.M13) / w,
            (m.M20 * x + m.M21 * y + m.M22 * z + m.M23) / w);
    }
}
