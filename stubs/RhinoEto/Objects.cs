// Stand-in for the Eto platform Rhino supplies to plug-ins, headless: the objects that are not
// controls (application, timers, menus, dialogs, clipboard, bitmaps, fonts, screen, mouse).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;

namespace Eto.Headless
{
    /// <summary>Rhino runs the loop; here the host pumps posted calls with Headless.Pump.</summary>
    class ApplicationHandler : WidgetHandler<Application>, Application.IHandler
    {
        public void Attach(object context) { }
        /// <summary>
        /// Eto's Run starts the platform loop and returns when the application quits; here it
        /// throws, and RunIteration pumps the host's posted calls through Headless.Pump instead.
        /// </summary>
        public void Run() => throw new NotSupportedException("the host runs the loop: Headless.Pump");
        public void RunIteration() => Headless.Pump(0);
        /// <summary>
        /// Quit, Restart and Open do nothing, where Eto ends or restarts the application or opens
        /// the URL in a browser.
        /// </summary>
        public void Quit() { }
        public void Restart() { }
        public void Open(string url) { }
        public void OnMainFormChanged() { }
        public void Invoke(Action action) => Headless.Invoke(action);
        public void AsyncInvoke(Action action) => Headless.Post(action);
        public bool QuitIsSupported => false;
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        public bool IsActive => true;
        public Theme Theme { get; set; }
    }

    /// <summary>Falls due on the host's simulated clock, each Interval after it started.</summary>
    class UITimerHandler : WidgetHandler<UITimer>, UITimer.IHandler
    {
        internal long Due;

        public double Interval { get; set; } = 1;
        /// <summary>
        /// The clock is the host's simulated one, not wall time as in Eto; the interval in seconds
        /// becomes whole milliseconds, at least 1: 0.0004 s comes due after 1 ms, 0.25 s after 250.
        /// </summary>
        long Milliseconds => Math.Max(1, (long)Math.Round(Interval * 1000));
        public void Start()
        {
            Due = Headless.Clock + Milliseconds;
            if (!Headless.Timers.Contains(this)) Headless.Timers.Add(this);
        }
        public void Stop() => Headless.Timers.Remove(this);
        internal void Elapse()
        {
            Due = Headless.Clock + Milliseconds;
            ((UITimer.ICallback)Callback).OnElapsed(Widget, EventArgs.Empty);
        }
        protected override void Dispose(bool disposing) { Stop(); base.Dispose(disposing); }
    }

    /// <summary>Shown, it is the open menu the host's clicks look in first; one click closes it.</summary>
    class ContextMenuHandler : WidgetHandler<ContextMenu>, ContextMenu.IHandler
    {
        ContextMenu.ICallback Menu => (ContextMenu.ICallback)Callback;

        public ContextMenuSystemItems IncludeSystemItems { get; set; }
        public void AddMenu(int index, MenuItem item) { }
        public void RemoveMenu(MenuItem item) { }
        public void Clear() { }
        public void Show(Control relativeTo, PointF? location)
        {
            if (Headless.Menu != null) ((ContextMenuHandler)Headless.Menu.Handler).Close();
            Menu.OnOpening(Widget, EventArgs.Empty);
            Headless.Menu = Widget;
        }
        internal void Close()
        {
            if (Headless.Menu != Widget) return;
            Menu.OnClosing(Widget, EventArgs.Empty);
            Headless.Menu = null;
            Menu.OnClosed(Widget, EventArgs.Empty);
        }
    }

    class MenuItemHandler<TWidget> : WidgetHandler<TWidget>, MenuItem.IHandler where TWidget : MenuItem
    {
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public Keys Shortcut { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public void CreateFromCommand(Command command) { }
    }

    class SeparatorMenuItemHandler : MenuItemHandler<SeparatorMenuItem>, SeparatorMenuItem.IHandler { }

    class ButtonMenuItemHandler : MenuItemHandler<ButtonMenuItem>, ButtonMenuItem.IHandler
    {
        public Image Image { get; set; }
        public void AddMenu(int index, MenuItem item) { }
        public void RemoveMenu(MenuItem item) { }
        public void Clear() { }
    }

    /// <summary>Answers with the host's next file (Ok), or Cancel when it gave none.</summary>
    class OpenFileDialogHandler : WidgetHandler<OpenFileDialog>, OpenFileDialog.IHandler
    {
        public string FileName { get; set; }
        /// <summary>
        /// At most one name even with MultiSelect, where Eto's dialog can return several; filters
        /// are ignored.
        /// </summary>
        public IEnumerable<string> Filenames => FileName == null ? new string[0] : new[] { FileName };
        public bool MultiSelect { get; set; }
        public string Title { get; set; }
        public Uri Directory { get; set; }
        public int CurrentFilterIndex { get; set; }
        public bool CheckFileExists { get; set; } = true;
        public void InsertFilter(int index, FileFilter filter) { }
        public void RemoveFilter(int index) { }
        public void ClearFilters() { }
        public DialogResult ShowDialog(Window parent)
        {
            string file = Headless.NextFile;
            Headless.NextFile = null;
            if (file == null) return DialogResult.Cancel;
            FileName = file;
            return DialogResult.Ok;
        }
    }

