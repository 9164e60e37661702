using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using SynoFen.Licensing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell.Panel;

namespace Antlion.Shell
{
    /// <summary>
    /// Seat 3D - chairs and seated spectator targets on every seat of a built
    /// bowl. Chairs and humans are separate outputs, each generated only while
    /// something is wired to it, and each has its own Boolean switch.
    ///
    /// The spectator is a flat target whose eye mark sits on the eye point the
    /// C-value analysis measures from.
    /// </summary>
    [LicenseGated(new[] { "antlion.core" })]
    public class AntlionSeat3dComponent : AntlionComponent
    {
        // The logic type's name is kept as a constant for the debug line.
        private const string LogicTypeNameConst = nameof(Seat3dLogic);

        /// <summary>Plan from the last compute. Kept so the component can bake.</summary>
        private Seat3dPlan _plan;

        /// <summary>Merged preview meshes from the last compute, drawn by the
        /// component itself.</summary>
        private readonly List<Mesh> _previewMeshes = new List<Mesh>();

        // Bake tags. Every block this component places carries its tag as user
        // text, so a rebake finds and replaces exactly its own blocks and never
        // another instance's or a sibling component's.
        private const string BakeTagKey = "antlion_seat3d";
        // Seat addresses are written under this key only on instances whose plan entry has a
        // non-empty address.
        private const string SeatAddrKey = "antlion_seat";

        /// <summary>Definition description prefix. Managed definitions are matched
        /// by this on a rebake, so the document holds one definition per kind - not
        /// one per baked instance.</summary>
        private const string DescPrefix = "AntlionSeat3D ";

        /// <summary>8 hex chars of the compiled Seat3d logic's assembly MVID.</summary>
        private static string LogicMvid =>
            typeof(Seat3dLogic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
        /// <summary>Name prefix for baked blocks; it becomes part of a Rhino block
        /// definition name.</summary>
        private string _blockPrefix = "Antlion";

        /// <summary>Viewport extent of the previewed geometry, so a big population
        /// still gets viewport clipping right.</summary>
        private BoundingBox _previewBox = BoundingBox.Unset;

        public AntlionSeat3dComponent()
            : base("Seat 3D", "Seat 3D",
                Desc.Wrap("Puts a chair and a seated spectator target on every seat of the built bowl. Wire the Stand 3D " +
                          "Plus BRD output. The ports carry one merged preview mesh per tier so twenty thousand seats stay light; bake " +
                          "the component itself (right-click, Bake) to plant real block instances - one definition, one instance per seat" +
                          " - so the document stays light too. The spectator is a flat target whose eye mark sits exactly on the eye point " +
                          "the C-value analysis measures from."), "Antlion", "Bowl")
        {
            // The component draws its own meshes in DrawViewportMeshes (merged, one
            // per tier). The output params stay for the downstream graph; their
            // Hidden flags keep Grasshopper from component-drawing every chair and
            // every human individually on top of that.
            foreach (var p in Params.Output)
                if (p is IGH_PreviewObject po) po.Hidden = true;
        }

        // Preview-capable so the component's own meshes are drawn.
        public override bool IsPreviewCapable => true;

        // Widen the clip box to cover the (possibly large) population.
        public override BoundingBox ClippingBox
        {
            get
            {
                var b = base.ClippingBox;
                // Union grows the base box in place. Without the preview box, viewport clipping
                // would cut off seats beyond the box of the wired outputs.
                if (_previewBox.IsValid) b.Union(_previewBox);
                return b;
            }
        }

        // Shaded with the standard preview materials.
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            base.DrawViewportMeshes(args);
            // The base call runs before the guard so the output params still draw normally. The
            // component's own merged meshes are drawn only while it is neither hidden nor locked.
            if (Hidden || Locked || _previewMeshes.Count == 0) return;
            var mat = Attributes.Selected ? args.ShadeMaterial_Selected : args.ShadeMaterial;
            foreach (var m in _previewMeshes) args.Display.DrawMeshShaded(m, mat);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (Hidden || Locked || _previewMeshes.Count == 0) return;
            var col = Attributes.Selected ? args.WireColour_Selected : args.WireColour;
            foreach (var m in _previewMeshes) args.Display.DrawMeshWires(m, col);
        }

