using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace StationingPlugin
{
    /// <summary>
    /// Points along a measured curve for range stationing.
    /// </summary>
    public static class RangeSampler
    {
        const int MaxPoints = 100000;

        /// <summary>
        /// One point every <paramref name="stepMeters"/> of length from the start; with
        /// <paramref name="includeEnds"/> the end point is added too. A step that is not a positive number
        /// counts as 1 m, and a very long curve gets a longer step, so the count stays bounded. A zero-length
        /// curve gives its start point.
        /// </summary>
        public static IEnumerable<Point2d> SamplePoints(Curve curve, double stepMeters, bool includeEnds)
        {
            var points = new List<Point2d>();
            double length = curve.GetDistanceAtParameter(curve.EndParam);
            if (double.IsNaN(stepMeters) || stepMeters <= 0) stepMeters = 1.0;
            if (length / stepMeters > MaxPoints) stepMeters = length / MaxPoints;

            for (double d = includeEnds ? 0 : stepMeters; d < length; d += stepMeters)
                points.Add(ToPoint2d(curve.GetPointAtDist(d)));
            if (includeEnds || points.Count == 0)
                points.Add(ToPoint2d(curve.EndPoint));
            return points;
        }

        static Point2d ToPoint2d(Point3d p) => new Point2d(p.X, p.Y);
    }
}
