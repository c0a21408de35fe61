/*
 * Finds where a secondary axis meets a master axis and returns that point's station on the master.
 * The straight segments between consecutive vertices of both polylines are tested pairwise for a
 * crossing. If none cross, the secondary's endpoint closer to the master stands in for the
 * junction. The station comes from StationingCalculator.ComputeOne with the master's direction
 * sign, and the side it computes is discarded.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StationingPlugin;

namespace Cad
{
    internal static class PolylineGeometry
    {
        public static bool TryComputeStation(Polyline masterAxis, Polyline secondaryAxis, int dirSign, out double station, out string err)
        {
            station = 0;
            err = null;
            if (masterAxis == null || secondaryAxis == null)
            {
                err = "Ось отсутствует.";
                return false;
            }
            if (masterAxis.NumberOfVertices < 2 || secondaryAxis.NumberOfVertices < 2)
            {
                err = "Ось слишком короткая.";
                return false;
            }

            Point2d point;
            // Only the first hit in vertex order is used: the master's segments form the outer
            // loop and the secondary's segments the inner one.
            if (!TryFindIntersection(masterAxis, secondaryAxis, out point))
            {
                point = NearestEndPoint(masterAxis, secondaryAxis);
            }

            string side;
            if (!StationingCalculator.ComputeOne(masterAxis, point, dirSign, out station, out side, out err))
            {
                return false;
            }

            return true;
        }

        private static bool TryFindIntersection(Polyline first, Polyline second, out Point2d hit)
        {
            hit = default(Point2d);
            for (int i = 0; i < first.NumberOfVertices - 1; i++)
            {
                Point2d start = first.GetPoint2dAt(i);
                Point2d end = first.GetPoint2dAt(i + 1);
                for (int j = 0; j < second.NumberOfVertices - 1; j++)
                {
                    Point2d start2 = second.GetPoint2dAt(j);
                    Point2d end2 = second.GetPoint2dAt(j + 1);
                    if (TrySegmentIntersection(start, end, start2, end2, out hit))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Solves start1 + t1*dir1 = start2 + t2*dir2 using 2D cross products. Parallel or
        /// collinear segments (|denom| &lt; 1e-9) report no hit, and a 1e-7 tolerance on both
        /// fractions accepts hits at or just past segment ends. Example: (0,0)-(2,0) against
        /// (1,-1)-(1,1) gives denom 4, t1 = t2 = 2/4 = 0.5 and hit (1,0).
        /// </summary>
        private static bool TrySegmentIntersection(Point2d start1, Point2d end1, Point2d start2, Point2d end2, out Point2d hit)
        {
            hit = default(Point2d);
            Vector2d dir1 = end1 - start1;
            Vector2d dir2 = end2 - start2;
            double denom = Cross(dir1, dir2);
            if (Math.Abs(denom) < 1E-09)
            {
                return false;
            }
            Vector2d offset = start2 - start1;
            double t1 = Cross(offset, dir2) / denom;
            double t2 = Cross(offset, dir1) / denom;
            if (t1 < -1E-07 || t1 > 1.0000001 || t2 < -1E-07 || t2 > 1.0000001)
            {
                return false;
            }
            hit = start1 + dir1 * t1;
            return true;
        }

        /// <summary>
        /// Measures each endpoint of other to its closest point on axis, without extending the
        /// axis; on a tie the first vertex wins.
        /// </summary>
        private static Point2d NearestEndPoint(Polyline axis, Polyline other)
        {
            Point3d first = other.GetPoint3dAt(0);
            Point3d last = other.GetPoint3dAt(other.NumberOfVertices - 1);
            Point3d closestFirst = axis.GetClosestPointTo(first, false);
            Point3d closestLast = axis.GetClosestPointTo(last, false);
            double distFirst = first.DistanceTo(closestFirst);
            double distLast = last.DistanceTo(closestLast);
            Point3d nearest = (distFirst <= distLast) ? first : last;
            return new Point2d(nearest.X, nearest.Y);
        }

        /// <summary>
        /// Z component of the 3D cross product of two planar vectors.
        /// </summary>
        private static double Cross(Vector2d first, Vector2d second)
        {
            return first.X * second.Y - first.Y * second.X;
        }
    }
}
