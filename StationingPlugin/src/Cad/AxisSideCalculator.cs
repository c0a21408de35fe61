/*
 * Turns a 2D point into a station along a polyline axis and a left/right side marker. The station
 * is normally the distance along the axis to its nearest point. A point beyond either end is
 * instead projected onto the line of the end segment, so the station can drop below zero or exceed
 * the axis length. For a reversed axis the station is mirrored. The side comes from the cross
 * product of the local segment direction with the offset from the axis.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Cad
{
    internal static class AxisSideCalculator
    {
        public static bool ComputeStationAndSide(Polyline axis, Point2d p, int dirSign, out double stationMeters, out string side, out string err)
        {
            err = null;
            stationMeters = 0.0;
            side = "";

            if (axis == null)
            {
                err = "Ось отсутствует.";
                return false;
            }
            if (axis.NumberOfVertices < 2)
            {
                err = "Ось слишком короткая.";
                return false;
            }
            // Any direction value other than 1 or -1 is treated as forward.
            if (dirSign != 1 && dirSign != -1) dirSign = 1;

            var pt3 = new Point3d(p.X, p.Y, 0.0);
            var closest = axis.GetClosestPointTo(pt3, false);
            // This is a distance along the axis in drawing units, not a curve parameter, which is
            // why it is compared with the axis length below.
            var param = axis.GetDistAtPoint(closest);
            double axisLen = axis.Length;

            double stAlong;
            // если попали в самый первый сегмент — можем стать дальше за 0
            if (param <= 1e-7)
            {
                // берём первый сегмент
                var a0 = axis.GetPoint2dAt(0);
                var a1 = axis.GetPoint2dAt(1);
                Point2d foot;
                double tt;
                if (TryProjectOnSegment(a0, a1, p, out foot, out tt))
                {
                    // tt is a signed distance from the first vertex. So for an axis from (0,0) to
                    // (100,0), the point (-5,3) lying 5 units behind the start gets station -5
                    // instead of 0.
                    stAlong = (tt < 0.0) ? tt : param;
                }
                else
                {
                    stAlong = param;
                }
            }
            else if (axisLen - param <= 1e-7)
            {
                // попали в последний сегмент - можем стать дальше конца
                int n = axis.NumberOfVertices;
                var a0 = axis.GetPoint2dAt(n - 2);
                var a1 = axis.GetPoint2dAt(n - 1);
                Point2d foot;
                double tt;
                if (TryProjectOnSegment(a0, a1, p, out foot, out tt))
                {
                    double seg = a0.GetDistanceTo(a1);
                    // Overshoot past the last vertex is added to the full length: a last segment
                    // of length 20 with tt = 23 gives axisLen + 3.
                    stAlong = (tt > seg) ? (axisLen + (tt - seg)) : param;
                }
                else
                {
                    stAlong = param;
                }
            }
            else
            {
                stAlong = param;
            }

            // приведение к dirSign
            stationMeters = (dirSign == 1) ? stAlong : (axisLen - stAlong);

            // сторона по сегменту
            Point2d segA, segB;
            // The same end tests pick the segment whose direction decides the side, so points
            // beyond either end are judged against the end segment.
            if (param <= 1e-7)
            {
                segA = axis.GetPoint2dAt(0);
                segB = axis.GetPoint2dAt(1);
            }
            else if (axisLen - param <= 1e-7)
            {
                int n = axis.NumberOfVertices;
                segA = axis.GetPoint2dAt(n - 2);
                segB = axis.GetPoint2dAt(n - 1);
            }
            else
            {
                // A polyline's curve parameter at a point is its segment index plus a fraction, so
                // flooring it gives the segment holding the closest point. The clamps keep idx + 1
                // a valid vertex.
                int idx = (int)Math.Floor(axis.GetParameterAtPoint(closest));
                if (idx < 0) idx = 0;
                if (idx >= axis.NumberOfVertices - 1) idx = axis.NumberOfVertices - 2;
                segA = axis.GetPoint2dAt(idx);
                segB = axis.GetPoint2dAt(idx + 1);
            }

            var seg2 = segB - segA;
            var rel = p - new Point2d(closest.X, closest.Y);
            // A positive cross means p lies counter-clockwise, that is to the left, of the segment
            // direction. For the point (-5,3) on the (0,0)-(100,0) axis, cross = 100*3 = 300,
            // giving "L".
            double cross = seg2.X * rel.Y - seg2.Y * rel.X;
            // Reversing the direction swaps left and right, so that point becomes "R" with dirSign
            // -1, and its station becomes 100 - (-5) = 105. A point exactly on the axis (cross 0)
            // is reported as "L".
            if (dirSign == -1) cross = -cross;
            side = (cross >= 0.0) ? "L" : "R";

            return true;
        }

        /// <summary>
        /// Projects p onto the infinite line through start and end, and foot is the projected
        /// point. t is the signed distance from start along that line in drawing units, not a 0..1
        /// fraction. A segment shorter than 1e-9 returns false with t = 0.
        /// </summary>
        private static bool TryProjectOnSegment(Point2d start, Point2d end, Point2d p, out Point2d foot, out double t)
        {
            foot = start;
            t = 0.0;
            var ab = end - start;
            double len = ab.Length;
            if (len < 1e-9) return false;
            var u = ab / len;
            var ap = p - start;
            t = ap.DotProduct(u);
            foot = start + u * t;
            return true;
        }
    }
}
