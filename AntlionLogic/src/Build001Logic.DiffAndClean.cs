/*
 * Subtracts a tier's cutters and rail cutters from its current body pieces, `cur`. It then cleans
 * the result, merges coplanar faces and drops loose islands. A cache key built from the signatures
 * of the body, the cutters and the rail cutters lets a repeat solve reuse the stored pieces,
 * warnings and rail plates. On a miss, the batch boolean difference falls back to sequential
 * per-cutter subtraction, a retry on a kink-split body and probe-line checks for partial cuts.
 * Timings go into the tier totals (`tD`, `tC`, `tM`) and the shared counters through
 * `Interlocked`. Notes are added under `sync` and cache entries are changed under `BoolCacheLock`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Antlion.Contract;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;


namespace Antlion.Logic
{
    public partial class Build001Logic
    {
	private sealed partial class BuildRun
	{
			private sealed partial class SbdTier
			{
				/// <summary>
				/// Reads and replaces `cur`, `cutters` and `railPlates` in place, and appends to
				/// `dLoc`, `wLoc`, `bodyNotes` and `graceStrips`, so callers see the cut body only
				/// through those shared fields.
				/// </summary>
				private void DiffAndClean()
				{
					Stopwatch swGash = Stopwatch.StartNew();
					double _volBefore = 0;
					// The volume is summed only when VolDiag is on, and a piece whose GetVolume
					// throws adds nothing. The elapsed ticks are still added to `_tkVol` when it
					// is off.
					if (Build001Logic.VolDiag) foreach (var o in cur) { try { _volBefore += o.GetVolume(); } catch { } }
					Interlocked.Add(ref Build001Logic.S._tkVol, swGash.ElapsedTicks);
					// 이 티어의 GRACE strip(BTM 그레이스)을 로컬로 모은다.
					if (sr.metadata != null && sr.metadata.TryGetValue("grace_strips", out var gsObj) && gsObj is List<GraceStrip> gsAll)
						foreach (var g in gsAll) if (g != null && g.tier_index == ti) graceStrips.Add(g);
					// Besides any inter-span or inter-curve prisms, this is true when `cur` is not
					// exactly the single `baseB` instance, compared by reference. For example, two
					// pieces give a null operand, so the result differs from a non-null `baseB`.
					// The flag enters the cache key and later forces clean and merge even with no
					// cutters.
					bool prismOnly = interSpanPrisms.Count > 0 || interCurvePrisms.Count > 0
						|| !ReferenceEquals(cur.Count == 1 ? cur[0] : null, baseB);
					// The key is "D|", then each body signature, '|', each cutter, '|', each rail
					// cutter, '|', then the prismOnly flag. Because it follows list order, the
					// same cutters in another order give a different key and a cache miss.
					var bKey = new StringBuilder("D|"); foreach (var o in cur) SigBrep(bKey, o); bKey.Append('|');
					foreach (var c in cutters) SigBrep(bKey, c); bKey.Append('|');
					foreach (var c in railCutters) SigBrep(bKey, c); bKey.Append('|').Append(prismOnly ? '1' : '0');
					string bK = bKey.ToString();
					// On a hit the cached pieces and warnings are reused directly. Rail plates are
					// copied with DuplicateBrep under the cache lock, so later edits to
					// `railPlates` never touch the cached breps.
					if (BoolCacheGet(Build001Logic.DiffCache, bK, out var cached, out var cachedWarn))
					{ cur = cached; wLoc.AddRange(cachedWarn); diffPath = "HIT"; dLoc.Add($"SBD[{ti}] diff+clean [CACHE] cutters={cutters.Count} pieces={cur.Count}"); if (railCutters.Count > 0) lock (BoolCacheLock) if (Build001Logic.RailPlateCache.TryGetValue(bK, out var cachedRail)) { BoolTouch(Build001Logic.RailPlateCache, bK); railPlates = cachedRail.Select(b => b.DuplicateBrep()).ToList(); } }
					else { diffPath = "miss";
					var warn = new List<string>();
					int swallowed = 0;
					// 커터 도메인 필터 — 몸판 전체 박스 밖의 커터는 제거한다.
					if (cutters.Count > 0)
					{
						// Body boxes are computed once before filtering. A cutter is kept when its
						// box, grown by JoinTol, overlaps any piece's box. So a cutter ending half
						// a JoinTol short of the body is still kept.
						var bodyBoxes = cur.Select(bCt => bCt.GetBoundingBox(true)).ToList();
						int nOut = 0;
						cutters = cutters.Where(ct => {
							var bbT = ct.GetBoundingBox(true); bbT.Inflate(Build001Logic.JoinTol);
							bool hit = bodyBoxes.Any(bb2 => BoundingBox.Intersection(bb2, bbT).IsValid);
							if (!hit) nOut++;
							return hit;
						}).ToList();
						if (nOut > 0) dLoc.Add($"SBD[{ti}] cutters outside body skipped={nOut} kept={cutters.Count}");
					}
					if (cutters.Count > 0)
					{
						List<Brep> toUse = cutters;
						if (cutters.Count > 1)
						{
							// Appending every cutter into one Brep makes a multi-shell cutter for
							// a single boolean call. Any throw or an invalid result keeps the
							// separate list instead.
							var unionTry = new Brep();
							bool uOk = true;
							foreach (var c in cutters) { try { unionTry.Append(c); } catch { uOk = false; break; } }
							if (uOk && unionTry.IsValid) toUse = new List<Brep> { unionTry };
							else dLoc.Add($"SBD[{ti}] 다중 셸 커터 합치기 실패 — 개별 커터로 폴백");
						}
						Stopwatch swDiffGash = Stopwatch.StartNew();
						Brep[] diffRes = null;
						// Exceptions are swallowed, so a throw and a failed boolean both leave
						// `diffRes` null or empty.
						try { diffRes = Brep.CreateBooleanDifference(cur, toUse, Build001Logic.JoinTol); } catch { }
						// The retry with separate cutters runs only when the merged multi-shell
						// cutter was used. If the list was already separate, the failure goes
						// straight to the sequential branch below.
						if ((diffRes == null || diffRes.Length == 0) && !ReferenceEquals(toUse, cutters))
						{
							dLoc.Add($"SBD[{ti}] 다중 셸 차집합 실패 — 개별 커터 배치 재시도");
							try { diffRes = Brep.CreateBooleanDifference(cur, cutters, Build001Logic.JoinTol); } catch { }
						}
						tD += swDiffGash.ElapsedTicks;
						Interlocked.Add(ref Build001Logic.S._tkDiff, swDiffGash.ElapsedTicks);
						// This dump runs only when ANTLION_DBG_DUMP is set and at least one result
						// piece is invalid or not solid.
						if (diffRes != null && diffRes.Length != 0 && !diffRes.All(bS => bS.IsSolid && bS.IsValid)
							&& !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANTLION_DBG_DUMP")))
							dLoc.Add($"SBD[{ti}] diff-nonsolid {CutterSeqDiag(cur, cutters, cutterKindOf)}");
						if (diffRes != null && diffRes.Length != 0)
						{
							var bodyPrev = cur;
							cur = diffRes.ToList();
							// The sequential repair runs only when the batch turned an all-solid,
							// valid body into a non-solid or invalid one. A body that was already
							// open is accepted as the batch left it.
							if (!cur.All(bS => bS.IsSolid && bS.IsValid) && bodyPrev.All(bS => bS.IsSolid && bS.IsValid))
							{
								var seq = bodyPrev;
								bool seqOk = true;
								int seqSwallow = 0;
								foreach (var c in cutters)
								{
									Brep[] r = null;
									try { r = Brep.CreateBooleanDifference(seq, new[] { c }, Build001Logic.JoinTol); } catch { }
									if (r != null && r.Length != 0) seq = r.ToList();
									else
									{
										// Going by the log labels elsewhere, SubtractCutter
										// returns the pieces, a swallowed count, a cut count and a
										// fail flag. Its pieces are adopted only when something
										// was swallowed or cut, and a fail flag aborts this
										// repair.
										var pp = SubtractCutter(seq, c);
										if (pp.Item2 > 0 || pp.Item3 > 0) { seq = pp.Item1; seqSwallow += pp.Item2; }
										if (pp.Item4) { seqOk = false; break; }
									}
								}
								// The sequential result replaces the batch result only if every
								// piece is solid and valid. Otherwise the non-solid batch output
								// stays in `cur`.
								if (seqOk && seq.Count > 0 && seq.All(bS => bS.IsSolid && bS.IsValid))
								{
									cur = seq;
									swallowed += seqSwallow;
									dLoc.Add($"SBD[{ti}] batch diff not solid — sequential per-cutter diff kept the body solid (cutters={cutters.Count})");
									lock (sync) bodyNotes.Add($"t{ti} batch-nonsolid→sequential");
								}
								else dLoc.Add($"SBD[{ti}] batch diff not solid — sequential did not help either (ok={seqOk}) — batch result kept");
							}
							if (openChk.Count > 0)
							{
								bool partial = false;
								foreach (var oc in openChk)
								{
									// The row index in Item2 is clamped to 0..M-1, so -3 reads
									// zs[0] and M+5 reads zs[M-1]. Any hit at or below that row
									// height plus 1 unit means material is left where the cut
									// should have cleared.
									double zLim = zs[Math.Min(Math.Max(oc.Item2, 0), M - 1)] + Units.L(1);
									// The vertical probe reaches 200 units past both ends of `bb`
									// in Z, so it crosses every piece at the XY point in Item3 and
									// Item4.
									var probe = new LineCurve(new Point3d(oc.Item3, oc.Item4, bb.Min.Z - Units.L(200)), new Point3d(oc.Item3, oc.Item4, bb.Max.Z + Units.L(200)));
									foreach (var pc in cur)
									{
										try
										{
											if (Intersection.CurveBrep(probe, pc, SeatLogic.Tol, out _, out var hits) && hits != null && hits.Any(p => p.Z <= zLim)) { partial = true; break; }
										}
										catch { }
									}
									if (partial) break;
								}
								if (partial)
								{
									dLoc.Add($"SBD[{ti}] 부분 절단 감지 — 커터별 순차 재절단 복구");
									warn.Add($"[INFO] tier {ti + 1} partial boolean cut detected — sequential per-cutter recovery applied.");
									// Recovery applies every cutter again to the current body.
									// SubtractCutter failures are not counted here, so this path
									// never raises the cut-fail warning.
									foreach (var c in cutters)
									{
										Brep[] r = null;
										try { r = Brep.CreateBooleanDifference(cur, new[] { c }, Build001Logic.JoinTol); } catch { }
										if (r != null && r.Length != 0) cur = r.ToList();
										else
										{
											var pp = SubtractCutter(cur, c);
											if (pp.Item2 > 0 || pp.Item3 > 0)
											{
												cur = pp.Item1;
												swallowed += pp.Item2;
												dLoc.Add($"SBD[{ti}] recovery per-piece swallowed={pp.Item2} cut={pp.Item3} fail={pp.Item4}");
											}
										}
									}
								}
							}
						}
						else
						{
							dLoc.Add($"SBD[{ti}] batch boolean failed — sequential fallback");
							// `bodyBefore` and `swallowedBefore` keep the state before this pass
							// so the kink-split retry can restart from the uncut body and recount
							// the swallowed pieces.
							int nFail = 0;
							var failed = new List<Brep>();
							var bodyBefore = cur;
							int swallowedBefore = swallowed;
							foreach (var c in cutters)
							{
								Brep[] r = null;
								try { r = Brep.CreateBooleanDifference(cur, new[] { c }, Build001Logic.JoinTol); } catch { }
								if (r != null && r.Length != 0) cur = r.ToList();
								else
								{
									var pp = SubtractCutter(cur, c);
									if (pp.Item2 > 0 || pp.Item3 > 0)
									{
										cur = pp.Item1;
										swallowed += pp.Item2;
										dLoc.Add($"SBD[{ti}] sequential per-piece swallowed={pp.Item2} cut={pp.Item3} fail={pp.Item4}");
									}
									// Only a SubtractCutter fail flag counts as a failure. A
									// cutter that neither cut nor swallowed anything, without the
									// flag, is passed over silently.
									if (pp.Item4) { nFail++; failed.Add(c); }
								}
							}
							// Duplicates of the pre-cut body have their faces split at kinks
							// sharper than one degree (PI/180 rad). The retry is used only if this
							// added faces and every duplicate stayed valid.
							if (nFail > 0 && bodyBefore.Count > 0)
							{
								var kinked = new List<Brep>();
								foreach (var b0 in bodyBefore)
								{
									var dup = b0.DuplicateBrep();
									try { dup.Faces.SplitKinkyFaces(Math.PI / 180.0, true); } catch { }
									kinked.Add(dup);
								}
								int facesBefore = bodyBefore.Sum(bF => bF.Faces.Count);
								int facesAfter = kinked.Sum(bF => bF.Faces.Count);
								if (facesAfter > facesBefore && kinked.All(bF => bF.IsValid))
								{
									var retry = kinked;
									int retryFail = 0;
									int retrySwallow = 0;
									foreach (var c in cutters)
									{
										Brep[] r = null;
										try { r = Brep.CreateBooleanDifference(retry, new[] { c }, Build001Logic.JoinTol); } catch { }
										if (r != null && r.Length != 0) retry = r.ToList();
										else
										{
											var pp = SubtractCutter(retry, c);
											if (pp.Item2 > 0 || pp.Item3 > 0) { retry = pp.Item1; retrySwallow += pp.Item2; }
											// The retry stops at the first failed cutter, so
											// `retryFail` is at most 1.
											if (pp.Item4) { retryFail++; break; }
										}
									}
									// The retry is used only with no failure, at least one piece
									// and every piece solid.
									bool retryOk = retryFail == 0 && retry.Count > 0 && retry.All(bF => bF.IsSolid);
									dLoc.Add($"SBD[{ti}] sequential {nFail}/{cutters.Count} failed — kink-split body retry (faces {facesBefore}->{facesAfter}) "
										+ (retryOk
											? $"cut all {cutters.Count} · solid pieces={retry.Count} — used"
											: $"fail={retryFail} solid={(retry.Count > 0 && retry.All(bF => bF.IsSolid) ? 1 : 0)} — not used"));
									if (retryOk)
									{
										lock (sync) bodyNotes.Add($"t{ti} cutfail {nFail}/{cutters.Count}→kink-split retry ok");
										cur = retry;
										// The swallowed count is rebuilt from the pre-pass value
										// plus the retry's own. This drops the sequential pass's
										// count, which described a body that is now discarded.
										swallowed = swallowedBefore + retrySwallow;
										nFail = 0;
										failed.Clear();
									}
								}
								else dLoc.Add($"SBD[{ti}] kink-split retry skipped (faces {facesBefore}->{facesAfter})");
							}
							if (swallowed > 0) lock (sync) bodyNotes.Add($"t{ti} cutters swallowed pieces={swallowed}");
							if (nFail > 0)
							{
								var state = new StringBuilder();
								foreach (var pc in cur)
								{
									var pb = pc.GetBoundingBox(true);
									state.Append($" body[v={(pc.IsValid ? 'T' : 'F')} s={(pc.IsSolid ? 'T' : 'F')} m={(pc.IsManifold ? 'T' : 'F')} f={pc.Faces.Count} z={pb.Min.Z:F0}..{pb.Max.Z:F0} xy={pb.Min.X:F0},{pb.Min.Y:F0}..{pb.Max.X:F0},{pb.Max.Y:F0}]");
								}
								int shown = 0;
								foreach (var c in cutters)
								{
									// `shown++` compares before it increments, so the first three
									// cutters are described and the fourth appends the ellipsis.
									if (shown++ >= 3) { state.Append(" …"); break; }
									var cb = c.GetBoundingBox(true);
									bool touch = cur.Any(bC => BoundingBox.Intersection(bC.GetBoundingBox(true), cb).IsValid);
									state.Append($" cutter[v={(c.IsValid ? 'T' : 'F')} s={(c.IsSolid ? 'T' : 'F')} z={cb.Min.Z:F0}..{cb.Max.Z:F0} xy={cb.Min.X:F0},{cb.Min.Y:F0}..{cb.Max.X:F0},{cb.Max.Y:F0} bbox∩={(touch ? 'T' : 'F')}]");
								}
								// Failed cutters are grouped by label. For example, two "rail"
								// failures and one unlabelled cutter give "2 rails, cutter".
								string kinds = string.Join(", ", failed
									.Select(fb => cutterKindOf.TryGetValue(fb, out var kd) ? CutterKindLabel(kd) : "cutter")
									.GroupBy(x => x)
									.Select(grp => grp.Count() > 1 ? $"{grp.Count()} {grp.Key}s" : grp.Key));
								// This text is added to `warn`, and whether HasFailWarn matches it
								// decides below whether the result is cached.
								warn.Add($"tier {ti + 1} {nFail} of {cutters.Count} cuts failed ({kinds}) — those cuts are not applied to the body. See debug.");
								lock (sync) bodyNotes.Add($"t{ti} cutfail-state{state}");
								// When ANTLION_KEEPPRISM_DUMP names a folder, a 3dm file is
								// written there. It holds the pre-cut body in gray, failed cutters
								// in red and applied cutters in green, with each cutter named by
								// its index and kind.
								string dumpDir = Environment.GetEnvironmentVariable("ANTLION_KEEPPRISM_DUMP");
								if (!string.IsNullOrEmpty(dumpDir))
								{
									try
									{
										var f3 = new File3dm();
										int lyBody = f3.AllLayers.AddLayer("body_before_cut", Color.Gray);
										int lyFail = f3.AllLayers.AddLayer("cutter_failed", Color.Red);
										int lyOk = f3.AllLayers.AddLayer("cutter_ok", Color.Green);
										foreach (var b0 in bodyBefore)
											f3.Objects.AddBrep(b0, new ObjectAttributes { LayerIndex = lyBody, Name = $"body f{b0.Faces.Count}" });
										for (int mk = 0; mk < cutters.Count; mk++)
										{
											bool isFail = failed.Contains(cutters[mk]);
											string kind = cutterKindOf.TryGetValue(cutters[mk], out var kk) ? kk : "?";
											f3.Objects.AddBrep(cutters[mk], new ObjectAttributes { LayerIndex = isFail ? lyFail : lyOk, Name = $"{(isFail ? "FAIL" : "ok")} {mk} {kind}" });
										}
										string dumpPath = Path.Combine(dumpDir, $"cutfail_all_t{ti}.3dm");
										dLoc.Add($"SBD[{ti}] cutfail dump={(f3.Write(dumpPath, 8) ? dumpPath : "WRITE-FAIL")}");
									}
									catch (Exception ex) { dLoc.Add($"SBD[{ti}] cutfail dump ex {ex.GetType().Name}"); }
								}
								// When every cutter failed, only the first one is sent to
								// BoolDiag, over the body's Z range extended by 100 units at each
								// end.
								if (nFail == cutters.Count && cutters.Count > 0)
								{
									var bbAll = BoundingBox.Empty;
									foreach (var pc in cur) bbAll.Union(pc.GetBoundingBox(false));
									string vomDiag = BoolDiag(cur, new List<Brep> { cutters[0] }, bbAll.Min.Z - Units.L(100), bbAll.Max.Z + Units.L(100), ti, "vomcut");
									lock (sync) bodyNotes.Add($"t{ti} vomcut-diag {vomDiag}");
								}
								var bbCur = BoundingBox.Empty;
								foreach (var pc in cur) bbCur.Union(pc.GetBoundingBox(false));
								int nDiag = 0;
								// At most two failed cutters get a full diagnosis. Per piece this
								// counts the vertices inside the cutter and retries that piece
								// alone, reporting "null", the piece count or "ex".
								foreach (var fc in failed)
								{
									if (nDiag++ >= 2) break;
									string diag = BoolDiag(cur, new List<Brep> { fc }, bbCur.Min.Z - Units.L(100), bbCur.Max.Z + Units.L(100), ti, $"cutfail{nDiag}");
									var perPiece = new List<string>();
									foreach (var pc in cur)
									{
										int vin = 0;
										foreach (BrepVertex v in pc.Vertices) if (fc.IsPointInside(v.Location, Build001Logic.Tol, false)) vin++;
										string dr;
										try
										{
											var pd = Brep.CreateBooleanDifference(new[] { pc }, new[] { fc }, Build001Logic.JoinTol);
											dr = pd == null ? "null" : pd.Length.ToString();
										}
										catch { dr = "ex"; }
										perPiece.Add($"f{pc.Faces.Count}:vin={vin}/{pc.Vertices.Count}:diff={dr}");
									}
									lock (sync) bodyNotes.Add($"t{ti} cutfail-diag#{nDiag} {diag} | per-piece[{string.Join(" ", perPiece)}]");
								}
							}
						}
					}
					if (railCutters.Count > 0)
					{
						Stopwatch swRailGash = Stopwatch.StartNew();
						Brep[] railRes = null;
						bool railInSolid = cur.All(bS => bS.IsSolid);
						// `railBase` keeps the body from before the rail cut, because the plates
						// below are the intersection of that body with the rail cutters.
						var railBase = cur;
						try { railRes = Brep.CreateBooleanDifference(cur, railCutters, Build001Logic.JoinTol); } catch { }
						// The batch counts as having opened the body only when it succeeded, every
						// input piece was solid and some output piece is not.
						bool railOpened = railRes != null && railRes.Length != 0 && railInSolid && !railRes.All(bS => bS.IsSolid);
						if (railOpened)
						{
							int nSkip = 0;
							var skipInfo = new List<string>();
							for (int rc = 0; rc < railCutters.Count; rc++)
							{
								Brep[] r = null;
								try { r = Brep.CreateBooleanDifference(cur, new[] { railCutters[rc] }, Build001Logic.JoinTol); } catch { }
								// Rail cutters are tried one at a time. A cutter is applied only
								// if all its result pieces stay solid; non-solid results are
								// counted as skipped, and a failed difference leaves `cur`
								// unchanged without being counted.
								if (r != null && r.Length != 0)
								{
									if (!r.All(bS => bS.IsSolid))
									{
										nSkip++;
										var rb = railCutters[rc].GetBoundingBox(false);
										skipInfo.Add($"#{rc} x{rb.Min.X:F0}..{rb.Max.X:F0} y{rb.Min.Y:F0}..{rb.Max.Y:F0} z{rb.Min.Z:F0}..{rb.Max.Z:F0} f{r.Sum(bS => bS.Faces.Count)} naked{r.Sum(bS => bS.Edges.Count(e => e.Valence == EdgeAdjacency.Naked))}");
									}
									else cur = r.ToList();
								}
							}
							dLoc.Add($"SBD[{ti}] rail batch opened the body — per-cutter: skipped {nSkip}/{railCutters.Count} [{string.Join(" ; ", skipInfo.Take(6))}]");
							lock (sync) bodyNotes.Add($"t{ti} rail-open-skip={nSkip}/{railCutters.Count}");
							if (nSkip > 0)
								warn.Add($"tier {ti + 1}: trimming {nSkip} of {railCutters.Count} segments of the riser slab between the top two rows (under the wheelchair deck) would leave the body open (non-manifold) — those segments are kept. Copy the debug text when reporting.");
						}
						else if (railRes != null && railRes.Length != 0) cur = railRes.ToList();
						else
						{
							// When the rail batch fails outright, each rail cutter is tried alone,
							// with SubtractCutter as the per-piece fallback, as in the main cutter
							// path.
							dLoc.Add($"SBD[{ti}] 레일 일괄 차집합 실패 — 커터별 순차");
							int railFail = 0;
							int railSwallow = 0;
							var railFailed = new List<Brep>();
							foreach (var rcB in railCutters)
							{
								Brep[] r = null;
								try { r = Brep.CreateBooleanDifference(cur, new[] { rcB }, Build001Logic.JoinTol); } catch { }
								if (r != null && r.Length != 0) cur = r.ToList();
								else
								{
									var pp = SubtractCutter(cur, rcB);
									if (pp.Item2 > 0 || pp.Item3 > 0)
									{
										cur = pp.Item1;
										railSwallow += pp.Item2;
										dLoc.Add($"SBD[{ti}] rail per-piece swallowed={pp.Item2} cut={pp.Item3} fail={pp.Item4}");
									}
									if (pp.Item4) { railFail++; railFailed.Add(rcB); }
								}
							}
							if (railSwallow > 0) lock (sync) bodyNotes.Add($"t{ti} rail cutters swallowed pieces={railSwallow}");
							// Only the first failed rail cutter is diagnosed, using the same
							// vertex-inside and single-piece difference counts as the main path.
							if (railFail > 0)
							{
								warn.Add($"tier {ti + 1}: {railFail} of {railCutters.Count} segments of the riser slab between the top two rows (under the wheelchair deck) could not be trimmed — those segments are kept.");
								var bbR = BoundingBox.Empty;
								foreach (var pc in cur) bbR.Union(pc.GetBoundingBox(false));
								string railDiag = BoolDiag(cur, new List<Brep> { railFailed[0] }, bbR.Min.Z - Units.L(100), bbR.Max.Z + Units.L(100), ti, "railfail");
								var perPiece = new List<string>();
								foreach (var pc in cur)
								{
									int vin = 0;
									foreach (BrepVertex v in pc.Vertices) if (railFailed[0].IsPointInside(v.Location, Build001Logic.Tol, false)) vin++;
									string dr;
									try
									{
										var pd = Brep.CreateBooleanDifference(new[] { pc }, new[] { railFailed[0] }, Build001Logic.JoinTol);
										dr = pd == null ? "null" : pd.Length.ToString();
									}
									catch { dr = "ex"; }
									perPiece.Add($"f{pc.Faces.Count}:vin={vin}/{pc.Vertices.Count}:diff={dr}");
								}
								lock (sync) bodyNotes.Add($"t{ti} railfail-diag {railDiag} | per-piece[{string.Join(" ", perPiece)}]");
							}
						}
						bool railPartial = false;
						foreach (var rp in railChk)
						{
							var probe = new LineCurve(new Point3d(rp.Item1, rp.Item2, bb.Min.Z - Units.L(200)), new Point3d(rp.Item1, rp.Item2, bb.Max.Z + Units.L(200)));
							foreach (var pc in cur)
							{
								try
								{
									// A probe hit strictly between Item3 and Item4 means material
									// still fills the band that the rail cut should have emptied.
									if (Intersection.CurveBrep(probe, pc, SeatLogic.Tol, out _, out var hits) && hits != null && hits.Any(p => p.Z > rp.Item3 && p.Z < rp.Item4)) { railPartial = true; break; }
								}
								catch { }
							}
							if (railPartial) break;
						}
						if (railPartial)
						{
							dLoc.Add($"SBD[{ti}] 레일 부분 절단 감지 — 커터별 순차 재절단 복구");
							warn.Add($"[INFO] tier {ti + 1} rail partial cut detected — sequential per-cutter recovery applied.");
							// The recovery applies each rail cutter again with a plain difference.
							// Failures are ignored and leave `cur` as it was.
							foreach (var rcB in railCutters)
							{
								Brep[] r = null;
								try { r = Brep.CreateBooleanDifference(cur, new[] { rcB }, Build001Logic.JoinTol); } catch { }
								if (r != null && r.Length != 0) cur = r.ToList();
							}
						}
						tD += swRailGash.ElapsedTicks;
						Interlocked.Add(ref Build001Logic.S._tkDiff, swRailGash.ElapsedTicks);
						dLoc.Add($"SBD[{ti}] RAIL-TIME diff={swRailGash.ElapsedMilliseconds}ms cutters={railCutters.Count}");
						Stopwatch swPlateGash = Stopwatch.StartNew();
						var plates = new List<Brep>();
						try
						{
							// The plates are the pre-rail body intersected with the rail cutters.
							// A null result or a throw leaves an empty list, which is still stored
							// in `railPlates`.
							var ic = Brep.CreateBooleanIntersection(railBase, railCutters, Build001Logic.JoinTol);
							if (ic != null) plates.AddRange(ic);
						}
						catch { }
						railPlates = plates;
						dLoc.Add($"SBD[{ti}] RAIL-PLATE kept-for-fallback n={plates.Count} {swPlateGash.ElapsedMilliseconds}ms");
					}
							Stopwatch swVolGash = Stopwatch.StartNew();
							// Volumes are divided by 1e9 to print m3, so 1e9 cubic units make one
							// m3. For example, 1e9 before and 7.5e8 after print removed=0.250m3
							// (25.00%). With zero volume before, the percentage prints 0.
							double _volAfter = 0; if (Build001Logic.VolDiag) foreach (var o in cur) { try { _volAfter += o.GetVolume(); } catch { } } Interlocked.Add(ref Build001Logic.S._tkVol, swVolGash.ElapsedTicks); var volRemoved = _volBefore - _volAfter;
							if (!Build001Logic.VolDiag) dLoc.Add($"SBD[{ti}] VOL 진단 off (Build001Logic.VolDiag) cutters={cutters.Count}");
							else dLoc.Add($"SBD[{ti}] VOL before={_volBefore / 1e9:F3}m3 after={_volAfter / 1e9:F3}m3"
								+ $" removed={volRemoved / 1e9:F3}m3 ({(_volBefore > 0 ? volRemoved / _volBefore * 100 : 0):F2}%)"
								+ $" cutters={cutters.Count}");
						// Clean and merge run only when something was subtracted, grace strips
						// exist or prismOnly is set. Otherwise the pieces pass through unchanged.
						if (cutters.Count > 0 || railCutters.Count > 0 || graceStrips.Count > 0 || prismOnly) { bool diffSolidOk = cur.All(bS => bS.IsSolid);
						Stopwatch swCleanGash = Stopwatch.StartNew();
						var (cleanedPreMerge, diffH) = StandCleanLogic.CleanBreps(cur, out int diffUsed, out int diffFail, out string _cleanExtra);
						tC += swCleanGash.ElapsedTicks;
						Interlocked.Add(ref Build001Logic.S._tkClean, swCleanGash.ElapsedTicks);
						if (diffUsed > 0 || diffFail > 0) lock (sync) bodyNotes.Add($"t{ti} clean used_orig={diffUsed} span_fallback={diffFail}");
						// CleanBreps returns one slot per piece by index. A null slot keeps the
						// uncleaned piece in place.
						for (int ci = 0; ci < cur.Count; ci++) if (cleanedPreMerge[ci] != null) cur[ci] = cleanedPreMerge[ci]; bool cleanOk = cur.All(bS => bS.IsSolid);
						Stopwatch swMergeGash = Stopwatch.StartNew(); int _mfDrop = 0; int _mergeRev = 0;
						for (int ci = 0; ci < cur.Count; ci++)
						{
							int _mb = cur[ci].Faces.Count;
							bool _rev;
							// Each piece is replaced by the guarded merge result. When `_rev` is
							// set the merge was reverted, and the note below says a closed body
							// would have opened.
							cur[ci] = MergeCoplanarGuarded(cur[ci], Build001Logic.JoinTol, out int _mDrop, out _rev);
							if (_rev) _mergeRev++;
							_mfDrop += _mDrop;
							Interlocked.Increment(ref Build001Logic.S._mergeCalls);
							Interlocked.Add(ref Build001Logic.S._mergeFaceBefore, _mb);
							Interlocked.Add(ref Build001Logic.S._mergeFaceDrop, _mDrop);
						}
						tM += swMergeGash.ElapsedTicks;
						Interlocked.Add(ref Build001Logic.S._tkMerge, swMergeGash.ElapsedTicks);
						bool mergeOk = cur.All(bS => bS.IsSolid);
						if (_mergeRev > 0) lock (sync) bodyNotes.Add($"t{ti} merge-reverted={_mergeRev}(closed body would have opened)");
						string cleanD = diffH.Replace("\n", " ");
						// The clean details have newlines flattened and are cut to 90 characters
						// to keep the summary line short.
						dLoc.Add($"SBD[{ti}] cutters={cutters.Count}(open {nOpenBox}/vom {nVomBox}) pieces={cur.Count} solid diff={(diffSolidOk ? "T" : "F")} clean={(cleanOk ? "T" : "F")}(orig {diffUsed}) merge={(mergeOk ? "T" : "F")}(reverted {_mergeRev})"
							+ $" merge=-{_mfDrop} clean={(cleanD.Length > 90 ? cleanD.Substring(0, 90) : cleanD)}"); }
						else dLoc.Add($"SBD[{ti}] no cuts — clean/merge skipped(STAND 정리본 그대로)");
						// Warnings always reach `wLoc`, but the result is cached only when
						// HasFailWarn finds no failure in them, so a failed cut is recomputed on
						// the next solve.
						wLoc.AddRange(warn); if (!Build001Logic.HasFailWarn(warn))
						{
							Build001Logic.BoolCachePut(Build001Logic.DiffCache, bK, cur, warn);
							if (railPlates != null)
							{
								var all = railPlates.Select(b => b.DuplicateBrep()).ToList();
								// Room is made only before adding a new key, and the cache holds
								// duplicates, so later edits to `railPlates` do not change the
								// cached copy.
								lock (BoolCacheLock) { if (!Build001Logic.RailPlateCache.ContainsKey(bK)) Build001Logic.BoolMakeRoom(Build001Logic.RailPlateCache); Build001Logic.RailPlateCache[bK] = all; BoolTouch(Build001Logic.RailPlateCache, bK); }
							}
						} else dLoc.Add($"SBD[{ti}] diff 실패 경고 — 캐시 저장 생략(다음 솔브 재계산, R1-09)");
					}
					// The tier's rail plates are published whenever rail cutters exist, taking
					// `railPlates` from whichever path ran above.
					if (railCutters.Count > 0) lock (sync) R.railPlatesOf[ti] = railPlates;
					int nIslandDrop = 0;
					if ((parentOpenOf.TryGetValue(ti, out var po1) && po1)
						|| (parentOpenMultiOf.TryGetValue(ti, out var po2) && po2)) {
						// 열린 상부 위의 섬(조각) 단계는 차집합이 나눠놓은 조각들 중 '유지되는 상부 링 조각에
						// 닿는' 것만 남긴다.
						if (cur.Count > 1) {
							// Only pieces for which KeptRingOver is true for the rings are kept.
							// The drop applies only when some but not all pieces pass, so the body
							// is never emptied.
							var kept = cur.Where(c => KeptRingOver(c, rings, M, Build001Logic.JoinTol)).ToList();
							if (kept.Count > 0 && kept.Count < cur.Count) {
								nIslandDrop = cur.Count - kept.Count;
								cur = kept; dLoc.Add($"SBD[{ti}] island drop={nIslandDrop}(유지 링 조각 없음 — 2D 가 지운 한 행 미만 조각 자리) pieces={cur.Count}");
							}
						}
					}
					// The summary records whether the intersection and the diff came from the
					// cache, the cutter counts by kind, the final piece count and any islands
					// dropped.
					lock (sync) bodyNotes.Add($"t{ti} inter={interPath} diff={diffPath} cut={cutters.Count}(o{nOpenBox}/v{nVomBox}) pieces={cur.Count}"
						+ (nIslandDrop > 0 ? $" island_drop={nIslandDrop}" : ""));
				}
			}
	}
    }
}
