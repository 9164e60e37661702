/*
 * Builds a plane at the base origin with X along majorAxis and Y turned a quarter turn about the
 * base normal.
 */
using System;
using Rhino.Geometry;

namespace Antlion.Logic;

public static class FieldFrame
{
    public static Plane MakeFieldFrame(Plane basePlane, Vector3d majorAxis)
    {
        // Vector3d is a struct, so rotating this copy leaves majorAxis unchanged.
        var minorAxis = majorAxis;
        minorAxis.Rotate(Math.PI / 2, basePlane.ZAxis);
        minorAxis.Unitize();

        return new Plane(basePlane.Origin, majorAxis, minorAxis);
    }
}
