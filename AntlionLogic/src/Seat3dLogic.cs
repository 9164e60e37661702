using Antlion.Contract;
using Rhino.Geometry;
using System.Diagnostics;
using System.Text;

namespace Antlion.Logic;

/// <summary>
/// Stand 3D Plus: places chair and spectator-target instances on the 3D seat
/// planes of a build result. Each instance is one def (built-in or custom),
/// planted with a transform per seat. The viewport gets one merged mesh per
/// tier, built in parallel from the def preview meshes. The result also holds
/// a seat-frame instance plan with the seat addresses, warnings, and
/// flags / perf summary strings.
/// </summary>
public static class Seat3dLogic
{
    // ---- built-in chair dimensions (def-local) ----

    private static double PanTopZ => Units.L(430);   // seat pan top face above deck, def-local

    private static double PanThk => Units.L(50);

    private static double BackTopZ => Units.L(800);

    private static double BackThk => Units.L(60);

    private static double PanMin => Units.L(200);    // minimum pan width and depth

    /// <summary>Seat back recline from vertical, degrees.</summary>
    private const double ReclineDeg = 15.0;

    /// <summary>
    /// The spectator target's half-outline, top to bottom: height offset
    /// from the eye height and half-width, both in mm.
    /// </summary>
    private static readonly (double dy, double hz)[] TargetProfile =
    {
        (+130,  20),
        (+118,  60),
        ( +95,  92),
        ( +55, 112),
        ( +10, 115),
        ( -45, 105),
        ( -85,  84),
        (-110,  73),
        (-145,  72),
        (-165,  90),
        (-185, 150),
        (-205, 200),
        (-230, 228),
        (-300, 238),
        (-430, 230),
    };

    private static double TargetBottomHalf => Units.L(218);   // half-width of the outline's bottom edge

    /// <summary>
    /// This is read once per process, so changing the variable later has no effect.
    /// </summary>
    private static readonly bool VerifyDefMesh = Environment.GetEnvironmentVariable("ANTLION_S3D_VERIFY") == "1";

    private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Compares a def's preview mesh against a mesh made from its geometry:
    /// face counts, relative area difference, bounding-box offset, closed and
    /// manifold state.
    /// </summary>
    private static string VerifyDef(string kind, Mesh? made, List<GeometryBase> geo)
    {
        if (made == null) return " " + kind + ":no-preview";
        var reference = MeshFromGeometry(geo);
        if (reference == null) return " " + kind + ":no-ref";
        double areaMade = 0, areaRef = 0;
        // Area failures leave the areas at 0 instead of aborting the verification text.
        try
        {
            areaMade = AreaMassProperties.Compute(made)?.Area ?? 0;
            areaRef = AreaMassProperties.Compute(reference)?.Area ?? 0;
        }
        catch
        {
        }

        var bbMade = made.GetBoundingBox(false);
        var bbRef = reference.GetBoundingBox(false);
        // The box offset is the larger of the two corner distances between the bounding boxes.
        double dBox = Math.Max(bbMade.Min.DistanceTo(bbRef.Min), bbMade.Max.DistanceTo(bbRef.Max));
        // -1 marks a reference with no area, so the relative difference is undefined.
        double dArea = areaRef > 0 ? Math.Abs(areaMade - areaRef) / areaRef : -1;
        return $" {kind}:faces={made.Faces.Count}/{reference.Faces.Count} d_area={dArea:P2} d_box_mm={Units.ToMm(dBox):F2} closed={(made.IsClosed ? 1 : 0)}/{(reference.IsClosed ? 1 : 0)} manifold={(made.IsManifold(true, out _, out _) ? 1 : 0)}";
    }

    // ======================================================================
    //  The GH boundary
    // ======================================================================

