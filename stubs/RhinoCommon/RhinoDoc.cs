// Stand-in for Rhino's document (RhinoDoc): its tables, its events and its undo records.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; DocumentSerialNumber = doc.RuntimeSerialNumber; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
    }

    public sealed class RhinoDoc
    {
        static readonly List<RhinoDoc> open = new List<RhinoDoc>();
        static uint serials;

        /// <summary>One step of undo: what puts each change of it back, in the order the changes were made.</summary>
        sealed class UndoRecord
        {
            public uint Serial;
            public string Name;
            public readonly List<Action> Undo = new List<Action>();
        }

        readonly List<UndoRecord> undos = new List<UndoRecord>(), redos = new List<UndoRecord>();
        UndoRecord recording;
        uint records;
        bool undoing;

        RhinoDoc()
        {
            RuntimeSerialNumber = ++serials;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            NamedViews = new NamedViewTable(this);
            Strings = new StringTable(this);
            Views = new ViewTable(this);
            Layers.AddDefault();
        }

        public static RhinoDoc ActiveDoc { get; private set; }
        public static RhinoDoc[] OpenDocuments() => open.ToArray();
        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => open.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public NamedViewTable NamedViews { get; }
        public StringTable Strings { get; }
        public ViewTable Views { get; }
        public string Path => null;
        public string Name => "Untitled";
        public bool Modified { get; set; }
        public bool UndoRecordingEnabled { get; set; } = true;
        /// <summary>
        /// Fixed at 0.001 and read-only here, whereas RhinoCommon's ModelAbsoluteTolerance is the
        /// document's own setting and can be set.
        /// </summary>
        public double ModelAbsoluteTolerance => 0.001;
        /// <summary>
        /// Always millimeters and read-only here, whereas RhinoCommon's ModelUnitSystem is the
        /// document's own setting and can be set.
        /// </summary>
        public UnitSystem ModelUnitSystem => UnitSystem.Millimeters;

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> PurgeRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;

        /// <summary>Opens a record that gathers the changes up to EndUndoRecord into one step; 0 when one is already open or recording is off.</summary>
        public uint BeginUndoRecord(string description)
        {
            if (recording != null || !UndoRecordingEnabled) return 0;
            recording = new UndoRecord { Serial = ++records, Name = description };
            return recording.Serial;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (recording == null || recording.Serial != undoRecordSerialNumber) return false;
            if (recording.Undo.Count > 0)
            {
                undos.Add(recording);
                redos.Clear();
            }
            recording = null;
            return true;
        }

        /// <summary>A change to one of the tables: the document is modified, and what undoes it joins the open record.</summary>
        internal void Changed(Action undo)
        {
            Modified = true;
            if (recording != null && UndoRecordingEnabled) recording.Undo.Add(undo);
        }

        /// <summary>Undoes (or redoes) the last step; undoing it records the step that redoes it.</summary>
        internal bool Undo(bool redo)
        {
            List<UndoRecord> from = redo ? redos : undos, to = redo ? undos : redos;
            if (from.Count == 0 || recording != null || undoing)
            {
                RhinoApp.WriteLine(redo ? "Nothing to redo." : "Nothing to undo.");
                return false;
            }
            UndoRecord step = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            RhinoApp.WriteLine((redo ? "Redoing " : "Undoing ") + step.Name);
            recording = new UndoRecord { Serial = ++records, Name = step.Name };
            undoing = true;
            try { for (int i = step.Undo.Count - 1; i >= 0; i--) step.Undo[i](); }
            finally
            {
                undoing = false;
                to.Add(recording);
                recording = null;
            }
            Views.Redraw();
            return true;
        }

        internal static RhinoDoc Create()
        {
            var doc = new RhinoDoc();
            open.Add(doc);
            ActiveDoc = doc;
            return doc;
        }

        internal void Close()
        {
            Report.Raise(CloseDocument, this, new DocumentEventArgs(this), "RhinoDoc.CloseDocument");
            open.Remove(this);
            if (ActiveDoc == this) ActiveDoc = open.LastOrDefault();
        }

        internal enum ObjectEvent { Add, Delete, Undelete, Purge }

        internal static void Raise(ObjectEvent kind, RhinoObject obj)
        {
            EventHandler<RhinoObjectEventArgs> handler = kind == ObjectEvent.Add ? AddRhinoObject : kind == ObjectEvent.Delete ? DeleteRhinoObject
                : kind == ObjectEvent.Undelete ? UndeleteRhinoObject : PurgeRhinoObject;
            Report.Raise(handler, obj.Document, new RhinoObjectEventArgs(obj), "RhinoDoc." + kind + "RhinoObject");
            obj.Document.Views.Redraw();
        }

        internal static void Raise(RhinoObject obj, ObjectAttributes old, ObjectAttributes now)
        {
            Report.Raise(ModifyObjectAttributes, obj.Document, new RhinoModifyObjectAttributesEventArgs(obj, old, now), "RhinoDoc.ModifyObjectAttributes");
            obj.Document.Views.Redraw();
        }

        internal static void Raise(LayerTableEventArgs e)
        {
            Report.Raise(LayerTableEvent, e.Document, e, "RhinoDoc.LayerTableEvent");
            e.Document.Views.Redraw();
        }
    }
}
