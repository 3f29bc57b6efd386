/*
 * Draws a sketching tool palette into the foreground of Rhino's active view and turns the mouse
 * events passed to Press, Move, Release and Leave into tool and option changes on a
 * SketchController. Layout places the bar's buttons in unscaled bar units. OptionsFrame scales
 * that, adds the current tool's option strip and any open colour or saved-view popup, and fixes
 * their screen origins; the same frame serves both hit testing and drawing, so the two agree. Each
 * piece is rendered into a DisplayBitmap and reused until a Look value or a signature string built
 * from the state it shows changes. Dock, floating position and collapsed state are written to the
 * plug-in's persistent settings and read back the first time the conduit is enabled with settings
 * available. An exception thrown while drawing sets broken, after which the bar neither draws nor
 * takes input.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.UI;

namespace RhinoSketchingTool
{
    /// <summary>
    /// Rhino calls DrawForeground on this conduit for each viewport it redraws; the bar paints
    /// itself only when that viewport is the active view's active one.
    /// </summary>
    internal sealed class Toolbar : DisplayConduit
    {
        #region Toolbar

        /// <summary>
        /// All sizes below are in bar units. A frame's Scale turns them into viewport pixels; that
        /// scale is the window DPI over 96, or a smaller factor that makes the block fit.
        /// </summary>
        const double BarGap = 8;
        const double RowHeight = 44;
        /// <summary>
        /// Lengths along the bar for each kind of item. Layout adds Padding at both ends, so the
        /// expanded bar is 4 + 18 + 5 × 44 + 9 + 30 + 4 = 285 units long and the collapsed one 4 +
        /// 18 + 44 + 9 + 30 + 4 = 109.
        /// </summary>
        const double GripLength = 18, ButtonLength = 44, SeparatorLength = 9, ChevronLength = 30;
        const double PopupWidth = 284;
        /// <summary>
        /// Upper bound on view rows per list page; it matches the eight Row and eight RowX parts,
        /// so a page never needs a part past Row7 or RowX7.
        /// </summary>
        const int MaxRows = 8;
        /// <summary>
        /// ListTop is where the first view row starts inside the list popup, below the save row and
        /// its divider; ListRow is the height each row takes.
        /// </summary>
        const double ListTop = 43, ListRow = 30, ListWidth = 232;
        const double SegPad = 3, GroupGap = 6;
        const double ButtonHeight = 30, SegButtonHeight = 28;
        const double Thickness = 50;
        const double Padding = 4;
        const double IconSize = 20, ChevronSize = 18;
        const double Radius = 16, ButtonRadius = 11, DotSize = 4;
        const double Inset = 10, Margin = 8;
        /// <summary>
        /// Distance in bar units from the middle of an edge within which a dropped bar docks to
        /// that edge; DropDock also caps it at a quarter of the viewport's shorter side.
        /// </summary>
        const double SnapRadius = 40;

        /// <summary>
        /// Receives every tool and option change and supplies the state that the bar and strip
        /// show.
        /// </summary>
        readonly SketchController controller;

        /// <summary>
        /// collapsed leaves only the active tool between grip and separator; remembered makes the
        /// saved settings load once; broken is set when drawing throws and makes ShowsIn and
        /// DrawForeground give up.
        /// </summary>
        bool collapsed;
        bool remembered;
        bool broken;
        /// <summary>
        /// hover is the part last under the cursor and pressed the part that took the current
        /// press; Part.None means there is none, and Busy reads pressed.
        /// </summary>
        Part hover = Part.None, pressed = Part.None;
        /// <summary>
        /// dragging runs from a press on the grip to its release; moved turns true once the cursor
        /// has gone past a small threshold, and only then does the bar float and the drop get
        /// saved.
        /// </summary>
        bool dragging, moved;
        /// <summary>
        /// Screen point of the grip press, measured against to decide when a drag has really
        /// started.
        /// </summary>
        System.Drawing.Point dragStart;
        double gripX, gripY;   // Grab point within the bar
        /// <summary>
        /// Cached picture of the bar and the Look it was painted for; DrawForeground repaints only
        /// when the current Look differs.
        /// </summary>
        DisplayBitmap picture;
        Look painted;
        /// <summary>
        /// Cached pictures of the option strip, the open popup and the tooltip, each with the
        /// signature string it was rendered for; setting a signature to null forces the next draw
        /// to render again.
        /// </summary>
        DisplayBitmap optionsPicture, popupPicture, tipPicture;
        string optionsSignature, popupSignature, tipSignature;

        // Colour picker state.

        double hue = 220, saturation = 0.15, value = 0.15;
        /// <summary>
        /// ARGB of the colour that the picker's hue, saturation and value last stood for;
        /// DrawOptions compares it with the stroke colour to notice changes made elsewhere.
        /// </summary>
        int pickerArgb;

        // Which options panel is open, and whether the next press of a part
        // that arms itself is this press or the confirming one.

        OptionsPopup optionsPopup;
        /// <summary>
        /// Zero-based page of the saved-view list; OptionsFrame sends it back to zero once its
        /// first row would lie past the last view.
        /// </summary>
        int viewPage;
        /// <summary>
        /// Row whose × has been pressed once, or -1, and the Environment.TickCount of that press; a
        /// second press on the same row within 2500 ms deletes the view.
        /// </summary>
        int armedRow = -1, armedAt;

        /// <summary>
        /// Text on the view-list button, set in each OptionsFrame before widths are measured
        /// because OptionWidth sizes that button from it; empty when the button is not shown.
        /// </summary>
        string viewListLabel = "";

        /// <summary>
        /// Preset stroke colours. The popup lays them out evenly across its width, and Swatch0 to
        /// Swatch4 index into this array, so its length has to stay equal to those five parts.
        /// </summary>
        static readonly System.Drawing.Color[] Swatches = new[]
        {
            System.Drawing.Color.FromArgb(35, 38, 44),
            System.Drawing.Color.FromArgb(151, 49, 176),
            System.Drawing.Color.FromArgb(211, 46, 39),
            System.Drawing.Color.FromArgb(17, 132, 91),
            System.Drawing.Color.FromArgb(32, 94, 211),
        };

        /// <summary>
        /// Where the bar sits; Top until the stored settings say otherwise.
        /// </summary>
        ToolbarDock dock = ToolbarDock.Top;
        /// <summary>
        /// Floating position as fractions, 0 to 1, of the room left beside and below the bar; 0.5
        /// centres it.
        /// </summary>
        double floatingX = 0.5, floatingY = 0.5;

        /// <summary>
        /// Win32 call giving the DPI of a window; Scale calls it only on Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        static extern uint GetDpiForWindow(IntPtr window);

        public Toolbar(SketchController controller) => this.controller = controller;

        /// <summary>
        /// Setting the dock stores it as an integer under ToolbarDock and redraws; setting the same
        /// value does nothing. Dragging writes the field directly instead, so the steps along the
        /// way are not saved.
        /// </summary>
        public ToolbarDock Dock
        {
            get => dock;
            set
            {
                if (dock == value) return;
                dock = value;
                Settings?.SetInteger("ToolbarDock", (int)dock);
                Redraw();
            }
        }

        /// <summary>
        /// Collapsing also closes any open popup, since the strip it hangs from disappears, then
        /// saves the flag and redraws.
        /// </summary>
        public bool Collapsed
        {
            get => collapsed;
            set
            {
                if (collapsed == value) return;
                collapsed = value;
                CloseOptionsPopup();
                Settings?.SetBool("ToolbarCollapsed", collapsed);
                Redraw();
            }
        }

        /// <summary>
        /// Null when the plug-in instance is not available; every write goes through ?. and is then
        /// skipped.
        /// </summary>
        static Rhino.PersistentSettings Settings => SketchPlugin.Instance?.Settings;

        // Remembered settings are read the first time the toolbar is switched on.

        protected override void OnEnable(bool enable)
        {
            if (enable)
            {
                // The settings are read on the first enable that finds them available, not on
                // every enable, so switching the conduit off and on keeps the current in-memory
                // position.
                if (!remembered && Settings is { } settings)
                {
                    remembered = true;
                    var saved = settings.GetInteger("ToolbarDock", (int)ToolbarDock.Top);

                    // The stored dock is an integer. Values that name a ToolbarDock are used as
                    // they stand; of the others, 5 and 7 become Right and anything else Top.
                    dock = Enum.IsDefined(typeof(ToolbarDock), saved)
                         ? (ToolbarDock)saved
                         : (saved == 5 || saved == 7 ? ToolbarDock.Right : ToolbarDock.Top);
                    // Unit clamps the stored fractions to 0..1 and turns NaN into 0.5, so a bad
                    // stored value still leaves the bar on screen.
                    floatingX = Unit(settings.GetDouble("ToolbarFloatX", 0.5));
                    floatingY = Unit(settings.GetDouble("ToolbarFloatY", 0.5));

                    collapsed = settings.GetBool("ToolbarCollapsed", false);
                }

                // The toolbar follows Rhino's active view.

                RhinoView.SetActive += OnActiveView;
            }
            else
            {
                // Disabling unhooks the view handler and drops hover, press and drag state, so
                // Busy reports false and no stale highlight is painted when the conduit is
                // switched on again.
                RhinoView.SetActive -= OnActiveView;
                hover = pressed = Part.None;
                dragging = false;
                CloseOptionsPopup();
            }
        }

        /// <summary>
        /// Switching views closes the popup and queues the redraw with Eto's AsyncInvoke, which
        /// runs it after this handler returns.
        /// </summary>
        void OnActiveView(object sender, ViewEventArgs e)
        {
            CloseOptionsPopup();
            Eto.Forms.Application.Instance.AsyncInvoke(Redraw);
        }

        /// <summary>
        /// Redraws every view of the active document; static because it uses no toolbar state.
        /// </summary>
        static void Redraw() => RhinoDoc.ActiveDoc?.Views.Redraw();

        /// <summary>
        /// Left and right docks run the bar vertically; Floating, like Top and Bottom, lays it out
        /// horizontally.
        /// </summary>
        bool Upright => dock == ToolbarDock.Left || dock == ToolbarDock.Right;

        /// <summary>
        /// The bar button standing for the controller's current tool; a tool not listed maps to
        /// Select.
        /// </summary>
        Part ActivePart => controller.Tool switch
        {
            SketchTool.Draw => Part.Pen,
            SketchTool.Erase => Part.Eraser,
            SketchTool.Comment => Part.Comments,
            SketchTool.Views => Part.Views,
            _ => Part.Select,
        };

        /// <summary>
        /// Returns true for every part, so Paint always takes its full-strength, hover-shaded
        /// branch for tool buttons.
        /// </summary>
        static bool Works(Part part) => true;

        // Layout in bar units

        List<Item> Layout(out Size bar)
        {
            // Order of items along the bar: grip, tools (only the active one when collapsed),
            // separator, collapse chevron.
            var parts = new List<Part> { Part.Grip };
            if (collapsed) parts.Add(ActivePart);
            else parts.AddRange(new[] { Part.Select, Part.Pen, Part.Eraser, Part.Comments, Part.Views });
            parts.Add(Part.Separator);
            parts.Add(Part.Collapse);

            var upright = Upright;
            // Every item spans the bar's thickness less the padding on both sides, 50 − 2 × 4 = 42
            // units; along is the running offset down the bar's length.
            var across = Thickness - 2 * Padding;
            var along = Padding;
            var items = new List<Item>();

            foreach (var part in parts)
            {
                var length = part switch
                {
                    Part.Grip => GripLength,
                    Part.Separator => SeparatorLength,
                    Part.Collapse => ChevronLength,
                    _ => ButtonLength,
                };

                // An upright bar swaps the axes, so the same lengths run downward instead of
                // across.
                items.Add(new Item
                {
                    Part = part,
                    Box = upright ? new Rect(Padding, along, across, length) : new Rect(along, Padding, length, across),
                });
                along += length;
            }

            along += Padding;
            // Final size including the trailing padding, for example 285 × 50 for the expanded
            // horizontal bar, or 50 × 285 when docked left or right.
            bar = upright ? new Size(Thickness, along) : new Size(along, Thickness);
            return items;
        }

        /// <summary>
        /// Gives the top-left pixel of a block of size bar at scale: centred both ways, then pinned
        /// Inset pixels from the docked edge. Example: viewport 1200 × 800, block 285 × 50 at scale
        /// 1, Top dock gives x = (1200 − 285) / 2 = 457.5, rounded to 458, and y = 10. Floating
        /// keeps both centred here; OptionsFrame places floating bars itself.
        /// </summary>
        System.Drawing.Point Origin(System.Drawing.Size viewport, Size bar, double scale)
        {
            var width = bar.Width * scale;
            var height = bar.Height * scale;
            var inset = Inset * scale;

            var x = (viewport.Width - width) / 2;
            var y = (viewport.Height - height) / 2;

            if (dock == ToolbarDock.Top) y = inset;
            if (dock == ToolbarDock.Bottom) y = viewport.Height - height - inset;
            if (dock == ToolbarDock.Left) x = inset;
            if (dock == ToolbarDock.Right) x = viewport.Width - width - inset;

            // Clamped at zero so a block larger than the viewport starts at its corner rather than
            // off screen.
            return new System.Drawing.Point((int)Math.Round(Math.Max(0, x)), (int)Math.Round(Math.Max(0, y)));
        }

        /// <summary>
        /// Clamps to 0..1 and maps NaN to the centre.
        /// </summary>
        static double Unit(double value) => double.IsNaN(value) ? 0.5 : Math.Max(0, Math.Min(1, value));

        // Dropped near the middle of an edge, the bar docks there; anywhere
        // else it floats.

        static ToolbarDock DropDock(System.Drawing.Size viewport, System.Drawing.Point p, double scale)
        {
            // The cursor, not the bar, decides. Reach is 40 units scaled but at most a quarter of
            // the shorter viewport side; tests run top, bottom, left, right. Example: viewport
            // 1200 × 800 at scale 1 gives reach 40; a drop at (610, 20) is within 40 of the top
            // middle and docks Top, one at (1190, 420) docks Right, one at (600, 400) floats.
            var reach = Math.Min(SnapRadius * scale, Math.Min(viewport.Width, viewport.Height) / 4.0);
            var dx = p.X - viewport.Width / 2.0;
            var dy = p.Y - viewport.Height / 2.0;

            if (Math.Abs(dx) < reach && p.Y < reach) return ToolbarDock.Top;
            if (Math.Abs(dx) < reach && p.Y > viewport.Height - reach) return ToolbarDock.Bottom;
            if (Math.Abs(dy) < reach && p.X < reach) return ToolbarDock.Left;
            if (Math.Abs(dy) < reach && p.X > viewport.Width - reach) return ToolbarDock.Right;
            return ToolbarDock.Floating;
        }

        void MoveGrip(RhinoView view, System.Drawing.Point p)
        {
            // Motions on a view that is not showing the bar are ignored.
            if (!ShowsIn(view)) return;
            // Until the drag has moved, travel of less than three scaled pixels, measured as |dx|
            // + |dy| from the press, is ignored, so a plain click or the first click of a
            // double-click on the grip does not undock the bar.
            if (!moved && Math.Abs(p.X - dragStart.X) + Math.Abs(p.Y - dragStart.Y) < 3 * Scale(view)) return;

            moved = true;
            // Written to the field rather than through Dock, so nothing is saved or redrawn per
            // step; Release saves the outcome.
            dock = ToolbarDock.Floating;

            var viewport = view.ActiveViewport.Size;
            // The frame's scale may be smaller than the DPI scale when the block has been fitted
            // to a small viewport, and the bar is drawn at that scale.
            var scale = OptionsFrame(view).Scale;
            Layout(out var bar);

            // The bar's new left edge is the cursor less the grab offset, divided by the room to
            // spare; Max(1, …) keeps the divisor positive when the bar fills the viewport.
            // Example: viewport 1200, bar 285 at scale 1, grab offset 10, cursor at x 500 gives
            // (500 − 10) / 915 ≈ 0.536.
            floatingX = Unit((p.X - gripX * scale) / Math.Max(1, viewport.Width - bar.Width * scale));
            floatingY = Unit((p.Y - gripY * scale) / Math.Max(1, viewport.Height - bar.Height * scale));
            view.Redraw();
        }

        /// <summary>
        /// Pixels per bar unit for the view's window: DPI / 96 when the reported DPI lies between
        /// 96 and 960, so 144 DPI gives 1.5; otherwise 1, which covers platforms other than
        /// Windows, where dpi stays 0.
        /// </summary>
        internal static double Scale(RhinoView view)
        {
            try
            {
                var dpi = Rhino.Runtime.HostUtils.RunningOnWindows ? GetDpiForWindow(view.Handle) : 0;
                if (dpi >= 96 && dpi <= 960) return dpi / 96.0;
            }
            catch
            {
                // Older systems lack the call; the bar is then drawn at 100%.
            }

            return 1;
        }

        /// <summary>
        /// True only when the conduit is enabled, not broken, and view is the document's active
        /// view, matched by runtime serial number.
        /// </summary>
        bool ShowsIn(RhinoView view)
        {
            if (!Enabled || broken || view == null) return false;
            var active = view.Document?.Views.ActiveView;
            return active != null && active.RuntimeSerialNumber == view.RuntimeSerialNumber;
        }

        /// <summary>
        /// Popups and the option strip are tested before the bar because they can cover it. Inside
        /// the bar, the separator and the padding report Bar, which takes the press without doing
        /// anything; outside every piece the result is None.
        /// </summary>
        Part Hit(RhinoView view, System.Drawing.Point point)
        {
            if (!ShowsIn(view)) return Part.None;

            var items = Layout(out var bar);
            var frame = OptionsFrame(view);

            var option = HitOptions(frame, point);
            if (option != Part.None) return option;

            // Local converts to unscaled units relative to the bar's origin, the space Layout's
            // boxes are in.
            var local = Local(point, frame.ToolOrigin, frame.Scale);
            if (!new Rect(bar).Contains(local)) return Part.None;

            foreach (var item in items)
                if (item.Box.Contains(local)) return item.Part == Part.Separator ? Part.Bar : item.Part;

            return Part.Bar;
        }

        /// <summary>
        /// True while the cursor is over any part of the toolbar, popups included.
        /// </summary>
        public bool Hovering => hover != Part.None;

        /// <summary>
        /// True from a press on the toolbar until its release, and for the whole of a grip drag.
        /// </summary>
        public bool Busy => pressed != Part.None || dragging;

        /// <summary>
        /// Returns true when the toolbar takes the press. The state set here is finished by
        /// Release, or by Move once it sees the left button up.
        /// </summary>
        public bool Press(RhinoView view, System.Drawing.Point point, bool doubleClick)
        {
            var part = Hit(view, point);

            // A press outside everything while a popup is open only closes the popup. pressed
            // becomes Bar, for which neither ClickOptions nor Click does anything, so the press is
            // taken but triggers nothing.
            if (part == Part.None && optionsPopup != OptionsPopup.None)
            {
                CloseOptionsPopup();
                pressed = Part.Bar;
                view?.Redraw();
                return true;
            }

            if (part == Part.None) return false;

            pressed = part;

            // The colour is picked on the press itself, so a single click in the square or the hue
            // strip sets it; Move carries on while the button stays down.
            if (part == Part.Saturation || part == Part.Hue) PickColor(view, point, part);

            if (part == Part.Grip)
            {
                // A double-click on the grip goes back to the Top dock through the Dock property,
                // which saves and redraws.
                if (doubleClick) Dock = ToolbarDock.Top;
                else
                {
                    var frame = OptionsFrame(view);
                    var local = Local(point, frame.ToolOrigin, frame.Scale);
                    // gripX keeps the offset along the bar and gripY the offset across it.
                    // Dragging makes the bar Floating, and so horizontal, so an upright bar
                    // grabbed at some height stays under the cursor at that same distance along
                    // the now horizontal bar.
                    gripX = Upright ? local.Y : local.X;
                    gripY = Upright ? local.X : local.Y;
                    dragStart = point;
                    dragging = true;
                    moved = false;
                    CloseOptionsPopup();
                }
            }

            view.Redraw();
            return true;
        }

        public void Move(RhinoView view, System.Drawing.Point point, bool leftDown)
        {
            // A press or drag that is still open with the left button up is finished here as the
            // release that never came.
            if (Busy && !leftDown)
            {
                Release(view, point);
                return;
            }

            if (dragging)
            {
                MoveGrip(view, point);
                return;
            }

            // While the button is held after a press in the square or hue strip, picking continues
            // even outside them, since PickColor clamps to their edges.
            if (leftDown && (pressed == Part.Saturation || pressed == Part.Hue))
            {
                PickColor(view, point, pressed);
                return;
            }

            var part = Hit(view, point);
            // Redraws only when the hovered part changes.
            if (part == hover) return;
            hover = part;
            view?.Redraw();
        }

        /// <summary>
        /// Ends a press: a moved grip drag chooses its dock and is saved; any other press counts as
        /// a click only if released over the part it started on.
        /// </summary>
        public void Release(RhinoView view, System.Drawing.Point point)
        {
            // pressed is cleared first; the part it held is kept locally for the click test below.
            var part = pressed;
            pressed = Part.None;

            var wasDragging = dragging;
            if (wasDragging)
            {
                // The final position is applied before the dock is chosen, so a drop that floats
                // keeps the exact release point.
                MoveGrip(view, point);

                if (moved)
                {
                    // The release point picks the edge to dock to, or leaves the bar Floating.
                    if (ShowsIn(view)) dock = DropDock(view.ActiveViewport.Size, point, Scale(view));

                    // Fractions are written only for a floating drop; a docked drop leaves the
                    // saved fractions as they were.
                    if (dock == ToolbarDock.Floating)
                    {
                        Settings?.SetDouble("ToolbarFloatX", floatingX);
                        Settings?.SetDouble("ToolbarFloatY", floatingY);
                    }

                    Settings?.SetInteger("ToolbarDock", (int)dock);
                }
            }

            dragging = false;

            // ClickOptions handles strip and popup parts and returns false for anything else,
            // which then goes to Click; a finished drag is never a click.
            if (!wasDragging && part != Part.None && Hit(view, point) == part && !ClickOptions(part, view, point))
                Click(part);

            Redraw();
        }

        /// <summary>
        /// Called when the cursor leaves; clears the hover highlight and with it the tooltip.
        /// </summary>
        public void Leave()
        {
            if (hover == Part.None) return;
            hover = Part.None;
            Redraw();
        }

        /// <summary>
        /// Handles bar buttons. The range test relies on Select, Pen, Eraser, Comments and Views
        /// being consecutive in Part.
        /// </summary>
        void Click(Part part)
        {
            if (part >= Part.Select && part <= Part.Views)
            {
                // A collapsed bar shows only the active tool, so clicking it expands the bar
                // instead of changing the tool.
                if (collapsed)
                {
                    Collapsed = false;
                    return;
                }

                // Switching tools closes any open popup before the new tool is set.
                CloseOptionsPopup();
                controller.Tool = part switch
                {
                    Part.Pen => SketchTool.Draw,
                    Part.Eraser => SketchTool.Erase,
                    Part.Comments => SketchTool.Comment,
                    Part.Views => SketchTool.Views,
                    _ => SketchTool.Select,
                };
                return;
            }

            if (part == Part.Collapse) Collapsed = !collapsed;
        }

        // Which options the current tool shows, and how they are grouped.

        List<Group> OptionGroups(IReadOnlyList<string> views)
        {
            // Groups are laid out in order; Seg groups draw as one joined segmented control, the
            // others as separate chips. The Select tool adds nothing, so it has no strip.
            var groups = new List<Group>();

            switch (controller.Tool)
            {
                // Draw shows the four surface methods, then one control that depends on the
                // method, then colour and snapping; the object method adds no extra control.
                case SketchTool.Draw:
                    groups.Add(new Group
                    {
                        Seg = true,
                        Parts = { Part.Object, Part.Plane, Part.Cursor, Part.View },
                    });
                    // With the plane method, the face chip replaces the pick button once a face
                    // has been picked.
                    if (controller.Method == DrawMethod.Plane)
                        groups.Add(new Group
                        {
                            Parts = { controller.OnPickedFace ? Part.FaceChip : Part.PickFace },
                        });
                    if (controller.Method == DrawMethod.Cursor)
                        groups.Add(new Group { Parts = { Part.PlaceCursor } });
                    if (controller.Method == DrawMethod.View)
                        groups.Add(new Group { Parts = { Part.ViewList } });
                    groups.Add(new Group { Parts = { Part.Color } });
                    groups.Add(new Group { Parts = { Part.Snap } });
                    break;

                case SketchTool.Erase:
                    groups.Add(new Group { Seg = true, Parts = { Part.EraseWhole, Part.ErasePart } });
                    break;

                case SketchTool.Comment:
                    groups.Add(new Group { Parts = { Part.Hint } });
                    break;

                case SketchTool.Views:
                    groups.Add(new Group { Parts = { Part.SaveView } });
                    groups.Add(new Group { Parts = { Part.ViewList } });
                    break;
            }

            return groups;
        }

        /// <summary>
        /// Fixed text; its measured width sizes the Hint option, so a longer hint widens the strip.
        /// </summary>
        string HintText => "Click anywhere to comment · point at one to add a picture";

        /// <summary>
        /// The label changes while a face is being picked, and the button's width changes with it.
        /// </summary>
        string PickFaceLabel => controller.Picking == PickMode.Face ? "Click a face" : "Pick a face";

        string PlaceCursorLabel => controller.Picking == PickMode.Cursor ? "Click to place" : "Place cursor";

        /// <summary>
        /// With the Pen tool active, choosing from the view list draws over that view; with any
        /// other tool it goes to the view.
        /// </summary>
        bool PenList => controller.Tool == SketchTool.Draw;

        string ViewListLabel(IReadOnlyList<string> views)
        {
            // Pen shows the view being drawn over; other tools show the current view's name, or a
            // placeholder that depends on whether any views exist.
            if (PenList) return controller.OverViewName ?? "Pick a view";
            if (controller.CurrentViewName != null) return controller.CurrentViewName;
            return views.Count == 0 ? "No saved views" : "Saved views";
        }

        // At least two a page and at most eight, keeping a row for More when
        // the views don't all fit.
        static int RowsPerPage(IReadOnlyList<string> views, double room)
        {
            // Rows fitting in room units below the header, clamped to 2..8; when the views do not
            // all fit, one row goes to More. Example: room 780 gives floor((780 − 43 − 6) / 30) =
            // 24, capped at 8; with 10 views a page shows 7 plus More, with 8 views all 8 and no
            // More. Room 100 gives 1, raised to 2.
            var rows = Math.Max(2, Math.Min(MaxRows, (int)Math.Floor((room - ListTop - 6) / ListRow)));
            return views.Count <= rows ? rows : rows - 1;
        }

        // The × at the end of each row, which deletes that view.

        static Rect ListX(Frame f, int row)
            => new Rect(f.PopupSize.Width - 5 - 27, ListTop + row * ListRow + 3, 24, 24);

        /// <summary>
        /// Opens the list at its first page with nothing armed; the null signature makes the popup
        /// render afresh.
        /// </summary>
        void OpenViewList()
        {
            optionsPopup = OptionsPopup.Views;
            popupSignature = null;
            viewPage = 0;
            armedRow = -1;
        }

        /// <summary>
        /// Opens the list from outside the toolbar and redraws so that it appears.
        /// </summary>
        internal void AskForView() { OpenViewList(); Redraw(); }

        // How wide each kind of option is.

        double OptionWidth(Part part, IReadOnlyList<string> views) => part switch
        {
            Part.Object => IconSize + 11 + LabelWidth("Object") + ButtonRadius,
            Part.Plane => IconSize + 11 + LabelWidth("Plane") + ButtonRadius,
            Part.Cursor => IconSize + 11 + LabelWidth("3D cursor") + ButtonRadius,
            Part.View => IconSize + 11 + LabelWidth("Over view") + ButtonRadius,
            Part.ViewList => IconSize + 11 + Math.Min(150, LabelWidth(viewListLabel)) + 4 + Radius + 7,
            Part.PickFace => IconSize + 12 + LabelWidth(PickFaceLabel) + ButtonRadius,
            Part.FaceChip => Inset + LabelWidth("On a face") + 6 + 18 + 4,
            Part.PlaceCursor => IconSize + 12 + LabelWidth(PlaceCursorLabel) + ButtonRadius,
            Part.EraseWhole => ButtonRadius + LabelWidth("Whole sketch") + ButtonRadius,
            Part.ErasePart => ButtonRadius + LabelWidth("Part") + ButtonRadius,
            Part.Color => 30,
            Part.Snap => ButtonRadius + Radius + 7 + LabelWidth("Snap shapes") + ButtonRadius,
            Part.Hint => Margin + LabelWidth(HintText) + 6,
            Part.SaveView => IconSize + 12 + LabelWidth("Save view") + ButtonRadius,
            _ => 0,
        };

        /// <summary>
        /// Computes everything for one draw or hit test: scale, option items and their wells, strip
        /// size, the bar, strip and popup origins in viewport pixels, and the list page. When the
        /// block does not fit, it calls itself with the largest scale that does. It also updates
        /// viewListLabel, may close the list and may reset viewPage, so each call has effects.
        /// </summary>
        Frame OptionsFrame(RhinoView view, double fittedScale = 0)
        {
            var scale = fittedScale > 0 ? fittedScale : Scale(view);
            var viewport = view.ActiveViewport.Size;
            Layout(out var bar);
            // Widest strip in units: the viewport width at this scale less IconSize, but at least
            // 100.
            var limit = Math.Max(100, viewport.Width / scale - IconSize);

            var views = controller.NamedViewNames;

            // Set before any width is measured, since OptionWidth reads it for the view-list
            // button; empty unless the Views tool, or the Draw tool with the over-view method, is
            // active.
            viewListLabel = collapsed || (controller.Tool != SketchTool.Views
                && !(controller.Tool == SketchTool.Draw && controller.Method == DrawMethod.View))
                ? "" : ViewListLabel(views);

            // The options wrap onto another row rather than running off the
            // screen, so nothing is ever cut off.

            var groups = collapsed ? new List<Group>() : OptionGroups(views);

            // Width if every group sat on one row: Inset for both ends, GroupGap between groups,
            // and within a group either 2 × SegPad around segments joined 2 units apart, or
            // GroupGap between chips.
            var natural = Inset;
            foreach (var group in groups)
            {
                if (natural > Inset) natural += GroupGap;
                natural += group.Seg
                    ? 2 * SegPad + (group.Parts.Count - 1) * 2
                    : (group.Parts.Count - 1) * GroupGap;
                foreach (var part in group.Parts) natural += OptionWidth(part, views);
            }

            // Capped at limit, this becomes the strip's width and the point where rows wrap.
            var wrap = Math.Min(natural, limit);

            var items = new List<Item>();
            var wells = new List<Rect>();
            // Items start Inset / 2 = 5 units in from the strip's corner.
            double x = Inset / 2, y = Inset / 2;

            foreach (var group in groups)
            {
                var width = group.Seg
                    ? 2 * SegPad + (group.Parts.Count - 1) * 2
                    : (group.Parts.Count - 1) * GroupGap;
                foreach (var part in group.Parts) width += OptionWidth(part, views);

                if (x > Inset / 2) x += GroupGap;
                // A group that is not first on its row and would cross the right margin starts a
                // new row, SegButtonHeight + 2 × SegPad + Inset / 2 = 39 units lower.
                if (x > Inset / 2 && x + width > wrap - Inset / 2)
                {
                    x = Inset / 2;
                    y += SegButtonHeight + 2 * SegPad + Inset / 2;
                }

                if (group.Seg)
                {
                    // The well is drawn behind the whole segmented group and is limited to the
                    // strip's inner width.
                    wells.Add(new Rect(x, y, Math.Min(width, wrap - Inset), SegButtonHeight + 2 * SegPad));

                    var sx = x + SegPad;
                    foreach (var part in group.Parts)
                    {
                        var segmentWidth = OptionWidth(part, views);
                        // Segments sit SegPad inside the well and 2 units apart.
                        items.Add(new Item { Part = part, Box = new Rect(sx, y + SegPad, segmentWidth, SegButtonHeight) });
                        sx += segmentWidth + 2;
                    }

                    x += width;
                    continue;
                }

                // Ordinary buttons that do not fit on the line wrap onto another
                // one rather than running off the edge, only segments stay together.
                var gx = x;
                foreach (var part in group.Parts)
                {
                    // A chip is never wider than the strip's inner width.
                    var chipWidth = Math.Min(OptionWidth(part, views), wrap - Inset);
                    if (gx > x && gx + chipWidth > wrap - Inset / 2)
                    {
                        gx = Inset / 2;
                        y += SegButtonHeight + 2 * SegPad + Inset / 2;
                    }

                    // Chips are 30 units high, set 2 units below the row top inside its 34-unit
                    // band.
                    items.Add(new Item { Part = part, Box = new Rect(gx, y + Padding / 2, chipWidth, ButtonHeight) });
                    gx += chipWidth + GroupGap;
                }

                // x ends at the right edge of the last chip placed, on whichever row it landed.
                width = gx - GroupGap - x;
                x += width;
            }

            var hasOptions = items.Count > 0;
            // Height runs to the bottom of the last row plus Inset / 2, so a single row gives 5 +
            // 34 + 5 = 44 units. With no items the strip has no size and is not drawn.
            var options = hasOptions ? new Size(wrap, y + SegButtonHeight + 2 * SegPad + Inset / 2) : new Size(0, 0);

            // Size in units of bar and strip together: side by side with Margin between for an
            // upright bar, stacked otherwise. A collapsed bar or an empty strip leaves just the
            // bar.
            var bounding = collapsed || !hasOptions ? bar
                : Upright ? new Size(bar.Width + Margin + options.Width, Math.Max(bar.Height, options.Height))
                          : new Size(Math.Max(bar.Width, wrap), bar.Height + Margin + options.Height);

            // The list closes once the button that opened it is gone.

            if (optionsPopup == OptionsPopup.Views && !items.Exists(i => i.Part == Part.ViewList))
                CloseOptionsPopup();

            // Height available for the list in units, used to pick the rows per page.
            var limitH = viewport.Height / scale - IconSize;
            var rows = RowsPerPage(views, limitH);

            // Going back along the pages should never leave an empty one behind.

            if (viewPage * rows >= Math.Max(1, views.Count)) viewPage = 0;

            // Rows on the current page. Example: 10 views at 7 a page show rows 0–6, then 7–9
            // after More; one more More gives a page start of 14, at least the count, so the test
            // above turns the page back to 0.
            var shown = Math.Max(0, Math.Min(rows, views.Count - viewPage * rows));
            var more = views.Count > rows;
            // List height: header, the shown rows but at least one so the empty message has room,
            // a More row when needed, and 6 units below.
            var listH = ListTop + Math.Max(1, shown) * ListRow + (more ? ListRow : 0) + 6;

            // The block must also leave height for an open popup: 180 units for the colour picker,
            // and three rows' worth, 43 + 90 + 6 = 139, for the list.
            var wanted = Math.Max(bounding.Height,
                optionsPopup == OptionsPopup.Colors ? 180 : optionsPopup == OptionsPopup.Views ? ListTop + 3 * ListRow + 6 : 0);

            // Largest scale at which the block plus an IconSize margin fits both ways. If it is
            // below the current scale, the whole frame is computed again at it, never below 0.1.
            // Example: viewport 400 wide, block 380 units, scale 1.5 gives 400 / 400 = 1, so the
            // frame is rebuilt at 1.
            var fits = Math.Min(viewport.Width / (bounding.Width + IconSize), viewport.Height / (wanted + IconSize));
            if (fits + 0.001 < scale && scale > 0.1)
                return OptionsFrame(view, Math.Max(0.1, fits));

            // Origin of the combined block; the bar and strip origins are derived from it below.
            var toolOrigin = Origin(viewport, bounding, scale);

            // Keep the whole block on screen.

            toolOrigin.X = Math.Max(0, Math.Min(toolOrigin.X, (int)Math.Max(0, viewport.Width - bounding.Width * scale - Inset * scale)));
            toolOrigin.Y = Math.Max(0, Math.Min(toolOrigin.Y, (int)Math.Max(0, viewport.Height - bounding.Height * scale - Inset * scale)));

            // For Top and Bottom docks the bar is centred across the block and the strip centred
            // with it, below the bar, or above it when docked at the bottom. Floating and upright
            // bars replace both origins further on.
            var frame = new Frame
            {
                Scale = scale, Items = items, Wells = wells, OptionsSize = options, HasOptions = hasOptions,
                Views = views, Rows = shown, RowStart = viewPage * rows, More = more,
                ToolOrigin = new System.Drawing.Point(toolOrigin.X + (int)((bounding.Width - bar.Width) / 2 * scale),
                                       toolOrigin.Y + (int)((dock == ToolbarDock.Bottom && hasOptions ? options.Height + Margin : 0) * scale)),
                OptionOrigin = new System.Drawing.Point(toolOrigin.X + (int)((bounding.Width - options.Width) / 2 * scale), toolOrigin.Y + (int)((dock == ToolbarDock.Bottom ? 0 : bar.Height + Margin) * scale)),
            };

            // A floating bar sits where it was dropped.

            if (dock == ToolbarDock.Floating)
            {
                var fullWidth = bar.Width * scale;
                var fullHeight = bar.Height * scale;

                // The bar sits at its stored fractions of the free room. Example: viewport 1200,
                // bar 285 at scale 1, floatingX 0.536 gives a left edge of about 0.536 × 915 ≈
                // 490.
                var left = (int)Math.Round(floatingX * Math.Max(0, viewport.Width - fullWidth));
                var top = (int)Math.Round(floatingY * Math.Max(0, viewport.Height - fullHeight));

                // The options hang below the bar or above it when the screen
                // runs out, so moving between the two never takes them off.

                var below = (options.Height + Margin) * scale;
                // The strip goes above only when it would run off the bottom and the bar lies in
                // the lower half; otherwise it goes below.
                var aboveBar = top + fullHeight + below > viewport.Height && top > (viewport.Height - fullHeight) / 2;

                // With a strip, the bar itself is moved so the strip fits on its side: at least
                // the strip's height plus Margin from the top, or no closer to the bottom than bar
                // plus strip.
                if (hasOptions)
                    top = aboveBar
                        ? Math.Max(top, (int)Math.Ceiling(below))
                        : Math.Min(top, (int)Math.Floor(viewport.Height - fullHeight - below));

                frame.ToolOrigin = new System.Drawing.Point(left, top);

                var optionWidth = options.Width * scale;
                // The strip is centred on the bar, then kept within the viewport's width.
                var centred = left + (fullWidth - optionWidth) / 2;

                frame.OptionOrigin = new System.Drawing.Point((int)Math.Round(Math.Max(0, Math.Min(centred, viewport.Width - optionWidth))),
                    (int)Math.Round(aboveBar ? top - below : top + fullHeight + Margin * scale));
            }
            else if (Upright)
            {
                // An upright bar is centred down its side, and its options sit
                // beside it, level with the active tool.

                var barTop = Math.Max(Inset * scale, (viewport.Height - bar.Height * scale) / 2);

                // Pinned Inset from the docked side and centred vertically, but never higher than
                // Inset from the top.
                frame.ToolOrigin = new System.Drawing.Point((int)Math.Round(dock == ToolbarDock.Right ? viewport.Width - (Inset + bar.Width) * scale : Inset * scale), (int)Math.Round(barTop));

                // Centre of the active tool's box along the bar, in units; the strip is centred on
                // it and then kept Inset from top and bottom.
                double markY = 0;
                foreach (var item in Layout(out _))
                    if (item.Part == ActivePart) markY = item.Box.Top + item.Box.Height / 2;

                var top = barTop + (markY - options.Height / 2) * scale;
                top = Math.Max(Inset * scale, Math.Min(top, viewport.Height - (Inset + options.Height) * scale));

                // A left dock puts the strip to the bar's right, a right dock to its left, with
                // Margin between.
                var left = dock == ToolbarDock.Right
                    ? frame.ToolOrigin.X - (Margin + options.Width) * scale
                    : frame.ToolOrigin.X + (bar.Width + Margin) * scale;

                frame.OptionOrigin = new System.Drawing.Point((int)Math.Round(Math.Max(0, left)), (int)Math.Round(top));
            }

            // The list is ListWidth wide and the colour picker PopupWidth, both capped by limit;
            // the picker's height stays between 180 and 302 units, so a short viewport shrinks it
            // only down to 180.
            var list = optionsPopup == OptionsPopup.Views;
            var popupWidth = Math.Min(list ? ListWidth : PopupWidth, limit);
            var popupHeight = list ? listH : Math.Min(302, Math.Max(180, viewport.Height / scale - IconSize));
            frame.PopupSize = new Size(popupWidth, popupHeight);

            // The picker or the list hangs from the button that opens it.

            var trigger = items.Find(i => i.Part == (list ? Part.ViewList : Part.Color)).Box;

            // The popup lines up with the left of its button and sits Margin below it. When that
            // button is absent, Find returns a default Item whose box is zero-sized at 0,0, so the
            // popup hangs from the strip's corner.
            var popupLeft = frame.OptionOrigin.X + trigger.X * scale;
            var popupTop = frame.OptionOrigin.Y + (trigger.Bottom + Margin) * scale;

            // Above the button when the screen runs out below it.

            if (popupTop + popupHeight * scale > viewport.Height - Inset * scale)
                popupTop = frame.OptionOrigin.Y + (trigger.Top - popupHeight - Margin) * scale;

            // Finally kept Inset pixels clear of the right and bottom and not past the top-left
            // corner.
            frame.PopupOrigin = new System.Drawing.Point(
                (int)Math.Max(0, Math.Min(popupLeft, viewport.Width - popupWidth * scale - Inset * scale)),
                (int)Math.Max(0, Math.Min(popupTop, viewport.Height - popupHeight * scale - Inset * scale)));

            return frame;
        }

        /// <summary>
        /// Screen pixel to unscaled units relative to origin; every hit test compares boxes in
        /// these units.
        /// </summary>
        static Point Local(System.Drawing.Point point, System.Drawing.Point origin, double scale)
            => new Point((point.X - origin.X) / scale, (point.Y - origin.Y) / scale);

        /// <summary>
        /// Saturation-value square of the colour popup, from below the swatch row to 82 units above
        /// the bottom.
        /// </summary>
        static Rect SvBox(Frame f) => new Rect(12, 54, f.PopupSize.Width - 24, f.PopupSize.Height - 136);
        /// <summary>
        /// Hue strip, 16 units high, starting 68 units above the popup's bottom, just over the hex
        /// row.
        /// </summary>
        static Rect HueBox(Frame f) => new Rect(12, f.PopupSize.Height - 68, f.PopupSize.Width - 24, Radius);

        /// <summary>
        /// Order matters: the list popup, then the colour popup, then the strip. A press anywhere
        /// on an open popup's panel returns a part, at least Popup, so it never reaches what lies
        /// behind.
        /// </summary>
        Part HitOptions(Frame f, System.Drawing.Point point)
        {
            if (collapsed) return Part.None;
            var local = Local(point, f.PopupOrigin, f.Scale);

            if (optionsPopup == OptionsPopup.Views)
            {
                var panel = new Rect(f.PopupSize);
                if (panel.Contains(local))
                {
                    // The save row takes y 6 to 36 at the top of the list.
                    if (local.Y >= 6 && local.Y < 36) return Part.RowSave;

                    // Example: local y 100 gives (100 − 43) / 30 = 1.9, row 1. The rightmost 34
                    // units of a row are its ×, the rest its name.
                    var row = local.Y >= ListTop ? (int)((local.Y - ListTop) / ListRow) : -1;
                    if (row >= 0 && row < f.Rows)
                        return local.X < f.PopupSize.Width - 34 ? Part.Row0 + row
                                                                : Part.RowX0 + row;

                    // The More row follows the last shown row, or sits at row 1 when none are
                    // shown, matching where PaintViews draws it.
                    if (f.More && row == Math.Max(1, f.Rows)) return Part.RowMore;

                    return Part.Popup;
                }
            }

            // Only the colour popup can be open here.
            if (optionsPopup != OptionsPopup.None)
            {
                var panel = new Rect(f.PopupSize);
                if (panel.Contains(local))
                {
                    var sv = SvBox(f);
                    if (sv.Contains(local)) return Part.Saturation;
                    var hueBox = HueBox(f);
                    if (hueBox.Contains(local)) return Part.Hue;
                    // The bottom 38 units hold the hex row; clicking it opens the hex prompt.
                    if (local.Y >= f.PopupSize.Height - 38) return Part.Hex;
                    // Swatch centres run from 27 to width − 27 in equal steps, and a press within
                    // 18 units horizontally picks one. Example: width 284 gives steps of 57.5 and
                    // centres at 27, 84.5, 142, 199.5 and 257.
                    if (local.Y < 48)
                        for (var i = 0; i < Swatches.Length; i++)
                            if (Math.Abs(local.X - (27 + i * (f.PopupSize.Width - 54) / (Swatches.Length - 1))) <= 18)
                                return Part.Swatch0 + i;
                    return Part.Popup;
                }
            }

            if (!f.HasOptions) return Part.None;
            local = Local(point, f.OptionOrigin, f.Scale);
            var options = new Rect(f.OptionsSize);
            if (!options.Contains(local)) return Part.None;

            foreach (var item in f.Items)
                if (item.Box.Contains(local)) return item.Part == Part.Hint ? Part.Bar : item.Part;

            return Part.Bar;
        }

        /// <summary>
        /// Also clears the popup's signature, so the next popup shown is rendered afresh.
        /// </summary>
        void CloseOptionsPopup()
        {
            optionsPopup = OptionsPopup.None;
            popupSignature = null;
        }

        /// <summary>
        /// Returns true when the part belongs to the strip or a popup, whatever it did; false sends
        /// bar parts on to Click.
        /// </summary>
        bool ClickOptions(Part part, RhinoView view, System.Drawing.Point point)
        {
            if (part >= Part.Row0 && part <= Part.Row7)
            {
                var f = OptionsFrame(view);
                // Row parts are offsets within the current page; RowStart turns them into indexes
                // in Views. The popup closes before the action.
                var row = f.RowStart + (part - Part.Row0);

                var drawOver = PenList;

                CloseOptionsPopup();

                // An index past the end of the list does nothing.
                if (row < f.Views.Count)
                {
                    // With the Pen tool the row chooses the view to draw over; otherwise it
                    // restores that view.
                    if (drawOver) controller.DrawOverView(f.Views[row]);
                    else controller.RestoreView(f.Views[row]);
                }

                return true;
            }

            if (part >= Part.RowX0 && part <= Part.RowX7)
            {
                var row = part - Part.RowX0;

                // A press on the × does nothing at once, so a brush across the
                // bar or a slip of the hand cannot throw a view away.

                if (armedRow != row || Environment.TickCount - armedAt > 2500)
                {
                    // A first press, a press on another row, or one more than 2500 ms after arming
                    // only arms the row.
                    armedRow = row;
                    armedAt = Environment.TickCount;
                    return true;
                }

                // The second press on the same row disarms it and deletes that row's view.
                armedRow = -1;

                var f = OptionsFrame(view);
                var index = f.RowStart + row;
                if (index < f.Views.Count) controller.DeleteView(f.Views[index]);

                return true;
            }

            // More moves to the next page and drops any armed ×; OptionsFrame wraps past the last
            // page back to the first.
            if (part == Part.RowMore) { viewPage++; armedRow = -1; return true; }

            if (part == Part.RowSave)
            {
                CaptureNamedView();
                return true;
            }

            switch (part)
            {
                case Part.Object: SetDrawMethod(DrawMethod.Surface); break;
                case Part.Plane: SetDrawMethod(DrawMethod.Plane); break;
                case Part.Cursor: SetDrawMethod(DrawMethod.Cursor); break;

                case Part.View:
                {
                    var over = controller.OverViewName;

                    SetDrawMethod(DrawMethod.View);

                    // Choosing the draw mode carries on with whatever view is
                    // already over, and asks only when there is none.

                    if (over != null) controller.DrawOverView(over);
                    else OpenViewList();
                    break;
                }

                case Part.ViewList:
                    // The list button toggles its popup.
                    if (optionsPopup == OptionsPopup.Views) CloseOptionsPopup();
                    else OpenViewList();
                    break;

                case Part.PickFace:
                    // Pressing again while a face is being picked cancels picking.
                    controller.Picking = controller.Picking == PickMode.Face ? PickMode.None : PickMode.Face;
                    break;

                case Part.FaceChip:
                    controller.BackToGrid();
                    break;

                case Part.PlaceCursor:
                    controller.Picking = controller.Picking == PickMode.Cursor ? PickMode.None : PickMode.Cursor;
                    break;

                case Part.EraseWhole: controller.Erase = EraseMode.Stroke; break;
                case Part.ErasePart: controller.Erase = EraseMode.Part; break;
                case Part.Snap: controller.SnapShapes = !controller.SnapShapes; break;

                case Part.SaveView:
                    CaptureNamedView();
                    break;

                case Part.Color:
                    // Toggles the colour picker and loads the stroke colour into it.
                    optionsPopup = optionsPopup == OptionsPopup.Colors ? OptionsPopup.None : OptionsPopup.Colors;
                    ReadColor();
                    break;

                case Part.Hex:
                    EditHex();
                    break;

                case Part.Swatch0:
                case Part.Swatch1:
                case Part.Swatch2:
                case Part.Swatch3:
                case Part.Swatch4:
                    // The swatch's index is its offset from Swatch0.
                    controller.StrokeColor = Swatches[part - Part.Swatch0];
                    ReadColor();
                    break;

                // Dragging these is not a click on anything.
                case Part.Popup:
                // Handled here, returning true, so Click never sees these parts.
                case Part.Saturation:
                case Part.Hue:
                    break;

                default:
                    // Bar parts such as the tools, Collapse, Grip and Bar.
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Choosing a method also makes Draw the active tool and closes any popup.
        /// </summary>
        void SetDrawMethod(DrawMethod method)
        {
            CloseOptionsPopup();
            controller.Method = method;
            controller.Tool = SketchTool.Draw;
        }

        void CaptureNamedView()
        {
            // Whether to draw over the new view is decided before the dialog opens.

            var drawOver = PenList && controller.Method == DrawMethod.View;

            CloseOptionsPopup();

            // The prompt is queued with AsyncInvoke, so it opens after the current mouse event has
            // been handled.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                // The default name numbers the next view, for example "View 4" when three exist;
                // when the prompt returns null nothing is saved.
                var name = AskText("Save view", "Name this view", "View " + (controller.NamedViewNames.Count + 1));
                if (name == null) return;

                var saved = controller.CaptureView(name);
                // Draws over the new view only when CaptureView returned a name.
                if (drawOver && saved != null) controller.DrawOverView(saved);

                Redraw();
            });
        }

        // A small text prompt; the key hook leaves keystrokes alone while it
        // is open.

        static string AskText(string title, string prompt, string initial)
        {
            // Returns the trimmed text, or null on Cancel. Save with blank text leaves the dialog
            // open; Enter and Escape act as Save and Cancel through DefaultButton and AbortButton.
            using var dialog = new Eto.Forms.Dialog<string>
            {
                Title = title,
                Padding = 16,
                Resizable = false,
            };

            var input = new TextBox { Text = initial, Width = 270 };

            var save = new Button { Text = "Save" };
            var cancel = new Button { Text = "Cancel" };

            save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) dialog.Close(input.Text.Trim()); };
            cancel.Click += (_, _) => dialog.Close(null);

            dialog.DefaultButton = save;
            dialog.AbortButton = cancel;

            dialog.Content = new StackLayout
            {
                Spacing = 12,
                Items =
                {
                    new Label { Text = prompt },
                    input,
                    new StackLayout
                    {
                        Orientation = Eto.Forms.Orientation.Horizontal,
                        Spacing = 8,
                        Items = { cancel, save },
                    },
                },
            };

            bool Open() => dialog.Visible;
            // The predicate is registered only while ShowModal runs; finally removes it even if
            // the dialog throws.
            KeyHook.TextEntry.Add(Open);
            try { return dialog.ShowModal(RhinoEtoApp.MainWindow); }
            finally { KeyHook.TextEntry.Remove(Open); }
        }

        // The swatches and the hue cover only part of the range, so the colour
        // can always be given as its figures.

        string Hex => "#" + controller.StrokeColor.R.ToString("X2")
                          + controller.StrokeColor.G.ToString("X2")
                          + controller.StrokeColor.B.ToString("X2");

        void EditHex()
        {
            // Queued after the current event, like the view prompt.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                var text = AskText("Sketch colour", "Hex colour (#RRGGBB)", Hex);
                if (text == null) return;

                // TrimStart drops every leading '#'.
                text = text.TrimStart('#');

                // Six characters that parse as hexadecimal are accepted. Example: "#FF8000"
                // becomes 0xFF8000, and the shifts give red 255, green 128, blue 0.
                if (text.Length == 6 && int.TryParse(text, System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out var value))
                {
                    controller.StrokeColor = System.Drawing.Color.FromArgb((value >> 16) & 255, (value >> 8) & 255, value & 255);
                    // ReadColor moves the picker to the new colour.
                    ReadColor();
                }
                else
                    Eto.Forms.MessageBox.Show("Enter six hexadecimal digits, for example #23262C.",
                        "Sketch colour", Eto.Forms.MessageBoxType.Information);

                Redraw();
            });
        }

        // Reads the drawing colour into the picker; a grey keeps the last hue.

        void ReadColor()
        {
            // pickerArgb is set to the stroke colour, so DrawOptions sees the picker in step with
            // it.
            var colour = controller.StrokeColor;
            pickerArgb = colour.ToArgb();

            double high = Math.Max(colour.R, Math.Max(colour.G, colour.B));
            double low = Math.Min(colour.R, Math.Min(colour.G, colour.B));

            // For a grey, max equals min and there is no hue, so the old hue stays. Example: (200,
            // 100, 50) gives hue 20, value 200 / 255 ≈ 0.78 and saturation 1 − 50 / 200 = 0.75.
            if (high != low) hue = colour.GetHue();
            value = high / 255;
            saturation = high == 0 ? 0 : 1 - low / high;
        }

        void PickColor(RhinoView view, System.Drawing.Point point, Part part)
        {
            // The point is measured against the popup's origin, the space SvBox and HueBox use.
            var f = OptionsFrame(view);
            var local = Local(point, f.PopupOrigin, f.Scale);

            if (part == Part.Hue)
            {
                var hueBox = HueBox(f);
                // Horizontal position across the strip maps to 0..360 degrees.
                hue = 360 * Clamp((local.X - hueBox.X) / hueBox.Width);
            }
            else
            {
                var sv = SvBox(f);
                // Further right is more saturated, higher up is brighter.
                saturation = Clamp((local.X - sv.X) / sv.Width);
                value = 1 - Clamp((local.Y - sv.Y) / sv.Height);
            }

            var rgb = Hsv(hue, saturation, value);
            // pickerArgb is set to the new colour as well, so DrawOptions does not re-derive hue,
            // saturation and value from the rounded RGB and move the thumb.
            pickerArgb = System.Drawing.Color.FromArgb(rgb.R, rgb.G, rgb.B).ToArgb();
            controller.StrokeColor = System.Drawing.Color.FromArgb(rgb.R, rgb.G, rgb.B);
            Redraw();
        }

        static double Clamp(double value) => Math.Max(0, Math.Min(1, value));

        /// <summary>
        /// Width of a label in units at size 12, Medium weight, rounded up; every option width is
        /// built from it.
        /// </summary>
        static double LabelWidth(string label) => Math.Ceiling(Picture.Text(label, 12, System.Windows.FontWeights.Medium, Ink2).WidthIncludingTrailingWhitespace);

        /// <summary>
        /// Hue in degrees with saturation and value in 0..1, turned into a colour by the sextant
        /// formula. Example: (220, 1, 1): c = 1, x = 1 − |3.67 mod 2 − 1| ≈ 0.33, the 180–240 case
        /// gives (0, 0.33, 1), so RGB (0, 85, 255). A hue of 360 falls to the last case with x = 0,
        /// pure red.
        /// </summary>
        static System.Windows.Media.Color Hsv(double h, double s, double v)
        {
            var c = v * s;
            var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
            var m = v - c;
            double r, g, b;
            if (h < 60) (r, g, b) = (c, x, 0);
            else if (h < 120) (r, g, b) = (x, c, 0);
            else if (h < 180) (r, g, b) = (0, c, x);
            else if (h < 240) (r, g, b) = (0, x, c);
            else if (h < 300) (r, g, b) = (x, 0, c);
            else (r, g, b) = (c, 0, x);
            return Rgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            // Nothing is drawn while printing or capturing a view to an image.
            if (broken || e.Display.IsPrinting || e.Display.IsInViewCapture) return;

            try
            {
                var view = e.RhinoDoc?.Views.ActiveView;
                // Only the active view's active viewport gets the bar.
                if (view == null || view.ActiveViewportID != e.Viewport.Id) return;

                var frame = OptionsFrame(view);
                var scale = frame.Scale;
                var items = Layout(out var bar);

                // Every value the bar picture depends on; comparing it with painted decides
                // whether to repaint.
                var look = new Look
                {
                    Upright = Upright,
                    Collapsed = collapsed,
                    Dark = Theme.Dark,
                    Active = ActivePart,
                    Hover = dragging ? Part.Grip : hover,
                    Pressed = pressed,
                    Scale = (int)Math.Round(scale * 1000),
                };

                if (picture == null || !look.Equals(painted))
                {
                    // The old picture is disposed before it is replaced, and the intermediate
                    // bitmap once the DisplayBitmap has been made from it.
                    picture?.Dispose();
                    using (var bitmap = Paint(items, bar, look, scale))
                        picture = new DisplayBitmap(bitmap);
                    painted = look;
                }

                var origin = frame.ToolOrigin;
                var margin = (int)Math.Round(Margin * scale);
                // Pictures carry Margin units of room before their card, so they are drawn that
                // far up and left of the origin.
                e.Display.DrawBitmap(picture, origin.X - margin, origin.Y - margin);

                DrawOptions(e, frame);
                DrawTip(e, view, frame, items);
            }
            catch (Exception ex)
            {
                // After any failure the toolbar stays off, since ShowsIn and this method both
                // check broken.
                broken = true;
                RhinoApp.WriteLine("Crayon toolbar: " + ex.Message);
            }
        }

        // Drawn after the bar in the same pass, each picture kept until what
        // it shows changes.

        void DrawOptions(DrawEventArgs e, Frame f)
        {
            // Nothing more is drawn when collapsed or when the tool has no options.
            if (collapsed || !f.HasOptions) return;

            // An armed × times out on a redraw more than 2500 ms after it was armed.
            if (armedRow >= 0 && Environment.TickCount - armedAt > 2500) armedRow = -1;

            // A stroke colour changed outside the picker is read back in while the picker is open.
            if (optionsPopup == OptionsPopup.Colors && pickerArgb != controller.StrokeColor.ToArgb())
                ReadColor();

            // The size is in too, because the picture is rendered at that size.

            var optionsSignature = $"{f.OptionsSize}|{f.Scale}|{optionsPopup}|{viewListLabel}|{controller.OverViewName}"
                + $"|{controller.Tool}|{controller.Method}|{controller.Picking}|{controller.OnPickedFace}|{controller.Erase}"
                + $"|{controller.CurrentViewName}|{Hex}|{controller.SnapShapes}|{hover}|{pressed}|{Theme.Dark}|{string.Join("\n", f.Views)}";

            // Rendered again only when the signature differs; it holds the size and scale, which
            // set the bitmap's size, along with the state the strip shows.
            if (optionsPicture == null || optionsSignature != this.optionsSignature)
            {
                optionsPicture?.Dispose();
                using (var bitmap = RenderOptions(f))
                    optionsPicture = new DisplayBitmap(bitmap);
                this.optionsSignature = optionsSignature;
            }

            var margin = (int)(Margin * f.Scale);
            e.Display.DrawBitmap(optionsPicture, f.OptionOrigin.X - margin, f.OptionOrigin.Y - margin);

            // The colour popup is drawn only for the Draw tool, whose strip carries the colour
            // button.
            if (optionsPopup == OptionsPopup.None) return;
            if (optionsPopup == OptionsPopup.Colors && controller.Tool != SketchTool.Draw) return;

            // The list adds its own state, page, armed row, hover, press and names, so it repaints
            // when any of them changes.
            var popupSignature = $"{optionsPopup}|{f.PopupSize}|{f.Scale}|{Hex}|{hue}|{saturation}|{value}|{Theme.Dark}";

            if (optionsPopup == OptionsPopup.Views)
                popupSignature += $"|{viewPage}|{armedRow}|{hover}|{pressed}|{PenList}|{controller.CurrentViewName}|{controller.OverViewName}|{string.Join("\n", f.Views)}";

            if (popupPicture == null || popupSignature != this.popupSignature)
            {
                popupPicture?.Dispose();
                using (var bitmap = RenderPopup(f))
                    popupPicture = new DisplayBitmap(bitmap);
                this.popupSignature = popupSignature;
            }

            // Offset by Margin like the strip.
            e.Display.DrawBitmap(popupPicture, f.PopupOrigin.X - margin, f.PopupOrigin.Y - margin);
        }

        System.Drawing.Bitmap RenderOptions(Frame f)
        {
            var size = f.OptionsSize;

            // The canvas is Radius (16) units larger each way; with the Margin translation that
            // leaves 8 units around the card on every side.
            return Picture.Render(size.Width + Radius, size.Height + Radius, f.Scale, context =>
            {
                context.PushTransform(new TranslateTransform(Margin, Margin));
                Picture.Card(context, new Rect(size), Radius - 1);

                // Wells go under the segments painted next.
                foreach (var box in f.Wells) context.DrawRoundedRectangle(Fill(Well), null, box, 12, 12);
                foreach (var item in f.Items) PaintOption(context, item, f);

                context.Pop();
            });
        }

        System.Drawing.Bitmap RenderPopup(Frame f)
        {
            return Picture.Render(f.PopupSize.Width + Radius, f.PopupSize.Height + Radius, f.Scale, context =>
            {
                context.PushTransform(new TranslateTransform(Margin, Margin));
                Picture.Card(context, new Rect(f.PopupSize), Radius - 2);

                // Paints the list or the colour picker, whichever is open.
                if (optionsPopup == OptionsPopup.Views) PaintViews(context, f);
                else PaintColors(context, f);

                context.Pop();
            });
        }

        // Saves the drawing options and the colour picker as pictures, at the
        // active view's scale.

        internal void SaveDrawingPictures(string folder)
        {
            // Needs an active view for the scale and the viewport size.
            var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
            if (view == null) return;

            System.IO.Directory.CreateDirectory(folder);

            // The open popup is kept and put back in finally; meanwhile the colour popup is forced
            // open so the frame sizes the picker.
            var popup = optionsPopup;

            try
            {
                optionsPopup = OptionsPopup.Colors;
                // Loads the stroke colour into the picker before rendering.
                ReadColor();

                var frame = OptionsFrame(view);

                if (frame.HasOptions)
                    using (var bitmap = RenderOptions(frame))
                        bitmap.Save(System.IO.Path.Combine(folder, "drawing-bar.png"), System.Drawing.Imaging.ImageFormat.Png);

                // The picker is rendered even when the strip has no options.
                using (var bitmap = RenderPopup(frame))
                    bitmap.Save(System.IO.Path.Combine(folder, "color-picker.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            finally { optionsPopup = popup; }
        }

        /// <summary>
        /// Renders the bar card and its items at scale, with the same Margin room as the other
        /// pictures.
        /// </summary>
        static System.Drawing.Bitmap Paint(List<Item> items, Size bar, Look look, double scale)
        {
            return Picture.Render(bar.Width + Radius, bar.Height + Radius, scale, context =>
            {
                context.PushTransform(new TranslateTransform(Margin, Margin));
                Picture.Card(context, new Rect(bar), Radius);

                foreach (var item in items) Paint(context, item, look);

                context.Pop();
            });
        }

        /// <summary>
        /// Writes the bar as a PNG at the given scale with the current hover and press state; no
        /// view is involved.
        /// </summary>
        internal void SavePicture(string path, double scale)
        {
            var items = Layout(out var bar);
            var look = new Look { Upright = Upright, Collapsed = collapsed, Active = ActivePart, Hover = hover, Pressed = pressed };

            using (var bitmap = Paint(items, bar, look, scale))
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        static void Paint(DrawingContext context, Item item, Look look)
        {
            var box = item.Box;
            var mid = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
            // hot shows hover and push the pressed look; both can hold at once.
            var hot = look.Hover == item.Part;
            var push = look.Pressed == item.Part;

            switch (item.Part)
            {
                case Part.Grip:
                {
                    // Six dots in two columns 4 units apart and three rows 5 units apart, dimmed
                    // to 0.6 unless hovered or pressed; an upright bar turns the pattern.
                    var dots = Fill(Muted, hot || push ? 1 : 0.6);
                    for (var column = 0; column < 2; column++)
                        for (var row = 0; row < 3; row++)
                        {
                            var across = (column - 0.5) * 4;
                            var along = (row - 1) * 5.0;
                            var dot = look.Upright ? new Point(mid.X + along, mid.Y + across) : new Point(mid.X + across, mid.Y + along);
                            context.DrawEllipse(dots, null, dot, 1.2, 1.2);
                        }
                    return;
                }

                case Part.Separator:
                {
                    // A 16-unit line across the bar's thickness.
                    var line = new System.Windows.Media.Pen(Fill(Shade, LineShade), 1);
                    if (look.Upright) context.DrawLine(line, new Point(mid.X - 8, mid.Y), new Point(mid.X + 8, mid.Y));
                    else context.DrawLine(line, new Point(mid.X, mid.Y - 8), new Point(mid.X, mid.Y + 8));
                    return;
                }

                case Part.Collapse:
                {
                    if (hot || push) context.DrawRoundedRectangle(Fill(Shade, push ? PressShade : HoverShade), null, box, ButtonRadius, ButtonRadius);
                    // The chevron icon points down at 0 degrees. Upright it points down when
                    // collapsed and up when expanded; on a horizontal bar it turns −90 when
                    // collapsed and 90 when expanded.
                    double turn = look.Upright ? (look.Collapsed ? 0 : 180) : (look.Collapsed ? -90 : 90);
                    PaintIcon(context, Icons.Chevron, mid, ChevronSize, hot || push ? Ink2 : Muted, turn: turn);
                    return;
                }

                default:
                {
                    var works = Works(item.Part);
                    var active = look.Active == item.Part;

                    // Hover and press shading are drawn only for parts that work.
                    if (works && (hot || push)) context.DrawRoundedRectangle(Fill(Shade, push ? PressShade : HoverShade), null, box, ButtonRadius, ButtonRadius);

                    PaintIcon(context, Icons.For(item.Part), mid, IconSize, active ? Ink : works ? Ink2 : Muted, works ? 1 : 0.55);

                    if (active)
                    {
                        // The active tool gets an accent dot 13.5 units from its centre, below it
                        // on a horizontal bar and to its right on an upright one.
                        var dot = look.Upright ? new Point(mid.X + 13.5, mid.Y) : new Point(mid.X, mid.Y + 13.5);
                        context.DrawEllipse(Fill(Accent), null, dot, 2, 2);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Icons are defined on a 24-unit grid; the transforms centre it on centre, scale it to
        /// size and rotate it by turn about its middle. The four pushes are matched by the four
        /// pops below.
        /// </summary>
        static void PaintIcon(DrawingContext context, Icons.Shape[] icon, Point centre, double size, System.Windows.Media.Color colour, double opacity = 1, double turn = 0)
        {
            var pen = new System.Windows.Media.Pen(Fill(colour), Icons.Stroke)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };

            context.PushOpacity(opacity);
            context.PushTransform(new TranslateTransform(centre.X - size / 2, centre.Y - size / 2));
            context.PushTransform(new ScaleTransform(size / Icons.Grid, size / Icons.Grid));
            context.PushTransform(new RotateTransform(turn, Icons.Grid / 2, Icons.Grid / 2));

            // A shape is filled only when its Fill opacity is above zero, and stroked only when
            // Outline is set.
            foreach (var shape in icon)
                context.DrawGeometry(shape.Fill > 0 ? Fill(colour, shape.Fill) : null, shape.Outline ? pen : null, shape.Geometry);

            context.Pop();
            context.Pop();
            context.Pop();
            context.Pop();
        }

        string TipFor(Part part, bool collapsed) => part switch
        {
            Part.Select => "Select",
            Part.Pen => "Pen",
            Part.Eraser => "Eraser",
            Part.Comments => "Comments",
            Part.Views => "Saved views",
            Part.Grip => "Drag to move · double-click to reset",
            Part.Collapse => collapsed ? "Show toolbar" : "Minimize toolbar",
            Part.Object => "Draw on objects",
            Part.Plane => "Draw on the construction plane",
            Part.Cursor => "Draw on a plane through the 3D cursor",
            Part.View => "Draw over a saved view: the sketch shows only in that view",
            Part.ViewList => PenList ? "Choose the saved view to draw over" : "Go to a saved view",
            Part.PickFace => controller.Picking == PickMode.Face
                ? "Click a face of an object (click here again to cancel)"
                : "Click a face of an object to draw on it · or Ctrl+Shift+click one",
            Part.FaceChip => "Back to the construction plane",
            Part.PlaceCursor => controller.Picking == PickMode.Cursor
                ? "Click in the model (click here again to cancel)"
                : "Click in the model to put the 3D cursor there",
            Part.Color => "Pen colour",
            Part.Snap => "Turn rough lines, boxes and ellipses into clean ones",
            Part.EraseWhole => "Erase whole sketches",
            Part.ErasePart => "Erase only where you drag",
            Part.SaveView => "Save what you see now as a named view",
            _ when part >= Part.RowX0 && part <= Part.RowX7 => armedRow == part - Part.RowX0
                ? "Click again to delete this view"
                : "Delete this view, and what is drawn over it",
            _ => null,
        };

        /// <summary>
        /// Shows a tooltip for the hovered part, except during a press or drag. The part's box is
        /// looked up on the bar first, then in the strip, then among the list's × buttons; parts
        /// with no box or no text get no tip.
        /// </summary>
        void DrawTip(DrawEventArgs e, RhinoView view, Frame frame, List<Item> items)
        {
            if (dragging || pressed != Part.None || hover == Part.None) return;

            var text = TipFor(hover, collapsed);
            if (text == null) return;

            var scale = frame.Scale;
            var box = Rect.Empty;
            var origin = frame.ToolOrigin;
            var onBar = false;

            foreach (var item in items)
                if (item.Part == hover)
                {
                    box = item.Box;
                    onBar = true;
                }

            if (box.IsEmpty)
            {
                origin = frame.OptionOrigin;
                if (frame.Items != null)
                    foreach (var item in frame.Items)
                        if (item.Part == hover) box = item.Box;
            }

            if (box.IsEmpty && hover >= Part.RowX0 && hover <= Part.RowX7)
            {
                origin = frame.PopupOrigin;
                box = ListX(frame, hover - Part.RowX0);
            }

            if (box.IsEmpty) return;

            var viewport = view.ActiveViewport.Size;
            var left = origin.X + box.Left * scale;
            var right = origin.X + box.Right * scale;
            var top = origin.Y + box.Top * scale;
            var bottom = origin.Y + box.Bottom * scale;
            // Tips for an upright bar's own buttons sit beside the bar, away from its edge; all
            // others sit centred below the part, or above it when its bottom is more than 60 % of
            // the way down the viewport.
            var beside = Upright && onBar;

            var label = Picture.Text(text, 11.5, System.Windows.FontWeights.Medium, Picture.Rgb(255, 255, 255));
            // Room around the text: 9 units each side and 5 above and below.
            var width = label.WidthIncludingTrailingWhitespace + 18;
            var height = label.Height + Inset;

            // Rendered again only when the text or the scale changes.
            var signature = text + "|" + scale;
            if (tipPicture == null || signature != tipSignature)
            {
                tipPicture?.Dispose();
                using (var bitmap = Picture.Render(width + 2 * Padding, height + 2 * Padding + 2, scale,
                           c => Picture.Tip(c, text, new Point(Padding + width / 2, Padding), false)))
                    tipPicture = new DisplayBitmap(bitmap);
                tipSignature = signature;
            }

            var tipWidth = (width + 2 * Padding) * scale;
            var tipHeight = (height + 2 * Padding + 2) * scale;
            var gap = 4 * scale;

            double x, y;
            if (beside)
            {
                x = dock == ToolbarDock.Right ? left - gap - tipWidth : right + gap;
                y = (top + bottom) / 2 - tipHeight / 2;
            }
            else
            {
                x = (left + right) / 2 - tipWidth / 2;
                y = bottom > viewport.Height * 0.6 ? top - gap - tipHeight : bottom + gap;
            }

            // Kept inside the viewport.
            x = Math.Max(0, Math.Min(x, viewport.Width - tipWidth));
            y = Math.Max(0, Math.Min(y, viewport.Height - tipHeight));

            e.Display.DrawBitmap(tipPicture, (int)Math.Round(x), (int)Math.Round(y));
        }

        // Which buttons are ticked.

        bool Selected(Part part) => part switch
        {
            Part.Object => controller.Method == DrawMethod.Surface,
            Part.Plane => controller.Method == DrawMethod.Plane,
            Part.Cursor => controller.Method == DrawMethod.Cursor,
            Part.View => controller.Method == DrawMethod.View,
            Part.EraseWhole => controller.Erase == EraseMode.Stroke,
            Part.ErasePart => controller.Erase == EraseMode.Part,
            _ => false,
        };

        /// <summary>
        /// Paints one option in strip units. Hover and press come from the fields rather than a
        /// Look; the strip's signature includes them, so the picture follows.
        /// </summary>
        void PaintOption(DrawingContext c, Item item, Frame f)
        {
            var box = item.Box;
            var part = item.Part;
            // hot includes a press, so pressed parts are shaded too.
            var hot = hover == part || pressed == part;
            var push = pressed == part;
            var midX = box.X + box.Width / 2;
            var midY = box.Y + box.Height / 2;
            var mid = new Point(midX, midY);

            // The colour button is a disc of the stroke colour in a Glass ring, with a thin outer
            // line.
            if (part == Part.Color)
            {
                var colour = controller.StrokeColor;

                if (hot) c.DrawRoundedRectangle(Fill(Shade, push ? PressShade : HoverShade), null, box, Inset, Inset);
                c.DrawEllipse(Fill(Rgb(colour.R, colour.G, colour.B)), new System.Windows.Media.Pen(Fill(Glass), 2), mid, 9, 9);
                c.DrawEllipse(null, new System.Windows.Media.Pen(Fill(Shade, LineShade), 1), mid, 10.5, 10.5);
                return;
            }

            if (part == Part.Hint)
            {
                var text = Picture.Text(HintText, 12, System.Windows.FontWeights.Medium, Muted, box.Width - Margin);
                c.DrawText(text, new Point(box.X + Margin, midY - text.Height / 2));
                return;
            }

            // Parts drawn as segments of a segmented control.
            var segment = part == Part.Object || part == Part.Plane || part == Part.Cursor
                || part == Part.View || part == Part.EraseWhole || part == Part.ErasePart;

            // The view list shows the chosen view's name rather than a fixed
            // label.

            if (part == Part.ViewList)
            {
                var open = optionsPopup == OptionsPopup.Views;
                // Icon and label turn accented once a view is chosen: the over view for Pen, the
                // current view otherwise.
                var named = PenList ? controller.OverViewName != null : controller.CurrentViewName != null;

                c.DrawRoundedRectangle(Fill(open ? SoftSel : Well), null, box, Inset, Inset);
                if (hot) c.DrawRoundedRectangle(Fill(Shade, push ? PressShade : HoverShade), null, box, Inset, Inset);

                PaintIcon(c, Icons.Views, new Point(box.X + Inset + 7.5, midY), 15, named ? Accent : Ink2);

                // The label is limited to 150 units, the same cap OptionWidth uses.
                var text = Picture.Text(viewListLabel, 12, System.Windows.FontWeights.Medium, named ? Ink : Ink2, 150);
                c.DrawText(text, new Point(box.X + Inset + 15 + 6, midY - text.Height / 2));

                // The chevron flips while the list is open.
                PaintIcon(c, Icons.Chevron, new Point(box.Right - 7 - 8, midY), Radius, hot ? Ink : Ink2, turn: open ? 180 : 0);
                return;
            }

            if (part == Part.FaceChip)
            {
                // The chip is tinted with the accent, more strongly in the dark theme.
                c.DrawRoundedRectangle(Fill(Accent, Theme.Dark ? 0.2 : 0.1), null, box, Inset, Inset);
                if (hot) c.DrawRoundedRectangle(Fill(Accent, 0.08), null, box, Inset, Inset);

                var name = Picture.Text("On a face", 12, System.Windows.FontWeights.SemiBold, Accent);
                c.DrawText(name, new Point(box.X + Inset, midY - name.Height / 2));

                PaintIcon(c, Icons.Close, new Point(box.Right - 4 - 9, midY), 13, Accent);
                return;
            }

            if (part == Part.PickFace || part == Part.PlaceCursor)
            {
                // Highlighted while its pick is in progress.
                var active = part == Part.PickFace ? controller.Picking == PickMode.Face
                                                   : controller.Picking == PickMode.Cursor;

                c.DrawRoundedRectangle(Fill(active ? SoftSel : Well), null, box, Inset, Inset);
                if (hot) c.DrawRoundedRectangle(Fill(Shade, push ? PressShade : HoverShade), null, box, Inset, Inset);

                var icon = part == Part.PickFace ? Icons.PickFace : Icons.CursorMark;
                PaintIcon(c, icon, new Point(box.X + ButtonRadius + 7.5, midY), 15, active ? Accent : Ink);

                var text = Picture.Text(part == Part.PickFace ? PickFaceLabel : PlaceCursorLabel,
                    12, System.Windows.FontWeights.Medium, Ink);
                c.DrawText(text, new Point(box.X + ButtonRadius + 15 + 6, midY - text.Height / 2));
                return;
            }

            if (segment)
            {
                // A selected segment shows as selected even while pressed.
                if (Selected(part)) c.DrawRoundedRectangle(Fill(SoftSel), null, box, Radius - 7, Radius - 7);
                else if (push) c.DrawRoundedRectangle(Fill(Shade, PressShade), null, box, Radius - 7, Radius - 7);

                var colour = Selected(part) || hot ? Ink : Ink2;
                var left = box.X + ButtonRadius;

                if (part == Part.Object || part == Part.Plane || part == Part.Cursor || part == Part.View)
                {
                    var icon = part == Part.Object ? Icons.OnObject
                             : part == Part.Plane ? Icons.OnPlane
                             : part == Part.View ? Icons.Views
                             : Icons.CursorMark;

                    // Segments with an icon put their label after it; the erase segments start
                    // their label at ButtonRadius.
                    PaintIcon(c, icon, new Point(box.X + 9 + 8, midY), Radius, colour);
                    left = box.X + 9 + Radius + 6;
                }

                var label = part == Part.Object ? "Object"
                          : part == Part.Plane ? "Plane"
                          : part == Part.Cursor ? "3D cursor"
                          : part == Part.View ? "Over view"
                          : part == Part.EraseWhole ? "Whole sketch"
                          : "Part";

                var text = Picture.Text(label, 12, System.Windows.FontWeights.Medium, colour);
                c.DrawText(text, new Point(left, midY - text.Height / 2));
                return;
            }

            // The remaining options, Snap and SaveView, share a well background.
            c.DrawRoundedRectangle(Fill(Well), null, box, Inset, Inset);
            if (hot) c.DrawRoundedRectangle(Fill(Shade, push ? PressShade : HoverShade), null, box, Inset, Inset);

            if (part == Part.Snap)
            {
                // The tick shows whether shapes are snapped.
                Picture.Tick(c, new Point(box.X + ButtonRadius, midY - 8), controller.SnapShapes);

                var text = Picture.Text("Snap shapes", 12, System.Windows.FontWeights.Medium, Ink);
                c.DrawText(text, new Point(box.X + ButtonRadius + Radius + 7, midY - text.Height / 2));
                return;
            }

            if (part == Part.SaveView)
            {
                PaintIcon(c, Icons.Plus, new Point(box.X + ButtonRadius + 7.5, midY), 15, Ink);

                var text = Picture.Text("Save view", 12, System.Windows.FontWeights.Medium, Ink);
                c.DrawText(text, new Point(box.X + ButtonRadius + 15 + 6, midY - text.Height / 2));
                return;
            }
        }

        /// <summary>
        /// Draws the list: save row, divider, then the page's rows with their × buttons, and More
        /// when needed, at the positions HitOptions tests.
        /// </summary>
        void PaintViews(DrawingContext c, Frame f)
        {
            var width = f.PopupSize.Width;
            var drawOver = PenList;

            var saveRow = new Rect(Inset / 2, 6, width - Inset, SegButtonHeight + 2);

            if (hover == Part.RowSave || pressed == Part.RowSave)
                c.DrawRoundedRectangle(Fill(Shade, pressed == Part.RowSave ? PressShade : HoverShade), null, saveRow, DotSize * 2, DotSize * 2);

            PaintIcon(c, Icons.Plus, new Point(saveRow.X + 9 + 7.5, saveRow.Y + 15), 15, Ink);

            var save = Picture.Text("Save this view", 12, System.Windows.FontWeights.Medium, Ink, width - Thickness);
            c.DrawText(save, new Point(saveRow.X + 9 + 15 + 6, saveRow.Y + 15 - save.Height / 2));

            c.DrawLine(new System.Windows.Media.Pen(Fill(Shade, LineShade), 1), new Point(Inset, 39.5), new Point(width - Inset, 39.5));

            // Shown when there are no views yet.

            if (f.Rows == 0)
            {
                var empty = Picture.Text("No saved views yet", 12, System.Windows.FontWeights.Normal, Muted, width - 26);
                c.DrawText(empty, new Point(14, 58 - empty.Height / 2));
            }

            // The row matching the chosen view gets the selected background.
            var chosen = drawOver ? controller.OverViewName : controller.CurrentViewName;

            for (var row = 0; row < f.Rows; row++)
            {
                var name = f.Views[f.RowStart + row];

                // Each row is 28 units high, 1 unit below the top of its 30-unit slot.
                var y = ListTop + row * ListRow + 1;
                var box = new Rect(Inset / 2, y, width - Inset, SegButtonHeight);

                // nameHot means the row's name is hovered or pressed; closeHot means its × is.
                // Either shades the whole row.
                var nameHot = hover == Part.Row0 + row || pressed == Part.Row0 + row;
                var closeHot = hover == Part.RowX0 + row || pressed == Part.RowX0 + row;

                if (name == chosen) c.DrawRoundedRectangle(Fill(SoftSel), null, box, DotSize * 2, DotSize * 2);
                // Hovering either part of a row shades the whole row; only a press on the name
                // uses the pressed shade.
                if (nameHot || closeHot) c.DrawRoundedRectangle(Fill(Shade, pressed == Part.Row0 + row ? PressShade : HoverShade), null, box, DotSize * 2, DotSize * 2);

                var text = Picture.Text(name, 12, System.Windows.FontWeights.Medium, Ink, width - Inset - 9 - 34);
                c.DrawText(text, new Point(box.X + 9, box.Y + box.Height / 2 - text.Height / 2));

                var btn = ListX(f, row);
                var armed = armedRow == row;

                // An armed × is tinted red until it times out or is pressed again.
                if (armed) c.DrawRoundedRectangle(Fill(Picture.Danger, 0.14), null, btn, 7, 7);
                else if (closeHot) c.DrawRoundedRectangle(Fill(Shade, HoverShade), null, btn, 7, 7);

                PaintIcon(c, Icons.Close, new Point(btn.X + 12, btn.Y + 12), 13, armed ? Picture.Danger : closeHot ? Ink : Muted);
            }

            if (f.More)
            {
                // Same position HitOptions uses for More.
                var y = ListTop + Math.Max(1, f.Rows) * ListRow + 1;
                var box = new Rect(Inset / 2, y, width - Inset, SegButtonHeight);

                if (hover == Part.RowMore || pressed == Part.RowMore) c.DrawRoundedRectangle(Fill(Shade, pressed == Part.RowMore ? PressShade : HoverShade), null, box, DotSize * 2, DotSize * 2);

                var text = Picture.Text("More views", 12, System.Windows.FontWeights.Medium, Ink2, width - Thickness);
                c.DrawText(text, new Point(box.X + 9, box.Y + box.Height / 2 - text.Height / 2));

                PaintIcon(c, Icons.Chevron, new Point(box.Right - 14, box.Y + box.Height / 2), Radius, Ink2, turn: -90);
            }
        }

        /// <summary>
        /// Draws swatches, saturation-value square, hue strip and hex row where SvBox, HueBox and
        /// HitOptions expect them.
        /// </summary>
        void PaintColors(DrawingContext c, Frame f)
        {
            for (var i = 0; i < Swatches.Length; i++)
            {
                var colour = Swatches[i];
                var centre = new Point(27 + i * (f.PopupSize.Width - 54) / (Swatches.Length - 1), 27);
                c.DrawEllipse(Fill(Rgb(colour.R, colour.G, colour.B)), new System.Windows.Media.Pen(Fill(Glass), 3), centre, 13, 13);
                // The swatch equal to the stroke colour gets an accent ring.
                c.DrawEllipse(null, new System.Windows.Media.Pen(colour.ToArgb() == controller.StrokeColor.ToArgb()
                    ? Fill(Accent) : Fill(Shade, LineShade), 1.6), centre, 15.5, 15.5);
            }

            var sv = SvBox(f);

            c.PushClip(new System.Windows.Media.RectangleGeometry(sv, ButtonRadius, ButtonRadius));
            // White to the pure hue across the square, then transparent to black down it on top,
            // clipped to the rounded square; the thumb marks saturation across and value up.
            c.DrawRectangle(new LinearGradientBrush(System.Windows.Media.Colors.White, Hsv(hue, 1, 1), 0), null, sv);
            c.DrawRectangle(new LinearGradientBrush(System.Windows.Media.Colors.Transparent, System.Windows.Media.Colors.Black, 90), null, sv);
            c.Pop();

            var thumb = new Point(sv.X + saturation * sv.Width, sv.Y + (1 - value) * sv.Height);
            c.DrawEllipse(null, new System.Windows.Media.Pen(Fill(Rgb(16, 20, 28), 0.45), 4), thumb, 7, 7);
            c.DrawEllipse(null, new System.Windows.Media.Pen(Fill(Rgb(255, 255, 255)), 2), thumb, 7, 7);

            var rainbow = HueBox(f);
            var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // Seven stops at 60-degree steps from 0 to 360, so both ends are red; the knob sits at
            // hue / 360 along the strip.
            for (var i = 0; i <= 6; i++) gradient.GradientStops.Add(new System.Windows.Media.GradientStop(Hsv(i * 60, 1, 1), i / 6.0));
            c.DrawRoundedRectangle(gradient, null, rainbow, 8, 8);

            c.DrawEllipse(Fill(Rgb(255, 255, 255)), new System.Windows.Media.Pen(Fill(Rgb(16, 20, 28), 0.2), 1), new Point(rainbow.X + hue / 360 * rainbow.Width, rainbow.Y + 8), ChevronSize / 2, ChevronSize / 2);

            var current = controller.StrokeColor;
            var rowY = f.PopupSize.Height - 38;
            // A sample of the current colour, then a well holding its hex text.
            c.DrawRoundedRectangle(Fill(Rgb(current.R, current.G, current.B)), null, new Rect(12, rowY, 32, SegButtonHeight), 8, 8);
            c.DrawRoundedRectangle(Fill(Well), null, new Rect(53, rowY, f.PopupSize.Width - 65, SegButtonHeight), 8, 8);

            var hex = Picture.Text(Hex, 13, System.Windows.FontWeights.SemiBold, Ink);
            c.DrawText(hex, new Point(64, rowY + 5));
        }

        /// <summary>
        /// Colours are fetched from Picture on each use; HoverShade, PressShade and LineShade
        /// follow the theme at the moment they are read.
        /// </summary>
        static System.Windows.Media.Color Ink => Picture.Ink;
        static System.Windows.Media.Color Ink2 => Picture.Ink2;
        static System.Windows.Media.Color Muted => Picture.Muted;
        static System.Windows.Media.Color Glass => Picture.Glass;
        static System.Windows.Media.Color Shade => Picture.Shade;
        static System.Windows.Media.Color Well => Picture.Well;
        static System.Windows.Media.Color SoftSel => Picture.SoftSel;
        static double HoverShade => Theme.Dark ? 0.07 : 0.045;
        static double PressShade => Theme.Dark ? 0.12 : 0.08;
        static double LineShade => Theme.Dark ? 0.13 : 0.14;

        /// <summary>
        /// Unlike the colours above, Accent is read once when the type is initialised.
        /// </summary>
        static readonly System.Windows.Media.Color Accent = Picture.Accent;

        static System.Windows.Media.Color Rgb(byte red, byte green, byte blue) => Picture.Rgb(red, green, blue);
        static System.Windows.Media.Brush Fill(System.Windows.Media.Color colour, double opacity = 1) => Picture.Fill(colour, opacity);

        #endregion

        #region Icons, frame and groups

        /// <summary>
        /// Icon geometry shared by the bar and the strip.
        /// </summary>
        static class Icons
        {
            // One stroke like every symbol here, in a 24-unit grid.

            internal const double Stroke = 1.8;
            internal const double Grid = 24;

            /// <summary>
            /// Any part without its own icon gets the Select arrow.
            /// </summary>
            internal static Shape[] For(Part part) => part switch
            {
                Part.Pen => Pen,
                Part.Eraser => Eraser,
                Part.Comments => Comments,
                Part.Views => Views,
                _ => Select,
            };

            /// <summary>
            /// One drawn shape of an icon: Fill is a fill opacity, zero for none, and Outline says
            /// whether to stroke it.
            /// </summary>
            internal struct Shape
            {
                public System.Windows.Media.Geometry Geometry;
                public double Fill;
                public bool Outline;
            }

            static Shape Line(string path) => Path(path, 0, true);

            /// <summary>
            /// Parses path markup into a geometry and freezes it, which makes it unmodifiable and
            /// usable from any thread.
            /// </summary>
            static Shape Path(string path, double fill, bool outline)
            {
                var geometry = System.Windows.Media.Geometry.Parse(path);
                geometry.Freeze();
                return new Shape { Geometry = geometry, Fill = fill, Outline = outline };
            }

            internal static readonly Shape[] Select = { Line("M4.5 4.5l15 5.9-6.6 2.1-2.4 6.8z") };

            internal static readonly Shape[] Pen =
            {
                Line("M15.6 4.4a2 2 0 0 1 2.8 0l1.2 1.2a2 2 0 0 1 0 2.8L9.4 18.6 5 19.9l1.3-4.4z"),
                Line("M13.6 6.4l4 4"),
                Line("M2.5 21.3c2-1.4 3.6-1.4 5 0s3.2 1.4 5 0"),
            };

            internal static readonly Shape[] Eraser =
            {
                Path("M8.4 10l6.1 6.1-3.4 3.4H8.7L4.2 15a1.7 1.7 0 0 1 0-2.4z", 0.28, false),
                Line("M8.7 19.5L4.2 15a1.7 1.7 0 0 1 0-2.4l8.4-8.4a1.7 1.7 0 0 1 2.4 0l4.8 4.8a1.7 1.7 0 0 1 0 2.4l-8 8.1z"),
                Line("M8.4 10l6.1 6.1M13.5 19.5H20"),
            };

            internal static readonly Shape[] Comments =
            {
                Path("M12 3.8a8.2 8.2 0 1 1-3.9 15.4l-4.3 1 1-4.2A8.2 8.2 0 0 1 12 3.8z", 0.18, true),
                Line("M8.6 10.7h6.8"),
                Line("M8.6 13.8h4.2"),
            };

            internal static readonly Shape[] Views =
            {
                Path("M4.6 7.8h2.6l1.6-2.3h6.4l1.6 2.3h2.6a1.6 1.6 0 0 1 1.6 1.6v8.1a1.6 1.6 0 0 1-1.6 1.6H4.6A1.6 1.6 0 0 1 3 17.5V9.4a1.6 1.6 0 0 1 1.6-1.6z", 0.18, true),
                Line("M8.7 13.3a3.3 3.3 0 1 0 6.6 0a3.3 3.3 0 1 0-6.6 0z"),
            };

            internal static readonly Shape[] OnObject =
            {
                Line("M3.5 12a8.5 8.5 0 1 0 17 0a8.5 8.5 0 1 0 -17 0z"),
                Line("M5.6 13.4c3.8 2.3 9 2.3 12.8 0"),
            };

            internal static readonly Shape[] OnPlane =
            {
                Line("M6 4.5h12a2.5 2.5 0 0 1 2.5 2.5v10a2.5 2.5 0 0 1 -2.5 2.5H6a2.5 2.5 0 0 1 -2.5 -2.5V7A2.5 2.5 0 0 1 6 4.5z"),
                Line("M7 12.5c1.7-1.6 3.3-1.6 5 0s3.3 1.6 5 0"),
            };

            internal static readonly Shape[] Plus =
            {
                Line("M12 5.5v13M5.5 12h13"),
            };

            internal static readonly Shape[] CursorMark =
            {
                Line("M12 6a6 6 0 1 1 0 12a6 6 0 1 1 0-12z"),
                Line("M12 2.5v4M12 17.5v4M2.5 12h4M17.5 12h4"),
            };

            internal static readonly Shape[] PickFace =
            {
                Line("M6 4.5h12a2.5 2.5 0 0 1 2.5 2.5v10a2.5 2.5 0 0 1 -2.5 2.5H6a2.5 2.5 0 0 1 -2.5 -2.5V7A2.5 2.5 0 0 1 6 4.5z"),
                Path("M11.4 10.6l9.4 3.7-4.1 1.3-1.6 4.2z", 1, true),
            };

            internal static readonly Shape[] Close =
            {
                Line("M7 7l10 10M17 7L7 17"),
            };

            internal static readonly Shape[] Chevron =
            {
                Line("M7 10l5 5 5-5"),
            };
        }

        /// <summary>
        /// One computed layout. Origins are viewport pixels; sizes, Items and Wells are units
        /// relative to their origin. Views is the full list of names, RowStart the index of the
        /// first row shown, Rows how many are shown, and More whether the More row appears.
        /// </summary>
        sealed class Frame
        {
            public double Scale;
            public System.Drawing.Point ToolOrigin, OptionOrigin, PopupOrigin;
            public Size OptionsSize, PopupSize;
            public List<Item> Items;
            public List<Rect> Wells;
            public IReadOnlyList<string> Views;
            public bool HasOptions;
            public int Rows, RowStart;
            public bool More;
        }

        // Buttons are spaced out, segments run edge to edge on their own step.

        sealed class Group
        {
            /// <summary>
            /// Seg groups are drawn as one segmented control inside a well.
            /// </summary>
            public bool Seg;
            public List<Part> Parts = new List<Part>();
        }

        #endregion

        #region Looks, items and parts

        /// <summary>
        /// Compared with default struct equality, field by field, to decide when the bar picture is
        /// stale.
        /// </summary>
        struct Look
        {
            public bool Upright;
            public bool Collapsed;
            public bool Dark;
            public Part Active;
            public Part Hover;
            public Part Pressed;
            public int Scale;   // Scale in thousandths, kept exact so the cache works
        }

        /// <summary>
        /// A part and its box in units, relative to the bar's origin or the strip's.
        /// </summary>
        struct Item
        {
            public Part Part;
            public Rect Box;
        }

        /// <summary>
        /// Which popup hangs from the strip; only one can be open at a time.
        /// </summary>
        enum OptionsPopup { None, Colors, Views }

        /// <summary>
        /// Order matters: code tests the ranges Select to Views, Row0 to Row7 and RowX0 to RowX7,
        /// and turns Swatch, Row and RowX parts into indexes by subtraction, so no member may be
        /// inserted inside these runs.
        /// </summary>
        enum Part
        {
            None, Bar, Grip, Select, Pen, Eraser, Comments, Views, Separator, Collapse,
            Object, Plane, Cursor, View, ViewList, Color, Snap, Popup, Saturation, Hue, Hex,
            Swatch0, Swatch1, Swatch2, Swatch3, Swatch4,
            EraseWhole, ErasePart, Hint, SaveView, PickFace, FaceChip, PlaceCursor,
            RowSave, Row0, Row1, Row2, Row3, Row4, Row5, Row6, Row7,
            RowX0, RowX1, RowX2, RowX3, RowX4, RowX5, RowX6, RowX7, RowMore,
        }

        #endregion
    }
}
