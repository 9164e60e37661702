// Stand-in for Grasshopper (not the real library): the component - its parameters, the solve that
// collects inputs and runs SolveInstance once per iteration, and the data access it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public abstract class GH_Component : GH_ActiveObject, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => Params.Output.Any(p => p is IGH_PreviewObject);
        /// <summary>
        /// In this stub the clipping box is always empty, unlike Grasshopper, whose default box
        /// encloses the preview geometry of the outputs.
        /// </summary>
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        /// <summary>
        /// This stub always returns false, unlike Grasshopper, where a component can bake whenever
        /// its outputs hold geometry that can be baked.
        /// </summary>
        public virtual bool IsBakeCapable => false;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        /// <summary>
        /// In this stub this and DrawViewportMeshes draw nothing, unlike Grasshopper, whose
        /// defaults draw the preview geometry of the outputs while the component is not hidden.
        /// </summary>
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }
        public virtual void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids) => BakeGeometry(doc, null, obj_ids);
        /// <summary>
        /// In this stub this bakes nothing, unlike Grasshopper, whose default bakes the geometry of
        /// the outputs into the document.
        /// </summary>
        public virtual void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids) { }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu) => AppendAdditionalComponentMenuItems(menu);
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        /// <summary>Marks the component expired, clears its outputs and messages, and expires what its outputs feed.</summary>
        public override void ExpireSolution(bool recompute)
        {
            if (!Expired)
            {
                Expired = true;
                ClearRuntimeMessages();
                foreach (var p in Params.Output) p.ExpireSolution(false);
            }
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        /// <summary>
        /// Collects the inputs, then runs SolveInstance once per iteration. A required input with
        /// no data stops the solve with a warning; an exception becomes an error message.
        /// </summary>
        internal override void Compute()
        {
            foreach (var p in Params.Input) ((IGH_ParamData)p).CollectData();
            foreach (var p in Params.Output) { p.ClearData(); ((GH_DocumentObject)p).Expired = false; }
            if (Locked) return;
            var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileData.IsEmpty);
            if (missing != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
                return;
            }
            BeforeSolveInstance();
            try { new GH_DataAccess(this).Run(SolveInstance); }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
            AfterSolveInstance();
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
            return true;
        }

        /// <summary>Reads the saved ports back by position.</summary>
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            for (int i = 0; i < Params.Input.Count; i++) { var c = reader.FindChunk("param_input", i); if (c != null) Params.Input[i].Read(c); }
            for (int i = 0; i < Params.Output.Count; i++) { var c = reader.FindChunk("param_output", i); if (c != null) Params.Output[i].Read(c); }
            return true;
        }

        public abstract class GH_ParamManager
        {
            protected readonly GH_Component m_owner;
            protected GH_ParamManager(GH_Component owner) { m_owner = owner; }
            protected abstract List<IGH_Param> Target { get; }

            public IGH_Param this[int index] => Target[index];

            public int AddParameter(IGH_Param param)
            {
                ((GH_DocumentObject)param).Parent = m_owner;
                Target.Add(param);
                return Target.Count - 1;
            }

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name; param.NickName = nickname; param.Description = description; param.Access = access;
                return AddParameter(param);
            }

            public void HideParameter(int index) { if (Target[index] is IGH_PreviewObject p) p.Hidden = true; }

            protected int Add<P>(P param, string name, string nickname, string description, GH_ParamAccess access, object[] defaults) where P : IGH_Param
            {
                int i = AddParameter(param, name, nickname, description, access);
                if (defaults != null) ((IGH_PersistentData)param).SetPersistentData(defaults);
                return i;
            }
        }

        /// <summary>Registers inputs; a value given with a parameter becomes its persistent default.</summary>
        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner) { }
            protected override List<IGH_Param> Target => m_owner.Params.Input;

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, new object[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, new object[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, new object[] { @default });
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, new object[] { @default });
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Colour(), name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default) => Add(new Param_Colour(), name, nickname, description, access, new object[] { @default });
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) => Add(new Param_Point(), name, nickname, description, access, new object[] { @default });
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(), name, nickname, description, access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => Add(new Param_Plane(), name, nickname, description, access, new object[] { @default });
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Line(), name, nickname, description, access, null);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access, null);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Brep(), name, nickname, description, access, null);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access, null);
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner) { }
            protected override List<IGH_Param> Target => m_owner.Params.Output;

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Number(), name, nickname, description, access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Integer(), name, nickname, description, access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Boolean(), name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_String(), name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Colour(), name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Point(), name, nickname, description, access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Plane(), name, nickname, description, access, null);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Line(), name, nickname, description, access, null);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Curve(), name, nickname, description, access, null);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Brep(), name, nickname, description, access, null);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Geometry(), name, nickname, description, access, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_GenericObject(), name, nickname, description, access, null);
        }
    }

    /// <summary>A component's inputs and outputs.</summary>
    public class GH_ComponentParamServer
    {
        private readonly GH_Component _owner;
        internal GH_ComponentParamServer(GH_Component owner) { _owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public int IndexOfInputParam(string name) => Input.FindIndex(p => p.Name == name);
        public int IndexOfOutputParam(string name) => Output.FindIndex(p => p.Name == name);

        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);

        public bool RegisterOutputParam(IGH_Param param, int index)
        {
            ((GH_DocumentObject)param).Parent = _owner;
            Output.Insert(index, param);
            return true;
        }

        public bool UnregisterOutputParameter(IGH_Param param)
        {
            if (!Output.Remove(param)) return false;
            foreach (var r in param.Recipients.ToList()) r.RemoveSource(param);
            return true;
        }

        public void OnParametersChanged() => _owner.Attributes.ExpireLayout();
    }
}
