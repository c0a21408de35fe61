/*
 * Formats distances in metres as picket labels. Whole hundreds become the picket number, and the
 * remainder, rounded and then truncated to whole metres, follows a plus sign. An optional axis
 * letter sits between the two parts.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace StationingPlugin
{
    public static class StationFormat
    {
        public static string FormatOne(double meters, int decimals = 1)
        {
            return FormatOne(meters, "", decimals);
        }

        public static string FormatOne(double meters, string axisLetter, int decimals = 1)
        {
            var ci = CultureInfo.InvariantCulture;
            axisLetter = (axisLetter ?? "").Trim();

            // sign
            double sign = Math.Sign(meters);
            double abs = Math.Abs(meters);

            // Example with decimals 1: 1234.96 splits into 12 hundreds and 34.96, which rounds to
            // 35.0 and prints as "ПК12+35". decimals only sets the rounding before truncation; no
            // fraction is ever printed.
            long hundreds = (long)Math.Floor(abs / 100.0);
            double rem = abs - hundreds * 100.0;

            // округление
            double scale = Math.Pow(10, decimals);
            rem = Math.Round(rem * scale) / scale;

            // может получиться 100.0
            if (rem >= 100.0)
            {
                // Rounding can carry a whole hundred: 199.97 gives 1 and 99.97, which rounds to
                // 100.0, so the label becomes "ПК2+00".
                hundreds += 1;
                rem -= 100.0;
            }

            // Negative values get a minus before the whole label. The letter was trimmed above,
            // with null treated as empty.
            string signPrefix = (sign < 0) ? "-" : "";
            int wholeMeters = (int)Math.Floor(rem);

            return signPrefix + "ПК" + hundreds.ToString(ci) + axisLetter + "+" + wholeMeters.ToString("00", ci);
        }

        public static string FormatRange(double minMeters, double maxMeters, int decimals = 1)
        {
            // Reversed bounds are swapped so the smaller station always comes first; the two
            // labels are joined with an en dash.
            if (minMeters > maxMeters)
            {
                double tmp = minMeters;
                minMeters = maxMeters;
                maxMeters = tmp;
            }

            return FormatOne(minMeters, decimals) + "–" + FormatOne(maxMeters, decimals);
        }

        public static string FormatRange(double minMeters, double maxMeters, string axisLetter, int decimals = 1)
        {
            if (minMeters > maxMeters)
            {
                double tmp = minMeters;
                minMeters = maxMeters;
                maxMeters = tmp;
            }

            return FormatOne(minMeters, axisLetter, decimals) + "–" + FormatOne(maxMeters, axisLetter, decimals);
        }
    }
}
