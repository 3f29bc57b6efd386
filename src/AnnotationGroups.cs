/*
 * Keeps per-document groups of sketch strokes and of comment points, stored as JSON in the
 * document's string table and tied to child layers of a "Sketch" or "Comments" parent layer. Read
 * rebuilds the state on every call and reconciles it with the live layers. Records whose layer is
 * missing move to a list of gone records, and child layers no record names are adopted with new
 * ids. Each changing entry point reads the state, alters it, and writes it back through Save,
 * which raises Changed and redraws. Groups without a layer get one later from Materialize. Watch
 * marks documents stale on document, layer and object events, and Tidy then rereads them and saves
 * any reconciliation without marking the document modified.
 */
namespace RhinoSketchingTool;

using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

internal static partial class AnnotationGroups
{
    /// <summary>
    /// User string on an object holding its group id as text; GroupOf falls back to it when the
    /// object's layer maps to no group.
    /// </summary>
    internal const string GroupKey = "Crayon.Group";
    /// <summary>
    /// Objects whose value for this key is "1" count as neither visible nor in context.
    /// </summary>
    internal const string HiddenKey = "Crayon.Hidden";
    const string Section = "Crayon.Groups", Entry = "State";
    /// <summary>
    /// Saved writes only this many of the most recent gone records, so older ones are dropped on
    /// the next save.
    /// </summary>
    const int GoneKept = 64;
    /// <summary>
    /// Runtime serial numbers of documents waiting for a Tidy pass.
    /// </summary>
    static readonly HashSet<uint> stale = new();
    /// <summary>
    /// Serial numbers of documents still being opened, with the time opening began; Touched ignores
    /// them and Tidy waits up to ten minutes for them.
    /// </summary>
    static readonly Dictionary<uint, DateTime> opening = new();
    /// <summary>
    /// watching stops Watch from attaching its handlers twice; tidying stops Tidy from re-entering
    /// itself.
    /// </summary>
    static bool watching, tidying;

    /// <summary>
    /// Raised at the end of every Save, even when the stored JSON did not change.
    /// </summary>
    public static event Action<RhinoDoc> Changed;

    /// <summary>
    /// Builds a fresh state on each call; absent or mistyped options default to true. Sketches
    /// resolve before comments, and the active ids are chosen only after both group lists exist. A
    /// null document gives an empty default state.
    /// </summary>
    internal static AnnotationGroupState Read(RhinoDoc doc)
    {
        AnnotationGroupState state = new();
        if (doc == null)
            return state;
        Dictionary<string, object> json = Json.Map(Json.Parse(doc.Strings.GetValue(Section, Entry) ?? ""));
        state.ActiveOnly = Json.At(json, "activeOnly") as bool? ?? true;
        state.NewGroup = Json.At(json, "newGroup") as bool? ?? true;
        state.HideUsed = Json.At(json, "hideUsed") as bool? ?? true;
        Resolve(doc, state, false, json);
        Resolve(doc, state, true, json);
        state.ActiveSketch = Active(Json.At(json, "activeSketch"), state.Sketches);
        state.ActiveComment = Active(Json.At(json, "activeComment"), state.Comments);
        return state;
    }

