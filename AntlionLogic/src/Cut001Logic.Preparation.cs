/*
 * Prepares a cut run by filling the run's fields. It reads the seat sizes from the seat result
 * metadata and builds lookups of each tier's front and top rings with their cumulative lengths. It
 * resolves the axes and turns the optional cut curve into a chain, extending open ends and
 * dropping a curve that cuts no ring. It then checks the axis from/to spans and their offsets, and
 * settles how curve and axis cutting combine into one mode. Curve notices and then axis notices
 * are inserted into the warnings list where curve processing began. The method returns a finished
 * tuple only when the seat result is missing, and null otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Cut001Logic
{
	private sealed partial class CutRun
	{
		/// <summary>
		/// A non-null tuple is the finished output for the missing-input case; null means every
		/// field below has been set.
		/// </summary>
		private (SeatResult sr, List<Curve> crossLines, List<Point3d> axisPt, List<string> axisInfo,
			List<string> recordsText, List<Curve> removedRects, List<string> warnings,
			string diag, List<string> debug, List<Curve> cutTrace, List<Curve> allCuts,
				List<Curve> axisDummies, string perf)? Prepare()
		{
			if (srIn == null)
			{
				warnings.Add("Seat Result missing — no output.");
				// The lists already held are passed back as they are, with fresh empty lists in
				// the cut trace, all-cuts and axis-dummy slots.
				return (new SeatResult(), cutLines, axisPts, axisInfo, recordsText, removedRects, warnings,
					"CUT-001: no input", dbg, new List<Curve>(), new List<Curve>(), new List<Curve>(),
					 "perf_ms: n/a");
			}
			sr = srIn;

			// swAll times the whole preparation; msCache stores its reading once the ring tables
			// and the extent are built.
			swAll = Stopwatch.StartNew();
			// Each value falls back to its SeatLogic default; seat_min is truncated by the int
			// cast, so 3.7 becomes 3.
			seatW = MetaD(sr.metadata, "seat_width", SeatLogic.SeatWidthDefault, warnings);
			seatD = MetaD(sr.metadata, "seat_depth", SeatLogic.SeatDepthDefault, warnings);
			aisleW = MetaD(sr.metadata, "aisle_width", SeatLogic.AisleWidthDefault, warnings);
			seatMin = (int)MetaD(sr.metadata, "seat_min", SeatLogic.MinDefault, warnings);

			// ---- bowl rings per tier — seat_curves = [front row .. top row (last)] ----
			if (sr.stand2d?.tiers != null)
				foreach (var t in sr.stand2d.tiers)
				{
					// seat_curves[0] is the front row; tiers without curves get no entry in any
					// table.
					if (t == null || t.seat_curves.Count == 0) continue;
					var front = SeatLogic.PolylinePts(t.seat_curves[0]);
					if (front == null)
					{
						// The failed tier index is reported later, 1-based, but only if some cut
						// mode is active.
						tierRingFail.Add(t.tier_index);
						continue;
					}
					// Entries are keyed by tier_index, so two tiers with the same index leave only
					// the last one.
					var (frontCum, frontLen) = BuildCum(front);
					frontOf[t.tier_index] = (front, frontCum, frontLen, SeatLogic.IsClosedPts(front));
					// The tree covers the index range 0 to Count-2, so four points give 0..2; a
					// single point gets no tree.
					if (front.Count >= 2)
						frontTreeOf[t.tier_index] = BuildChainTree(front, 0, front.Count - 2);
					// A tier with one row has no topOf entry. Its length is the last cumulative
					// value.
					if (t.seat_curves.Count > 1)
					{
						var top = SeatLogic.PolylinePts(t.seat_curves[t.seat_curves.Count - 1]);
						if (top != null)
						{
							var (topCum, _) = BuildCum(top);
							topOf[t.tier_index] = (top, topCum, topCum[top.Count - 1], SeatLogic.IsClosedPts(top));
						}
					}
				}

			// ---- ring bounds → line extent ----
			double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
			// The extent comes from front rings only; top rings do not widen it.
			foreach ((List<Point3d> pts, double[] r, double l, bool closed) in frontOf.Values)
				foreach (Point3d p in pts)
				{
					minX = Math.Min(minX, p.X);
					minY = Math.Min(minY, p.Y);
					maxX = Math.Max(maxX, p.X);
					maxY = Math.Max(maxY, p.Y);
				}

			// lineExt is the box diagonal, so a 300 by 400 box gives 500. With no rings, minX
			// stays at MaxValue and maxX at MinValue, so the 100000-unit fallback applies; it also
			// applies when every point shares one X.
			lineExt = maxX > minX ? Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)) : Units.L(100000);
			msCache = swAll.ElapsedMilliseconds;

			sw = Stopwatch.StartNew();
			// ResolveAxes works from the front rings built above, so it has to run after them.
			var axes = ResolveAxes(sr, frontOf, dbg);
			canonical = axes.canonical;
			baseAnchors = axes.anchors;
			axDirs = axes.dirs;
			axisPts.AddRange(axes.markers);
			axisInfo.AddRange(axes.info);
			axisSrc = axes.src;
			tA1 = sw.ElapsedMilliseconds;
			tA2 = tA3 = 0;

			// ---- resolve cut curve → chain ----
			chain = null;
			axisMode = false;
			tConv = tExt = 0;
			chainHow = "";
			// Curve notices are held here and spliced in at cutNStart later, so they can still be
			// withdrawn if the curve is dropped or unused.
			var curveCat = new List<string>();   // curve notices → warn slot 1 (before spans)
			int cutNStart = warnings.Count;
			string cutExtMsg = null;
			if (cutCurve != null)
			{
				long swC = sw.ElapsedMilliseconds;
				// tConv holds only the conversion time; the extension time is measured separately.
				chain = ChainFromCurve(cutCurve, dbg, out chainHow);
				tConv = sw.ElapsedMilliseconds - swC;
				if (chain == null)
					curveCat.Add(
						"Cut Curve could not be read as a line - the curve was ignored; nothing was removed by it.");
				else
				{
					// +++ END EXTENSION — open curves only. An end that stops inside a stand
					//     band is extended in its own direction until it leaves the band; an
					//     end outside the bowl is extended until it reaches the stands.
					bool openChecked = false;
					// End extension needs an open curve and at least two chain points, because
					// each end's direction comes from its last two points.
					if (!cutCurve.IsClosed && sr.stand2d?.tiers != null && chain.pts.Count >= 2)
					{
						// The outer rings of all tiers are used here, enabled or not, together
						// with their common bounding box.
						var outer = new List<List<Point3d>>();
						var vbo = BoundingBox.Empty;
						foreach (var t in sr.stand2d.tiers)
						{
							if (t == null || t.seat_curves.Count == 0) continue;
							var o = SeatLogic.PolylinePts(t.seat_curves[t.seat_curves.Count - 1]);
							if (o == null || o.Count < 3) continue;
							outer.Add(o);
							foreach (var p in o) vbo.Union(p);
						}

						// per tier: the area tested for "inside a stand" (the outer ring on a
						// closed bowl, the tier band on an open one), its front row and its
						// outer ring
						var stands = new List<(List<Point3d> footprint, List<Point3d> fieldRow,
							List<Point3d> outerPlg)>();
						foreach (var t in sr.stand2d.tiers)
						{
							if (t == null || t.seat_curves.Count == 0) continue;
							var outerPlg = SeatLogic.PolylinePts(t.seat_curves[t.seat_curves.Count - 1]);
							var fieldRow = SeatLogic.PolylinePts(t.seat_curves[0]);
							if (outerPlg == null || outerPlg.Count < 3 || fieldRow == null || fieldRow.Count < 2)
								continue;
							// An open bowl tests against the tier band from OpenTierBand and falls
							// back to the outer ring when that returns null.
							stands.Add((SeatLogic.IsClosedPts(outerPlg) ? outerPlg
									: (OpenTierBand(t) ?? outerPlg), fieldRow, outerPlg));
						}

						bool Outside(Point3d dx) => outer.All(op => !PointInPolyXy(op, dx.X, dx.Y));

						if (outer.Count > 0)
						{
							Vector3d diag = vbo.Diagonal;
							// L caps every extension at the bowl diagonal and is never less than
							// 1000 units.
							double L = Math.Max(diag.Length, Units.L(1000));
							// an extended end that runs across the field towards another stand
							// stops this far short of that stand
							double stopMargin = Units.L(6000);
							int nStopped = 0;
							// Returns the first stand whose footprint contains the point, or -1
							// when none does.
							int StandAt(Point3d fc)
							{
								for (int gi = 0; gi < stands.Count; gi++)
									if (PointInPolyXy(stands[gi].footprint, fc.X, fc.Y)) return gi;
								return -1;
							}
							// A point is on a stand's field side when it is nearer that stand's
							// front row than its outer ring.
							bool FieldSideOf(int gi, Point3d gs) => DistToPts(stands[gi].fieldRow, gs)
								< DistToPts(stands[gi].outerPlg, gs);
							int NearestStand(Point3d hb)
							{
								int hBest = -1;
								double hBd = double.MaxValue;
								for (int hi = 0; hi < stands.Count; hi++)
								{
									double ds = Math.Min(DistToPts(stands[hi].fieldRow, hb), DistToPts(stands[hi].outerPlg, hb));
									if (ds < hBd) { hBd = ds; hBest = hi; }
								}
								return hBest;
							}
							// how far an end outside the bowl may be extended along its own
							// direction: up to L, or short of a stand reached across the field
							double OutsideExtLen(Point3d id, Vector3d ige)
							{
								// The probe walks in 250-unit steps. mMark is the last sampled
								// distance still inside the stand left behind. Say the end starts
								// outside and first meets a stand at d=2000. Then mEnd is -1, so
								// NearestStand at the end point is used, and the gap midpoint at
								// 1000 is tested. If the midpoint is on the field side, the entry
								// is bisected within 1750..2000 and the result is max(0,
								// entry-6000), which is 0.
								double g0 = Units.L(250);
								int mStart = StandAt(id);
								int mEnd = mStart;          // the last stand the probe left
								double mMark = 0;
								for (double d = g0; d <= L; d += g0)
								{
									int mi = StandAt(id + ige * d);
									if (mi < 0)
									{
										// This is the step where the probe has just left a stand:
										// remember the stand and the last inside distance.
										if (mStart >= 0) { mEnd = mStart; mMark = d - g0; }   // exit found
										mStart = -1;
										continue;
									}
									if (mStart >= 0)
									{
										// While still inside stands, track the current one so the
										// exit records the right stand.
										mStart = mi;
										continue;
									}
									// entering a stand again after a gap: if the gap lies on the
									// field side of the stand left behind, stop short of this one
									Point3d fieldProbe = id + ige * ((mMark + d) * 0.5);
									int from = mEnd >= 0 ? mEnd : NearestStand(id + ige * mMark);
									if (from >= 0 && FieldSideOf(from, fieldProbe))
									{
										double eLo = d - g0, eHi = d;
										while (eHi - eLo > Units.L(1))
										{
											double mm = (eLo + eHi) * 0.5;
											if (StandAt(id + ige * mm) < 0) eLo = mm;
											else eHi = mm;
										}
										nStopped++;
										return Math.Max(0, eLo - stopMargin);
									}
									mStart = mi;
								}
								return L;
							}
							// Work on a copy; ext counts extended ends from both passes.
							var cpts = new List<Point3d>(chain.pts);
							int ext = 0;

							// -- END INSIDE A STAND BAND ----------------------------------
							// The band is taken over all enabled tiers together, so an end
							// between two tier arcs is still inside the band.
							{
								var bandOuter = new List<List<Point3d>>();
								var bandInner = new List<List<Point3d>>();
								foreach (var t in sr.stand2d.tiers)
								{
									// Unlike the outer list above, the band uses only enabled
									// tiers, and each front row needs at least three points.
									if (t == null || t.seat_curves.Count == 0 || !TierOn(t.tier_index)) continue;
									var outerPlg = SeatLogic.PolylinePts(t.seat_curves[t.seat_curves.Count - 1]);
									var innerPts = SeatLogic.PolylinePts(t.seat_curves[0]);
									if (outerPlg == null || outerPlg.Count < 3
										|| innerPts == null || innerPts.Count < 3)
										continue;
									bandOuter.Add(outerPlg);
									bandInner.Add(innerPts);
								}

								double step = Units.L(50);
								double fine = Units.L(1);
								double fieldMargin = Units.L(5000);

								// inside some tier's outer ring and not inside every front row
								bool InBand(Point3d kd) => bandOuter.Any(op => PointInPolyXy(op, kd.X, kd.Y))
									&& !bandInner.All(kp => PointInPolyXy(kp, kd.X, kd.Y));

								// distance along a direction until the point leaves the band
								double ExitLen(Point3d kv, Vector3d kx)
								{
									// Coarse 50-unit steps, then bisection to 1 unit, then further
									// steps while still outside, up to 5000. An exit bisected to
									// about 430 with no band ahead gives 430+5000=5430.
									// Re-entering the band after 1000 stops at the last step
									// outside before it.
									for (double lg = step; lg <= L; lg += step)
										if (!InBand(kv + kx * lg))
										{
											double ki = lg - step, km = lg;
											while (km - ki > fine)
											{
												double kt = (ki + km) * 0.5;
												if (InBand(kv + kx * kt)) ki = kt; else km = kt;
											}
											// step on past the exit while still outside the
											// band, up to the field margin
											double mj = 0;
											for (double mk = step; mk <= fieldMargin; mk += step)
											{
												if (InBand(kv + kx * (km + mk))) break;
												mj = mk;
											}
											return km + mj;
										}
									return -1;   // no exit along this direction
								}

								var bs = new List<string>();
								var bt = new List<string>();
								bool bx = false;   // an in-band end we couldn't escape
								if (bandOuter.Count > 0)
								{
									// The direction runs from the second point to the first, so
									// the extension continues the curve past its start.
									if (InBand(cpts[0]))
									{
										Vector3d kd = cpts[0] - cpts[1];
										if (kd.Length > 1e-9)
										{
											kd.Unitize();
											double kl = ExitLen(cpts[0], kd);
											// bs feeds the debug line and bt the user notice,
											// formatted in display units.
											if (kl > 0) { cpts.Insert(0, cpts[0] + kd * kl); bs.Add(SeatLogic.F(kl, "0")); bt.Add(Units.Fmt(kl)); }
											else bx = true;
										}
									}
									if (InBand(cpts[cpts.Count - 1]))
									{
										Vector3d kd = cpts[cpts.Count - 1] - cpts[cpts.Count - 2];
										if (kd.Length > 1e-9)
										{
											kd.Unitize();
											double kl = ExitLen(cpts[cpts.Count - 1], kd);
											if (kl > 0) { cpts.Add(cpts[cpts.Count - 1] + kd * kl); bs.Add(SeatLogic.F(kl, "0")); bt.Add(Units.Fmt(kl)); }
											else bx = true;
										}
									}
								}
								// The notice is kept in cutExtMsg so the ineffective guard can
								// take it back out.
								if (bs.Count > 0)
								{
									ext += bs.Count;
									cutExtMsg = $"the cut curve stops inside the stand - {bs.Count} end(s) extended by "
										+ string.Join(" and ", bt) + " in the curve's own direction until it leaves the stand, "
										+ "so every row in its way is cut. Draw the curve past the stand edge to place the cut yourself.";
									curveCat.Add(cutExtMsg);
									dbg.Add($"CHAIN end inside stand band → extended {bs.Count} end(s) by [" + string.Join(",", bs) + "] to the first exit");
								}
								if (bx) dbg.Add("CHAIN end inside stand band → no exit found along the end direction (left as drawn)");
							}
							// ------------------------------------------------------------

							if (Outside(cpts[0]))
							{
								// An end already moved by the band pass is tested again, so it can
								// go further if it now lies outside every outer ring.
								Vector3d d = cpts[0] - cpts[1];
								if (d.Length > 1e-9)
								{
									d.Unitize();
									double ol = OutsideExtLen(cpts[0], d);
									// Lengths of 1 unit or less are skipped, including the 0
									// returned when a stand across the field is too close.
									if (ol > Units.L(1))
									{
										cpts.Insert(0, cpts[0] + d * ol);
										ext++;
									}
								}
							}

							if (Outside(cpts[cpts.Count - 1]))
							{
								Vector3d d = cpts[cpts.Count - 1] - cpts[cpts.Count - 2];
								if (d.Length > 1e-9)
								{
									d.Unitize();
									double ol = OutsideExtLen(cpts[cpts.Count - 1], d);
									if (ol > Units.L(1))
									{
										cpts.Add(cpts[cpts.Count - 1] + d * ol);
										ext++;
									}
								}
							}

							if (ext > 0)
							{
								// rebuild the chain from the extended points
								var extended = ChainFromPts(cpts);
								// If the points cannot be rebuilt into a chain, the unextended
								// chain stays. The debug line reports the cap L, not the actual
								// lengths.
								if (extended != null)
								{
									chain = extended;
									dbg.Add($"CHAIN ends outside bowl → extended {ext} end(s) by {L:F0}"
										+ (nStopped > 0 ? $" ({nStopped} stopped short of a stand across the field)" : ""));
								}
							}
						}

						// tExt is the time since conversion started, minus the conversion itself.
						tExt = sw.ElapsedMilliseconds - swC - tConv;

						// ---- INEFFECTIVE GUARD (open curve) — a curve that cuts or drops no ring is dropped ----
						openChecked = true;
						bool opens = false;
						int rings = 0, crossedOnce = 0;
						foreach (var t in sr.stand2d.tiers)
						{
							if (t == null || !TierOn(t.tier_index)) continue;
							foreach (var rc in t.seat_curves)
							{
								var rp = rc == null ? null : SeatLogic.PolylinePts(rc);
								if (rp == null || rp.Count < 2) continue;
								rings++;
								if (CurveCanCut(chain, rp)) { opens = true; break; }
								// A ring with no crossings still counts as opened when the whole
								// ring would be removed, with nothing kept and nothing outside.
								// The clip writes to a throwaway list.
								var clip = ClipRing(rp, chain, keepSide, new List<string>(), "precheck");
								if (clip.nHits == 0 && clip.missRemoved > 0 && clip.missKeep == 0 && clip.missOutside == 0)
								{
									opens = true;
									break;
								}
								// crossedOnce counts rings that were hit but not opened; it
								// chooses which notice is shown.
								if (clip.nHits > 0) crossedOnce++;
							}
							if (opens) break;
						}
						// When no ring could be read, rings stays 0 and the chain is kept.
						if (!opens && rings > 0)
						{
							if (cutExtMsg != null)
							{
								curveCat.Remove(cutExtMsg);
								dbg.Add("CHAIN end extension notice withheld — the curve was dropped as ineffective");
							}
							if (crossedOnce > 0)
								curveCat.Add("the cut curve crosses the stand only once - a closed bowl cannot be divided by one line from the field to the outside. Draw the curve across the whole bowl, or give a second curve to the same Cut so the two are joined through the field. The curve was ignored; nothing was removed by it.");
							else
								curveCat.Add("Cut Curve does not cross any tread ring - it may be off the bowl or too short. The curve was ignored; nothing was removed by it.");
							dbg.Add($"CURVE ineffective — open curve cuts or drops no ring ({rings} rings, crossed-once {crossedOnce}) → chain dropped");
							chain = null;
						}
					}

					// ---- INEFFECTIVE GUARD — a curve that cuts nothing is dropped + named ----
					if (!openChecked && sr.stand2d?.tiers != null)
					{
						bool opens = false;
						int crs = 0;
						foreach (var t in sr.stand2d.tiers)
						{
							if (t == null || !TierOn(t.tier_index)) continue;
							foreach (var c in t.seat_curves)
							{
								var rp = SeatLogic.PolylinePts(c);
								// Unreadable rings are neither tested nor counted in crs.
								if (rp == null) continue;
								crs++;
								if (CurveCanCut(chain, rp)) { opens = true; break; }
							}
							if (opens) break;
						}
						if (!opens && crs > 0)
						{
							curveCat.Add(
								$"Cut Curve cannot cut any tread ring ({crs} checked) - a curve must cross a ring twice (enter and leave the bowl) to cut it. The curve was ignored; nothing was removed by it.");
							dbg.Add($"CURVE ineffective — no ring crossed twice ({crs} rings) → chain dropped");
							chain = null;
						}
					}
				}
			}

			tA2 = sw.ElapsedMilliseconds;

			// ---- C. axis spans via from/to ----
			axisSpecs = new List<(int from, int to)>();
			// From/To Offsets — per-span offset distance (units); "Cut End Mode" = FOLLOW | EXTEND.
			axisOffs = new List<(double f, double t)>();
			anyOff = false;
			{
				closedAx = frontOf.Values.Any(v => v.closed);
				// A shorter offset list repeats its last value, and an empty one gives 0. For
				// example, fromOffL [500] with three spans gives 500 for each span.
				double OffAt(List<double> ly, int mk) => ly.Count > 0 ? ly[Math.Min(mk, ly.Count - 1)] : 0;
				// Spans run to the longer of the two index lists; a missing entry reads as -1.
				int n = Math.Max(axisFromL?.Count ?? 0, axisToL?.Count ?? 0);
				var axisWarn = new List<string>();
				for (int i = 0; i < n; i++)
				{
					int f = axisFromL != null && i < axisFromL.Count ? axisFromL[i] : -1;
					int t = axisToL != null && i < axisToL.Count ? axisToL[i] : -1;
					// A span with both ends missing is skipped silently. With one end missing, it
					// falls into the out-of-range warning.
					if (f < 0 && t < 0) continue;
					if (baseAnchors.Count < 2)
					{
						axisWarn.Add($"span[{i}] needs >=2 axes (found {baseAnchors.Count}) — skipped.");
						continue;
					}
					if (f < 0 || t < 0 || f >= baseAnchors.Count || t >= baseAnchors.Count)
					{
						axisWarn.Add($"span[{i}] axis index out of range 0..{baseAnchors.Count - 1} (from={f} to={t}) — skipped.");
						continue;
					}
					if (f == t) { axisWarn.Add($"span[{i}] from == to — skipped."); continue; }
					axisSpecs.Add((f, t));
					// Non-finite offsets become 0 so they cannot set anyOff.
					double fo = OffAt(fromOffL, i), to = OffAt(toOffL, i);
					if (double.IsNaN(fo) || double.IsInfinity(fo)) fo = 0;
					if (double.IsNaN(to) || double.IsInfinity(to)) to = 0;
					axisOffs.Add((fo, to));
					if (Math.Abs(fo) > SeatLogic.Tol || Math.Abs(to) > SeatLogic.Tol) anyOff = true;
				}

				if (axisSpecs.Count > 0)
				{
					axisMode = true;
					if (!canonical)
						axisWarn.Add("cutting on fallback axis numbering (the Seat axis input is not wired) — wire the Axis output for the canonical numbers.");
					else
					{
						string mix = MixedAxisWarning(sr);
						if (mix != null) axisWarn.Add(mix);
					}
					if (anyOff && !canonical)
						axisWarn.Add("From/To Offsets need the canonical axis (the fallback axes have no direction) — offsets ignored.");
					// The EXTEND notice is shown only if some offset is positive; negative offsets
					// alone get no notice.
					if (anyOff && canonical && endMode == "EXTEND")
					{
						if (axisOffs.Any(o => o.f > SeatLogic.Tol || o.t > SeatLogic.Tol))
							axisWarn.Add("[INFO] Cut End Mode EXTEND - each span end with a + From/To Offset is cut on its axis and the treads run straight on to the offset line; seats are re-laid along that straight run - on a tier whose seats you drew in Custom Seat, your own seats and aisle cells there come back instead. A - offset is cut on its offset line.");
					}
					else if (anyOff && endMode != "FOLLOW" && endMode != "EXTEND")
						axisWarn.Add("unknown Cut End Mode '" + endMode + "' — FOLLOW applied.");
				}
				else if (fromOffL.Any(v => Math.Abs(v) > SeatLogic.Tol) || toOffL.Any(v => Math.Abs(v) > SeatLogic.Tol))
					axisWarn.Add("[HINT] From/To Offsets are set but no axis span is - they only move span ends (Axis From / Axis To).");

				// COMBINE mode — how Cut Curve and Axis Division work together when both are
				// wired:
				//   AND         : both cut
				//   CURVE_ONLY  : the axes are ignored entirely
				//   AXIS_ONLY   : the curve is ignored entirely (+ one hint)
				// Unknown modes are treated as AND (+ one warning).
				combine = (cutCombine ?? "AND").Trim().ToUpperInvariant();
				// BOTH is accepted as another name for AND.
				if (combine == "BOTH") combine = "AND";

				// axConflict keeps axisMode before the combine branches can clear it.
				bool axConflict = axisMode;   // axes actually cut — for the withheld-notice suppression below
				bool axisOnlyDrop = cutCurve != null && axisMode && combine == "AXIS_ONLY";
				// Curve notices go where curve processing began, and axis notices right after
				// them, so both come before anything appended since.
				int curvePos = Math.Min(cutNStart, warnings.Count);
				// notices about a curve that is not used are not reported
				if (!axisOnlyDrop && curveCat.Count > 0) { warnings.InsertRange(curvePos, curveCat); curvePos += curveCat.Count; }

				// The spans count as unused under CURVE_ONLY whenever a curve is wired, even one
				// that was dropped.
				bool axSpanUnused = cutCurve != null && combine == "CURVE_ONLY";
				if (!axSpanUnused && axisWarn.Count > 0)
					warnings.InsertRange(Math.Min(curvePos, warnings.Count), axisWarn);
				else if (axSpanUnused && axisWarn.Count > 0)
				{
					dbg.Add($"COMBINE CURVE_ONLY — {axisWarn.Count} axis notice(s) withheld (the spans are not used)");
					// When spans were valid, a branch below adds this same hint, so it is added
					// here only when they were not.
					if (!axConflict) warnings.Add("[HINT] Cut Combine Mode is Curve only - the axis spans are ignored.");
				}
				// AXIS_ONLY drops the curve only when valid spans exist; with none, the curve
				// still cuts.
				if (axisOnlyDrop)
				{
					if (curveCat.Count > 0) dbg.Add($"COMBINE AXIS_ONLY — {curveCat.Count} curve notice(s) withheld (the curve is not used)");
					chain = null;     // the curve is not cut out — the spans are
					warnings.Add("[HINT] Cut Combine Mode is Axis only - the wired Cut Curve is ignored.");
					dbg.Add("COMBINE AXIS_ONLY");
				}
				else if (chain != null && axisMode)
				{
					if (combine == "CURVE_ONLY")
					{
						axisMode = false;
						warnings.Add("[HINT] Cut Combine Mode is Curve only - the axis spans are ignored.");
					}
					else
					{
						// An unknown combine mode is reported only when both a chain and spans
						// exist.
						if (combine != "AND")
							warnings.Add("Unknown Cut Combine Mode '" + cutCombine + "' - And applied.");
						combine = "AND";
					}
					dbg.Add("COMBINE " + combine);
				}
				else if (chain == null && cutCurve != null && axisMode && combine == "CURVE_ONLY")
				{
					axisMode = false;
					warnings.Add("[HINT] Cut Combine Mode is Curve only - the axis spans are ignored.");
					dbg.Add("COMBINE CURVE_ONLY — curve was dropped, axis spans ignored → nothing to cut");
				}
			}

			// A chain with spans gives AND, a chain alone gives CURVE, spans alone give AXIS, and
			// nothing gives none.
			mode = chain != null && axisMode ? "AND" : chain != null ? "CURVE" : axisMode ? "AXIS" : "none";
			if (mode == "none") dbg.Add("MODE none — passthrough");
			// Unreadable front rows are reported only when something will be cut, with tier
			// numbers shown from 1.
			if (mode != "none" && tierRingFail.Count > 0)
				warnings.Add("tier " + string.Join(",", tierRingFail.Select(x => x + 1)) + " - the front row curve could not be read, so nothing was cut on those tiers.");
			if (tierEnabled != null && tierEnabled.Count > 0)
				dbg.Add("TIER_ENABLED [" + string.Join(",", tierEnabled.Select(b => b ? "1" : "0")) + "] (broadcast)");
			// null tells the caller that preparation finished and the fields are set.
			return null;
		}
	}
}
