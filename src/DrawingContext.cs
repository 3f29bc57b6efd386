/*
 * Turns the document's sketch curves and comment points into one JSON block between
 * crayon_drawing_context tags, plus a list of comment images, for a prompt to the agent. Capture
 * reads the group state once, walks the strokes and then the comment points, and filters each
 * through AnnotationGroups while recording which group ids supplied something. GroupCounts applies
 * the same filters only to count distinct groups, and Build keeps just Capture's text. The results
 * reflect the document as it stands when each is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace RhinoSketchingTool.UI
{
    // Gives the agent the user's drawings, so plain words like "this" can mean "my sketch".
    // Only sketches and comments whose groups are checked for the agent on the Layers tab
    // are included; sketches drawn over a Named View that is gone are left out.
    internal static class DrawingContext
    {
        /// <summary>
        /// Caps the images attached by one Capture; comments after the cap is reached are still
        /// listed, only without an "image" key.
        /// </summary>
        private const int MaxImages = 6;

        /// <summary>
        /// For a null document this is "" from the empty snapshot.
        /// </summary>
        internal static string Build(Rhino.RhinoDoc doc)
        {
            return Capture(doc).Text;
        }

        // The [sketch groups, comment groups] tallies the Layers tab shows,
        // same rules as Capture but without building the agent's text and image list.
        internal static int[] GroupCounts(Rhino.RhinoDoc doc)
        {
            // Two zeros, so callers always get both tallies.
            if (doc == null) return new int[2];
            var state = AnnotationGroups.Read(doc);
            // Sets count distinct group ids, not objects: three sketches all in group 2 count as
            // one sketch group.
            var sketches = new HashSet<int>();
            var comments = new HashSet<int>();
            foreach (var obj in SketchController.StrokeObjects(doc))
            {
                if (AnnotationGroups.InContext(state, obj.Attributes)
                    && !SketchController.ViewGone(doc, obj.Attributes))
                    sketches.Add(AnnotationGroups.GroupOf(state, obj.Attributes));
            }
            // Hidden and locked points are included, so a comment the user has hidden still counts
            // when its group is checked.
            var settings = new Rhino.DocObjects.ObjectEnumeratorSettings
            {
                ObjectTypeFilter = Rhino.DocObjects.ObjectType.Point,
                HiddenObjects = true, NormalObjects = true, LockedObjects = true, VisibleFilter = false
            };
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                // Only points tagged as comments are counted; any other point is skipped.
                // Capture uses the same tag test, and the two must stay in step.
                if (obj.Attributes.GetUserString("SketchingTool.Comment") == null) continue;
                if (AnnotationGroups.InContext(state, obj.Attributes))
                    comments.Add(AnnotationGroups.GroupOf(state, obj.Attributes));
            }
            return new[] { sketches.Count, comments.Count };
        }

        internal static DrawingContextSnapshot Capture(Rhino.RhinoDoc doc)
        {
            if (doc == null) return new DrawingContextSnapshot();
            var state = AnnotationGroups.Read(doc);
            var sketchGroups = new HashSet<int>();
            var commentGroups = new HashSet<int>();
            var sketches = new List<object>();
            var comments = new List<object>();
            var images = new List<SketchController.CommentImageRef>();
            // n counts every stroke, including ones filtered out, so the name SketchName gives a
            // sketch follows its place among all strokes.
            int n = 0;
            bool anyView = false;
            foreach (var obj in SketchController.StrokeObjects(doc))
            {
                n++;
                bool viewGone = SketchController.ViewGone(doc, obj.Attributes);
                int group = AnnotationGroups.GroupOf(state, obj.Attributes);
                if (AnnotationGroups.InContext(state, obj.Attributes) && !viewGone)
                {
                    sketchGroups.Add(group);
                    Point3d[] pts = obj.Geometry is Curve curve
                        ? SketchController.StrokePoints(curve, doc.ModelAbsoluteTolerance) : null;
                    var samples = new List<object>();
                    if (pts != null)
                    {
                        // Takes at most 128 evenly spaced points, always including both ends. With
                        // 300 points, index i*299/127: i=0 gives 0, i=1 gives 2, i=127 gives 299.
                        // The long product avoids int overflow on long strokes, and Math.Max keeps
                        // a single point (cap 1) from dividing by zero.
                        int cap = Math.Min(pts.Length, 128);
                        for (int i = 0; i < cap; i++) samples.Add(Point(pts[(long)i * (pts.Length - 1) / Math.Max(1, cap - 1)]));
                    }
                    string overView = SketchController.ViewNameOf(doc, obj.Attributes);
                    // sampled is true only above 128 points, telling the agent the points were
                    // thinned; color drops the alpha byte, so an opaque red becomes "#FF0000".
                    var sketch = new Dictionary<string, object>
                    {
                        ["id"] = obj.Id.ToString(),
                        ["name"] = AnnotationGroups.SketchName(obj, n),
                        ["group"] = group, ["points"] = samples, ["sampled"] = pts != null && pts.Length > 128,
                        ["color"] = "#" + (obj.Attributes.ObjectColor.ToArgb() & 0xFFFFFF).ToString("X6"),
                    };
                    // anyView decides whether the note explaining overView is added to the
                    // snapshot.
                    if (overView != null) { sketch["overView"] = overView; anyView = true; }
                    sketches.Add(sketch);
                }
            }
            var settings = new Rhino.DocObjects.ObjectEnumeratorSettings
            {
                ObjectTypeFilter = Rhino.DocObjects.ObjectType.Point,
                HiddenObjects = true, NormalObjects = true, LockedObjects = true, VisibleFilter = false
            };
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (obj.Attributes.GetUserString("SketchingTool.Comment") == null) continue;
                int group = AnnotationGroups.GroupOf(state, obj.Attributes);
                if (!AnnotationGroups.InContext(state, obj.Attributes)) continue;
                commentGroups.Add(group);
                var comment = new Dictionary<string, object>
                {
                    ["id"] = obj.Id.ToString(),
                    ["group"] = group,
                    ["text"] = obj.Attributes.GetUserString("SketchingTool.CommentText") ?? "",
                    ["point"] = obj.Geometry is Point point ? Point(point.Location) : null,
                    ["attachedTo"] = obj.Attributes.GetUserString("SketchingTool.CommentOn") ?? "",
                };
                // ImageRefOf is only asked while under the cap, so no image lookups are made once
                // six are held.
                var image = images.Count < MaxImages ? SketchController.ImageRefOf(obj) : null;
                if (image != null)
                {
                    // Two comments may both hold an unnamed "image.png"; attach both, under distinct names.
                    if (images.Any(other => other.FileName == image.FileName))
                        image.FileName = image.ImageId + "-" + image.FileName;
                    comment["image"] = image.FileName;
                    images.Add(image);
                }
                comments.Add(comment);
            }
            var snapshot = new Dictionary<string, object>
            {
                ["scope"] = "the sketch and comment groups checked for the agent in Crayon's Layers tab",
            };
            // Each note appears only when something in the lists needs it.
            if (images.Count > 0) snapshot["imageNote"] = "A comment with image has a picture the user put on it. That picture is attached to this prompt as the image file of that name.";
            if (anyView) snapshot["note"] = "A sketch with overView was drawn over that saved Rhino Named View, like a note on a print of it: it is flat, on a plane facing that view's camera, and only means something seen from that view. Its points are not positions in the model.";
            // Groups keep the order of the state's list, and only those that supplied at least one
            // object are named; a checked but empty group is left out.
            snapshot["sketchGroups"] = state.Sketches.Where(g => sketchGroups.Contains(g.Id)).Select(g => (object)new Dictionary<string, object>
            {
                ["id"] = g.Id, ["name"] = g.Name
            }).ToList();
            snapshot["commentGroups"] = state.Comments.Where(g => commentGroups.Contains(g.Id)).Select(g => (object)new Dictionary<string, object>
            {
                ["id"] = g.Id, ["name"] = g.Name
            }).ToList();
            // The unit system's enum name, such as "Millimeters", so the agent can read the
            // coordinates.
            snapshot["units"] = doc.ModelUnitSystem.ToString();
            snapshot["sketches"] = sketches;
            snapshot["comments"] = comments;
            // The text opens with two newlines, separating it from whatever it is appended to.
            return new DrawingContextSnapshot
            {
                SketchGroups = sketchGroups.ToArray(),
                CommentGroups = commentGroups.ToArray(),
                Images = images,
                Text = "\n\n<crayon_drawing_context>\n" + Json.Write(snapshot) + "\n</crayon_drawing_context>"
            };
        }

        /// <summary>
        /// A point as a three-item list of X, Y and Z.
        /// </summary>
        private static List<object> Point(Point3d point)
        {
            return new List<object> { point.X, point.Y, point.Z };
        }
    }

    // What Capture hands the agent. The empty one, for no document, has no groups, no images and no text.
    internal sealed class DrawingContextSnapshot
    {
        /// <summary>
        /// Non-null defaults let callers read any field of the empty snapshot without null checks.
        /// </summary>
        internal int[] SketchGroups = [], CommentGroups = [];
        internal List<SketchController.CommentImageRef> Images = [];
        internal string Text = "";
    }
}