    /// <summary>
    /// Stand 3D Plus command path. Takes the BRD (carries seat_planes3d and the
    /// seat result with seat width / depth and the tier sections), and
    /// optionally the SMD for the seat addresses. Emits instance geometry
    /// (chairs / targets, when requested), merged per-tier preview meshes, the
    /// seat-frame plan, warnings, flags and perf text.
    /// </summary>
    public static (
        List<GeometryBase> chaird, List<GeometryBase> humand, List<Mesh> ismesh,
        Seat3dPlan sp, List<Warning> warns, string flags, string perf)
        RunSeat3d(BuildResult brd, bool chair, bool human,
                  List<GeometryBase>? customChair, List<GeometryBase>? customHuman,
                  List<bool>? tierEnabled,
                  bool emitChairObjects, bool emitHumanObjects,
                  double sideGap, double depthGap,
                  SeatMapData? smd = null)
    {
        var tPre = Stopwatch.GetTimestamp(); // perf
        var warns = new List<Warning>();
        var chaird = new List<GeometryBase>();     // instance geometry placed on the canvas
        var humand = new List<GeometryBase>();
        var ismesh = new List<Mesh>();             // viewport preview (merged tier meshes)
        var plan = new Seat3dPlan();

        if (brd == null)
        {
            warns.Add(CmapCommon.Warn("ERROR", "M601",
                "BRD is required - wire the Stand 3D Plus BRD output."));
            return (chaird, humand, ismesh, plan, warns, "no BRD", "perf_ms: n/a");
        }

        if (brd.seat_planes3d == null || brd.seat_planes3d.Count == 0)
        {
            warns.Add(CmapCommon.Warn("ERROR", "M615",
                "BRD carries no 3D seats - nothing to place. Check the Cut "
                + "span and Stand 3D Plus Tier Enabled upstream."));
            return (chaird, humand, ismesh, plan, warns, "BRD has no seats", "perf_ms: n/a");
        }

        var srd = brd.seat_result;
        if (srd == null || srd.sections.Count == 0)
        {
            warns.Add(CmapCommon.Warn("ERROR", "M602",
                "The BRD carries no Seat Result - rebuild the Seat -> "
                + "Stand 3D Plus chain."));
            return (chaird, humand, ismesh, plan, warns, "no SRD in BRD", "perf_ms: n/a");
        }

        // Negative gaps are treated as zero.
        double sg = Math.Max(0.0, sideGap), dg = Math.Max(0.0, depthGap);
        bool doChair = chair, doHuman = human;
        if (!doChair && !doHuman)
            warns.Add(CmapCommon.Warn("HINT", "M603",
                "Both chair and human are off - nothing to build. Turn one of "
                + "them on."));

        // Both values are read even when absent; MetaD falls back to the seat defaults, and the
        // M607 hint records that.
        bool hasW = brd.seat_result!.metadata != null && brd.seat_result!.metadata.ContainsKey("seat_width");
        bool hasD = brd.seat_result!.metadata != null && brd.seat_result!.metadata.ContainsKey("seat_depth");
        double sw = Cut001Logic.MetaD(brd.seat_result!.metadata, "seat_width",
            SeatLogic.SeatWidthDefault);
        double sd = Cut001Logic.MetaD(brd.seat_result!.metadata, "seat_depth",
            SeatLogic.SeatDepthDefault);
        if (!hasW || !hasD)
            // Default the seat size and say so.
            warns.Add(CmapCommon.Warn("HINT", "M607", string.Concat(
                "The Seat Result carries no seat width/depth - chairs are built at the default ",
                $"{Units.Fmt(SeatLogic.SeatWidthDefault)} x {Units.Fmt(SeatLogic.SeatDepthDefault)}",
                ". Check the Seat chain upstream.")));

        // ---- custom chair: one def for every seat ----
        bool customUsed = false;
        int customChairIdx = -1;
        if (doChair && customChair != null && customChair.Count > 0)
        {
            // The key embeds a geometry signature, so different custom parts give a different def
            // key.
            var def = new Seat3dDef { kind = "chair", key = "C|custom|" + CustomSig(customChair) };
            foreach (var gb in customChair)
            {
                // Null parts are dropped here, so def.geometry never holds a null.
                if (gb != null) def.geometry.Add(gb.Duplicate());   // the def owns its own copies of the caller's parts
            }

            if (def.geometry.Count > 0)
            {
                def.preview = MeshFromGeometry(def.geometry);
                if (def.preview == null)
                    // Bake still plants the parts as given - only the viewport is empty.
                    warns.Add(CmapCommon.Warn("HINT", "M612",
                        "Custom Chair Parts carry no surface, polysurface or "
                        + "mesh - nothing is shown in the viewport for the "
                        + "chair. Bake still plants the parts exactly as given."));
                plan.defs.Add(def);
                customChairIdx = plan.defs.Count - 1;
                customUsed = true;
            }
            else
            {
                warns.Add(CmapCommon.Warn("WARNING", "M604",
                    "Custom Chair Parts carry no usable geometry - falling back "
                    + "to the built-in chair. Supply breps or meshes modeled at "
                    + "the origin (X = seat width, Y = towards the pitch, Z = up)."));
            }
        }
        // These hints only concern the built-in chair; a custom chair ignores the gaps.
        if (doChair && !customUsed)
        {
            // This uses the tier-wide default width; individual seats can still differ.
            if (sw - sg < PanMin)
                warns.Add(CmapCommon.Warn("HINT", "M610", string.Concat(
                    $"Side Gap {Units.Fmt(sg)} leaves less than {Units.Fmt(PanMin)} of the ",
                    $"{Units.Fmt(sw)} seat width - the chair pan is clamped to its minimum size. ",
                    "Check Side Gap against the seat width.")));
            if (sd - dg < PanMin)
                warns.Add(CmapCommon.Warn("HINT", "M611", string.Concat(
                    $"Depth Gap {Units.Fmt(dg)} leaves less than {Units.Fmt(PanMin)} of the ",
                    $"{Units.Fmt(sd)} seat depth - the chair pan is clamped to its minimum size. ",
                    "Check Depth Gap against the seat depth.")));
        }

        // Built-in chair defs memoize by an integer size key (seat W/D and gaps in mm).
        var chairDefIdxByKey = new Dictionary<string, int>();

        // The key rounds the sizes to whole mm, so seats that differ by less than 0.5 mm share one
        // def. Returns -1 when chairs are off and the single custom def when one is used.
        int ChairDefIdx(double w, double dp)
        {
            if (!doChair) return -1;
            if (customUsed) return customChairIdx;
            // The recline and the trailing version tag are in the key, so a change to either gives
            // new defs instead of reusing old keys.
            string key = $"C|{Units.ToMm(w):F0}x{Units.ToMm(dp):F0}|g{Units.ToMm(sg):F0},{Units.ToMm(dg):F0}|r{ReclineDeg:F0}|v1";
            if (chairDefIdxByKey.TryGetValue(key, out int idx)) return idx;
            var cdef = new Seat3dDef { kind = "chair", key = key };
            cdef.geometry.Add(BuildChairDef(w, dp, sg, dg));
            cdef.preview = ChairDefMesh(w, dp, sg, dg);
            plan.defs.Add(cdef);
            idx = plan.defs.Count - 1;
            chairDefIdxByKey[key] = idx;
            return idx;
        }

        long tDefs = Stopwatch.GetTimestamp(); // perf

        // Human target def(s): a custom target serves every enabled tier; the
        // built-in target gets one def per distinct eye offset / seat depth.
        var humanDefOfTier = new Dictionary<int, int>();   // section index -> def index
        var humanDefIdxBySize = new Dictionary<string, int>();
        if (doHuman && customHuman != null && customHuman.Count > 0)
        {
            var def = new Seat3dDef { kind = "human", key = "H|custom|" + CustomSig(customHuman) };
            foreach (var gb in customHuman)
            {
                if (gb != null) def.geometry.Add(gb.Duplicate());
            }
            if (def.geometry.Count > 0)
            {
                def.preview = MeshFromGeometry(def.geometry);
                if (def.preview == null)
                    warns.Add(CmapCommon.Warn("HINT", "M612",
                        "Custom Human Parts carry no surface, polysurface or "
                        + "mesh - nothing is shown in the viewport for the "
                        + "spectator. Bake still plants the parts exactly as given."));
                plan.defs.Add(def);
                int cdi = plan.defs.Count - 1;
                for (int ti = 0; ti < srd.sections.Count; ti++)
                {
                    if (CmapCommon.TierOn(tierEnabled, ti))
                        humanDefOfTier[ti] = cdi;
                }
            }
            else
                warns.Add(CmapCommon.Warn("WARNING", "M608",
                    "Custom Human Parts carry no usable geometry - falling back to the built-in target outline."));
        }
        // The built-in target is built only when no custom target def was assigned: either none
        // was given, it had no usable parts, or no tier is enabled.
        if (doHuman && humanDefOfTier.Count == 0)
        {
            for (int ti = 0; ti < srd.sections.Count; ti++)
            {
                if (!CmapCommon.TierOn(tierEnabled, ti)) continue;
                var sec = srd.sections[ti];
                if (sec == null || sec.rows == null || sec.rows.Count == 0) continue;
                var (he, ve, _) = CmapCommon.EyeOffsets(sec);
                // A zero or negative eye height makes no target outline, so the tier is skipped
                // with a warning.
                if (ve <= CmapCommon.GeomTol)
                {
                    warns.Add(CmapCommon.Warn("WARNING", "M605",
                        $"Tier {ti + 1}: eye height could not be read from the section - "
                        + "no human target on this tier."));
                    continue;
                }
                // Tiers whose eye offsets round to the same mm and share the seat depth reuse one
                // target def.
                string hk = $"H|{Math.Round(Units.ToMm(he))}x{Math.Round(Units.ToMm(ve))}|d{Units.ToMm(sd):F0}|B27v1";
                if (!humanDefIdxBySize.TryGetValue(hk, out int cdi))
                {
                    var geo = BuildHumanDef(he, ve, sd);
                    if (geo == null)
                    {
                        warns.Add(CmapCommon.Warn("WARNING", "M605",
                            $"Tier {ti + 1}: the target outline could not be surfaced - "
                            + "no human target on this tier."));
                        continue;
                    }
                    var def = new Seat3dDef { kind = "human", key = hk };
                    def.geometry.Add(geo);
                    def.preview = HumanDefMesh(he, ve, sd);
                    plan.defs.Add(def);
                    cdi = plan.defs.Count - 1;
                    humanDefIdxBySize[hk] = cdi;
                }
                humanDefOfTier[ti] = cdi;
            }
        }

        long tHuman = Stopwatch.GetTimestamp(); // perf — human target def(s) built

        // ---- per-tier instance transforms (the seat-frame maths is identical for both) ----
        int nSeats = brd.seat_planes3d.Count, nSec = srd.sections.Count;
        var xfByTier = new List<Transform>[nSec];
        var addrByTier = new List<string>[nSec];
        var defByTier = new List<int>[nSec];   // chair def index (-1 = none): W and D both vary per seat
        for (int ti = 0; ti < nSec; ti++)
        {
            xfByTier[ti] = new List<Transform>();
            addrByTier[ti] = new List<string>();
            defByTier[ti] = new List<int>();
        }

        // This is false for a custom target, since only built-in target defs land in
        // humanDefIdxBySize; custom targets are never shifted per seat.
        bool anyHuman = doHuman && humanDefIdxBySize.Count > 0;
        var hxByTier = new List<Transform>[nSec];     // the human target's own placement
        var hxShifted = new bool[nSec];
        for (int ti = 0; ti < nSec; ti++) hxByTier[ti] = new List<Transform>();

        // Addresses are used only when the SMD lists exactly one address per 3D seat; otherwise
        // every address is an empty string.
        bool hasSmd = smd != null && smd.seat_address.Count == nSeats;
        if (smd != null && !hasSmd)
            warns.Add(CmapCommon.Warn("WARNING", "M609",
                $"The SMD does not match this BRD (seat count differs) - block "
                + "addresses are skipped. Rewire Seat Map to the same BRD."));

        var baseZ = Vector3d.ZAxis;
        if (srd.axis != null)
        {
            var bz = srd.axis.base_plane.ZAxis;
            // Only a base Z that unitizes replaces world Z; a degenerate axis keeps world Z.
            if (bz.Unitize() && bz.Length > 0.5) baseZ = bz;
        }

        int nTier = 0, nBadTier = 0, nZFlip = 0;
        for (int i = 0; i < nSeats; i++)
        {
            // A seat beyond the seat_tier list gets tier -1 and is counted as having no valid
            // tier.
            int ti = i < brd.seat_tier.Count ? brd.seat_tier[i] : -1;
            if (ti < 0 || ti >= nSec) { nBadTier++; continue; }   // tier absent from the BRD's section list
            if (!CmapCommon.TierOn(tierEnabled, ti)) { nTier++; continue; }

            var sp = brd.seat_planes3d[i];
            double swi = SeatLogic.SeatW(brd, i, sw), sdi = SeatLogic.SeatD(brd, i, sd);
            // Seat center; the frame keeps the seat's Y and takes X level against the base axis.
            var ctr = sp.Origin + sp.XAxis * (swi * 0.5) + sp.YAxis * (sdi * 0.5);
            // Seats whose normal faces against the base Z are only counted for the flags text, not
            // corrected.
            if (sp.ZAxis * baseZ < 0) nZFlip++;
            // X is rebuilt as Y cross the base Z, so the chair stays level across the row even
            // when the seat plane is tilted sideways. If Y is parallel to base Z, the cross
            // product vanishes and the seat's own X is used instead.
            Vector3d yP = sp.YAxis, xP = Vector3d.CrossProduct(yP, baseZ);
            if (xP.Length < 1e-9) xP = sp.XAxis;
            var z = new Plane(ctr, xP, yP);   // def (World XY) -> this seat
            var xf = Transform.PlaneToPlane(Plane.WorldXY, z);
            xfByTier[ti].Add(xf);
            addrByTier[ti].Add(hasSmd ? smd!.seat_address[i] : "");
            defByTier[ti].Add(ChairDefIdx(swi, sdi));

            // A seat whose depth differs from the target's def depth moves the
            // target along seat-local y by half the difference.
            double phz = (sd - sdi) * 0.5;
            // anyHuman is true only with built-in target defs, so a custom target is never
            // shifted.
            if (anyHuman && Math.Abs(phz) > CmapCommon.GeomTol)
            {
                hxByTier[ti].Add(xf * Transform.Translation(0.0, phz, 0.0));
                hxShifted[ti] = true;
            }
            else hxByTier[ti].Add(xf);
        }

        // Unshifted tiers share the chair placements.
        for (int ti = 0; ti < nSec; ti++)
        {
            if (!hxShifted[ti]) hxByTier[ti] = xfByTier[ti];
        }

        // With a custom chair, there is exactly one body def whatever the seat sizes.
        int bodyDefs = customUsed ? 1 : chairDefIdxByKey.Count;
        // chairDefIdxByKey stays empty when the custom def is used, because ChairDefIdx returns
        // early.
        if (customUsed && chairDefIdxByKey.Count == 0)
        {
            // One custom model over seats of different sizes does not fit every seat.
            var sizes = new HashSet<string>();
            for (int i = 0; i < nSeats; i++) sizes.Add($"{Units.ToMm(SeatLogic.SeatW(brd, i, sw)):F0}x{Units.ToMm(SeatLogic.SeatD(brd, i, sd)):F0}");
            if (sizes.Count > 1)
                warns.Add(CmapCommon.Warn("HINT", "M614", string.Concat(
                    $"Seats come in {sizes.Count} sizes but Custom Chair Parts is one model - it is ",
                    "planted at every seat center as given. Turn Custom Chair Parts off to get a ",
                    "built-in chair sized to each seat.")));
        }

        long tXf = Stopwatch.GetTimestamp();   // perf — per-seat transforms done, before the parallel tier plant

        // ---- per-tier plants (the parallel part) ----
        // Each tier writes only its own array slots.
        var tierMesh = new Mesh[nSec];
        var chairPer = new List<GeometryBase>[nSec];
        var humanPer = new GeometryBase[nSec][];
        var tkDup = new long[nSec]; var tkApp = new long[nSec];

        var tkCopy = new long[nSec];
        var meshDetail = new long[nSec][]; // per tier: [0]=vertex add, [1]=face add, [2]=ComputeNormals
        for (int i = 0; i < nSec; i++) meshDetail[i] = new long[3];

        // Tiers with no placed seats leave their slots null, and the sequential collection skips
        // them.
        Parallel.For(0, nSec, t =>
        {
            var sub = xfByTier[t];
            if (sub.Count == 0) return;

            Mesh? merged = null;
            Mesh? humMesh = null;
            if (doHuman && humanDefOfTier.TryGetValue(t, out int hdi)) humMesh = plan.defs[hdi].preview;

            void ApplyTierPlant(List<Mesh> defs, List<Transform> xfs)
            {
                var m = MergeTier(defs, xfs, out long tkBuild, out long tkMesh, meshDetail[t]);
                tkDup[t] += tkBuild;
                tkApp[t] += tkMesh;
                if (m == null || m.Vertices.Count == 0) return;
                // The first plant result becomes the tier mesh itself; later ones are appended to
                // it.
                if (merged == null) merged = m;
                else merged.Append(m);
            }

            // Chair seats of this tier grouped by def; with a single group the
            // target preview merges in with the chair.
            var byDef = new Dictionary<int, List<Transform>>();
            for (int j = 0; j < sub.Count; j++)
            {
                int di = defByTier[t][j];
                if (di >= 0)
                {
                    if (!byDef.TryGetValue(di, out var grp)) byDef.Add(di, grp = new List<Transform>());
                    grp.Add(sub[j]);
                }
            }

            bool humanInDefs = false;
            foreach (var kv in byDef)
            {
                var def = plan.defs[kv.Key];
                var tierDefs = new List<Mesh>(2);
                if (def.preview != null) tierDefs.Add(def.preview);
                // The target shares the chair transforms only when this tier has a single chair
                // def and no depth shift. Otherwise it is merged separately below with its own
                // transforms.
                if (byDef.Count == 1 && humMesh != null && !hxShifted[t]) { tierDefs.Add(humMesh); humanInDefs = true; }
                if (tierDefs.Count > 0) ApplyTierPlant(tierDefs, kv.Value);
                // Chair objects of this def, planted at its transforms
                if (emitChairObjects)
                {
                    long tc0 = Stopwatch.GetTimestamp();
                    chairPer[t] ??= new List<GeometryBase>();
                    chairPer[t].AddRange(TransformCopies(def.geometry, kv.Value));
                    tkCopy[t] += Stopwatch.GetTimestamp() - tc0;
                }
            }

            if (doHuman && humanDefOfTier.TryGetValue(t, out int hdi2))
            {
                // humanInDefs stops the target preview from being merged twice on a tier where it
                // already went in with the chair.
                if (!humanInDefs && humMesh != null) ApplyTierPlant(new List<Mesh> { humMesh }, hxByTier[t]);
                if (emitHumanObjects)
                {
                    long tc0 = Stopwatch.GetTimestamp();
                    humanPer[t] = TransformCopies(plan.defs[hdi2].geometry, hxByTier[t]);
                    tkCopy[t] += Stopwatch.GetTimestamp() - tc0;
                }
            }
            tierMesh[t] = merged;
        });

        long tPlantMain = Stopwatch.GetTimestamp();

        // ---- sequential collection: counts, preview meshes, objects ----
        long nChair = 0, nHuman = 0, nPre = 0, nPreVerts = 0;
        // NaN marks that no tier produced a preview; the flags then print n/a.
        double zMinAll = double.NaN;   // lowest preview bottom relative to its tier's lowest seat center
        for (int t = 0; t < nSec; t++)
        {
            int cnt = xfByTier[t].Count;
            if (cnt > 0 && doChair)
            {
                // Only seats that actually received a chair def are counted as chairs.
                foreach (int di in defByTier[t])
                {
                    if (di >= 0) nChair++;
                }
            }
            if (cnt > 0 && doHuman && humanDefOfTier.ContainsKey(t)) nHuman += cnt;
            if (tierMesh[t] != null)
            {
                ismesh.Add(tierMesh[t]);
                nPre += tierMesh[t].Faces.Count;
                nPreVerts += tierMesh[t].Vertices.Count;
                // The seat center of each instance is the image of the def origin under its
                // transform; the lowest one is the tier's reference height.
                double zSeat = double.MaxValue;
                foreach (var sxf in xfByTier[t])
                {
                    var o = Point3d.Origin;
                    o.Transform(sxf);
                    if (o.Z < zSeat) zSeat = o.Z;
                }
                double dz = tierMesh[t].GetBoundingBox(false).Min.Z - zSeat;
                if (double.IsNaN(zMinAll) || dz < zMinAll) zMinAll = dz;
            }
            if (chairPer[t] != null) chaird.AddRange(chairPer[t]);
            if (humanPer[t] != null) humand.AddRange(humanPer[t]);
        }

        long tOut = Stopwatch.GetTimestamp();

        // ---- seat-frame plan: one instance per chair and per target ----
        for (int t = 0; t < nSec; t++)
        {
            bool hasHumanDef = humanDefOfTier.TryGetValue(t, out int hdef);
            for (int j = 0; j < xfByTier[t].Count; j++)
            {
                string addr = addrByTier[t][j];
                int di = defByTier[t][j];
                if (di >= 0)
                {
                    plan.inst_def.Add(di);
                    plan.inst_xf.Add(xfByTier[t][j]);
                    plan.inst_addr.Add(addr);
                }
                if (doHuman && hasHumanDef)
                {
                    plan.inst_def.Add(hdef);
                    plan.inst_xf.Add(hxByTier[t][j]);
                    plan.inst_addr.Add(addr);
                }
            }
        }

        long tPlan = Stopwatch.GetTimestamp();

        if (nTier > 0)
        {
            warns.Add(CmapCommon.Warn("INFO", "M606",
                $"{nTier:N0} seat(s) skipped - tier disabled by Tier Enabled."));
        }
        if (nBadTier > 0)
        {
            warns.Add(CmapCommon.Warn("WARNING", "M613",
                $"{nBadTier:N0} seat(s) skipped - the BRD gives them no valid tier (out of {nSec} section(s)). "
                + "Rebuild the Seat -> Stand 3D Plus chain."));
        }

        // ---- perf totals ----
        long tkb = 0, tka = 0, tkc = 0, tkm = 0, tkn = 0, tko = 0;
        for (int t = 0; t < nSec; t++) { tkb += tkDup[t]; tka += tkApp[t]; tkc += tkCopy[t]; tkm += meshDetail[t][0]; tkn += meshDetail[t][1]; tko += meshDetail[t][2]; }
        long nPlanFaces = 0, nPlanVerts = 0;   // def preview mesh sizes
        string vmsg = "";
        foreach (var def in plan.defs)
        {
            if (def.preview != null)
            {
                nPlanFaces += def.preview.Faces.Count;
                nPlanVerts += def.preview.Vertices.Count;
            }
            if (VerifyDefMesh) vmsg += VerifyDef(def.kind, def.preview, def.geometry);
        }
        // Empty unless ANTLION_S3D_VERIFY is 1.
        if (vmsg.Length > 0) vmsg = " | MESHVERIFY" + vmsg;
        string perf = $"perf_ms: defs={Ms(tDefs - tPre):F0} human={Ms(tHuman - tDefs):F0} xf={Ms(tXf - tHuman):F0} merge={Ms(tPlantMain - tXf):F0}(tiersum build={Ms(tkb):F0} mesh={Ms(tka):F0}[verts={Ms(tkm):F0} faces={Ms(tkn):F0} normals={Ms(tko):F0}] copies={Ms(tkc):F0})"
            + $" out={Ms(tOut - tPlantMain):F0} plan={Ms(tPlan - tOut):F0} total={Ms(tPlan - tPre):F0}";

        // An empty object output is reported as skipped(unwired), meaning neither emit flag
        // produced objects.
        string flags = $"chairs={(doChair ? nChair : 0L):N0} | humans={nHuman:N0} | seat_w={sw:F0}{(hasW ? "" : "(default)")} seat_d={sd:F0}{(hasD ? "" : "(default)")} | gap={sg:F0},{dg:F0} | chair_defs={bodyDefs} | defs={plan.defs.Count} | instances={plan.inst_xf.Count:N0} | out={(chaird.Count + humand.Count > 0 ? (chaird.Count + humand.Count).ToString("N0") : "skipped(unwired)")} | def_faces={nPlanFaces} def_verts={nPlanVerts} pv_meshes={ismesh.Count} pv_faces={nPre:N0} pv_verts={nPreVerts:N0} | zflip={nZFlip:N0} pv_dz={(double.IsNaN(zMinAll) ? "n/a" : Units.ToMm(zMinAll).ToString("F0"))} unknown_tier={nBadTier:N0}" + (customUsed ? " | custom chair" : "") + vmsg;

        return (chaird, humand, ismesh, plan, warns, flags, perf);
    }


