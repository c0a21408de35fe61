/*
 * Entry points for stationing against an axis polyline. ComputeOne checks for a missing axis and
 * delegates to AxisSideCalculator. ComputeRange samples points along a measured curve through
 * RangeSampler, stations each one the same way and keeps the lowest and highest results.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace StationingPlugin
{
    public static class StationingCalculator
    {
        public static bool ComputeOne(Polyline axis, Point2d p, int dirSign, out double stationMeters, out string side, out string err)
        {
            err = null;
            stationMeters = 0.0;
            side = "";

            if (axis == null)
            {
                err = "Ось не найдена.";
                return false;
            }

            if (!Cad.AxisSideCalculator.ComputeStationAndSide(axis, p, dirSign, out stationMeters, out side, out err))
                return false;

            return true;
        }

        /// <summary>
        /// Samples that cannot be stationed are skipped without error, and the call fails only when
        /// none succeed. Stations can run past either axis end and are already mirrored for dirSign
        /// -1. So minStation and maxStation may lie outside 0..length, and the extremes are taken
        /// after the direction is applied. Side results are ignored.
        /// </summary>
        public static bool ComputeRange(Polyline axis, Curve measured, double stepMeters, int dirSign, out double minStation, out double maxStation, out string err)
        {
            minStation = 0.0;
            maxStation = 0.0;
            err = null;

            if (axis == null)
            {
                err = "Ось не найдена.";
                return false;
            }
            if (measured == null)
            {
                err = "Объект не найден.";
                return false;
            }

            bool any = false;
            double mn = double.PositiveInfinity;
            double mx = double.NegativeInfinity;

            var samples = RangeSampler.SamplePoints(measured, stepMeters, true);
            foreach (var p in samples)
            {
                double st;
                string side;
                string tmpErr;
                if (!Cad.AxisSideCalculator.ComputeStationAndSide(axis, p, dirSign, out st, out side, out tmpErr))
                    continue;

                any = true;
                if (st < mn) mn = st;
                if (st > mx) mx = st;
            }

            if (!any)
            {
                err = "Не удалось получить точки для диапазона.";
                return false;
            }

            minStation = mn;
            maxStation = mx;
            return true;
        }
    }
}
