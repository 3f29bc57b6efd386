using System;
using Rhino.Geometry;

namespace RhinoSketchingTool
{
    /// <summary>
    /// A note about one 3D point: its number, where it sits and which way it
    /// faces, its words and the image drawn of them, and whether it is shown.
    /// </summary>
    internal sealed class Comment
    {
        /// <summary>The comment's own id.</summary>
        public Guid Id;

        /// <summary>The number shown on it.</summary>
        public int Number;

        /// <summary>Where the comment is in the model.</summary>
        public Point3d Point;

        /// <summary>Which way the comment faces.</summary>
        public Vector3d Normal;

        /// <summary>The words.</summary>
        public string Text = "";

        /// <summary>Whether it is shown in the views at all.</summary>
        public bool Visible = true;

        /// <summary>The stroke the comment sits on: Guid.Empty where it stands in
        /// a place of its own.</summary>
        public Guid Sketch;

        /// <summary>
        /// Another id held with the comment; Guid.Empty until it is set.
        /// </summary>
        public Guid Object;

        /// <summary>The image drawn of the comment.</summary>
        public string Image = "";

        /// <summary>The width of the drawn image, in pixels.</summary>
        public int ImageWidth;

        /// <summary>The height of the drawn image, in pixels.</summary>
        public int ImageHeight;

        /// <summary>An image not yet taken into <see cref="Image"/>.</summary>
        public byte[] NewImage;
    }
}