    // ======================================================================
    //  Geometry builders
    // ======================================================================

    /// <summary>
    /// The built-in chair, modelled at the origin (X across the seat, Z up),
    /// as Breps: a flat pan and a back reclined 15 degrees standing on the
    /// pan's rear edge. The pan is the seat width less Side Gap wide and at
    /// most 480 deep less Depth Gap, both clamped to the minimum pan size.
    /// </summary>
    internal static Brep BuildChairDef(double seatW, double seatD, double sideGap, double depthGap)
    {
        // The pan never drops below PanMin, even when a gap exceeds the seat size. Example: 450
        // seat width and 300 side gap give 150, which is clamped to 200.
        double wi = Math.Max(PanMin, seatW - sideGap);
        // Pan depth is capped at 480 mm. Example: 500 seat depth and 10 depth gap give 490, which
        // is capped to 480.
        double dp = Math.Max(PanMin, Math.Min(Units.L(480), seatD - depthGap));
        // The pan's rear edge sits 20 mm in from the back of the seat; the def origin is the seat
        // center.
        double shift = -seatD * 0.5 + Units.L(20);
        var pan = Brep.CreateFromBox(new Box(Plane.WorldXY,
            new Interval(-wi * 0.5, wi * 0.5),
            new Interval(shift, shift + dp),
            new Interval(PanTopZ - PanThk, PanTopZ)))
            ?? new Brep();
        var pz = new Point3d(0, shift, PanTopZ);
        var backPlane = new Plane(pz, Vector3d.XAxis, Vector3d.YAxis);
        // Rotating about X through the pan's rear top edge tilts the back's Z away from vertical
        // by the recline angle.
        backPlane.Transform(Transform.Rotation(
            ReclineDeg * Math.PI / 180.0, Vector3d.XAxis, backPlane.Origin));
        var back = Brep.CreateFromBox(new Box(backPlane,
            new Interval(-wi * 0.5, wi * 0.5),
            new Interval(0, BackThk),
            new Interval(0, BackTopZ - PanTopZ)));
        if (back != null) pan.Append(back);
        return pan;
    }

