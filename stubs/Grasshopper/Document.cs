// Stand-in for Grasshopper (not the real library): the document - its objects and the solution
// that recomputes expired objects upstream first - the document server, undo records and
// Instances.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel
{
    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();
        private bool _solving;

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public GH_UndoUtil UndoUtil { get; } = new GH_UndoUtil();

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (obj is not GH_DocumentObject o || _objects.Contains(obj)) return false;
            _objects.Add(obj);
            o.Document = this;
            obj.AddedToDocument(this);
            obj.ExpireSolution(false);
            if (update) NewSolution(false);
            return true;
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly) =>
            _objects.FirstOrDefault(o => o.InstanceGuid == id)
            ?? (topLevelOnly ? null : _objects.OfType<GH_Component>().SelectMany(c => c.Params.Input.Concat(c.Params.Output)).FirstOrDefault(p => p.InstanceGuid == id));

        public T FindObject<T>(Guid id, bool topLevelOnly) where T : class, IGH_DocumentObject => FindObject(id, topLevelOnly) as T;

        public List<IGH_DocumentObject> SelectedObjects() => _objects.Where(o => o.Attributes != null && o.Attributes.Selected).ToList();

        public Rhino.Geometry.MeshingParameters PreviewCurrentMeshParameters() => new Rhino.Geometry.MeshingParameters();

        /// <summary>
        /// Solves every expired object, the objects feeding it first, then runs the callbacks
        /// scheduled meanwhile and solves again. Called while solving, it does nothing: the
        /// running solution picks the expired objects up.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            // Work posted from other threads runs at once here, so solutions are taken one at a time.
            lock (_objects)
            {
                if (_solving) return;
                if (expireAllObjects) foreach (var o in _objects.ToList()) o.ExpireSolution(false);
                _solving = true;
                try
                {
                    var done = new HashSet<GH_DocumentObject>();
                    foreach (var o in _objects.OfType<GH_DocumentObject>().ToList()) Solve(o, done);
                }
                finally { _solving = false; }
                if (_scheduled.Count == 0) return;
                var callbacks = _scheduled.ToList();
                _scheduled.Clear();
                foreach (var cb in callbacks) cb(this);
                NewSolution(false);
            }
        }

        private static void Solve(GH_DocumentObject o, HashSet<GH_DocumentObject> done)
        {
            if (!done.Add(o)) return;
            var inputs = o is GH_Component c ? c.Params.Input : o is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
            foreach (var src in inputs.SelectMany(i => i.Sources).Cast<GH_DocumentObject>())
                Solve(src.Parent ?? src, done);
            if (!o.Expired) return;
            o.Compute();
            o.Expired = false;
        }

        /// <summary>
        /// Runs the callback and solves again: after the running solution when called during one,
        /// at once otherwise. The delay is not waited for.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            if (callback != null) _scheduled.Add(callback);
            if (!_solving) NewSolution(false);
        }
    }

    public class GH_DocumentServer
    {
        private readonly List<GH_Document> _documents = new List<GH_Document>();
        public int DocumentCount => _documents.Count;
        public GH_Document get_Document(int index) => _documents[index];
    }
}

namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction
    {
        bool ExpiresDisplay { get; }
        void Undo(GH_Document doc);
        void Redo(GH_Document doc);
    }

    public abstract class GH_UndoAction : IGH_UndoAction
    {
        public virtual bool ExpiresDisplay => false;
        public void Undo(GH_Document doc) => Internal_Undo(doc);
        public void Redo(GH_Document doc) => Internal_Redo(doc);
        protected abstract void Internal_Undo(GH_Document doc);
        protected abstract void Internal_Redo(GH_Document doc);
    }

    /// <summary>Keeps the undo records of a document by name; generic and layout records carry no action.</summary>
    public class GH_UndoUtil
    {
        public List<(string Name, IGH_UndoAction Action)> Records { get; } = new List<(string, IGH_UndoAction)>();
        public Guid RecordEvent(string name, IGH_UndoAction action) { Records.Add((name, action)); return Guid.NewGuid(); }
        public Guid RecordGenericObjectEvent(string name, IGH_DocumentObject obj) => RecordEvent(name, null);
        public Guid RecordLayoutEvent(string name, IEnumerable<IGH_DocumentObject> objects) => RecordEvent(name, null);
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel;

    public static class Instances
    {
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static GH_Canvas ActiveCanvas { get; set; }
        public static void RedrawCanvas() => ActiveCanvas?.Refresh();
    }
}
