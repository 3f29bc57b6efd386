/*
 * Public switches of the sketch controller: turning the tool on and off, choosing the tool,
 * drawing method, erase mode and pick mode, and read-only views of the stroke being drawn. Every
 * public setter that changes state first ends any drag under way through EndDrag, so a half-drawn
 * stroke or erase keeps the settings it began with. It then redraws and raises Changed through
 * Refresh. StartPainting and Shutdown bracket the controller's life: StartPainting hooks idle, pen
 * and comment handling once, and Shutdown turns Active off before unhooking them.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using DisplayColor = System.Drawing.Color;

namespace RhinoSketchingTool
{
    public sealed partial class SketchController
    {
        public Brush Brush { get; } = new Brush();

        /// <summary>
        /// Turning on installs the key hook and the save handlers. Turning off removes them and
        /// gives every borrowed construction plane back, so no viewport is left on a plane taken
        /// from a surface.
        /// </summary>
        public Boolean Active
        {
            get { return active; }
            set
            {
                // Returning on an unchanged value also keeps the save handlers from being attached
                // a second time.
                if (active == value) return;
                EndDrag();
                active = value;
                mouse.Enabled = value;
                Toolbar.Enabled = value;
                if (value) KeyHook.Install(SetView, BackToSelect, LeaveByEscape);
                else KeyHook.Remove();
                if (value)
                {
                    RhinoDoc.BeginSaveDocument += OnBeginSave;
                    RhinoDoc.EndSaveDocument += OnEndSave;
                }
                else
                {
                    RhinoDoc.BeginSaveDocument -= OnBeginSave;
                    RhinoDoc.EndSaveDocument -= OnEndSave;
                    ReturnPlanes();
                }
                // Strokes are selectable only while active in the Select tool, so this has to
                // follow the change of active.
                ShowOrHideStrokes();
                RhinoApp.WriteLine(value ? "Crayon on." : "Crayon off.");
                Refresh();
            }
        }

        /// <summary>
        /// Called through the key hook. It switches to Select only while no Rhino command is
        /// running, so the key does not disturb a command.
        /// </summary>
        private void BackToSelect(Boolean commandRunning)
        {
            if (active && !commandRunning) Tool = SketchTool.Select;
        }

        private void LeaveByEscape()
        {
        }

        public void StartPainting()
        {
            // Guarded by the conduit's own state, so a second call adds no second idle handler,
            // pen hook or comment handlers.
            if (conduit.Enabled) return;
            conduit.Enabled = true;
            AnnotationGroups.Watch();
            RhinoApp.Idle += OnIdle;
            PenHook.Install();
            StartComments();
        }

        private void OnIdle(object sender, EventArgs e)
        {
            Boolean inCommand = Rhino.Commands.Command.InCommand();
            // Grouping is tidied only between drags and outside commands, so objects are not
            // regrouped while a stroke is still being added.
            if (!Dragging && !inCommand) AnnotationGroups.Tidy();
            conduit.Tidy(!inCommand);
            if (!inCommand) AutoCPlaneLock.Sync(active);
        }

        public void Shutdown()
        {
            // Active goes false first, so the key hook, save handlers and borrowed planes are
            // undone before the rest is unhooked.
            Active = false;
            AutoCPlaneLock.Release();
            StopComments();
            RhinoApp.Idle -= OnIdle;
            PenHook.Remove();
            conduit.Enabled = false;
        }

        /// <summary>
        /// Null until the first stroke begins; after that, whether the latest stroke came with a
        /// pen pressure of zero or more.
        /// </summary>
        public Boolean? PenPressure { get; private set; }

        public SketchTool Tool
        {
            get { return tool; }
            set
            {
                if (tool == value) return;
                EndDrag();
                SetTool(value);
                Refresh();
            }
        }

        private void SetTool(SketchTool value)
        {
            // Repeats the check because DrawOverView, SetView and PickDrawPlane call this
            // directly, without the setter's EndDrag and Refresh.
            if (tool == value) return;
            // An open comment editor keeps its writing, and the hovered aim and any pending pick
            // are dropped with the old tool.
            if (editor != null) editor.Commit();
            aim = null;
            picking = PickMode.None;
            tool = value;
            ShowOrHideStrokes();
        }

        private void ShowOrHideStrokes()
        {
            conduit.StrokesSelectable = active && tool == SketchTool.Select;
            conduit.Tidy(!Rhino.Commands.Command.InCommand());
        }

        public DrawMethod Method
        {
            get { return method; }
            set
            {
                if (method == value) return;
                EndDrag();
                SetMethod(value);
                Refresh();
            }
        }

        private void SetMethod(DrawMethod value)
        {
            // Only leaving the Plane method gives the planes borrowed from surfaces back; moving
            // between other methods leaves them.
            if (method == DrawMethod.Plane && value != DrawMethod.Plane) ReturnPlanes();
            method = value;
            picking = PickMode.None;
        }

        public EraseMode Erase
        {
            get { return erase; }
            set
            {
                if (erase == value) return;
                EndDrag();
                erase = value;
                Refresh();
            }
        }

        public Point3d Cursor
        {
            get { return cursor; }
        }

        public PickMode Picking
        {
            get { return picking; }
            set
            {
                if (picking == value) return;
                EndDrag();
                picking = value;
                Refresh();
            }
        }

        /// <summary>Whether the active viewport is drawing on a plane borrowed from a surface.</summary>
        public Boolean OnPickedFace
        {
            get
            {
                RhinoViewport viewport = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;
                return viewport != null && borrowed.ContainsKey(viewport.Id);
            }
        }

        public void BackToGrid()
        {
            RhinoViewport viewport = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;
            // Redraws only when the active viewport really had a borrowed plane to give back.
            if (viewport != null && ReturnPlane(viewport)) Refresh();
        }

        public Boolean CursorVisible
        {
            get { return active && tool == SketchTool.Draw && method == DrawMethod.Cursor; }
        }

        public IReadOnlyList<Point3d> LivePoints
        {
            get { return drawing?.Points; }
        }

        internal StrokePaint LivePaint
        {
            // Null until the live stroke has a point, since Paint reads the first point's scale
            // and the last point's travel.
            get { return drawing == null || drawing.Points.Count <= 0 ? null : Paint(drawing, false); }
        }

        internal DisplayColor LiveColor
        {
            // Before a drag this is the default ink; during one, the colour captured when the
            // stroke began.
            get { return drawing == null ? Ink : drawing.Color; }
        }

        internal Int32 LiveVersion
        {
            // Bumped at every change to the live stroke, so a reader can tell whether the stroke
            // has changed since it last looked.
            get { return liveVersion; }
        }

        public Boolean Dragging
        {
            // PointerDown ends any drag before starting one, so at most one of drawing and erasing
            // is set.
            get { return drawing != null || erasing != null; }
        }

        private void Refresh()
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