    /// <summary>
    /// The chair preview mesh: the same two boxes as
    /// <see cref="BuildChairDef"/>, meshed directly.
    /// </summary>
    internal static Mesh ChairDefMesh(double seatW, double seatD,
        double sideGap, double depthGap)
    {
        // These sizes must match BuildChairDef exactly, so the preview and the baked chair
        // coincide.
        double wi = Math.Max(PanMin, seatW - sideGap);
        double dp = Math.Max(PanMin, Math.Min(Units.L(480), seatD - depthGap));
        double shift = -seatD * 0.5 + Units.L(20);
        var pan = new Box(Plane.WorldXY,
            new Interval(-wi * 0.5, wi * 0.5),
            new Interval(shift, shift + dp),
            new Interval(PanTopZ - PanThk, PanTopZ));
        var pz = new Point3d(0, shift, PanTopZ);
        var backPlane = new Plane(pz, Vector3d.XAxis, Vector3d.YAxis);
        backPlane.Transform(Transform.Rotation(
            ReclineDeg * Math.PI / 180.0, Vector3d.XAxis, backPlane.Origin));
        var back = new Box(backPlane,
            new Interval(-wi * 0.5, wi * 0.5),
            new Interval(0, BackThk),
            new Interval(0, BackTopZ - PanTopZ));
        var m = new Mesh();
        AppendBoxMesh(m, pan);
        AppendBoxMesh(m, back);
        m.Normals.ComputeNormals();
        return m;
    }

