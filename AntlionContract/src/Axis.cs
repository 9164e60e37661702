/*
 * Holds an axis result as lists of points, planes, corner flags and axis-type strings, plus the
 * method name, base plane and closed flag.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// Axis result - the centerline with corner breakpoints.
    /// </summary>
    public class Axis
    {
        public List<Point3d> points = new List<Point3d>();
        public List<Plane> planes = new List<Plane>();
        public List<bool> is_corner = new List<bool>();
        public List<string> axis_type = new List<string>();
        public string method;
        public Plane base_plane;
        public bool is_closed;

        /// <summary>
        /// n is the point count only; the plane, corner and type lists are not shown.
        /// </summary>
        public override string ToString() => $"Axis(method={method}, n={points.Count}, closed={is_closed})";
    }
}
