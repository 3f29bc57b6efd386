// Stand-in for WPF's PresentationCore: the System.Windows.Media types the plug-in names, as shells.
// Colours, brushes, pens and transforms hold what they are given; drawing, text and rendering throw.
using System.Collections.ObjectModel;
using System.Globalization;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public static class Colors
    {
        public static Color Black => Color.FromRgb(0, 0, 0);
        public static Color White => Color.FromRgb(255, 255, 255);
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
    }

    public abstract class Brush { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) => Color = color;

        public Color Color { get; set; }
    }

    public sealed class GradientStop
    {
        public GradientStop(Color color, double offset)
        {
            Color = color;
            Offset = offset;
        }

        public Color Color { get; set; }
        public double Offset { get; set; }
    }

    public sealed class GradientStopCollection : Collection<GradientStop> { }

    public sealed class LinearGradientBrush : Brush
    {
        public LinearGradientBrush() { }

        // The angle in degrees turns the end point about the start: 0 runs left to right, 90 top to bottom.
        public LinearGradientBrush(Color startColor, Color endColor, double angle)
        {
            GradientStops.Add(new GradientStop(startColor, 0));
            GradientStops.Add(new GradientStop(endColor, 1));
            EndPoint = new Point(Math.Cos(angle * Math.PI / 180), Math.Sin(angle * Math.PI / 180));
        }

        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; } = new Point(1, 1);
        public GradientStopCollection GradientStops { get; set; } = new GradientStopCollection();
    }

    /// <summary>
    /// No member is named for 0, so a Pen's unset StartLineCap, EndLineCap and LineJoin hold an
    /// unnamed value here, whereas in WPF their defaults are Flat and Miter, both 0.
    /// </summary>
    public enum PenLineCap { Round = 2 }

    public enum PenLineJoin { Round = 2 }

    public sealed class Pen
    {
        public Pen(Brush brush, double thickness)
        {
            Brush = brush;
            Thickness = thickness;
        }

        public Brush Brush { get; set; }
        public double Thickness { get; set; }
        public PenLineCap StartLineCap { get; set; }
        public PenLineCap EndLineCap { get; set; }
        public PenLineJoin LineJoin { get; set; }
    }

    public abstract class Geometry
    {
        public bool IsFrozen { get; private set; }

        public void Freeze() => IsFrozen = true;

        // Path markup becomes drawable geometry only in WPF.
        public static Geometry Parse(string source) => throw Wpf.Off();
    }

    public sealed class RectangleGeometry : Geometry
    {
        public RectangleGeometry(Rect rect, double radiusX, double radiusY)
        {
            Rect = rect;
            RadiusX = radiusX;
            RadiusY = radiusY;
        }

        public Rect Rect { get; set; }
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
    }

    public abstract class Transform { }

    public sealed class TranslateTransform : Transform
    {
        public TranslateTransform(double offsetX, double offsetY)
        {
            X = offsetX;
            Y = offsetY;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class ScaleTransform : Transform
    {
        public ScaleTransform(double scaleX, double scaleY)
        {
            ScaleX = scaleX;
            ScaleY = scaleY;
        }

        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
    }

    public sealed class RotateTransform : Transform
    {
        public RotateTransform(double angle, double centerX, double centerY)
        {
            Angle = angle;
            CenterX = centerX;
            CenterY = centerY;
        }

        public double Angle { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public sealed class FontFamily
    {
        public FontFamily(string familyName) => Source = familyName;

        public string Source { get; }
    }

    public sealed class Typeface
    {
        public Typeface(FontFamily fontFamily, FontStyle style, FontWeight weight, FontStretch stretch)
        {
            FontFamily = fontFamily;
            Style = style;
            Weight = weight;
            Stretch = stretch;
        }

        public FontFamily FontFamily { get; }
        public FontStyle Style { get; }
        public FontWeight Weight { get; }
        public FontStretch Stretch { get; }
    }

    // Made as WPF makes one, laying nothing out; measuring the text is WPF's alone.
    public sealed class FormattedText
    {
        public FormattedText(string textToFormat, CultureInfo culture, FlowDirection flowDirection, Typeface typeface,
            double emSize, Brush foreground, double pixelsPerDip) { }

        public double Width => throw Wpf.Off();
        public double Height => throw Wpf.Off();
        public double WidthIncludingTrailingWhitespace => throw Wpf.Off();
        public double MaxTextWidth { get; set; }
        /// <summary>
        /// Unset, this stays 0 here, whereas WPF gives a new FormattedText a MaxLineCount of
        /// int.MaxValue.
        /// </summary>
        public int MaxLineCount { get; set; }
        public TextTrimming Trimming { get; set; }
    }

    public struct PixelFormat { }

    public static class PixelFormats
    {
        /// <summary>
        /// This stub's PixelFormat is an empty struct, so this gives a default value equal to every
        /// other PixelFormat, unlike WPF, where Pbgra32 is its own 32-bit premultiplied format.
        /// </summary>
        public static PixelFormat Pbgra32 => default;
    }

    public abstract class Visual { }

    public class DrawingVisual : Visual
    {
        public DrawingContext RenderOpen() => throw Wpf.Off();
    }

    // Only DrawingVisual.RenderOpen hands one out, and it throws here; every member draws.
    public abstract class DrawingContext : IDisposable
    {
        public void DrawEllipse(Brush brush, Pen pen, Point center, double radiusX, double radiusY) => throw Wpf.Off();
        public void DrawGeometry(Brush brush, Pen pen, Geometry geometry) => throw Wpf.Off();
        public void DrawLine(Pen pen, Point point0, Point point1) => throw Wpf.Off();
        public void DrawRectangle(Brush brush, Pen pen, Rect rectangle) => throw Wpf.Off();
        public void DrawRoundedRectangle(Brush brush, Pen pen, Rect rectangle, double radiusX, double radiusY) => throw Wpf.Off();
        public void DrawText(FormattedText formattedText, Point origin) => throw Wpf.Off();
        public void PushClip(Geometry clipGeometry) => throw Wpf.Off();
        public void PushOpacity(double opacity) => throw Wpf.Off();
        public void PushTransform(Transform transform) => throw Wpf.Off();
        public void Pop() => throw Wpf.Off();
        public void Close() => throw Wpf.Off();
        /// <summary>
        /// Disposing runs Close and so throws as well, whereas WPF's Dispose closes the context and
        /// commits what was drawn.
        /// </summary>
        void IDisposable.Dispose() => Close();
    }
}