    /// <summary>
    /// Reconciles one kind's saved records with the live children of its parent layer. It fills the
    /// group list, the gone list, the next-id counter and the map from layer index to group id, and
    /// sets Pending whenever the saved JSON no longer matches what it found.
    /// </summary>
    static void Resolve(RhinoDoc doc, AnnotationGroupState state, bool comment, Dictionary<string, object> json)
    {
        List<AnnotationGroup> groups = state.Groups(comment);
        List<Dictionary<string, object>> gone = state.Gone(comment);
        // A missing or unparsable saved parent id becomes Guid.Empty, so Parent then looks the
        // layer up by path.
        Guid savedParent = Guid.TryParse(Json.At(json, comment ? "commentLayer" : "sketchLayer") as string, out Guid parsed) ? parsed : Guid.Empty;
        Layer parent = Parent(doc, comment, savedParent);
        Guid parentId = parent?.Id ?? savedParent;
        if (comment) state.CommentParent = parentId; else state.SketchParent = parentId;
        // A parent found by path, or none found, differs from the saved id, so the state is
        // flagged to be written back.
        if (parentId != savedParent) state.Pending = true;
        // A group shows only when every ancestor of the parent is shown and its own layer flag is
        // on.
        bool visible = parent != null && Shown(doc, parent.Index);
        Dictionary<Guid, Layer> layers = new();
        foreach (Layer child in parent?.GetChildren() ?? Array.Empty<Layer>())
            if (child != null && !child.IsDeleted)
                layers[child.Id] = child;
        // next ends one above the largest valid id seen, duplicates included; for ids 3, 7 and 7
        // it becomes 8.
        int next = 1;
        HashSet<Guid> claimed = new();
        HashSet<int> ids = new();
        foreach (Dictionary<string, object> raw in Json.List(Json.At(json, comment ? "comments" : "sketches")).Select(Json.Map))
        {
            // JSON numbers arrive as double; only whole numbers from 1 up to below int.MaxValue
            // are accepted, and anything else is skipped.
            if (Json.At(raw, "id") is not double d || d < 1 || d >= int.MaxValue || d != Math.Floor(d))
                continue;
            int id = (int)d;
            next = Math.Max(next, id + 1);
            // With duplicate ids, only the first record is kept.
            if (!ids.Add(id))
                continue;
            bool context = Json.At(raw, "context") as bool? ?? true;
            if (Guid.TryParse(Json.At(raw, "layer") as string, out Guid layerId) && layerId != Guid.Empty)
            {
                // A layer can be claimed by one record only. A second record naming it, or a
                // record whose layer is not a live child of the parent, is kept as a gone record.
                if (layers.TryGetValue(layerId, out Layer layer) && claimed.Add(layerId))
                    groups.Add(new() { Id = id, LayerId = layerId, LayerIndex = layer.Index,
                        Title = layer.Name, Visible = visible && layer.IsVisible, Context = context });
                else
                    gone.Add(new() { ["id"] = id, ["layer"] = layerId.ToString(), ["context"] = context });
            }
            else
            {
                string title = Json.At(raw, "name") as string;
                // A blank title, or one equal to the default "Group " plus the id, is stored as
                // null.
                groups.Add(new() { Id = id, Visible = Json.At(raw, "visible") as bool? ?? true, Context = context,
                    Title = string.IsNullOrWhiteSpace(title) || title == "Group " + id ? null : title.Trim() });
            }
        }
        // The saved counter can only raise next, never lower it: saved 12 with largest id 7 gives
        // 12, while saved 5 leaves 8.
        if (Json.At(json, comment ? "nextComment" : "nextSketch") is double n && n > next && n < int.MaxValue)
            next = (int)n;
        // Child layers no record claimed are adopted in layer index order with consecutive new
        // ids, keeping their layer names as titles.
        foreach (Layer layer in layers.Values.Where(layer => !claimed.Contains(layer.Id)).OrderBy(layer => layer.Index))
        {
            groups.Add(new() { Id = next++, LayerId = layer.Id, LayerIndex = layer.Index,
                Title = layer.Name, Visible = visible && layer.IsVisible });
            state.Pending = true;
        }
        // Sorting by id lets Active take the highest id as its fallback and GroupOf take the
        // lowest.
        groups.Sort((a, b) => a.Id.CompareTo(b.Id));
        if (comment) state.NextComment = next; else state.NextSketch = next;
        // Only groups with a layer index of zero or more enter the layer map used by GroupOf.
        foreach (AnnotationGroup group in groups)
            if (group.LayerIndex >= 0) state.Layers(comment)[group.LayerIndex] = group.Id;
    }

    /// <summary>
    /// Keeps the saved active id if a group with it still exists, else takes the last, highest id,
    /// or 0 when there are no groups.
    /// </summary>
    static int Active(object value, List<AnnotationGroup> groups)
    {
        if (value is double id && groups.Any(g => g.Id == id))
            return (int)id;
        return groups.Count > 0 ? groups[groups.Count - 1].Id : 0;
    }

    /// <summary>
    /// Tries the saved layer id first, then a layer named "Sketch" or "Comments" by full path; a
    /// missing or deleted layer gives null.
    /// </summary>
    static Layer Parent(RhinoDoc doc, bool comment, Guid saved)
    {
        Layer layer = saved != Guid.Empty ? LayerOf(doc, saved) : null;
        if (layer != null) return layer;
        int index = doc.Layers.FindByFullPath(comment ? "Comments" : "Sketch", -1);
        layer = index >= 0 && index < doc.Layers.Count ? doc.Layers[index] : null;
        return layer != null && !layer.IsDeleted ? layer : null;
    }

