using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.DocObjects;

namespace RhinoSketchingTool
{
    /// <summary>
    /// How a stroke's outline is painted, saved on the object's attributes beside its points.
    /// 
    /// "SketchingTool.Points" holds four hex digits per point, two for width then two for flow,
    /// each a share of <see cref="Widest"/> and 255.
    /// </summary>
    internal sealed class StrokePaint
    {
        /// <summary>
        /// Saved strokes are found by these exact keys; renaming one makes Read return null for
        /// strokes already saved.
        /// </summary>
        public const string BrushKey = "SketchingTool.Brush";
        public const string PointsKey = "SketchingTool.Points";
        const string HardnessKey = "Crayon.Hardness";

        /// <summary>The brush for the whole stroke.</summary>
        public double Opacity, Hardness, PixelsPerUnit;

        /// <summary>Width (full thickness, incl. pressure) and flow (fraction of <see cref="Opacity"/>) per point.</summary>
        public double[] Widths, Flows;

        /// <summary>
        /// From <see cref="HardnessKey"/>: the hardness per point. Null where none was saved.
        /// </summary>
        public double[] Hardnesses;

        public double Widest
        {
            // Zero for an empty Widths, and never below zero.
            get { var w = 0.0; foreach (var v in Widths) w = Math.Max(w, v); return w; }
        }

        public void Write(ObjectAttributes attributes)
        {
            // Widths are saved as shares of this. Example: widths 2 and 8 give widest 8; 2/8*255 =
            // 63.75 saves as "40", and Read gives 8*64/255, about 2.008.
            var widest = Widest;
            attributes.SetUserString(BrushKey, string.Join(";",
                Text(Opacity), Text(Hardness), Text(widest), Text(PixelsPerUnit)));

            var sb = new System.Text.StringBuilder(Widths.Length * 4);
            for (int i = 0; i < Widths.Length; i++)
            {
                // Share clamps to 1 to 255, so a zero width or flow reads back as 1/255 and never
                // as exactly zero. Flows must be at least as long as Widths.
                sb.Append(Share(widest > 0 ? Widths[i] / widest : 1).ToString("X2"));
                sb.Append(Share(Flows[i]).ToString("X2"));
            }
            attributes.SetUserString(PointsKey, sb.ToString());

            if (Hardnesses != null)
            {
                var hb = new System.Text.StringBuilder(Hardnesses.Length * 2);
                foreach (var h in Hardnesses)
                    hb.Append(((int)Math.Round(Math.Max(0, Math.Min(1, h)) * 255.0)).ToString("X2"));
                attributes.SetUserString(HardnessKey, hb.ToString());
            }
            else attributes.SetUserString(HardnessKey, null);
        }

        /// <summary>The paint behind a stroke, or null where none was saved or it cannot be read.</summary>
        public static StrokePaint Read(ObjectAttributes attributes, int pointCount)
        {
            var brush = attributes.GetUserString(BrushKey);
            var points = attributes.GetUserString(PointsKey);
            // Both strings are needed, and the stroke must have at least one point.
            if (brush == null || points == null || pointCount < 1) return null;

            var fields = brush.Split(';');
            // Fields after the fourth are ignored; the points string must be whole groups of four
            // digits.
            if (fields.Length < 4 || points.Length < 4 || points.Length % 4 != 0) return null;
            if (!Number(fields[0], out var opacity) || !Number(fields[1], out var hardness) ||
                !Number(fields[2], out var widest) || !Number(fields[3], out var pixelsPerUnit) ||
                widest < 0 || pixelsPerUnit <= 0) return null;

            var count = points.Length / 4;
            var paint = new StrokePaint
            {
                Opacity = Math.Max(0, Math.Min(1, opacity)),
                Hardness = Math.Max(0, Math.Min(1, hardness)),
                PixelsPerUnit = pixelsPerUnit,
                Widths = new double[count],
                Flows = new double[count]
            };
            for (int i = 0; i < count; i++)
            {
                if (!Hex(points, i * 4, out var share) || !Hex(points, i * 4 + 2, out var flow)) return null;
                paint.Widths[i] = widest * share / 255.0;
                paint.Flows[i] = flow / 255.0;
            }

            var hardnesses = attributes.GetUserString(HardnessKey);
            // A hardness string of the wrong length, or with a bad digit, drops only the
            // hardnesses, not the whole paint.
            if (hardnesses != null && hardnesses.Length == count * 2)
            {
                paint.Hardnesses = new double[count];
                for (int i = 0; i < count; i++)
                {
                    if (!Hex(hardnesses, i * 2, out var share)) { paint.Hardnesses = null; break; }
                    paint.Hardnesses[i] = share / 255.0;
                }
            }

            if (count == pointCount) return paint;

            // Points were added or removed since this was written: the saved paint is spread evenly
            // over the new count
            var at = new double[pointCount];
            // Saved ends map to new ends. Example: 3 saved, 5 now gives 0, 0.5, 1, 1.5, 2. With
            // one point the loop is skipped, so there is no division by zero.
            for (int j = 1; j < pointCount; j++) at[j] = (double)j * (count - 1) / (pointCount - 1);
            return paint.At(at);
        }

        /// <summary>The paint at fractional indices along the stroke, for editing its points.</summary>
        public StrokePaint At(IList<double> places)
        {
            var paint = new StrokePaint
            {
                Opacity = Opacity,
                Hardness = Hardness,
                PixelsPerUnit = PixelsPerUnit,
                Widths = new double[places.Count],
                Flows = new double[places.Count],
                Hardnesses = Hardnesses != null ? new double[places.Count] : null
            };
            var last = Widths.Length - 1;
            for (int i = 0; i < places.Count; i++)
            {
                // At the last index b equals a and t is 0, so the end value is used as is.
                var p = Math.Max(0, Math.Min(last, places[i]));
                var a = (int)Math.Floor(p);
                var b = Math.Min(a + 1, last);
                var t = p - a;
                paint.Widths[i] = Widths[a] + (Widths[b] - Widths[a]) * t;
                paint.Flows[i] = Flows[a] + (Flows[b] - Flows[a]) * t;
                if (Hardnesses != null) paint.Hardnesses[i] = Hardnesses[a] + (Hardnesses[b] - Hardnesses[a]) * t;
            }
            return paint;
        }

        /// <summary>
        /// Invariant "R" round-trips the double, whatever decimal separator the user's culture has.
        /// </summary>
        static string Text(double value)
            => value.ToString("R", CultureInfo.InvariantCulture);

        static bool Number(string text, out double value)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !double.IsNaN(value) && !double.IsInfinity(value);

        static int Share(double value)
            => Math.Max(1, Math.Min(255, (int)Math.Round(value * 255.0)));

        static bool Hex(string text, int start, out int value)
            => int.TryParse(text.Substring(start, 2), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out value);
    }
}
