using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace RhinoSketchingTool
{
    /// <summary>
    /// A line drawn as disks of differing size, hardness and alpha stamped along its points.
    /// 
    /// Stamps are grouped by the bitmap they use (size level, hardness and rim), so each group is
    /// drawn as one list of sprites. Each stamp's alpha is chosen so that the stamps overlapping
    /// across its own width build up to the alpha the paint asks for.
    /// </summary>
    internal sealed class StrokeDabs
    {
        /// <summary>Stamps per width at hardness 0 and at hardness 1.</summary>
        const double SoftCover = 4;
        /// <summary>
        /// Example: hardness 0.5 gives 4 + 4*0.5 = 6 stamps per width.
        /// </summary>
        const double HardCover = 8;

        /// <summary>Closest stamp spacing in pixels, and widest spacing as a share of a stamp's width.</summary>
        const double MinSpacing = 0.75, MaxSpacing = 0.8;

        /// <summary>
        /// The spacing is stretched so a stroke estimates no more stamps than this.
        /// </summary>
        const int MaxDabs = 6000;

        /// <summary>The faintest rim alpha a stamp may be drawn with.</summary>
        const double Faintest = 0.055;

        const double FaintDab = 0.055;

        /// <summary>Above this alpha the stamps are spaced closer instead.</summary>
        const double StrongDab = 0.85;

        /// <summary>A stamp's size relative to the previous level.</summary>
        const double LevelStep = 0.85;
        /// <summary>
        /// The smallest level is widest*0.85^27, about 1.2% of widest; narrower widths use it.
        /// </summary>
        const int MaxLevels = 28;

        /// <summary>A stamp's soft edge is at least this many pixels wide.</summary>
        const double EdgePixels = 1.5;

        /// <summary>The sprite's size as a share of the stamp's width.</summary>
        const double SpriteSize = 0.5;

        /// <summary>The lift towards the camera, in half widths of the widest stamp.</summary>
        const double LiftSlope = 3;

        /// <summary>In perspective, the share of the nearest depth added to the lift.</summary>
        const double MinLift = 0.002;

        /// <summary>In perspective, the largest share of the nearest depth the lift may take.</summary>
        const double MaxLift = 0.5;

        public Color Color
        {
            get;
            private set;
        }

        Kind[] kinds;

        /// <summary>The stroke's points, for the depth of the lift.</summary>
        Point3d[] points;
        BoundingBox box;
        double widest;

        public static StrokeDabs Build(IReadOnlyList<Point3d> points, StrokePaint paint, Color color)
        {
            var n = points.Count;
            var widest = paint == null ? 0.0 : paint.Widest;
            // !(widest > 0) also rejects NaN; widths must pair one to one with points.
            if (n == 0 || !(widest > 0) || paint.Widths.Length != n) return null;

            var widthOf = new double[MaxLevels];
            for (int i = 0; i < MaxLevels; i++)
                widthOf[i] = widest * Math.Pow(LevelStep, i);

            // The closest step is MinSpacing pixels in model units, or 1% of the widest width,
            // whichever is larger.
            var minStep = Math.Max(MinSpacing / paint.PixelsPerUnit, widest * 0.01);

            // Count the stamps the path would take, and stretch the spacing so there are no more than MaxDabs.
            var count = 1.0;
            // The estimate uses the stroke's single hardness, not the per-point ones; it only sets
            // the stretch.
            for (int i = 1; i < n; i++)
            {
                var width = (paint.Widths[i - 1] + paint.Widths[i]) / 2.0;
                count += points[i - 1].DistanceTo(points[i]) /
                         Math.Max(width / Cover(paint.Hardness), minStep);
            }
            // Example: 12,000 estimated stamps give stretch 2, doubling every step.
            var stretch = Math.Max(1.0, count / MaxDabs);

            // One list of points (and one colour each) per distinct bitmap: the sizes times twenty-one
            // hardnesses times the rims a stamp can be.
            var lists = new List<Point3d>[MaxLevels * 21 * Rims.Length];
            var colors = new List<Color>[lists.Length];
            int at = 0, dab = 0;
            var next = 0.0;
            // With one point the edge is 0, t is 0, and the loop draws a single stamp at that
            // point.
            var edge = n > 1 ? points[0].DistanceTo(points[1]) : 0.0;
            do
            {
                // Past the last point the edge is the point with itself.
                var endIndex = Math.Min(at + 1, n - 1);
                var t = edge > 0 ? next / edge : 0.0;
                var where = points[at] + (points[endIndex] - points[at]) * t;
                var width = paint.Widths[at] + (paint.Widths[endIndex] - paint.Widths[at]) * t;
                var flow = paint.Flows[at] + (paint.Flows[endIndex] - paint.Flows[at]) * t;
                var hardness = paint.Hardnesses == null
                    ? paint.Hardness
                    : paint.Hardnesses[at] + (paint.Hardnesses[endIndex] - paint.Hardnesses[at]) * t;

                // The size level for this width, dithered between neighbouring levels. Capped before
                // the cast, so a zero width (an infinite level) takes the narrowest.
                var level = (int)Math.Min(MaxLevels - 1, Math.Floor(Math.Log(width / widest) / Math.Log(LevelStep) +
                                            Toss(-1 - dab)));
                if (level < 0) level = 0;
                // Kept below 1 so Log(1 - wanted) in Dab stays finite.
                var wanted = Math.Min(0.995, paint.Opacity * flow);

                // The hardness, capped so the soft edge stays at least EdgePixels wide.
                hardness = StrokeDabs.DabBitmap.Nearest(Math.Max(0, Math.Min(hardness,
                    1.0 - EdgePixels / (widthOf[level] * paint.PixelsPerUnit))));
                // 0 to 20, the same twentieths DabBitmap draws.
                var shade = (int)Math.Round(hardness * 20);
                var step = Math.Max(widthOf[level] / Cover(hardness), minStep) * stretch;
                double alpha;
                int rim;
                // Dab may move the step closer or wider; that changed step is what advances the
                // next stamp.
                if (Dab(wanted, widthOf[level], hardness, ref step, out alpha, out rim))
                {
                    var slot = (level * 21 + shade) * Rims.Length + rim;
                    if (lists[slot] == null) lists[slot] = new List<Point3d>();
                    lists[slot].Add(where);

                    // Dithers the 8-bit alpha: 40.3 of 255 becomes 41 when the toss is 0.7 or
                    // more.
                    var alphaByte = Math.Min(255, (int)Math.Floor(alpha * 255.0 + Toss(dab)));
                    if (colors[slot] == null) colors[slot] = new List<Color>();
                    colors[slot].Add(Color.FromArgb(alphaByte, color));
                }
                dab += 1;
                next += step;
                // A long step can pass several edges; zero-length edges are skipped.
                while (at < n - 1 && next > edge)
                {
                    next -= edge;
                    at += 1;
                    edge = at < n - 1 ? points[at].DistanceTo(points[at + 1]) : 0;
                }
            } while (at < n - 1);

            var kinds = new List<Kind>();
            for (int index = 0; index < lists.Length; index++)
            {
                if (lists[index] == null) continue;
                // Reverses the slot layout above.
                var level = index / (Rims.Length * 21);
                var rim = index % Rims.Length;
                // Back to twentieths, which DabBitmap.For rounds to the same step.
                var hardness = (index / Rims.Length) % 21 / 20.0;

                var places = new DisplayBitmapDrawList();
                places.SetPoints(lists[index], colors[index]);
                kinds.Add(new Kind {
                    Dab = DabBitmap.For(hardness, rim),
                    Places = places,
                    Width = (float)widthOf[level]
                });
            }
            // Null when Dab dropped every stamp as too faint.
            if (kinds.Count == 0) return null;

            // Copied, so the lift depth does not follow later changes to the caller's list.
            var path = new Point3d[n];
            for (int i = 0; i < n; i++) path[i] = points[i];
            var box = new BoundingBox(path);
            return new StrokeDabs { kinds = kinds.ToArray(), points = path, box = box,widest = widest,
                Color = color };
        }

        // Stamps per width: harder stamps sit closer together.
        static double Cover(double hardness) => SoftCover + (HardCover - SoftCover) * hardness;
        /// <summary>
        /// The disk's alpha averaged along its radius: 1 over the flat core, (1 + rim)/2 over the
        /// half-cosine. Example: hardness 0.6, rim 0.2 gives 0.6 + 0.4*0.6 = 0.84.
        /// </summary>
        static double Mean(double hardness, double rim) => hardness + (1 - hardness) * (1 + rim) / 2;

        /// <summary>
        /// The alpha and rim for a stamp of this width, so that the stamps overlapping across its width
        /// at this step build up to the wanted alpha. While the alpha is too strong the step is made
        /// closer, at most four times. Where even the faintest rim is too strong, the step is widened
        /// instead, and false is returned for a stamp that would draw nothing worth seeing.
        /// </summary>
        static bool Dab(double wanted, double width, double hardness, ref double step, out double alpha,
            out int rim)
        {
            for (int tries = 0; ; tries++)
            {
                // The alpha each stamp needs for the overlapping ones to reach the wanted alpha.
                double strength = 1.0 - Math.Pow(1.0 - wanted, 1.0 / Math.Max(1.0, width / step));
                alpha = strength;
                rim = 0;

                // The first rim whose edge alpha reaches Faintest wins; Rims must stay in rising
                // order.
                for (rim = 0; rim < Rims.Length; rim++)
                {
                    alpha = strength / Mean(hardness, Rims[rim]);
                    if (alpha * Rims[rim] >= Faintest)
                        break;
                }
                if (rim == Rims.Length)
                {
                    // Even the widest rim is too faint: draw it at Faintest, spaced as far as that allows.
                    rim = Rims.Length - 1;
                    alpha = Faintest;
                    // How many Faintest stamps reach the wanted alpha. Example: wanted 0.1 needs
                    // about 1.86. Below about 0.028 wanted, fewer than half a stamp is needed and
                    // false is returned. Wanted 0 gives -0 stamps, spaced as far as any.
                    var stamps = Math.Log(1.0 - wanted) / Math.Log(1.0 - Faintest);
                    step = stamps > 0 ? Math.Min(width / stamps, MaxSpacing * width) : MaxSpacing * width;
                    return stamps >= 0.5;
                }

                // Four tries shrink the step to at most 1/1.5^4, about a fifth.
                if (alpha <= StrongDab || tries == 4) break;
                step /= 1.5;
            }

            // After the last try the alpha can exceed 1.
            alpha = Math.Min(alpha, 1.0);
            return true;
        }

        public bool Paint(DisplayPipeline display, RhinoViewport viewport)
        {
            double scale;
            bool cramped;
            var lift = Lift(viewport, true, out scale, out cramped);

            display.PushModelTransform(lift);
            try
            {
                foreach (var kind in kinds)
                {
                    display.DrawSprites(kind.Dab, kind.Places,
                        (float)(kind.Width * SpriteSize * scale), true);
                }
            }
            finally
            {
                // Popped in finally, so a draw that throws leaves no lift on the pipeline.
                display.PopModelTransform();
            }
            return cramped;
        }

        /// <summary>Where <see cref="Paint"/> draws: the stroke's box grown by half the widest width, lifted.</summary>
        public BoundingBox PaintedBox(RhinoViewport viewport)
        {
            var painted = box;
            painted.Inflate(widest / 2);
            double scale;
            bool cramped;
            // No near-plane check here, so the box holds the full lift.
            painted.Transform(Lift(viewport, false, out scale, out cramped));
            return painted;
        }

        /// <summary>
        /// Moves the stamps towards the camera: in a parallel view a translation by a share of the
        /// widest width, in a perspective view a scale about the camera that also takes a share of the
        /// nearest point's depth, never more than half of it. In a view the lift stops short of the
        /// near plane, and <paramref name="cramped"/> says it had to. <paramref name="scale"/> is the
        /// perspective scale, for the sprites' size.
        /// </summary>
        Transform Lift(RhinoViewport viewport, bool inView, out double scale, out bool cramped)
        {
            scale = 1;
            cramped = false;

            var forward = viewport.CameraDirection;
            // A zero camera direction gives no lift.
            if (!forward.Unitize()) return Transform.Identity;
            var parallel = viewport.IsParallelProjection;
            var lens = viewport.CameraLocation;

            var nearest = double.MaxValue;
            foreach (var point in points)
            {
                var depth = (point - lens) * forward;
                // In parallel views every point counts, even at negative depth.
                if (!parallel && !(depth > 0)) continue;       // behind the eye
                if (depth < nearest) nearest = depth;
            }
            // Every point is behind the eye: no lift.
            if (nearest == double.MaxValue) return Transform.Identity;

            // Example: widest 2 gives a lift of 3.
            var lift = LiftSlope * widest / 2;
            if (!parallel)
                lift = Math.Min(MaxLift * nearest, MinLift * nearest + lift);

            // In a view there is only as much room for the lift as the nearest point has before the near plane.
            if (inView)
            {
                double left, right, bottom, top, near, far;
                if (viewport.GetFrustum(out left, out right, out bottom, out top, out near, out far))
                {
                    // Stops 0.1% of the near distance short of the near plane; a point already
                    // past it leaves no room.
                    var room = Math.Max(0.0, nearest - near * 1.001);
                    // The 0.999 keeps rounding from reporting a cramped lift.
                    cramped = room < lift * 0.999;
                    lift = Math.Min(lift, room);
                }
            }

            if (parallel) return Transform.Translation(-forward * lift);
            // Moves the nearest point lift closer along its line of sight: 100 and 3.2 give 0.968.
            // The lift is at most half of nearest, so the scale stays at least 0.5.
            scale = 1 - lift / nearest;
            return Transform.Scale(lens, scale);
        }

        /// <summary>A fixed pseudo-random fraction in [0, 1) for each index.</summary>
        static double Toss(int index)
        {
            unchecked
            {
                // The same index always gives the same fraction, so a rebuilt stroke dithers the
                // same way.
                var hash = (uint)index * 0x9E3779B1u;
                hash = (hash ^ (hash >> 15)) * 0x85EBCA77u;
                return ((hash ^ (hash >> 13)) & 0xFFFF) / 65536.0;
            }
        }

        /// <summary>
        /// Alpha left at the disk's edge before antialiasing, ordered faintest first.
        /// </summary>
        static readonly double[] Rims = { 0.06, 0.12, 0.2, 0.35, 0.6, 1.0 };

        struct Kind
        {
            public DisplayBitmap Dab;
            public DisplayBitmapDrawList Places;
            public float Width;
        }

        static class DabBitmap
        {
            const int Steps = 20, Pixels = 128;
            /// <summary>
            /// At most 21*6 = 126 bitmaps, kept for the life of the process.
            /// </summary>
            static readonly DisplayBitmap[,] made = new DisplayBitmap[Steps + 1, Rims.Length];
            static readonly List<System.Drawing.Bitmap> sources = new List<System.Drawing.Bitmap>();

            public static double Nearest(double hardness)
                => Math.Round(hardness * Steps) / Steps;

            /// <summary>The disk every stamp is, at its hardness: flat 1 to hardness, then a half cosine down to rim.</summary>
            public static DisplayBitmap For(double hardness, int rim)
            {
                // Round rather than truncate: Nearest lands on these steps exactly.
                var shade = Math.Max(0, Math.Min(Steps, (int)Math.Round(hardness * Steps)));
                if (made[shade, rim] == null)
                {
                    var picture = Draw(shade / (double)Steps, Rims[rim]);
                    sources.Add(picture);
                    made[shade, rim] = new DisplayBitmap(picture);
                }
                return made[shade, rim];
            }

            static System.Drawing.Bitmap Draw(double hardness, double rim)
            {
                var pixel = new int[Pixels * Pixels];
                var centre = Pixels / 2.0;
                for (int y = 0; y < Pixels; y++)
                for (int x = 0; x < Pixels; x++)
                {
                    var dx = x + 0.5 - centre;
                    var dy = y + 0.5 - centre;
                    var distance = Math.Sqrt(dx * dx + dy * dy) / centre;
                    double value;
                    // The cosine branch runs only for hardness < distance < 1, so 1 - hardness is
                    // never zero there.
                    if (distance >= 1) value = 0;
                    else if (distance <= hardness) value = 1;
                    else value = rim + (1 - rim) *
                                 (0.5 + 0.5 * Math.Cos(Math.PI * (distance - hardness) / (1 - hardness)));
                    // Antialias the disk's outer edge over one pixel.
                    value *= Math.Max(0, Math.Min(1, (1 - distance) * centre));
                    // Alpha in the top byte over white; the colour comes from each stamp's colour
                    // in the draw list.
                    pixel[y * Pixels + x] = ((int)Math.Round(255 * value)) << 24 | 0xFFFFFF;
                }

                var picture = new System.Drawing.Bitmap(Pixels, Pixels,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var data = picture.LockBits(new System.Drawing.Rectangle(0, 0, Pixels, Pixels),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // A 128-pixel row at 32 bits is 512 bytes, so the array copies without padding
                // between rows.
                System.Runtime.InteropServices.Marshal.Copy(pixel, 0, data.Scan0, pixel.Length);
                picture.UnlockBits(data);
                return picture;
            }
        }
    }
}