    /// <summary>
    /// Walks up the parent chain for at most 32 steps. Any hidden layer on the way gives false,
    /// while a missing index, a top-level layer, or running out of steps gives true.
    /// </summary>
    static bool Shown(RhinoDoc doc, int index)
    {
        for (int i = 0; i < 32; i++)
        {
            Layer layer = index >= 0 && index < doc.Layers.Count ? doc.Layers[index] : null;
            if (layer == null) return true;
            if (!layer.IsVisible) return false;
            if (layer.ParentLayerId == Guid.Empty) return true;
            index = doc.Layers.Find(layer.ParentLayerId, true, RhinoMath.UnsetIntIndex);
        }
        return true;
    }

    /// <summary>
    /// Returns null for an empty id or for a layer that is missing or deleted.
    /// </summary>
    static Layer LayerOf(RhinoDoc doc, Guid id)
    {
        if (id == Guid.Empty) return null;
        int index = doc.Layers.Find(id, true, RhinoMath.UnsetIntIndex);
        Layer layer = index >= 0 && index < doc.Layers.Count ? doc.Layers[index] : null;
        return layer != null && !layer.IsDeleted ? layer : null;
    }

    /// <summary>
    /// An object is a comment when it carries the comment user string. Its layer mapping wins, then
    /// its GroupKey tag if that names an existing group, then the lowest group id, or 0 if there
    /// are no groups.
    /// </summary>
    internal static int GroupOf(AnnotationGroupState state, ObjectAttributes attributes)
    {
        bool comment = attributes.GetUserString("SketchingTool.Comment") != null;
        if (state.Layers(comment).TryGetValue(attributes.LayerIndex, out int id))
            return id;
        List<AnnotationGroup> groups = state.Groups(comment);
        if (int.TryParse(attributes.GetUserString(GroupKey), out int tag) && groups.Any(g => g.Id == tag))
            return tag;
        return groups.Count > 0 ? groups[0].Id : 0;
    }

    internal static List<object> AsJson(List<AnnotationGroup> groups, int active) =>
        groups.Select(g => (object)new Dictionary<string, object> {
            ["id"] = g.Id, ["name"] = g.Name, ["visible"] = g.Visible, ["context"] = g.Context, ["active"] = g.Id == active })
            .ToList();

    /// <summary>
    /// With a null document, only the hidden tag is checked; otherwise every layer in the object's
    /// parent chain must be shown too.
    /// </summary>
    internal static bool Visible(RhinoDoc doc, ObjectAttributes attributes) =>
        attributes.GetUserString(HiddenKey) != "1" && (doc == null || Shown(doc, attributes.LayerIndex));

    /// <summary>
    /// An object whose group cannot be found counts as in context.
    /// </summary>
    internal static bool InContext(AnnotationGroupState state, ObjectAttributes attributes) =>
        attributes.GetUserString(HiddenKey) != "1" &&
        (state.Find(attributes.GetUserString("SketchingTool.Comment") != null, GroupOf(state, attributes))?.Context ?? true);

    /// <summary>
    /// A blank name becomes "Sketch " plus number, and "Stroke 12" becomes "Sketch 12" (the text
    /// after the seven-character prefix); any other name is kept as it is.
    /// </summary>
    internal static string SketchName(RhinoObject obj, int number)
    {
        string name = obj.Name;
        return string.IsNullOrWhiteSpace(name) ? "Sketch " + number :
            name.StartsWith("Stroke ", StringComparison.Ordinal) && int.TryParse(name.Substring(7), out int old) ?
                "Sketch " + old : name;
    }

    static List<RhinoObject> Items(RhinoDoc doc, bool comment)
    {
        if (!comment)
            return SketchController.StrokeObjects(doc).ToList();
        // Comments are point objects carrying the comment user string, including hidden and locked
        // ones.
        ObjectEnumeratorSettings settings = new()
        {
            ObjectTypeFilter = ObjectType.Point,
            NormalObjects = true, HiddenObjects = true, LockedObjects = true, DeletedObjects = false, VisibleFilter = false,
        };
        return doc.Objects.GetObjectList(settings).Where(obj => obj.Attributes.GetUserString("SketchingTool.Comment") != null).ToList();
    }