        // The panel input is registered at index 12. This index, and the Optional flags set by
        // index, rely on the registration order below.
        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Build Result", "BRD",
                "The built bowl, straight from Stand 3D Plus. Carries the 3D seat planes and tiers. " +
                "Merge several into one branch and they are seated as one bowl",
                GH_ParamAccess.list);
            pManager.AddGeometryParameter("Custom Chair Parts", "Cust Chr",
                "Your own chair geometry around the origin: X = width, Y = to the pitch, Z = up",
                GH_ParamAccess.list);
            pManager[1].Optional = true;
            pManager.AddGeometryParameter("Custom Human Parts", "Cust Hum",
                "Your own spectator geometry, modeled around the origin like Custom Chair Parts",
                GH_ParamAccess.list);
            pManager[2].Optional = true;
            pManager.AddGenericParameter("Seat Map Data", "SMD",
                "The seat map from Seat Map. Baked blocks then carry their seat address as user text",
                GH_ParamAccess.item);
            pManager[3].Optional = true;
            pManager.AddNumberParameter("Side Gap", "Side Gap",
                "Gap to the neighboring chair, taken off the seat width. 0 fills it (default " +
                Units.NormText(60.0, 2.25) + ")",
                GH_ParamAccess.item,
                Units.Norm(60.0, 2.25));
            pManager.AddNumberParameter("Depth Gap", "Depth Gp",
                "Knee room in front, taken off the seat depth. 0 fills it (default " +
                Units.NormText(60.0, 2.25) + ")",
                GH_ParamAccess.item,
                Units.Norm(60.0, 2.25));
            pManager.AddBooleanParameter("Chair", "Chair",
                "Build a chair on every seat (default true)", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Human", "Human",
                "Stand a seated spectator on every seat, eye mark on the analysis eye point (default false)",
                GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Tier Enabled", "Tiers",
                "Which tiers to build - one per tier, empty = every tier (default true)",
                GH_ParamAccess.list);
            pManager[8].Optional = true;
            // This input is never read in SolveInstance. It stays registered so saved files keep
            // their parameter layout.
            pManager.AddBooleanParameter("Merge Preview", "Merge",
                "Deprecated - no effect. Kept so older files keep loading",
                GH_ParamAccess.item, false);
            pManager.AddTextParameter("Block Prefix", "Prefix",
                "Name prefix for the baked block definitions (default Antlion)",
                GH_ParamAccess.item, "Antlion");
            pManager.AddBooleanParameter("Bake Blocks", "Bake",
                "Wire a Button to plant blocks in the Rhino document - one definition per kind, " +
                "one instance per seat",
                GH_ParamAccess.item, false);
            pManager.AddGenericParameter("Panel Values", "Panel",
                "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            pManager[12].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Chairs", "Chairs",
                "One chair solid per seat. Built only while something is wired here", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Humans", "Humans",
                "One spectator target per seat. Built only while something is wired here", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug",
                "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // All state from the last compute is reset before anything can return early. After a
            // blocked license or an exception there is then nothing stale to preview or bake.
            _plan = null;
            _previewMeshes.Clear();
            _previewBox = BoundingBox.Unset;

            // License gate. Licensed components pass through silently.
            if (GhGate.Blocked(this)) return;

            // Panel intake first, so panel-driven parameters arrive already overlaid.
            DA = PanelIntake.Wrap(this, DA, "Panel Values");

            // Count the loaded copies of the contract assembly for the debug line.
            string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            // More than one copy of the contract assembly shows up here as a count above 1 in the
            // debug line.
            int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            // The trailing 0 and -1 are passed through to BowlIntake.Read unchanged. Its second
            // return value is discarded here.
            var (buildResult, _, intakeInfo) = BowlIntake.Read(this, DA, 0, -1);

            bool chair = true;
            int chairIdx = InputIndex("Chair");
            if (chairIdx >= 0)
                DA.GetData(chairIdx, ref chair);

            bool human = false;
            int humanIdx = InputIndex("Human");
            if (humanIdx >= 0)
                DA.GetData(humanIdx, ref human);

            var customChairs = new List<GeometryBase>();
            int customChairIdx = InputIndex("Custom Chair Parts");
            if (customChairIdx >= 0) DA.GetDataList(customChairIdx, customChairs);

            var tierFlags = new List<bool>();
            int tierIdx = InputIndex("Tier Enabled");
            if (tierIdx >= 0) DA.GetDataList(tierIdx, tierFlags);

            var customHumans = new List<GeometryBase>();
            int customHumanIdx = InputIndex("Custom Human Parts");
            if (customHumanIdx >= 0) DA.GetDataList(customHumanIdx, customHumans);

            // Both gaps start from the same default as the registered inputs.
            double sideGap = Units.Norm(60.0, 2.25),
                   depthGap = Units.Norm(60.0, 2.25);
            int sideGapIdx = InputIndex("Side Gap");
            if (sideGapIdx >= 0) DA.GetData(sideGapIdx, ref sideGap);
            int depthGapIdx = InputIndex("Depth Gap");
            if (depthGapIdx >= 0) DA.GetData(depthGapIdx, ref depthGap);

            string prefix = "Antlion";
            int prefixIdx = InputIndex("Block Prefix");
            if (prefixIdx >= 0) DA.GetData(prefixIdx, ref prefix);

            bool bakeNow = false;
            int bakeIdx = InputIndex("Bake Blocks");
            if (bakeIdx >= 0)
                DA.GetData(bakeIdx, ref bakeNow);

            SeatMapData seatMap = null;
            int seatMapIdx = InputIndex("Seat Map Data");
            if (seatMapIdx >= 0)
            {
                object smv = null;
                if (DA.GetData(seatMapIdx, ref smv))
                    seatMap = Unwrap(smv) as SeatMapData;
            }

            // A blank or whitespace prefix falls back to the default, because it becomes part of a
            // Rhino block definition name.
            if (string.IsNullOrWhiteSpace(prefix)) prefix = "Antlion";
            _blockPrefix = prefix.Trim();

            // Connection gating: generate only what something reads.
            bool wantChairs  = Params.Output[0].Recipients.Count > 0;
            bool wantHumans  = Params.Output[1].Recipients.Count > 0;

            var chairs  = new List<GeometryBase>();
            var humans  = new List<GeometryBase>();
            var warnings = new List<Warning>();
            string warnsText = "";

            bool ok = false;
            string exStr = "none";
            string bakeStatus = "off";
            string perfMs = "perf_ms: n/a";
            long tAfterCore = 0;
            var swTotal = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Empty custom lists and an empty tier list are passed as null, so the logic can
                // tell "not given" apart from a list it must honour. For tiers, an empty list
                // means every tier.
                (chairs, humans, var meshes, var planOut, warnings, warnsText, perfMs) = Seat3dLogic.RunSeat3d(
                    buildResult, chair, human,
                    customChairs.Count > 0 ? customChairs : null,
                    customHumans.Count > 0 ? customHumans : null,
                    tierFlags.Count > 0 ? tierFlags : null,
                    wantChairs, wantHumans, sideGap, depthGap, seatMap);
                tAfterCore = System.Diagnostics.Stopwatch.GetTimestamp();
                _plan = planOut;
                _previewMeshes.AddRange(meshes);
                // The preview box is grown per mesh. It stays Unset when no meshes come back, and
                // ClippingBox then uses the base box alone.
                foreach (var m in meshes) _previewBox.Union(m.GetBoundingBox(false));
                ok = true;

                // Bake last: the document must end up carrying the same geometry
                // as the wired outputs.
                if (bakeNow)
                    bakeStatus = BakeBlocks(RhinoDoc.ActiveDoc, null);
            }
            catch (Exception ex)
            {
                exStr = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exStr));
            }
            swTotal.Stop();
            double computeMs = swTotal.Elapsed.TotalMilliseconds;

            string surfaceInfo;
            if (ok)
            {
                DA.SetDataList(0, chairs);
                DA.SetDataList(1, humans);
                surfaceInfo = Diag.SurfaceInfo(this, warnings);
                // The wrap time runs from the end of the core call to after the outputs and
                // warnings are set. It is in whole milliseconds, from Stopwatch ticks over
                // Frequency.
                perfMs = perfMs + " wrap=" + (((System.Diagnostics.Stopwatch.GetTimestamp() - tAfterCore) * 1000.0) / System.Diagnostics.Stopwatch.Frequency).ToString("F0");
            }
            else
            {
                // On failure the outputs are left unset, and the debug line records the failure in
                // place of warning text.
                warnsText = "FAILED (exception)";
                surfaceInfo = "SKIP(exception)";
            }

            // -------- Debug output (one string) --------
            int dbgIdx = OutputIndex("Debug");
            if (dbgIdx >= 0)
            {
                string dbgLine =
                      BuildInfra(contractCount) + " | "
                    + intakeInfo + " | "
                    + warnsText + " | "
                    + "bake=" + bakeStatus + " | "
                    + "warnings=" + surfaceInfo + " | "
                    + "compute_ms=" + computeMs.ToString("F1") + " | "
                    + perfMs + " | "
                    + "exception=" + exStr;
                Diag.SetDebug(DA, dbgIdx, dbgLine);
            }

            // Inputs are looked up by name, not by position. A -1 result leaves the local default
            // in place, so a file whose parameter list differs still solves.
            int InputIndex(string nm)
            {
                for (int i = 0; i < Params.Input.Count; i++)
                    if (Params.Input[i].Name == nm) return i;
                return -1;
            }

            int OutputIndex(string nm)
            {
                for (int i = 0; i < Params.Output.Count; i++)
                    if (Params.Output[i].Name == nm) return i;
                return -1;
            }
        }

        // ------------------------------------------------------------------
        // Baking - block instances of the CURRENT plan. One definition per kind,
        // every block tagged with this component's instance id as user text so
        // a rebake finds and replaces exactly its own blocks.
        // ------------------------------------------------------------------

        /// <summary>Something to bake = the plan, not the wired outputs. A bowl
        /// that nothing draws in the viewport (no preview wires into the outputs)
        /// is still a plan that places blocks.</summary>
        public override bool IsBakeCapable => _plan != null && _plan.inst_xf.Count > 0;

        public override void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids)
        {
            BakeGeometry(doc, null, obj_ids);
        }

        // BakeBlocks appends the new instance ids to obj_ids so Grasshopper can track them, and
        // the status line goes to the command line because a right-click bake has no Debug output
        // to report through.
        public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            string status = BakeBlocks(doc, att, obj_ids);
            RhinoApp.WriteLine("Antlion Seat 3D: " + status);
        }

        /// <summary>
        /// Clear this instance's previous blocks, then place one block per seat -
        /// one definition per kind, reused when a definition whose description
        /// carries the kind's key already exists, otherwise added under a name
        /// that is suffixed until it is free.
        /// </summary>
        private string BakeBlocks(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids = null)
        {
            var p = _plan;
            if (doc == null) return "no document";
            if (p == null || p.inst_xf.Count == 0) return "nothing to bake";
            // When the caller passes no attributes, the document defaults are used so the
            // instances still land on the current layer.
            if (att == null) att = doc.CreateDefaultAttributes();

            // 1) Clear our previous blocks - a rebake replaces, never duplicates.
            string instKey = InstanceGuid.ToString();
            var stale = new List<Guid>();
            // The ids are collected first and deleted in a second pass, so the object table is not
            // modified while it is being enumerated.
            foreach (var obj in doc.Objects)
                if (obj.Attributes.GetUserString(BakeTagKey) == instKey)
                    stale.Add(obj.Id);
            int cleared = 0;
            foreach (var id in stale)
                if (doc.Objects.Delete(id, true)) cleared++;

            // 2) Definitions: one per kind, found by the key in their description
            //    (managed prefix in front of it), so a rebake reuses the definition
            //    of identical geometry instead of stamping out a duplicate. A new
            //    definition's name is suffixed until no definition holds it.
            int defsReused = 0, defsNew = 0, defsFailed = 0;
            var defIndex = new int[p.defs.Count];
            for (int d = 0; d < p.defs.Count; d++)
            {
                var def = p.defs[d];
                defIndex[d] = -1;
                foreach (var ex in doc.InstanceDefinitions)
                {
                    if (ex == null || ex.IsDeleted) continue;
                    // The match is on the exact description, prefix plus key, and not on the name.
                    // A definition the user has renamed is still reused, and a user definition
                    // that merely shares the name is never touched.
                    if (ex.Description == DescPrefix + def.key)
                    {
                        defIndex[d] = ex.Index;
                        defsReused++;
                        break;
                    }
                }
                if (defIndex[d] < 0)
                {
                    // Any kind other than "chair" is named as a human definition.
                    string baseName = _blockPrefix + (def.kind == "chair" ? " Chair" : " Human");
                    string name = baseName;
                    int nameN = 1;
                    // The suffix starts at 2, so a taken "Antlion Chair" gives "Antlion Chair 2",
                    // then "Antlion Chair 3", and so on. The bare base name is only ever the first
                    // try.
                    while (doc.InstanceDefinitions.Find(name) != null)
                        name = $"{baseName} {++nameN}";
                    var defAtts = new List<ObjectAttributes>();
                    // Each geometry item gets its own default attributes, one per item, because
                    // Add takes the geometry and attribute lists as a matched pair.
                    for (int gIdx = 0; gIdx < def.geometry.Count; gIdx++) defAtts.Add(doc.CreateDefaultAttributes());
                    defIndex[d] = doc.InstanceDefinitions.Add(name, DescPrefix + def.key, Point3d.Origin,
                        def.geometry, defAtts);
                    if (defIndex[d] >= 0) defsNew++;
                    else defsFailed++;
                }
            }

            // 3) Place every instance with its own transform, tagged with this
            //    component's id and, when known, its seat address.
            var instAttBase = att.Duplicate();
            // The tag value is this component's InstanceGuid, which is the key step 1 deletes by.
            // Two Seat 3D components in one file therefore never clear each other's blocks.
            instAttBase.SetUserString(BakeTagKey, instKey);
            int placed = 0, placedAddr = 0, misrouted = 0;
            for (int i = 0; i < p.inst_xf.Count; i++)
            {
                int defIdx = p.inst_def[i];
                // An instance whose kind index is out of range, or whose definition failed to add,
                // is counted as misrouted and skipped. The other seats still get placed.
                if (defIdx < 0 || defIdx >= defIndex.Length || defIndex[defIdx] < 0) { misrouted++; continue; }
                var instAtt = instAttBase;
                // An address is written only when inst_addr has an entry at this index and the
                // entry is non-empty. Without a seat map, or past the end of a shorter address
                // list, the block carries only the bake tag.
                if (i < p.inst_addr.Count && p.inst_addr[i].Length > 0)
                {
                    // The shared base attributes are duplicated before the address is set, so one
                    // seat's address never leaks onto the unaddressed instances that reuse
                    // instAttBase.
                    instAtt = instAttBase.Duplicate();
                    instAtt.SetUserString(SeatAddrKey, p.inst_addr[i]);
                    placedAddr++;
                }
                var newId = doc.Objects.AddInstanceObject(defIndex[defIdx], p.inst_xf[i], instAtt);
                if (newId != Guid.Empty) { obj_ids?.Add(newId); placed++; }
            }

            doc.Views.Redraw();
            return $"defs reused {defsReused} / new {defsNew}"
                + (defsFailed > 0 ? $" / failed {defsFailed}" : "")
                + $" | cleared {cleared:N0}/{stale.Count:N0} | placed {placed:N0}/{p.inst_xf.Count:N0}"
                + (misrouted > 0 ? $" (no definition {misrouted:N0})" : "")
                + (placedAddr > 0 ? $" | addressed {placedAddr:N0}" : "");
        }

        // Strip the Grasshopper data wrapper, so the seat map data arrives whether it
        // is fed straight from Seat Map or down a parameter that re-wrapped it.
        private static object Unwrap(object o)
        {
            return o is GH_ObjectWrapper w ? w.Value : o;
        }

        private string BuildInfra(int contractCount)
        {
            return "[" + Diag.CompId(this) + " (ANTLION-SEAT3D)] mode=static | contract=" + contractCount.ToString()
                + " | logic=" + LogicTypeNameConst + " | asm_mvid=" + LogicMvid + " | vl_populate=n/a";
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-seat-3d");
        public override Guid ComponentGuid => new Guid(0x8f4b2a6e, 0x1d73, 0x4c98, 0xb5, 0xe2, 0x0a, 0x9d, 0x6c, 0x31, 0x7f, 0x84);
    }
}