    /// <summary>One clipboard for the process, keyed by type; a picture is kept as PNG, so each
    /// read gives a fresh image the reader may dispose.</summary>
    class ClipboardHandler : WidgetHandler<Clipboard>, Clipboard.IHandler
    {
        static readonly Dictionary<string, object> board = new Dictionary<string, object>();
        const string TextType = "text/plain", HtmlType = "text/html", ImageType = "image/png", UriType = "text/uri-list";

        void Put(string type, object value) { if (value == null) board.Remove(type); else board[type] = value; }
        public string Text { get => GetString(TextType); set => Put(TextType, value); }
        public string Html { get => GetString(HtmlType); set => Put(HtmlType, value); }
        public Uri[] Uris { get => GetObject(UriType) as Uri[]; set => Put(UriType, value); }
        public Image Image
        {
            get => GetData(ImageType) is byte[] png ? new Bitmap(png) : null;
            set => Put(ImageType, value == null ? null
                : new Bitmap(value, value.Width, value.Height, ImageInterpolation.None).ToByteArray(ImageFormat.Png));
        }
        public bool ContainsText => Contains(TextType);
        public bool ContainsHtml => Contains(HtmlType);
        public bool ContainsImage => Contains(ImageType);
        public bool ContainsUris => Contains(UriType);
        public string[] Types => board.Keys.ToArray();
        public bool Contains(string type) => board.ContainsKey(type);
        public void Clear() => board.Clear();
        public void SetString(string value, string type) => Put(type, value);
        public void SetData(byte[] value, string type) => Put(type, value);
        public void SetObject(object value, string type) => Put(type, value);
        public string GetString(string type) => GetObject(type) as string;
        public byte[] GetData(string type) => GetObject(type) as byte[];
        public object GetObject(string type) => board.TryGetValue(type, out object value) ? value : null;
        public object GetObject(string type, Type objectType) => objectType.IsInstanceOfType(GetObject(type)) ? GetObject(type) : null;
        public T GetObject<T>(string type) => GetObject(type) is T value ? value : default;
        public bool TrySetObject(object value, string type) { Put(type, value); return true; }
        public bool TryGetObject(string type, Type objectType, out object value) => (value = GetObject(type, objectType)) != null;
    }

    /// <summary>Pixels kept in a System.Drawing bitmap: read, scaled and written as PNG or JPEG.</summary>
    class BitmapHandler : WidgetHandler<Bitmap>, Bitmap.IHandler
    {
        internal SD.Bitmap Pixels;

