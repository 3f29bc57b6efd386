// Stand-in for the Eto platform Rhino supplies to plug-ins, headless: controls keep their
// state, and the host's input (clicks, typing, keys, file answers, page actions) raises
// the events a real platform would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>The platform: one handler for each Eto control and object the plug-in creates.</summary>
    sealed class HeadlessPlatform : Platform
    {
        public override string ID => "headless";

        public HeadlessPlatform(bool webView)
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Panel.IHandler>(() => new PanelHandler<Panel>());
            Add<Form.IHandler>(() => new FormHandler());
            Add<Scrollable.IHandler>(() => new ScrollableHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<TextBox.IHandler>(() => new TextBoxHandler());
            Add<TextArea.IHandler>(() => new TextAreaHandler());
            Add<DropDown.IHandler>(() => new DropDownHandler());
            Add<SegmentedButton.IHandler>(() => new SegmentedButtonHandler());
            Add<ButtonSegmentedItem.IHandler>(() => new SegmentedItemHandler());
            // A machine without a web view: creating one fails, as it does without WebView2.
            Add<WebView.IHandler>(() => webView ? new WebViewHandler()
                : throw new NotSupportedException("there is no web view on this machine"));
            Add<ContextMenu.IHandler>(() => new ContextMenuHandler());
            Add<ButtonMenuItem.IHandler>(() => new ButtonMenuItemHandler());
            Add<SeparatorMenuItem.IHandler>(() => new SeparatorMenuItemHandler());
            Add<UITimer.IHandler>(() => new UITimerHandler());
            Add<OpenFileDialog.IHandler>(() => new OpenFileDialogHandler());
            Add<Clipboard.IHandler>(() => new ClipboardHandler());
            Add<Bitmap.IHandler>(() => new BitmapHandler());
            Add<Font.IHandler>(() => new FontHandler());
            Add<FontFamily.IHandler>(() => new FontFamilyHandler());
            Add<Screen.IScreensHandler>(() => new ScreensHandler());
            Add<Mouse.IHandler>(() => new MouseHandler());
        }
    }

    /// <summary>The host's side: starting the platform, the open windows and panels, and input.</summary>
    public static class Headless
    {
        /// <summary>Open panels and windows; shown forms add and remove themselves. What Rhino adds is
        /// loaded (and what it removes unloaded) at the next Pump, Click, Type, Key or Dump.</summary>
        public static readonly List<Control> Roots = new List<Control>();
        /// <summary>The file the next open-file dialog answers; null cancels it.</summary>
        public static string NextFile;
        /// <summary>The mouse buttons held down, as Eto's Mouse reports them.</summary>
        public static MouseButtons Buttons;

        internal static Control Focused;
        internal static ContextMenu Menu;
        internal static readonly List<UITimerHandler> Timers = new List<UITimerHandler>();
        /// <summary>Simulated time in milliseconds: timers fall due on it.</summary>
        internal static long Clock;
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly HashSet<Control> attached = new HashSet<Control>();
        static readonly Dictionary<string, List<string>> queued = new Dictionary<string, List<string>>();
        static readonly Dictionary<string, string> states = new Dictionary<string, string>();
        static Thread ui;

        /// <summary>Initialises the platform and Eto's application once, on this thread.</summary>
        public static void Start(bool webView)
        {
            if (Application.Instance != null) return;
            ui = Thread.CurrentThread;
            var platform = new HeadlessPlatform(webView);
            Platform.Initialize(platform);
            new Application(platform).Attach();
        }

        internal static void Post(Action action) => posted.Enqueue(action);

        /// <summary>Runs an action on the UI thread, waiting for a pump when called from another.</summary>
        internal static void Invoke(Action action)
        {
            if (Thread.CurrentThread == ui) { action(); return; }
            using var done = new ManualResetEventSlim();
            Post(() => { try { action(); } finally { done.Set(); } });
            done.Wait();
        }

        /// <summary>Runs posted calls and due timers for that long: the timers tick on simulated
        /// time that keeps pace with the real clock, so each fires a fixed number of times.</summary>
        public static void Pump(int milliseconds)
        {
            Settle();
            long start = Clock, end = Clock + milliseconds;
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                while (posted.TryDequeue(out Action action)) action();
                UITimerHandler next = Timers.Where(t => t.Due <= end).OrderBy(t => t.Due).FirstOrDefault();
                long due = next?.Due ?? end;
                long now = start + watch.ElapsedMilliseconds;
                if (now < due) { Thread.Sleep((int)Math.Min(due - now, 5)); continue; }
                Clock = Math.Max(Clock, due);
                if (next == null) break;
                next.Elapse();
            }
            while (posted.TryDequeue(out Action action)) action();
        }

        /// <summary>Roots Rhino added are loaded, as a docked panel is; removed ones unloaded.</summary>
        static void Settle()
        {
            foreach (Control root in Roots.ToList())
                if (!root.Loaded) { root.AttachNative(); attached.Add(root); }
            foreach (Control gone in attached.Where(c => !Roots.Contains(c)).ToList())
            {
                attached.Remove(gone);
                gone.DetachNative();
            }
        }

        /// <summary>Clicks the button, open menu's item, segment or drop-down item with that text.</summary>
        public static bool Click(string text)
        {
            Settle();
            if (Menu != null)
            {
                ContextMenu menu = Menu;
                MenuItem item = menu.Items.FirstOrDefault(i => i.Visible && i.Enabled && Same(i.Text, text));
                ((ContextMenuHandler)menu.Handler).Close();
                if (item != null) { item.PerformClick(); return true; }
            }
            foreach (Control control in Roots.ToList().SelectMany(Shown))
            {
                if (!control.Enabled) continue;
                if (control is Button button && Same(button.Text, text)) { button.PerformClick(); return true; }
                if (control is SegmentedButton segments)
                {
                    SegmentedItem item = segments.Items.FirstOrDefault(i => i.Visible && i.Enabled && Same(i.Text, text));
                    if (item != null) { ((SegmentedButtonHandler)segments.Handler).Press(item); return true; }
                }
                if (control is DropDown list)
                {
                    int index = Items(list).IndexOf(text);
                    if (index >= 0) { list.SelectedIndex = index; return true; }
                }
            }
            return false;
        }

        /// <summary>Types into the focused text field, or the first one shown, focusing it.</summary>
        public static bool Type(string text)
        {
            Settle();
            if (!(Target() is TextControl field)) return false;
            field.Text += text;
            if (field is TextBox box) box.CaretIndex = box.Text.Length;
            if (field is TextArea area) area.CaretIndex = area.Text.Length;
            return true;
        }

        /// <summary>Presses a key (Return, Escape, or any Keys name) on the focused control.</summary>
        public static bool Key(string name)
        {
            Settle();
            if (!Enum.TryParse(name == "Return" ? "Enter" : name, true, out Keys key)) return false;
            if (key == Keys.Escape && Menu != null) { ((ContextMenuHandler)Menu.Handler).Close(); return true; }
            Control target = Target();
            if (target == null) return false;
            var e = new KeyEventArgs(key, KeyEventType.KeyDown, null);
            Events(target).OnKeyDown(target, e);
            // What no handler took, a multi-line field does itself.
            if (!e.Handled && key == Keys.Enter && target is TextArea area && area.AcceptsReturn) area.Text += "\n";
            return true;
        }

        static Control Target()
        {
            if (Focused != null && Focused.Loaded && Focused.Visible) return Focused;
            Control first = Roots.ToList().SelectMany(Shown).FirstOrDefault(c => c.Enabled && (c is TextBox || c is TextArea));
            first?.Focus();
            return first;
        }

        /// <summary>Moves the focus, raising LostFocus and GotFocus as a platform does.</summary>
        internal static void Focus(Control control)
        {
            if (Focused == control) return;
            Control old = Focused;
            Focused = control;
            if (old != null) Events(old).OnLostFocus(old, EventArgs.Empty);
            if (control != null) Events(control).OnGotFocus(control, EventArgs.Empty);
        }

        /// <summary>Queues an action for a page's take(): "header", "body" or "agent".</summary>
        public static void Queue(string page, string actionJson)
        {
            if (!queued.TryGetValue(page, out List<string> list)) queued[page] = list = new List<string>();
            list.Add(actionJson);
        }

        /// <summary>The last state JSON sent to a page, or null.</summary>
        public static string State(string page) => states.TryGetValue(page, out string json) ? json : null;

        /// <summary>Runs a page's script as the page would: take() hands back the queued actions
        /// as encodeURIComponent(JSON.stringify(list)), quoted as a script's string result is.</summary>
        internal static string Run(string page, string script)
        {
            if (page == null) return "null";
            string call = script.Trim();
            if (call.StartsWith("return ")) call = call.Substring(7);
            int open = call.IndexOf('(');
            string name = open < 0 ? call : call.Substring(call.IndexOf('.') + 1, open - call.IndexOf('.') - 1);
            if (name == "take")
            {
                List<string> list = queued.TryGetValue(page, out List<string> waiting) ? waiting : new List<string>();
                queued.Remove(page);
                return "\"" + Encode("[" + string.Join(",", list) + "]") + "\"";
            }
            if (name == "state") states[page] = call.Substring(open + 1, call.LastIndexOf(')') - open - 1);
            return "null";
        }

        static string Encode(string text)
        {
            var encoded = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                char c = (char)b;
                if (char.IsLetterOrDigit(c) && c < 128 || "-_.!~*'()".IndexOf(c) >= 0) encoded.Append(c);
                else encoded.Append('%').Append(b.ToString("X2"));
            }
            return encoded.ToString();
        }

        /// <summary>An outline of the open roots: type, text, state, selection.</summary>
        public static string Dump()
        {
            Settle();
            var text = new StringBuilder();
            foreach (Control root in Roots.ToList()) Outline(root, 0, text);
            if (Menu != null)
            {
                text.AppendLine("ContextMenu");
                foreach (MenuItem item in Menu.Items)
                    text.AppendLine("  " + item.GetType().Name + Quote(item.Text) + (item.Enabled ? "" : " (disabled)"));
            }
            return text.ToString();
        }

        static void Outline(Control control, int depth, StringBuilder text)
        {
            text.Append(' ', depth * 2).Append(control.GetType().Name);
            if (control is TextControl field) text.Append(Quote(field.Text));
            if (control is DropDown list)
                text.Append(Quote(list.SelectedIndex >= 0 ? Items(list)[list.SelectedIndex] : ""))
                    .Append(" of [").Append(string.Join(" | ", Items(list))).Append(']');
            if (control is SegmentedButton segments)
                foreach (SegmentedItem item in segments.Items) text.Append(item.Selected ? " [*" : " [").Append(item.Text).Append(']');
            if (control is WebView web) text.Append(" page=").Append(((WebViewHandler)web.Handler).Page ?? "none").Append(" height=").Append(web.Height);
            if (!control.Enabled) text.Append(" (disabled)");
            if (control == Focused) text.Append(" (focused)");
            if (!control.Visible) { text.AppendLine(" (hidden)"); return; }
            text.AppendLine();
            if (control is Container container)
                foreach (Control child in container.Controls) Outline(child, depth + 1, text);
        }

        static string Quote(string text) => text == null ? "" : " \"" + text.Replace("\n", "\\n") + "\"";

        static bool Same(string shown, string text) => shown != null && shown.Trim(' ', '✓') == text.Trim(' ', '✓');

        static List<string> Items(DropDown list) =>
            list.DataStore?.Select(item => list.ItemTextBinding?.GetValue(item) ?? item?.ToString()).ToList() ?? new List<string>();

        static IEnumerable<Control> Shown(Control control)
        {
            if (!control.Visible) return Enumerable.Empty<Control>();
            IEnumerable<Control> children = (control as Container)?.Controls ?? Enumerable.Empty<Control>();
            return new[] { control }.Concat(children.ToList().SelectMany(Shown));
        }

        internal static Control.ICallback Events(Control control) => (Control.ICallback)((ICallbackSource)control).Callback;
    }
}
