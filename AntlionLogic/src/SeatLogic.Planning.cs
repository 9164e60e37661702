using Rhino.Geometry;
using Antlion.Contract;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Antlion.Logic {
public partial class SeatLogic {
	// Per-tier Mode-B prep: ring geometry, the vom seats' rect bounds and the free range each vom seat may slide in.
	private static BTier PrepBTier(VomitoryTier vtier, Stand2DTier s2, double seatW) {
		var li = vtier.seg_indices ?? new();
		var rects = vtier.vomitory_rects ?? new();
		var seatCurves = s2.seat_curves ?? new();
		if (seatCurves.Count < 2)
			return null;
		// Rings are open arrays of points along the curve (endpoints included); segment i = ring[i] -> ring[i+1].
		var ring = PolylinePts(seatCurves[0]);
		if (ring == null)
			return null;
		int nRef = ring.Count, nSeg = nRef - 1;
		bool isClosed = IsClosedPts(ring);
		var (vomIdx, _) = VomSegPairs(li, nSeg, isClosed);
		// Fewer than two vomitory seats leaves nothing to balance between, so the tier is not
		// planned.
		if (vomIdx.Count < 2)
			return null;
		var (ccx, ccy) = Centroid(ring); // xy for the field fallback direction
		var ring2 = PolylinePts(seatCurves[1]);
		// All rings must share the reference point count so segment indices line up across rings.
		if (ring2 == null || ring2.Count != nRef)
			return null;
		int nRings = seatCurves.Count - 1;
		// Seat positions are measured on the last ring; when it does not match the reference point
		// count the second ring stands in.
		List<Point3d> ringDec = PolylinePts(seatCurves[seatCurves.Count - 1]);
		if (ringDec == null || ringDec.Count != nRef)
			ringDec = ring2;
		// End-ring effective-row detection.
		var meta = (Dictionary<string, object>)vtier.metadata ?? new();
		int? endTread = meta.TryGetValue("end_tread", out var eR) ? Convert.ToInt32(eR) : null;
		int? startTread = meta.TryGetValue("start_tread", out var sR) ? Convert.ToInt32(sR) : null;
		bool aisleOnly = meta.TryGetValue("aisle_only", out var aoV) && Convert.ToBoolean(aoV);
		var bt = new BTier { ti = vtier.tier_index, nSeg = nSeg, nRef = nRef, isClosed = isClosed, ring = ringDec, tmap = TypeMap(vtier), vomW = VomWidth(rects), vomIdx = vomIdx, hasRects = rects.Count > 0,
			vomPtsIn = aisleOnly ? BuildAxisPts(li, meta.TryGetValue("aisle_pts", out var apR) ? apR as List<Point3d> : null, -1, null) : BuildVomPts(li, rects, ring, ccx, ccy, null, -1, null, null),
			ringsAll = new() };
		for (int u = 0; u < nRings; u++)
			bt.ringsAll.Add(PolylinePts(seatCurves[u + 1]));
		var tw = new TreadWindow { aisleOnly = aisleOnly, startTread = startTread, endTread = endTread, bt = bt, ringDec = ringDec };
		bt.isVomJ = tw.InTreads;
		bt.vArc = new double[nSeg + 1];
		for (int i = 0; i < nSeg; i++) {
			(double ax, double ay, double ux, double uy, double L)? g = SegGeom(bt.ring, i);
			// vArc is cumulative arc length: vArc[i] is where segment i starts, vArc[nSeg] the
			// total; a null segment adds zero.
			bt.vArc[i + 1] = bt.vArc[i] + (g?.L ?? 0);
		}
		bt.totalArc = bt.vArc[nSeg];
		int S = vomIdx.Count;
		bt.segCur = new int[S]; bt.lo0 = new double[S]; bt.hi0 = new double[S]; bt.aLo = new double[S]; bt.aHi = new double[S]; bt.delta = new double[S];
		bt.sdx = new double[S]; bt.sdy = new double[S]; bt.mx = new double[S]; bt.my = new double[S]; bt.tx = new double[S]; bt.ty = new double[S];
		bt.wpCur = new (double, double, double, double)[S]; bt.movable = new bool[S]; bt.hasWp = new bool[S]; bt.curveAdj = new bool[S]; bt.rectOf = new Curve[S];
		for (int v = 0; v < S; v++) {
			int seg = vomIdx[v];
			bt.segCur[v] = seg;
			// The first rect whose listed segment matches is taken; rectOf stays null when none
			// does.
			for (int k = 0; k < li.Count && k < rects.Count; k++)
				if (li[k] == seg) { bt.rectOf[v] = rects[k]; break; }
			(double ax, double ay, double ux, double uy, double L)? g = SegGeom(bt.ring, seg); // zero-length source segment: not movable
			if (g == null) { bt.movable[v] = false; bt.curveAdj[v] = true; continue; }
			bt.sdx[v] = g.Value.ux; bt.sdy[v] = g.Value.uy;
			if (!bt.vomPtsIn.TryGetValue(seg, out (double sx, double sy, double ex, double ey) wp)) {
				// No resolvable vomitory rectangle: the seat keeps its original arc position and is not movable.
				double mid = bt.vArc[seg] + g.Value.L * 0.5;
				// All four bounds collapse to the midpoint, so EvalCandidate accepts only d = 0
				// for this seat.
				bt.lo0[v] = mid; bt.hi0[v] = mid; bt.aLo[v] = mid; bt.aHi[v] = mid;
				var c = PointAtArc(bt.ring, bt.vArc, nSeg, bt.isClosed, bt.totalArc, mid);
				bt.mx[v] = c.Item1; bt.my[v] = c.Item2; bt.tx[v] = g.Value.ux; bt.ty[v] = g.Value.uy; bt.movable[v] = false; bt.curveAdj[v] = true;
				continue;
			}
			bt.hasWp[v] = true; bt.wpCur[v] = wp;
			var ab = VomArcBounds(wp, g.Value.ax, g.Value.ay, g.Value.ux, g.Value.uy);
			double alo0 = ab.loD, ahi0 = ab.hiD;
			// Rect coverage on the source segment: bt.lo0/hi0 are the rect's arc bounds; bt.aLo/aHi the free range.
			bt.lo0[v] = bt.vArc[seg] + alo0; bt.hi0[v] = bt.vArc[seg] + ahi0;
			bt.mx[v] = (wp.sx + wp.ex) * 0.5; bt.my[v] = (wp.sy + wp.ey) * 0.5; // the rect's own drawn span midpoint
			double wtx = wp.ex - wp.sx, wty = wp.ey - wp.sy, wl = Math.Sqrt(wtx * wtx + wty * wty);
			if (wl > 1e-9) { bt.tx[v] = wtx / wl; bt.ty[v] = wty / wl; } else { bt.tx[v] = g.Value.ux; bt.ty[v] = g.Value.uy; } // degenerate span -> source direction
			// A radius segment keeps aLo/aHi equal to the rect bounds, giving no room to slide.
			bt.movable[v] = !BIsRad(bt, seg); // radius segment: leave the seat fixed
			bt.aLo[v] = bt.lo0[v]; bt.aHi[v] = bt.hi0[v];
			if (!bt.movable[v]) { bt.curveAdj[v] = true; continue; }
			// Extend the free range outward through the neighbouring segments. At a break, a radius segment marks the seat
			// curve-adjusted; any other break just stops the extension. The optimizer evaluates the aisle graph before committing anything.
			bt.aLo[v] = bt.vArc[seg]; bt.aHi[v] = bt.vArc[seg + 1];
			int s = seg;
			// Extension stops once the slack past the rect reaches ModeBMoveMax + seatW, enough
			// for the widest move plus the neighbour gap check; at most nSeg - 1 steps so a closed
			// ring is never walked twice.
			for (int sH = 0; sH < nSeg - 1 && bt.aHi[v] - bt.hi0[v] < ModeBMoveMax + seatW; sH++) {
				// On an open ring the last segment has no successor; on a closed ring it wraps to
				// segment 0.
				int nx = s + 1; if (nx >= nSeg) { if (!isClosed) break; nx = 0; }
				if (tw.IsBreak(s, nx)) { if (!BIsRad(bt, nx)) break; bt.curveAdj[v] = true; break; }
				(double ax, double ay, double ux, double uy, double L)? nt = SegGeom(bt.ring, nx); if (nt == null) break;
				bt.aHi[v] += nt.Value.L; s = nx;
			}
			s = seg;
			for (int sL = 0; sL < nSeg - 1 && bt.lo0[v] - bt.aLo[v] < ModeBMoveMax + seatW; sL++) {
				int nx = s - 1; if (nx < 0) { if (!isClosed) break; nx = nSeg - 1; }
				if (tw.IsBreak(nx, s)) { if (!BIsRad(bt, nx)) break; bt.curveAdj[v] = true; break; }
				(double ax, double ay, double ux, double uy, double L)? nt = SegGeom(bt.ring, nx); if (nt == null) break;
				bt.aLo[v] -= nt.Value.L; s = nx;
			}
		}
		return bt;
	}

	// Score a candidate (d) for one tier's vom seat v: returns the count of aisle regions whose seat count is out of range,
	// the soft asymmetry between both sides, the segment index it lands on, and its own new wp. Null when the candidate
	// leaves the free range, touches a neighbour's rect, lands on a radius segment or on a segment another seat owns.
	private static (int viol, double dh, int seg, (double, double, double, double) w)? EvalCandidate(BTier bt, int v, double d, double seatW, int maxBoth, int sMin, double aisleW, int aisleS) {
		int EvalViol(double wd) {
			int n = SeatsIn(wd, seatW);
			return n <= maxBoth && n >= sMin ? 0 : 1;
		}
		int B = bt.vomIdx.Count, nSeg = bt.nSeg;
		double lo = bt.lo0[v] + d, hi = bt.hi0[v] + d;
		if (lo < bt.aLo[v] - 1e-6 || hi > bt.aHi[v] + 1e-6)
			return null; // rect would exceed the seat's free range
		double N_lo = double.NegativeInfinity, N_hi = double.PositiveInfinity;
		int pl = -1, pr = -1;
		bool nb = false, na = false;
		if (B >= 2) {
			int prev = (v - 1 + B) % B, nxt = (v + 1) % B;
			nb = bt.isClosed || v > 0;
			na = bt.isClosed || v < B - 1;
			// On a closed ring seat 0's previous neighbour is the last seat; its bounds are pulled
			// back by totalArc so the comparison stays in seat 0's frame.
			if (nb) { pl = bt.segCur[prev]; N_lo = bt.hi0[prev] + bt.delta[prev] - (bt.isClosed && v == 0 ? bt.totalArc : 0); }
			// Likewise the last seat's next neighbour is seat 0, pushed forward by totalArc so
			// N_hi lies beyond hi.
			if (na) { pr = bt.segCur[nxt]; N_hi = bt.lo0[nxt] + bt.delta[nxt] + (bt.isClosed && v == B - 1 ? bt.totalArc : 0); }
		}
		if (lo <= N_lo + seatW || hi >= N_hi - seatW)
			return null; // rect would touch a neighbour's rect
		// Target segment: the one under the rect's midpoint, wrapped back into [0, totalArc) on a closed ring.
		double mid = (lo + hi) * 0.5;
		// Double modulo keeps negative positions in range, e.g. mid = -2 on a ring of 100 gives
		// ((-2 % 100) + 100) % 100 = 98.
		double m = (bt.isClosed && bt.totalArc > 1e-9) ? (mid % bt.totalArc + bt.totalArc) % bt.totalArc : mid;
		int seg2 = SegIndexAtArc(bt.vArc, nSeg, m);
		if (BIsRad(bt, seg2))
			return null; // must not touch a radius-profile segment
		if (seg2 != bt.segCur[v]) {
			// A segment another of this tier's seats owns is not a move target.
			for (int o = 0; o < B; o++)
				if (o != v && bt.segCur[o] == seg2) return null;
		}
		// The candidate rect. Stay-put keeps the originally drawn rect.
		int onOwn = bt.vomIdx[v];
		// Stay-put reuses the drawn rect exactly so a zero delta cannot introduce rounding drift
		// from re-sampling the ring.
		var wp = (d == 0 && seg2 == onOwn) ? bt.vomPtsIn[onOwn] : MergeWp(PointAtArc(bt.ring, bt.vArc, nSeg, bt.isClosed, bt.totalArc, lo), PointAtArc(bt.ring, bt.vArc, nSeg, bt.isClosed, bt.totalArc, hi));
		// Aisle graph with seat v at its new rect, scored on every ring of the tier.
		var wpAll = new Dictionary<int, (double, double, double, double)>();
		for (int t = 0; t < B; t++)
			if (t != v && bt.hasWp[t])
				wpAll[bt.segCur[t]] = bt.wpCur[t];
		wpAll[seg2] = wp;
		int viol = 0;
		double L1 = -1, L2 = -1;
		for (int t = 0; t < bt.ringsAll.Count; t++) {
			var ring = bt.ringsAll[t];
			if (ring == null || ring.Count != bt.nRef)
				continue;
			bool vom = bt.isVomJ(t);
			// Skipped when the previous neighbour already owns seg2, since there is no region
			// between them to score.
			if (nb && pl != seg2) {
				double a = RegionSegs(ring, pl, seg2, nSeg, bt.vomW, wpAll, aisleW, aisleS, vom, true, true).Item2;
				viol += EvalViol(a);
				L1 = a;
			}
			if (na && pr != seg2) {
				double a = RegionSegs(ring, seg2, pr, nSeg, bt.vomW, wpAll, aisleW, aisleS, vom, true, true).Item2;
				viol += EvalViol(a);
				L2 = a;
			}
		}
		// Soft: seating symmetry (the two seat sides should clear equal aisle lengths)
		double dh = (L1 >= 0 && L2 >= 0) ? Math.Abs(L1 - L2) : 0;
		return (viol, dh, seg2, wp);
	}

	// Plans every tier: groups the vom seats by seat axis (nearly parallel tangent and close to the axis line), splits the families
	// into units, tries every snapped delta in [-ModeBMoveMax, ModeBMoveMax] per unit and commits the best one (fewest violations,
	// then least asymmetry, then smallest |delta|). Up to three passes while anything changes. Returns the per-tier updated
	// segment lists, wp dicts and moved counts, plus the shifted source rects.
	private static (Dictionary<int, (List<int>, Dictionary<int, (double, double, double, double)>, int)> tierPlans, List<(int, Curve, double)> shifted) ModeBPlan(
		List<VomitoryTier> vt, Dictionary<int, Stand2DTier> s2Map, bool alignTiers, double seatW, int maxBoth, int sMin, double aisleW, Func<int, int> aisleSOf, List<string> seatDebug, List<string> warns = null) {
		var tierPlans = new Dictionary<int, (List<int>, Dictionary<int, (double, double, double, double)>, int)>();
		var shifted = new List<(int, Curve, double)>();
		var tiers = new List<BTier>();
		foreach (var tv in vt) {
			if (tv == null)
				continue;
			// A tier with no usable seat layout passes its vomitories through unchanged.
			var nb = s2Map.TryGetValue(tv.tier_index, out var t2) && t2 != null ? PrepBTier(tv, t2, seatW) : null;
			if (nb != null)
				tiers.Add(nb);
			else if (tv.vomitory_rects != null)
				foreach (var r in tv.vomitory_rects)
					if (r != null)
						shifted.Add((tv.tier_index, r.DuplicateCurve(), 0)); // (source tier, curve, mode-B shift along the source)
		}
		if (tiers.Count == 0)
			return (tierPlans, shifted);
		// group seats by seat-axis (tangent at the seat's segment, nearly parallel = same family)
		double cosS = Math.Cos(45 * Math.PI / 180);
		double dmove = Units.L(1500);
		var axes = new List<(double, double, double, double, double, double)>();
		var members = new List<List<(int, int)>>();
		for (int ti = 0; ti < tiers.Count; ti++)
			for (int v = 0; v < tiers[ti].vomIdx.Count; v++) {
				var B = tiers[ti];
				int axBest = -1;
				double axBestD = dmove;
				for (int k = 0; k < axes.Count; k++) {
					// Tangent directions must lie within 45 degrees of each other and point the
					// same way; an opposite tangent gives a negative dot product.
					if (axes[k].Item5 * B.sdx[v] + axes[k].Item6 * B.sdy[v] < cosS)
						continue;
					// Perpendicular distance from the seat's midpoint to the axis line, using the
					// axis rect direction; families join only within 1500 length units.
					double daxd = Math.Abs((B.mx[v] - axes[k].Item1) * axes[k].Item3 + (B.my[v] - axes[k].Item2) * axes[k].Item4);
					if (daxd <= axBestD) {
						axBestD = daxd;
						axBest = k;
					}
				}
				// A family holds at most one seat per tier; a second seat from the same tier
				// starts a new axis instead.
				if (axBest >= 0 && !members[axBest].Any(m => m.Item1 == ti)) {
					members[axBest].Add((ti, v));
				} else {
					axes.Add((B.mx[v], B.my[v], B.tx[v], B.ty[v], B.sdx[v], B.sdy[v]));
					members.Add(new List<(int, int)> { (ti, v) });
				}
			}
		// Split each axis family into units. A family moves by one shared delta; with Align Tiers off, a family that holds a
		// curve-adjusted seat is split into one unit per seat.
		var units = new List<List<(int, int)>>();
		foreach (var mem in members) {
			// Any curve-adjusted member marks the whole family.
			bool cur = mem.Any(m => tiers[m.Item1].curveAdj[m.Item2]);
			if (!alignTiers && cur) {
				foreach (var m in mem)
					units.Add(new List<(int, int)> { m }); // isolated: one unit per seat
			} else {
				units.Add(mem);
			}
		}
		int multi = members.Count(g => g.Count > 1);
		seatDebug.Add($"BUNT tiers={tiers.Count} axes={members.Count} multi={multi} units={units.Count} align={(alignTiers ? 1 : 0)}");

		// Units holding a fixed seat are skipped. Each other unit tries every snapped delta with the other seats fixed at their
		// current positions and keeps the best evaluation; a delta equal to the current one is not written again.
		bool changed = true;
		// Later units see seats committed by earlier units, so a pass can change earlier results;
		// three passes cap the work if moves keep oscillating.
		for (int pass = 0; pass < 3 && changed; pass++) {
			changed = false;
			foreach (var unit in units) {
				// One fixed seat freezes the whole unit, since all members share one delta.
				if (unit.Any(m => !tiers[m.Item1].movable[m.Item2]))
					continue;
				double cur0 = tiers[unit[0].Item1].delta[unit[0].Item2];
				int best = int.MaxValue;
				double bDel = double.MaxValue, bAbs = double.MaxValue, bestD = cur0;
				List<(int, (double, double, double, double))> bestPl = null;
				// The 1e-9 slack keeps +ModeBMoveMax in the sweep despite floating-point
				// accumulation of ModeBMoveSnap.
				for (double cd = -ModeBMoveMax; cd <= ModeBMoveMax + 1e-9; cd += ModeBMoveSnap) {
					int unitViol = 0;
					double unitDel = 0;
					bool all = true;
					var np = new List<(int, (double, double, double, double))>();
					foreach (var m in unit) {
						// Every member is scored with the same cd; one null rejects the whole
						// candidate, so a unit only moves by a delta all its seats accept.
						var e = EvalCandidate(tiers[m.Item1], m.Item2, cd, seatW, maxBoth, sMin, aisleW, aisleSOf(tiers[m.Item1].ti));
						if (e == null) {
							all = false;
							break;
						}
						unitViol += e.Value.viol;
						unitDel += e.Value.dh;
						np.Add((e.Value.seg, e.Value.w));
					}
					if (all) {
						// Asymmetry ties within the tolerance resolve by the smaller |delta|.
						double dAbs = Math.Abs(cd);
						// Asymmetry within one Units.L(1) of the best counts as a tie; among ties
						// the smaller |cd| wins, so a zero move is preferred when nothing
						// improves.
						if (unitViol < best || (unitViol == best && (unitDel < bDel - Units.L(1) || (unitDel < bDel + Units.L(1) && dAbs < bAbs)))) {
							best = unitViol;
							bDel = unitDel;
							bAbs = dAbs;
							bestD = cd;
							bestPl = np;
						}
					}
				}
				// Commit the best delta for this unit.
				if (bestPl != null && Math.Abs(bestD - cur0) > 1e-9) {
					for (int k = 0; k < unit.Count; k++) {
						var m = unit[k];
						tiers[m.Item1].delta[m.Item2] = bestD;
						tiers[m.Item1].segCur[m.Item2] = bestPl[k].Item1;
						tiers[m.Item1].wpCur[m.Item2] = bestPl[k].Item2;
					}
					changed = true;
				}
			}
		}
		int missing = 0;
		foreach (var btier in tiers) {
			int cnt = 0;
			var li = new List<int>();
			var wp = new Dictionary<int, (double, double, double, double)>();
			for (int v = 0; v < btier.vomIdx.Count; v++) {
				li.Add(btier.segCur[v]);
				if (btier.hasWp[v])
					wp[btier.segCur[v]] = btier.wpCur[v];
				bool moved = Math.Abs(btier.delta[v]) > 1e-9;
				if (moved) {
					cnt++;
					seatDebug.Add($"MOVB tier={btier.ti} seg={btier.vomIdx[v]}->{btier.segCur[v]} delta={F(btier.delta[v], "0")}");
				}
				// Each planned tier reports its own rects; a null rect with rects present counts
				// as missing.
				var rect = btier.rectOf[v]; // the moved vomitory is THIS tier's own rect
				if (rect != null) {
					var s = rect.DuplicateCurve();
					if (moved) {
						// The shift is measured between rect-midpoint positions on the ring, so
						// the rect follows curvature rather than a straight offset.
						var at0 = PointAtArc(btier.ring, btier.vArc, btier.nSeg, btier.isClosed, btier.totalArc, (btier.lo0[v] + btier.hi0[v]) * 0.5);
						var at1 = PointAtArc(btier.ring, btier.vArc, btier.nSeg, btier.isClosed, btier.totalArc, (btier.lo0[v] + btier.hi0[v]) * 0.5 + btier.delta[v]);
						s.Translate(at1.Item1 - at0.Item1, at1.Item2 - at0.Item2, 0); // source vomitory follows its seat along the ring
					}
					shifted.Add((btier.ti, s, moved ? btier.delta[v] : 0)); // mode-B shift along the source
				} else if (btier.hasRects)
					missing++;
			}
			tierPlans[btier.ti] = (li, wp, cnt);
		}
		if (missing > 0 && warns != null)
			warns.Add($"Vom Shift 1: {missing} vomitory rectangle(s) are missing from the layout (the source rectangle could not be resolved).");
		return (tierPlans, shifted);
	}

	private static (double, double, double, double) MergeWp((double, double) a, (double, double) b) => (a.Item1, a.Item2, b.Item1, b.Item2);

	// Point on a ring at an arc position (wrapped on a closed ring, clamped on an open one): position, tangent and the
	// negated field-side direction. Null for a degenerate ring or segment.
	private static (double px, double py, double ux, double uy, double nx, double ny)? RingPointAt(List<Point3d> ring, double[] vArcR, int nSeg, bool closed, double ccx, double ccy, double arcPos, List<Point3d> upRef = null) {
		double total = vArcR[nSeg];
		if (total < 1e-9)
			return null;
		if (closed)
			arcPos = (arcPos % total + total) % total;
		else
			arcPos = Math.Max(0, Math.Min(total, arcPos));
		int seg = SegIndexAtArc(vArcR, nSeg, arcPos);
		(double ax, double ay, double ux, double uy, double L)? g = SegGeom(ring, seg);
		if (g == null)
			return null;
		double off = arcPos - vArcR[seg];
		double px = g.Value.ax + g.Value.ux * off, py = g.Value.ay + g.Value.uy * off;
		var (fx, fy) = FieldSide(-g.Value.uy, g.Value.ux, px, py, upRef, seg, false, ccx, ccy);
		// The last pair is the negated field-side direction.
		return (px, py, g.Value.ux, g.Value.uy, -fx, -fy);
	}

	// Rect bounds of an aisle axis at row j. Off a mapped span the axis has a single position, returned as a zero-width span.
	internal static ((double, double, double, double), bool)? AxWpAt(AisleAxis u, int j) {
		if (u == null)
			return null;
		var b = u.BoundsAt(j);
		if (b.HasValue)
			return (b.Value, true);
		var p = u.PosAt(j);
		// The false flag marks the zero-width fallback bounds.
		return ((p.Item1, p.Item2, p.Item1, p.Item2), false); // zero bounds: laterals snap to their own position; never rendered as a rectangle
	}

	// A seat's vomitory covers only the rows listed for its segment; segments without a row list use the tier-wide value.
	internal static bool VomTreadAt(SeatTierCtx c, int seg, int j, bool tierWide) => c.vomRowsBySeg == null || !c.vomRowsBySeg.TryGetValue(seg, out var rs) ? tierWide : rs.Any(r => j >= r.Item1 && j <= r.Item2 + 1);
	internal static bool VomSpanAt(SeatTierCtx c, int seg, int j, bool tierWide) => c.vomRowsBySeg == null || !c.vomRowsBySeg.TryGetValue(seg, out var rs) ? tierWide : rs.Any(r => j >= r.Item1 && j <= r.Item2);
}
}
