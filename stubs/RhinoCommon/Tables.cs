// Stand-in for Rhino's document tables (Rhino.DocObjects.Tables): objects, layers, named views, strings and views, each change with its event and undo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index) { Document = doc; EventType = type; LayerIndex = index; }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Geometry.Point(point), attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);

        /// <summary>A copy of the attributes goes with the object; a missing or taken id is replaced by a new one.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.GetBoundingBox(false).IsValid) return Guid.Empty;
            ObjectAttributes kept = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };
            if (kept.ObjectId == Guid.Empty || FindId(kept.ObjectId) != null) kept.ObjectId = Guid.NewGuid();
            if (kept.LayerIndex < 0 || kept.LayerIndex >= doc.Layers.Count || doc.Layers[kept.LayerIndex].IsDeleted) kept.LayerIndex = doc.Layers.CurrentLayerIndex;
            var obj = new RhinoObject(doc, geometry, kept);
            objects.Add(obj);
            doc.Changed(() => Delete(obj, true, true));
            RhinoDoc.Raise(RhinoDoc.ObjectEvent.Add, obj);
            return obj.Id;
        }

        /// <summary>Deleted objects are found too, until they are purged.</summary>
        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet, false);

        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            if (obj == null || obj.IsDeleted || obj.Document != doc || obj.IsLocked && !ignoreModes) return false;
            obj.IsDeleted = true;
            obj.Selected = 0;
            doc.Changed(() => Undelete(obj));
            RhinoDoc.Raise(RhinoDoc.ObjectEvent.Delete, obj);
            return true;
        }

        internal bool Undelete(RhinoObject obj)
        {
            if (!obj.IsDeleted) return false;
            obj.IsDeleted = false;
            doc.Changed(() => Delete(obj, true, true));
            RhinoDoc.Raise(RhinoDoc.ObjectEvent.Undelete, obj);
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);

        /// <summary>The object takes a copy of the new attributes; its id stays its own.</summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || obj.IsDeleted || obj.Document != doc) return false;
            ObjectAttributes old = obj.Attributes, kept = newAttributes.Duplicate();
            kept.ObjectId = old.ObjectId;
            if (kept.LayerIndex < 0 || kept.LayerIndex >= doc.Layers.Count) kept.LayerIndex = old.LayerIndex;
            obj.Attributes = kept;
            if (kept.Mode != ObjectMode.Normal) obj.Selected = 0;
            doc.Changed(() => ModifyAttributes(obj, old, true));
            RhinoDoc.Raise(obj, old, kept);
            return true;
        }

        public bool Show(Guid objectId, bool ignoreLayerMode) => Mode(objectId, ObjectMode.Normal);
        public bool Hide(Guid objectId, bool ignoreLayerMode) => Mode(objectId, ObjectMode.Hidden);

        bool Mode(Guid objectId, ObjectMode mode)
        {
            RhinoObject obj = FindId(objectId);
            if (obj == null || obj.IsDeleted) return false;
            if (obj.Attributes.Mode == mode) return true;
            ObjectAttributes changed = obj.Attributes.Duplicate();
            changed.Mode = mode;
            return ModifyAttributes(obj, changed, true);
        }

        /// <summary>Only objects shown on screen can be selected.</summary>
        public bool Select(Guid objectId)
        {
            RhinoObject obj = FindId(objectId);
            if (obj == null || !obj.Visible) return false;
            // No selection event is raised here, whereas Rhino raises RhinoDoc.SelectObjects when
            // an object becomes selected.
            obj.Selected = 1;
            return true;
        }

        public int UnselectAll()
        {
            int count = objects.Count(o => o.Selected != 0);
            // No deselection event is raised here, whereas Rhino raises
            // RhinoDoc.DeselectAllObjects when the selection is cleared.
            foreach (RhinoObject obj in objects) obj.Selected = 0;
            return count;
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => objects.Where(settings.Takes).ToList();

        /// <summary>Objects whose attributes hold the key with a value matching the pattern (* any run, ? any one character).</summary>
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive, bool searchGeometry, bool searchAttributes, ObjectEnumeratorSettings filter)
        {
            // searchGeometry is ignored and only attribute user strings are searched, whereas
            // RhinoCommon also searches the geometry's user strings when it is true.
            if (!searchAttributes) return new RhinoObject[0];
            var pattern = new Regex("^" + Regex.Escape(value ?? "").Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                caseSensitive ? RegexOptions.Singleline : RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return GetObjectList(filter).Where(o => o.Attributes.GetUserString(key) is string found && pattern.IsMatch(found)).ToArray();
        }

        /// <summary>The box around every object in the model that is not deleted.</summary>
        public BoundingBox BoundingBox
        {
            get
            {
                BoundingBox box = BoundingBox.Empty;
                foreach (RhinoObject obj in this) box.Union(obj.Geometry.GetBoundingBox(false));
                return box;
            }
        }

        public IEnumerator<RhinoObject> GetEnumerator() => objects.Where(o => !o.IsDeleted).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc doc;
        readonly List<Layer> layers = new List<Layer>();
        int current;

        internal LayerTable(RhinoDoc doc) { this.doc = doc; }

        /// <summary>Deleted layers keep their place and count.</summary>
        public int Count => layers.Count;
        public Layer this[int index] => index >= 0 && index < layers.Count ? layers[index] : null;
        public int CurrentLayerIndex => current;

        public int Add(string layerName, Color layerColor)
        {
            Layer layer = Layer.GetDefaultLayerProperties();
            layer.Name = layerName;
            layer.Color = layerColor;
            return Add(layer);
        }

        /// <summary>A copy goes into the table; an empty name or one a sibling already has is refused.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name) || layer.Name.Contains("::")) return -1;
            if (layer.ParentLayerId != Guid.Empty && ById(layer.ParentLayerId) == null) return -1;
            if (this.Any(l => l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            Layer added = layer.Copy();
            added.Table = this;
            added.Index = layers.Count;
            added.IsDeleted = false;
            if (added.Id == Guid.Empty || layers.Any(l => l.Id == added.Id)) added.Id = Guid.NewGuid();
            layers.Add(added);
            doc.Changed(() => Remove(added, false));
            RhinoDoc.Raise(new LayerTableEventArgs(doc, LayerTableEventType.Added, added.Index));
            return added.Index;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            this.FirstOrDefault(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;

        public int Find(Guid layerId, bool ignoreDeletedLayers, int notFoundReturnValue) =>
            layers.FirstOrDefault(l => l.Id == layerId && !(ignoreDeletedLayers && l.IsDeleted))?.Index ?? notFoundReturnValue;

        /// <summary>Shows the layer and every layer above it.</summary>
        public bool ForceLayerVisible(Guid layerId)
        {
            Layer layer = ById(layerId);
            if (layer == null) return false;
            for (; layer != null; layer = ById(layer.ParentLayerId)) if (!layer.IsVisible) layer.IsVisible = true;
            return true;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            Layer layer = this[layerIndex];
            if (layer == null || layer.IsDeleted) return false;
            int before = current;
            current = layerIndex;
            doc.Changed(() => SetCurrentLayerIndex(before, true));
            RhinoDoc.Raise(new LayerTableEventArgs(doc, LayerTableEventType.Current, layerIndex));
            return true;
        }

        public bool Delete(int layerIndex, bool quiet) => Remove(this[layerIndex], true);

        /// <summary>As Delete, with nothing kept to undo it.</summary>
        public bool Purge(int layerIndex, bool quiet)
        {
            bool recording = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;
            try { return Remove(this[layerIndex], true); }
            finally { doc.UndoRecordingEnabled = recording; }
        }

        /// <summary>A layer goes with the layers under it and, when asked, the objects on them; the current layer, or one above it, stays.</summary>
        bool Remove(Layer layer, bool withObjects)
        {
            if (layer == null || layer.IsDeleted || layer.Index == current || this[current].IsChildOf(layer.Index)) return false;
            foreach (Layer gone in layers.Where(l => !l.IsDeleted && (l == layer || l.IsChildOf(layer.Index))).Reverse().ToList())
            {
                if (withObjects)
                    foreach (RhinoObject obj in doc.Objects.Where(o => o.Attributes.LayerIndex == gone.Index).ToList()) doc.Objects.Delete(obj, true, true);
                gone.IsDeleted = true;
                doc.Changed(() => Undelete(gone));
                RhinoDoc.Raise(new LayerTableEventArgs(doc, LayerTableEventType.Deleted, gone.Index));
            }
            return true;
        }

        void Undelete(Layer layer)
        {
            layer.IsDeleted = false;
            doc.Changed(() => Remove(layer, false));
            RhinoDoc.Raise(new LayerTableEventArgs(doc, LayerTableEventType.Undeleted, layer.Index));
        }

        internal Layer ById(Guid id) => id == Guid.Empty ? null : layers.FirstOrDefault(l => l.Id == id && !l.IsDeleted);

        /// <summary>Whether a layer and all its parents are shown; an index outside the table counts as shown.</summary>
        internal bool Shown(int index)
        {
            for (Layer layer = this[index]; layer != null; layer = ById(layer.ParentLayerId))
                if (!layer.IsVisible) return false;
            return true;
        }

        internal void Modified(Layer layer, Layer before)
        {
            doc.Changed(() =>
            {
                Layer now = layer.Copy();
                layer.Restore(before);
                Modified(layer, now);
            });
            RhinoDoc.Raise(new LayerTableEventArgs(doc, LayerTableEventType.Modified, layer.Index));
        }

        internal void AddDefault() => layers.Add(new Layer { Name = "Default", Id = Guid.NewGuid(), Index = 0, Table = this });

        public IEnumerator<Layer> GetEnumerator() => layers.Where(l => !l.IsDeleted).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NamedViewTable : IEnumerable<ViewInfo>
    {
        readonly RhinoDoc doc;
        readonly List<ViewInfo> views = new List<ViewInfo>();

        internal NamedViewTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => views.Count;
        public ViewInfo this[int index] => views[index];

        public int FindByName(string name) => views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Saves the camera of the viewport with that id under the name, replacing a view of the same name.</summary>
        public int Add(string name, Guid viewportId)
        {
            RhinoViewport viewport = doc.Views.Select(v => v.ActiveViewport).FirstOrDefault(v => v.Id == viewportId);
            if (viewport == null || string.IsNullOrWhiteSpace(name)) return -1;
            int index = FindByName(name);
            if (index >= 0) Delete(index);
            else index = views.Count;
            Insert(index, new ViewInfo(name, new ViewportInfo(viewport)));
            return index;
        }

        public bool Delete(int index)
        {
            if (index < 0 || index >= views.Count) return false;
            ViewInfo gone = views[index];
            views.RemoveAt(index);
            doc.Changed(() => Insert(index, gone));
            return true;
        }

        void Insert(int index, ViewInfo view)
        {
            views.Insert(index, view);
            doc.Changed(() => Delete(views.IndexOf(view)));
        }

        /// <summary>Puts the named camera into the viewport, which keeps its own size.</summary>
        public bool Restore(int index, RhinoViewport viewport)
        {
            if (index < 0 || index >= views.Count || viewport == null) return false;
            return viewport.SetViewProjection(views[index].Viewport, true);
        }

        public IEnumerator<ViewInfo> GetEnumerator() => views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Text kept in the document under a section and an entry.</summary>
    public class StringTable
    {
        readonly RhinoDoc doc;
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        internal StringTable(RhinoDoc doc) { this.doc = doc; }

        public string GetValue(string section, string entry) => GetValue(section + "\\" + entry);
        public string GetValue(string key) => strings.TryGetValue(key, out string value) ? value : null;

        public string SetString(string section, string entry, string value) => SetString(section + "\\" + entry, value);

        /// <summary>Returns the value it replaces; a null value removes the key.</summary>
        public string SetString(string key, string value)
        {
            string before = GetValue(key);
            if (value == null) strings.Remove(key); else strings[key] = value;
            doc.Changed(() => SetString(key, before));
            return before;
        }
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly RhinoDoc doc;
        internal readonly List<RhinoView> Views = new List<RhinoView>();
        RhinoView active;

        internal ViewTable(RhinoDoc doc) { this.doc = doc; }

        public RhinoView ActiveView
        {
            get => active;
            set
            {
                if (value == null || value == active || !Views.Contains(value)) return;
                active = value;
                RhinoView.RaiseSetActive(value);
            }
        }

        public RhinoView Find(string mainViewportName, bool compareCase) =>
            Views.FirstOrDefault(v => string.Equals(v.MainViewport.Name, mainViewportName, compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));

        /// <summary>Every view is drawn again when the host next paints.</summary>
        public void Redraw() { foreach (RhinoView view in Views) view.Redraw(); }

        public IEnumerator<RhinoView> GetEnumerator() => Views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
