using System;
using Rhino.Geometry;

namespace RhinoSketchingTool
{
    /// <summary>
    /// A note about one 3D point: its number, where it sits and which way it
    /// faces, its words and any picture put on it, and whether it is shown.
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
        /// The model object the comment sits on: Guid.Empty where it sits on a stroke or in a
        /// place of its own.
        /// </summary>
        public Guid Object;

        /// <summary>The id of the picture put on the comment; "" for none.</summary>
        public string Image = "";

        /// <summary>The width of the picture, in pixels.</summary>
        public int ImageWidth;

        /// <summary>The height of the picture, in pixels.</summary>
        public int ImageHeight;

        /// <summary>The picture's bytes, not yet written to the document.</summary>
        public byte[] NewImage;
    }
}