        // Copied, so that neither the file nor the stream has to stay open.
        public void Create(string fileName) { using (var read = new SD.Bitmap(fileName)) Pixels = new SD.Bitmap(read); }
        public void Create(Stream stream) { using (var read = new SD.Bitmap(stream)) Pixels = new SD.Bitmap(read); }
        /// <summary>
        /// The pixel format is ignored: every bitmap made from a size alone has System.Drawing's
        /// default 32-bit ARGB format.
        /// </summary>
        public void Create(int width, int height, PixelFormat pixelFormat) => Pixels = new SD.Bitmap(width, height);
        public void Create(int width, int height, Graphics graphics) => Pixels = new SD.Bitmap(width, height);
        public void Create(Image image, int width, int height, ImageInterpolation interpolation)
        {
            Pixels = new SD.Bitmap(width, height);
            using (var draw = SD.Graphics.FromImage(Pixels))
            {
                draw.InterpolationMode = interpolation == ImageInterpolation.None
                    ? SD.Drawing2D.InterpolationMode.NearestNeighbor : SD.Drawing2D.InterpolationMode.HighQualityBicubic;
                draw.DrawImage(((BitmapHandler)image.Handler).Pixels, 0, 0, width, height);
            }
        }
        public void Save(Stream stream, ImageFormat format) => Pixels.Save(stream, Format(format));
        public void Save(string fileName, ImageFormat format) => Pixels.Save(fileName, Format(format));
        static SD.Imaging.ImageFormat Format(ImageFormat format) =>
            format == ImageFormat.Jpeg ? SD.Imaging.ImageFormat.Jpeg : format == ImageFormat.Bitmap ? SD.Imaging.ImageFormat.Bmp
            : format == ImageFormat.Gif ? SD.Imaging.ImageFormat.Gif : format == ImageFormat.Tiff ? SD.Imaging.ImageFormat.Tiff
            : SD.Imaging.ImageFormat.Png;
        public Bitmap Clone(Rectangle? rectangle)
        {
            Rectangle part = rectangle ?? new Rectangle(Size);
            return new Bitmap(new BitmapHandler { Pixels = Pixels.Clone(new SD.Rectangle(part.X, part.Y, part.Width, part.Height), Pixels.PixelFormat) });
        }
        public Color GetPixel(int x, int y) { SD.Color c = Pixels.GetPixel(x, y); return Color.FromArgb(c.R, c.G, c.B, c.A); }
        public Size Size => new Size(Pixels.Width, Pixels.Height);
        /// <summary>
        /// Eto's Lock gives direct access to the pixel memory; here it throws, so pixels can only
        /// be read one by one through GetPixel.
        /// </summary>
        public BitmapData Lock() => throw new NotSupportedException("bitmap data is not locked here");
        public void Unlock(BitmapData bitmapData) { }
        protected override void Dispose(bool disposing) { if (disposing) Pixels?.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>A font's description; with no font engine, its metrics are proportions of its size.</summary>
    class FontHandler : WidgetHandler<Font>, Font.IHandler
    {
        public FontFamily Family { get; private set; }
        public float Size { get; private set; }
        public FontStyle FontStyle { get; private set; }
        public FontDecoration FontDecoration { get; private set; }
        public FontTypeface Typeface => null;
        public string FamilyName => Family?.Name;

        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
        {
            Family = family; Size = size; FontStyle = style; FontDecoration = decoration;
        }
        /// <summary>
        /// Every system font becomes Segoe UI, 9 points unless a size is given, bold only for
        /// SystemFont.Bold, where Eto asks the platform for its own fonts.
        /// </summary>
        public void Create(SystemFont systemFont, float? size, FontDecoration decoration) =>
            Create(new FontFamily("Segoe UI"), size ?? 9, systemFont == SystemFont.Bold ? FontStyle.Bold : FontStyle.None, decoration);
        public void Create(FontTypeface typeface, float size, FontDecoration decoration) =>
            Create(typeface.Family, size, typeface.FontStyle, decoration);
        public float Ascent => Size * 0.9f;
        public float Descent => Size * 0.25f;
        public float Leading => 0;
        public float LineHeight => Ascent + Descent;
        public float Baseline => Ascent;
        public float XHeight => Size * 0.5f;
        public float UnderlinePosition => Size * 0.1f;
        public float UnderlineThickness => Size * 0.05f;
        /// <summary>
        /// Nothing is measured: each character is 0.55 of the size, so "AB" at size 10 is 11 wide
        /// and 11.5 high.
        /// </summary>
        public SizeF MeasureString(string text) => new SizeF((text ?? "").Length * Size * 0.55f, LineHeight);
    }

    class FontFamilyHandler : WidgetHandler<FontFamily>, FontFamily.IHandler
    {
        public string Name { get; private set; }
        public string LocalizedName => Name;
        public IEnumerable<FontTypeface> Typefaces => Enumerable.Empty<FontTypeface>();
        public void Create(string familyName) => Name = familyName;
        public void CreateFromFiles(IEnumerable<string> fileNames) => throw new NotSupportedException("no font files are read here");
        public void CreateFromStreams(IEnumerable<Stream> streams) => throw new NotSupportedException("no font files are read here");
    }

    /// <summary>One screen, at a scale of 1.</summary>
    class ScreensHandler : Screen.IScreensHandler
    {
        static readonly Screen primary = new Screen(new ScreenHandler());
        public IEnumerable<Screen> Screens => new[] { primary };
        public Screen PrimaryScreen => primary;
    }

    class ScreenHandler : WidgetHandler<Screen>, Screen.IHandler
    {
        public float Scale => 1;
        public float RealScale => 1;
        public int BitsPerPixel => 32;
        /// <summary>
        /// Fixed size, where Eto reports the real display.
        /// </summary>
        public RectangleF Bounds => new RectangleF(0, 0, 1920, 1080);
        public RectangleF WorkingArea => Bounds;
        public bool IsPrimary => true;
        public Image GetImage(RectangleF rect) => throw new NotSupportedException("nothing is drawn here");
    }

    /// <summary>The buttons the host holds down (Headless.Buttons).</summary>
    class MouseHandler : Mouse.IHandler
    {
        /// <summary>
        /// Position only keeps what was last set, and SetCursor shows nothing; Eto reads and moves
        /// the real pointer.
        /// </summary>
        public PointF Position { get; set; }
        public MouseButtons Buttons => Headless.Buttons;
        public void SetCursor(Cursor cursor) { }
    }
}