    /// <summary>Append a Box as 6 quads over its 8 corners (Box.GetCorners order).</summary>
    private static void AppendBoxMesh(Mesh m, Box box)
    {
        var c = box.GetCorners();
        // A box that yields no eight corners adds nothing.
        if (c == null || c.Length != 8) return;
        foreach (var q in BoxQuads)
        {
            int b = m.Vertices.Count;
            m.Vertices.Add(c[q[0]]); m.Vertices.Add(c[q[1]]);
            m.Vertices.Add(c[q[2]]); m.Vertices.Add(c[q[3]]);
            m.Faces.AddFace(b, b + 1, b + 2, b + 3);
        }
    }

    /// <summary>
    /// Each entry is one quad of corner indices into the Box.GetCorners order: bottom, top and the
    /// four sides.
    /// </summary>
    private static readonly int[][] BoxQuads =
    {
        new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
        new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 },
    };

    /// <summary>
    /// The spectator target as one def-local closed planar outline, mirrored
    /// about x = 0: left side bottom to top, the top point, right side top to
    /// bottom. Null when the outline cannot be surfaced.
    /// </summary>
    internal static Brep BuildHumanDef(double he, double ve, double seatD)
    {
        var (half, bot, top) = HumanOutline(he, ve, seatD);

        var pts = new List<Point3d>(half.Count * 2 + 2);
        // The rows run top to bottom, so walking them in reverse gives the left side from bottom
        // to top before the apex.
        for (int i = half.Count - 1; i >= 0; i--)
            pts.Add(new Point3d(-half[i].hw, bot, half[i].hz));
        pts.Add(new Point3d(0.0, bot, top));
        for (int i = 0; i < half.Count; i++)
            pts.Add(new Point3d(half[i].hw, bot, half[i].hz));
        // Repeating the first point closes the polyline; planar Breps need a closed curve.
        pts.Add(pts[0]);   // closed
        var bs = Brep.CreatePlanarBreps(new PolylineCurve(pts),
            CmapCommon.GeomTol);
        return bs != null && bs.Length > 0 ? bs[0] : null;
    }

    /// <summary>
    /// The def-local half-outline of the target, top to bottom, cut off at its
    /// bottom edge; shared by the Brep and the viewport mesh. Returns the
    /// (height, half-width) rows, the outline plane's y offset and the top height.
    /// </summary>
    private static (List<(double hz, double hw)> half, double bot, double top)
        HumanOutline(double he, double ve, double seatD)
    {
        // The outline sits in the plane y = he - seatD/2, measured from the seat center.
        double zB = he - seatD * 0.5;   // y offset of the outline plane
        // The bottom edge is never above the pan top. Example: ve = 1200 gives bot = min(430, 720)
        // = 430.
        double bot = Math.Min(PanTopZ, ve - Units.L(480));   // bottom edge height
        var half = new List<(double hz, double hw)>();
        foreach (var (dy, hz) in TargetProfile)
        {
            double hzW = ve + Units.L(dy);
            // Profile rows at or within 1 mm of the bottom edge are dropped, so the closing bottom
            // row is always the lowest and the rows stay strictly ordered.
            if (hzW <= bot + Units.L(1)) break;
            half.Add((hzW, Units.L(hz)));
        }
        half.Add((bot, TargetBottomHalf));
        // The apex is 138 mm above eye height, just above the first profile row at +130.
        return (half, zB, ve + Units.L(138));
    }

    /// <summary>
    /// The target preview mesh: the same outline as a planar mesh, a top
    /// triangle and one quad per pair of rows.
    /// </summary>
    internal static Mesh HumanDefMesh(double he, double ve, double seatD)
    {
        var (half, zB, top) = HumanOutline(he, ve, seatD);
        var m = new Mesh();
        int n = half.Count;
        for (int i = 0; i < n; i++)
        {
            m.Vertices.Add(new Point3d(-half[i].hw, zB, half[i].hz));
            m.Vertices.Add(new Point3d(half[i].hw, zB, half[i].hz));
        }
        int j = m.Vertices.Add(new Point3d(0.0, zB, top));
        m.Faces.AddFace(1, 0, j);
        // Each quad spans row i and row i+1. With n rows there are n-1 quads plus the top
        // triangle.
        for (int i = 0; i + 1 < n; i++)
        {
            m.Faces.AddFace(2 * i, 2 * i + 1, 2 * i + 3, 2 * i + 2);
        }

        m.Normals.ComputeNormals();
        return m;
    }

    // ======================================================================
    //  Instance defs: signatures, preview meshes, copies and the tier mesh merge.
    // ======================================================================

    /// <summary>
    /// An identity signature for caller-supplied geometry (custom parts):
    /// part count and types, bounding box, topology counts and coordinate
    /// sums, so changed parts give a different def key.
    /// </summary>
    private static string CustomSig(List<GeometryBase> geo)
    {
        int n = 0;
        var bb = BoundingBox.Empty;
        long fe = 0;
        double ve = 0, ee = 0;
        var typ = new StringBuilder();
        foreach (var g in geo)
        {
            if (g == null) continue;
            n++;
            bb.Union(g.GetBoundingBox(false));
            if (g is Brep b)
            {
                typ.Append('B');
                // The large multipliers keep face, edge and vertex counts from easily summing to
                // the same value for different topologies.
                fe += b.Faces.Count * 1000003L + b.Edges.Count * 1009L + b.Vertices.Count;
                foreach (var v in b.Vertices)
                {
                    var p = v.Location;
                    ve += Math.Abs(p.X) + Math.Abs(p.Y) + Math.Abs(p.Z);
                }
                // This sums the underlying untrimmed surface of each face, so trimming alone does
                // not change this term.
                foreach (var f in b.Faces) ee += SrfCvSum(f.UnderlyingSurface());
                continue;
            }

            if (g is Mesh m)
            {
                typ.Append('M');
                fe += m.Faces.Count * 1000003L + m.Vertices.Count;
                foreach (var v in m.Vertices)
                {
                    ve += Math.Abs(v.X) + Math.Abs(v.Y) + Math.Abs(v.Z);
                }
                continue;
            }

            if (g is Extrusion ex)
            {
                typ.Append('E');
                fe += ex.ProfileCount * 1009L
                    + (ex.IsCappedAtBottom ? 1 : 0) + (ex.IsCappedAtTop ? 2 : 0);
                ve += ex.PathStart.DistanceTo(ex.PathEnd);
                for (int i = 0; i < ex.ProfileCount; i++) ee += CrvCvSum(ex.Profile3d(i, 0.0));
                continue;
            }

            if (g is Curve c)
            {
                typ.Append('C');
                fe += c.SpanCount;
                ve += c.GetLength();
                ee += CrvCvSum(c);
                continue;
            }

            typ.Append('?');
        }
        string bbs = bb.IsValid
            ? $"{Units.ToMm(bb.Min.X):F0},{Units.ToMm(bb.Min.Y):F0},{Units.ToMm(bb.Min.Z):F0};{Units.ToMm(bb.Max.X):F0},{Units.ToMm(bb.Max.Y):F0},{Units.ToMm(bb.Max.Z):F0}"
            : "-";
        // Everything is rounded to whole mm, so sub-millimetre edits can keep the same key and
        // reuse a cached def.
        return $"{n}{typ}:{bbs}:{fe}:{Units.ToMm(ve):F0}:{Units.ToMm(ee):F0}";
    }

    /// <summary>
    /// Sum of the absolute control-point coordinates and weights of a
    /// surface's NURBS form; 0 when it cannot be read.
    /// </summary>
    private static double SrfCvSum(Surface s)
    {
        double v = 0;
        try
        {
            // Any failure in the NURBS conversion contributes 0 rather than throwing.
            var nrb = s?.ToNurbsSurface(); if (nrb == null) return 0;
            foreach (var c in nrb.Points) v += Math.Abs(c.Location.X) + Math.Abs(c.Location.Y) + Math.Abs(c.Location.Z) + c.Weight;
        }
        catch
        {
        }

        return v;
    }

    private static double CrvCvSum(Curve c)
    {
        double v = 0;
        try
        {
            var nrb = c?.ToNurbsCurve(); if (nrb == null) return 0;
            foreach (var p in nrb.Points) v += Math.Abs(p.Location.X) + Math.Abs(p.Location.Y) + Math.Abs(p.Location.Z) + p.Weight;
        }
        catch
        {
        }

        return v;
    }

    /// <summary>
    /// Union of a def's meshes and meshed Breps / Extrusions / Surfaces as
    /// one viewport mesh; null when none of the parts yields a mesh.
    /// </summary>
    private static Mesh? MeshFromGeometry(List<GeometryBase> geo)
    {
        var m = new Mesh();
        int added = 0;
        foreach (var gb in geo)
        {
            if (gb is Mesh gm)
            {
                m.Append(gm);
                added++;
                continue;
            }

            // Extrusions and Surfaces are converted to Breps for meshing; curves and other types
            // add nothing to the preview.
            Brep? b = gb as Brep ?? (gb as Extrusion)?.ToBrep() ?? (gb as Surface)?.ToBrep();
            if (b == null) continue;
            var parts = Mesh.CreateFromBrep(b, MeshingParameters.Default);
            if (parts == null) continue;
            foreach (var part in parts) m.Append(part);
            added++;
        }

        // A def made only of curves or other unmeshable types has no preview.
        if (added == 0) return null;
        m.Normals.ComputeNormals();
        m.Compact();
        return m;
    }

    /// <summary>
    /// One def's parts duplicated and transformed, one set per transform,
    /// filled in parallel.
    /// </summary>
    private static GeometryBase[] TransformCopies(List<GeometryBase> src, List<Transform> xfs)
    {
        int k = src.Count;
        var outp = new GeometryBase[xfs.Count * k];
        // Set i writes only outp[i*k .. i*k+k-1], so the parallel sets never share a slot. Null
        // parts are not filtered here, so src must hold no nulls; def.geometry only ever receives
        // non-null parts.
        Parallel.For(0, xfs.Count, i =>
        {
            for (int j = 0; j < k; j++)
            {
                // Each instance gets its own duplicate, so transforming it never moves the def's
                // parts.
                var g = src[j].Duplicate();
                g.Transform(xfs[i]);
                outp[i * k + j] = g;
            }
        });
        return outp;
    }

    private static Mesh? MergeTier(List<Mesh> defs, List<Transform> xfs,
        out long tkBuild, out long tkMesh, long[]? meshDetail = null)
    {
        tkBuild = 0; tkMesh = 0;
        int nInst = xfs.Count;
        // An empty transform list or empty def list yields no mesh rather than an empty one.
        if (nInst == 0 || defs.Count == 0) return null;

        // Copy the def meshes' vertices and faces into plain arrays first.
        long t0 = Stopwatch.GetTimestamp();
        int vPer = 0, fPer = 0;
        var dPts = new Point3d[defs.Count][]; var dFaces = new MeshFace[defs.Count][];
        // Each quad keeps its corner order and each triangle its three corners; the face indices
        // are shifted by this instance's vertex offset vo.
        for (int d = 0; d < defs.Count; d++)
        {
            dPts[d] = defs[d].Vertices.ToPoint3dArray();
            dFaces[d] = new MeshFace[defs[d].Faces.Count];
            for (int i = 0; i < dFaces[d].Length; i++) dFaces[d][i] = defs[d].Faces[i];
            vPer += dPts[d].Length; fPer += dFaces[d].Length;
        }

        // A def set with no vertices or no faces would give an empty merge; null lets the caller
        // skip this tier plant.
        if (vPer == 0 || fPer == 0) return null;

        var pts = new Point3d[nInst * vPer];
        var faces = new MeshFace[nInst * fPer];
        Parallel.For(0, nInst, i =>
        {
            var xf = xfs[i];
            // Instance i owns vertex slots [i*vPer, (i+1)*vPer) and face slots [i*fPer,
            // (i+1)*fPer), so parallel writers never overlap. With 2 defs of 24 and 13 vertices,
            // vPer = 37 and instance 3 starts at vertex 111.
            int vo = i * vPer, fo = i * fPer;
            for (int d = 0; d < defs.Count; d++)
            {
                var sp = dPts[d];
                for (int j = 0; j < sp.Length; j++) { var p = sp[j]; p.Transform(xf); pts[vo + j] = p; }
                var sf = dFaces[d];
                for (int j = 0; j < sf.Length; j++)
                {
                    var f = sf[j];
                    faces[fo + j] = f.IsQuad ? new MeshFace(f.A + vo, f.B + vo, f.C + vo, f.D + vo) : new MeshFace(f.A + vo, f.B + vo, f.C + vo);
                }
                // Faces of the next def index past the vertices of the defs already written for
                // this instance, so vo and fo advance together.
                vo += sp.Length;
                fo += sf.Length;
            }
        });

        long t1 = Stopwatch.GetTimestamp();
        // Vertices must be added before faces, or the face indices would point past the vertex
        // list.
        var outMesh = new Mesh();
        outMesh.Vertices.AddVertices(pts);
        long t2 = Stopwatch.GetTimestamp();
        outMesh.Faces.AddFaces(faces);
        long t3 = Stopwatch.GetTimestamp();
        outMesh.Normals.ComputeNormals();
        long t4 = Stopwatch.GetTimestamp();
        // tkBuild covers the array copy and transform; tkMesh covers adding to the Mesh and
        // computing normals.
        tkBuild = t1 - t0; tkMesh = t4 - t1;

        // perf — the mesh sub-stages
        if (meshDetail != null)
        {
            meshDetail[0] += t2 - t1;
            meshDetail[1] += t3 - t2;
            meshDetail[2] += t4 - t3;
        }

        return outMesh;
    }
}
