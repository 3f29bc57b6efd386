using System.Collections.Generic;
using System;
using Rhino.Geometry;

namespace RhinoSketchingTool
{
    /// <summary>
    /// The shape a drawn stroke looks like being traced: a straight line, a
    /// rectangle or an ellipse, recognised from the stroke's screen points.
    /// 
    /// A stroke whose ends lie nearly as far apart as its length is a line if no
    /// point bulges far from it. A stroke that comes back near where it began is
    /// a rectangle where its points hug its bounding box and reach each corner,
    /// or an ellipse where they lie near the ellipse inscribed in that box and
    /// enclose enough of it. Anything else is nought.
    ///
    /// The points given are the stroke's in its viewport, at least three.
    /// </summary>
    internal static class ShapeRecognition
    {
        internal static double Distance(Point2d a, Point2d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Gives null where there are fewer than three points or no shape fits. A line has as many
        /// points as the stroke; a rectangle or ellipse always has 65.
        /// </summary>
        internal static Point2d[] Recognize(Point2d[] screen)
        {
            if (screen == null || screen.Length < 3)
                return null;
            double length = 0;
            for (int i = 1; i < screen.Length; i++)
                length += Distance(screen[i], screen[i - 1]);
            var begin = screen[0];
            var end = screen[screen.Length - 1];
            double gap = Distance(begin, end);
            // Too short to be any shape.
            if (length < 14)
                return null;
            var result = new List<Point2d>();
            // The ends lie at more than 88% of the path length apart, so the stroke is close to
            // straight.
            if (gap > length * 0.88)
            {
                var direction = end - begin;
                double bulge = 0;
                foreach (var p in screen)
                    bulge = Math.Max(bulge, Math.Abs(direction.X * (p.Y - begin.Y)
                        - direction.Y * (p.X - begin.X)) / gap);
                // For a gap of 200 pixels the limit is max(3, 7) = 7 pixels.
                if (bulge > Math.Max(3, gap * 0.035))
                    return null;
                for (int i = 0; i < screen.Length; i++)
                    result.Add(begin + direction * ((double)i / (screen.Length - 1)));
                return result.ToArray();
            }
            double left = begin.X, right = begin.X, low = begin.Y, high = begin.Y;
            foreach (var p in screen)
            {
                left = Math.Min(left, p.X);
                right = Math.Max(right, p.X);
                low = Math.Min(low, p.Y);
                high = Math.Max(high, p.Y);
            }
            double width = right - left, height = high - low;
            double span = Math.Min(width, height);
            // The stroke must be closed to within max(12, a quarter of the shorter side): for a
            // 100-pixel side that is 25 pixels.
            if (span < 14 || gap > Math.Max(12, span * 0.25))
                return null;
            double midX = (left + right) / 2, midY = (low + high) / 2;
            double circleOff = 0, frameOff = 0, turn = 0;
            var corner = new Point2d[] { new Point2d(left, low), new Point2d(right, low),
                new Point2d(right, high), new Point2d(left, high) };
            var near = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue };
            for (int i = 0; i < screen.Length; i++)
            {
                var p = screen[i];
                var next = screen[(i + 1) % screen.Length];
                // Scaled so that the ellipse inscribed in the box becomes the unit circle. Width
                // and height cannot be zero here, since span is at least 14.
                double px = (p.X - midX) / (width / 2), py = (p.Y - midY) / (height / 2);
                circleOff += Math.Abs(Math.Sqrt(px * px + py * py) - 1);
                frameOff += Math.Min(Math.Min(p.X - left, right - p.X),
                    Math.Min(p.Y - low, high - p.Y)) / span;
                // A shoelace sum, wrapping from the last point to the first: twice the signed
                // area. Its sign gives the drawing direction.
                turn += p.X * next.Y - next.X * p.Y;
                for (int k = 0; k < 4; k++)
                    near[k] = Math.Min(near[k], Distance(p, corner[k]));
            }
            circleOff /= screen.Length;
            frameOff /= screen.Length;
            // The mean distance to the nearest box edge, as a fraction of the shorter side, must
            // be under 5.5%.
            bool rectangular = frameOff < 0.055;
            foreach (var distance in near)
                rectangular &= distance < Math.Max(8, span * 0.2);
            int sense = turn < 0 ? -1 : 1;
            if (rectangular)
            {
                // The outline starts at the corner nearest the stroke's start and runs in the
                // drawing direction.
                int first = 0;
                for (int k = 1; k < 4; k++)
                    if (Distance(begin, corner[k]) < Distance(begin, corner[first]))
                        first = k;
                for (int i = 0; i <= 64; i++)
                {
                    double along = i * 4.0 / 64;
                    // There are 16 steps to a side. Capping at 3 keeps the last step on the fourth
                    // side with a fraction of 1, which closes the outline at the first corner.
                    int side = Math.Min(3, (int)along);
                    // Adding 8 keeps the index non-negative when the sense is -1.
                    var from = corner[(first + sense * side + 8) % 4];
                    var to = corner[(first + sense * (side + 1) + 8) % 4];
                    result.Add(from + (to - from) * (along - side));
                }
            }
            else if (circleOff < 0.12 && Math.Abs(turn) > width * height)
            {
                // The start angle comes from the stroke's first point on the normalised ellipse,
                // so the outline begins where drawing began.
                double from = Math.Atan2((begin.Y - midY) / (height / 2),
                    (begin.X - midX) / (width / 2));
                for (int i = 0; i <= 64; i++)
                {
                    double angle = from + sense * Math.PI * 2 * i / 64;
                    result.Add(new Point2d(midX + width / 2 * Math.Cos(angle),
                        midY + height / 2 * Math.Sin(angle)));
                }
            }
            else
                return null;
            return result.ToArray();
        }
    }
}