    /// <summary>
    /// The string is written only when the JSON differs. A quiet save leaves the Modified flag as
    /// it was, and any other write sets it.
    /// </summary>
    static void Save(RhinoDoc doc, AnnotationGroupState state, bool quiet = false)
    {
        if (doc == null) return;
        string json = Json.Write(new Dictionary<string, object> {
            ["sketches"] = Saved(state, false), ["comments"] = Saved(state, true), ["activeSketch"] = state.ActiveSketch,
            ["activeComment"] = state.ActiveComment, ["activeOnly"] = state.ActiveOnly, ["newGroup"] = state.NewGroup,
            ["hideUsed"] = state.HideUsed, ["nextSketch"] = state.NextSketch, ["nextComment"] = state.NextComment,
            ["sketchLayer"] = state.SketchParent.ToString(), ["commentLayer"] = state.CommentParent.ToString() });
        if (json != doc.Strings.GetValue(Section, Entry))
        {
            bool modified = doc.Modified;
            doc.Strings.SetString(Section, Entry, json);
            doc.Modified = !quiet || modified;
        }
        Changed?.Invoke(doc);
        doc.Views.Redraw();
    }

    /// <summary>
    /// Live groups come first, followed by the newest gone records. Because gone records keep their
    /// layer id, Resolve gives the layer back its old group id if the layer returns under the
    /// parent.
    /// </summary>
    static List<object> Saved(AnnotationGroupState state, bool comment)
    {
        List<object> saved = new();
        foreach (AnnotationGroup group in state.Groups(comment))
        {
            Dictionary<string, object> item = new() { ["id"] = group.Id, ["name"] = group.Name,
                ["visible"] = group.Visible, ["context"] = group.Context };
            if (group.LayerId != Guid.Empty) item["layer"] = group.LayerId.ToString();
            saved.Add(item);
        }
        List<Dictionary<string, object>> gone = state.Gone(comment);
        // With 70 gone records, only the records at indexes 6 to 69 are written.
        for (int i = Math.Max(0, gone.Count - GoneKept); i < gone.Count; i++) saved.Add(gone[i]);
        return saved;
    }

    /// <summary>
    /// Takes the next id for the kind, advances the counter and makes the group active; the group
    /// has no layer until Materialize runs.
    /// </summary>
    static AnnotationGroup Add(AnnotationGroupState state, bool comment)
    {
        int id = comment ? state.NextComment++ : state.NextSketch++;
        AnnotationGroup group = new() { Id = id };
        state.Groups(comment).Add(group);
        state.SetActive(comment, id);
        return group;
    }

    /// <summary>
    /// Gives every layer-less group a child layer, creating the parent first if it is missing. If
    /// the parent cannot be created the groups stay layer-less, and a group whose layer fails to
    /// add is skipped.
    /// </summary>
    static void Materialize(RhinoDoc doc, AnnotationGroupState state, bool comment)
    {
        List<AnnotationGroup> groups = state.Groups(comment);
        if (!groups.Any(g => g.LayerId == Guid.Empty)) return;
        Layer parent = Parent(doc, comment, comment ? state.CommentParent : state.SketchParent);
        if (parent == null)
        {
            int created = comment ? doc.Layers.Add("Comments", SketchController.CommentLayerColor) : doc.Layers.Add("Sketch", SketchController.Ink);
            if (created < 0) return;
            parent = doc.Layers[created];
        }
        if (comment) state.CommentParent = parent.Id; else state.SketchParent = parent.Id;
        foreach (AnnotationGroup group in groups.Where(g => g.LayerId == Guid.Empty))
        {
            Layer layer = Layer.GetDefaultLayerProperties();
            layer.ParentLayerId = parent.Id;
            // Guid.Empty excludes no sibling, since the new layer does not exist yet.
            layer.Name = FreeName(parent, group.Name, Guid.Empty);
            layer.Color = parent.Color;
            layer.IsVisible = group.Visible;
            int index = doc.Layers.Add(layer);
            if (index < 0) continue;
            Layer added = doc.Layers[index];
            group.LayerId = added.Id;
            group.LayerIndex = index;
            group.Title = added.Name;
            state.Layers(comment)[index] = group.Id;
        }
    }

