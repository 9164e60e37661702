/*
 * Fuses grace strips into one tier's body: for each strip it looks for planar side faces of the
 * current pieces that lie on the strip's wall line. It then builds a strip solid, either per face
 * with the extend builder (EXTEND) or by clipping the base solid to a box around the found faces
 * (FOLLOW). The solids are trimmed by inter-curve prisms, strip curve cutters and walls raised
 * along open cut curves from the tier metadata, then boolean-unioned into cur. The result and its
 * warnings are cached under a signature of the input pieces and strip parameters, so a repeated
 * solve with the same input skips the geometry work. Shared notes and statistics are updated under
 * the sync lock, while dLoc and wLoc collect this tier's debug lines and warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Antlion.Contract;
using static Antlion.Contract.Units;
using static Antlion.Logic.SeatLogic;

namespace Antlion.Logic {
    public partial class Build001Logic {
        private sealed partial class BuildRun {
            private sealed partial class SbdTier {
                #region GRACE-STRIP
                /// <summary>
                /// Does nothing when there are no strips. Elapsed ticks are added to tD on both the
                /// cache-hit and the computed path, so the timing includes lookups.
                /// </summary>
                private void AddGraceStrips() {
                    if (graceStrips.Count > 0) {
                        var graceSw = Stopwatch.StartNew();
                        // Strips with an empty mode fall back to EXTEND, both in this log summary
                        // and per strip in the loop below.
                        string graceModeFb = "EXTEND";
                        // The modes the strips were authored with (FOLLOW vs EXTEND), for the log.
                        string gmodes = string.Join("/", graceStrips.Select(g3 => string.IsNullOrEmpty(g3.mode) ? graceModeFb : g3.mode).Distinct());
                        // Cache key: a signature of every current body piece followed by each
                        // strip's anchor, thickness fields, mode, direction vectors and kind. Any
                        // change in the body or in any strip misses the cache.
                        var sigG = new StringBuilder("G|");
                        foreach (Brep bb in cur) Build001Logic.SigBrep(sigG, bb);
                        foreach (GraceStrip gs in graceStrips) {
                            sigG.Append('|').Append(Q(gs.ax)).Append(',').Append(Q(gs.ay)).Append(',').Append(Q(gs.offset)).Append(',').Append(Q(gs.dist)).Append(',').Append(gs.mode);
                            sigG.Append(',').Append(Q(gs.dx)).Append(',').Append(Q(gs.dy)).Append(',').Append(Q(gs.sx)).Append(',').Append(Q(gs.sy)).Append(',').Append(gs.kind);
                            // The stations, tx and ty lists are folded into one rolling hash (seed
                            // 17, factor 31) over their common length. Entries past the shortest
                            // list do not affect the key, and the long arithmetic wraps on
                            // overflow in the default unchecked context.
                            long h2 = 17;
                            int m2 = Math.Min(gs.stations.Count, Math.Min(gs.tx.Count, gs.ty.Count));
                            for (int k2 = 0; k2 < m2; k2++) { h2 = h2 * 31 + Q(gs.stations[k2]); h2 = h2 * 31 + Q(gs.tx[k2]); h2 = h2 * 31 + Q(gs.ty[k2]); }
                            sigG.Append(',').Append(h2);
                        }
                        string gkey = sigG.ToString();
                        List<Brep> gcb; List<string> gcw;
                        // On a hit, the cached pieces replace cur and the cached warnings are
                        // issued again, so a repeated solve reports the same warnings. Statistic
                        // slot 4 counts strips served from cache.
                        if (BoolCacheGet(StripCache, gkey, out gcb, out gcw)) {
                            cur = gcb; wLoc.AddRange(gcw);
                            lock (sync) { graceNotes.Add("t" + ti + " [CACHE] pieces=" + cur.Count); graceStat[0] += graceStrips.Count; graceStat[4] += graceStrips.Count; }
                            dLoc.Add("SBD[" + ti + "] GRACE-STRIP [CACHE] pieces=" + cur.Count);
                        } else {
                        var graceWarn = new List<string>();
                        // grNf counts strips that produced no solid, split by cause: grDeg for
                        // degenerate input, grNoFace when no face passed the filters, grExtFail
                        // when every extend build failed, and grBand when the FOLLOW clip came out
                        // empty. The grRj counters sum face rejection reasons for no-face strips
                        // only.
                        int grCand = 0, grNf = 0, grOpenSkip = 0, grDeg = 0, grNoFace = 0, grExtFail = 0, grBand = 0;
                        int grRjPlane = 0, grRjNormal = 0, grRjDist = 0, grRjBehind = 0;
                        double grNoFaceBestDot = 0; double grNoFaceBestDist = double.MaxValue;
                        // Grow distance handed to the extend builder. It also sets the probe shift
                        // and the depth of the FOLLOW clip box behind the wall line.
                        double gGrDist = Units.L(1.0);
                        var graceSolids = new List<Brep>();
                        var grExtFailWhy = new List<string>(); // ext failure causes, one each (diagnostics, at most 4)
                        // When ANTLION_KEEPPRISM_DUMP names a directory, the extend builder gets a
                        // list to collect failure geometry, which is written to a .3dm file at the
                        // end. Otherwise null is passed and nothing is collected.
                        string gdumpD = Environment.GetEnvironmentVariable("ANTLION_KEEPPRISM_DUMP");
                        var extFailGeo = string.IsNullOrEmpty(gdumpD) ? null : new List<GeometryBase>();
                        foreach (GraceStrip gs in graceStrips) {
                            // Strip thickness is offset when that is positive, else dist. A
                            // zero-length direction, or a thickness within Tol, marks the strip
                            // degenerate and it is skipped.
                            double wlen = Math.Sqrt(gs.dx * gs.dx + gs.dy * gs.dy);
                            double gst = gs.offset > 0 ? gs.offset : gs.dist;
                            if (wlen < 1e-9 || gst <= Tol) { grNf++; grDeg++; continue; }
                            double wux = gs.dx / wlen, wuy = gs.dy / wlen;
                            // gn is the wall direction turned clockwise by 90°: direction (1,0)
                            // gives gn (0,-1). Face normals are compared with it by absolute dot
                            // product, so faces pointing either way across the line qualify.
                            Vector3d gn = new Vector3d(wuy, -wux, 0); // top-surface normal must align with the WALL LINE (-direction too)
                            Vector3d lineDir = new Vector3d(gs.sx, gs.sy, 0);
                            // classify every top face along the line so a miss is diagnosable.
                            int sCand = 0, n_none = 0, n_normal = 0, n_band = 0, n_plane = 0;
                            double b_dotnz = 0, b_dist = double.MaxValue; int n_behind = 0;
                            string gMode = string.IsNullOrEmpty(gs.mode) ? graceModeFb : gs.mode; // per-strip mode
                            BoundingBox fU = BoundingBox.Empty; // FOLLOW: union of found top-face bbox on the plane frame
                            // The frame's X axis is the wall direction, flipped when the strip's
                            // (sx, sy) vector points against gn. Its Y axis is world Z, so the
                            // frame normal lies along ±gn and frame Z measures depth across the
                            // wall line.
                            double tpSign = (lineDir.X * gn.X + lineDir.Y * gn.Y) >= 0 ? 1.0 : -1.0;
                            Plane gPlane = new Plane(new Point3d(gs.ax, gs.ay, 0), new Vector3d(wux * tpSign, wuy * tpSign, 0), Vector3d.ZAxis);
                            foreach (Brep b in cur) {
                                foreach (BrepFace f in b.Faces) {
                                    Plane fp;
                                    // Non-planar faces, judged with a tolerance of L(0.5), cannot
                                    // be matched to the wall line and only add to the rejection
                                    // count.
                                    if (!f.TryGetPlane(out fp, Units.L(0.5))) { n_none++; continue; }
                                    double dotnz = Math.Abs(fp.ZAxis * gn);
                                    Vector3d fn = fp.ZAxis;
                                    // Rejects faces that are not nearly vertical (|normal Z| above
                                    // 0.1), then faces turned more than 45° from gn. A normal 30°
                                    // off gives a dot of 0.866 and passes, while 60° off gives 0.5
                                    // and fails. The best dot seen is kept for the no-face report.
                                    if (Math.Abs(fn.Z) > 0.1) { n_normal++; if (dotnz > b_dotnz) b_dotnz = dotnz; continue; }
                                    if (dotnz < 0.7071) { n_normal++; if (dotnz > b_dotnz) b_dotnz = dotnz; continue; }
                                    Point3d fo = fp.Origin;
                                    // This is the perpendicular distance from the face plane's
                                    // origin to the wall line through (ax, ay), measured along gn.
                                    // More than L(1.0) means the face lies on another, parallel
                                    // plane.
                                    if (Math.Abs((fo.X - gs.ax) * gn.X + (fo.Y - gs.ay) * gn.Y) > Units.L(1.0)) { n_plane++; continue; }
                                    BoundingBox bb = f.GetBoundingBox(true); Point3d fc = bb.Center;
                                    // Faces whose bounding-box centre lies more than L(1000)
                                    // before the anchor, measured along the wall direction, count
                                    // as behind and are skipped. Faces ahead of the anchor have no
                                    // distance limit here.
                                    if ((fc.X - gs.ax) * wux + (fc.Y - gs.ay) * wuy < -Units.L(1000.0)) { n_behind++; continue; }
                                    sCand++; n_band++;
                                    if (gMode == "EXTEND") {
                                        string gwhy; bool gonedir;
                                        // Each accepted face gets its own strip solid. gonedir
                                        // reports a block pulled in one direction only. gwhy
                                        // carries the builder's reason text, which is used both on
                                        // failure and in the one-direction diagnostics.
                                        Brep gx = Build001Logic.BuildExtendStrip(f, gs, gGrDist, out gwhy, out gonedir, extFailGeo);
                                        if (gx != null && gx.IsValid) {
                                            graceSolids.Add(gx);
                                            if (gonedir) {
                                                // one-direction pull: probe the pulled block one reach further and measure its overlap with the body.
                                                double gside = gs.tx[0] * gn.X + gs.ty[0] * gn.Y >= 0 ? 1.0 : -1.0;
                                                Vector3d gpull = gn * gside;
                                                Brep gprobe = gx.DuplicateBrep();
                                                gprobe.Transform(Transform.Translation(gpull * (gGrDist + Units.L(0.5))));
                                                BoundingBox gprobeBox = gprobe.GetBoundingBox(false);
                                                BoundingBox govU = BoundingBox.Empty;
                                                var govPts = new List<Point3d>();
                                                foreach (Brep ob in cur) {
                                                    // A bounding-box overlap test skips pieces the probe
                                                    // cannot touch before the costly boolean. A thrown
                                                    // or null intersection just skips that piece.
                                                    BoundingBox oi = BoundingBox.Intersection(ob.GetBoundingBox(false), gprobeBox);
                                                    if (!oi.IsValid) continue;
                                                    Brep[] ois = null;
                                                    try { ois = Brep.CreateBooleanIntersection(new Brep[] { gprobe }, new Brep[] { ob }, Build001Logic.JoinTol); } catch { }
                                                    if (ois == null) continue;
                                                    foreach (Brep op in ois) {
                                                        BoundingBox opb = op.GetBoundingBox(true);
                                                        Vector3d ops = opb.Max - opb.Min;
                                                        // Only overlap pieces at least L(10) thick on all
                                                        // three axes count, so slivers from merely touching
                                                        // faces raise no warning.
                                                        if (Math.Min(ops.X, Math.Min(ops.Y, ops.Z)) >= Units.L(10.0)) {
                                                            govU.Union(opb);
                                                            foreach (BrepVertex ov in op.Vertices) govPts.Add(ov.Location);
                                                        }
                                                    }
                                                }
                                                string gwhy1 = $"ax=({gs.ax:F0},{gs.ay:F0}) one-dir(front row) row-wise {gwhy}";
                                                if (govU.IsValid) {
                                                    double govMin = double.MaxValue, govMax = double.MinValue;
                                                    foreach (Point3d gp in govPts) {
                                                        // Each overlap vertex is projected onto the pull
                                                        // direction from the anchor, giving how far past the
                                                        // cut the overlap reaches. A minimum within the grow
                                                        // distance plus L(1.0) is reported as starting at
                                                        // the cut (0).
                                                        double gd = (gp.X - gs.ax) * gpull.X + (gp.Y - gs.ay) * gpull.Y;
                                                        govMin = Math.Min(govMin, gd);
                                                        govMax = Math.Max(govMax, gd);
                                                    }
                                                    if (govMin <= gGrDist + Units.L(1.0)) govMin = 0;
                                                    Point3d govC = govU.Center;
                                                    bool gOpening = gs.kind == "OPENING";
                                                    // The user warning names the overlap's approximate
                                                    // centre and recommends FOLLOW for that end. For
                                                    // OPENING strips it points to the Opening Cut
                                                    // settings instead of the Cut ones.
                                                    string gw0 = $"tier {ti + 1} pulled cut end near ({SeatLogic.F(govC.X, "0")}, {SeatLogic.F(govC.Y, "0")}): the rows turn a corner there, " + "so the end was extended along the front row only, and part of it overlaps the tread above ";
                                                    string gw1 = govMin > 0 ? $"({Units.Fmt(govMin)} to {Units.Fmt(govMax)} past the cut). " : "(up to " + Units.Fmt(govMax) + " past the cut). ";
                                                    graceWarn.Add(gw0 + gw1 + $"Set {(gOpening ? "Opening Cut" : "Cut")} {(gOpening ? "Opening End Mode" : "Cut End Mode")} to FOLLOW for this end.");
                                                    gwhy1 += $" overlap d={govMin:F0}..{govMax:F0} z={govU.Min.Z:F0}..{govU.Max.Z:F0} at=({govC.X:F0},{govC.Y:F0})";
                                                } else {
                                                    gwhy1 += " overlap=none";
                                                }
                                                // Diagnostic reasons are capped at four per tier.
                                                // One-direction reports and build failures share
                                                // this cap.
                                                if (grExtFailWhy.Count < 4) grExtFailWhy.Add(gwhy1);
                                            }
                                        }
                                        else { sCand--; if (grExtFailWhy.Count < 4) grExtFailWhy.Add($"ax=({gs.ax:F0},{gs.ay:F0}) {gwhy}"); }
                                    } else {
                                        // FOLLOW only gathers face extents here, as boxes in the
                                        // strip frame. The solid is cut from baseB once all faces
                                        // of the strip have been seen.
                                        BoundingBox tbb = f.GetBoundingBox(gPlane); fU.Union(tbb); // record the grown part (plane-frame)
                                    }
                                }
                            }
                            // No accepted face: if nothing passed the filters, the rejection
                            // counts feed the no-face report; otherwise every extend build failed
                            // for this strip.
                            if (sCand == 0) {
                                grNf++;
                                if (n_band == 0) { grNoFace++; grRjPlane += n_none; grRjNormal += n_normal; grRjDist += n_plane; grRjBehind += n_behind; if (b_dotnz > grNoFaceBestDot) grNoFaceBestDot = b_dotnz; if (b_dist < grNoFaceBestDist) grNoFaceBestDist = b_dist; }
                                else grExtFail++;
                                continue;
                            }
                            grCand += sCand;
                            // EXTEND strips have already added their solids. A FOLLOW strip whose
                            // gathered box stayed empty adds nothing further.
                            if (gMode == "EXTEND" || !fU.IsValid) continue;
                            // grown part clipped to the PROJECTED base over the strip length (+margin).
                            double gLmar = Units.L(50.0), gYmar = gst * 1.5 + Units.L(500.0);
                            Plane gFrame = gPlane;
                            Box clipBox = new Box(gFrame, new Interval(fU.Min.X - gYmar, fU.Max.X + gYmar), new Interval(fU.Min.Y - gLmar, fU.Max.Y + gLmar), new Interval(-gGrDist, gst));
                            Brep clipB = clipBox.ToBrep();
                            Brep[] gpfs = null;
                            if (clipB != null) {
                                try { gpfs = Brep.CreateBooleanIntersection(new Brep[] { baseB }, new Brep[] { clipB }, Build001Logic.JoinTol); } catch { }
                            }
                            // An empty, null or thrown intersection makes the FOLLOW strip count
                            // as not found, and its candidate faces are taken back out of grCand.
                            if (gpfs != null && gpfs.Length > 0) { graceSolids.AddRange(gpfs); }
                            else { grNf++; grBand++; grCand -= sCand; }
                        }
                        // CLIP each grace solid against the inter-curve prisms, then cut it by the strip curve
                        // cutters; a solid that comes out empty is removed.
                        if (graceSolids.Count > 0 && (interCurvePrisms.Count > 0 || stripCurveCutters.Count > 0)) {
                            // Each solid is intersected with every inter-curve prism in turn, so
                            // only the part inside all of them survives. An empty intermediate
                            // result removes the solid at once.
                            List<Brep> gsClip = new List<Brep>();
                            int gsRemC = 0;
                            foreach (Brep gsi in graceSolids) {
                                List<Brep> gsCur = new List<Brep>() { gsi };
                                bool gsGone = false;
                                foreach (Brep cpr in interCurvePrisms) {
                                    var gId = IntersectKeep(gsCur, new List<Brep>() { cpr }, Build001Logic.JoinTol);
                                    if (gId.Item1.Count == 0) { gsGone = true; break; }
                                    gsCur = gId.Item1;
                                }
                                // When the difference fails, a piece is kept whole unless all its vertices lie inside a cutter.
                                if (!gsGone && stripCurveCutters.Count > 0) {
                                    var scKept = new List<Brep>();
                                    foreach (Brep gsp in gsCur) {
                                        // All cutters are subtracted in one difference call. A
                                        // thrown, null or empty result falls through to the vertex
                                        // test below.
                                        Brep[] gsd = null; try { gsd = Brep.CreateBooleanDifference(new Brep[] { gsp }, stripCurveCutters, Build001Logic.JoinTol); } catch { }
                                        if (gsd != null && gsd.Length > 0) { scKept.AddRange(gsd); continue; }
                                        int gsIn = 0, gsOut = 0;
                                        foreach (BrepVertex gsv in gsp.Vertices) {
                                            bool gsHit = false;
                                            // A point test that throws counts as outside for that
                                            // cutter, which leans toward keeping the piece.
                                            foreach (Brep cut in stripCurveCutters) { try { if (cut.IsPointInside(gsv.Location, Build001Logic.JoinTol, false)) { gsHit = true; break; } } catch { } }
                                            if (gsHit) gsIn++; else gsOut++;
                                        }
                                        if (gsOut == 0 && gsIn > 0) continue; // corner bridge fully inside a primed void: it bridges nothing — drop
                                        scKept.Add(gsp);
                                    }
                                    gsCur = scKept;
                                }
                                // Solids removed by either stage are only counted in the debug
                                // line; the survivors replace graceSolids.
                                if (gsGone || gsCur.Count == 0) { gsRemC++; }
                                else { gsClip.AddRange(gsCur); }
                            }
                            if (gsRemC > 0) dLoc.Add("SBD[" + ti + "] GRACE-STRIP curve-clip removed " + gsRemC + " solid(s)");
                            graceSolids = gsClip;
                        }
                        // open cut curves: clip the grace solids by a wall prism built on the removed side of each curve.
                        Dictionary<string, object> srMeta;
                        object ccpObj, ccrObj, cctObj;
                        // The tier metadata must hold cut_curve_pts and cut_curve_removed, a list
                        // of points marking the removed side; cut_curve_tiers is optional. A
                        // missing key, or a list of another type, skips the whole stage.
                        if (graceSolids.Count > 0 && (srMeta = (Dictionary<string, object>)sr.metadata) != null && srMeta.TryGetValue("cut_curve_pts", out ccpObj)) {
                            var ccPts = ccpObj as List<List<Point3d>>;
                            if (ccPts != null && srMeta.TryGetValue("cut_curve_removed", out ccrObj)) {
                                var ccRem = ccrObj as List<Point3d>;
                                if (ccRem != null) {
                                    List<string> ccTiers = srMeta.TryGetValue("cut_curve_tiers", out cctObj) ? cctObj as List<string> : null;
                                    BoundingBox ocAll = BoundingBox.Empty;
                                    foreach (Brep gsb in graceSolids) ocAll.Union(gsb.GetBoundingBox(false));
                                    // The wall prisms reach L(100) below and above the union box
                                    // of all grace solids, so each wall cuts through their full
                                    // height.
                                    double ocZ0 = ocAll.Min.Z - Units.L(100.0), ocZ1 = ocAll.Max.Z + Units.L(100.0);
                                    int ocWalls = 0, ocDropped = 0, ocSplit = 0;
                                    List<Brep> ocCur = graceSolids;
                                    // Curves and removed points pair by index, and the loop stops
                                    // at the shorter list. Closed curves, whose ends lie within
                                    // L(1.0), are skipped here.
                                    for (int wi = 0; wi < ccPts.Count && wi < ccRem.Count; wi++) {
                                        List<Point3d> wpts = ccPts[wi];
                                        if (wpts == null || wpts.Count < 2 || !ccRem[wi].IsValid) { grOpenSkip++; continue; }
                                        if (wpts[0].DistanceTo(wpts[wpts.Count - 1]) <= Units.L(1.0)) continue; // closed curve
                                        string wTiers = ccTiers != null && wi < ccTiers.Count ? ccTiers[wi] : "";
                                        // A non-empty tier list limits the curve to the listed
                                        // zero-based tier indices: "0,2" applies to ti 0 and 2. An
                                        // empty or missing entry applies it to every tier.
                                        if (wTiers.Length > 0 && !wTiers.Split(',').Any(x => { int q; return int.TryParse(x, out q) && q == ti; })) continue;
                                        // The returned sign picks which side of the curve to
                                        // offset toward. 0 skips the curve and counts it in
                                        // grOpenSkip.
                                        int wSide = Build001Logic.OpenChainSide(wpts, ccRem[wi].X, ccRem[wi].Y);
                                        if (wSide == 0) { grOpenSkip++; continue; }
                                        // The curve is flattened to z = 0 and consecutive points
                                        // within JoinTol are merged, so the end tangents below
                                        // never come from zero-length segments.
                                        var wFlat = new List<Point3d>();
                                        foreach (Point3d wp in wpts) {
                                            Point3d wq = new Point3d(wp.X, wp.Y, 0);
                                            if (wFlat.Count != 0 && !(wFlat[wFlat.Count - 1].DistanceTo(wq) > Build001Logic.JoinTol)) continue;
                                            wFlat.Add(wq);
                                        }
                                        if (wFlat.Count < 2) continue;
                                        // Both ends are extended by ChainWallExt along their end
                                        // segments, so the wall runs past the curve's ends and
                                        // catches solids that reach beyond them.
                                        Vector3d we0 = wFlat[0] - wFlat[1]; we0.Unitize();
                                        wFlat.Insert(0, wFlat[0] + we0 * Build001Logic.ChainWallExt);
                                        Vector3d we1 = wFlat[wFlat.Count - 1] - wFlat[wFlat.Count - 2]; we1.Unitize();
                                        wFlat.Add(wFlat[wFlat.Count - 1] + we1 * Build001Logic.ChainWallExt);
                                        // The ring walks the extended line forward, then back
                                        // along copies offset by ChainWallExt using
                                        // central-difference tangents (one-sided at the ends).
                                        // wSide > 0 offsets to the left of the walking direction,
                                        // so the band lies on one side of the curve.
                                        var wRing = new List<Point3d>(wFlat);
                                        for (int ri = wFlat.Count - 1; ri >= 0; ri--) {
                                            Point3d wpa = wFlat[Math.Max(0, ri - 1)];
                                            Point3d wpb = wFlat[Math.Min(wFlat.Count - 1, ri + 1)];
                                            double wtx = wpb.X - wpa.X, wty = wpb.Y - wpa.Y;
                                            double wtl = Math.Sqrt(wtx * wtx + wty * wty);
                                            if (wtl < 1e-9) { wRing.Add(wFlat[ri]); continue; }
                                            wtx /= wtl; wty /= wtl;
                                            double wox = wSide > 0 ? -wty : wty;
                                            double woy = wSide > 0 ? wtx : -wtx;
                                            wRing.Add(new Point3d(wFlat[ri].X + wox * Build001Logic.ChainWallExt, wFlat[ri].Y + woy * Build001Logic.ChainWallExt, 0));
                                        }
                                        // The band is extruded from ocZ0 over the full height. A
                                        // missing or non-solid prism skips the curve without
                                        // touching any solid.
                                        Brep wPrism = Build001Logic.ExtrudeSolid(wRing, ocZ0, ocZ1 - ocZ0);
                                        if (wPrism == null || !wPrism.IsSolid) { dLoc.Add($"SBD[{ti}] open-cut wall#{wi} prism build failed"); continue; }
                                        ocWalls++;
                                        var ocNext = new List<Brep>();
                                        int si = 0;
                                        foreach (Brep sbr in ocCur) {
                                            BoundingBox sbb = sbr.GetBoundingBox(false);
                                            BoundingBox pbb = wPrism.GetBoundingBox(false);
                                            pbb.Inflate(Build001Logic.JoinTol);
                                            // Solids whose boxes miss the prism box, grown by
                                            // JoinTol, pass through unchanged. A thrown or null
                                            // difference keeps the solid whole.
                                            if (!BoundingBox.Intersection(sbb, pbb).IsValid) { ocNext.Add(sbr); si++; continue; }
                                            Brep[] sdf = null; bool sdEx = false;
                                            try { sdf = Brep.CreateBooleanDifference(new Brep[] { sbr }, new Brep[] { wPrism }, Build001Logic.JoinTol); } catch { sdEx = true; }
                                            if (sdEx || sdf == null) {
                                                dLoc.Add($"SBD[{ti}] open-cut wall#{wi} strip#{si} diff failed — kept whole");
                                                ocNext.Add(sbr); si++; continue;
                                            }
                                            int vin = 0, vall = 0;
                                            // An empty difference is decided by the vertices. A
                                            // solid with every vertex inside the prism is
                                            // swallowed and dropped; otherwise the empty result is
                                            // treated as no cut and the solid is kept.
                                            foreach (BrepVertex sv in sbr.Vertices) { vall++; if (wPrism.IsPointInside(sv.Location, Build001Logic.Tol, false)) vin++; }
                                            if (sdf.Length == 0) {
                                                if (vall > 0 && vin == vall) { ocDropped++; dLoc.Add($"SBD[{ti}] open-cut wall#{wi} strip#{si} swallowed"); }
                                                else ocNext.Add(sbr);
                                                si++;
                                            } else {
                                                // A non-empty difference replaces the solid with its
                                                // pieces, which the next curve's wall then sees in
                                                // turn.
                                                ocSplit++;
                                                int sf0 = sbr.Faces.Count;
                                                int sf1 = sdf.Sum(bq => bq.Faces.Count);
                                                dLoc.Add($"SBD[{ti}] open-cut wall#{wi} strip#{si} rem={wSide:+0;-0} diff pieces={sdf.Length} faces {sf0}->{sf1} vin={vin}/{vall} bbox=({sbb.Min.X:F0},{sbb.Min.Y:F0})-({sbb.Max.X:F0},{sbb.Max.Y:F0})");
                                                ocNext.AddRange(sdf);
                                                si++;
                                            }
                                        }
                                        ocCur = ocNext;
                                    }
                                    // graceSolids is replaced only when at least one wall prism
                                    // was built.
                                    if (ocWalls > 0) {
                                        graceSolids = ocCur;
                                        dLoc.Add($"SBD[{ti}] GRACE-STRIP open-cut clip walls={ocWalls} split={ocSplit} dropped={ocDropped} left={graceSolids.Count}");
                                    }
                                }
                            }
                        }
                        // merge: batch union first; if it fails or opens the body, union the solids one by one.
                        string uniNote = "none";
                        int fBefore = cur.Sum(b2 => b2.Faces.Count);
                        int fAfter = fBefore;
                        if (graceSolids.Count > 0) {
                            var uniAll = new List<Brep>(cur);
                            uniAll.AddRange(graceSolids);
                            Brep[] uni = null;
                            try { uni = Brep.CreateBooleanUnion(uniAll, Build001Logic.JoinTol); } catch { }
                            // Opened means every input was a valid solid but some union result is
                            // not. A union that turns closed bodies into an open one is rejected
                            // even when it returns pieces.
                            bool inSolid = cur.All(b2 => b2.IsSolid && b2.IsValid) && graceSolids.All(b2 => b2.IsSolid && b2.IsValid);
                            bool uniOpened = uni != null && uni.Length != 0 && inSolid && !uni.All(b2 => b2.IsValid && b2.IsSolid);
                            if (uni != null && uni.Length != 0 && !uniOpened) {
                                cur = uni.ToList();
                                fAfter = cur.Sum(b2 => b2.Faces.Count);
                                uniNote = $"ok f{fBefore}->{fAfter}";
                                dLoc.Add($"SBD[{ti}] GRACE-STRIP({gmodes}) union {uniNote} strips={graceStrips.Count} pieces={cur.Count}");
                            } else {
                                // Fallback: each solid is unioned with the current pieces and
                                // accepted only if the piece count does not grow and nothing
                                // opens. If cur has 2 pieces and the union returns 3, the solid
                                // did not fuse, so it is appended as a separate piece and counted
                                // apart.
                                int apart = 0, broke = 0;
                                foreach (Brep gsb in graceSolids) {
                                    Brep[] one = null;
                                    var pair = new List<Brep>(cur) { gsb };
                                    // cur is re-checked on every pass because it changes as solids
                                    // are merged or appended.
                                    bool pairSolid = inSolid && cur.All(b2 => b2.IsSolid && b2.IsValid);
                                    try { one = Brep.CreateBooleanUnion(pair, Build001Logic.JoinTol); } catch { }
                                    bool oneOpened = one != null && one.Length != 0 && pairSolid && !one.All(b2 => b2.IsValid && b2.IsSolid);
                                    if (one != null && one.Length != 0 && one.Length <= cur.Count && !oneOpened) {
                                        cur = one.ToList();
                                    } else {
                                        // A rejected solid joins cur, so later solids are unioned
                                        // against it too.
                                        cur.Add(gsb);
                                        apart++;
                                        if (oneOpened) broke++;
                                    }
                                }
                                fAfter = cur.Sum(b2 => b2.Faces.Count);
                                uniNote = $"seq(apart {apart}{(broke > 0 ? $" broke {broke}" : "")}) f{fBefore}->{fAfter}";
                                dLoc.Add($"SBD[{ti}] GRACE-STRIP({gmodes}) union batch {(uniOpened ? "opened the body" : "FAIL")} — sequential, {apart} apart{(broke > 0 ? $" ({broke} would open the body)" : "")}");
                                if (apart > 0) graceWarn.Add($"tier {ti + 1} {apart} pulled cut-end block(s) could not be merged into the body - " + "they are output as separate solids overlapping the cut face.");
                            }
                        }
                        string nfNote;
                        if (grNf <= 0) {
                            nfNote = "";
                        } else {
                            string nfHead = $" nf({(grDeg > 0 ? $"degen={grDeg} " : "")}noface={grNoFace} extfail={grExtFail}{(grBand > 0 ? $" band={grBand}" : "")}";
                            // best_dist prints -1 when no distance was recorded.
                            string nfRej = grNoFace <= 0 ? "" : $" rj[plane={grRjPlane} normal={grRjNormal} best_dot={grNoFaceBestDot:F5} dist={grRjDist} best_dist={(grNoFaceBestDist == double.MaxValue ? -1d : grNoFaceBestDist):F1} behind={grRjBehind}]";
                            nfNote = nfHead + nfRej + ")";
                        }
                        lock (sync) {
                            graceNotes.Add($"t{ti} {gmodes} cand={grCand} nf={grNf} sol={graceSolids.Count} uni={uniNote}{nfNote}{(grOpenSkip > 0 ? $" openskip={grOpenSkip}" : "")}"
                                + (grExtFailWhy.Count > 0 ? " extwhy[" + string.Join(" ; ", grExtFailWhy) + "]" : ""));
                        }
                        // The dump holds the tier's resulting pieces plus the collected failure
                        // geometry. It is written as extfail_t<tier>.3dm into the dump directory
                        // with file version 8, and any exception only adds a debug line.
                        if (extFailGeo != null && extFailGeo.Count > 0) {
                            try {
                                var gdump = new Rhino.FileIO.File3dm();
                                foreach (Brep db in cur) gdump.Objects.AddBrep(db);
                                foreach (GeometryBase dg in extFailGeo) gdump.Objects.Add(dg, (Rhino.DocObjects.ObjectAttributes)null);
                                string gdumpPath = Path.Combine(gdumpD, $"extfail_t{ti}.3dm");
                                dLoc.Add($"SBD[{ti}] extfail dump={(gdump.Write(gdumpPath, 8) ? gdumpPath : "WRITE-FAIL")} geo={extFailGeo.Count}");
                            } catch (Exception gex) {
                                dLoc.Add($"SBD[{ti}] extfail dump ex {gex.GetType().Name}");
                            }
                        }
                        if (grNf > 0) graceWarn.Add($"tier {ti + 1} {grNf} pulled cut end(s) could not build their strip - " + "those ends stay on the axis line. Copy the debug text when reporting.");
                        // Statistic slots: 0 counts strips, 1 candidate faces, 2 strips that built
                        // nothing, and 3 grace solids left after clipping.
                        lock (sync) { graceStat[0] += graceStrips.Count; graceStat[1] += grCand; graceStat[2] += grNf; graceStat[3] += graceSolids.Count; }
                        wLoc.AddRange(graceWarn);
                        // Results that carry a failure warning are not stored, so a later solve
                        // with the same input computes them again instead of replaying the failure
                        // from cache.
                        if (!Build001Logic.HasFailWarn(graceWarn)) Build001Logic.BoolCachePut(StripCache, gkey, cur, graceWarn);
                        else dLoc.Add($"SBD[{ti}] grace 실패 경고 — 캐시 저장 생략(다음 솔브 재계산, R1-09)");
                        dLoc.Add($"SBD[{ti}] GRACE-STRIP time={graceSw.ElapsedMilliseconds}ms mode={gmodes} solids={graceSolids.Count}");
                        }
                        // Ticks are added after both branches, so cache hits are timed as well.
                        tD += graceSw.ElapsedTicks;
                    }
                }
                #endregion
            }
        }
    }
}
