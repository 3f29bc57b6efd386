/*
 * Holds the Crayon sidebar panel, a persisted dark-theme flag and static logic for placing that
 * panel among docked Rhino panels. SketchPanel builds a header and a settings SidebarView over the
 * shared SketchController, switches its content between the agent view and the sketch or layers
 * settings, and falls back to plain Eto controls if the sidebar views fail to build. Sidebar notes
 * which other panel was hidden just before the sketch panel appeared, so Leave can return to it.
 * On first use, Sidebar docks the sketch panel beside Layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace RhinoSketchingTool;

public enum SketchTool { Draw, Erase, Select, Comment, Views }
public enum DrawMethod { Surface, Plane, Cursor, View }
public enum EraseMode { Stroke, Part }
public enum PickMode { None, Face, Cursor }

internal static class Theme
{
    /// <summary>
    /// Null means the setting has not been read yet.
    /// </summary>
    static bool? dark;
    public static event EventHandler Changed;
    public static bool Dark
    {
        get
        {
            if (dark == null)
            {
                var settings = SketchPlugin.Instance?.Settings;
                // Returns false without caching, so a later read can still load the stored value
                // once the plugin and its settings exist.
                if (settings == null) return false;
                dark = settings.GetBool("ThemeDark", false);
            }
            return dark.Value;
        }
        set
        {
            // Compares through the getter, so the stored value is loaded first; setting an equal
            // value skips persisting, notifying and redrawing.
            if (Dark == value) return;
            dark = value;
            SketchPlugin.Instance?.Settings?.SetBool("ThemeDark", value);
            Changed?.Invoke(null, EventArgs.Empty);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }
}

/// <summary>
/// Sidebar reads this GUID as the panel id, so changing it gives Rhino a different panel.
/// </summary>
[System.Runtime.InteropServices.Guid("b7c1f3a2-58d4-4e0b-9c36-7a1e2f4d8b90")]
public sealed class SketchPanel : Panel, IPanel
{
    readonly SketchController controller;
    readonly Panel content = new Panel();
    readonly AgentView agentView = new();
    readonly SidebarView header;
    readonly SidebarView settings;
    string tab = "agent";

    /// <summary>
    /// Passed to both sidebar views as a callback; it updates the background only when the color
    /// differs and reports the current theme.
    /// </summary>
    bool DarkAppearance()
    {
        var dark = Theme.Dark;
        var color = dark ? Color.FromArgb(35, 36, 40) : Color.FromArgb(246, 247, 249);
        if (BackgroundColor != color) BackgroundColor = color;
        return dark;
    }

    public SketchPanel()
    {
        controller = SketchPlugin.Instance.Controller;
        BackgroundColor = Color.FromArgb(246, 247, 249);
        // If either SidebarView throws, header and settings stay null. A segmented tab strip takes
        // the header's place, and ShowTab uses Fallback for non-agent tabs.
        try
        {
            header = new SidebarView(controller, true, () => tab, DarkAppearance, (kind, value) => OnAction(kind, value)) { Height = 92 };
            settings = new SidebarView(controller, false, () => tab, DarkAppearance, (kind, value) => OnAction(kind, value));
            Content = new TableLayout
            {
                Padding = 0,
                Spacing = Size.Empty,
                Rows =
                {
                    new TableRow(header),
                    new TableRow(content) { ScaleHeight = true }
                }
            };
        }
        catch (Exception error)
        {
            RhinoApp.WriteLine("Crayon sidebar: " + error.Message);
            var tabs = new SegmentedButton { SelectionMode = SegmentedSelectionMode.Single };
            foreach (var text in new[] { "Agent", "Sketch", "Layers" }) tabs.Items.Add(new ButtonSegmentedItem { Text = text });
            tabs.SelectedIndex = 0;
            tabs.SelectedIndexChanged += (_, _) =>
            {
                // Index 0 maps to agent, 1 to sketch and any other index to layers.
                tab = tabs.SelectedIndex == 0 ? "agent" : tabs.SelectedIndex == 1 ? "sketch" : "layers";
                ShowTab();
            };
            Content = new TableLayout { Rows = { new TableRow(tabs), new TableRow(content) { ScaleHeight = true } } };
        }
        controller.Changed += (_, _) => { header?.RefreshState(); settings?.RefreshState(); };
        controller.SceneChanged += (_, _) => { settings?.RefreshState(); };
        // Yields a native handle only after the panel is loaded, and IntPtr.Zero before.
        PenHook.PanelWindow = () => Loaded ? NativeHandle : IntPtr.Zero;
        Application.Instance.AsyncInvoke(SketchPlugin.ShowTabIcon);
        ShowTab();
    }

    void OnAction(string type, string value)
    {
        // Only the three known tab names are accepted; other tab values are ignored.
        if (type == "tab" && (value == "sketch" || value == "layers" || value == "agent"))
        {
            tab = value;
            ShowTab();
        }
        else if (type == "chatHistory") agentView.SetHistory("toggle");
        else if (type == "chatNew") agentView.NewChat();
    }

    void ShowTab()
    {
        // When settings is null, Fallback builds a new control on every tab switch.
        content.Content = tab == "agent" ? agentView : settings ?? Fallback();
        if (tab == "agent") Agent.Open();
        header?.RefreshState();
        settings?.RefreshState();
    }

    /// <summary>
    /// Builds a minimal UI: an on/off toggle, then sketch and comment counts on the layers tab, or
    /// one button per DrawMethod that sets the method and switches to the Draw tool.
    /// </summary>
    Control Fallback()
    {
        var toggle = new Button { Text = controller.Active ? "Turn Crayon off" : "Turn Crayon on" };
        toggle.Click += (_, _) =>
        {
            controller.Active = !controller.Active;
            toggle.Text = controller.Active ? "Turn Crayon off" : "Turn Crayon on";
        };
        var layout = new StackLayout { Padding = 12, Spacing = 8, HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch };
        layout.Items.Add(toggle);
        if (tab == "layers")
        {
            var doc = RhinoDoc.ActiveDoc;
            layout.Items.Add(new Label { Text = doc == null ? "Open a model to see sketches and comments." : SketchController.StrokeObjects(doc).Length + " sketches · " + controller.Comments(doc).Count + " comments", Wrap = WrapMode.Word });
        }
        else
        {
            foreach (var method in Enum.GetValues(typeof(DrawMethod)).Cast<DrawMethod>())
            {
                var button = new Button { Text = method == DrawMethod.Surface ? "Object" : method == DrawMethod.View ? "Over view" : method.ToString() };
                button.Click += (_, _) => { controller.Method = method; controller.Tool = SketchTool.Draw; };
                layout.Items.Add(button);
            }
            layout.Items.Add(new Label { Text = "The detailed sidebar needs Microsoft Edge WebView2. Drawing controls remain available in the viewport.", Wrap = WrapMode.Word });
        }
        return layout;
    }

    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        Sidebar.Shown(reason);
        if (tab == "agent") Agent.Open();
    }
    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }
    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
        // Closing because the document closes leaves Crayon and the agent session running; only a
        // user close turns both off.
        if (onCloseDocument) return;
        controller.Active = false;
        Agent.Session.Close();
    }
}

internal static class Sidebar
{
    static readonly Guid Sketch = typeof(SketchPanel).GUID;
    /// <summary>
    /// hidden and hiddenAt record the last other panel hidden; before is the panel Leave returns
    /// to. settled becomes true after the first idle, and arranging is true while Place reorders
    /// panels.
    /// </summary>
    static Guid before, hidden;
    static int hiddenAt;
    static bool settled, arranging;

    public static void Watch()
    {
        Panels.Show += OnShow;
        RhinoApp.Idle += OnFirstIdle;
    }

    static void OnFirstIdle(object sender, EventArgs e)
    {
        // Unsubscribes itself, so this runs once per session.
        RhinoApp.Idle -= OnFirstIdle;
        SketchPlugin.ShowTabIcon();
        settled = true;
        // The sidebar opens automatically only the first time, tracked by a saved setting.
        if (SketchPlugin.Instance.Settings.GetBool("SidebarIntroduced", false)) return;
        Open();
        SketchPlugin.Instance.Settings.SetBool("SidebarIntroduced", true);
    }

    static void OnShow(object sender, ShowPanelEventArgs e)
    {
        if (e.Show || e.PanelId == Sketch) return;
        hidden = e.PanelId;
        hiddenAt = Environment.TickCount;
    }

    public static void Shown(ShowPanelReason reason)
    {
        if (reason != ShowPanelReason.Show) return;
        Application.Instance.AsyncInvoke(SketchPlugin.ShowTabIcon);
        if (arranging) return;
        // A hide counts only if it came within 1000 ms of this show and from the same dock bar.
        // For example, a panel hidden at tick 5000 and this show at 5600 gives 600 < 1000, so
        // before is set.
        if (hidden != Guid.Empty && Environment.TickCount - hiddenAt < 1000 && InSameContainer(hidden)) before = hidden;
        // Panels shown before the first idle, such as during startup restore, do not turn Crayon
        // on.
        if (settled) SketchPlugin.Instance.Controller.Active = true;
    }

    public static void Open()
    {
        // A panel that already has a dock bar reopens there; otherwise Place chooses one.
        if (Panels.PanelDockBar(Sketch) != Guid.Empty) Panels.OpenPanel(Sketch, true);
        else Place();
    }

    public static void Leave()
    {
        // Does nothing unless the sketch panel is visible and the remembered panel still shares
        // its dock bar.
        if (!Panels.IsPanelVisible(Sketch, true)) return;
        if (before == Guid.Empty || !InSameContainer(before)) return;
        Panels.OpenPanel(before, true);
    }

    /// <summary>
    /// Docks the sketch panel in the Layers container, or opens it by default if Layers is not
    /// docked.
    /// </summary>
    static void Place()
    {
        var container = Panels.PanelDockBar(PanelIds.Layers);
        if (container == Guid.Empty)
        {
            Panels.OpenPanel(Sketch, true);
            return;
        }
        var others = new List<Guid>();
        foreach (var id in Panels.GetOpenPanelIds())
            if (id != Sketch && Panels.PanelDockBar(id) == container) others.Add(id);
        Panels.OpenPanel(container, Sketch, true);
        if (others.Count == 0) return;
        // While arranging is set, Shown skips recording before and turning Crayon on for these
        // reopen events.
        arranging = true;
        try
        {
            // Closes every other panel in the container and reopens each one after Sketch. If
            // reopening inside the container fails, it opens the panel anywhere. Finally it
            // selects the first of them, then Sketch, so Sketch ends up active.
            foreach (var id in others) Panels.ClosePanel(id);
            foreach (var id in others)
                if (Panels.OpenPanel(container, id, false) == Guid.Empty) Panels.OpenPanel(id, false);
            Panels.OpenPanel(others[0], true);
            Panels.OpenPanel(Sketch, true);
        }
        finally
        {
            arranging = false;
        }
    }

    static bool InSameContainer(Guid panel)
    {
        var sketchBar = Panels.PanelDockBar(Sketch);
        // Returns false whenever the sketch panel is not docked.
        return sketchBar != Guid.Empty && Panels.PanelDockBar(panel) == sketchBar;
    }
}
