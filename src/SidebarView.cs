/*
 * Hosts an embedded HTML page in an Eto panel and keeps it in step with the sketch controller and
 * the active Rhino document. A 0.2 s UI timer drives everything: each tick drains the page's
 * queued actions through Take, which dispatches them via Act to the controller, annotation groups,
 * the document or the hosting shell. It then rebuilds a state dictionary in Tell and pushes it as
 * JSON only when the text differs from the last send. The header flag, fixed at construction,
 * picks header fields and self-resizing versus tool, brush, view and layer lists.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoSketchingTool
{
    /// <summary>
    /// One HTML/CSS web view host (the header, or the sketch sidebar body).
    /// The mockup's own CSS is the UI: state is pushed in as JSON at ~5 Hz
    /// while visible, and user actions are polled back through the page's
    /// take() queue.
    /// </summary>
    internal sealed class SidebarView : Panel
    {
        private readonly SketchController controller;
        private readonly bool header;
        private readonly Func<string> tab;
        private readonly Func<bool> dark;
        private readonly Action<string, string> shellAction;
        private readonly WebView web = new WebView { BrowserContextMenuEnabled = false };
        /// <summary>
        /// 0.2 s gives five ticks per second; sinceLayers counts these ticks to pace the layers
        /// refresh.
        /// </summary>
        private readonly UITimer timer = new UITimer { Interval = 0.2 };
        /// <summary>
        /// Set only by DocumentLoaded; until then Tick does nothing, so no script runs against an
        /// unloaded page.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Starts true so the first tick after load sends state even if nothing has changed yet.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Guards the async Take, since the timer can fire again before the previous take() script
        /// has returned.
        /// </summary>
        private bool taking;
        private int sinceLayers;
        /// <summary>
        /// Last JSON pushed to the page; Tell skips the script call when the new JSON is identical.
        /// </summary>
        private string told;
        private uint documentSerial;
        /// <summary>
        /// Nullable so the first tick always sees a change and marks the state dirty.
        /// </summary>
        private bool? lastDark;

        public SidebarView(SketchController controller, bool header,
            Func<string> tab, Func<bool> dark, Action<string, string> shellAction)
        {
            this.controller = controller;
            this.header = header;
            this.tab = tab;
            this.dark = dark;
            this.shellAction = shellAction;
            Content = web;
            // A reload gives a fresh page with no state, so told is cleared to force the next Tell
            // to resend even unchanged JSON.
            web.DocumentLoaded += (s, e) => { ready = true; told = null; dirty = true; };
            web.DocumentLoading += (s, e) =>
            {
                Uri uri = e.Uri;
                // Cancels navigation to http and https addresses so the page cannot be replaced by
                // a web page; other schemes load normally.
                if (uri != null && (uri.Scheme == "http" || uri.Scheme == "https")) e.Cancel = true;
            };
            web.OpenNewWindow += (s, e) => e.Cancel = true;
            // Reads the embedded resource named namespace plus ".sidebar.html" and fills in the
            // mode and logo placeholders before loading it.
            using (Stream stream = GetType().Assembly
                .GetManifestResourceStream(GetType().Namespace + ".sidebar.html"))
            using (var reader = new StreamReader(stream))
                web.LoadHtml(reader.ReadToEnd()
                    .Replace("{{MODE}}", header ? "header" : "body")
                    .Replace("{{LOGO}}", SketchPlugin.BrandSvg), null);
            timer.Elapsed += (s, e) => Tick();
            timer.Start();
            // Registers a predicate with KeyHook.TextEntry that is true while this panel is
            // loaded, visible and the web view has keyboard focus.
            KeyHook.TextEntry.Add(() => Loaded && Visible && web.HasFocus);
        }

        /// <summary>Mark the state for re-sending on the next tick.</summary>
        public void RefreshState() { dirty = true; }

        private void Tick()
        {
            // A hidden or unloaded panel skips the whole tick, including action polling; state
            // catches up through dirty once it shows again.
            if (!ready || !Loaded || !Visible) return;
            bool isDark = dark();
            if (lastDark != isDark) { lastDark = isDark; dirty = true; }
            // No active document yields serial 0, so closing the last document also counts as a
            // change.
            uint serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            if (documentSerial != serial) { documentSerial = serial; dirty = true; }
            // Take is async and not awaited, so actions it runs land after this tick's Tell; Take
            // sets dirty, and the next tick sends the result.
            Take();
            // Picks arrive without a touch (clicking viewports, Rhino's Delete):
            // a low-rate check while the sidebar looks - the layers tab
            // every ~1 s.
            if (!header && tab() == "layers")
            {
                // Five ticks at 0.2 s give about one second; Tell resets sinceLayers, so this
                // refresh only fires after a full second without a send.
                if (++sinceLayers >= 5) dirty = true;
            }
            // The header and the sketch tab rebuild every tick, but the told comparison stops
            // unchanged JSON from reaching the page.
            if (dirty || header || tab() == "sketch") Tell();
        }

        /// <summary>Push one state object (only when it changed); the page
        /// repaints.</summary>
        private void Tell()
        {
            // Cleared before building, so anything that marks dirty while the state is being built
            // still triggers a later send.
            dirty = false;
            sinceLayers = 0;
            // Keyed lowercase, in a dictionary rather than an anonymous type.
            var state = new System.Collections.Generic.Dictionary<string, object>
            {
                ["active"] = controller.Active,
                ["tab"] = tab(),
                ["dark"] = dark()
            };
            if (header)
            {
                // agentBusy is false whenever no provider is chosen, so Session.Status is read
                // only after a provider exists.
                state["agentReady"] = Agent.ProviderChosen;
                state["agentBusy"] = Agent.ProviderChosen && Agent.Session.Status != "idle";
                state["historyOpen"] = AgentView.HistoryOpen;
            }
            if (!header)
            {
                var brush = controller.Brush;
                state["tool"] = (int)controller.Tool;
                state["method"] = (int)controller.Method;
                state["erase"] = (int)controller.Erase;
                // Keeps only the RGB bits, e.g. ARGB FF9731B0 masked to 0x9731B0 gives "#9731B0";
                // the alpha is dropped.
                state["color"] = "#" + (controller.StrokeColor.ToArgb() & 0xFFFFFF).ToString("X6");
                // Fractions are sent as percentages, e.g. opacity 0.8 becomes 80; Act divides
                // incoming opacity, pressure and hardness by 100, while size passes through
                // unscaled.
                state["size"] = brush.Size; state["opacity"] = brush.Opacity * 100;
                state["hardness"] = brush.Hardness * 100; state["pressure"] = brush.Pressure * 100;
                state["sizePressure"] = brush.SizeByPressure;
                state["opacityPressure"] = brush.OpacityByPressure;
                state["hardnessPressure"] = brush.HardnessByPressure;
                state["preset"] = brush.Preset;
                state["snap"] = controller.SnapShapes;
                // Sent as a three-element list, the same shape Act expects back in the cursor
                // action's xyz array.
                state["cursor"] = new System.Collections.Generic.List<object>
                    { controller.Cursor.X, controller.Cursor.Y, controller.Cursor.Z };
                state["views"] = new System.Collections.Generic.List<object>();
                foreach (string view in controller.NamedViewNames)
                    ((System.Collections.Generic.List<object>)state["views"]).Add(view);
                state["view"] = controller.CurrentViewName ?? "";
                // The per-object lists are built only on the layers tab, so other tabs avoid
                // walking the document's objects every tick.
                if (tab() == "layers") AddLayers(state);
            }
            string json = Json.Write(state);
            if (json == told) return;
            told = json;
            // The JSON is spliced straight into the script as an object literal passed to
            // crayonSidebar.state.
            web.ExecuteScriptAsync("crayonSidebar.state(" + json + ");");
        }

        /// <summary>
        /// Empty lists are attached before the document check, so the page always gets both arrays;
        /// with no document it also gets an empty name and id 0.
        /// </summary>
        private void AddLayers(System.Collections.Generic.Dictionary<string, object> state)
        {
            var sketches = new System.Collections.Generic.List<object>();
            var comments = new System.Collections.Generic.List<object>();
            state["sketches"] = sketches;
            state["comments"] = comments;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            state["document"] = doc?.Name ?? "";
            state["documentId"] = doc?.RuntimeSerialNumber ?? 0;
            if (doc == null) return;
            AnnotationGroupState annotationGroups = AnnotationGroups.Read(doc);
            state["sketchGroups"] = AnnotationGroups.AsJson(
                annotationGroups.Sketches, annotationGroups.ActiveSketch);
            state["commentGroups"] = AnnotationGroups.AsJson(
                annotationGroups.Comments, annotationGroups.ActiveComment);
            state["activeOnly"] = annotationGroups.ActiveOnly;
            state["newGroup"] = annotationGroups.NewGroup;
            state["hideUsed"] = annotationGroups.HideUsed;
            // One-based position of each stroke in StrokeObjects order, handed to SketchName, e.g.
            // the third stroke gets 3.
            int number = 0;
            foreach (RhinoObject stroke in SketchController.StrokeObjects(doc))
            {
                number++;
                sketches.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    ["id"] = stroke.Id.ToString(),
                    ["name"] = AnnotationGroups.SketchName(stroke, number),
                    ["group"] = AnnotationGroups.GroupOf(annotationGroups, stroke.Attributes),
                    ["ownVisible"] = stroke.Attributes.GetUserString("Crayon.Hidden") != "1",
                    ["visible"] = SketchController.OnVisibleLayer(doc, stroke),
                    ["overlay"] = !string.IsNullOrEmpty(stroke.Attributes.GetUserString("Crayon.NamedView")),
                    ["view"] = SketchController.ViewNameOf(doc, stroke.Attributes) ?? "",
                    ["color"] = "#" + (stroke.Attributes.ObjectColor.ToArgb() & 0xFFFFFF).ToString("X6")
                });
            }
            // Comments whose document object is gone are skipped.
            foreach (Comment comment in controller.Comments(doc))
            {
                // A comment whose document object cannot be found gives null attributes and is
                // dropped from the list.
                ObjectAttributes attrs = doc.Objects.FindId(comment.Id)?.Attributes;
                if (attrs == null) continue;
                comments.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    ["id"] = comment.Id.ToString(),
                    ["number"] = comment.Number,
                    ["text"] = comment.Text,
                    ["visible"] = comment.Visible,
                    ["group"] = AnnotationGroups.GroupOf(annotationGroups, attrs),
                    ["ownVisible"] = attrs.GetUserString("Crayon.Hidden") != "1"
                });
            }
        }

        /// <summary>Run the page's pending actions (its take() re-arms).</summary>
        private async void Take()
        {
            if (taking) return;
            taking = true;
            try
            {
                // The script result is trimmed of whitespace and surrounding double quotes, then
                // percent-decoded before it is parsed as a JSON list.
                string raw = (await web.ExecuteScriptAsync("return crayonSidebar.take();")
                    ?? "").Trim().Trim('"');
                // An empty result or the literal null means the page has no queued actions, so
                // dirty is left untouched.
                if (raw.Length == 0 || raw == "null") return;
                // Each list item is treated as a map with a type, a value and optional extra
                // fields read by Act.
                foreach (object item in Json.List(Json.Parse(Uri.UnescapeDataString(raw))))
                    Act(Json.Map(item));
                // Verbs mutate the model while the sidebar still shows: resend.
                dirty = true;
            }
            catch (Exception e) { RhinoApp.WriteLine("Crayon sidebar: " + e.Message); }
            finally { taking = false; }
        }

        private void Act(System.Collections.Generic.Dictionary<string, object> action)
        {
            // Missing fields come through Json.Text, and every branch below compares or parses
            // these strings.
            string type = Json.Text(Json.At(action, "type")), value = Json.Text(Json.At(action, "value"));
            // Shell messages go to the hosting window.
            if (type == "tab" || type == "chatHistory" || type == "chatNew")
            {
                // These three types are forwarded unchanged to the hosting window and touch
                // neither controller nor document.
                shellAction(type, value);
                return;
            }
            if (type == "power") controller.Active = !controller.Active;
            else if (type == "theme") Theme.Dark = (value == "dark");
            else if (type == "groupNew")
                AnnotationGroups.Create(RhinoDoc.ActiveDoc, value == "comment");
            else if (type == "activeOnly" || type == "newGroup")
                AnnotationGroups.ToggleOption(RhinoDoc.ActiveDoc, type == "activeOnly");
            else if (type == "hideUsed") AnnotationGroups.ToggleHideUsed(RhinoDoc.ActiveDoc);
            else if (type == "height")
            {
                // The page reports its height in CSS pixels with its own
                // device-pixel ratio; the header answers in panel-local DIPs.
                if (header && double.TryParse(value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double pixels))
                {
                    // A missing, non-numeric or non-positive dpr falls back to 1.
                    double ratio = Number(Json.At(action, "dpr"), out double dpr) && dpr > 0
                        ? dpr : 1.0;
                    double pixelSize = ParentWindow?.LogicalPixelSize
                        ?? Screen.PrimaryScreen.LogicalPixelSize;
                    // Example: 80 CSS pixels at dpr 1.25 make 100 device pixels; with a logical
                    // pixel size of 1.25 that is 80 DIPs, rounded up.
                    int dips = (int)Math.Ceiling(pixels * ratio / (pixelSize > 0 ? pixelSize : 1));
                    // Heights outside 60 to 200 DIPs are ignored, and so is a change of one DIP or
                    // less, which keeps rounding from resizing the header back and forth.
                    if (dips >= 60 && dips <= 200 && Math.Abs(dips - Height) > 1) Height = dips;
                }
            }
            else if (type == "groupActive" || type == "groupVisible"
                || type == "groupRename" || type == "groupDelete" || type == "groupContext")
            {
                // The value must be "kind:number", e.g. "comment:2" gives a comment group 2; any
                // other shape is silently ignored.
                string[] group = value.Split(':');
                if (group.Length == 2 && (group[0] == "sketch" || group[0] == "comment")
                    && int.TryParse(group[1], out int groupNumber))
                {
                    bool comment = group[0] == "comment";
                    // Rename is the fallback branch, taking the new name from the action's name
                    // field.
                    if (type == "groupActive")
                        AnnotationGroups.SetActive(RhinoDoc.ActiveDoc, comment, groupNumber);
                    else if (type == "groupVisible")
                        AnnotationGroups.ToggleGroup(RhinoDoc.ActiveDoc, comment, groupNumber);
                    else if (type == "groupDelete")
                        AnnotationGroups.Delete(RhinoDoc.ActiveDoc, comment, groupNumber);
                    else if (type == "groupContext")
                        AnnotationGroups.ToggleContext(RhinoDoc.ActiveDoc, comment, groupNumber);
                    else AnnotationGroups.Rename(RhinoDoc.ActiveDoc, comment, groupNumber,
                        Json.Text(Json.At(action, "name")));
                }
            }
            else if (type == "tool" && int.TryParse(value, out int t) && Enum.IsDefined(typeof(SketchTool), t))
                controller.Tool = (SketchTool)t;
            else if (type == "method" && int.TryParse(value, out int m) && Enum.IsDefined(typeof(DrawMethod), m))
                controller.Method = (DrawMethod)m;
            else if (type == "erase" && int.TryParse(value, out int e) && Enum.IsDefined(typeof(EraseMode), e))
                controller.Erase = (EraseMode)e;
            else if (type == "snap") controller.SnapShapes = !controller.SnapShapes;
            else if (type == "sizePressure") controller.Brush.SizeByPressure = !controller.Brush.SizeByPressure;
            else if (type == "opacityPressure") controller.Brush.OpacityByPressure = !controller.Brush.OpacityByPressure;
            else if (type == "hardnessPressure") controller.Brush.HardnessByPressure = !controller.Brush.HardnessByPressure;
            else if (type == "color" && value.Length == 7 && value[0] == '#' &&
                     int.TryParse(value.Substring(1), NumberStyles.HexNumber,
                                  CultureInfo.InvariantCulture, out int rgb))
                controller.StrokeColor = Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            else if (type == "view") controller.RestoreView(value);
            else if (type == "capture") controller.CaptureView(null);
            else if (type == "look" && int.TryParse(value, out int s) && s >= 0 && s <= 3) controller.SetView(s);
            // Count-check before converting each: a short or non-numeric
            // array is ignored.
            else if (type == "cursor" && Json.List(Json.At(action, "xyz")) is var location
                     && location.Count == 3 && Number(location[0], out double cx)
                     && Number(location[1], out double cy) && Number(location[2], out double cz))
                controller.SetCursor(new Point3d(cx, cy, cz));
            else if (type == "brush" && Number(Json.At(action, "number"), out double number))
            {
                // Number() accepts any boxed numeric; a (double) cast could throw.
                if (value == "size") controller.Brush.Size = number;
                else if (value == "opacity") controller.Brush.Opacity = number / 100;
                else if (value == "pressure") controller.Brush.Pressure = number / 100;
                else if (value == "hardness") controller.Brush.Hardness = number / 100;
            }
            else if (type == "preset") ApplyPreset(value);
            else if (type == "visible" || type == "delete" || type == "rename" || type == "select")
                EditModel(type, value, Json.Text(Json.At(action, "name")));
        }

        /// <summary>A typed (IConvertible) number; never throws, validated.</summary>
        private static bool Number(object value, out double number) =>
            double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
            !double.IsInfinity(number) && !double.IsNaN(number);

        /// <summary>
        /// Unknown preset names return before touching the brush, so a bad value leaves every
        /// setting unchanged.
        /// </summary>
        private void ApplyPreset(string value)
        {
            if (value != "crayon" && value != "pencil" && value != "marker" && value != "soft") return;
            Brush brush = controller.Brush;
            brush.Preset = value;
            // Every preset switches hardness-by-pressure off; only size and opacity pressure
            // differ per preset.
            brush.HardnessByPressure = false;
            if (value == "crayon")
            {
                brush.Size = 6; brush.Opacity = 0.8; brush.Hardness = 0.6; brush.Pressure = 0.7;
                brush.SizeByPressure = brush.OpacityByPressure = true;
                // Only the crayon preset changes colour, to the opaque purple with the same RGB as
                // Picture.Accent; the other presets keep the current stroke colour.
                controller.StrokeColor = Color.FromArgb(151, 49, 176);
            }
            else if (value == "pencil")
            {
                brush.Size = 3; brush.Opacity = 0.8; brush.Hardness = 0.8; brush.Pressure = 0.7;
                brush.SizeByPressure = brush.OpacityByPressure = true;
            }
            else if (value == "marker")
            {
                brush.Size = 12; brush.Opacity = 0.55; brush.Hardness = 0.9; brush.Pressure = 0.2;
                // The marker is the only preset with both size and opacity pressure off.
                brush.SizeByPressure = brush.OpacityByPressure = false;
            }
            else if (value == "soft")
            {
                brush.Size = 24; brush.Opacity = 0.45; brush.Hardness = 0.15; brush.Pressure = 0.8;
                brush.SizeByPressure = brush.OpacityByPressure = true;
            }
            // A preset implies drawing: the mockup radio-switches tool to draw.
            controller.Tool = SketchTool.Draw;
        }

        /// <summary>Per-item actions on a sketch or comment, from the Layers list.</summary>
        private void EditModel(string type, string value, string name)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // A missing document or a value that is not a GUID ends the edit with no redraw.
            if (doc == null || !Guid.TryParse(value, out Guid id)) return;
            var obj = doc.Objects.FindId(id);
            // Only live objects carrying the stroke or comment user string are editable, so ids
            // from the page cannot change unrelated geometry.
            if (obj == null || obj.IsDeleted || (obj.Attributes.GetUserString("SketchingTool.Stroke") ==
                null && obj.Attributes.GetUserString("SketchingTool.Comment") == null)) return;
            if (type == "visible")
            {
                // Show/Hide toggles the object's hidden flag, undoably.
                uint record = doc.BeginUndoRecord("Crayon visibility");
                // The undo record is closed in finally and only when Rhino returned a non-zero
                // record id.
                try
                {
                    ObjectAttributes attrs = obj.Attributes.Duplicate();
                    // Toggles between "1" and removing the string, matching the "1" check that
                    // AddLayers uses for ownVisible.
                    attrs.SetUserString("Crayon.Hidden",
                        attrs.GetUserString("Crayon.Hidden") == "1" ? null : "1");
                    doc.Objects.ModifyAttributes(id, attrs, true);
                }
                finally { if (record != 0) doc.EndUndoRecord(record); }
            }
            else if (type == "select")
            {
                // Strokes tied to a named view are overlays and are not selected from the list.
                if (!string.IsNullOrEmpty(
                    obj.Attributes.GetUserString("Crayon.NamedView"))) return;
                // Reveal on the model: tool switch, unselect all, select.
                controller.Tool = SketchTool.Select;
                // Clearing the selection first leaves the chosen object as the only one selected.
                doc.Objects.UnselectAll();
                doc.Objects.Select(id);
            }
            else
            {
                // The undo record opens even for a rename with a blank name, which then changes
                // nothing.
                uint record = doc.BeginUndoRecord(type == "delete"
                    ? "Delete Crayon sketch or comment" : "Rename Crayon sketch");
                try
                {
                    if (type == "delete") doc.Objects.Delete(obj, true, true);
                    else if (!string.IsNullOrWhiteSpace(name))
                    {
                        ObjectAttributes attrs = obj.Attributes.Duplicate();
                        // Surrounding whitespace is trimmed; blank or whitespace-only names leave
                        // the existing name as it is.
                        attrs.Name = name.Trim();
                        doc.Objects.ModifyAttributes(id, attrs, true);
                    }
                }
                finally { if (record != 0) doc.EndUndoRecord(record); }
            }
            // Every edit that gets past the id and ownership checks ends in a redraw, so viewports
            // show the change at once.
            doc.Views.Redraw();
        }
    }
}
