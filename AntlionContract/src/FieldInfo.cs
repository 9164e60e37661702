/*
 * Describes the field the tiers face: its type code, named dimensions, outline, focal position and
 * direction codes, an optional focal point, base plane, axes, focal height offset and rotation
 * flag. ToString turns these into a one-line summary for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// Field geometry definition - the stadium field the tiers face.
    /// </summary>
    public class FieldInfo
    {
        public string field_type;
        public Dictionary<string, double> dimensions = new Dictionary<string, double>();
        public Curve outline;
        public string focal_position = "HALF_S"; // HALF_N | HALF_S | HALF_E | HALF_W | CUSTOM
        public string focal_direction = "VERTICAL"; // VERTICAL | HORIZONTAL
        public Point3d? focal_point;
        public Plane base_plane;
        public string source = "preset"; // preset | custom
        public Vector3d major_axis;
        public Vector3d base_major_axis;
        public double focal_z_offset;
        public Point3d? outline_point;
        public bool rotate_90;

        // Human-readable one-line summary. Display-only.
        public override string ToString()
        {
            // Each dimension prints as key=value rounded to a whole number with invariant
            // formatting, so a key W holding 68000.4 prints as W=68000.
            string dims = string.Join(", ", dimensions
                .Select(kv => System.FormattableString.Invariant($"{kv.Key}={kv.Value:F0}")));
            // A missing focal point prints as "None"; otherwise each coordinate is rounded to a
            // whole number.
            string focal = focal_point.HasValue
                ? System.FormattableString.Invariant($"({focal_point.Value.X:F0},{focal_point.Value.Y:F0},{focal_point.Value.Z:F0})")
                : "None";
            // Units.Label is appended right after the focal text, whether that text is coordinates
            // or "None".
            return $"FieldInfo(type={field_type}, pos={focal_position}, focal={focal}{Units.Label}, " +
                   $"rot90={rotate_90}, dims=[{dims}], source={source})";
        }
    }
}
