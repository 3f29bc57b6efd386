using Rhino.UI;

namespace RhinoSketchingTool
{
    /// <summary>
    /// Taps the Rhino viewport's mouse for the sketch tool. A left press the
    /// toolbar takes, or one that begins a stroke, is cancelled so no command
    /// gets it, and its release is taken too. Moves drive the stroke in hand,
    /// or the toolbar's hover and the cursor between strokes.
    /// </summary>
    internal sealed class SketchMouse : MouseCallback
    {
        private readonly SketchController controller;

        /// <summary>
        /// Whether the last left press was taken by the toolbar or a stroke.
        /// </summary>
        private bool pressTaken;

        public SketchMouse(SketchController controller) => this.controller = controller;

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            OnDown(e, false);
        }

        protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
        {
            OnDown(e, true);
        }

        /// <summary>
        /// Offers a left press to the toolbar, then, outside a double click and
        /// any running command, to the controller as the start of a stroke.
        /// </summary>
        private void OnDown(MouseCallbackEventArgs e, bool doubleClick)
        {
            if (e.MouseButton != MouseButton.Left)
                return;
            // Reset on every left press, so a release is taken only after a press this tool took.
            pressTaken = false;
            Guard(() =>
            {
                if (controller.Toolbar.Press(e.View, e.ViewportPoint, doubleClick))
                {
                    pressTaken = true;
                    // Cancelling keeps the host and any command from getting the press.
                    e.Cancel = true;
                    return;
                }
                // A double click starts no stroke.
                if (doubleClick)
                    return;
                // While a command runs, the press is left to it.
                if (Rhino.Commands.Command.InCommand())
                    return;
                // Where the controller declines, the press passes on untouched and its release is
                // not taken.
                if (!controller.PointerDown(e.View, e.ViewportPoint, e.ShiftKeyDown, e.CtrlKeyDown, PenHook.Pressure))
                    return;
                pressTaken = true;
                e.Cancel = true;
            });
        }

        /// <summary>
        /// Moves the stroke in hand, or the toolbar's hover and the cursor.
        /// </summary>
        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            Guard(() =>
            {
                // Counts as down where either the event or Eto's current mouse state reports the
                // primary button.
                bool down = e.MouseButton == MouseButton.Left || Eto.Forms.Mouse.Buttons.HasFlag(Eto.Forms.MouseButtons.Primary);
                if (!controller.Dragging)
                {
                    controller.Toolbar.Move(e.View, e.ViewportPoint, down);
                    // While the toolbar is hovered or busy, the cursor's hover is ended.
                    if (controller.Toolbar.Hovering || controller.Toolbar.Busy)
                        controller.HoverEnd();
                    else if (!down)
                        controller.Hover(e.View, e.ViewportPoint);
                    return;
                }
                // A stroke whose button is no longer down ends here.
                if (down)
                    controller.PointerMove(e.View, e.ViewportPoint, PenHook.Pressure);
                else
                    controller.PointerUp();
            });
        }

        /// <summary>
        /// Takes the release of a press this tool took.
        /// </summary>
        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left || !pressTaken)
                return;
            // Cleared so only one release is taken for each press.
            pressTaken = false;
            e.Cancel = true;
            // The toolbar gets the release while busy; otherwise it ends the stroke.
            if (controller.Toolbar.Busy)
                Guard(() => controller.Toolbar.Release(e.View, e.ViewportPoint));
            else
                Guard(controller.PointerUp);
        }

        /// <summary>
        /// Ends a stroke the mouse left the viewport with, and drops the
        /// toolbar's hover and the cursor.
        /// </summary>
        protected override void OnMouseLeave(MouseCallbackEventArgs e)
        {
            if (controller.Dragging)
                Guard(controller.PointerUp);
            // Each step is guarded on its own, so one failing does not skip the others.
            Guard(controller.Toolbar.Leave);
            Guard(controller.HoverEnd);
        }

        /// <summary>
        /// Runs an action, writing any exception to the command line instead of
        /// letting it reach the host.
        /// </summary>
        private static void Guard(System.Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                // Only the message is written; the exception goes no further.
                Rhino.RhinoApp.WriteLine("Sketch tools: " + ex.Message);
            }
        }
    }
}
