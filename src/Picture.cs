using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace RhinoSketchingTool
{
    // The WPF path-drawing layer the UI is built on. It vector-draws with WPF
    // DrawingVisual/RenderTargetBitmap and converts premultiplied Bgra32 to
    // straight ARGB; the pixels end up in a System.Drawing bitmap.
    internal static class Picture
    {
        // Palette: the design-system tokens. The themed ones are properties, so they re-read
        // Theme.Dark on every use — the sketch follows the Rhino theme.
        public static readonly Color Accent = Rgb(151, 49, 176);
        public static Color Ink => Theme.Dark ? Rgb(238, 240, 243) : Rgb(21, 23, 28);
        public static Color Ink2 => Theme.Dark ? Rgb(185, 190, 200) : Rgb(74, 80, 93);
        public static Color Muted => Theme.Dark ? Rgb(134, 140, 151) : Rgb(135, 141, 153);
        public static Color Glass => Theme.Dark ? Rgb(42, 43, 48) : Rgb(255, 255, 255);
        public static Color Well => Theme.Dark ? Rgb(52, 53, 59) : Rgb(241, 242, 245);
        public static Color SoftSel => Theme.Dark ? Rgb(69, 71, 79) : Rgb(217, 221, 228);
        public static readonly Color TipBack = Rgb(18, 20, 25);
        public static readonly Color Danger = Rgb(229, 72, 77);

        // Over a dark pill the "shade" is light, over a card it is dark - the one the
        // prototype's --shade token tracks. Alpha scales each shadow's opacity.
        public static Color Shade => Theme.Dark ? Rgb(255, 255, 255) : Rgb(16, 20, 28);
        /// <summary>
        /// Opacity for the one-pixel outlines drawn in Shade. Tick uses it for the box edge.
        /// </summary>
        public const double LineShade = 0.14;

        public static Color Rgb(byte red, byte green, byte blue) =>
            Color.FromRgb(red, green, blue);

        /// <summary>
        /// Opacity is taken on a 0..1 scale and rounded to a byte alpha. For example, 0.35 becomes
        /// 89 and 0.92 becomes 235.
        /// </summary>
        public static System.Windows.Media.Brush Fill(Color colour, double opacity = 1) =>
            new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * opacity), colour.R, colour.G, colour.B));

        // WPF DrawingContext rasterised, premultiply-undone to straight ARGB.
        public static Bitmap Render(double width, double height, double scale, Action<DrawingContext> draw)
        {
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // The scale is pushed inside the drawing, so callers draw in DIPs while the bitmap
                // is sized in device pixels.
                context.PushTransform(new ScaleTransform(scale, scale));
                draw(context);
            }
            // Sizes round up, so 20.3 DIPs at scale 1.5 gives 31 px. A zero or negative size still
            // yields a 1×1 bitmap.
            int pixelWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
            int pixelHeight = Math.Max(1, (int)Math.Ceiling(height * scale));
            // At 96 DPI one DIP is one pixel, so all upscaling comes from the pushed
            // ScaleTransform.
            var target = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            var raw = new byte[pixelWidth * pixelHeight * 4];
            target.CopyPixels(raw, pixelWidth * 4, 0);
            // This undoes premultiplication. Alpha 0 is skipped to avoid dividing by zero, and
            // alpha 255 is already straight. With alpha 128, a channel of 64 becomes 64*255/128 =
            // 127. Min caps rounding overshoot at 255.
            for (int i = 0; i < raw.Length; i += 4)
            {
                int alpha = raw[i + 3];
                if (alpha == 0 || alpha == 255) continue;
                raw[i] = (byte)Math.Min(255, raw[i] * 255 / alpha);
                raw[i + 1] = (byte)Math.Min(255, raw[i + 1] * 255 / alpha);
                raw[i + 2] = (byte)Math.Min(255, raw[i + 2] * 255 / alpha);
            }
            // Pbgra32 and Format32bppArgb share the B,G,R,A byte order in memory, so bytes are
            // copied without swapping channels.
            var bitmap = new Bitmap(pixelWidth, pixelHeight, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(
                new Rectangle(0, 0, pixelWidth, pixelHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // Rows are copied one at a time at data.Stride, so a padded bitmap row still lines up.
            for (int row = 0; row < pixelHeight; row++)
                Marshal.Copy(raw, row * pixelWidth * 4, data.Scan0 + row * data.Stride, pixelWidth * 4);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        // The card shell: a 5-pass spread shadow beneath the glass body.
        public static void Card(DrawingContext context, Rect body, double radius)
        {
            // The outermost layer is drawn first. Each smaller layer stacks its alpha on top, so
            // the shadow darkens toward the body. Growing the radius with the layer keeps the
            // corners concentric.
            for (int layer = 5; layer >= 1; layer--)
            {
                Rect spread = body;
                spread.Inflate(layer, layer * 0.8);
                spread.Offset(0, 2.5);
                context.DrawRoundedRectangle(Fill(Rgb(16, 20, 28), Theme.Dark ? 0.09 : 0.028), null,
                    spread, radius + layer, radius + layer);
            }
            // The glass body goes last so it covers the inner shadow layers.
            context.DrawRoundedRectangle(Fill(Glass), new Pen(Fill(Shade, Theme.Dark ? 0.10 : 0.08), 1), body, radius, radius);
        }

        public static void Tip(DrawingContext context, string text, Point anchor, bool above)
        {
            FormattedText caption = Text(text, 11.5, FontWeights.Medium, Rgb(255, 255, 255));
            // The padding is 9 on each side and 5 above and below, which matches the text origin
            // below. The anchor is the horizontal centre. With above set, the anchor is the bottom
            // edge.
            double width = caption.WidthIncludingTrailingWhitespace + 18;
            double height = caption.Height + 10;
            var rect = new Rect(anchor.X - width / 2, above ? anchor.Y - height : anchor.Y, width, height);
            // A drop shadow 2 units lower is drawn before the dark body.
            context.DrawRoundedRectangle(Fill(Rgb(0, 0, 0), 0.12), null, new Rect(rect.X, rect.Y + 2, rect.Width, rect.Height), 8, 8);
            context.DrawRoundedRectangle(Fill(TipBack, 0.92), null, rect, 8, 8);
            context.DrawText(caption, new Point(rect.X + 9, rect.Y + 5));
        }

        // The popped EDGED tick: a square well with the wine stroke when on, the
        // system behind it so the Active row reads (design: .tick .brush).
        public static void Tick(DrawingContext context, Point topLeft, bool on)
        {
            var square = new Rect(topLeft.X, topLeft.Y, 16, 16);
            context.DrawRoundedRectangle(Fill(Glass), new Pen(Fill(Shade, LineShade), 1.5), square, 4, 4);
            if (!on) return;
            // The check paths are authored in a 24-unit box. The later push applies first, so the
            // path is scaled by 25/24 and then moved by (-3, -9).
            context.PushTransform(new TranslateTransform(topLeft.X - 3, topLeft.Y - 9));
            context.PushTransform(new ScaleTransform(25.0 / 24, 25.0 / 24));
            var pen = new Pen(Fill(Accent), 2.3)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var shadow = new Pen(Fill(Accent, 0.35), 1.1)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            context.DrawGeometry(null, pen, Geometry.Parse("M4.2 13.4c1.5 1 2.7 2.5 3.7 4.5.4.7 1 .7 1.3 0 2.4-5.3 6.3-10 11.9-13.9"));
            // A thinner translucent stroke goes over the main one.
            context.DrawGeometry(null, shadow, Geometry.Parse("M5 12.8c1.3 1.2 2.4 2.6 3.2 4.3 2.6-5.2 6.4-9.7 11.6-13.3"));
            // Two Pops balance the two pushes. The early return above happens before any push, so
            // it needs none.
            context.Pop();
            context.Pop();
        }

        // The mockup's UI font (Source Sans 3) is not installed on Windows; WPF
        // falls back to Segoe UI, so name it directly and keep frames identical.
        public static FormattedText Text(string text, double size, FontWeight weight, Color colour, double maxWidth = 0)
        {
            var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);
            // Text is measured at 1 pixel per DIP. Render's scale supplies the device resolution.
            var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, size, Fill(colour), 1.0);
            // A maxWidth of zero or less means no limit. Otherwise the text is cut to one line
            // ending in an ellipsis.
            if (maxWidth > 0)
            {
                formatted.MaxTextWidth = maxWidth;
                formatted.MaxLineCount = 1;
                formatted.Trimming = TextTrimming.CharacterEllipsis;
            }
            return formatted;
        }
    }
}
