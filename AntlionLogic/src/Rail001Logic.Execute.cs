/*
 * Builds the 3D railings for one run from a wired stand build result. It checks the input first.
 * It then groups vom rectangles and uninverted opening footprints by tier, reads the grace strips
 * and prepares the merge sources. Next it walks each tier: it reads the tread rings, trims removed
 * rows, matches them to tread heights and resolves the barrier dimensions. It then runs the stage
 * methods in a fixed order, from side-chain splitting to mitering and emitting, timing each one.
 * Those stages take their input from RailRun fields set here (t, ti, pti, rings, zs, cvEdges,
 * quads, the dimension fields, tierPaths), so those fields must be set before the stages run.
 * After the loop, the accumulated counters become user warnings and a one-line diagnostic summary,
 * returned with the outputs as an 8-tuple.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Antlion.Contract;
using Antlion.Contract.Enums;
using Rhino;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Rail001Logic
{
    private sealed partial class RailRun
    {
        /// <summary>
        /// Every exit returns the same eight slots. The two early exits return the output lists as
        /// they stand, and put a short status text in place of the summary beside the debug lines.
        /// </summary>
        public (RailResult, List<Brep>, List<int>, List<string>, List<Curve>, List<int>, List<string>, (string, List<string>)) Execute()
        {
            Trace("RUN start");
            // Stats are reset at the start of every run because the stage methods add to S and the
            // summary reads it at the end.
            S = new RailStats();
            // Without a build result or its seat result there is nothing to read. The run returns
            // at once with the status "no input".
            if (brd == null || brd.seat_result == null)
            {
                warnings.Add("[MISMATCH] build_result is not wired - no output. Wire it from Stand 3D Plus.");
                return (rr, outBreps, outTier, outType, outCurves, outCurveTier, warnings, ("no input", dbg));
            }
            // rr is stamped with the build result and metadata before the tier check. That way the
            // "SRD incomplete" exit below still carries them.
            sr = brd.seat_result;
            rr.build_result = brd;
            rr.metadata["spec_version"] = "v0.1.0";
            rr.metadata["producer_component"] = "STD-RAIL-001";
            // A missing or empty tier list ends the run here, before any per-tier index is built.
            if (sr.stand2d?.tiers == null || sr.stand2d.tiers.Count == 0)
            {
                warnings.Add("[MISMATCH] build_result carries no tread rings - nothing to build. Recompute Stand 2D upstream.");
                return (rr, outBreps, outTier, outType, outCurves, outCurveTier, warnings, ("SRD incomplete", dbg));
            }

            // vom rectangles as plan quads, per tier
            vomQuadsOf = new Dictionary<int, List<List<(double, double)>>>();
            // vom_tier runs parallel to vom_rects. A rectangle with no matching tier entry gets -1
            // and is skipped, as is a null rectangle.
            for (int k = 0; k < sr.vom_rects.Count; k++)
            {
                Curve rect = sr.vom_rects[k];
                int vomTier = k < sr.vom_tier.Count ? sr.vom_tier[k] : -1;
                if (rect == null || vomTier < 0)
                    continue;
                // Only the first four polyline points are kept, and only as plan (X, Y), so Z is
                // dropped. A rectangle that yields fewer than four points is skipped.
                List<Point3d> pts = SeatLogic.PolylinePts(rect);
                if (pts == null || pts.Count < 4)
                    continue;
                var quad = new List<(double, double)>
                {
                    (pts[0].X, pts[0].Y),
                    (pts[1].X, pts[1].Y),
                    (pts[2].X, pts[2].Y),
                    (pts[3].X, pts[3].Y),
                };
                // Each tier's quad list is created the first time that tier appears, so tiers
                // without rectangles have no key at all.
                if (!vomQuadsOf.TryGetValue(vomTier, out var quadList))
                {
                    quadList = new List<List<(double, double)>>();
                    vomQuadsOf[vomTier] = quadList;
                }
                quadList.Add(quad);
            }

            // opening footprints (not inverted), per tier
            fpOf = new Dictionary<int, List<(List<Point3d>, int)>>();
            // Only footprints whose parallel kind entry is "OPENING" are kept. A missing kind
            // entry counts as empty and is skipped, while a missing invert entry counts as not
            // inverted.
            for (int i = 0; i < sr.cut_footprints.Count; i++)
            {
                if ((i < sr.cut_fp_kind.Count ? sr.cut_fp_kind[i] : "") != "OPENING")
                    continue;
                if (i < sr.cut_fp_invert.Count && sr.cut_fp_invert[i])
                    continue;
                // A footprint needs a tier of at least 0 and at least four points. A missing
                // row_to entry is stored as -1 beside the points.
                int fpTier = i < sr.cut_fp_tier.Count ? sr.cut_fp_tier[i] : -1;
                List<Point3d> fp = CurvePts(sr.cut_footprints[i]);
                if (fpTier < 0 || fp == null || fp.Count < 4)
                    continue;
                int rowTo = i < sr.cut_fp_row_to.Count ? sr.cut_fp_row_to[i] : -1;
                if (!fpOf.TryGetValue(fpTier, out var fpList))
                {
                    fpList = new List<(List<Point3d>, int)>();
                    fpOf[fpTier] = fpList;
                }
                fpList.Add((fp, rowTo));
            }

            // Grace strips come only from the "grace_strips" metadata entry when it holds a
            // List<GraceStrip>. Missing metadata, a missing key or another type all give an empty
            // list.
            graceStrips = sr.metadata != null && sr.metadata.TryGetValue("grace_strips", out object graceObj) && graceObj is List<GraceStrip> graceList
                ? graceList
                : new List<GraceStrip>();
            // Runs after the per-tier indexes and grace strips are set and before the tier loop,
            // so every tier sees the same prepared merge sources.
            PrepareMergeSources();

            foreach (Stand2DTier tier in sr.stand2d.tiers)
            {
                // The tier goes into a field because the stage methods called below read t
                // directly.
                t = tier;
                if (t == null)
                    continue;
                // A railing needs at least two tread rings, because rails sit between neighbouring
                // rings.
                if (t.seat_curves.Count < 2)
                {
                    warnings.Add($"tier {t.tier_index} has fewer than 2 tread rings — no railings, skipped.");
                    continue;
                }
                ti = t.tier_index;
                // pti is the tier index used for all port lookups below (Bv, Bs, Skirt). ti stays
                // the index into sections, tread heights and the per-tier dictionaries.
                pti = PanelTier(ti);
                Trace($"tier {ti} start");
                // Tread heights are looked up by ti. An out-of-range index or a null entry becomes
                // an empty list, which skips the tier.
                zs = (brd.tread_z != null && ti >= 0 && ti < brd.tread_z.Count ? brd.tread_z[ti] : null) ?? new List<double>();
                if (zs.Count == 0)
                {
                    warnings.Add($"tier {ti + 1} has no tread heights — skipped.");
                    continue;
                }

                // Each row gets exactly one entry, with null for removed rows, so a list index
                // equals a seat_curves row. Trim and its restore callback below depend on that
                // match.
                rings0 = new List<List<List<Point3d>>>();
                ringFail = false;
                for (int row = 0; row < t.seat_curves.Count; row++)
                {
                    if (t.RowRemoved(row))
                    {
                        rings0.Add(null);
                        continue;
                    }
                    // The whole row curve is read first. If it cannot be read, the whole tier is
                    // abandoned rather than built with a gap in its rings.
                    List<Point3d> whole = PiecePts(t.seat_curves[row], out _);
                    if (whole == null)
                    {
                        ringFail = true;
                        break;
                    }
                    var ring = new List<List<Point3d>>();
                    // When the row has pieces, each readable piece with at least two points
                    // becomes its own polyline in the ring. PiecePts reports how it read each one,
                    // and a label starting with 'a' is counted as approximate.
                    List<Curve> pieces = t.seat_curve_pieces != null && row < t.seat_curve_pieces.Count ? t.seat_curve_pieces[row] : null;
                    if (pieces != null && pieces.Count > 0)
                    {
                        foreach (Curve piece in pieces)
                        {
                            List<Point3d> piecePts = PiecePts(piece, out string how);
                            if (piecePts != null && piecePts.Count >= 2)
                            {
                                ring.Add(piecePts);
                                if (how[0] == 'a')
                                {
                                    nPieceApprox++;
                                    dbg.Add($"ring t{ti}/r{row}: {piece.GetType().Name} → {how}");
                                }
                            }
                            else
                            {
                                // An unreadable piece is counted and logged but does not abort the
                                // tier. The end-of-run warning reports the total.
                                nPieceDrop++;
                                dbg.Add($"ring t{ti}/r{row}: piece dropped ({piece?.GetType().Name ?? "null"})");
                            }
                        }
                    }
                    // If no piece survived, or the row had none, the whole-row polyline stands in
                    // as a single-piece ring.
                    if (ring.Count == 0)
                        ring.Add(whole);
                    rings0.Add(ring);
                }
                if (ringFail)
                {
                    warnings.Add($"tier {ti + 1}: one of its tread rings could not be read, so this tier has no railings - skipped.");
                    continue;
                }

                // Trim reconciles the null placeholders with the heights. It reports how many rows
                // were cut at the front and back and which middle rows were restored. The callback
                // restores a removed middle row from its seat curve as one piece, or returns null
                // if it cannot.
                rings = RemovedRings.Trim(rings0, zs, false, out nFrontCut, out nBackCut, out midRestored, rIdx =>
                {
                    List<Point3d> restored = RemovedRings.RestorePts(t.seat_curves[rIdx]);
                    return restored != null ? new List<List<Point3d>> { restored } : null;
                });
                if (nFrontCut + nBackCut + midRestored.Count > 0)
                    dbg.Add($"ROWS-REMOVED t{ti}: front={nFrontCut} back={nBackCut} mid_restored={midRestored.Count} → rings={rings.Count} z={zs.Count}");
                // Trimming can leave fewer than two rings, for example when every row but one was
                // removed. With fewer than two rings there is nothing to rail.
                if (rings.Count < 2)
                {
                    warnings.Add($"tier {ti + 1} has no rows left after the cut — skipped.");
                    continue;
                }
                // The expected count is one height per gap between rings: 5 rings need 4 heights.
                // A mismatch only warns, and the tier is still built.
                if (zs.Count != rings.Count - 1)
                {
                    nRingZMismatch++;
                    dbg.Add($"RINGZ t{ti}: rings={rings.Count} z={zs.Count} (expected z = rings-1)");
                    warnings.Add($"tier {ti + 1}: {rings.Count - 1} rows of tread rings but {zs.Count} tread heights from Stand 3D Plus - " +
                        "the railings on the rows without their own height reuse the nearest one and may stand at the wrong height.");
                }
                nRings = rings.Count;
                // zs is known to be non-empty here, so its first and last entries are safe to
                // format.
                zNotes.Add($"t{ti}:rings={nRings} z={zs.Count}[{zs[0]:F0}..{zs[zs.Count - 1]:F0}]");

                cvEdges = new List<Curve>();
                // ElementAtOrDefault gives null past the end of railing_kind, so a line with no
                // kind entry is not treated as a curve edge.
                for (int c = 0; c < sr.railing_lines.Count; c++)
                {
                    if ((sr.railing_kind.ElementAtOrDefault(c) ?? "") != "CURVE_EDGE")
                        continue;
                    if ((c < sr.railing_tier.Count ? sr.railing_tier[c] : -1) == ti && sr.railing_lines[c] != null)
                        cvEdges.Add(sr.railing_lines[c]);
                }
                nCvEdge += cvEdges.Count;
                // quads is filled as a field by the out parameter. hasVom is true only when this
                // tier has at least one rectangle.
                hasVom = vomQuadsOf.TryGetValue(ti, out quads) && quads.Count > 0;

                // barrier dimensions from the tier's section (first row)
                secT = sr.sections != null && ti >= 0 && ti < sr.sections.Count ? sr.sections[ti] : null;
                row0 = secT?.rows != null && secT.rows.Count > 0 ? secT.rows[0] : null;
                hrH = row0?.front_barrier_height is double barrierH && barrierH > Tol ? barrierH : null;
                hrT = row0?.front_barrier_thickness is double barrierT && barrierT > Tol ? barrierT : null;
                hrDm = row0?.front_barrier_depth_minus is double barrierDm && barrierDm > Tol ? barrierDm : null;
                // Thickness has no port fallback here. A missing section thickness gives 0, which
                // skips the tier below.
                thAll = hrT.GetValueOrDefault();
                dmFront = Skirt(fDm, pti, hrDm);
                // Side and rear heights fall back to this value when their ports give none. Front
                // height stays tied to the section barrier height.
                railFallback = Units.Norm(1200d, 42d);
                hSide = Bv(sH, pti, railFallback);
                dmSide = Skirt(sDm, pti, hrDm);
                hRear = Bv(rH, pti, railFallback);
                dmRear = Skirt(rDm, pti, hrDm);
                // A tier recorded here drives the end-of-run warning. Its wording depends on
                // whether any section passed through Section Plus.
                if (thAll < Tol)
                {
                    thickZero.Add(ti);
                    dbg.Add($"DIMS t{ti}: no barrier thickness in section — no railings on this tier");
                    continue;
                }

                // -1 is the marker for an automatic run length; the DIMS line prints it as "auto".
                baseRun = Bv(sRun, pti, -1d);
                // An empty or unknown mode maps to an index below 0. The first listed mode is the
                // default port value, and unknown text is collected for a warning. rampSide is
                // true only for the mode at index 1.
                topMode = Bs(sTop, pti, PortValueLists.RailSideTopModes[0]).Trim();
                topIx = PortValueLists.RailSideTopIndex(topMode);
                rampSide = topIx == 1;
                topSeen.Add(topMode.Length == 0 ? "(empty)" : topIx < 0 ? topMode + "(?)" : topMode);
                if (topIx < 0)
                    topUnknown.Add(topMode);
                dbg.Add($"DIMS t{ti} t={thAll:F0}({(hrT.HasValue ? "section" : "port")}) " +
                        $"front({(hrH.HasValue ? $"h={hrH.Value:F0} sk={dmFront:F0}" : "none — no barrier in section")}) " +
                        $"side(h={hSide:F0} sk={dmSide:F0} run={(baseRun < 0d ? "auto" : baseRun.ToString("F0"))} " +
                        $"top={topMode}) rear(h={hRear:F0} sk={dmRear:F0})");

                // tierPaths starts empty for each tier and is filled by the stages that follow.
                // MiterAndEmit comes last so it sees every path of the tier.
                tierPaths = new List<RailPath>();
                // Each stage's elapsed ticks go into its own tkStage slot (0 to 6). The slots add
                // up across tiers and are read by StMs in the summary.
                long tick0 = Stopwatch.GetTimestamp();
                SplitSideChains();
                long tick1 = Stopwatch.GetTimestamp();
                tkStage[0] += tick1 - tick0;
                MakeFrontRails();
                long tick2 = Stopwatch.GetTimestamp();
                tkStage[1] += tick2 - tick1;
                MakeRearRails();
                long tick3 = Stopwatch.GetTimestamp();
                tkStage[2] += tick3 - tick2;
                MakeCurveEdgeRails();
                long tick4 = Stopwatch.GetTimestamp();
                tkStage[3] += tick4 - tick3;
                MakeOpeningRails();
                long tick5 = Stopwatch.GetTimestamp();
                tkStage[4] += tick5 - tick4;
                MakeSideRails();
                long tick6 = Stopwatch.GetTimestamp();
                tkStage[5] += tick6 - tick5;
                MiterAndEmit();
                tkStage[6] += Stopwatch.GetTimestamp() - tick6;
            }

            // The output lists are copied onto rr after every tier has run. The curve-to-tier
            // mapping travels in metadata rather than in a field of its own.
            rr.railing_breps = outBreps;
            rr.railing_tier = outTier;
            rr.railing_type = outType;
            rr.rail_curves = outCurves;
            rr.metadata["rail_curve_tier"] = outCurveTier;
            rr.metadata["count_front"] = nFront;
            rr.metadata["count_cut_side"] = nSide;
            rr.metadata["count_opening_wall"] = nWall;
            rr.metadata["count_rear"] = nRear;
            // nSolid counts the breps that report as closed solids. It feeds both the
            // unclosed-solid warning and the summary.
            int nSolid = outBreps.Count(b => b.IsSolid);

            if (nPieceDrop > 0)
                warnings.Add($"{nPieceDrop} piece(s) of a row line could not be read, so the railing along them is missing. " +
                    "Check the drawn curve for that row.");
            // Failures of all four rail kinds are summed into one warning, with the per-kind
            // counts shown in brackets.
            int nFail = nFrontFail + nSideFail + nWallFail + nRearFail;
            if (nFail > 0)
                warnings.Add($"{nFail} railing solid(s) failed to build - the rail curve is emitted but the 3D railing is missing " +
                    $"(front={nFrontFail} side={nSideFail} opening={nWallFail} rear={nRearFail}).");
            int nNoPath = nFrontNoPath + nSideNoPath + nWallNoPath + nRearNoPath;
            if (nNoPath > 0)
                warnings.Add($"{nNoPath} railing(s) could not be built - no rail curve and no 3D railing is emitted there " +
                    $"(front={nFrontNoPath} side={nSideNoPath} opening={nWallNoPath} rear={nRearNoPath}).");
            // skRowCut is part of the total printed in the summary but is left out of the user
            // warning, so skips caused by cut rows stay quiet.
            int nOpenSkip = skPath + skNoFp + skDegen + skProbe + skZeroH + skRowCut;
            int nOpenSkipShown = nOpenSkip - skRowCut;
            if (nOpenSkipShown > 0)
            {
                var reasons = new List<string>();
                if (skPath > 0)
                    reasons.Add($"line could not be read: {skPath}");
                if (skNoFp > 0)
                    reasons.Add($"no opening footprint on that tier: {skNoFp}");
                if (skDegen > 0)
                    reasons.Add($"line too short: {skDegen}");
                if (skProbe > 0)
                    reasons.Add($"line not beside any opening: {skProbe}");
                if (skZeroH > 0)
                    reasons.Add($"zero height: {skZeroH}");
                warnings.Add($"{nOpenSkipShown} opening rail(s) skipped - no railing at those openings ({string.Join(", ", reasons)}).");
            }
            // The warning appears only when at least one brep was output and some of them are not
            // closed.
            if (outBreps.Count > 0 && nSolid < outBreps.Count)
                warnings.Add($"{outBreps.Count - nSolid} of {outBreps.Count} railing solids are not closed - downstream cuts and volumes will be wrong.");

            // A section counts as coming from Section Plus when its metadata has a "tread_shift"
            // key. Any single such section switches the wording of the missing-thickness warning.
            bool fromSectionPlus = sr.sections != null && sr.sections.Any(s => s?.metadata != null && s.metadata.ContainsKey("tread_shift"));
            if (thickZero.Count > 0)
            {
                // Tier numbers shown to the user are 1-based, so internal tier 0 reads as 1.
                string tierList = string.Join(", ", thickZero.Select(x => x + 1));
                warnings.Add(!fromSectionPlus
                    ? $"No railings on tier(s) {tierList} - the sections in this chain never went through Section Plus, " +
                      "so they carry no railing. Wire Section Plus's Stand Sections into Stand 2D instead of the plain section - " +
                      "the seats then step back for the railing and the 3D railings follow."
                    : $"No railings on tier(s) {tierList} - their sections carry no barrier thickness, " +
                      "which is what sets the width of every railing band. Set one in Section Plus.");
            }
            // Lists every unknown mode text seen across tiers and names the first listed mode as
            // the one used.
            if (topUnknown.Count > 0)
                warnings.Add($"Side Top Mode '{string.Join("', '", topUnknown)}' is not one of {string.Join(" / ", PortValueLists.RailSideTopModes)} - {PortValueLists.RailSideTopModes[0]} was used. Pick the value from the list.");
            // The extra sentence about opening railings is added only when some tiers also left
            // their openings out for lack of a barrier.
            if (frontNoBarrier.Count > 0)
            {
                warnings.Add($"[HINT] No front railing on tier(s) {string.Join(", ", frontNoBarrier.Select(x => x + 1))} - " +
                    "their sections carry no barrier. Add one in Section Plus to build it." +
                    (openNoBarrier.Count > 0
                        ? " Opening railings on tier(s) " + string.Join(", ", openNoBarrier.Select(x => x + 1)) +
                          " follow the front railing (Open H -1), so they are left out too - set Open H to build them anyway."
                        : ""));
            }

            // The summary is one line of " | "-separated key=value groups. Several groups are
            // added only when their counters are non-zero, so a quiet run gives a shorter line.
            var sum = new StringBuilder();
            sum.Append($"rails={outBreps.Count}(front={nFront} side={nSide} wall={nWall} rear={nRear})");
            sum.Append($" | solid={nSolid}/{outBreps.Count} | z[{string.Join(" ", zNotes)}]");
            if (rearDiag.Count > 0)
                sum.Append(" | reardiag[" + DebugText.Cap(rearDiag, " ; ", 3, 2) + "]");
            sum.Append($" | fail: brep={nFail} openskip={nOpenSkip} openoff={openOff} chainresume={nChainResume} rakeend={nRakeEnd} | built: curveopen={nCurveOpen}");
            if (nOpenEnd > 0)
                sum.Append($" | opengap[join={nOpenJoined}/{nOpenEnd} min={openGapMin:F1} max={openGapMax:F1}]");
            if (curvedWhere.Length > 0)
                sum.Append(" | curved@[" + curvedWhere.Trim() + "]");
            if (openWhere.Length > 0)
                sum.Append(" | unclosed@[" + openWhere.Trim() + "]");
            sum.Append($" | through_side={nThroughSide}/{skThrough}");
            sum.Append($" | zsym={nZAsym}/{nZSymPath}(max {zAsymMax:F1})");
            sum.Append($" | miter={nMiter}(inner={S.nInner} outerbutt={S.nButtOut} bjoin={S.nBJoin}/skip={S.nBJoinSkip}@{S.bJoinWhere})");
            if (nMiter > 0)
                sum.Append($" zstep[bot={zStepBot:F0} top={zStepTop:F0}]");
            sum.Append($" | pieces[approx={nPieceApprox} drop={nPieceDrop}] ringz_mismatch={nRingZMismatch}");
            sum.Append($" | fan[planar={S.nFanPlanar} loft={S.nFanLoft}@{S.fanWhere.Trim()}]");
            sum.Append($" | merge[try={S.nMergeTry} merged={S.nMerged} faces=-{S.nMergedFaces}@{S.mergeWhere.Trim()}]");
            sum.Append($" | sidetail[seen={S.nTailSeen} dropped={S.nTailDropped}@{S.tailDropWhere.Trim()}");
            sum.Append($" kept={S.nTailKept}@{S.tailKeptWhere.Trim()}");
            sum.Append($" cvpull={S.nCvPull}@{S.cvPullWhere.Trim()}]");
            if (srcMap != null)
                sum.Append($" | merged[src={firstOfSrc.Count} panel={(panelLocal ? "per-stand" : "per-merged-tier")} seam_off={S.nSeamOff}@{S.seamWhere.Trim()}]");
            // double.MaxValue marks a minimum that was never measured and is printed as -1.
            sum.Append($" | cvedge[n={nCvEdge} ins={nCvIns} sag={cvSagMax:F0} onmin={(S.cvOnMin2 == double.MaxValue ? -1d : S.cvOnMin2):F0}");
            sum.Append($" miss={S.cvMissN}@{S.cvMissMax:F0}(dw={(S.cvMissDw == double.MaxValue ? -1d : S.cvMissDw):F0})@{S.cvMissWhere}");
            sum.Append($" near(dw={(S.cvNearDw == double.MaxValue ? -1d : S.cvNearDw):F0} len={S.cvNearLen:F0})@{S.cvNearWhere}");
            sum.Append($" flat={S.cvFlatN}@{S.cvFlatMax:F0}]");
            sum.Append($" | cvband[knots={nCvKnot} used={nCvKnotUsed} side={nCvBandSide} rear={nCvBandRear} off={nCvBandOff}");
            if (cvBandWhere.Length > 0)
                sum.Append("@[" + cvBandWhere.Trim() + "]");
            sum.Append("]");
            sum.Append($" | offmax={offMaxRatio:F2}t@{offMaxWhere}");
            if (nRowSeg > 0)
                sum.Append($" | rowang[off={nRowOff}/{nRowSeg}→rear={nRowTail} frontoff={nRowFrontOff} maxdev={rowDevMax:F0}deg@{rowDevWhere} split={nRowSplit}(axis={nAxisCorner}) ext={splitExtMax:F0} turn={splitTurnMax:F0}deg]");
            if (S.nBendConvex + S.nBendConcave + S.nBendSkip + S.nBendTiny > 0)
                sum.Append($" | bendwedge[convex={S.nBendConvex} concave={S.nBendConcave} skip={S.nBendSkip} tiny={S.nBendTiny}@{S.bendWhere}]");
            if (S.nVoteTie + S.nVoteNear > 0)
                sum.Append($" | vote[tie={S.nVoteTie} near={S.nVoteNear}@{S.voteWhere}]");
            if (S.nRunsAlongErr + S.nKnotErr > 0)
                sum.Append($" | swallow[runsalong={S.nRunsAlongErr} knot={S.nKnotErr}]");
            // noseMinAll still at double.MaxValue means no nose value was recorded, so the group
            // is left out.
            if (noseMinAll != double.MaxValue)
                sum.Append($" | nose[{noseMinAll:F0}..{noseMaxAll:F0}]");
            if (nSide > 0)
            {
                sum.Append($" | sideface[run={runMaxAll:F0} top={(topSeen.Count > 0 ? DebugText.Cap(topSeen, "/", 6, 4) : "-")} elig={nRampElig} ramp={nRampAll}");
                // Free-text location lists are cut to 400 characters by DebugText.Trunc, which
                // keeps the summary bounded on large stands.
                sum.Append($" flat[{DebugText.Trunc(S.flatWhere, 400)}] gate[{DebugText.Trunc(S.rampWhere, 400)}]");
                sum.Append($" floor={S.nSideFloor}(max {S.sideFloorMax:F0}) noseline={S.nSideNose}[{S.noseWhere.Trim()}]");
                if (S.nSideWcBase > 0)
                    sum.Append($" wcbase={S.nSideWcBase}(lift max {S.sideWcLiftMax:F0})");
                sum.Append("]");
            }
            // The rear-follow group appears only when at least one rear rail was built. It shows
            // modeA when no mode-B entries were collected.
            if (nRear > 0)
            {
                sum.Append($" | rearfollow[piece={nRearFollow} cross={nRearCross} band={rearBandMax} lift={rearLiftMax:F0} slope={rearSlopeMax:F1}%/rake={rearRakePct:F1}%");
                sum.Append($" plandev={rearPlanDev:F3} segmax={rearSegMax:F0}");
                sum.Append(rearModeB.Count > 0 ? " modeB[" + DebugText.Cap(rearModeB, " ", 6, 4) + "]" : " modeA");
                sum.Append(" ends=" + rearEnds + "]");
            }
            if (sideOff + rearOff > 0)
                sum.Append($" | off[side={sideOff} rear={rearOff}]");
            if (nGraceChk > 0)
                sum.Append($" | gracedev near={nGraceNear}/{nGraceChk} [{graceDevMin:F1}..{graceDevMax:F1}]");
            sum.Append($" | warnings={warnings.Count}");
            sum.Append($" | rail_ms build={msBuild} reardiag={msRearDiag} planar={msPlanar}");
            // Each StMs index matches the tkStage slot filled by the same stage in the tier loop
            // above.
            sum.Append($" stage[split={StMs(0)} front={StMs(1)} rear={StMs(2)} cvedge={StMs(3)} open={StMs(4)} side={StMs(5)} miter={StMs(6)}]");
            sum.Append($" cvparam[fast={nCvFast} slow={nCvSlow}]");
            sum.Append($" | srf[twist={nQuadTwist}/{nQuadAll} max={twistMax:F1}@{twistWhere}");
            sum.Append($" curvedface={nFaceCurved}/{nFaceAll} concave={nConcave}");
            sum.Append($" bandwid={S.bandWidMax:F0}@{S.bandWidWhere}");
            sum.Append($" fold={S.nFoldFix}");
            if (S.nFoldFix > 0)
                sum.Append("@[" + S.foldWhere.Trim() + "]");
            sum.Append($" concaveturn={S.concaveTurnMax:F0}deg@{S.concaveWhere} rearconcave={S.nConcaveRear}");
            sum.Append($" ringcross={S.nRingCross}");
            sum.Append($" rearpts[core→band={DebugText.Cap(S.rearCoreBand, ",", 6, 4)} final={DebugText.Cap(S.rearFinal, ",", 6, 4)}]");
            sum.Append(" ringhit[" + DebugText.Cap(S.rearRingHit, " ; ", 3, 2) + "]");
            sum.Append($" hitedge={S.nHitEdge}/{S.nHitAll} rearfaces=[{DebugText.Trunc(S.rearFaces.Trim(), 400)}]]");

            Trace($"RUN end breps={outBreps.Count}");
            // On a full run the summary text takes the status slot that the early exits filled
            // with a short reason.
            return (rr, outBreps, outTier, outType, outCurves, outCurveTier, warnings, (sum.ToString(), dbg));
        }
    }
}