    /// <summary>
    /// Compares names without regard to case among live siblings other than self. If "Notes" and
    /// "Notes (2)" are both taken, the result is "Notes (3)".
    /// </summary>
    static string FreeName(Layer parent, string wanted, Guid self)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (Layer child in parent.GetChildren() ?? Array.Empty<Layer>())
            if (child != null && !child.IsDeleted && child.Id != self)
                seen.Add(child.Name ?? "");
        string name = wanted;
        for (int i = 2; seen.Contains(name); i++) name = wanted + " (" + i + ")";
        return name;
    }

    static void Show(RhinoDoc doc, Layer layer, bool visible)
    {
        // Turning the layer's own flag on is not enough when an ancestor is hidden, so the layer
        // is then forced visible.
        if (visible)
        {
            layer.IsVisible = true;
            if (!Shown(doc, layer.Index)) doc.Layers.ForceLayerVisible(layer.Id);
        }
        else
        {
            // The current layer is moved off before it is hidden. Child layers also get their
            // persistent visibility turned off.
            LeaveCurrent(doc, layer);
            layer.IsVisible = false;
            if (layer.ParentLayerId != Guid.Empty) layer.SetPersistentVisibility(false);
        }
    }

    /// <summary>
    /// Acts only when the given layer is current. Of the visible, unlocked, non-reference layers
    /// outside it and its children, it takes the first top-level layer that is not its parent, or
    /// else the first candidate at all. If there is no candidate, the current layer stays as it is.
    /// </summary>
    static void LeaveCurrent(RhinoDoc doc, Layer layer)
    {
        if (doc.Layers.CurrentLayerIndex != layer.Index)
            return;
        Layer home = null;
        foreach (Layer candidate in doc.Layers)
        {
            if (candidate == null || candidate.IsDeleted || candidate.IsReference || candidate.Index == layer.Index ||
                !candidate.IsVisible || candidate.IsLocked || candidate.IsChildOf(layer.Index))
                continue;
            home ??= candidate;
            if (candidate.ParentLayerId == Guid.Empty && candidate.Id != layer.ParentLayerId)
            {
                home = candidate;
                break;
            }
        }
        if (home != null) doc.Layers.SetCurrentLayerIndex(home.Index, true);
    }

    static bool DeleteLayer(RhinoDoc doc, Layer layer)
    {
        int index = layer.Index;
        LeaveCurrent(doc, layer);
        // Objects on the layer are deleted first, including hidden, locked and light objects.
        ObjectEnumeratorSettings settings = new() { LayerIndexFilter = index,
            NormalObjects = true, HiddenObjects = true, LockedObjects = true, DeletedObjects = false, VisibleFilter = false, IncludeLights = true };
        foreach (RhinoObject obj in doc.Objects.GetObjectList(settings).ToList())
            doc.Objects.Delete(obj, true, true);
        // Purge is tried when a plain delete fails; the result says whether either succeeded.
        return doc.Layers.Delete(index, true) || doc.Layers.Purge(index, true);
    }

    /// <summary>
    /// Picks the layer for a new object. The active group is used unless it is hidden, and a hidden
    /// group is kept only when it has a layer and its parent is hidden, so showing the parent would
    /// reveal it. Otherwise a new group is added. The result is the group's layer index, else the
    /// parent's index, else -1.
    /// </summary>
    internal static int LayerForNew(RhinoDoc doc, bool comment, out int groupId)
    {
        AnnotationGroupState state = Read(doc);
        bool save = state.Pending;
        AnnotationGroup group = state.Find(comment, state.Active(comment));
        if (group != null && !group.Visible)
        {
            Layer parent = Parent(doc, comment, comment ? state.CommentParent : state.SketchParent);
            if (group.LayerId == Guid.Empty || parent == null || Shown(doc, parent.Index))
                group = null;
        }
        if (group == null)
        {
            group = Add(state, comment);
            save = true;
        }
        // Also gives layers to any other groups read without one, not just the new group.
        if (state.Groups(comment).Any(g => g.LayerId == Guid.Empty))
        {
            Materialize(doc, state, comment);
            save = true;
        }
        if (save) Save(doc, state);
        groupId = group.Id;
        return group.LayerIndex >= 0 ? group.LayerIndex :
            Parent(doc, comment, comment ? state.CommentParent : state.SketchParent)?.Index ?? -1;
    }

    /// <summary>
    /// Adds a group of the given kind, makes it active, gives it a layer and saves.
    /// </summary>
    internal static void Create(RhinoDoc doc, bool comment)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        Add(state, comment);
        Materialize(doc, state, comment);
        Save(doc, state);
    }

    /// <summary>
    /// Deletes the group's objects and its layer inside one undo record. The group record is
    /// dropped only if the layer went too, and a group that had a layer leaves a gone record
    /// behind.
    /// </summary>
    internal static void Delete(RhinoDoc doc, bool comment, int id)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        List<AnnotationGroup> groups = state.Groups(comment);
        AnnotationGroup group = state.Find(comment, id);
        if (group == null) return;
        Layer layer = LayerOf(doc, group.LayerId);
        // Members are collected before anything is deleted, because GroupOf depends on the layer
        // map read with this state.
        List<RhinoObject> objects = Items(doc, comment).Where(obj => GroupOf(state, obj.Attributes) == id).ToList();
        bool removed = true;
        uint undo = doc.BeginUndoRecord(comment ? "Delete Crayon comment group" : "Delete Crayon sketch group");
        try
        {
            foreach (RhinoObject obj in objects)
                doc.Objects.Delete(obj, true, true);
            if (layer != null) removed = DeleteLayer(doc, layer);
        }
        finally { if (undo != 0) doc.EndUndoRecord(undo); }
        if (removed)
        {
            groups.Remove(group);
            if (layer != null) state.Gone(comment).Add(new() { ["id"] = group.Id, ["layer"] = group.LayerId.ToString(), ["context"] = group.Context });
        }
        else
            RhinoApp.WriteLine("Crayon: Rhino would not delete the layer " + layer.FullPath + ". What was in the group is deleted.");
        // If the active group no longer exists, the last remaining group becomes active, or 0 when
        // none is left.
        if (state.Find(comment, state.Active(comment)) == null)
            state.SetActive(comment, groups.Count > 0 ? groups[groups.Count - 1].Id : 0);
        Save(doc, state);
    }

    internal static void Rename(RhinoDoc doc, bool comment, int id, string name)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        AnnotationGroup group = state.Find(comment, id);
        if (group == null) return;
        // "::" is the layer path separator, so it is reduced to ":" before the name is used; an
        // empty name becomes "Group " plus the id.
        name = (name ?? "").Replace("::", ":").Trim();
        if (name.Length == 0)
            name = "Group " + id;
        Layer layer = LayerOf(doc, group.LayerId);
        if (layer != null)
        {
            Layer parent = LayerOf(doc, layer.ParentLayerId);
            // The name is made unique among the layer's siblings, so the stored title can differ
            // from the requested one.
            if (parent != null) name = FreeName(parent, name, layer.Id);
            if (layer.Name != name) layer.Name = name;
            group.Title = name;
        }
        else
            group.Title = name == "Group " + id ? null : name;
        Save(doc, state);
    }

    /// <summary>
    /// An id that names no group leaves the state untouched and unsaved.
    /// </summary>
    internal static void SetActive(RhinoDoc doc, bool comment, int id)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        if (state.Find(comment, id) == null) return;
        state.SetActive(comment, id);
        Save(doc, state);
    }

    internal static void ToggleGroup(RhinoDoc doc, bool comment, int id)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        AnnotationGroup group = state.Find(comment, id);
        if (group == null) return;
        Layer layer = LayerOf(doc, group.LayerId);
        if (layer != null)
        {
            Show(doc, layer, !group.Visible);
            // The stored flag is read back from the layer chain after the change instead of just
            // being flipped.
            group.Visible = Shown(doc, layer.Index);
        }
        else
            group.Visible = !group.Visible;
        Save(doc, state);
    }

    internal static void ToggleContext(RhinoDoc doc, bool comment, int id)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        AnnotationGroup group = state.Find(comment, id);
        if (group == null) return;
        group.Context = !group.Context;
        Save(doc, state);
    }

    /// <summary>
    /// True flips ActiveOnly and false flips NewGroup.
    /// </summary>
    internal static void ToggleOption(RhinoDoc doc, bool context)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        if (context) state.ActiveOnly = !state.ActiveOnly;
        else state.NewGroup = !state.NewGroup;
        Save(doc, state);
    }

    internal static void ToggleHideUsed(RhinoDoc doc)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        state.HideUsed = !state.HideUsed;
        Save(doc, state);
    }

    /// <summary>
    /// Starts a new group for each kind whose active group already holds an object; a kind whose
    /// active group is empty, or 0, keeps it.
    /// </summary>
    internal static void Advance(RhinoDoc doc)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        bool usedSketch = state.ActiveSketch != 0 && Items(doc, false).Any(obj => GroupOf(state, obj.Attributes) == state.ActiveSketch);
        bool usedComment = state.ActiveComment != 0 && Items(doc, true).Any(obj => GroupOf(state, obj.Attributes) == state.ActiveComment);
        if (!usedSketch && !usedComment) return;
        if (usedSketch) { Add(state, false); Materialize(doc, state, false); }
        if (usedComment) { Add(state, true); Materialize(doc, state, true); }
        Save(doc, state);
    }

    /// <summary>
    /// Each listed group that is still visible or in context is hidden and taken out of context;
    /// the state is saved only if at least one group changed.
    /// </summary>
    internal static void HideUsedGroups(RhinoDoc doc, int[] sketches, int[] comments)
    {
        if (doc == null) return;
        AnnotationGroupState state = Read(doc);
        bool saveState = false;
        foreach (bool comment in new[] { false, true })
        {
            foreach (AnnotationGroup group in state.Groups(comment).Where(g =>
                (g.Visible || g.Context) && (comment ? comments : sketches).Contains(g.Id)))
            {
                Layer layer = LayerOf(doc, group.LayerId);
                if (layer != null && layer.IsVisible) Show(doc, layer, false);
                group.Visible = false;
                group.Context = false;
                saveState = true;
            }
        }
        if (saveState) Save(doc, state);
    }

    /// <summary>
    /// Attaches the handlers once. End of opening, layer table events and changes to stroke or
    /// comment objects mark a document stale, closing forgets it, and every document already open
    /// starts stale.
    /// </summary>
    internal static void Watch()
    {
        if (watching) return;
        watching = true;
        RhinoDoc.BeginOpenDocument += (s, e) => opening[e.DocumentSerialNumber] = DateTime.UtcNow;
        RhinoDoc.EndOpenDocument += (s, e) => { opening.Remove(e.DocumentSerialNumber); stale.Add(e.DocumentSerialNumber); };
        RhinoDoc.CloseDocument += (s, e) => { opening.Remove(e.DocumentSerialNumber); stale.Remove(e.DocumentSerialNumber); };
        RhinoDoc.AddRhinoObject += (s, e) => Touched(e.TheObject);
        RhinoDoc.UndeleteRhinoObject += (s, e) => Touched(e.TheObject);
        RhinoDoc.ModifyObjectAttributes += (s, e) => Touched(e.RhinoObject);
        RhinoDoc.LayerTableEvent += (s, e) => { if (e.Document != null) stale.Add(e.Document.RuntimeSerialNumber); };
        foreach (RhinoDoc doc in RhinoDoc.OpenDocuments())
            stale.Add(doc.RuntimeSerialNumber);
    }

    /// <summary>
    /// Only objects carrying the stroke or comment user string count, and documents still opening
    /// are ignored.
    /// </summary>
    static void Touched(RhinoObject obj)
    {
        RhinoDoc doc = obj?.Document;
        if (doc == null || opening.ContainsKey(doc.RuntimeSerialNumber)) return;
        ObjectAttributes a = obj.Attributes;
        if (a.GetUserString("SketchingTool.Stroke") != null || a.GetUserString("SketchingTool.Comment") != null)
            stale.Add(doc.RuntimeSerialNumber);
    }

    /// <summary>
    /// Works on a snapshot of the stale set. A document still opening is skipped for up to ten
    /// minutes and processed after that. A serial is dropped before its pass runs, so a pass that
    /// throws is only logged and not retried until the document is marked again.
    /// </summary>
    internal static void Tidy()
    {
        if (stale.Count == 0 || tidying) return;
        tidying = true;
        try
        {
            foreach (uint serial in stale.ToArray())
            {
                if (opening.TryGetValue(serial, out DateTime at) && (DateTime.UtcNow - at).TotalMinutes < 10) continue;
                opening.Remove(serial);
                stale.Remove(serial);
                RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(serial);
                if (doc == null) continue;
                try { Tidy(doc); }
                catch (Exception ex) { RhinoApp.WriteLine("Crayon groups: " + ex.Message); }
            }
        }
        finally { tidying = false; }
    }

    static void Tidy(RhinoDoc doc)
    {
        // Reading adopts moved parents and unrecorded group layers. A quiet save keeps what it
        // found without marking the document modified.
        AnnotationGroupState state = Read(doc);
        // Pending is set only when a parent differed from the saved one or a layer was adopted, so
        // an unchanged document is left alone.
        if (state.Pending) Save(doc, state, true);
    }
}
