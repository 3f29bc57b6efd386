using System;

namespace RhinoSketchingTool
{
    /// <summary>
    /// A stroke's brush.
    /// </summary>
    public sealed class Brush
    {
        /// <summary>
        /// The Size setter keeps the diameter between these two; values outside are pulled to the
        /// nearer end.
        /// </summary>
        public const double MinSize = 1, MaxSize = 40;
        /// <summary>
        /// The Opacity setter never lets it fall below this, so a brush always lays down some
        /// opacity.
        /// </summary>
        public const double MinOpacity = 0.1;

        /// <summary>
        /// The defaults lie inside every clamp, so a new Brush starts valid without going through
        /// the setters.
        /// </summary>
        double size = 6, pressure = 0.7, opacity = 0.8, hardness = 0.6;

        /// <summary>Diameter(ex. pressure), in pixels. Clamped to 1 to 40.</summary>
        public double Size { get => size; set => size = Math.Max(MinSize, Math.Min(MaxSize, value)); }

        /// <summary>How much pen pressure shapes the stroke: 0 ignores it, 1 uses it fully.</summary>
        public double Pressure { get => pressure; set => pressure = Math.Max(0, Math.Min(1, value)); }

        /// <summary>How strongly marks pile up on themselves, from MinOpacity to 1.</summary>
        public double Opacity { get => opacity; set => opacity = Math.Max(MinOpacity, Math.Min(1, value)); }
        /// <summary>
        /// Clamped to 0 to 1, like Pressure.
        /// </summary>
        public double Hardness { get => hardness; set => hardness = Math.Max(0, Math.Min(1, value)); }

        public bool HardnessByPressure { get; set; }
        public bool SizeByPressure { get; set; } = true;
        public bool OpacityByPressure { get; set; } = true;

        /// <summary>
        /// Which brush the user last chose.
        /// </summary>
        public string Preset { get; set; } = "crayon";
    }
}
