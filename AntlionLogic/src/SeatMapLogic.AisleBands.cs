/*
 * Builds plan-view (XY) outlines for a seat map: the nearest seat to a point, a deck band for each
 * seat run between two row rings, level aisle rectangles grown from aisle-step cells, and boolean
 * helpers that split, keep, subtract and merge lists of closed curves. Most helpers share one
 * pattern: a padded bounding-box prefilter, a curve-curve intersection test, a containment test
 * when nothing crosses, and then a boolean operation whose failure keeps the input whole and bumps
 * a caller counter. The call counters _nNearestSeat, _nBool and _nBoolSkip are shared run state;
 * the last two are incremented with Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Antlion.Contract;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Antlion.Logic {
  public partial class SeatMapLogic {
    private sealed partial class SeatMapRun {
      // Closest seat (plan XY) to uc over the given runs; v is that seat's run parameter.
      private void NearestSeatU(List<SeatMapLogic.Run> runs, BuildResult brd, Point3d uc, out double dist, out double v) {
        _nNearestSeat++;
        // dist starts at MaxValue so the first seat always wins; with no runs or no seats, dist
        // stays MaxValue and v stays 0.
        dist = double.MaxValue;
        v = 0.0;
        foreach (SeatMapLogic.Run run in runs) {
          for (int i = 0; i < run.seats.Count; i++) {
            Point3d o = brd.seat_planes3d[run.seats[i]].Origin;
            // Only the seat origin is flattened to Z 0; uc is used as given, so any Z it has adds
            // to every distance.
            o.Z = 0.0;
            double e = o.DistanceTo(uc);
            // A strict less-than means a tie keeps the seat found first.
            if (e < dist) {
              dist = e;
              // run.us is read at the same index as run.seats, so the two lists are treated as
              // parallel.
              v = run.us[i];
            }
          }
        }
      }

      // Closed deck band of one seat run between its row ring and the next one.
      private Curve RunBand(SeatMapLogic.Run r, Stand2DTier st, BuildResult brd, double seatW, double seatD) {
        // The band lies between the ring of this row and the ring of the next row; a missing ring
        // or a vertex-count mismatch falls back to the seat-quad band.
        Polyline ring0 = SeatMapLogic.RingOfRow(st, r.row);
        Polyline ring1 = SeatMapLogic.RingOfRow(st, r.row + 1);
        if (ring0 == null || ring1 == null || ring0.Count != ring1.Count)
          return SeatMapLogic.SeatQuadFallbackBand(r, brd, seatW, seatD);
        // Reading r.seats[Count - 1] needs a run with at least one seat.
        int lastSeat = r.seats[r.seats.Count - 1];
        Plane firstPlane = brd.seat_planes3d[r.seats[0]];
        Plane lastPlane = brd.seat_planes3d[lastSeat];
        Point3d start = firstPlane.Origin;
        start.Z = 0.0;
        // The band's end is the far edge of the last seat: its origin moved along its XAxis by
        // that seat's width.
        Point3d end = lastPlane.Origin + lastPlane.XAxis * SeatLogic.SeatW(brd, lastSeat, seatW);
        end.Z = 0.0;
        // Both parameters are measured on ring0 and reused on ring1, which is why the two rings
        // must have equal vertex counts.
        double u0 = ClosestU(ring0, start);
        double u1 = ClosestU(ring0, end);
        // reversed is set when the seats run against the ring's own direction.
        bool reversed = u1 < u0;
        List<Point3d> chain0 = SeatMapLogic.ChainBetween(ring0, u0, u1, reversed);
        List<Point3d> chain1 = SeatMapLogic.ChainBetween(ring1, u0, u1, reversed);
        if (chain0.Count < 2 || chain1.Count < 2)
          return SeatMapLogic.SeatQuadFallbackBand(r, brd, seatW, seatD);
        var pts = new List<Point3d>(chain0);
        // ring1's chain is reversed so the outline runs forward along chain0 and back along
        // chain1; chain0 A,B,C and chain1 D,E,F give A,B,C,F,E,D,A once pts[0] is appended.
        chain1.Reverse();
        pts.AddRange(chain1);
        pts.Add(pts[0]);
        var band = new PolylineCurve(pts.Select(p => new Point3d(p.X, p.Y, 0.0)));
        if (!SeatMapLogic.IsUsableBand(band))
          return SeatMapLogic.SeatQuadFallbackBand(r, brd, seatW, seatD);
        return band;
      }

      // Level aisle areas: one rectangle per aisle-step cell, extended along the
      // row direction up to the next blocking row, then unioned when possible.
      private List<Curve> AisleAreas(Stand2DTier st, SeatResult sr, int tier, Dictionary<int, List<Point3d>> seatsByRing, List<Point3d> wcPts, double seatW, double tol, out int nRaw, out int nRun) {
        nRaw = 0;
        nRun = 0;
        var areas = new List<Curve>();
        if (sr.aisle_steps == null) return areas;
        // Per-step rows are used only when the row list matches the step list in length; otherwise
        // every step gets row -1 and goes the raw path.
        bool hasRows = sr.aisle_step_row.Count == sr.aisle_steps.Count;
        Transform flatten = Transform.PlanarProjection(Plane.WorldXY);
        // far pushes an area that nothing blocks well past the outer rings, and pad stretches each
        // cell slightly past its ring depths; both are scaled by Units.L.
        double far = Antlion.Contract.Units.L(1000.0);
        double pad = Antlion.Contract.Units.L(10.0);
        var xy = new Dictionary<int, Polyline>();
        // scan bundles the tier, the shared ring cache xy and the seat data that RingXY,
        // BridgeTarget and RingDepth read by ref.
        var scan = new RingScan { st = st, xy = xy, seatsByRing = seatsByRing, wcPts = wcPts, side = 0.25 * seatW, tol = tol };

        // First and last rows that have a ring.
        int first = 0;
        // first and last are trimmed inward to the outermost rows whose ring resolves.
        int last = st.seat_curves.Count - 1;
        while (first < last && RingXY(first, ref scan) == null) first++;
        while (last > first && RingXY(last, ref scan) == null) last--;

        var seen = new HashSet<(int, long, long, long, long)>();
        var cells = new List<(int Row, Point3d C, Vector3d Across, Vector3d Along, double Lo, double Hi, double D0, double D1)>();
        for (int k = 0; k < sr.aisle_steps.Count; k++) {
          // Steps from other tiers, null steps and indices past the tier list are skipped.
          if (k >= sr.aisle_step_tier.Count || sr.aisle_step_tier[k] != tier || sr.aisle_steps[k] == null) continue;
          Curve step = sr.aisle_steps[k].DuplicateCurve();
          step.Transform(flatten);
          // Open steps are dropped entirely, not added raw.
          if (!step.IsClosed) continue;
          int row = hasRows ? sr.aisle_step_row[k] : -1;
          Polyline ring0 = row >= 0 ? RingXY(row, ref scan) : null;
          Polyline ring1 = row >= 0 ? RingXY(row + 1, ref scan) : null;
          // Without both rings, or without a polyline of at least four points, the flattened step
          // is added as-is after SimplifyForBool and counted in nRaw.
          if (ring0 == null || ring1 == null || !step.TryGetPolyline(out Polyline pl) || pl.Count < 4) {
            areas.Add(SimplifyForBool(step, tol));
            nRaw++;
            continue;
          }
          // A closed polyline repeats its first point, so that point is left out; a closed
          // rectangle has 5 points and nv 4.
          int nv = pl.IsClosed ? pl.Count - 1 : pl.Count;
          Point3d c = Point3d.Origin;
          for (int i = 0; i < nv; i++) c += pl[i];
          // c is the plain average of the vertices, not the area centroid.
          c /= nv;
          Point3d s = ring0.ClosestPoint(c);
          Point3d t = ring1.ClosestPoint(c);
          Vector3d along = t - s;
          // along is the plan direction from ring row to ring row+1 at c; Unitize fails when both
          // closest points coincide, and the step then goes raw.
          if (!along.Unitize()) {
            areas.Add(SimplifyForBool(step, tol));
            nRaw++;
            continue;
          }
          // across is along turned +90 degrees in XY.
          Vector3d across = new Vector3d(-along.Y, along.X, 0.0);
          double lo = double.MaxValue;
          double hi = double.MinValue;
          for (int i = 0; i < nv; i++) {
            // lo and hi are the step's vertex extents along across, measured from c.
            double w = (pl[i] - c) * across;
            lo = Math.Min(lo, w);
            hi = Math.Max(hi, w);
          }
          Point3d a0 = c + across * lo;
          Point3d a1 = c + across * hi;
          // Dedupe cells by row and rounded cross-span ends.
          if (seen.Add((row, (long)Math.Round(a0.X), (long)Math.Round(a0.Y), (long)Math.Round(a1.X), (long)Math.Round(a1.Y))))
            cells.Add((row, c, across, along, lo, hi, (s - c) * along, (t - c) * along));
        }

        double side = 0.25 * seatW;
        // byRow maps each row to its cell indices so HasCellOnRow only scans that row.
        var byRow = new Dictionary<int, List<int>>();
        for (int i = 0; i < cells.Count; i++) {
          if (!byRow.TryGetValue(cells[i].Row, out List<int> idx)) {
            idx = new List<int>();
            byRow[cells[i].Row] = idx;
          }
          idx.Add(i);
        }

        for (int ci = 0; ci < cells.Count; ci++) {
          var cell = cells[ci];
          int row = cell.Row;
          Point3d c = cell.C;
          Vector3d across = cell.Across;
          Vector3d along = cell.Along;
          double lo = cell.Lo;
          double hi = cell.Hi;
          double d0 = cell.D0 - pad;
          double d1 = cell.D1 + pad;
          // With no overlapping cell on the next row, the area grows upward until a row that
          // BridgeTarget accepts or until last.
          if (!HasCellOnRow(ci, row + 1, cells, byRow, side)) {
            int up = row + 1;
            while (up < last && !BridgeTarget(up, c, across, along, lo, hi, ref scan)) up++;
            double dUp = RingDepth(up, c, along, ref scan);
            // Reaching last means nothing blocked: d1 becomes the larger of d1 and a valid dUp,
            // plus far.
            if (up >= last) {
              d1 = Math.Max(d1, double.IsNaN(dUp) ? d1 : dUp) + far;
            } else if (!double.IsNaN(dUp)) {
              d1 = Math.Max(d1, dUp + pad);
            }
            // nRun counts cells that were stretched past at least one row.
            if (up > row + 1) nRun++;
          }
          if (!HasCellOnRow(ci, row - 1, cells, byRow, side)) {
            int down = row - 1;
            while (down >= first && !BridgeTarget(down, c, across, along, lo, hi, ref scan)) down--;
            // The downward walk reads ring down+1, the ring of the blocking row that faces the
            // cell, just as the upward walk reads ring up.
            double dDown = RingDepth(down + 1, c, along, ref scan);
            if (down < first) {
              double dFirst = RingDepth(first, c, along, ref scan);
              // Running past first means nothing blocked below: d0 drops to the smaller of d0 and
              // the first ring's depth, minus far.
              d0 = Math.Min(d0, double.IsNaN(dFirst) ? d0 : dFirst) - far;
            } else if (!double.IsNaN(dDown)) {
              d0 = Math.Min(d0, dDown - pad);
            }
            if (down < row - 1) nRun++;
          }
          Point3d p0 = c + across * lo;
          Point3d p1 = c + across * hi;
          // The rectangle's corners are the across span lo..hi at depths d0 and d1, closed by
          // repeating the first corner.
          areas.Add(new PolylineCurve(new[] { p0 + along * d0, p1 + along * d0, p1 + along * d1, p0 + along * d1, p0 + along * d0 }));
        }

        if (areas.Count < 2) return areas;
        Curve[] union = Curve.CreateBooleanUnion(areas, tol);
        // The union is used only when it returns at least one curve and every one is closed;
        // otherwise the separate rectangles are returned.
        if (union != null && union.Length != 0 && union.All(x => x != null && x.IsClosed))
          return union.ToList();
        return areas;
      }

      // True when another cell on the given row overlaps this cell across the row, widened by side.
      private static bool HasCellOnRow(int ci, int row, List<(int Row, Point3d C, Vector3d Across, Vector3d Along, double Lo, double Hi, double D0, double D1)> cells, Dictionary<int, List<int>> byRow, double side) {
        if (!byRow.TryGetValue(row, out List<int> idx)) return false;
        var a = cells[ci];
        foreach (int j in idx) {
          // m places the other cell's center on this cell's across axis, so its span is [m + Lo, m
          // + Hi]; with a.Lo = -1, a.Hi = 1, side 0.5, m = 2.2 and Lo = -0.5, 1.7 is not below
          // 1.5, so there is no overlap.
          double m = (cells[j].C - a.C) * a.Across;
          if (j != ci && m + cells[j].Hi > a.Lo - side && m + cells[j].Lo < a.Hi + side) return true;
        }
        return false;
      }

      // True when the plan chain crosses any ring of the tier.
      private static bool ChainCrossesTier(Stand2DTier st, List<Point3d> cp, double tol) {
        var pts = new List<Point3d>();
        foreach (Point3d q in cp) {
          var p = new Point3d(q.X, q.Y, 0.0);
          // Points are flattened, and any point within tol of the last kept one is skipped.
          if (pts.Count != 0 && !(pts[pts.Count - 1].DistanceTo(p) > tol)) continue;
          pts.Add(p);
        }
        if (pts.Count < 2) return false;
        var chain = new PolylineCurve(pts);
        // Every ring of the tier is flattened and tested, and the first intersection returns true.
        for (int i = 0; i < st.seat_curves.Count; i++) {
          Polyline ring = SeatMapLogic.RingPolyline(st, i);
          if (ring == null || ring.Count < 2) continue;
          var flat = new PolylineCurve(ring.Select(p => new Point3d(p.X, p.Y, 0.0)));
          CurveIntersections x = Intersection.CurveCurve(flat, chain, tol, tol);
          if (x != null && x.Count > 0) return true;
        }
        return false;
      }

      // Splits regions by an open chain and drops the pieces on the remSign side.
      private static List<Curve> SplitByChain(List<Curve> regions, List<Point3d> cp, int remSign, double tol, ref int nSplit, ref int nFail) {
        var pts = new List<Point3d>();
        foreach (Point3d q in cp) {
          var p = new Point3d(q.X, q.Y, 0.0);
          if (pts.Count != 0 && !(pts[pts.Count - 1].DistanceTo(p) > tol)) continue;
          pts.Add(p);
        }
        // A chain with fewer than two distinct points leaves the regions unchanged and returns the
        // same list.
        if (pts.Count < 2) return regions;
        var chain = new PolylineCurve(pts);
        var result = new List<Curve>();
        foreach (Curve region in regions) {
          if (region == null) continue;
          // With no crossings the region lies on one side; with one hit the chain cannot cut it,
          // so it is kept; two or more hits split it.
          int hits = Intersection.CurveCurve(region, chain, tol, tol)?.Count ?? 0;
          if (hits == 0) {
            // An uncrossed region is kept when the chain starts inside it or when its majority
            // side is not remSign.
            if (region.Contains(pts[0], Plane.WorldXY, tol) == PointContainment.Inside || SideVote(region, pts, chain, tol) != remSign)
              result.Add(region);
          } else if (hits == 1) {
            result.Add(region);
          } else {
            // The region and the chain are split into separate bounded regions on the XY plane,
            // with combining turned off.
            CurveBooleanRegions split = Curve.CreateBooleanRegions(new Curve[] { region, chain }, Plane.WorldXY, false, tol);
            if (split == null || split.RegionCount == 0) {
              nFail++;
              result.Add(region);
            } else {
              nSplit++;
              for (int i = 0; i < split.RegionCount; i++) {
                Curve[] rc = split.RegionCurves(i);
                // Each piece is judged by the side vote of its first curve; a tie votes 0, so such
                // a piece is dropped only when remSign is 0.
                if (rc == null || rc.Length == 0 || rc[0] == null || SideVote(rc[0], pts, chain, tol) == remSign) continue;
                foreach (Curve piece in rc)
                  if (piece != null && piece.IsClosed) result.Add(piece);
              }
            }
          }
        }
        return result;
      }

      // Majority side of the curve's points (off the chain) relative to the open chain.
      private static int SideVote(Curve c, List<Point3d> c2, Curve chain, double tol) {
        IEnumerable<Point3d> samples;
        if (c.TryGetPolyline(out Polyline pl)) {
          // Polylines are sampled at their vertices; other curves at normalized parameters i/64
          // for i below SimplifyMinVerts.
          samples = pl;
        } else {
          samples = Enumerable.Range(0, SimplifyMinVerts).Select(i => c.PointAt(c.Domain.ParameterAt(i / 64.0)));
        }
        int pos = 0;
        int neg = 0;
        foreach (Point3d q in samples) {
          // Samples within 2·tol of the chain lie on the cut and cast no vote.
          if (chain.ClosestPoint(q, out double t) && chain.PointAt(t).DistanceTo(q) <= 2.0 * tol) continue;
          int side = Build001Logic.OpenChainSide(c2, q.X, q.Y);
          if (side > 0) pos++;
          else if (side < 0) neg++;
        }
        // The majority sign wins; a tie or no votes gives 0.
        if (pos > neg) return 1;
        if (neg > pos) return -1;
        return 0;
      }

      private static string FpKind(SeatResult sr, int i) {
        // A kind index past the list defaults to "OPENING".
        if (i >= sr.cut_fp_kind.Count) return "OPENING";
        return sr.cut_fp_kind[i];
      }

      // EXTEND grace strips of the tier as closed bands; self-crossing ones are counted and dropped.
      private static List<Curve> GraceBands(SeatResult sr, int tier, double tol, double overlap, out int nSelfX) {
        nSelfX = 0;
        var bands = new List<Curve>();
        // Strips come from metadata under "grace_strips"; a missing entry or another type gives no
        // bands.
        if (sr.metadata == null || !sr.metadata.TryGetValue("grace_strips", out object raw)) return bands;
        var strips = raw as List<GraceStrip>;
        if (strips == null) return bands;
        foreach (GraceStrip g in strips) {
          if (g == null || g.tier_index != tier || g.mode != "EXTEND") continue;
          // n is the length of the shortest of the three parallel lists.
          int n = Math.Min(g.stations.Count, Math.Min(g.tx.Count, g.ty.Count));
          double len = Math.Sqrt(g.dx * g.dx + g.dy * g.dy);
          // Strips with fewer than two stations or a zero-length axis are skipped.
          if (n < 2 || len < 1e-9) continue;
          double ux = g.dx / len;
          double uy = g.dy / len;
          var inner = new List<Point3d>();
          var outer = new List<Point3d>();
          for (int i = 0; i < n; i++) {
            double tl = Math.Sqrt(g.tx[i] * g.tx[i] + g.ty[i] * g.ty[i]);
            // A zero-length offset cannot be normalized, so that station is skipped.
            if (tl < tol) continue;
            double x = g.ax + ux * g.stations[i];
            double y = g.ay + uy * g.stations[i];
            // The inner edge is pulled back by overlap against the offset and the outer edge
            // pushed out by the full offset; tx 0, ty 3 and overlap 0.5 give a strip 3.5 wide.
            inner.Add(new Point3d(x - g.tx[i] / tl * overlap, y - g.ty[i] / tl * overlap, 0.0));
            outer.Add(new Point3d(x + g.tx[i], y + g.ty[i], 0.0));
          }
          if (inner.Count < 2) continue;
          var pts = new List<Point3d>(inner);
          // The outer points are appended in reverse so the band forms one loop back to inner[0].
          for (int i = outer.Count - 1; i >= 0; i--) pts.Add(outer[i]);
          pts.Add(inner[0]);
          var band = new PolylineCurve(pts);
          CurveIntersections self = Intersection.CurveSelf(band, tol);
          if (self != null && self.Count > 0) nSelfX++;
          else bands.Add(band);
        }
        return bands;
      }

      // Intersects each region with the keep outlines; on a boolean failure the region stays whole.
      private List<Curve> KeepWithin(List<Curve> regions, List<Curve> keeps, double tol, ref int nFail, bool dropUntouched = false) {
        var result = new List<Curve>();
        // Keep boxes are padded by ten tolerances for a cheap overlap prefilter.
        List<BoundingBox> keepBoxes = keeps.Select(k => {
          BoundingBox kb = k.GetBoundingBox(true);
          kb.Inflate(tol * 10.0);
          return kb;
        }).ToList();
        foreach (Curve region in regions) {
          BoundingBox rb = region.GetBoundingBox(true);
          var pieces = new List<Curve>();
          bool touched = false;
          bool failed = false;
          for (int j = 0; j < keeps.Count && !failed; j++) {
            if (!SeatMapLogic.Overlap2D(keepBoxes[j], rb)) {
              Interlocked.Increment(ref _nBoolSkip);
              continue;
            }
            CurveIntersections x = Intersection.CurveCurve(region, keeps[j], tol, tol);
            // Without crossings, a region inside the keep is kept whole, a keep inside the region
            // is kept as a copy, and disjoint pairs add nothing.
            if (x == null || x.Count == 0) {
              if (keeps[j].Contains(region.PointAtStart, Plane.WorldXY, tol) == PointContainment.Inside) {
                pieces.Add(region);
                touched = true;
              } else if (region.Contains(keeps[j].PointAtStart, Plane.WorldXY, tol) == PointContainment.Inside) {
                pieces.Add(keeps[j].DuplicateCurve());
                touched = true;
              }
            } else {
              touched = true;
              Interlocked.Increment(ref _nBool);
              Curve[] cut = BoolOne(region, keeps[j], tol, true);
              // A null or empty result from BoolOne ends this region's loop as a failure.
              if (cut == null || cut.Length == 0) {
                failed = true;
                break;
              }
              foreach (Curve piece in cut)
                if (piece != null && piece.IsClosed) pieces.Add(piece);
            }
          }
          if (failed) nFail++;
          // Untouched regions are dropped only when dropUntouched is set; a failed region is kept
          // whole even if earlier keeps had produced pieces.
          if (!touched && dropUntouched) continue;
          if (!touched || failed) result.Add(region);
          else result.AddRange(pieces);
        }
        return result;
      }

      // Bands whose centroid lies in no region are trimmed and unioned into an overlapping region, else counted loose.
      private List<Curve> MergeLooseBands(List<Curve> regions, List<Curve> bands, List<Curve> strips, List<Curve> voms, List<(Curve, bool)> curveFps, List<(List<Point3d>, int)> openCuts, double tol, ref int nMerged, ref int nLoose) {
        foreach (Curve band in bands) {
          AreaMassProperties amp = AreaMassProperties.Compute(band);
          if (amp == null) continue;
          Point3d bc = amp.Centroid;
          bc.Z = 0.0;
          // Only the band's centroid is tested, so a band whose centroid lies in a region is
          // skipped even if parts of it stick out.
          if (regions.Any(rg => rg != null && rg.IsClosed && SeatMapLogic.InsideXY(rg, bc, tol))) continue;
          var parts = new List<Curve> { band };
          // Strips and voms are subtracted first, then each footprint is kept or subtracted by its
          // flag, and open cuts split last.
          parts = SubtractAll(parts, strips, tol);
          parts = SubtractAll(parts, voms, tol);
          foreach (var (fp, keep) in curveFps) {
            int nKeepFail = 0;
            parts = keep ? KeepWithin(parts, new List<Curve> { fp }, tol, ref nKeepFail, true) : SubtractAll(parts, new List<Curve> { fp }, tol);
          }
          int nSplit = 0;
          int nSplitFail = 0;
          foreach (var (cut, sign) in openCuts)
            parts = SplitByChain(parts, cut, sign, tol, ref nSplit, ref nSplitFail);
          foreach (Curve part in parts) {
            if (part == null || !part.IsClosed) continue;
            BoundingBox pb = part.GetBoundingBox(true);
            pb.Inflate(tol * 10.0);
            bool merged = false;
            // The first region whose box overlaps and whose union with the part is one closed
            // curve absorbs it; regions is updated in place, so later parts meet the grown region.
            for (int s = 0; s < regions.Count && !merged; s++) {
              if (regions[s] == null || !SeatMapLogic.Overlap2D(pb, regions[s].GetBoundingBox(true))) continue;
              Curve[] u = Curve.CreateBooleanUnion(new Curve[] { regions[s], part }, tol);
              if (u != null && u.Length == 1 && u[0] != null && u[0].IsClosed) {
                regions[s] = u[0];
                merged = true;
              }
            }
            if (merged) nMerged++;
            else nLoose++;
          }
        }
        // The same list that came in is returned, with merged regions replaced.
        return regions;
      }

      // Subtracts every band from d; a failed difference keeps the piece whole.
      private static List<Curve> MinusBands(Curve d, List<Curve> bands, double tol, ref int nFail) {
        // Each band is subtracted in turn from every piece left by the previous band.
        var pieces = new List<Curve> { d };
        foreach (Curve band in bands) {
          BoundingBox bb = band.GetBoundingBox(true);
          bb.Inflate(tol * 10.0);
          var next = new List<Curve>();
          foreach (Curve piece in pieces) {
            if (!SeatMapLogic.Overlap2D(bb, piece.GetBoundingBox(true))) {
              next.Add(piece);
              continue;
            }
            CurveIntersections x = Intersection.CurveCurve(piece, band, tol, tol);
            if (x == null || x.Count == 0) {
              // A piece that nothing crosses is dropped when it lies inside the band and kept
              // otherwise.
              if (band.Contains(piece.PointAtStart, Plane.WorldXY, tol) != PointContainment.Inside) next.Add(piece);
            } else {
              // Only closed difference pieces are kept; an empty or null difference counts as a
              // failure and keeps the piece.
              Curve[] diff = Curve.CreateBooleanDifference(piece, band, tol);
              if (diff == null || diff.Length == 0) {
                nFail++;
                next.Add(piece);
              } else {
                foreach (Curve m in diff)
                  if (m != null && m.IsClosed) next.Add(m);
              }
            }
          }
          pieces = next;
        }
        return pieces;
      }
    }
  }
}
