using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    /// <summary>
    /// Tread rings of a tier after cuts: rows removed at the front or back of the tier are
    /// dropped, rows removed in the middle are rebuilt whole (a stand cannot have a gap).
    /// </summary>
    public static class RemovedRings
    {
        /// <summary>
        /// Drops the null (removed) rings at the front and back and restores the ones in the
        /// middle through restore(ring index). With trimZ the heights of the dropped rings go too.
        /// </summary>
        public static List<T> Trim<T>(List<T> rings, List<double> zs, bool trimZ, out int frontCut, out int backCut,
            out List<int> midCut, Func<int, T> restore) where T : class
        {
            midCut = new List<int>();
            frontCut = 0; while (frontCut < rings.Count && rings[frontCut] == null) frontCut++;
            backCut = 0; while (backCut < rings.Count - frontCut && rings[rings.Count - 1 - backCut] == null) backCut++;
            var res = new List<T>();
            for (int i = frontCut; i < rings.Count - backCut; i++)
            {
                var r = rings[i];
                if (r == null) { r = restore(i); if (r == null) continue; midCut.Add(i); }
                res.Add(r);
            }
            if (trimZ && zs != null)
            {
                zs.RemoveRange(0, Math.Min(frontCut, zs.Count));
                zs.RemoveRange(Math.Max(0, zs.Count - backCut), Math.Min(backCut, zs.Count));
            }
            return res;
        }

        /// <summary>The whole ring of a removed row, read from its seat curve.</summary>
        public static List<Point3d> RestorePts(Curve c)
        {
            if (c == null) return null;
            var pts = SeatLogic.PolylinePts(c);
            if (pts == null && c.TryGetPolyline(out var pl)) pts = pl.ToList();
            return pts == null || pts.Count < 2 ? null : pts;
        }

        /// <summary>The seat curves of a tier's surviving rows, with the middle rows restored.</summary>
        public static List<Curve> SurvivingRings(Stand2DTier t, List<double> zs, out int frontCut, out int backCut, out List<int> midCut) =>
            Trim(t.seat_curves.Select((c, i) => t.RowRemoved(i) ? null : c).ToList(), zs, false, out frontCut, out backCut, out midCut, i => t.seat_curves[i]);
    }
}
