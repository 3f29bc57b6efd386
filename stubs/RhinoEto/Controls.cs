// Stand-in for the Eto platform Rhino supplies to plug-ins, headless: the controls' handlers.
// Each keeps what it is given and raises the events a change causes; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>What every control keeps: size, visibility, enabled state, focus.</summary>
    class ControlHandler<TWidget> : WidgetHandler<TWidget>, Control.IHandler where TWidget : Control
    {
        /// <summary>A control with no size of its own fills its parent; a root gets a sidebar's.</summary>
        static readonly Size RootSize = new Size(320, 720);
        Size size = new Size(-1, -1);
        bool enabled = true;

        protected Control.ICallback Events => (Control.ICallback)Callback;

        public Size Size
        {
            get => new Size(Width, Height);
            set { if (size == value) return; size = value; Events.OnSizeChanged(Widget, EventArgs.Empty); }
        }
        public int Width
        {
            get => size.Width >= 0 ? size.Width : Widget.VisualParent?.Width ?? RootSize.Width;
            set => Size = new Size(value, size.Height);
        }
        public int Height
        {
            get => size.Height >= 0 ? size.Height : Widget.VisualParent?.Height ?? RootSize.Height;
            set => Size = new Size(size.Width, value);
        }
        public bool Enabled
        {
            get => enabled;
            set { if (enabled == value) return; enabled = value; Events.OnEnabledChanged(Widget, EventArgs.Empty); }
        }
        public bool Visible { get; set; } = true;
        public bool HasFocus => Headless.Focused == Widget;
        public void Focus() => Headless.Focus(Widget);
        public Point Location { get; set; }
        public Color BackgroundColor { get; set; }
        public string ToolTip { get; set; }
        public Cursor Cursor { get; set; }
        public ContextMenu ContextMenu { get; set; }
        public int TabIndex { get; set; }
        public bool TabStop { get; set; } = true;
        public bool AllowDrop { get; set; }
        public bool IsMouseCaptured => false;
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        /// <summary>The children Eto loads and unloads with this control.</summary>
        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
        /// <summary>
        /// Gives back the control's own Size whatever space is offered, whereas Eto on a real
        /// platform measures the content, so layouts here never size to fit their children.
        /// </summary>
        public SizeF GetPreferredSize(SizeF availableSize) => Size;
        public PointF PointFromScreen(PointF point) => point - Location;
        public PointF PointToScreen(PointF point) => point + Location;
        public Window GetNativeParentWindow() => null;
        /// <summary>
        /// Mouse capture never succeeds in this stub: CaptureMouse returns false and
        /// IsMouseCaptured stays false, unlike a real Eto platform, where capture can succeed.
        /// </summary>
        public bool CaptureMouse() => false;
        public void ReleaseMouseCapture() { }
        public void Invalidate(bool invalidateChildren) { }
        public void Invalidate(Rectangle rect, bool invalidateChildren) { }
        public void SuspendLayout() { }
        public void ResumeLayout() { }
        public void UpdateLayout() { }
        public void SetParent(Container oldParent, Container newParent) { }
        public void OnPreLoad(EventArgs e) { }
        public void OnLoad(EventArgs e) { }
        public void OnLoadComplete(EventArgs e) { }
        public void OnUnLoad(EventArgs e) { if (HasFocus) Headless.Focus(null); }
        public void MapPlatformCommand(string systemCommand, Command command) { }
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public void AddGesture(Gesture item) { }
        public void RemoveGesture(Gesture item) { }
        public void ClearGestures() { }
    }

    class PanelHandler<TWidget> : ControlHandler<TWidget>, Panel.IHandler where TWidget : Panel
    {
        public Control Content { get; set; }
        public override IEnumerable<Control> VisualControls => Content == null ? base.VisualControls : new[] { Content };
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public Size ClientSize { get => Size; set => Size = value; }
        public bool RecurseToChildren => true;
    }

    class ScrollableHandler : PanelHandler<Scrollable>, Scrollable.IHandler
    {
        public Point ScrollPosition { get; set; }
        public Size ScrollSize { get; set; }
        public BorderType Border { get; set; }
        public Rectangle VisibleRect => new Rectangle(ScrollPosition, Size);
        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;
        public float MinimumZoom { get; set; } = 1;
        public float MaximumZoom { get; set; } = 1;
        public float Zoom { get; set; } = 1;
        public void UpdateScrollSizes() { }
    }

    /// <summary>A window: shown, it joins the open roots; closed, it leaves them.</summary>
    class FormHandler : PanelHandler<Form>, Form.IHandler
    {
        Window.ICallback Window => (Window.ICallback)Callback;

        public void Show()
        {
            if (!Headless.Roots.Contains(Widget)) Headless.Roots.Add(Widget);
            Events.OnShown(Widget, EventArgs.Empty);
        }
        public void Close()
        {
            var closing = new System.ComponentModel.CancelEventArgs();
            Window.OnClosing(Widget, closing);
            if (closing.Cancel) return;
            if (Headless.Focused != null && Headless.Focused.ParentWindow == Widget) Headless.Focus(null);
            Headless.Roots.Remove(Widget);
            Window.OnClosed(Widget, EventArgs.Empty);
        }
        public string Title { get; set; }
        public void SetOwner(Window owner) { }
        /// <summary>
        /// Bounds just pairs the stored Location with Size; no real screen position is kept or
        /// reported.
        /// </summary>
        public Rectangle Bounds { get => new Rectangle(Location, Size); set { Location = value.Location; Size = value.Size; } }
        public Rectangle RestoreBounds => Bounds;
        public Screen Screen => Screen.PrimaryScreen;
        /// <summary>
        /// Fixed at 1 here, whereas on a real platform it follows the screen's scaling.
        /// </summary>
        public float LogicalPixelSize => 1;
        public ToolBar ToolBar { get; set; }
        public MenuBar Menu { get; set; }
        public Icon Icon { get; set; }
        public double Opacity { get; set; } = 1;
        public bool Resizable { get; set; } = true;
        public bool Maximizable { get; set; } = true;
        public bool Minimizable { get; set; } = true;
        public bool Closeable { get; set; } = true;
        public bool ShowInTaskbar { get; set; } = true;
        public bool Topmost { get; set; }
        public WindowState WindowState { get; set; }
        public WindowStyle WindowStyle { get; set; }
        public bool MovableByWindowBackground { get; set; }
        public bool AutoSize { get; set; }
        public bool ShowActivated { get; set; } = true;
        public bool CanFocus { get; set; } = true;
        public void BringToFront() { }
        public void SendToBack() { }
    }

    /// <summary>The cells live on the widget's rows; the handler keeps which rows and columns scale.</summary>
    class TableLayoutHandler : ControlHandler<TableLayout>, TableLayout.IHandler
    {
        readonly HashSet<int> columns = new HashSet<int>(), rows = new HashSet<int>();

        public Size Spacing { get; set; }
        public Padding Padding { get; set; }
        public override IEnumerable<Control> VisualControls => Widget.Controls;
        public Size ClientSize { get => Size; set => Size = value; }
        public bool RecurseToChildren => true;
        public bool GetColumnScale(int column) => columns.Contains(column);
        public void SetColumnScale(int column, bool scale) { if (scale) columns.Add(column); else columns.Remove(column); }
        public bool GetRowScale(int row) => rows.Contains(row);
        public void SetRowScale(int row, bool scale) { if (scale) rows.Add(row); else rows.Remove(row); }
        public void CreateControl(int cols, int rows) { columns.Clear(); this.rows.Clear(); }
        public void Add(Control child, int x, int y) { }
        public void Move(Control child, int x, int y) { }
        public void Remove(Control child) { }
        public void Update() { }
    }

    /// <summary>Text that raises TextChanged whenever it changes, by code or by typing.</summary>
    class TextHandler<TWidget> : ControlHandler<TWidget>, TextControl.IHandler where TWidget : TextControl
    {
        string text = "";

        public string Text
        {
            get => text;
            set
            {
                if (text == (value ?? "")) return;
                text = value ?? "";
                ((TextControl.ICallback)Callback).OnTextChanged(Widget, EventArgs.Empty);
            }
        }
        public Color TextColor { get; set; }
        public Font Font { get; set; }
        public TextAlignment TextAlignment { get; set; }
    }

    class LabelHandler : TextHandler<Label>, Label.IHandler
    {
        public bool UseMnemonic { get; set; } = true;
        public bool AlwaysShowMnemonic { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public WrapMode Wrap { get; set; }
        public TextTrimming Trimming { get; set; }
    }

    class ButtonHandler : TextHandler<Button>, Button.IHandler
    {
        public bool UseMnemonic { get; set; } = true;
        public bool AlwaysShowMnemonic { get; set; }
        public Image Image { get; set; }
        public ButtonImagePosition ImagePosition { get; set; }
        public bool ImageNextToText { get; set; }
        public Size MinimumSize { get; set; }
    }

    class TextBoxHandler : TextHandler<TextBox>, TextBox.IHandler
    {
        public bool ReadOnly { get; set; }
        public int MaxLength { get; set; }
        public string PlaceholderText { get; set; }
        public int CaretIndex { get; set; }
        public Range<int> Selection { get; set; }
        public bool ShowBorder { get; set; } = true;
        public AutoSelectMode AutoSelectMode { get; set; }
        public bool AlwaysShowSelection { get; set; }
        public void SelectAll() => Selection = new Range<int>(0, Text.Length - 1);
        /// <summary>
        /// Ignores the location and always answers the end of the text, unlike Eto, which finds the
        /// character under the point.
        /// </summary>
        public int GetCharacterIndex(PointF location) => Text.Length;
    }

    class TextAreaHandler : TextHandler<TextArea>, TextArea.IHandler
    {
        public bool ReadOnly { get; set; }
        public bool Wrap { get; set; } = true;
        public int CaretIndex { get; set; }
        public Range<int> Selection { get; set; }
        public string SelectedText { get; set; }
        public bool AcceptsTab { get; set; } = true;
        public bool AcceptsReturn { get; set; } = true;
        public TextReplacements TextReplacements { get; set; }
        /// <summary>
        /// Text replacements and spell checking are reported unsupported here; setting them is kept
        /// but changes nothing in the text.
        /// </summary>
        public TextReplacements SupportedTextReplacements => TextReplacements.None;
        public bool SpellCheck { get; set; }
        public bool SpellCheckIsSupported => false;
        public BorderType Border { get; set; }
        public int TextLength => Text.Length;
        public void Append(string text, bool scrollToCursor) => Text += text;
        public void SelectAll() => Selection = new Range<int>(0, Text.Length - 1);
        public void ScrollTo(Range<int> range) { }
        public void ScrollToStart() { }
        public void ScrollToEnd() { }
    }

    /// <summary>Reads its items live from the widget's data store; a change of selection raises
    /// SelectedIndexChanged, and clearing the items clears the selection.</summary>
    class DropDownHandler : ControlHandler<DropDown>, DropDown.IHandler
    {
        IEnumerable<object> store;
        int selected = -1;

        public IEnumerable<object> DataStore
        {
            get => store;
            set
            {
                if (store is INotifyCollectionChanged old) old.CollectionChanged -= Changed;
                store = value;
                if (store is INotifyCollectionChanged now) now.CollectionChanged += Changed;
                Changed(null, null);
            }
        }
        void Changed(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (selected >= (store?.Count() ?? 0)) SelectedIndex = -1;
        }
        public int SelectedIndex
        {
            get => selected;
            set
            {
                if (selected == value) return;
                selected = value;
                ((ListControl.ICallback)Callback).OnSelectedIndexChanged(Widget, EventArgs.Empty);
            }
        }
        public Color TextColor { get; set; }
        public Font Font { get; set; }
        public IIndirectBinding<string> ItemTextBinding { get; set; }
        public IIndirectBinding<string> ItemKeyBinding { get; set; }
        public bool ShowBorder { get; set; } = true;
    }

    /// <summary>The items live on the widget; each item's handler keeps whether it is selected.</summary>
    class SegmentedButtonHandler : ControlHandler<SegmentedButton>, SegmentedButton.IHandler
    {
        public SegmentedSelectionMode SelectionMode { get; set; }
        public int SelectedIndex
        {
            get => Widget.Items.ToList().FindIndex(item => item.Selected);
            set => Select(i => i == value);
        }
        public IEnumerable<int> SelectedIndexes
        {
            get => Enumerable.Range(0, Widget.Items.Count).Where(i => Widget.Items[i].Selected).ToList();
            set => Select(value.Contains);
        }
        public void SelectAll() => Select(i => true);
        public void ClearSelection() => Select(i => false);
        public void ClearItems() { }
        public void InsertItem(int index, SegmentedItem item) { }
        public void RemoveItem(int index, SegmentedItem item) { }
        public void SetItem(int index, SegmentedItem item) { }

        void Select(Func<int, bool> selected)
        {
            bool changed = false;
            for (int i = 0; i < Widget.Items.Count; i++)
            {
                if (Widget.Items[i].Selected == selected(i)) continue;
                ((SegmentedItemHandler)Widget.Items[i].Handler).Selected = selected(i);
                changed = true;
            }
            if (changed) ((SegmentedButton.ICallback)Callback).OnSelectedIndexesChanged(Widget, EventArgs.Empty);
        }

        /// <summary>A click on a segment: selects it as the mode says, then raises the clicks.</summary>
        internal void Press(SegmentedItem item)
        {
            int index = Widget.Items.IndexOf(item);
            if (SelectionMode == SegmentedSelectionMode.Single) Select(i => i == index);
            else if (SelectionMode == SegmentedSelectionMode.Multiple) Select(i => i == index ? !Widget.Items[i].Selected : Widget.Items[i].Selected);
            ((SegmentedItem.ICallback)((ICallbackSource)item).Callback).OnClick(item, EventArgs.Empty);
            ((SegmentedButton.ICallback)Callback).OnItemClicked(Widget, new SegmentedItemClickEventArgs(item, index));
        }
    }

    class SegmentedItemHandler : WidgetHandler<SegmentedItem>, ButtonSegmentedItem.IHandler
    {
        bool selected;

        public string Text { get; set; }
        public string ToolTip { get; set; }
        public Image Image { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public int Width { get; set; } = -1;
        public bool Selected
        {
            get => selected;
            set
            {
                if (selected == value) return;
                selected = value;
                ((SegmentedItem.ICallback)Callback).OnSelectedChanged(Widget, EventArgs.Empty);
            }
        }
    }

    /// <summary>No page engine runs: the view keeps the HTML it was given, reports it loaded, and
    /// answers the page's scripts through the host (its take() and state()).</summary>
    class WebViewHandler : ControlHandler<WebView>, WebView.IHandler
    {
        WebView.ICallback Web => (WebView.ICallback)Callback;

        public string Html { get; private set; }
        /// <summary>"header" or "body" by the sidebar page's data-mode, "agent" for the page
        /// whose scripts use crayon.</summary>
        public string Page { get; private set; }
        public Uri Url { get; set; }
        /// <summary>
        /// Always empty, unlike Eto, which gives the loaded page's title; navigation history never
        /// exists, so CanGoBack and CanGoForward stay false and GoBack and GoForward do nothing.
        /// </summary>
        public string DocumentTitle => "";
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        public bool BrowserContextMenuEnabled { get; set; } = true;

        public void LoadHtml(string html, Uri baseUri)
        {
            Uri uri = baseUri ?? new Uri("about:blank");
            // The loading and loaded events wait until Headless next runs posted calls, so a test
            // must pump before Html, Url or Page show the new document.
            Headless.Post(() =>
            {
                var loading = new WebViewLoadingEventArgs(uri, true);
                Web.OnDocumentLoading(Widget, loading);
                if (loading.Cancel) return;
                Html = html;
                Url = uri;
                Match mode = Regex.Match(html, "data-mode=[\"']?(header|body)\\b");
                Page = mode.Success ? mode.Groups[1].Value : html.Contains("crayon.") ? "agent" : null;
                Web.OnNavigated(Widget, new WebViewLoadedEventArgs(uri));
                Web.OnDocumentLoaded(Widget, new WebViewLoadedEventArgs(uri));
            });
        }
        /// <summary>
        /// No JavaScript is run, unlike a real WebView; only the page's take() and state() calls
        /// are answered, through the host, and any other script returns "null".
        /// </summary>
        public string ExecuteScript(string script) => Headless.Run(Page, script);
        /// <summary>
        /// Completes at once on the calling thread, unlike Eto, which returns the result when the
        /// page finishes running the script.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult(ExecuteScript(script));
        public void GoBack() { }
        public void GoForward() { }
        public void Stop() { }
        public void Reload() { if (Html != null) LoadHtml(Html, Url); }
        public void ShowPrintDialog() { }
    }
}
