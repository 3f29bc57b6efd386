/*
 * Pointer input for drawing and erasing strokes. PointerDown decides from the tool, the pending
 * pick and the drawing method whether a click becomes a comment, a plane pick, a cursor move, an
 * erase drag or a draw drag. PointerMove extends or erases along the drag while the pointer stays
 * in the same view, and PointerUp ends it. A draw drag gathers world points, pressures, pixel
 * scales and screen travel in a DrawDrag, and FinishRun turns each run of two or more points into
 * a hidden polyline carrying its paint. Every document change of one drag shares a single undo
 * record, opened by BeginChange and closed by EndDrag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using DisplayColor = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace RhinoSketchingTool
{
    public sealed partial class SketchController
    {
        /// <summary>
        /// Returns whether the click was taken; false leaves it to Rhino, as in the Select and
        /// Views tools. A pressure below zero means there is no pen.
        /// </summary>
        public Boolean PointerDown(RhinoView view, Point point, Boolean shift, Boolean ctrl, Double pressure = -1)
        {
            if (!active || view == null) return false;
            // The picture buttons of comments are tested before the tool, so they answer in every
            // tool while the controller is active.
            if (CommentImageClick(view, point)) return true;
            if (tool == SketchTool.Select || tool == SketchTool.Views) return false;
            EndDrag();

            if (tool == SketchTool.Comment)
            {
                CommentClick(view, point);
                return true;
            }
            // Ctrl+Shift in the Draw tool picks a drawing plane on the surface under the pointer;
            // a miss there gives a borrowed plane back but does not reset to the default plane.
            if (tool == SketchTool.Draw && ctrl && shift)
            {
                picking = PickMode.None;
                PickDrawPlane(view, point, false);
                return true;
            }
            // A pending pick takes this one click and is cleared before it acts, so the next click
            // draws again.
            if (picking != PickMode.None)
            {
                PickMode mode = picking;
                picking = PickMode.None;
                if (mode == PickMode.Face) PickDrawPlane(view, point, true);
                else
                {
                    MoveCursor(view, point);
                    Refresh();
                }
                return true;
            }
            if (tool == SketchTool.Erase)
            {
                // The strokes this viewport shows are collected once per erase drag; EraseAt then
                // edits that list as it deletes and cuts strokes.
                erasing = new EraseDrag { View = view, Strokes = CollectStrokes(view.Document, view.ActiveViewport) };
                EraseAt(point);
                return true;
            }

            RhinoViewport viewport = view.ActiveViewport;
            String viewKey = null;
            // Drawing over a named view needs one chosen and on screen. With none chosen the
            // toolbar asks for one; with another camera the click only restores the chosen view
            // and draws nothing.
            if (method == DrawMethod.View)
            {
                String name = OverViewName;
                if (name == null)
                {
                    Toolbar.AskForView();
                    return true;
                }
                if (ViewKeyFor(view.Document, viewport) != overView)
                {
                    RestoreView(name, view);
                    return true;
                }
                viewKey = overView;
            }
            // Cursor draws on a plane through the 3D cursor facing the camera, View on one through
            // the camera target facing the camera, and every other method on the viewport's
            // construction plane.
            drawing = new DrawDrag
            {
                View = view,
                Plane = method == DrawMethod.Cursor ? new Plane(cursor, viewport.CameraDirection)
                    : method == DrawMethod.View ? new Plane(viewport.CameraTarget, viewport.CameraDirection)
                    : viewport.ConstructionPlane(),
                Color = StrokeColor,
                ViewKey = viewKey,
                Method = method
            };
            ExtendStroke(point, pressure);

            Boolean pen = pressure >= 0;
            // PenPressure changes, and Changed is raised, only when input switches between pen and
            // mouse.
            if (PenPressure != pen)
            {
                PenPressure = pen;
                Changed?.Invoke(this, EventArgs.Empty);
            }
            return true;
        }

        public void PointerMove(RhinoView view, Point point, Double pressure = -1)
        {
            RhinoView dragged = drawing?.View ?? erasing?.View;
            if (dragged == null) return;
            // A move into another view ends the drag rather than carrying it across.
            if (view == null || view.RuntimeSerialNumber != dragged.RuntimeSerialNumber)
            {
                EndDrag();
                return;
            }
            // A stroke drawn over a named view ends once the viewport stops showing that view, for
            // example after the camera moves.
            if (drawing?.ViewKey != null && !LiveVisibleInView(view.Document, view.ActiveViewport))
            {
                EndDrag();
                return;
            }
            if (drawing != null)
            {
                ExtendStroke(point, pressure);
                return;
            }
            EraseAt(point);
        }

        public void PointerUp()
        {
            EndDrag();
        }

        /// <summary>
        /// Finishes the live run, clears both drags, closes the drag's undo record and redraws the
        /// view that held the drag. With no drag it only bumps liveVersion, which lets every setter
        /// call it freely.
        /// </summary>
        private void EndDrag()
        {
            if (drawing != null) FinishRun();
            RhinoView view = drawing?.View ?? erasing?.View;
            drawing = null;
            erasing = null;
            liveVersion++;
            // An undoRecord of 0 means no record is open.
            if (undoRecord != 0)
            {
                undoDoc.EndUndoRecord(undoRecord);
                undoRecord = 0;
                undoDoc = null;
            }
            if (view == null) return;
            view.Document?.Views.Redraw();
        }

        private void BeginChange(RhinoDoc doc)
        {
            // Only the first change of a drag opens a record, so a single undo takes back a whole
            // stroke, or a whole erase with all its cut pieces.
            if (undoRecord != 0) return;
            undoRecord = doc.BeginUndoRecord(LayerName);
            undoDoc = doc;
        }

        private void ExtendStroke(Point point, Double penPressure)
        {
            // Turns one pointer position into a world point on the drag's surface or plane, with
            // its pressure, scale and travel.
            RhinoViewport viewport = drawing.View.ActiveViewport;
            Hit hit = null;
            Line ray;
            if (ViewLine(viewport, point, out ray))
            {
                if (method == DrawMethod.Surface)
                {
                    if (drawing.Targets == null) drawing.Targets = CollectTargets(drawing.View.Document);
                    hit = HitSurface(viewport, ray, drawing.Targets);
                }
                else hit = HitPlane(viewport, ray, drawing.Plane);
            }
            // A stroke is split where it leaves the surface it began on.
            if (hit == null || hit.ObjectId != drawing.ObjectId) FinishRun();
            // A miss only ends the run; the drag goes on, so a later hit starts a new stroke.
            if (hit == null) return;

            Double moved = 0, scale;
            // The first point of a run records the object it lies on. Plane hits leave ObjectId
            // empty, so a plane stroke never splits on this test.
            if (drawing.Points.Count == 0) drawing.ObjectId = hit.ObjectId;
            else
            {
                Double dx = point.X - drawing.Last.X;
                Double dy = point.Y - drawing.Last.Y;
                moved = Math.Sqrt(dx * dx + dy * dy);
                // Moves under MinPointSpacing (2 pixels) are dropped. Last is updated only for
                // kept points, so slow motion still adds up until it passes the spacing.
                if (moved < MinPointSpacing) return;
            }
            // The pixels per world unit at the point. Where Rhino gives none, or a value that is
            // not positive, the previous point's scale is reused, or 1 for a first point.
            if (!viewport.GetWorldToScreenScale(hit.Point, out scale) || !(scale > 0))
                scale = drawing.Scales.Count > 0 ? drawing.Scales[drawing.Scales.Count - 1] : 1;

            Double pressure = NextPressure(moved, penPressure);
            // Travel is cumulative screen distance: moves of 0, 5 and 3 pixels store 0, 5 and 8.
            drawing.Travel.Add(drawing.Points.Count == 0 ? 0 : drawing.Travel[drawing.Travel.Count - 1] + moved);
            drawing.Points.Add(hit.Point);
            drawing.Pressures.Add(pressure);
            drawing.Scales.Add(scale);
            drawing.Last = point;
            liveVersion++;
            drawing.View.Redraw();
        }

        /// <summary>
        /// The pressure at the next point: the pen's own where there is a pen, else one
        /// that falls as the mouse speeds up, smoothed along the distance moved.
        /// </summary>
        private Double NextPressure(Double moved, Double penPressure)
        {
            Int64 now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Time starts at zero, so the first interval is meaningless; the first point sets its
            // pressure outright below and never uses it.
            Double seconds = (Double)(now - drawing.Time) / System.Diagnostics.Stopwatch.Frequency;
            drawing.Time = now;
            Boolean first = drawing.Points.Count == 0;

            Double target, smoothing;
            if (penPressure >= 0)
            {
                drawing.Pen = true;
                // Pen pressure is capped at 1 and raised to 0.6, which lifts light touches: 0.25
                // becomes about 0.44.
                target = Math.Pow(Math.Min(1, penPressure), PenCurve);
                smoothing = PenSmoothing;
                if (first) drawing.Pressure = target;
            }
            else
            {
                // Speed is in pixels per second; no elapsed time at all counts as fast.
                Double speed = seconds > 0 ? moved / seconds : FastSpeed;
                // t runs from 0 at 300 px/s to 1 at 3000 px/s, and t*t*(3-2t) eases it. At 1650
                // px/s, t is 0.5, so the target is 1 - 0.7 * 0.5 = 0.65.
                Double t = Math.Max(0, Math.Min(1, (speed - SlowSpeed) / (FastSpeed - SlowSpeed)));
                target = 1 - (1 - FastPressure) * t * t * (3 - 2 * t);
                smoothing = MouseSmoothing;
                if (first) drawing.Pressure = StartPressure;
            }
            // Pressure moves toward the target by a share that grows with distance: after 16
            // pixels of mouse travel it covers 1 - e^-1, about 63% of the gap; the pen's 3 pixels
            // make it far quicker.
            if (!first) drawing.Pressure += (target - drawing.Pressure) * (1 - Math.Exp(-moved / smoothing));
            return drawing.Pressure;
        }

        /// <summary>
        /// The width and flow of each point of a stroke, from its pressures and the brush.
        /// A finished mouse stroke tapers off over its last stretch.
        /// </summary>
        private StrokePaint Paint(DrawDrag stroke, Boolean finished)
        {
            // Needs at least one point, since the first scale and the last travel are read.
            Int32 count = stroke.Points.Count;
            StrokePaint paint = new StrokePaint
            {
                Opacity = Brush.Opacity,
                Hardness = Brush.Hardness,
                Hardnesses = Brush.HardnessByPressure ? new Double[count] : null,
                PixelsPerUnit = stroke.Scales[0],
                Widths = new Double[count],
                Flows = new Double[count]
            };
            // The taper length in pixels is the larger of 14 and twice the brush size; pen strokes
            // and live strokes get none.
            Double liftOff = finished && !stroke.Pen ? Math.Max(LiftOffPixels, LiftOffSizes * Brush.Size) : 0;
            Double total = stroke.Travel[count - 1];
            for (Int32 i = 0; i < count; i++)
            {
                Double pressure = stroke.Pressures[i];
                // The taper factor is min(1, 0.2 + distance left / taper length). With a 14-pixel
                // taper, the last point keeps 0.2 of its pressure, a point 7 pixels before the end
                // 0.7, and points 11.2 pixels or more before it are untouched.
                if (liftOff > 0) pressure *= Math.Min(1, StartPressure + (total - stroke.Travel[i]) / liftOff);
                // Brush.Pressure blends how much pressure counts: at 0 every point acts as full
                // pressure, at 1 the pressure is used as it is.
                pressure = 1 + (pressure - 1) * Brush.Pressure;
                Double width = Brush.SizeByPressure ? Brush.Size * pressure : Brush.Size;
                // Flow runs from 0.35 at no pressure to 1.0 at full pressure.
                Double flow = Brush.OpacityByPressure ? FlowFloor + 0.65 * pressure : 1;
                // A width under one pixel is drawn at one pixel with its flow cut in proportion:
                // 0.5 pixels becomes 1 pixel at half flow.
                if (width < MinStrokePixels)
                {
                    flow *= width / MinStrokePixels;
                    width = MinStrokePixels;
                }
                // Widths are stored in world units, divided by each point's own pixels per unit,
                // so the stroke keeps the screen width it was drawn at.
                paint.Widths[i] = width / stroke.Scales[i];
                paint.Flows[i] = flow;
                if (paint.Hardnesses != null) paint.Hardnesses[i] = Brush.Hardness * pressure;
            }
            return paint;
        }

        /// <summary>
        /// Adds the points drawn so far as a stroke, and starts a new run.
        /// </summary>
        private void FinishRun()
        {
            // A run of fewer than two points adds nothing, but is still cleared below.
            if (drawing.Points.Count >= 2)
            {
                RhinoDoc doc = drawing.View.Document;
                ObjectAttributes attributes = StrokeAttributes(doc);
                BeginChange(doc);
                attributes.ColorSource = ObjectColorSource.ColorFromObject;
                attributes.ObjectColor = drawing.Color;
                // The view key ties the stroke to its named view, so StrokeVisibleInView shows it
                // only where that view is on screen.
                if (drawing.ViewKey != null) attributes.SetUserString(ViewStrokeKey, drawing.ViewKey);
                Point3d[] points = drawing.Points.ToArray();
                StrokePaint paint = Paint(drawing, true);
                // Surface strokes are not snapped, since SnapStroke lays a recognised shape back
                // onto the stroke's flat plane.
                if (SnapShapes && drawing.Method != DrawMethod.Surface) SnapStroke(drawing, ref points, ref paint);
                paint.Write(attributes);
                doc.Objects.AddCurve(new PolylineCurve(points), attributes);
            }
            // Only the run is cleared; the DrawDrag stays, so a drag that leaves one surface and
            // enters another goes on with its colour, plane and pressure.
            drawing.Points.Clear();
            drawing.Pressures.Clear();
            drawing.Scales.Clear();
            drawing.Travel.Clear();
            drawing.ObjectId = Guid.Empty;
            liveVersion++;
        }

        /// <summary>
        /// Attributes shared by every new stroke. The StrokeKey user string is what StrokeObjects
        /// searches for, and the mode makes the curve hidden.
        /// </summary>
        private static ObjectAttributes StrokeAttributes(RhinoDoc doc)
        {
            Int32 group;
            Int32 layer = AnnotationGroups.LayerForNew(doc, false, out group);
            ObjectAttributes attributes = new ObjectAttributes();
            if (layer >= 0) attributes.LayerIndex = layer;
            attributes.Mode = ObjectMode.Hidden;
            attributes.SetUserString(StrokeKey, "1");
            attributes.SetUserString("Crayon.Group", group.ToString());
            attributes.Name = NextSketchName(doc);
            return attributes;
        }

        /// <summary>
        /// The sketch layer's colour, where any former ink colour is first replaced by Ink; with no
        /// sketch layer, Ink itself.
        /// </summary>
        private static DisplayColor InkColor(RhinoDoc doc)
        {
            Int32 index = doc.Layers.FindByFullPath(LayerName, -1);
            if (index < 0) return Ink;
            Layer layer = doc.Layers[index];
            foreach (DisplayColor former in FormerInks)
            {
                if (layer.Color.ToArgb() == former.ToArgb()) layer.Color = Ink;
            }
            return layer.Color;
        }

        /// <summary>
        /// Erases the comments and strokes under the pointer. Outside whole-stroke mode, the
        /// parts of a stroke clear of the eraser are kept as strokes of their own.
        /// </summary>
        private void EraseAt(Point point)
        {
            RhinoDoc doc = erasing.View.Document;
            RhinoViewport viewport = erasing.View.ActiveViewport;
            Point2d pointer = new Point2d(point.X, point.Y);
            Boolean changed = EraseCommentsAt(erasing.View, point, EraseRadius);

            // Walks backwards because strokes are removed at i and pieces are appended at the end;
            // the pieces are thus not met again in this pass, only on later moves of the drag.
            for (Int32 i = erasing.Strokes.Count - 1; i >= 0; i--)
            {
                Stroke stroke = erasing.Strokes[i];
                if (!StrokeVisibleInView(doc, viewport, stroke.Attributes)) continue;

                // Points behind a perspective camera stay null, and the segments that touch them
                // are left out.
                Point2d?[] screen = new Point2d?[stroke.Points.Length];
                for (Int32 j = 0; j < screen.Length; j++) screen[j] = ToScreen(viewport, stroke.Points[j]);
                if (!Touches(screen, pointer, EraseRadius)) continue;

                BeginChange(doc);
                RhinoObject obj = doc.Objects.FindId(stroke.Id);
                // The stroke leaves the list even if its deletion fails, so it is not tested again
                // in this drag.
                Boolean deleted = obj != null && doc.Objects.Delete(obj, true, true);
                erasing.Strokes.RemoveAt(i);
                if (!deleted) continue;
                changed = true;
                if (erase == EraseMode.Stroke) continue;

                // The stroke resampled every few pixels, each point with its place along the original.
                List<Point3d> dense = new List<Point3d> { stroke.Points[0] };
                List<Double> places = new List<Double> { 0 };
                for (Int32 j = 1; j < stroke.Points.Length; j++)
                {
                    Point3d from = stroke.Points[j - 1];
                    Point3d to = stroke.Points[j];
                    // A segment with an end off the screen gets a single step.
                    Double length = screen[j - 1].HasValue && screen[j].HasValue ? screen[j - 1].Value.DistanceTo(screen[j].Value) : 0;
                    // A segment 10 pixels long gets ceil(10 / 3) = 4 steps of 2.5 pixels, with
                    // places 0.25, 0.5, 0.75 and 1 past its start point.
                    Int32 steps = Math.Max(1, (Int32)Math.Ceiling(length / EraseStep));
                    for (Int32 k = 1; k <= steps; k++)
                    {
                        Double along = (Double)k / steps;
                        dense.Add(from + (to - from) * along);
                        places.Add(j - 1 + along);
                    }
                }

                List<Point3d> run = new List<Point3d>();
                List<Double> runPlaces = new List<Double>();
                for (Int32 j = 0; j < dense.Count; j++)
                {
                    Point2d? at = ToScreen(viewport, dense[j]);
                    // A point under the eraser closes the run so far, which KeepRun adds if it is
                    // long enough.
                    if (at.HasValue && at.Value.DistanceTo(pointer) < EraseRadius)
                    {
                        KeepRun(doc, stroke, run, runPlaces);
                        continue;
                    }
                    run.Add(dense[j]);
                    runPlaces.Add(places[j]);
                }
                // The run left after the last point.
                KeepRun(doc, stroke, run, runPlaces);
            }
            if (changed) doc.Views.Redraw();
        }

        /// <summary>
        /// Adds a kept run as a new stroke with the source's attributes and its paint resampled at
        /// the run's places, and puts it in the erase list so the same drag can cut it again.
        /// </summary>
        private void KeepRun(RhinoDoc doc, Stroke source, List<Point3d> run, List<Double> places)
        {
            if (run.Count >= 2)
            {
                Point3d[] points = run.ToArray();
                ObjectAttributes attributes = source.Attributes.Duplicate();
                // The id is cleared so the new curve does not carry the deleted stroke's id.
                attributes.ObjectId = Guid.Empty;
                StrokePaint paint = source.Paint?.At(places);
                paint?.Write(attributes);
                Guid id = doc.Objects.AddCurve(new PolylineCurve(points), attributes);
                if (id != Guid.Empty) erasing.Strokes.Add(new Stroke { Id = id, Points = points, Attributes = attributes, Paint = paint });
            }
            // The lists are cleared either way, so a lone point between two erased spots is
            // dropped.
            run.Clear();
            places.Clear();
        }

        /// <summary>
        /// Whether the pointer lies within radius pixels of any screen segment. Each test clamps
        /// the projection onto the segment, so the ends count as round caps. Segments with a
        /// missing end are skipped, and a stroke with fewer than two screen points never touches.
        /// </summary>
        private static Boolean Touches(Point2d?[] screen, Point2d pointer, Double radius)
        {
            for (Int32 i = 0; i + 1 < screen.Length; i++)
            {
                if (!screen[i].HasValue || !screen[i + 1].HasValue) continue;
                Point2d from = screen[i].Value;
                Vector2d segment = screen[i + 1].Value - from;
                Vector2d to_pointer = pointer - from;
                Double lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
                Double along = lengthSquared > 0 ? (to_pointer.X * segment.X + to_pointer.Y * segment.Y) / lengthSquared : 0;
                along = Math.Max(0, Math.Min(1, along));
                if ((from + segment * along).DistanceTo(pointer) < radius) return true;
            }
            return false;
        }

        private static Point2d? ToScreen(RhinoViewport viewport, Point3d point)
        {
            // In perspective, points at or behind the camera plane have no position on screen and
            // give null.
            if (viewport.IsPerspectiveProjection && (point - viewport.CameraLocation) * viewport.CameraDirection <= 0) return null;
            return viewport.WorldToClient(point);
        }

        /// <summary>
        /// The strokes on visible layers, each as its points - only those a viewport shows,
        /// where one is given.
        /// </summary>
        private static List<Stroke> CollectStrokes(RhinoDoc doc, RhinoViewport viewport = null)
        {
            List<Stroke> strokes = new List<Stroke>();
            foreach (RhinoObject obj in StrokeObjects(doc))
            {
                if (!OnVisibleLayer(doc, obj)) continue;
                if (viewport != null && !StrokeVisibleInView(doc, viewport, obj.Attributes)) continue;
                Curve curve = obj.Geometry as Curve;
                if (curve == null) continue;
                // Curves that cannot become a polyline of two or more points are left out.
                Point3d[] points = StrokePoints(curve, doc.ModelAbsoluteTolerance);
                if (points == null) continue;
                strokes.Add(new Stroke { Id = obj.Id, Points = points, Attributes = obj.Attributes, Paint = StrokePaint.Read(obj.Attributes, points.Length) });
            }
            return strokes;
        }

        internal static RhinoObject[] StrokeObjects(RhinoDoc doc)
        {
            // "*" matches any value of StrokeKey; a null result becomes an empty array.
            return doc.Objects.FindByUserString(StrokeKey, "*", false, false, true, AnyCurve) ?? new RhinoObject[0];
        }

        internal static Boolean OnVisibleLayer(RhinoDoc doc, RhinoObject obj)
        {
            return AnnotationGroups.Visible(doc, obj.Attributes);
        }

        internal static Point3d[] StrokePoints(Curve curve, Double tolerance)
        {
            Polyline polyline;
            if (!curve.TryGetPolyline(out polyline))
            {
                // Curves that are not already polylines are approximated within the model
                // tolerance and an angle tolerance of 0.05.
                PolylineCurve approximated = curve.ToPolyline(tolerance, 0.05, 0, 0);
                if (approximated == null || !approximated.TryGetPolyline(out polyline)) return null;
            }
            if (polyline.Count < 2) return null;
            return polyline.ToArray();
        }

        #region Comments

        /// <summary>The mark a click would pin its comment to, with a chip naming what is
        /// under it. Anchored at the circle's centre.</summary>
        private SketchController.LabelPicture GhostFor(Boolean snapped, String chip, Double scale)
        {
            // Every input that changes the picture is in the key, so each combination is rendered
            // only once through Cached.
            String key = String.Join("\n", new object[] { "ghost", snapped, chip, scale });
            return Cached(key, delegate
            {
                var words = chip.Length > 0 ? Picture.Text(chip, 10.5, System.Windows.FontWeights.Medium, SketchController.White, MaxTextWidth) : null;
                // The chip is the text width plus 14 units of padding, or nothing without a chip.
                Double chipWidth = words == null ? 0 : Math.Ceiling(words.WidthIncludingTrailingWhitespace) + 14;
                var centre = new System.Windows.Point(ImageButton, ImageButton);
                // Room for the circle, a 12-unit offset, the chip and an 8-unit margin.
                Double width = centre.X + 12 + chipWidth + 8;
                Double height = centre.Y + 10 + ImageButton + 8;

                var bitmap = Picture.Render(width, height, scale, delegate(System.Windows.Media.DrawingContext context)
                {
                    if (snapped)
                    {
                        // On a sketch: a solid, larger disc.
                        context.DrawEllipse(Picture.Fill(Picture.Accent), null, centre, 10, 10);
                        context.DrawEllipse(Picture.Fill(SketchController.White), null, centre, 8.5, 8.5);
                        context.DrawEllipse(Picture.Fill(Picture.Accent), null, centre, 6, 6);
                    }
                    else
                    {
                        context.DrawEllipse(Picture.Fill(Picture.Accent), null, centre, 8, 8);
                        context.DrawEllipse(Picture.Fill(SketchController.White), null, centre, 6, 6);
                    }

                    if (words != null)
                    {
                        var pill = new System.Windows.Rect(centre.X + 12, centre.Y + 10, chipWidth, ImageButton);
                        context.DrawRoundedRectangle(Picture.Fill(SketchController.ChipDark), null, pill, 6, 6);
                        context.DrawText(words, new System.Windows.Point(pill.X + 7, pill.Y + (ImageButton - words.Height) / 2));
                    }
                });

                using (bitmap) return new SketchController.LabelPicture { Bitmap = new Rhino.Display.DisplayBitmap(bitmap), AnchorX = centre.X, AnchorY = centre.Y };
            });
        }
        #endregion

        /// <summary>
        /// Points, Pressures, Scales and Travel are parallel lists with one entry per kept point,
        /// cleared together by FinishRun. Last is the pointer position of the last kept point, and
        /// ObjectId the object the current run lies on.
        /// </summary>
        private sealed class DrawDrag
        {
            public RhinoView View;
            public Plane Plane;
            public List<Target> Targets;
            public DisplayColor Color;
            public DrawMethod Method;
            public String ViewKey;
            public Guid ObjectId;
            public Point Last;
            public Double Pressure;
            public Int64 Time;
            public Boolean Pen;
            public readonly List<Point3d> Points = new List<Point3d>();
            public readonly List<Double> Pressures = new List<Double>();
            public readonly List<Double> Scales = new List<Double>();
            public readonly List<Double> Travel = new List<Double>();
        }

        private sealed class EraseDrag
        {
            public RhinoView View;
            public List<Stroke> Strokes;
        }

        /// <summary>
        /// Paint can be null; KeepRun then writes no paint onto the pieces.
        /// </summary>
        private sealed class Stroke
        {
            public Guid Id;
            public Point3d[] Points;
            public ObjectAttributes Attributes;
            public StrokePaint Paint;
        }
    }
}
