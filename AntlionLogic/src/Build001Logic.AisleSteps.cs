/*
 * Builds the 3D aisle step solids for one build run from the seating record's step outlines and
 * stores them in br.aisle_steps3d. Per-tier lookup tables are built first and only read
 * afterwards: ring centroids, top-ring cumulative lengths and cut-end half-planes. This lets the
 * per-step work run in Parallel.For, with each task writing its own stepOut slot and raising
 * shared counters through Interlocked. Each step gets a row and sub-index from the record's own
 * step lists, or from ring geometry when those lists are absent, and these set its base z and
 * height before optional clipping and extrusion by StepBox. An opt-in probe then checks whether
 * steps and seats have a solid body beneath them and records counts and notes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
	public partial class Build001Logic
	{
		private sealed partial class BuildRun
		{
			// 패스: AISLE 스텝 — 두 std 단 사이 입상 입체
			private void BuildAisleSteps()
			{
				sw.Restart();
				nStepIn = sr.aisle_steps.Count;
				double max_riser_step = Cut001Logic.MetaD(meta, "max_riser_step", SeatLogic.MaxRiserStepDefault);
				double StepDepth = Units.L(280.0);
				// 단별 무게중심·top 누적 길이 — 폴백 경로의 안쪽/바깥 판정에 쓴다
				var centOf = new Dictionary<int, (double Cx, double Cy)>();
				var topCumOf = new Dictionary<int, (double[] Cum, double Tot)>();
				foreach (var kv in ringsOf)
				{
					var pts0 = kv.Value[0].pts0;
					// A closed ring repeats its first point at the end, so that point is left out
					// to keep the centroid from counting the vertex twice.
					int nn = SeatLogic.IsClosedPts(pts0) ? pts0.Count - 1 : pts0.Count;
					double sx = 0.0, sy = 0.0;
					for (int k = 0; k < nn; k++) { sx += pts0[k].X; sy += pts0[k].Y; }
					centOf[kv.Key] = (sx / nn, sy / nn);
					// The top ring is the last entry in each tier's ring list, and its cumulative
					// lengths feed Foot in the fallback outside-the-top-ring test.
					var topPts = kv.Value[kv.Value.Count - 1].pts0;
					topCumOf[kv.Key] = Cut001Logic.BuildCum(topPts);
				}
				// The record's step data is used only when all three per-step lists have exactly
				// one entry per step; any mismatch sends every step down the geometric fallback.
				bool hasStepMeta = sr.aisle_step_row.Count == nStepIn && sr.aisle_step_sub.Count == nStepIn && sr.aisle_step_n.Count == nStepIn;
				if (!hasStepMeta && nStepIn > 0)
				{
					dbg.Add("STEP meta 없음(구 SRD) — 기하 역산 폴백");
					stepGeomFallback = true;
				}
				List<CutEndInfo> cuts;
				{
					// A missing "cut_ends" key or a value of another type gives an empty list, so
					// no step is clipped.
					if (!(meta.TryGetValue("cut_ends", out var cutsObj) && (cutsObj is List<CutEndInfo> found)))
					{
						found = new List<CutEndInfo>();
					}

					cuts = found;
				}
				double aisleWClip = Cut001Logic.MetaD(meta, "aisle_width", SeatLogic.AisleWidthDefault);
				var clipOf = new Dictionary<int, List<(double ax, double ay, double dx, double dy, double sgn, List<Point3d> epts)>>();
				foreach (var ce in cuts)
				{
					if (ce == null || ce.end_points.Count == 0) continue;
					double rcx = ce.rx - ce.ax, rcy = ce.ry - ce.ay;
					// crs is the cross product of the cut direction with the vector from (ax, ay)
					// to the reference point (rx, ry); near zero means that point lies on the cut
					// line, so no side can be chosen and the cut is dropped.
					double crs = ce.dx * rcy - ce.dy * rcx;
					if (Math.Abs(crs) <= Tol)
					{
						System.Threading.Interlocked.Increment(ref nStepClipNoDir);
						continue;
					}
					if (!clipOf.TryGetValue(ce.tier_index, out var cl))
					{
						clipOf[ce.tier_index] = cl = new List<(double, double, double, double, double, List<Point3d>)>();
					}
					// The sign makes the reference point test negative in the side test below: crs
					// = 5 gives sgn = -1 and 5 × -1 = -5. Step corners on the reference point's
					// side therefore count as hasNeg.
					cl.Add((ce.ax, ce.ay, ce.dx, ce.dy, crs > 0.0 ? -1.0 : 1.0, ce.end_points));
				}
				var stepOut = new Brep[nStepIn];
				// 스텝별 독립이라 병렬화(출력 비의존).
				System.Threading.Tasks.Parallel.For(0, nStepIn, i =>
				{
					var pl = sr.aisle_steps[i];
					int tier = i < sr.aisle_step_tier.Count ? sr.aisle_step_tier[i] : -1;
					// Steps on a switched-off tier are dropped without being counted, unlike the
					// nStepSkip case below.
					if (tier >= 0 && !TierOn(tier)) return; // 단 꺼짐 = 제외(카운트 없음)
					if (pl == null || tier < 0 || !ringsOf.TryGetValue(tier, out var rs))
					{
						System.Threading.Interlocked.Increment(ref nStepSkip); return;
					}
					if (hasStepMeta && sr.aisle_step_n[i] == 0) return; // 스텝 수 0 = 입체 없음
					var pts = SeatLogic.PolylinePts(pl);
					if (pts == null || pts.Count < 4)
					{
						System.Threading.Interlocked.Increment(ref nStepFail); return;
					}
					double pcx = 0.0, pcy = 0.0;
					int pn = SeatLogic.IsClosedPts(pts) ? pts.Count - 1 : pts.Count;
					for (int j = 0; j < pn; j++)
					{
						pcx += pts[j].X; pcy += pts[j].Y;
					}
					pcx /= pn; pcy /= pn;
					var ring = rs;
					var zs = zOf[tier];
					// Capping n at ring.Count - 1 keeps ring k + 1 available for every row k below
					// n.
					int n = Math.Min(zs.Count, ring.Count - 1);
					if (n < 1) { System.Threading.Interlocked.Increment(ref nStepFail); return; } // 빈 단
					var rows = tier < sr.sections.Count ? sr.sections[tier]?.rows : null;
					int FC = frontCutOf.TryGetValue(tier, out var fcv) ? fcv : 0;
					int k, nSteps, rel;
					if (hasStepMeta)
					{ // ① 스텝 자신의 기록(행·서브 인덱스·스텝 수)
						k = Surv(frontCutOf, tier, sr.aisle_step_row[i]);
						// A negative Surv result yields no solid. A result past the last row is
						// only counted in nStepRowClamp here and is clamped to n - 1 at bk.
						if (k < 0) { System.Threading.Interlocked.Increment(ref nStepRowCut); return; } // 행컷 단 = 스텝 없음(0.2)
						if (k > n - 1) System.Threading.Interlocked.Increment(ref nStepRowClamp);
						rel = Math.Max(0, sr.aisle_step_sub[i]);
						// Raising nSteps to at least rel + 1 keeps nSteps - rel at 1 or more, so
						// the height fraction never drops to zero. For example, sub 3 with a
						// recorded count of 2 gives nSteps 4.
						nSteps = Math.Max(sr.aisle_step_n[i], rel + 1);
					}
					else
					{ // ② 구 SRD 폴백 — 링 기하로 행·서브 인덱스 역산
						var (f1, f2) = NearestTwoRings(ring, pcx, pcy);
						// The lower of the two nearest ring indices is taken as the row, clamped
						// to 0..n-1.
						k = Math.Max(0, Math.Min(Math.Min(f1, f2), n - 1));
						bool inward = false;
						// This test runs only when the nearest ring is the top one. The step is
						// marked past the top ring when its centroid is farther from the tier
						// centroid than its foot point on the top ring, by more than Tol.
						if (f1 == ring.Count - 1)
						{
							var (ccx, ccy) = centOf[tier];
							var ringTop = ring[ring.Count - 1].pts0;
							var (cumC, totC) = topCumOf[tier];
							var foot = Foot(ringTop, cumC, pcx, pcy);
							double dRoof = Math.Sqrt((pcx - ccx) * (pcx - ccx) + (pcy - ccy) * (pcy - ccy));
							double dNear = Math.Sqrt((foot.Item2.X - ccx) * (foot.Item2.X - ccx) + (foot.Item2.Y - ccy) * (foot.Item2.Y - ccy));
							if (dRoof > dNear + Tol) inward = true;
						}
						double F;
						if (inward)
						{
							k = n - 1;
							double dep = rows != null && k + FC < rows.Count ? (rows[k + FC].tread_depth ?? SeatLogic.DepthDefault) : SeatLogic.DepthDefault;
							// For a step past the top ring, F is the top row's tread depth minus
							// the step's distance from the top ring. Otherwise F is the distance
							// to ring k + 1.
							F = dep - DistToRing(ring[ring.Count - 1].pts0, pcx, pcy);
						}
						else
						{
							F = DistToRing(ring[Math.Min(k + 1, ring.Count - 1)].pts0, pcx, pcy);
						}
						// rel counts whole StepDepth units in F after a half-depth offset. With a
						// StepDepth of 280, F = 700 gives round(560 / 280) = 2, and any F below
						// 140 gives 0.
						rel = Math.Max(0, (int)Math.Round((F - StepDepth * 0.5) / StepDepth));
						double dz = rows != null && k + FC < rows.Count ? (rows[k + FC].riser_height ?? 0.0) : 0.0;
						// With a riser of 450 and a max_riser_step of 180, ceil(2.5) - 1 = 2. The
						// result is held between 1 and 2 and then raised to rel + 1, and a zero or
						// missing riser gives 1.
						nSteps = Math.Max(Math.Max(Math.Min(dz > 0.0 ? (int)Math.Ceiling(dz / max_riser_step) - 1 : 0, 2), 1), rel + 1);
					}
					// On the metadata path k can exceed n - 1, so it is clamped again before zs is
					// indexed.
					int bk = Math.Max(0, Math.Min(k, n - 1));
					double gx = zs[bk];
					double gy = bk + 1 < zs.Count ? zs[bk + 1] - zs[bk] : 0.0; // 단 높이 = 다음 단과의 z 차 — 없으면 riser 또는 직전 단 간격으로 보충
					if (gy <= Tol)
					{
						double gapZ = rows != null && bk + FC < rows.Count ? (rows[bk + FC].riser_height ?? 0.0) : 0.0;
						// A recorded riser takes priority, and the previous tier gap is used only
						// when no riser is given and a lower row exists. On row 0 with no riser,
						// gy stays 0 and the step gets zero height.
						if (gapZ <= 0.0 && bk >= 1) gapZ = zs[bk] - zs[bk - 1];
						gy = gapZ;
					}
					// Step height is a share of the tier gap that shrinks with the sub index. For
					// example, nSteps = 3 and rel = 0 gives 3/4 of gy, while rel = 2 gives 1/4.
					double gHUp = (double)(nSteps - rel) / (nSteps + 1);
					double gHeight = gy > Tol ? gHUp * gy : 0.0;
					var clipped = pts;
					if (clipOf.TryGetValue(tier, out var clipInfo))
					{
						if (clipped.Count > 1 && clipped[0].DistanceTo(clipped[clipped.Count - 1]) <= Tol) clipped = clipped.GetRange(0, clipped.Count - 1); // 닫힌 링
						bool anySel = false;
						foreach (var (ax, ay, dx, dy, sgn, epts) in clipInfo)
						{
							bool hasPos = false, hasNeg = false;
							foreach (var pt in clipped)
							{
								// cr is the signed side test against the cut line. Values of zero
								// or above count as the surviving side.
								double cr = (dx * (pt.Y - ay) - dy * (pt.X - ax)) * sgn;
								if (cr >= 0.0) hasPos = true; else hasNeg = true;
							}
							if (!hasNeg) continue; // 통과：전량 살아 남음
							// 절단 끝점이 통로 폭 + 스텝 대각보다 멀면 자르지 않음: 스텝 형상 보존
							double minD2 = double.MaxValue;
							foreach (var ep in epts)
							{
								double dpx = ep.X - pcx, dpy = ep.Y - pcy;
								double dd = dpx * dpx + dpy * dpy;
								if (dd < minD2) minD2 = dd;
							}
							// Squared distances are compared: the nearest cut end point to the
							// step centroid against aisle width plus DiagXY of the outline.
							double limD = aisleWClip + DiagXY(clipped);
							if (minD2 > limD * limD) continue;
							// When every corner is on the negative side, the outline is emptied
							// without calling ClipHalfPlane.
							clipped = hasPos ? Cut001Logic.ClipHalfPlane(clipped, ax, ay, dx, dy, sgn) : new List<Point3d>();
							anySel = true;
							// Fewer than three points leave no polygon, so the remaining cuts are
							// skipped.
							if (clipped.Count < 3) break;
						}
						if (anySel)
						{
							// Only steps touched by at least one cut are counted as clipped or
							// gone. Steps no cut touches go straight to StepBox.
							if (clipped.Count < 3) { System.Threading.Interlocked.Increment(ref nStepClipGone); return; }
							System.Threading.Interlocked.Increment(ref nStepClip);
						}
					}
					// StepBox receives the base z gx and height gHeight, and a null result is
					// counted in nStepFail.
					var box = StepBox(clipped, gx, gHeight);
					if (box != null) { stepOut[i] = box; System.Threading.Interlocked.Increment(ref nStepZ); }
					else System.Threading.Interlocked.Increment(ref nStepFail);
				});
				// Results are gathered serially in index order, so outSteps keeps the order of
				// sr.aisle_steps whatever the thread scheduling, and outStepTier stays aligned
				// with it entry by entry.
				for (int q = 0; q < stepOut.Length; q++)
				{
					if (stepOut[q] != null)
					{
						outSteps.Add(stepOut[q]);
						outStepTier.Add(q < sr.aisle_step_tier.Count ? sr.aisle_step_tier[q] : -1);
					}
				}
				br.aisle_steps3d = outSteps;
				// 진단 프로브: 스텝·좌석 아래 본체/VOM 유무 집계. 기본 꺼짐 — "ANTLION_AISLE_PROBE=1"로만 작동(출력 비의존).
				if (Environment.GetEnvironmentVariable("ANTLION_AISLE_PROBE") == "1" && (outSteps.Count > 0 || outSeatPlanes.Count > 0))
				{
					var swP = System.Diagnostics.Stopwatch.StartNew();
					double dropP = Units.L(50.0); // 탐지점 하강 거리
					var solids = new List<(Brep Sp, BoundingBox Bbp)>();
					foreach (var b in outBreps)
					{
						if (b == null || !b.IsSolid) continue;
						// Each solid's box is stored so that a cheap box test can reject a point
						// before IsPointInside is called.
						solids.Add((b, b.GetBoundingBox(false)));
					}
					var vomPolys = new List<List<Point3d>>();
					foreach (var vr in sr.vom_rects)
					{
						var pl = vr != null ? SeatLogic.PolylinePts(vr) : null;
						if (pl != null && pl.Count >= 3) vomPolys.Add(pl);
					}
					// Probe points with no solid around them, how many of those lie under a vomitory, and
					// the tiers they belong to.
					(int noBody, int noBodyVom, string note) ProbeBodies(List<(Point3d Q, int Tier, BoundingBox Bb)> qs)
					{
						int nb = 0, nbv = 0; var tiers = new SortedSet<int>();
						foreach (var (q, t, _) in qs)
						{
							// A point counts as having a body if any solid's box contains it and
							// the solid reports it inside.
							if (solids.Any(s => s.Bbp.Contains(q) && s.Sp.IsPointInside(q, Tol, false))) continue;
							nb++; tiers.Add(t);
							if (vomPolys.Any(p => Cut001Logic.PointInPolyXy(p, q.X, q.Y))) nbv++;
						}
						return (nb, nbv, nb > 0 ? $" no_body_tiers=[{string.Join(",", tiers)}]" : "");
					}
					var stepB = new List<(Point3d Q, int Tier, BoundingBox Bb)>();
					for (int si = 0; si < outSteps.Count; si++)
					{
						var bb = outSteps[si].GetBoundingBox(false);
						// The step probe point is the centre of the step's box in XY, placed dropP
						// below the box's bottom.
						stepB.Add((new Point3d((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, bb.Min.Z - dropP), si < outStepTier.Count ? outStepTier[si] : -1, bb));
					}
					var probe = ProbeBodies(stepB);
					nProbeSteps = outSteps.Count; nProbeNoBody = probe.noBody; nProbeSolids = solids.Count; nProbeNoBodyVom = probe.noBodyVom; probeNote = probe.note;
					double wP = Cut001Logic.MetaD(meta, "seat_width", SeatLogic.SeatWidthDefault);
					double dp = Cut001Logic.MetaD(meta, "seat_depth", SeatLogic.SeatDepthDefault);
					var seatQ = new List<(Point3d Q, int Tier, BoundingBox Bb)>();
					for (int si = 0; si < outSeatPlanes.Count; si++)
					{
						var pl = outSeatPlanes[si];
						var org = pl.Origin;
						// The recorded width and depth for each seat are used when present, and
						// the metadata defaults otherwise.
						double wi = si < br.seat_w.Count ? br.seat_w[si] : wP;
						double di = si < br.seat_d.Count ? br.seat_d[si] : dp;
						var exX = pl.XAxis * wi;
						var exY = pl.YAxis * di;
						var bb = BoundingBox.Empty;
						bb.Union(org); bb.Union(org + exX); bb.Union(org + exX + exY); bb.Union(org + exY);
						// The seat probe point is the centre of the seat rectangle in XY, placed
						// dropP below the plane origin's Z.
						var q = org + exX * 0.5 + exY * 0.5;
						seatQ.Add((new Point3d(q.X, q.Y, org.Z - dropP), si < outSeatTier.Count ? outSeatTier[si] : -1, bb));
					}
					var probeSeat = ProbeBodies(seatQ);
					nProbeSeats = outSeatPlanes.Count; nProbeSeatNoBody = probeSeat.noBody; nProbeSeatNoBodyVom = probeSeat.noBodyVom; probeSeatNote = probeSeat.note;
					// 진단: 본체 없는 좌석이 있으면 본체 bbox와 앞 4개 좌석의 평면·탐지점·본체별 포함 축을 note에 첨부(출력 비의존).
					if (probeSeat.noBody > 0 && seatQ.Count > 0)
					{
						var sb = new StringBuilder(" seatdiag[");
						sb.Append($"seatW={wP:F0} seatD={dp:F0} drop={dropP:F0} ");
						for (int bi = 0; bi < solids.Count; bi++)
						{
							var bb = solids[bi].Bbp;
							sb.Append($"body{bi}(x{bb.Min.X:F0}..{bb.Max.X:F0} y{bb.Min.Y:F0}..{bb.Max.Y:F0} z{bb.Min.Z:F0}..{bb.Max.Z:F0}) ");
						}
						int seen = 0;
						// These are the first four seats in order, whether or not they lack a
						// body.
						for (int si = 0; si < seatQ.Count && seen < 4; si++)
						{
							var pl = outSeatPlanes[si];
							var q = seatQ[si].Q;
							var detail = new List<string>();
							for (int bi = 0; bi < solids.Count; bi++)
							{
								var bb = solids[bi].Bbp;
								bool ix = q.X >= bb.Min.X - Tol && q.X <= bb.Max.X + Tol;
								bool iy = q.Y >= bb.Min.Y - Tol && q.Y <= bb.Max.Y + Tol;
								bool iz = q.Z >= bb.Min.Z - Tol && q.Z <= bb.Max.Z + Tol;
								// A tag such as "2:x-z" means the probe falls within body 2's box,
								// widened by Tol, in X and Z but not in Y.
								detail.Add(ix && iy && iz ? $"{bi}:xyz" : $"{bi}:{(ix ? "x" : "-")}{(iy ? "y" : "-")}{(iz ? "z" : "-")}");
							}
							sb.Append($"| s{si} t={seatQ[si].Tier}");
							sb.Append($" o=({pl.Origin.X:F0},{pl.Origin.Y:F0},{pl.Origin.Z:F0})");
							sb.Append($" X=({pl.XAxis.X:F2},{pl.XAxis.Y:F2},{pl.XAxis.Z:F2})");
							sb.Append($" Y=({pl.YAxis.X:F2},{pl.YAxis.Y:F2},{pl.YAxis.Z:F2})");
							sb.Append($" q=({q.X:F0},{q.Y:F0},{q.Z:F0}) bb[{string.Join(" ", detail)}]");
							seen++;
						}
						sb.Append("]");
						probeSeatNote += sb.ToString();
					}
					msProbeNb = swP.ElapsedMilliseconds;
				}
				msSteps = sw.ElapsedMilliseconds;
			}
		}
	}
}
