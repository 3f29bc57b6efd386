/*
 * Comments pinned into the document, and the caches and helpers that draw them. A comment is a
 * hidden point object whose user strings hold its number, writing, facing normal, what it is
 * pinned to, the camera it was written from and, optionally, a picture as base64 bytes. Per
 * document, a Scene caches the comments read from those points and the strokes and surfaces used
 * for aiming. Document events only mark scenes stale, and rereading waits until a scene is asked
 * for. A click with the comment tool aims at a nearby stroke, else a surface, else the
 * construction plane, and opens the editor over the pill; FinishWriting adds, updates or deletes
 * the point. PaintComments draws every label from bitmaps cached by key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using DisplayColor = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace RhinoSketchingTool
{
    /// <summary>
    /// Owns all of the tool's state: what is being drawn, how it is being drawn,
    /// and - because drawing changes the document - every change to that document.
    /// The view window and the toolbar read from it and send it user intentions.
    /// </summary>
    public sealed partial class SketchController
    {
        /// <summary>
        /// The opened comment pictures, keyed by the picture's id.
        /// </summary>
        private readonly Dictionary<string, CommentPicture> pictures = new Dictionary<string, CommentPicture>();
        /// <summary>
        /// Ids of comments whose picture is shown large; the expand button toggles membership, and
        /// removing a picture drops the id.
        /// </summary>
        private readonly HashSet<Guid> enlarged = new HashSet<Guid>();
        /// <summary>
        /// Image ids that threw while painting; PaintCommentImage skips them from then on.
        /// </summary>
        private readonly HashSet<String> unpaintable = new HashSet<String>();
        /// <summary>
        /// Hidden and locked points are included, since comments are stored as hidden points.
        /// </summary>
        private static readonly Rhino.DocObjects.ObjectEnumeratorSettings AnyPoint = new ObjectEnumeratorSettings
        {
            ObjectTypeFilter = ObjectType.Point,
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            DeletedObjects = false,
            VisibleFilter = false
        };
        /// <summary>
        /// Hidden and locked curves are included, since strokes are stored as hidden curves.
        /// </summary>
        private static readonly Rhino.DocObjects.ObjectEnumeratorSettings AnyCurve = new ObjectEnumeratorSettings
        {
            ObjectTypeFilter = ObjectType.Curve,
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            DeletedObjects = false,
            VisibleFilter = false
        };
        /// <summary>
        /// The first key holds "id;width;height;png" or "...;jpg"; the second the picture's bytes
        /// in base64.
        /// </summary>
        private const string CommentImageKey = "SketchingTool.CommentImage";
        private const string CommentImageDataKey = "SketchingTool.CommentImageData";

        /// <summary>
        /// Sizes in unscaled units, multiplied by the view's scale when placed on screen.
        /// </summary>
        private const double ThumbWidth = 76, ThumbHeight = 52;
        private const double LargeWidth = 360, LargeHeight = 270;
        private const double ImagePad = 3, ImageGap = 6, ImageButton = 18;
        private const double AddImageRoom = 22;

        // A picture is stored scaled down to this side, and as JPEG where the PNG
        // would be larger than this.
        private const int ImageStoredSide = 1280;
        private const int ImageStoredBytes = 700 * 1024;

        /// <summary>
        /// Path data in a 24-unit box; PaintGlyph scales it to the size asked for.
        /// </summary>
        private const String LargerGlyph = "M15 3h6v6M9 21H3v-6M21 3l-7 7M3 21l7 -7";
        private const String SmallerGlyph = "M4 14h6v6M20 10h-6V4M14 10l7 -7M3 21l7 -7";
        private const String RemoveGlyph = "M6 6l12 12M18 6L6 18";
        private static readonly String[] PictureGlyph = { "M5.5 4.5h13a2 2 0 0 1 2 2v11a2 2 0 0 1 -2 2h-13a2 2 0 0 1 -2 -2v-11a2 2 0 0 1 2 -2z", "M3.9 16.6l4.6 -4.6 4 4 2.6 -2.6 5 5", "M8.3 9.3a1.2 1.2 0 1 0 2.4 0a1.2 1.2 0 1 0 -2.4 0z" };

        // The picture file extensions the picker offers, and that a pasted file is read as.
        private static readonly String[] PictureFiles = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" };
        /// <summary>
        /// The tag and the chip stay dark whatever the theme.
        /// </summary>
        private static readonly System.Windows.Media.Color TagDark = Picture.Rgb(22, 23, 27);
        private static readonly System.Windows.Media.Color ChipDark = Picture.Rgb(17, 17, 17);
        private static readonly System.Windows.Media.Color White = Picture.Rgb(255, 255, 255);

        /// <summary>Comments, drawn where they are: a pill above the point, numbered, with
        /// its writing, and over it the sketch or layer it is pinned to.</summary>
        internal static readonly Color CommentLayerColor = Color.FromArgb(151, 49, 176);
        public const string CommentLayerName = "Comments";
        /// <summary>
        /// Its value is the comment's number, written with the invariant culture.
        /// </summary>
        public const string CommentKey = "SketchingTool.Comment";
        private const string CommentTextKey = "SketchingTool.CommentText";
        private const string CommentNormalKey = "SketchingTool.CommentNormal";
        /// <summary>
        /// Holds "sketch &lt;id&gt;" or "object &lt;id&gt;"; ReadComments treats any first word
        /// other than "sketch" as an object.
        /// </summary>
        private const string CommentOnKey = "SketchingTool.CommentOn";
        /// <summary>
        /// Holds the viewport name, the camera location and the target, separated by semicolons.
        /// </summary>
        private const string CommentViewKey = "SketchingTool.CommentView";
        /// <summary>
        /// The snap reach in pixels, multiplied by the view's scale in AimAt.
        /// </summary>
        private const double CommentSnap = 14;
        private const double PillHeight = 25, DiscSize = 19, PillGap = 6, PillEnd = 10, WritingWidth = 170, MaxTextWidth = 260;
        private const double LabelLift = 10, TagHeight = 19, TagGap = 5, PictureMargin = 8;

        /// <summary>
        /// The conduit that draws comments; created enabled by StartComments and disabled by
        /// StopComments.
        /// </summary>
        private CommentMarks marks;
        /// <summary>
        /// Set by SceneStale and cleared on the next idle pass, which raises SceneChanged once
        /// however many events came before it.
        /// </summary>
        private bool sceneNotice;
        /// <summary>
        /// The place a click would pin a comment to, drawn as the ghost mark. Hover sets it;
        /// SetTool and Write drop it.
        /// </summary>
        private Aim aim;
        private CommentEditor editor;
        /// <summary>
        /// The last client position the editor was put at, so MoveTo is called only when the pill
        /// has moved.
        /// </summary>
        private Point editorAt;

        /// <summary>
        /// The two stale flags are separate: SceneOf rereads only comments, while strokes and
        /// targets are collected only by AimAt.
        /// </summary>
        private sealed class Scene
        {
            public Boolean CommentsStale = true;
            public Boolean AimStale = true;
            public List<Comment> Comments = new List<Comment>();
            public List<Stroke> Strokes = new List<Stroke>();
            public List<Target> Targets = new List<Target>();
        }

        /// <summary>
        /// The comment the pointer is over, whose label opens out to name what it is pinned to.
        /// </summary>
        private Guid overComment;

        /// <summary>
        /// View holds the view's runtime serial number, so the ghost is drawn only in that view. At
        /// most one of Sketch and Object is set, and Chip is the text shown beside the mark.
        /// </summary>
        private sealed class Aim
        {
            public uint View;
            public Point2d Screen;
            public Point3d Point;
            public Vector3d Normal;
            public Guid Sketch, Object;
            public String Chip = "";
        }

        /// <summary>
        /// A comment's writing, still being written, and the view it is written in.
        /// </summary>
        private Comment writing;
        /// <summary>
        /// Kept together with writing; both are set by Write and cleared together.
        /// </summary>
        private RhinoView writingView;

        /// <summary>
        /// One comment's label read out as a Rhino display bitmap.
        /// </summary>
        private sealed class LabelPicture
        {
            /// <summary>
            /// AnchorX and AnchorY are where the pinned point sits within the bitmap, in unscaled
            /// units; Pill, AddImage and TextLeft use the same units.
            /// </summary>
            public Rhino.Display.DisplayBitmap Bitmap;
            public double AnchorX, AnchorY;
            public System.Windows.Rect Pill, AddImage;
            public double TextLeft;
        }

        /// <summary>
        /// Raised on an idle pass after something under the comments changed.
        /// </summary>
        public event EventHandler SceneChanged;

        /// <summary>
        /// The document handlers below only mark the scenes stale; rereading waits until a scene is
        /// next asked for. The handlers are anonymous, so none of them can be removed later.
        /// </summary>
        private void StartComments()
        {
            // Each call makes a new enabled conduit; StartPainting calls this once.
            marks = new CommentMarks(this) { Enabled = true };

            // Reread when the drawing under the pins changes.
            RhinoDoc.AddRhinoObject += delegate { SceneStale(); };
            RhinoDoc.DeleteRhinoObject += delegate { SceneStale(); };
            RhinoDoc.UndeleteRhinoObject += delegate { SceneStale(); };
            RhinoDoc.ReplaceRhinoObject += delegate { SceneStale(); };
            RhinoDoc.ModifyObjectAttributes += delegate { SceneStale(); };
            RhinoDoc.LayerTableEvent += delegate { SceneStale(); };
            AnnotationGroups.Changed += delegate { SceneStale(); };
            RhinoDoc.EndOpenDocument += delegate { SceneStale(); };
            // A closed document's scene goes too, so a new document with a new serial number
            // starts with a fresh one.
            RhinoDoc.CloseDocument += delegate(object s, DocumentEventArgs e)
            {
                scenes.Remove(e.Document.RuntimeSerialNumber);
                SceneStale();
            };
            Rhino.RhinoApp.Idle += delegate
            {
                // Many events in one burst raise SceneChanged only once.
                if (!sceneNotice) return;
                sceneNotice = false;
                var changed = SceneChanged; if (changed != null) changed(this, EventArgs.Empty);
            };

            // While the comment editor is open, the letter shortcuts yield to typing into it.
            KeyHook.TextEntry.Add(delegate { return editor != null && editor.IsOpen; });
        }

        private void StopComments()
        {
            // Cancelling, rather than committing, leaves a comment not yet pinned out of the
            // document.
            if (editor != null) editor.Cancel();   // nothing pinned unless it is submitted
            if (marks != null) marks.Enabled = false;
        }

        /// <summary>
        /// Something under the comments changed: every scene is reread when next asked for,
        /// and listeners are told once, on the next idle pass.
        /// </summary>
        private void SceneStale()
        {
            // Both flags of every scene are set, so comments and aim data are all reread on their
            // next use.
            foreach (var scene in scenes.Values) scene.CommentsStale = scene.AimStale = true;
            sceneNotice = true;
        }

        /// <summary>
        /// Creates a scene on a document's first request and rereads its comments when stale.
        /// Strokes and targets are left to AimAt.
        /// </summary>
        private Scene SceneOf(RhinoDoc doc)
        {
            Scene scene;
            if (!scenes.TryGetValue(doc.RuntimeSerialNumber, out scene))
                scenes[doc.RuntimeSerialNumber] = scene = new Scene();
            if (scene.CommentsStale)
            {
                scene.CommentsStale = false;
                scene.Comments = ReadComments(doc);
            }
            return scene;
        }

        /// <summary>
        /// The comments of a document as read from it, ordered by number.
        /// </summary>
        private static List<Comment> ReadComments(RhinoDoc doc)
        {
            var comments = new List<Comment>();
            // "*" matches a comment point whatever its number.
            var objects = doc.Objects.FindByUserString(CommentKey, "*", false, false, true, AnyPoint) ?? new RhinoObject[0];
            foreach (RhinoObject obj in objects)
            {
                Rhino.Geometry.Point point = obj.Geometry as Rhino.Geometry.Point;
                if (point == null) continue;
                ObjectAttributes attributes = obj.Attributes;
                Int32 number;
                // A number that fails to parse stays 0, and such a comment sorts first.
                Int32.TryParse(attributes.GetUserString(CommentKey), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number);
                Comment comment = new Comment
                {
                    Id = obj.Id,
                    Number = number,
                    Text = attributes.GetUserString(CommentTextKey) ?? "",
                    Point = point.Location,
                    Normal = Vector(attributes.GetUserString(CommentNormalKey)),
                    Visible = OnVisibleLayer(doc, obj)
                };

                String[] link = (attributes.GetUserString(CommentOnKey) ?? "").Split(' ');
                Guid linked;
                if (link.Length == 2 && Guid.TryParse(link[1], out linked))
                {
                    // Only the first word "sketch" pins to a stroke; any other first word with a
                    // valid id pins to an object.
                    if (link[0] == "sketch") comment.Sketch = linked; else comment.Object = linked;
                }

                String[] image = (attributes.GetUserString(CommentImageKey) ?? "").Split(';');
                Int32 imageWidth, imageHeight;
                // A picture needs a non-empty id and a positive width and height; otherwise the
                // comment is read without one.
                if (image.Length >= 3 && image[0].Length > 0
                    && Int32.TryParse(image[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out imageWidth) && imageWidth > 0
                    && Int32.TryParse(image[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out imageHeight) && imageHeight > 0)
                {
                    comment.Image = image[0];
                    comment.ImageWidth = imageWidth;
                    comment.ImageHeight = imageHeight;
                }

                comments.Add(comment);
            }
            // Ordered by number. List.Sort is not stable, so comments with equal numbers may come
            // in either order.
            comments.Sort((a, b) => a.Number.CompareTo(b.Number));
            return comments;
        }

        /// <summary>
        /// Parses "x,y,z" written with the invariant culture; missing or malformed text gives the Z
        /// axis.
        /// </summary>
        private static Vector3d Vector(String text)
        {
            String[] parts = (text ?? "").Split(',');
            Double x, y, z;
            if (parts.Length == 3
                && Double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                && Double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)
                && Double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z))
            {
                return new Vector3d(x, y, z);
            }
            return Vector3d.ZAxis;
        }

        /// <summary>
        /// "R" writes a double that parses back to the same value, with the invariant culture so a
        /// decimal comma never enters the comma-separated lists.
        /// </summary>
        private static String Number(Double value)
        {
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal IReadOnlyList<Comment> Comments(RhinoDoc doc)
        {
            return SceneOf(doc).Comments;
        }

        /// <summary>
        /// Where a comment would be put. The sketch under the pointer is preferred; failing
        /// that, the surface under it, and failing that, the construction plane.
        /// </summary>
        private Aim AimAt(RhinoView view, Point point)
        {
            RhinoDoc doc = view.Document;
            RhinoViewport viewport = view.ActiveViewport;
            Scene scene = SceneOf(doc);
            // Strokes and targets are gathered again only on the first aim after a change in the
            // document.
            if (scene.AimStale)
            {
                scene.AimStale = false;
                scene.Strokes = CollectStrokes(doc);
                scene.Targets = CollectTargets(doc);
            }
            Vector3d towards = -viewport.CameraDirection;
            towards.Unitize();

            Point2d pointer = new Point2d(point.X, point.Y);
            Aim aim = null;
            // 14 pixels times the view's scale: 21 pixels at a scale of 1.5. Each nearer hit
            // shrinks the reach, so the nearest segment of any stroke wins.
            double reach = CommentSnap * Toolbar.Scale(view);

            foreach (Stroke stroke in scene.Strokes)
            {
                if (!StrokeVisibleInView(doc, viewport, stroke.Attributes)) continue;

                Point2d? from = ToScreen(viewport, stroke.Points[0]);
                for (Int32 i = 1; i < stroke.Points.Length; i++)
                {
                    Point2d? to = ToScreen(viewport, stroke.Points[i]);
                    if (from.HasValue && to.HasValue)
                    {
                        Vector2d segment = to.Value - from.Value, to_pointer = pointer - from.Value;
                        double length = segment.X * segment.X + segment.Y * segment.Y;
                        // The pointer's projection onto the segment, clamped to its ends; a
                        // segment of zero length uses its start.
                        double along = length > 0 ? Math.Max(0, Math.Min(1, (to_pointer.X * segment.X + to_pointer.Y * segment.Y) / length)) : 0;
                        Point2d near = from.Value + segment * along;
                        double gap = near.DistanceTo(pointer);
                        if (gap < reach)
                        {
                            reach = gap;
                            aim = new Aim
                            {
                                Screen = near,
                                Point = stroke.Points[i - 1] + (stroke.Points[i] - stroke.Points[i - 1]) * along,
                                Normal = towards,
                                Sketch = stroke.Id,
                                Chip = "Sketch · " + SketchName(stroke.Attributes)
                            };
                        }
                    }
                    // The projection of this point is carried to the next segment, so each point
                    // is projected only once.
                    from = to;
                }
            }

            // No sketch near the pointer: hit whatever geometry is there, and name its layer.
            if (aim == null)
            {
                Line ray;
                if (ViewLine(viewport, point, out ray))
                {
                    var hit = HitSurface(viewport, ray, scene.Targets);
                    if (hit != null)
                    {
                        // The chip names the object's layer; an object that cannot be found leaves
                        // the chip empty.
                        var target = doc.Objects.FindId(hit.ObjectId);
                        aim = new Aim
                        {
                            Screen = pointer,
                            Point = hit.Point,
                            Normal = hit.Normal,
                            Object = hit.ObjectId,
                            Chip = target != null ? "Layer · " + LayerPath(doc, target) : ""
                        };
                    }
                    else
                    {
                        // With no surface hit, the comment lies on the construction plane and
                        // faces along its normal.
                        hit = HitPlane(viewport, ray, viewport.ConstructionPlane());
                        if (hit != null) aim = new Aim { Screen = pointer, Point = hit.Point, Normal = hit.Normal };
                    }
                }
            }
            if (aim == null) return null;

            // Facing the viewpoint.
            if (aim.Normal * towards < 0) aim.Normal = -aim.Normal;
            // The aim records its view, so Hover and PaintComments can tell it apart from another
            // view's.
            aim.View = view.RuntimeSerialNumber;
            return aim;
        }

        private static String SketchName(ObjectAttributes attributes)
        {
            // An unnamed sketch is called by the sketch layer name.
            return String.IsNullOrEmpty(attributes.Name) ? LayerName : attributes.Name;
        }

        private static String LayerPath(RhinoDoc doc, RhinoObject obj)
        {
            var index = obj.Attributes.LayerIndex;
            // An index outside the layer table, or a missing layer, gives an empty path.
            return index >= 0 && index < doc.Layers.Count && doc.Layers[index] != null ? doc.Layers[index].FullPath : "";
        }

        /// <summary>
        /// What the comment is on, or null if there is nothing to say about it:
        /// its sketch has gone, or its object's layer is gone.
        /// </summary>
        private static String[] LinkOf(RhinoDoc doc, Comment comment)
        {
            // A sketch link is shown while the stroke exists; an object link only while its layer
            // has a path.
            if (comment.Sketch != Guid.Empty)
            {
                var obj = doc.Objects.FindId(comment.Sketch);
                return obj != null && !obj.IsDeleted ? new[] { SketchController.LayerName, SketchName(obj.Attributes) } : null;
            }
            if (comment.Object != Guid.Empty)
            {
                var obj = doc.Objects.FindId(comment.Object);
                String path = (obj != null && !obj.IsDeleted) ? LayerPath(doc, obj) : "";
                return path.Length > 0 ? new[] { "Layer", path } : null;
            }
            return null;
        }

        /// <summary>
        /// One past the highest number after "Sketch " or "Stroke ", both seven characters long.
        /// With "Stroke 4" and "Sketch 9", the next is "Stroke 10"; suffixes that are not numbers
        /// are ignored.
        /// </summary>
        private static String NextSketchName(RhinoDoc doc)
        {
            Int32 highest = 0;
            foreach (RhinoObject obj in StrokeObjects(doc))
            {
                String name = obj.Attributes.Name ?? "";
                if (name.StartsWith("Sketch ", StringComparison.Ordinal) || name.StartsWith("Stroke ", StringComparison.Ordinal))
                {
                    Int32 number;
                    if (Int32.TryParse(name.Substring(7), out number)) highest = Math.Max(highest, number);
                }
            }
            return "Stroke " + (highest + 1);
        }

        /// <summary>The comment under the pointer is edited - or given a picture, where its
        /// add-picture button is clicked; elsewhere a new comment is written at the pointer.</summary>
        private void CommentClick(RhinoView view, Point point)
        {
            // An open editor keeps its writing before the click does anything else.
            if (editor != null) editor.Commit();
            Comment under = LabelAt(view, point);
            if (under != null)
            {
                LabelPlace plate;
                // The picture is picked only where the hovered label has an add-picture button and
                // the click falls on it.
                if (PlaceLabel(view.ActiveViewport, view.Document, under, Toolbar.Scale(view), out plate)
                    && plate.AddImage.Width > 0 && plate.AddImage.Contains(point))
                {
                    PickCommentImage(view, under);
                    return;
                }
                Write(view, under);
                return;
            }

            Aim aim = AimAt(view, point);
            if (aim == null) return;

            Int32 number = 1;
            // One past the highest number, starting at 1: with comments 1, 2 and 5 the new one is
            // 6; with none it is 1. Gaps are not reused.
            foreach (Comment other in SceneOf(view.Document).Comments) number = Math.Max(number, other.Number + 1);
            // The new comment has no id until AddComment puts its point into the document.
            Write(view, new Comment { Number = number, Point = aim.Point, Normal = aim.Normal, Sketch = aim.Sketch, Object = aim.Object });
        }

        /// <summary>
        /// Tracks the comment and the aim under the pointer, redrawing only when either changes.
        /// </summary>
        internal void Hover(RhinoView view, Point point)
        {
            // No hover tracking while inactive or dragging.
            if (!active || view == null || Dragging) return;

            // While a comment is being written, neither labels nor aims follow the pointer.
            Comment under = writing == null ? LabelAt(view, point) : null;
            Aim next = Tool == SketchTool.Comment && under == null && writing == null ? AimAt(view, point) : null;
            Guid commentId = under != null ? under.Id : Guid.Empty;

            // A redraw is needed only when the hovered comment changes, an aim appears or goes, or
            // the aim moves to another view, moves half a pixel or more, or changes chip or
            // sketch.
            bool unchanged = commentId == overComment
                && (aim == null) == (next == null)
                && (aim == null || aim.View == next.View && aim.Screen.DistanceTo(next.Screen) < 0.5
                    && aim.Chip == next.Chip && aim.Sketch == next.Sketch);
            overComment = commentId; aim = next;
            if (!unchanged) view.Redraw();
        }

        /// <summary>The pointer has left the view.</summary>
        internal void HoverEnd()
        {
            // Redraws only if something was showing.
            if (aim == null && overComment == Guid.Empty) return;
            aim = null; overComment = Guid.Empty;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// The comment whose pill the point is on, if any. The last one drawn wins.
        /// </summary>
        private Comment LabelAt(RhinoView view, Point point)
        {
            if (view == null || view.Document == null) return null;
            RhinoDoc doc = view.Document;
            Double scale = Toolbar.Scale(view);
            List<Comment> comments = SceneOf(doc).Comments;
            // Walks from the last comment back, so the label drawn on top is the one found.
            for (Int32 i = comments.Count - 1; i >= 0; i--)
            {
                Comment comment = comments[i];
                if (!comment.Visible) continue;
                System.Drawing.RectangleF pill; System.Drawing.Point corner; LabelPicture label;
                if (LabelBox(view.ActiveViewport, doc, comment, scale, out pill, out corner, out label)
                    && pill.Contains(point))
                {
                    return comment;
                }
            }
            return null;
        }

        /// <summary>
        /// PlaceLabel's result split into the three values callers use.
        /// </summary>
        private bool LabelBox(RhinoViewport viewport, RhinoDoc doc, Comment comment, Double scale,
            out System.Drawing.RectangleF pill, out System.Drawing.Point corner, out LabelPicture label)
        {
            LabelPlace plate;
            bool placed = PlaceLabel(viewport, doc, comment, scale, out plate);
            pill = plate.Pill; corner = plate.Corner; label = plate.Label;
            return placed;
        }

        /// <summary>
        /// Where one comment lies on screen. Nothing at all where the point is behind the
        /// camera, or off the view.
        /// </summary>
        private bool PlaceLabel(RhinoViewport viewport, RhinoDoc doc, Comment comment, Double scale, out LabelPlace place)
        {
            place = new LabelPlace();
            Point2d? anchor = ToScreen(viewport, comment.Point);
            Size size = viewport.Size;
            // A point behind the camera, or outside the viewport's client rectangle, has no label.
            if (!anchor.HasValue || anchor.Value.X < 0 || anchor.Value.Y < 0 || anchor.Value.X > size.Width || anchor.Value.Y > size.Height) return false;

            // The one being written is drawn without its text, which the editor shows.
            Boolean writingThis = writing != null && writing.Id == comment.Id
                && writingView != null && writingView.ActiveViewportID == viewport.Id;
            // Only the comment under the pointer names what it is pinned to.
            Boolean under = !writingThis && comment.Id != Guid.Empty && comment.Id == overComment;
            String[] link = under ? LinkOf(doc, comment) : null;
            Boolean canAddImage = under && active && Tool == SketchTool.Comment;

            // A picture needs an id and a positive size, as ReadComments requires.
            Boolean imaged = comment.Image.Length > 0 && comment.ImageWidth > 0 && comment.ImageHeight > 0;
            Double imageWidth = 0, imageHeight = 0, imageRoom = 0;
            if (imaged)
            {
                // The room above the pill for a large picture, in unscaled units. An anchor at y
                // 300 with a scale of 1 leaves 300 - 10 - 25 - 18 = 247.
                Double bottom = anchor.Value.Y / scale - LabelLift - PillHeight - ImageGap - ImageGap - ImageGap;
                // The picture may be as wide as the viewport less 16 units.
                ImageSize(comment, enlarged.Contains(comment.Id), size.Width / scale - 16, bottom, out imageWidth, out imageHeight);
                // The picture's height and two gaps are reserved at the top of the label, keeping
                // the pill and anchor below it.
                imageRoom = imageHeight + ImageGap + ImageGap;
            }
            LabelPicture label = LabelFor(comment, link, writingThis, scale, canAddImage, imageRoom);
            // The label's anchor point, in pixels, is put on the comment's screen point, rounded
            // to whole pixels.
            Double left = Math.Round(anchor.Value.X - label.AnchorX * scale);
            Double top = Math.Round(anchor.Value.Y - label.AnchorY * scale);
            place.Label = label;
            place.Corner = new System.Drawing.Point((Int32)left, (Int32)top);
            // The pill in client pixels, for hit testing.
            place.Pill = new System.Drawing.RectangleF((Single)(left + label.Pill.X * scale), (Single)(top + label.Pill.Y * scale),
                (Single)(label.Pill.Width * scale), (Single)(label.Pill.Height * scale));
            if (label.AddImage.Width > 0)
                place.AddImage = new System.Drawing.RectangleF((Single)(left + label.AddImage.X * scale), (Single)(top + label.AddImage.Y * scale),
                    (Single)(label.AddImage.Width * scale), (Single)(label.AddImage.Height * scale));
            // The picture card is placed above the pill, in client pixels.
            if (imaged) PlaceImage(ref place, imageWidth, imageHeight, anchor.Value.X, size.Width, scale);
            return true;
        }

        /// <summary>
        /// The size a comment's picture is shown at, as a thumbnail or large.
        /// </summary>
        private static void ImageSize(Comment comment, Boolean large, Double roomWidth, Double roomHeight,
            out Double width, out Double height)
        {
            // A thumbnail fits within 76 x 52. A large picture fits the room, held between the
            // thumbnail size and 360 x 270. A 1280 x 720 picture as a thumbnail scales by
            // min(76/1280, 52/720), about 0.059, giving 76 x 43.
            Double w = large ? Math.Min(LargeWidth, Math.Max(ThumbWidth, roomWidth)) : ThumbWidth;
            Double h = large ? Math.Min(LargeHeight, Math.Max(ThumbHeight, roomHeight)) : ThumbHeight;
            Double ratio = Math.Min(w / comment.ImageWidth, h / comment.ImageHeight);
            // A large picture is never shown above twice its stored size.
            if (large) ratio = Math.Min(ratio, 2.0);
            // Neither side is drawn smaller than 24 units.
            width = Math.Max(24, Math.Round(comment.ImageWidth * ratio));
            height = Math.Max(24, Math.Round(comment.ImageHeight * ratio));
        }

        /// <summary>
        /// Makes the comment the one being written in this view and opens the editor over its pill.
        /// </summary>
        private void Write(RhinoView view, Comment comment)
        {
            writing = comment;
            writingView = view;
            aim = null;
            overComment = Guid.Empty;

            // The editor is made once; its Finished callback hands the writing to FinishWriting.
            if (editor == null) editor = new CommentEditor
            {
                Finished = FinishWriting
            };
            editor.PasteImage = PasteCommentImage;
            PlaceEditor(true);
            // If the editor did not open, the comment is not left half written.
            if (!editor.IsOpen) { writing = null; writingView = null; }
            view.Redraw();
        }

        /// <summary>Opens the editor over the comment's pill, or moves it with the pill.</summary>
        private void PlaceEditor(bool open)
        {
            // Only while a comment is being written in a view of a document.
            if (writing == null || writingView == null || writingView.Document == null) return;
            Double scale = Toolbar.Scale(writingView);
            System.Drawing.RectangleF pill; System.Drawing.Point corner; LabelPicture label;
            if (!LabelBox(writingView.ActiveViewport, writingView.Document, writing, scale, out pill, out corner, out label))
            {
                if (!open) editor.Commit();   // scrolled away: keep what was written
                return;
            }
            // The writing begins at the label's text column, three units below the top of the
            // pill.
            Point window = new Point(corner.X + (Int32)Math.Round(label.TextLeft * scale), (Int32)Math.Round(pill.Y + 3 * scale));
            if (!open && window == editorAt) return;   // nothing moved
            editorAt = window;
            System.Drawing.Point screen = writingView.ClientToScreen(window);
            // Opening hands the editor the comment's current writing; later calls only move it.
            if (open) editor.Open(screen, scale, WritingWidth, DiscSize, writing.Text);
            else editor.MoveTo(screen, scale);
        }

        /// <summary>
        /// The writing has been finished with, one way or another. An empty title on a
        /// comment not yet pinned leaves nothing behind; on one that is, deletes it.
        /// </summary>
        internal void FinishWriting(String text)
        {
            // The writing state is cleared first, so the editor's callback is not handled twice
            // for the same comment.
            Comment comment = writing;
            RhinoView view = writingView;
            writing = null; writingView = null;
            if (comment == null) return;
            RhinoDoc doc = view != null ? view.Document : null;
            if (doc != null)
            {
                // Null text changes nothing; any other text is trimmed.
                text = text == null ? null : text.Trim();
                Boolean imaged = comment.NewImage != null;
                if (comment.Id == Guid.Empty)
                {
                    // Empty with a picture is still a comment.
                    if (!String.IsNullOrEmpty(text) || (text != null && imaged)) AddComment(doc, view, comment, text);
                }
                else if (text != null && (text != comment.Text || imaged))
                {
                    // An update or a deletion takes a single undo step.
                    uint record = doc.BeginUndoRecord("Comment");
                    var existing = doc.Objects.FindId(comment.Id);
                    // A pinned comment is deleted only when its writing is empty and it has no
                    // picture.
                    if (existing != null && text.Length == 0 && comment.Image.Length == 0)
                    {
                        doc.Objects.Delete(existing, true, true);
                    }
                    else if (existing != null)
                    {
                        var updated = existing.Attributes.Duplicate();
                        updated.SetUserString(CommentTextKey, text);
                        // The picture is written only when new bytes were pasted while writing.
                        if (imaged) WriteImage(updated, comment.Image, comment.ImageWidth, comment.ImageHeight, comment.NewImage);
                        doc.Objects.ModifyAttributes(existing, updated, true);
                    }
                    doc.EndUndoRecord(record);
                }
                // Marked stale even when nothing was written, which costs only a reread.
                SceneStale();
                doc.Views.Redraw();
            }
            Rhino.RhinoApp.SetFocusToMainWindow();
        }

        /// <summary>
        /// Puts a new comment into the document as a hidden point, its number, text, normal, link,
        /// picture and camera as user strings.
        /// </summary>
        private void AddComment(RhinoDoc doc, RhinoView view, Comment comment, String text)
        {
            Int32 group;
            // Layer and group come from AnnotationGroups; a negative layer leaves the default.
            Int32 layer = AnnotationGroups.LayerForNew(doc, true, out group);
            ObjectAttributes attributes = new ObjectAttributes();
            if (layer >= 0) attributes.LayerIndex = layer;
            attributes.Mode = ObjectMode.Hidden;
            attributes.Name = "Comment " + comment.Number.ToString();
            attributes.SetUserString(CommentKey, comment.Number.ToString(System.Globalization.CultureInfo.InvariantCulture));
            attributes.SetUserString("Crayon.Group", group.ToString(System.Globalization.CultureInfo.InvariantCulture));
            attributes.SetUserString(CommentTextKey, text);
            // Read back by Vector; round-trip formatting keeps it exact.
            attributes.SetUserString(CommentNormalKey, Number(comment.Normal.X) + "," + Number(comment.Normal.Y) + "," + Number(comment.Normal.Z));
            // Only one link is written, and a sketch link wins over an object link.
            if (comment.Sketch != Guid.Empty) attributes.SetUserString(CommentOnKey, "sketch " + comment.Sketch.ToString());
            else if (comment.Object != Guid.Empty) attributes.SetUserString(CommentOnKey, "object " + comment.Object.ToString());
            if (comment.NewImage != null) WriteImage(attributes, comment.Image, comment.ImageWidth, comment.ImageHeight, comment.NewImage);

            RhinoViewport viewport = view.ActiveViewport;
            Point3d camera = viewport.CameraLocation, target = viewport.CameraTarget;
            // The camera the comment was written from, as the viewport name, the camera location
            // and the target.
            attributes.SetUserString(CommentViewKey, String.Join(";", viewport.Name,
                Number(camera.X) + "," + Number(camera.Y) + "," + Number(camera.Z),
                Number(target.X) + "," + Number(target.Y) + "," + Number(target.Z)));

            uint record = doc.BeginUndoRecord("Comment");
            doc.Objects.AddPoint(comment.Point, attributes);
            doc.EndUndoRecord(record);
        }

        /// <summary>
        /// The bytes of a comment's stored picture, or null where it has none.
        /// </summary>
        private static Byte[] StoredImage(RhinoDoc doc, Guid commentId)
        {
            // Null without a document or a pinned comment.
            if (doc == null || commentId == Guid.Empty) return null;
            var existing = doc.Objects.FindId(commentId);
            String encoded = existing == null ? null : existing.Attributes.GetUserString(CommentImageDataKey);
            // Malformed base64 throws here; PictureOf catches it.
            return String.IsNullOrEmpty(encoded) ? null : Convert.FromBase64String(encoded);
        }

        /// <summary>
        /// A comment's picture, opened once and kept.
        /// </summary>
        private SketchController.CommentPicture PictureOf(RhinoDoc doc, Comment comment)
        {
            CommentPicture held;
            // The cache is keyed by image id and also holds nulls, so a picture that failed to
            // open is not tried again.
            if (pictures.TryGetValue(comment.Image, out held)) return held;

            held = null;
            try
            {
                // Bytes pasted but not yet stored are preferred over those in the document.
                Byte[] bytes = comment.NewImage ?? StoredImage(doc, comment.Id);
                if (bytes != null)
                {
                    held = new CommentPicture { Source = new Eto.Drawing.Bitmap(bytes) };
                }
            }
            catch (Exception)
            {
                // A picture that cannot be read is remembered as missing.
            }

            // Past 80 pictures, every one is disposed and the cache starts over.
            if (pictures.Count > 80) ForgetPictures();
            return pictures[comment.Image] = held;
        }

        private void ForgetPictures()
        {
            foreach (CommentPicture picture in pictures.Values)
            {
                if (picture == null) continue;
                foreach (Rhino.Display.DisplayBitmap bitmap in picture.Sized.Values) bitmap.Dispose();
                if (picture.Source != null) picture.Source.Dispose();
            }
            pictures.Clear();
        }

        /// <summary>One comment's picture at one size, kept for as long as it is drawn at it.</summary>
        private static Rhino.Display.DisplayBitmap Sized(CommentPicture picture, Int32 width, Int32 height)
        {
            // The width in the high 32 bits, the height in the low: 76 x 43 gives (76 << 32) | 43.
            Int64 key = ((Int64)width << 32) | (UInt32)height;
            Rhino.Display.DisplayBitmap bitmap;
            if (picture.Sized.TryGetValue(key, out bitmap)) return bitmap;
            // Once six sizes are held, all of them are disposed and the cache for this picture
            // starts over.
            if (picture.Sized.Count >= 6)
            {
                foreach (Rhino.Display.DisplayBitmap old in picture.Sized.Values) old.Dispose();
                picture.Sized.Clear();
            }
            using (Eto.Drawing.Bitmap resized = new Eto.Drawing.Bitmap(picture.Source, width, height, Eto.Drawing.ImageInterpolation.High))
            using (System.Drawing.Bitmap drawn = ToSystemBitmap(resized))
            {
                // The disposables are freed once Rhino's bitmap is made from them.
                picture.Sized[key] = new Rhino.Display.DisplayBitmap(drawn);
                return picture.Sized[key];
            }
        }

        /// <summary>
        /// An Eto bitmap as a System.Drawing one, through PNG in memory.
        /// </summary>
        private static System.Drawing.Bitmap ToSystemBitmap(Eto.Drawing.Bitmap picture)
        {
            // Goes through PNG bytes in memory to get from an Eto bitmap to a System.Drawing one.
            return new System.Drawing.Bitmap(new System.IO.MemoryStream(picture.ToByteArray(Eto.Drawing.ImageFormat.Png)));
        }

        /// <summary>
        /// A picture scaled down for storing, as PNG - or as JPEG where the PNG is too large
        /// and the JPEG smaller.
        /// </summary>
        internal static Boolean PrepareImage(Eto.Drawing.Image image, out Byte[] bytes, out Int32 width, out Int32 height)
        {
            bytes = null; width = height = 0;
            if (image == null || image.Width < 1 || image.Height < 1) return false;

            // The longest side is brought down to 1280: 4000 x 3000 scales by 0.32 to 1280 x 960,
            // while smaller pictures keep their size.
            Double fit = Math.Min(1, (Double)ImageStoredSide / Math.Max(image.Width, image.Height));
            width = Math.Max(1, (Int32)Math.Round(image.Width * fit));
            height = Math.Max(1, (Int32)Math.Round(image.Height * fit));
            using (Eto.Drawing.Bitmap scaled = new Eto.Drawing.Bitmap(image, width, height, Eto.Drawing.ImageInterpolation.High))
            {
                bytes = scaled.ToByteArray(Eto.Drawing.ImageFormat.Png);
                // A PNG over 700 KiB is tried as JPEG, which is kept only if it is smaller.
                if (bytes.Length > ImageStoredBytes)
                {
                    Byte[] jpeg = scaled.ToByteArray(Eto.Drawing.ImageFormat.Jpeg);
                    if (jpeg != null && jpeg.Length > 0 && jpeg.Length < bytes.Length) bytes = jpeg;
                }
            }
            return bytes != null && bytes.Length > 0;
        }

        /// <summary>Whether a comment's picture bytes are PNG.</summary>
        private static Boolean IsPng(Byte[] bytes)
        {
            // Compares the first four bytes with the start of the PNG signature; five or more
            // bytes are needed.
            return bytes.Length > 4 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
        }

        /// <summary>
        /// Lets the user choose a picture file for a comment, and stores it on the comment.
        /// </summary>
        private void PickCommentImage(RhinoView view, Comment comment)
        {
            Guid id = comment.Id;
            RhinoDoc doc = view.Document;
            // The dialog opens after the click has been handled; the comment's id is kept so it is
            // looked up again when the picture is stored.
            Eto.Forms.Application.Instance.AsyncInvoke(delegate
            {
                try
                {
                    var dialog = new Eto.Forms.OpenFileDialog { Title = "Add a picture to the comment" };
                    dialog.Filters.Add(new Eto.Forms.FileFilter("Pictures", PictureFiles));
                    // While the dialog is open, the key hook treats keys as typing, so letter
                    // shortcuts do not fire.
                    Func<bool> typing = delegate { return true; };
                    KeyHook.TextEntry.Add(typing);
                    Eto.Forms.DialogResult result;
                    try { result = dialog.ShowDialog(Rhino.UI.RhinoEtoApp.MainWindow); }
                    finally { KeyHook.TextEntry.Remove(typing); }
                    if (result != Eto.Forms.DialogResult.Ok || String.IsNullOrEmpty(dialog.FileName)) return;

                    using (Eto.Drawing.Bitmap image = new Eto.Drawing.Bitmap(dialog.FileName))
                    {
                        Byte[] bytes; Int32 width, height;
                        // Stored straight into the document, with its own undo step.
                        if (PrepareImage(image, out bytes, out width, out height)) StoreImage(doc, id, bytes, width, height);
                    }
                }
                catch (Exception caught)
                {
                    // A picture that cannot be read or stored is reported on the command line, and
                    // nothing changes.
                    RhinoApp.WriteLine("Crayon comments: that picture could not be added (" + caught.Message + ").");
                }
            });
        }

        /// <summary>
        /// Pastes a picture from the clipboard into the comment being written: a picture
        /// file where the clipboard holds one, else the clipboard's own image.
        /// </summary>
        private Boolean PasteCommentImage()
        {
            if (writing == null) return false;
            try
            {
                Eto.Forms.Clipboard board = Eto.Forms.Clipboard.Instance;
                Eto.Drawing.Image image = null;
                // File links take priority, and the first with a listed picture extension is read.
                // A clipboard image is taken only when the clipboard holds no text.
                if (board.ContainsUris)
                {
                    foreach (Uri uri in board.Uris ?? new Uri[0])
                    {
                        if (uri.IsFile && Array.IndexOf(PictureFiles, System.IO.Path.GetExtension(uri.LocalPath).ToLowerInvariant()) >= 0)
                        {
                            image = new Eto.Drawing.Bitmap(uri.LocalPath);
                            break;
                        }
                    }
                }
                else if (!board.ContainsText && board.ContainsImage) image = board.Image;
                if (image == null) return false;

                // The image, including one taken from the clipboard, is disposed once prepared.
                using (image)
                {
                    Byte[] bytes; Int32 width, height;
                    if (!PrepareImage(image, out bytes, out width, out height)) return false;
                    // The bytes are held on the comment being written and reach the document only
                    // when FinishWriting adds or updates it.
                    GiveImage(writing, bytes, width, height);
                }
                if (writingView != null) writingView.Redraw();
                return true;
            }
            catch (Exception caught)
            {
                RhinoApp.WriteLine("Crayon comments: that picture could not be pasted (" + caught.Message + ").");
                return false;
            }
        }

        private void GiveImage(Comment comment, Byte[] bytes, Int32 width, Int32 height)
        {
            // A new id each time, so the picture caches keyed by id do not return the old picture.
            comment.Image = NewImageId();
            comment.ImageWidth = width;
            comment.ImageHeight = height;
            comment.NewImage = bytes;
        }

        /// <summary>
        /// Writes or, with null bytes, removes a pinned comment's picture, in one undo step.
        /// </summary>
        private void StoreImage(RhinoDoc doc, Guid commentId, Byte[] bytes, Int32 width, Int32 height)
        {
            var existing = doc.Objects.FindId(commentId);
            if (existing == null) return;
            uint record = doc.BeginUndoRecord("Comment picture");
            try
            {
                var updated = existing.Attributes.Duplicate();
                // Removing a picture also drops its large state.
                if (bytes == null) { updated.SetUserString(CommentImageKey, null); updated.SetUserString(CommentImageDataKey, null); enlarged.Remove(commentId); }
                else WriteImage(updated, NewImageId(), width, height, bytes);
                doc.Objects.ModifyAttributes(existing, updated, true);
            }
            finally { if (record != 0) doc.EndUndoRecord(record); }
            // The scene is reread so the change shows at once.
            SceneStale();
            doc.Views.Redraw();
        }

        /// <summary>
        /// A click on a comment picture's buttons: enlarge or shrink it, or - in the comment
        /// tool, while it is large - remove it.
        /// </summary>
        private Boolean CommentImageClick(RhinoView view, Point point)
        {
            // Whether a click fell on a picture's expand or remove button; if so it is handled and
            // PointerDown goes no further.
            RhinoDoc doc = view.Document;
            if (doc == null) return false;
            List<Comment> comments = SceneOf(doc).Comments;
            Double scale = 0;
            // Topmost first, as in LabelAt.
            for (Int32 i = comments.Count - 1; i >= 0; i--)
            {
                Comment comment = comments[i];
                if (!comment.Visible || comment.Image.Length == 0) continue;
                // The scale is worked out once, and only if some visible comment has a picture.
                if (scale == 0) scale = Toolbar.Scale(view);
                LabelPlace plate;
                if (!PlaceLabel(view.ActiveViewport, doc, comment, scale, out plate) || !plate.HasImage) continue;
                if (plate.Expand.Contains(point))
                {
                    EndDrag();
                    // Toggles: removing an id that is there, or adding it when it is not.
                    if (!enlarged.Remove(comment.Id)) enlarged.Add(comment.Id);
                    view.Redraw();
                    return true;
                }
                // Removal only in the comment tool while the picture is large, which is when
                // PaintCommentImage draws that button.
                if (tool == SketchTool.Comment && enlarged.Contains(comment.Id) && plate.Remove.Contains(point))
                {
                    EndDrag();
                    if (editor != null) editor.Commit();
                    StoreImage(doc, comment.Id, null, 0, 0);
                    return true;
                }
            }
            return false;
        }

        /// <summary>A comment's picture as Rhino holds it, if its attributes say there is one.</summary>
        internal static SketchController.CommentImageRef ImageRefOf(RhinoObject obj)
        {
            // The file name is "comment-" with the comment's number, or the image id where there
            // is none, and ".jpg" only where the stored kind says jpg.
            String[] parts = (obj.Attributes.GetUserString(CommentImageKey) ?? "").Split(';');
            if (parts.Length < 3 || parts[0].Length == 0) return null;
            String number = obj.Attributes.GetUserString(CommentKey) ?? "";
            return new SketchController.CommentImageRef
            {
                ObjectId = obj.Id,
                ImageId = parts[0],
                FileName = "comment-" + (number.Length > 0 ? number : parts[0]) + (parts.Length > 3 && parts[3] == "jpg" ? ".jpg" : ".png"),
                Label = "Comment " + number + " picture"
            };
        }

        /// <summary>
        /// Writes one comment's picture into a folder of its own, once.
        /// </summary>
        internal static String ExportImage(RhinoDoc doc, SketchController.CommentImageRef image, String folder)
        {
            // Null where the comment has no stored bytes or a path falls outside its folder.
            var carrier = doc.Objects.FindId(image.ObjectId);
            String encoded = carrier == null ? null : carrier.Attributes.GetUserString(CommentImageDataKey);
            if (String.IsNullOrEmpty(encoded)) return null;
            String directory = System.IO.Path.Combine(folder, image.ImageId);
            String file = System.IO.Path.Combine(directory, image.FileName);
            // The image's folder must lie below the given folder, and the file below the image's
            // folder.
            if (!Within(folder, directory) || !Within(directory, file)) return null;
            System.IO.Directory.CreateDirectory(directory);
            // A file already there is kept, so each picture is written once.
            if (!System.IO.File.Exists(file)) System.IO.File.WriteAllBytes(file, Convert.FromBase64String(encoded));
            return file;
        }

        /// <summary>Whether a path lies below a folder.</summary>
        private static Boolean Within(String folder, String path)
        {
            // With folder "C:\out", the path "C:\out\abc" is within it, while "C:\out" itself is
            // not, since it must be longer than the root with its separator. The test ignores
            // case.
            String root = System.IO.Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += System.IO.Path.DirectorySeparatorChar;
            String full = System.IO.Path.GetFullPath(path);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes each visible comment whose pill is under the pointer, or whose point lies within
        /// radius pixels of it.
        /// </summary>
        private Boolean EraseCommentsAt(RhinoView view, Point point, Double radius)
        {
            RhinoDoc doc = view.Document;
            Double scale = Toolbar.Scale(view);

            Boolean changed = false;
            foreach (Comment comment in SceneOf(doc).Comments.ToArray())
            {
                if (!comment.Visible) continue;
                System.Drawing.RectangleF pill; System.Drawing.Point corner; LabelPicture label;
                if (!LabelBox(view.ActiveViewport, doc, comment, scale, out pill, out corner, out label)) continue;

                Point2d? anchor = ToScreen(view.ActiveViewport, comment.Point);
                if (!pill.Contains(point) && !(anchor.HasValue && anchor.Value.DistanceTo(new Point2d(point.X, point.Y)) < radius)) continue;

                var carrier = doc.Objects.FindId(comment.Id);
                if (carrier == null) continue;
                // Comment deletions join the erase drag's undo record, so one undo brings back
                // strokes and comments together.
                BeginChange(doc);
                changed |= doc.Objects.Delete(carrier, true, true);
            }
            if (changed) SceneStale();
            return changed;
        }

        /// <summary>
        /// Each comment as a pill above its point, its picture above that, and the aim
        /// of the comment tool under the pointer.
        /// </summary>
        private void PaintComments(DrawEventArgs e)
        {
            // Draws every visible comment's label and picture, the comment still being written and
            // the comment tool's aim, into one viewport.
            RhinoDoc doc = e.RhinoDoc;
            RhinoView view = e.Viewport.ParentView;
            if (doc == null || view == null) return;
            Double scale = Toolbar.Scale(view);

            // Whether this viewport is the one a comment is being written in.
            Boolean beingWritten = writing != null && writingView != null
                && writingView.ActiveViewportID == e.Viewport.Id && writingView.Document == doc;

            foreach (Comment comment in SceneOf(doc).Comments)
            {
                if (!comment.Visible) continue;
                // The comment being written is drawn from its copy in progress, so its picture and
                // size show before it is stored.
                Comment shown = beingWritten && writing.Id == comment.Id ? writing : comment;
                LabelPlace plate;
                if (!PlaceLabel(e.Viewport, doc, shown, scale, out plate)) continue;
                e.Display.DrawBitmap(plate.Label.Bitmap, plate.Corner.X, plate.Corner.Y);
                if (plate.HasImage) PaintCommentImage(e, doc, shown, plate, scale);
            }

            // A comment not yet pinned is not in the document at all, so it is drawn here.
            if (beingWritten)
            {
                LabelPlace place;
                // A comment not yet pinned has an empty id and so is not among the scene's
                // comments.
                if (writing.Id == Guid.Empty && PlaceLabel(e.Viewport, doc, writing, scale, out place))
                {
                    e.Display.DrawBitmap(place.Label.Bitmap, place.Corner.X, place.Corner.Y);
                    if (place.HasImage) PaintCommentImage(e, doc, writing, place, scale);
                }
                // The editor follows the pill once the frame is drawn.
                Eto.Forms.Application.Instance.AsyncInvoke(delegate { PlaceEditor(false); });
            }

            // The mark of the thing a click pins the next comment to.
            if (active && Tool == SketchTool.Comment && aim != null && aim.View == view.RuntimeSerialNumber
                && view.ActiveViewportID == e.Viewport.Id)
            {
                LabelPicture ghost = GhostFor(aim.Sketch != Guid.Empty, aim.Chip, scale);
                e.Display.DrawBitmap(ghost.Bitmap, (int)Math.Round(aim.Screen.X - ghost.AnchorX * scale),
                    (int)Math.Round(aim.Screen.Y - ghost.AnchorY * scale));
            }
        }

        /// <summary>
        /// Past 400 entries, every cached bitmap is disposed and the cache starts over.
        /// </summary>
        private LabelPicture Cached(String key, Func<LabelPicture> make)
        {
            LabelPicture cached;
            if (labels.TryGetValue(key, out cached)) return cached;
            if (labels.Count > 400)
            {
                foreach (LabelPicture b in labels.Values) b.Bitmap.Dispose();
                labels.Clear();
            }
            return labels[key] = make();
        }

        /// <summary>One comment's pill as a picture: the anchor dot, the numbered disc, the
        /// writing, the add-picture button and, above, the tag naming what it is pinned to.</summary>
        private LabelPicture LabelFor(Comment comment, String[] link, Boolean beingWritten, Double scale,
            Boolean addImage = false, Double imageRoom = 0)
        {
            // The key holds everything that changes the picture; the writing is left out while it
            // is being written, since the editor shows it.
            String key = String.Join("\n", new object[] { comment.Number, beingWritten ? "" : comment.Text,
                link == null ? "" : link[0] + " " + link[1], beingWritten, scale, Theme.Dark, addImage, imageRoom });
            return Cached(key, delegate
            {
                // A comment with no writing shows the word "Comment".
                String words = comment.Text.Length > 0 ? comment.Text : "Comment";
                var text = Picture.Text(words, 11.5, System.Windows.FontWeights.SemiBold, Picture.Ink, MaxTextWidth);
                var number = Picture.Text(comment.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), 10.5, System.Windows.FontWeights.Bold, White);
                // While being written the text column has the editor's fixed width of 170.
                Double textWidth = beingWritten ? WritingWidth : Math.Ceiling(text.WidthIncludingTrailingWhitespace);
                // Margin, disc, gap, text and end: text 60 units wide gives 3 + 19 + 6 + 60 + 10 =
                // 98.
                Double baseWidth = 3 + DiscSize + PillGap + textWidth + PillEnd;

                Double pillWidth = baseWidth + (addImage ? AddImageRoom : 0);
                var kind = link == null ? null : Picture.Text(link[0], 10.5, System.Windows.FontWeights.Medium, White);
                var name = link == null ? null : Picture.Text(link[1], 10.5, System.Windows.FontWeights.SemiBold, White, 220);
                Double tagWidth = link == null ? 0 : 7 + kind.WidthIncludingTrailingWhitespace + 5 + name.WidthIncludingTrailingWhitespace + 8;
                Double tagRoom = link != null ? TagHeight + TagGap : 0;

                // Wide enough that the pill stays centred on the anchor as it grows.
                Double width = Math.Ceiling(Math.Max(baseWidth + 2 * (pillWidth - baseWidth), tagWidth)) + 16;
                // The pill sits below the margin, the tag and any picture room, so the anchor
                // stays at the bottom of the bitmap.
                Double pillTop = PictureMargin + tagRoom + imageRoom;
                // The base pill is centred, and the add-picture room extends to the right. With
                // base 98, extra 22 and no tag, the width is 98 + 44 + 16 = 158 and the left 30,
                // so the base's centre, 79, is the anchor's x.
                Double pillLeft = (width - baseWidth) / 2;
                Double height = pillTop + PillHeight + LabelLift + 5 + PictureMargin;
                var pill = new System.Windows.Rect(pillLeft, pillTop, pillWidth, PillHeight);
                // The anchor dot lies LabelLift units below the pill.
                var anchor = new System.Windows.Point(width / 2, pillTop + PillHeight + LabelLift);
                // Without the button, an empty rectangle, whose zero width tells callers there is
                // no button.
                var add = addImage ? new System.Windows.Rect(pill.Right - PillEnd - AddImageRoom + 4, pillTop + 2, AddImageRoom, ImageButton + 3)
                                   : new System.Windows.Rect(0, 0, 0, 0);

                var bitmap = Picture.Render(width, height, scale, delegate(System.Windows.Media.DrawingContext context)
                {
                    context.DrawEllipse(Picture.Fill(SketchController.White), null, anchor, 4.5, 4.5);
                    context.DrawEllipse(Picture.Fill(Picture.Accent), null, anchor, 3, 3);

                    Picture.Card(context, pill, PillHeight / 2);

                    var centre = new System.Windows.Point(pillLeft + 3 + DiscSize / 2, pillTop + PillHeight / 2);
                    context.DrawEllipse(Picture.Fill(Picture.Accent), null, centre, DiscSize / 2, DiscSize / 2);
                    context.DrawText(number, new System.Windows.Point(centre.X - number.Width / 2, centre.Y - number.Height / 2));

                    // While the editor is open on it, the editor shows the writing.
                    if (!beingWritten)
                        context.DrawText(text, new System.Windows.Point(pillLeft + 3 + DiscSize + PillGap,
                            pillTop + (PillHeight - text.Height) / 2));

                    if (addImage) PaintAddImage(context, add);

                    if (link != null)
                    {
                        var panel = new System.Windows.Rect((width - tagWidth) / 2, PictureMargin, tagWidth, TagHeight);
                        context.DrawRoundedRectangle(Picture.Fill(SketchController.TagDark), null, panel, 8, 8);
                        // The kind is drawn at 55% opacity, the name at full.
                        context.PushOpacity(0.55);
                        context.DrawText(kind, new System.Windows.Point(panel.X + 7, panel.Y + (TagHeight - kind.Height) / 2));
                        context.Pop();
                        context.DrawText(name, new System.Windows.Point(panel.X + 7 + kind.WidthIncludingTrailingWhitespace + 5, panel.Y + (TagHeight - name.Height) / 2));
                    }
                });

                using (bitmap)
                {
                    return new LabelPicture { Bitmap = new Rhino.Display.DisplayBitmap(bitmap),
                        AnchorX = anchor.X, AnchorY = anchor.Y, Pill = pill,
                        TextLeft = pillLeft + 3 + DiscSize + PillGap, AddImage = add };
                }
            });
        }

        /// <summary>An add-picture glyph.</summary>
        private static void PaintAddImage(System.Windows.Media.DrawingContext context, System.Windows.Rect box)
        {
            // A 14-unit glyph centred in the button's box.
            Double left = box.X + (box.Width - 14) / 2, top = box.Y + (box.Height - 14) / 2;
            foreach (String path in PictureGlyph) PaintGlyph(context, path, left, top, 14, Picture.Ink2, 1.5);
        }

        /// <summary>
        /// The card drawn behind a picture, with an 8-unit margin on every side; PaintCommentImage
        /// draws it that margin up and left of the card.
        /// </summary>
        private SketchController.LabelPicture ImageCard(int width, int height, Double scale)
        {
            String key = String.Join("\n", new object[] { "imagecard", width, height, scale, Theme.Dark });
            return Cached(key, delegate
            {
                Double w = width / scale, h = height / scale;
                var bitmap = Picture.Render(w + 16, h + 16, scale, delegate(System.Windows.Media.DrawingContext context)
                {
                    Picture.Card(context, new System.Windows.Rect(8, 8, w, h), 7);
                });

                using (bitmap) return new SketchController.LabelPicture { Bitmap = new Rhino.Display.DisplayBitmap(bitmap) };
            });
        }

        private SketchController.LabelPicture ImageButtonPicture(String kind, Double scale)
        {
            String key = String.Join("\n", new object[] { "imagebutton", kind, scale });
            return Cached(key, delegate
            {
                var bitmap = Picture.Render(ImageButton, ImageButton, scale, delegate(System.Windows.Media.DrawingContext context)
                {
                    context.DrawRoundedRectangle(Picture.Fill(Picture.TipBack, 0.8), null,
                        new System.Windows.Rect(0, 0, ImageButton, ImageButton), 5.5, 5.5);
                    // Any kind other than "remove" or "smaller" draws the larger glyph.
                    String path = kind == "remove" ? RemoveGlyph : (kind == "smaller" ? SmallerGlyph : LargerGlyph);
                    PaintGlyph(context, path, 4, 4, 10, SketchController.White, 1.7);
                });

                using (bitmap) return new SketchController.LabelPicture { Bitmap = new Rhino.Display.DisplayBitmap(bitmap) };
            });
        }

        private static void PaintGlyph(System.Windows.Media.DrawingContext context, String path,
            Double left, Double top, Double size, System.Windows.Media.Color colour, Double stroke)
        {
            // The pen is widened by 24 / size to undo the scale below: 1.5 at size 14 gives 2.57,
            // which scales back to 1.5.
            var pen = new System.Windows.Media.Pen(Picture.Fill(colour), stroke * 24 / size)
            {
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round,
                LineJoin = System.Windows.Media.PenLineJoin.Round
            };
            context.PushTransform(new System.Windows.Media.TranslateTransform(left, top));
            context.PushTransform(new System.Windows.Media.ScaleTransform(size / 24, size / 24));
            context.DrawGeometry(null, pen, System.Windows.Media.Geometry.Parse(path));
            // Pops the scale, then the translation.
            context.Pop(); context.Pop();
        }

        /// <summary>The card, the picture and its buttons.</summary>
        private void PaintCommentImage(DrawEventArgs e, RhinoDoc doc, Comment comment, LabelPlace plate, Double scale)
        {
            // Skips a picture that already failed, without trying it again.
            if (unpaintable.Contains(comment.Image)) return;
            try
            {
                // Matches the 8-unit margin ImageCard leaves round the card.
                Int32 margin = (Int32)Math.Round(8 * scale);
                e.Display.DrawBitmap(ImageCard(plate.Card.Width, plate.Card.Height, scale).Bitmap,
                    plate.Card.X - margin, plate.Card.Y - margin);

                CommentPicture picture = PictureOf(doc, comment);
                // An unreadable picture leaves the card empty.
                if (picture != null) e.Display.DrawBitmap(Sized(picture, plate.Image.Width, plate.Image.Height), plate.Image.X, plate.Image.Y);

                // The buttons are drawn only while active and on pinned comments.
                if (!active || comment.Id == Guid.Empty) return;
                Boolean large = enlarged.Contains(comment.Id);
                e.Display.DrawBitmap(ImageButtonPicture(large ? "smaller" : "larger", scale).Bitmap, plate.Expand.X, plate.Expand.Y);
                if (large && Tool == SketchTool.Comment) e.Display.DrawBitmap(ImageButtonPicture("remove", scale).Bitmap, plate.Remove.X, plate.Remove.Y);
            }
            catch (Exception caught)
            {
                // One picture that will not paint must not stop everything else.
                unpaintable.Add(comment.Image);
                RhinoApp.WriteLine("Crayon comments: a comment's picture could not be shown (" + caught.Message + ").");
            }
        }

        /// <summary>
        /// A picture's card, centred over the anchor above the pill and kept inside the view,
        /// with the buttons in its top corners.
        /// </summary>
        private static void PlaceImage(ref LabelPlace place, Double width, Double height, Double anchorX, int viewportWidth, Double scale)
        {
            // The picture's size in pixels, at least one each way.
            Int32 imageWidth = Math.Max(1, (Int32)Math.Round(width * scale));
            Int32 imageHeight = Math.Max(1, (Int32)Math.Round(height * scale));

            Int32 indent = (Int32)Math.Round(ImagePad * scale);
            Int32 cardW = imageWidth + 2 * indent, cardH = imageHeight + 2 * indent;
            // The card ends ImageGap above the pill.
            Int32 cardTop = (Int32)Math.Round(place.Pill.Top - ImageGap * scale) - cardH;
            Int32 cardLeft = (Int32)Math.Round(anchorX - cardW / 2.0);
            // Kept inside the view across: a 90-pixel card over an anchor at x 20 would start at
            // -25 and is moved to 0; a card wider than the view starts at 0.
            cardLeft = Math.Max(0, Math.Min(cardLeft, viewportWidth - cardW));

            place.HasImage = true;
            place.Card = new System.Drawing.Rectangle(cardLeft, cardTop, cardW, cardH);
            place.Image = new System.Drawing.Rectangle(cardLeft + indent, cardTop + indent, imageWidth, imageHeight);
            Int32 buttonSize = (Int32)Math.Round(ImageButton * scale);
            Int32 inset = (Int32)Math.Round(3 * scale);
            // The expand button sits in the picture's top-right corner, the remove button in its
            // top-left.
            place.Expand = new System.Drawing.Rectangle(place.Image.Right - buttonSize - inset, place.Image.Top + inset, buttonSize, buttonSize);
            place.Remove = new System.Drawing.Rectangle(place.Image.Left + inset, place.Image.Top + inset, buttonSize, buttonSize);
        }

        /// <summary>A comment's picture, kept as user strings on the comment's own point.</summary>
        private static void WriteImage(ObjectAttributes attributes, String id, Int32 width, Int32 height, Byte[] bytes)
        {
            // Id, width and height with the invariant culture, and the kind from the bytes'
            // signature.
            attributes.SetUserString(CommentImageKey, String.Join(";", id,
                width.ToString(System.Globalization.CultureInfo.InvariantCulture), height.ToString(System.Globalization.CultureInfo.InvariantCulture),
                IsPng(bytes) ? "png" : "jpg"));
            attributes.SetUserString(CommentImageDataKey, Convert.ToBase64String(bytes));
        }

        private static String NewImageId()
        {
            // Twelve hex characters of a new GUID.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// A comment's opened picture, and the display bitmaps made of it at each size.
        /// </summary>
        private sealed class CommentPicture
        {
            /// <summary>
            /// Null is never stored here; a picture that fails to open is cached as a null
            /// CommentPicture instead.
            /// </summary>
            public Eto.Drawing.Bitmap Source;
            public readonly Dictionary<Int64, Rhino.Display.DisplayBitmap> Sized = new Dictionary<Int64, Rhino.Display.DisplayBitmap>();
        }

        /// <summary>
        /// A comment's picture as Rhino holds it: enough to find the comment and to write
        /// it back out as a file.
        /// </summary>
        internal sealed class CommentImageRef
        {
            public Guid ObjectId;
            public String ImageId, FileName, Label;
        }

        private sealed class CommentMarks : DisplayConduit
        {
            private readonly SketchController controller;

            public CommentMarks(SketchController controller)
            {
                this.controller = controller;
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                try
                {
                    controller.PaintComments(e);
                }
                catch (Exception caught)
                {
                    // After one failure the conduit turns itself off, so comments stop drawing
                    // rather than failing every frame.
                    Enabled = false;
                    Rhino.RhinoApp.WriteLine("Crayon comments: " + caught.Message);
                }
            }
        }

        /// <summary>
        /// Where a comment's label and picture lie on screen.
        /// </summary>
        private struct LabelPlace
        {
            /// <summary>
            /// Corner, Pill and AddImage are in client pixels; Card, Image, Expand and Remove are
            /// set only when HasImage is true.
            /// </summary>
            public LabelPicture Label;
            public System.Drawing.Point Corner;
            public System.Drawing.RectangleF Pill, AddImage;
            public bool HasImage;
            public System.Drawing.Rectangle Card, Image, Expand, Remove;
        }

        /// <summary>
        /// Each viewport's named view binding, per document.
        /// </summary>
        private static readonly Dictionary<UInt32, Dictionary<Guid, ViewBinding>> viewBindings =
            new Dictionary<UInt32, Dictionary<Guid, ViewBinding>>();

        /// <summary>A perspective camera put aside while the viewport shows an axis view.</summary>
        private sealed class SavedView
        {
            /// <summary>
            /// Target and Name are kept apart from Info so RestorePerspective can set them again.
            /// </summary>
            public ViewportInfo Info;
            public Point3d Target;
            public String Name;
        }

        /// <summary>
        /// The sketch colour; the former ones are replaced by it on the sketch layer.
        /// </summary>
        public static readonly DisplayColor Ink = DisplayColor.FromArgb(118, 28, 140);
        /// <summary>
        /// InkColor replaces a sketch layer colour equal to one of these with Ink.
        /// </summary>
        private static readonly DisplayColor[] FormerInks = { DisplayColor.FromArgb(36, 87, 214), DisplayColor.FromArgb(168, 33, 144) };
    }
}
