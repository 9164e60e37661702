// Stand-in for Grasshopper (not the real library): document objects, active objects with runtime
// messages and expiry, parameters with their wires and data, and the plug-in's assembly info.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_ParamKind { unknown, floating, input, output }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_ObjectResponse { Ignore, Capture, Release, Handled }

    [Flags]
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128, obscure = 65536 }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual string Version => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
    }

    public interface IGH_DocumentObject
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid ComponentGuid { get; }
        Guid InstanceGuid { get; }
        GH_Exposure Exposure { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        void NewInstanceGuid();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        void AddedToDocument(GH_Document document);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public abstract Guid ComponentGuid { get; }
        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        public IGH_Attributes Attributes
        {
            get { if (m_attributes == null) CreateAttributes(); return m_attributes; }
            set => m_attributes = value;
        }

        public abstract void CreateAttributes();
        public void NewInstanceGuid() => InstanceGuid = Guid.NewGuid();

        // The document holding this object, or for a component's parameter its component.
        internal GH_Document Document;
        internal GH_DocumentObject Parent;
        // True from the moment the object is expired until the document solves it.
        internal bool Expired = true;

        public virtual GH_Document OnPingDocument() => Parent != null ? Parent.OnPingDocument() : Document;
        public virtual void AddedToDocument(GH_Document document) { }

        public virtual void ExpireSolution(bool recompute)
        {
            Expired = true;
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        // Recomputes this object's data; the document calls it in dependency order.
        internal virtual void Compute() { }

        public void OnDisplayExpired(bool redraw) { if (redraw) Instances.RedrawCanvas(); }
        /// <summary>
        /// In this stub the undo record carries only the name and no action, so undoing it restores
        /// nothing. Grasshopper's generic object record keeps the object's saved state and brings
        /// it back on undo.
        /// </summary>
        public void RecordUndoEvent(string name) => OnPingDocument()?.UndoUtil.RecordGenericObjectEvent(name, this);

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click = null,
            Image icon = null, bool enabled = true, bool @checked = false)
        {
            var item = new ToolStripMenuItem(text, icon, click) { Enabled = enabled, Checked = @checked };
            menu.Items.Add(item);
            return item;
        }

        public static void Menu_AppendSeparator(ToolStrip menu) => menu.Items.Add(new ToolStripSeparator());

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("Name", Name ?? "");
            writer.SetString("NickName", NickName ?? "");
            writer.SetString("Description", Description ?? "");
            writer.SetGuid("InstanceGuid", InstanceGuid);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            string s = null;
            if (reader.TryGetString("Name", ref s)) Name = s;
            if (reader.TryGetString("NickName", ref s)) NickName = s;
            if (reader.TryGetString("Description", ref s)) Description = s;
            if (reader.ItemExists("InstanceGuid")) InstanceGuid = reader.GetGuid("InstanceGuid");
            return true;
        }

        public override string ToString() => Name;
    }

    /// <summary>An object that computes: it carries runtime messages and can be locked.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool Locked { get; set; }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => _messages.Add((level, text));
        public void ClearRuntimeMessages() => _messages.Clear();
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public GH_RuntimeMessageLevel RuntimeMessageLevel =>
            _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        Type Type { get; }
        string TypeName { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_ParamKind Kind { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        void ClearData();
    }

    // What the solver and the data access need from a parameter besides IGH_Param.
    internal interface IGH_ParamData
    {
        void CollectData();
        void AddData(object data, GH_Path path);
        void EnsurePath(GH_Path path);
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        Rhino.Geometry.BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewArgs
    {
        Rhino.Display.DisplayPipeline Display { get; }
        Rhino.Display.DisplayMaterial ShadeMaterial { get; }
        Rhino.Display.DisplayMaterial ShadeMaterial_Selected { get; }
        Color WireColour { get; }
        Color WireColour_Selected { get; }
    }

    /// <summary>
    /// A parameter holding goo of type T: a component's input or output, or a floating object on
    /// the canvas. An input collects its sources' data, or its own when it has no sources.
    /// </summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamData where T : class, IGH_Goo
    {
        protected readonly GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory) { Access = access; }

        public Type Type => typeof(T);
        public virtual string TypeName =>
            typeof(T).IsAbstract || typeof(T).IsInterface ? (typeof(T) == typeof(IGH_Goo) ? "Generic Data" : "Geometry")
            : ((IGH_Goo)Activator.CreateInstance(typeof(T))).TypeName;
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_ParamKind Kind =>
            Parent is GH_Component c ? (c.Params.Input.Contains(this) ? GH_ParamKind.input : GH_ParamKind.output) : GH_ParamKind.floating;
        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => _sources.Count;
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public override void CreateAttributes() =>
            m_attributes = Parent != null ? new GH_LinkedParamAttributes(this, Parent.Attributes) : new GH_FloatingParamAttributes(this);

        public void AddSource(IGH_Param source)
        {
            if (source == null || _sources.Contains(source)) return;
            _sources.Add(source);
            source.Recipients.Add(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (!_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            foreach (var s in _sources.ToList()) RemoveSource(s);
        }

        public virtual void ClearData()
        {
            m_data.Clear();
            ClearRuntimeMessages();
        }

        /// <summary>
        /// An input passes expiry to its component; anything else clears itself (when floating)
        /// and expires its recipients.
        /// </summary>
        public override void ExpireSolution(bool recompute)
        {
            if (Kind == GH_ParamKind.input) { Parent.ExpireSolution(recompute); return; }
            if (!Expired)
            {
                Expired = true;
                if (Parent == null) ClearData();
                foreach (var r in _recipients.ToList()) r.ExpireSolution(false);
            }
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        internal override void Compute() => ((IGH_ParamData)this).CollectData();

        /// <summary>
        /// Each source's paths and items are copied over as they are, source after source. No
        /// flatten, graft, reverse or simplify is applied here, unlike Grasshopper's parameters.
        /// </summary>
        void IGH_ParamData.CollectData()
        {
            ClearData();
            if (_sources.Count == 0) { CollectVolatileData_Custom(); return; }
            foreach (var s in _sources)
                foreach (var path in s.VolatileData.Paths)
                {
                    var branch = m_data.EnsurePath(path);
                    foreach (var item in s.VolatileData.get_Branch(path))
                        branch.Add(Cast(item));
                }
        }

        /// <summary>What an unwired parameter collects: nothing here, its persistent data in GH_PersistentParam.</summary>
        protected virtual void CollectVolatileData_Custom() { }

        void IGH_ParamData.AddData(object data, GH_Path path) => m_data.Append(Cast(data), path);
        void IGH_ParamData.EnsurePath(GH_Path path) => m_data.EnsurePath(path);

        // Null stays null; data that does not convert to T is reported and left out as null.
        protected T Cast(object data)
        {
            if (data == null || data is T) return (T)data;
            if (GH_Convert.ToType(data, typeof(T), out var r)) return (T)r;
            var msg = $"Data conversion failed from {(data is IGH_Goo g ? g.TypeName : data.GetType().Name)} to {TypeName}";
            (Parent as GH_ActiveObject ?? this).AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
            return null;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Access", (int)Access);
            writer.SetBoolean("Optional", Optional);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int access = 0;
            if (reader.TryGetInt32("Access", ref access)) Access = (GH_ParamAccess)access;
            bool optional = false;
            if (reader.TryGetBoolean("Optional", ref optional)) Optional = optional;
            return true;
        }
    }

    internal interface IGH_PersistentData
    {
        void SetPersistentData(params object[] values);
    }

    /// <summary>A parameter that also keeps data of its own, used while it has no sources.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentData where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access = GH_ParamAccess.item)
            : base(name, nickname, description, category, subCategory, access) { }

        public GH_Structure<T> PersistentData { get; private set; } = new GH_Structure<T>();

        /// <summary>Replaces the persistent data with the values, each cast into T, and expires.</summary>
        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            var branch = PersistentData.EnsurePath(new GH_Path(0));
            foreach (var v in values ?? new object[0])
            {
                if (v != null && !GH_Convert.ToType(v, typeof(T), out var _))
                    throw new InvalidCastException($"{v.GetType().Name} cannot be used as {TypeName} in '{Name}'");
                branch.Add(v == null ? null : Cast(v));
            }
            ExpireSolution(false);
        }

        protected override void CollectVolatileData_Custom()
        {
            foreach (var path in PersistentData.Paths) m_data.AppendRange(PersistentData.get_Branch(path), path);
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            // Persistent data is stored only as an in-memory copy, and only when the writer is a
            // GH_Chunk, so it is lost with any other writer. Grasshopper serializes each item into
            // the file.
            if (writer is GH_Chunk c) c.SetObject("PersistentData", PersistentData.Duplicate());
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader is GH_Chunk c && c.GetObject("PersistentData") is GH_Structure<T> data) PersistentData = data.Duplicate();
            return true;
        }
    }

    /// <summary>A geometry parameter: previewable, and hidden on request.</summary>
    public abstract class GH_PersistentGeometryParam<T> : GH_PersistentParam<T>, IGH_PreviewObject where T : class, IGH_Goo
    {
        protected GH_PersistentGeometryParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool Hidden { get; set; }
        public bool IsPreviewCapable => true;
        /// <summary>
        /// In this stub the clipping box is always empty and both draw methods do nothing, so no
        /// geometry is previewed. Grasshopper draws the parameter's data and bounds it.
        /// </summary>
        public Rhino.Geometry.BoundingBox ClippingBox => Rhino.Geometry.BoundingBox.Empty;
        public void DrawViewportWires(IGH_PreviewArgs args) { }
        public void DrawViewportMeshes(IGH_PreviewArgs args) { }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }
}
