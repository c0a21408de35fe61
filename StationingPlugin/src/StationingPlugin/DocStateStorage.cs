/*
 * Keeps one drawing-wide PK_DOCSTATE record in the named-object dictionary. It holds the current
 * axis handle and the axis start and end points as label/value pairs. SetCurrentAxis rewrites the
 * whole record, and the two readers scan it by label. Clear leaves an empty record, so both
 * readers then return false.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Cad;

namespace StationingPlugin
{
    /// <summary>
    /// Document-state — активная ось и её геометрия-якоря.
    /// Boundary-callout-ы ищут ближайший край ТЕКУЩЕЙ оси — на которой сейчас юзер,
    /// не «любую ось вообще». Якоря — концы полилинии оси с учётом её направления.
    /// </summary>
    public static class DocStateStorage
    {
        /// <summary>
        /// Does nothing for a null, invalid or erased id. If the object is not a polyline with at
        /// least two vertices, the handle is still saved but both anchors are stored as (0,0).
        /// </summary>
        public static void SetCurrentAxis(ObjectId axisId, Transaction tr)
        {
            if (tr == null || axisId.IsNull || !axisId.IsValid || axisId.IsErased) return;
            string axisHandle = XRecordHelpers.GetHandleString(tr, axisId) ?? "";
            Database db = axisId.Database;
            // Якоря оси — первая и последняя вершины с учётом знака направления.
            double sx = 0, sy = 0, ex = 0, ey = 0;
            Polyline pl = null;
            try { pl = tr.GetObject(axisId, OpenMode.ForRead, openErased: false) as Polyline; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { pl = null; }
            if (pl != null && pl.NumberOfVertices >= 2)
            {
                int dir = 1;
                // dir takes whatever TryGetDirSign writes. Only exactly 1 keeps the drawn order;
                // any other value swaps the ends, so vertices (0,0),(100,0),(100,50) give start
                // (100,50) and end (0,0).
                AxisStorage.TryGetDirSign(axisId, tr, out dir);
                Point2d first = dir == 1 ? pl.GetPoint2dAt(0) : pl.GetPoint2dAt(pl.NumberOfVertices - 1);
                Point2d last  = dir == 1 ? pl.GetPoint2dAt(pl.NumberOfVertices - 1) : pl.GetPoint2dAt(0);
                sx = first.X; sy = first.Y; ex = last.X; ey = last.Y;
            }
            XRecordHelpers.WriteNamedRecord(db, tr, "PK_DOCSTATE", new[]
            {
                XRecordHelpers.CreateStringValue("CurrentAxisHandle"), XRecordHelpers.CreateStringValue(axisHandle),
                XRecordHelpers.CreateStringValue("AxisStartX"), XRecordHelpers.CreateRealValue(sx),
                XRecordHelpers.CreateStringValue("AxisStartY"), XRecordHelpers.CreateRealValue(sy),
                XRecordHelpers.CreateStringValue("AxisEndX"), XRecordHelpers.CreateRealValue(ex),
                XRecordHelpers.CreateStringValue("AxisEndY"), XRecordHelpers.CreateRealValue(ey),
            });
        }

        public static bool TryGetCurrentAxis(Database db, Transaction tr,
            out ObjectId axisId)
        {
            axisId = ObjectId.Null;
            if (!XRecordHelpers.TryReadNamedRecord(db, tr, "PK_DOCSTATE", out TypedValue[] xr))
                return false;
            string axisHandle = null;
            // Stops one short of the end so xr[i + 1] always exists; if the label appears more
            // than once, the last one wins.
            for (int i = 0; i < xr.Length - 1; i++)
            {
                if (xr[i].TypeCode != 1) continue;
                if (xr[i].Value as string == "CurrentAxisHandle")
                    axisHandle = xr[i + 1].Value as string;
            }
            axisId = XRecordHelpers.ParseHandle(db, axisHandle);
            return !axisId.IsNull;
        }

        /// <summary>
        /// Succeeds only when all four labels are followed by doubles. Otherwise it returns false
        /// and both points stay at (0,0).
        /// </summary>
        public static bool TryGetAxisAnchors(Database db, Transaction tr,
            out Point2d startAnchor, out Point2d endAnchor)
        {
            startAnchor = new Point2d(0, 0);
            endAnchor = new Point2d(0, 0);
            if (!XRecordHelpers.TryReadNamedRecord(db, tr, "PK_DOCSTATE", out TypedValue[] xr))
                return false;
            double sx = 0, sy = 0, ex = 0, ey = 0;
            bool hSX = false, hSY = false, hEX = false, hEY = false;
            for (int i = 0; i < xr.Length - 1; i++)
            {
                if (xr[i].TypeCode != 1) continue;
                var key = xr[i].Value as string;
                if (key == null) continue;
                var v = xr[i + 1].Value;
                if (key == "AxisStartX" && v is double dsx) { sx = dsx; hSX = true; }
                if (key == "AxisStartY" && v is double dsy) { sy = dsy; hSY = true; }
                if (key == "AxisEndX"   && v is double dex) { ex = dex; hEX = true; }
                if (key == "AxisEndY"   && v is double dey) { ey = dey; hEY = true; }
            }
            if (!(hSX && hSY && hEX && hEY)) return false;
            startAnchor = new Point2d(sx, sy);
            endAnchor   = new Point2d(ex, ey);
            return true;
        }

        /// <summary>
        /// Keeps the record key but empties its data.
        /// </summary>
        public static void Clear(Database db, Transaction tr)
        {
            XRecordHelpers.WriteNamedRecord(db, tr, "PK_DOCSTATE", new TypedValue[0]);
        }
    }
}
