/*
 * Turns a 2D seat layout and optional stand solids into a 3D bowl by handing them, with per-tier
 * enable flags and a deck mode, to Build001Logic.RunBuild001. It publishes the bowl object,
 * per-tier trees of stand, aisle and deck breps, and a one-line diagnostic string. After a solve
 * that completes, the breps are meshed for preview through a static, size-capped cache keyed by
 * meshing settings and brep signature, and are also gathered for an edge-wire cache. The solve
 * only marks the preview dirty; the first viewport draw call merges the meshes into chunks,
 * rebuilds the wires and computes the box that ClippingBox reports. Value lists wired into the
 * deck-mode input are rewritten to the contract labels when the component is added and on every
 * solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;
using Antlion.Contract;
using SynoFen.Licensing;
using Antlion.Logic;

namespace Antlion.Shell
{
    [LicenseGated(new[] { "antlion.core" })]
    public class AntlionBuild001Component : AntlionComponent
    {
        // The display name starts with two hair-space characters before the visible text, while
        // the nickname is the plain text.
        public AntlionBuild001Component()
            : base(
                "\u200A\u200AStand 3D Plus",
                "Stand 3D Plus",
                Desc.Wrap("Builds the 3D bowl: cuts the stand solids with everything the 2D chain decided — shape cuts, entrance openings, vomitories — and lifts the seats and aisle steps to their real tread heights."),
                "Antlion",
                "Bowl")
        {
        }

        // Places the component in the fourth exposure group of its subcategory panel.
        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        // const string: literal is baked into Debug output
        private const string LogicTypeNameConst = nameof(Build001Logic);

        // Compile-in version probe: the Logic assembly's own MVID (assemblies carry
        // no git SHA; MVID is what actually identifies loaded code).
        private static string LogicMvid =>
            typeof(Build001Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);

        // Outcome of the latest PopulateValueLists call, either OK with the number of lists
        // rewritten or FAIL with the exception type and message; BuildInfra appends it to Debug.
        private string _lastVlPopulate = "n/a";
        // Flat list of the current build's meshes, rebuilt by RebuildPreviewMeshes; it holds
        // references to the arrays' meshes stored in PvCache.
        private readonly List<Mesh> _pvMeshes = new List<Mesh>();
        // Reset to "doc" at the start of each RebuildPreviewMeshes and reported in Debug as
        // preview=.
        private string _pvMeshParamSource = "doc"; // "doc"|"fallback"|"fallback(exception)"
        // Output of MergePreviewMeshes and the only list DrawViewportMeshes shades.
        private readonly List<Mesh> _pvDraw = new List<Mesh>(); // merged for drawing
        // True means _pvDraw, _pvWires and _pvBox are stale; it starts true so the first draw
        // merges, and only MergePreviewMeshes clears it.
        private bool _pvDirty = true;
        // Stays Unset until a merge finds at least one valid mesh box; ClippingBox ignores it
        // while Unset.
        private BoundingBox _pvBox = BoundingBox.Unset;
        // Pressure-valve: cap the cache so a wild session of mode switching can't grow
        // memory without bound. Evicting everything is rare and self-healing.
        private const int PvCap = 8000;

        // Count cap says nothing about bytes.
        private const long PvByteCap = 384L << 20; // 384 MiB
        // Static, so one lock serves every instance; it guards PvCache, PvWireCache and both byte
        // counters.
        private static readonly object PvLock = new object();              // concurrent multi-doc solves
        // Shared across all instances; an empty array marks a brep that failed to mesh, so it
        // counts as a hit later and is not meshed again.
        private static readonly Dictionary<string, Mesh[]> PvCache = new Dictionary<string, Mesh[]>();
        // Estimated with MeshBytes and zeroed on each wholesale clear; Debug shows it in MiB by
        // shifting right 20 bits.
        private static long _pvBytes;

        // Per-rebuild counters: breps whose meshing threw, returned null or gave no meshes;
        // _pvTotal counts non-null breps seen, _pvMiss the cache misses.
        private int _pvFail;
        private int _pvTotal;
        private int _pvMiss;
        // Milliseconds spent in the latest RebuildPreviewMeshes, including cache lookups.
        private long _pvMeshMs;
        // Merge once per preview change instead of on every frame, and chunk the
        // merge so no single mesh carries an oversized edge buffer.
        private const int MergeFaceCap = 200000;
        // Set only by MergePreviewMeshes, which runs at draw time, after the solve that reports
        // it.
        private double _pvMergeMs;

        // Per-brep meshes are memoised too: the merge copies ALL meshes on any
        // change, but at least the meshing is skipped for the unchanged ones.

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Read by index 0 in SolveInstance, as Seat Result is by index 1, so these two must
            // stay first and in this order.
            pManager.AddGenericParameter("Stand Body", "SBD", "The raw stand solids from Stand 3D. Unwired = rebuilt from the rings - rougher, and those bodies come out open, not closed solids", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddGenericParameter("Seat Result", "SRD", "The 2D layout to build. Wire from Seat, or from Cut once you have cut the bowl", GH_ParamAccess.item);
            pManager[1].Optional = true;
            // PopulateValueLists finds this input by this exact name to rewrite its value-list
            // sources.
            pManager.AddIntegerParameter("Wheelchair Deck Mode", "▾ Deck", "0 = INTEGRAL, cast into the tier body. 1 = PLATFORM, a separate deck on top (default 0)", GH_ParamAccess.item, 0);
            // Unwired gives an empty list, which is passed unchanged to RunBuild001.
            pManager.AddBooleanParameter("Tier Enabled", "Tiers", "Which tiers to build - one per tier, empty = every tier (default true)", GH_ParamAccess.list);
            pManager[3].Optional = true;
            // PanelIntake.Wrap looks this input up by name, so the name must match the string
            // passed in SolveInstance.
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance finds every output by name; an output whose name no longer matches is
            // silently skipped.
            pManager.AddGenericParameter("Build Result", "BRD", "The 3D bowl as one object. Wire into Rail 3D", GH_ParamAccess.item);
            pManager.AddBrepParameter("Stand Breps", "Bodies", "One branch per tier. A tier with vomitories is left open at the void - not an error", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Aisles 3D", "Aisles 3D", "One branch per tier. Aisle steps as solids, raised to read as a real staircase", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Wheelchair Decks", "♿ Decks", "One branch per tier. Only filled in PLATFORM mode or when an INTEGRAL merge failed", GH_ParamAccess.tree);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Outside a solve the lists can be expired at once, so no solution is scheduled.
        PopulateValueLists(scheduleExpire: false);
    }

    // Reads inputs, runs the build inside a try, and on success fills outputs and rebuilds the
    // preview caches; the Debug output is written in both outcomes.
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // License gate — blocks solve + deactivates data flow when unlicensed.
        // LicenseGated alone only gates UI presentation; this gates computation.
        if (SynoFen.Licensing.GhGate.Blocked(this)) return;
        // All later reads go through the accessor returned here, which is why DA is replaced
        // before any GetData.
        DA = Panel.PanelIntake.Wrap(this, DA, "Panel Values");
        // During a solve the lists are expired through a solution scheduled 10 ms later rather
        // than immediately.
        PopulateValueLists(scheduleExpire: true);
        var contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
        // Counts loaded assemblies whose simple name matches the Contract assembly's; a count
        // above 1 shows more than one copy is loaded, since type casts only work against one of
        // them.
        int contractCount = AppDomain.CurrentDomain.GetAssemblies()
            .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

        // Linear search by parameter name; returns -1 when no parameter has that name.
        int OutputIndex(string nm)
        {
            for (int i = 0; i < Params.Output.Count; i++)
                if (Params.Output[i].Name == nm) return i;
            return -1;
        }
        int InputIndex(string nm)
        {
            for (int i = 0; i < Params.Input.Count; i++)
                if (Params.Input[i].Name == nm) return i;
            return -1;
        }
        // A name with no matching output is ignored rather than raising an error.
        void SetTree(string nm, IGH_Structure tree)
        {
            var ix = OutputIndex(nm);
            if (ix >= 0) DA.SetDataTree(ix, tree);
        }

        // Inputs are read as goo and unwrapped via ScriptVariable, then cast to the
        // Contract types; a wire carrying some other type leaves the result null.
        StandResult standBody = null;
        IGH_Goo standBodyGoo = null;
        if (DA.GetData(0, ref standBodyGoo) && standBodyGoo != null)
            standBody = standBodyGoo.ScriptVariable() as StandResult;
        SeatResult seatResult = null;
        IGH_Goo seatResultGoo = null;
        if (DA.GetData(1, ref seatResultGoo) && seatResultGoo != null)
            seatResult = seatResultGoo.ScriptVariable() as SeatResult;
        // Diag for the input gate: which non-null wire failed the cast.
        var standBodyTypeName = standBodyGoo != null && standBody == null ? standBodyGoo.TypeName : null;
        var seatTypeName = seatResultGoo != null && seatResult == null ? seatResultGoo.TypeName : null;

        List<bool> enabled = new List<bool>();
        {
            var tierEnabledIdx = InputIndex("Tier Enabled");
            if (tierEnabledIdx >= 0)
                DA.GetDataList(tierEnabledIdx, enabled);
        }
        // Stays 0 when the input is missing or unread.
        int wcDeckMode = 0;
        {
            var deckModeIdx = InputIndex("Wheelchair Deck Mode");
            if (deckModeIdx >= 0)
                DA.GetData(deckModeIdx, ref wcDeckMode);
        }

        BuildResult result = null;
        var standBreps = new List<Brep>();
        var aisleBreps = new List<Brep>();
        var wheelchairBreps = new List<Brep>();
        var aisleTierIds = new List<int>();
        var wcTierIds = new List<int>();
        List<string> warnings = new List<string>();
        var debugLines = new List<string>();
        string debugInfo = "";
        bool built = false;
        string exMsg = "none";
        var buildTimer = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // A mismatched Seat Result skips RunBuild001, so result stays null, the brep lists
            // stay empty and every tree below is built with a tier count of 0.
            if (seatTypeName != null)
            {
                warnings = new List<string> { $"[MISMATCH] Seat Result received {seatTypeName} - no output. Wire the Seat Result output of Seat, Cut or Opening Cut." };
                debugInfo = "wrong input type";
            }
            else
            {
                (result, standBreps, _, _,
                    aisleBreps, aisleTierIds, wheelchairBreps,
                    (wcTierIds, warnings, debugInfo, debugLines)) =
                    Build001Logic.RunBuild001(
                        seatResult,
                        enabled,
                        standBody,
                        wcDeckMode);
            }
            // Inserted at the front so this warning comes first, in both the mismatch and the
            // normal branch.
            if (standBodyTypeName != null)
                warnings.Insert(0,
                    $"Stand Body received {standBodyTypeName} - it was ignored and the body is rebuilt from the rings (open, not closed solids). " +
                    $"Wire the Stand Body output of Stand 3D (or Assemble Bowl).");
            // Only reached when both steps finished, so any exception leaves built false and skips
            // every output except Debug.
            built = true;
        }
        catch (Exception ex)
        {
            exMsg = ex.GetType().Name + ": " + ex.Message;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exMsg));
        }

        // The timer covers only the try block, not output filling or preview meshing.
        buildTimer.Stop();
        var computeMs = buildTimer.Elapsed.TotalMilliseconds;
        var surfaceInfo = "warnings=SKIP(exception)";
        if (built)
        {
            if (result != null)
            {
                var bIdx = OutputIndex("Build Result");
                if (bIdx >= 0) DA.SetData(bIdx, new GH_ObjectWrapper(result));
            }
            // Falls back to 0 when the result, its seat result or its sections are null.
            int standTierCount = result?.seat_result?.sections?.Count ?? 0;
            // Stand breps carry their tier ids from result.stand_tier, while aisles and decks use
            // the id lists returned alongside them.
            SetTree("Stand Breps", TierTree.Breps(standBreps, result?.stand_tier, standTierCount));
            SetTree("Aisles 3D", TierTree.Breps(aisleBreps, aisleTierIds, standTierCount));
            SetTree("Wheelchair Decks", TierTree.Breps(wheelchairBreps, wcTierIds, standTierCount));
            // Replaces the SKIP placeholder with the summary Diag.Surface returns after reporting
            // the warnings.
            surfaceInfo = Diag.Surface(this, warnings);
            Diag.DumpDbg(this, debugLines, debugInfo);

            // Both calls take the same three lists; meshes are built now, while wires are only
            // built from _pvBreps at the next merge.
            RebuildPreviewMeshes(standBreps, aisleBreps, wheelchairBreps);
            CollectPreviewBreps(standBreps, aisleBreps, wheelchairBreps);
            var pvFaces = 0; foreach (var pm in _pvMeshes) pvFaces += pm?.Faces.Count ?? 0;
            // draws, wires and merge_ms come from the latest merge, which runs at draw time, so
            // after a new solve they describe the previous one.
            debugInfo += " | preview=" + _pvMeshParamSource + " parts=" + _pvMeshes.Count
                       + " cache_mb=" + (_pvBytes >> 20) + " draws=" + _pvDraw.Count + " faces=" + pvFaces + " wires=" + _pvWires.Count + " merge_ms=" + _pvMergeMs.ToString("F0") + " mesh_ms=" + _pvMeshMs
                       + " remesh=" + _pvMiss + "/" + _pvTotal
                       + (_pvFail > 0 ? " mesh_fail=" + _pvFail + "/" + _pvTotal : "");
        }
        else
        {
            debugInfo = "build=SKIP(exception)";
            // Emptying both lists and marking dirty makes the next draw merge nothing, leaving no
            // wires, no shaded meshes and an Unset box.
            _pvMeshes.Clear(); _pvBreps.Clear(); _pvDirty = true;
        }

        int debugIdx = OutputIndex("Debug");
        if (debugIdx >= 0)
            Diag.SetDebug(DA, debugIdx,
                $"{BuildInfra(contractCount)} | {debugInfo} | compute_ms={computeMs:F1} | {surfaceInfo} | exception={exMsg}");
    }

        // Value-list options come from Contract.PortValueLists, never from literals here.
        private void PopulateValueLists(bool scheduleExpire)
        {
            // Failures are recorded in _lastVlPopulate rather than rethrown, so a value-list
            // problem never stops the solve.
            try
            {
                int wcDeckIdx = -1;
                for (int i = 0; i < Params.Input.Count; i++)
                    if (Params.Input[i].Name == "Wheelchair Deck Mode") { wcDeckIdx = i; break; }
                int populated =
                    (wcDeckIdx >= 0 ? PopulateOne(Params.Input[wcDeckIdx], PortValueLists.BuildWcDeckModeLabels, PortValueLists.BuildWcDeckModeValues, scheduleExpire) : 0);
                _lastVlPopulate = "OK(changed=" + populated + ")";
            }
            catch (Exception ex)
            {
                _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        // Only GH_ValueList sources are touched; a list is rewritten only when its item names
        // differ from names in order, so differing expressions alone cause no rewrite.
        private int PopulateOne(IGH_Param param, string[] names, string[] exprs, bool scheduleExpire)
        {
            int changed = 0;
            foreach (var src in param.Sources)
            {
                if (!(src is GH_ValueList vl)) continue;
                if (!vl.ListItems.Select(it => it.Name).SequenceEqual(names))
                {
                    vl.ListItems.Clear();
                    // Labels and expressions are paired by index, so exprs must be at least as
                    // long as names.
                    for (int i = 0; i < names.Length; i++)
                        vl.ListItems.Add(new GH_ValueListItem(names[i], exprs[i]));
                    changed++;
                    if (scheduleExpire)
                    {
                        // Without a document the callback is never scheduled and the list is not
                        // expired.
                        OnPingDocument()?.ScheduleSolution(10, doc => vl.ExpireSolution(true));
                    }
                    else
                    {
                        vl.ExpireSolution(true);
                    }
                }
            }
            return changed;
        }

        // Estimates 12 bytes per vertex (three floats) and 16 per face (four indices); for 1,000
        // vertices and 500 faces that is 12,000 + 8,000 = 20,000 bytes, ignoring normals and other
        // buffers.
        private static long MeshBytes(Mesh[] ms)
        {
            long bytes = 0L;
            foreach (var m in ms)
                if (m != null) { bytes += m.Vertices.Count * 12L; bytes += m.Faces.Count * 16L; }
            return bytes;
        }

        // Mesh the new build's breps only; unchanged breps are reused from cache.
        // Evicts once (whole-cache clear) instead of unbounded growth.
        private void RebuildPreviewMeshes(params IEnumerable<Brep>[] groups)
        {
            var pvTimer = System.Diagnostics.Stopwatch.StartNew();
            _pvMeshes.Clear();
            _pvFail = 0; _pvTotal = 0; _pvMiss = 0;
            MeshingParameters mp = null;
            _pvMeshParamSource = "doc";
            try { mp = OnPingDocument()?.PreviewCurrentMeshParameters(); }
            catch { _pvMeshParamSource = "fallback(exception)"; }
            if (mp == null) _pvMeshParamSource = "fallback";
            // Used when the document gave no preview meshing parameters.
            if (mp == null) mp = MeshingParameters.FastRenderMesh;
            // Only these four settings, rounded, enter the key; for RelativeTolerance 0.65,
            // GridAngle 0.35, MinimumEdgeLength 0.0001 and GridMinCount 16 it reads
            // mp0.65,0.35,0,16|, so changing any of them makes every brep miss.
            var modeKey = "mp"
                        + Math.Round(mp.RelativeTolerance, 4) + ","
                        + Math.Round(mp.GridAngle, 4) + ","
                        + Math.Round(mp.MinimumEdgeLength, 3) + ","
                        + mp.GridMinCount + "|";
            foreach (var g in groups)
            {
                if (g == null) continue;
                foreach (var brep in g)
                {
                    if (brep == null) continue;
                    _pvTotal++;
                    var key = modeKey + Build001Logic.BrepSig(brep);
                    // The lock is held only for the lookup; meshing happens outside it.
                    Mesh[] cached; lock (PvLock) PvCache.TryGetValue(key, out cached);
                    if (cached == null)
                    {
                        _pvMiss++;
                        try { cached = Mesh.CreateFromBrep(brep, mp); }
                        catch { cached = null; }
                        if (cached == null || cached.Length == 0) _pvFail++;
                        // Cache the failure too (null -> empty) so failed breps aren't re-meshed every solve
                        if (cached == null) cached = Array.Empty<Mesh>();
                        var bytes = MeshBytes(cached);
                        lock (PvLock)
                        {
                            // The whole cache is cleared when it already holds 8,000 entries or
                            // the new bytes would pass 384 MiB, then the new entry goes into the
                            // empty cache, so an entry larger than the cap is still stored.
                            if (PvCache.Count >= PvCap || _pvBytes + bytes > PvByteCap) { PvCache.Clear(); _pvBytes = 0L; }
                            PvCache[key] = cached;
                            _pvBytes += bytes;
                        }
                    }
                    // Empty failure arrays add nothing.
                    _pvMeshes.AddRange(cached);
                }
            }
            _pvDirty = true; // any rebuild invalidates the merged copy
            _pvMeshMs = pvTimer.ElapsedMilliseconds;
        }

        private void MergePreviewMeshes()
        {
            var t = System.Diagnostics.Stopwatch.StartNew();
            // Wires are rebuilt here so wires and meshes refresh in the same draw.
            RebuildPreviewWires();
            _pvDraw.Clear();
            var chunk = new List<Mesh>();
            int chunkFaces = 0;
            foreach (var m in _pvMeshes)
            {
                if (m == null || m.Faces.Count == 0) continue;
                chunk.Add(m);
                chunkFaces += m.Faces.Count;
                // A chunk is flushed once it reaches the cap, so it can exceed it by the last
                // mesh: 150,000 faces plus an 80,000-face mesh flush as one 230,000-face mesh, and
                // a single 300,000-face mesh forms its own chunk.
                if (chunkFaces >= MergeFaceCap) { FlushChunk(chunk); chunk.Clear(); chunkFaces = 0; }
            }
            // Flushes the remainder below the cap.
            FlushChunk(chunk);
            // Only reached when no mesh in _pvMeshes had faces.
            if (_pvDraw.Count == 0) _pvDraw.AddRange(_pvMeshes); // no merged meshes: draw individually
            _pvBox = BoundingBox.Unset;
            foreach (var m in _pvDraw)
            {
                var b = m.GetBoundingBox(false);
                if (!b.IsValid) continue;
                if (_pvBox.IsValid) _pvBox.Union(b); else _pvBox = b;
            }
            _pvDirty = false;
            _pvMergeMs = t.Elapsed.TotalMilliseconds;
        }

        // Append copies the chunk's meshes into a new mesh, leaving the cached meshes unchanged; a
        // merge with no faces is dropped.
        private void FlushChunk(List<Mesh> chunk)
        {
            if (chunk.Count == 0) return;
            var merged = new Mesh();
            merged.Append(chunk);
            if (merged.Faces.Count > 0) _pvDraw.Add(merged);
        }

        // Tolerance and minimum segment length both come from Units.L(1.0), evaluated on each
        // access.
        private static double WireTol { get { return Units.L(1.0); } }
        private static double WireMinSeg { get { return Units.L(1.0); } }
        // References to the current build's breps, filled by CollectPreviewBreps and read at draw
        // time by RebuildPreviewWires.
        private readonly List<Brep> _pvBreps = new List<Brep>();
        private readonly List<Line> _pvWires = new List<Line>();
        // The wire cache is capped like the mesh cache.
        private static long _pvWireBytes;
        // Keyed by brep signature alone, unlike PvCache, whose keys also carry the
        // meshing-settings prefix.
        private static readonly Dictionary<string, Line[]> PvWireCache = new Dictionary<string, Line[]>();

        // Skips null groups and null breps, preserving group order.
        private void CollectPreviewBreps(params IEnumerable<Brep>[] groups)
        {
            _pvBreps.Clear();
            foreach (var g in groups)
            {
                if (g == null) continue;
                foreach (var b in g)
                    if (b != null) _pvBreps.Add(b);
            }
        }

        // Edge wireframe per brep: straight edges as one line, others polylined.
        // Cached by brep signature.
        private void RebuildPreviewWires()
        {
            _pvWires.Clear();
            var edgeLines = new List<Line>();
            foreach (var brep in _pvBreps)
            {
                var wk = Build001Logic.BrepSig(brep);
                Line[] c; lock (PvLock) PvWireCache.TryGetValue(wk, out c);
                if (c == null)
                {
                    edgeLines.Clear();
                    foreach (var e in brep.Edges)
                    {
                        // Degree 1 with one span is a straight segment, so its two end points
                        // describe it fully.
                        if (e.Degree == 1 && e.SpanCount == 1)
                            edgeLines.Add(new Line(e.PointAtStart, e.PointAtEnd));
                        else
                        {
                            // Angle tolerance is 2 degrees in radians (about 0.0349) and a maximum
                            // length of 0 sets no upper limit on segment length.
                            var pl = e.ToPolyline(WireTol, 2.0 * Math.PI / 180.0, WireMinSeg, 0.0);
                            // Falls back to a single chord when conversion fails or gives fewer
                            // than two points.
                            if (pl != null && pl.TryGetPolyline(out var poly) && poly.Count >= 2)
                                for (int i = 0; i + 1 < poly.Count; i++)
                                    edgeLines.Add(new Line(poly[i], poly[i + 1]));
                            else
                                edgeLines.Add(new Line(e.PointAtStart, e.PointAtEnd));
                        }
                    }
                    c = edgeLines.ToArray();
                    // For 1,000 lines this estimates 48,000 bytes.
                    var wb = c.Length * 48L; // Point3d x2 = 48 bytes
                    lock (PvLock)
                    {
                        // Same eviction rule and caps as the mesh cache, counted separately.
                        if (PvWireCache.Count >= PvCap || _pvWireBytes + wb > PvByteCap) { PvWireCache.Clear(); _pvWireBytes = 0L; }
                        PvWireCache[wk] = c;
                        _pvWireBytes += wb;
                    }
                }
                _pvWires.AddRange(c);
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Locked || Hidden) return;
            // Whichever draw method runs first performs the merge; the other finds it clean.
            if (_pvDirty) MergePreviewMeshes();
            var c = (Attributes != null && Attributes.Selected)
                ? args.WireColour_Selected
                : args.WireColour;
            args.Display.DrawLines(_pvWires, c);
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                var box = base.ClippingBox;
                // _pvBox comes from the latest merge, which runs during drawing.
                if (!Locked && !Hidden && _pvBox.IsValid) box.Union(_pvBox);
                return box;
            }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (Locked || Hidden) return;
            if (_pvDirty) MergePreviewMeshes();
            var mat = (Attributes != null && Attributes.Selected)
                ? args.ShadeMaterial_Selected
                : args.ShadeMaterial;
            foreach (var m in _pvDraw)
                args.Display.DrawMeshShaded(m, mat);
        }

        private string BuildInfra(int contractCount)
        {
            // Forms the leading Debug segment: component id, contract copy count, logic type name,
            // the first eight hex digits of the Logic module version id and the value-list
            // outcome.
            return $"[{Diag.CompId(this)} (ANTLION-BUILD-001)] mode=static " +
                   $"| contract={contractCount} | logic={LogicTypeNameConst} " +
                   $"| asm_mvid={LogicMvid} | vl_populate={_lastVlPopulate}";
        }

        protected override Bitmap Icon => IconLoader.Load("bowl-stand-3d-plus");

        // Grasshopper matches saved components to this class by this id, so changing it stops
        // files containing the component from loading it.
        public override Guid ComponentGuid => new Guid("f2a8c4e0-5b1d-4c37-9e86-3d7a0b9f6c25");
    }
}
