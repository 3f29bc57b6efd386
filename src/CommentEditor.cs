using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace RhinoSketchingTool
{
    /// <summary>
    /// The floating box a comment is typed into, laid over the viewport as a
    /// borderless window owned by the Rhino main window. Return commits it as
    /// it is; Escape takes it back; losing focus does the same as Return.
    /// </summary>
    internal sealed class CommentEditor
    {
        private Form form;
        private TextBox box;
        private bool done = true;

        public bool IsOpen => !done;

        /// <summary>What it does once done - with the text given, or with none at
        /// all where it was taken back.</summary>
        public System.Action<string> Finished;

        /// <summary>Tried on Control+V - true where an image was pasted, so the
        /// shortcut is spoken for; otherwise the text box pastes as usual.</summary>
        public System.Func<bool> PasteImage;

        /// <summary>Opens it at a point of the screen, at the given size, with the
        /// given text.</summary>
        public void Open(System.Drawing.Point screen, double scale, double width, double height, string text)
        {
            // Any editor still open is first committed with its own text, so its Finished runs
            // once, before this one replaces it. On the first call done is true and nothing
            // happens.
            Commit();
            // The handlers capture this box, so events still arriving from a box that has been
            // replaced do nothing.
            var mine = box = new TextBox
            {
                Text = text ?? "",
                PlaceholderText = "Add a comment, then Return",
                ShowBorder = false,
                BackgroundColor = Colors.White,
                TextColor = Color.FromArgb(21, 23, 28),
                Font = new Font("Segoe UI", 8.6f, FontStyle.None, FontDecoration.None)
            };
            form = new Form
            {
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                Resizable = false, Minimizable = false, Maximizable = false,
                BackgroundColor = Colors.White,
                Padding = 0,
                Content = box,
                ClientSize = new Size((int)width, (int)height),
                Owner = RhinoEtoApp.MainWindow
            };
            // From here Finish acts. MoveTo also returns early while done is set, so this must
            // come before it.
            done = false;
            box.KeyDown += (s, e) =>
            {
                if (box != mine) return;
                if (e.Key == Keys.Enter)
                {
                    // Marked handled so the key goes no further than the box.
                    e.Handled = true;
                    Commit();
                }
                else if (e.Key == Keys.Escape)
                {
                    e.Handled = true;
                    Cancel();
                }
                else if (e.Key == Keys.V && e.Control && !e.Alt && !e.Shift && PasteImage?.Invoke() == true)
                    e.Handled = true;
            };
            // A click outside ends the typing and keeps what is there.
            box.LostFocus += (s, e) => { if (box == mine) Commit(); };
            MoveTo(screen, scale);
            form.Show();
            box.Focus();
            // The caret is put after the given text, so typing carries on from the end.
            box.CaretIndex = box.Text.Length;
        }

        /// <summary>Moves it, as the viewport pans and zooms beneath it.</summary>
        public void MoveTo(System.Drawing.Point screen, double scale)
        {
            // Screen pixels are turned into window units by dividing by the scale, so 300 at a
            // scale of 1.5 lands at 200.
            if (form == null || done) return;
            form.Location = new Point(
                (int)System.Math.Round(screen.X / scale),
                (int)System.Math.Round(screen.Y / scale));
        }

        /// <summary>Lets it go with what is in the box.</summary>
        public void Commit() => Finish(box?.Text ?? "");

        /// <summary>Lets it go with nought, where the typing is taken back.</summary>
        public void Cancel() => Finish(null);

        internal void Type(string text)
        {
            // Text is only written while the editor is open.
            if (!done) box.Text = text;
        }

        private void Finish(string text)
        {
            if (done) return;
            // Done is set and the form is dropped before closing, so the LostFocus raised by the
            // close finds done set and Finished still runs only once.
            done = true;
            var window = form;
            form = null;
            // An exception from closing is swallowed so that Finished is still called.
            try { window?.Close(); } catch (System.Exception) { }
            Finished?.Invoke(text);
        }
    }
}
