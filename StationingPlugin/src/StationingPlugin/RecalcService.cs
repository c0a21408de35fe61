/*
 * Recomputes the picket data written into callout blocks for measured objects bound to axes.
 * RecalcOne opens the object's axis polyline and direction sign. It then computes either a single
 * station from the object's first point or a station range along the whole measured curve. Results
 * are clamped to the axis, and the value, label, side and warning text go to SignDataPicketWriter.
 * Objects on a secondary axis are instead stationed on their parent axis at the junction of the
 * two. RecalcAll and RecalcAxisFamily run RecalcOne over every measured object or over one axis
 * family, all inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace StationingPlugin
{
    public static class RecalcService
    {
        /// <summary>
        /// Returns false with a message in err when the axis, measured entity or callout block
        /// cannot be opened, or when the geometry cannot be stationed. Otherwise it returns the
        /// result of the picket write.
        /// </summary>
        public static bool RecalcOne(MeasuredRef m, Transaction tr, out string err)
        {
            err = null;

            Polyline axis;
            if (!TryOpenAxis(m.AxisId, tr, out axis))
            {
                err = "Ось не найдена.";
                return false;
            }
            int sign;
            // An axis without a stored direction sign is stationed forward.
            if (!AxisStorage.TryGetDirSign(m.AxisId, tr, out sign))
            {
                sign = 1;
            }

            double axisLength = axis.Length;
            Entity measuredEnt;
            if (!MeasuredStorage.TryOpenMeasuredEntity(m, tr, OpenMode.ForRead, out measuredEnt))
            {
                err = "Объект не найден.";
                return false;
            }

            // Single-station mode uses only the first vertex of a polyline or the start point of a
            // line; any other entity type is rejected.
            if (m.Mode == StationingMode.One)
            {
                // Работает и для Polyline, и для Line.
                Point2d p;
                Polyline pl = measuredEnt as Polyline;
                if (pl != null) p = pl.GetPoint2dAt(0);
                else
                {
                    Line ln = measuredEnt as Line;
                    if (ln == null)
                    {
                        err = "Поддерживаются только Polyline/Line.";
                        return false;
                    }
                    p = new Point2d(ln.StartPoint.X, ln.StartPoint.Y);
                }

                string forcedIndex = "";
                AxisStorage.AxisInfo info;
                // If the axis info cannot be read, the axis is handled as an ordinary main axis
                // with no letter. A secondary axis takes a separate path, and an additional axis
                // adds its normalised letter to every label.
                if (AxisStorage.TryReadAxisInfo(m.AxisId, tr, out info))
                {
                    if (info.IsSecondary)
                    {
                        return RecalcSecondaryTopPicket(m, tr, axis, info, p, out err);
                    }
                    if (info.IsAdditional)
                    {
                        forcedIndex = AxisStorage.NormalizeAxisLetter(info.Letter);
                    }
                }

                double st;
                string side;
                if (!StationingCalculator.ComputeOne(axis, p, sign, out st, out side, out err))
                    return false;

                axisLength = axis.Length;

                string warn = "";
                double outStation = st;
                // Stations outside the axis are clamped to the nearer end, and the label is
                // written for that end. warn records the straight distance from the point to the
                // end vertex, rounded to 0.1. With sign 1, station 0 is vertex 0, so a point 3.24
                // units behind it gives "3.2 м от ПК0+00". With sign -1 the roles of the end
                // vertices swap.
                if (st < 0)
                {
                    outStation = 0;
                    int n = axis.NumberOfVertices;
                    Point2d endV = (sign == 1) ? axis.GetPoint2dAt(0) : axis.GetPoint2dAt(n - 1);
                    double dx = p.GetDistanceTo(endV);
                    dx = Math.Round(dx, 1);
                    string fmt0 = StationFormat.FormatOne(outStation, forcedIndex);
                    warn = dx.ToString("0.0", CultureInfo.InvariantCulture) + " м от " + fmt0;
                }
                else if (st > axisLength)
                {
                    outStation = axisLength;
                    int n = axis.NumberOfVertices;
                    Point2d endV = (sign == 1) ? axis.GetPoint2dAt(n - 1) : axis.GetPoint2dAt(0);
                    double dx = p.GetDistanceTo(endV);
                    dx = Math.Round(dx, 1);
                    string fmt0 = StationFormat.FormatOne(outStation, forcedIndex);
                    warn = dx.ToString("0.0", CultureInfo.InvariantCulture) + " м от " + fmt0;
                }

                // warn stays empty when the station lies within the axis.
                string fmt = StationFormat.FormatOne(outStation, forcedIndex);
                BlockReference br;
                if (!MeasuredStorage.TryOpenCalloutBlock(m, tr, OpenMode.ForRead, out br))
                {
                    err = "Выбранный объект не BlockReference.";
                    return false;
                }
                // The side from ComputeOne is passed through unchanged with the clamped station
                // and its label.
                return PicketPlugin.SignDataPicketWriter.TryWritePicket(br, tr, outStation, fmt, side, warn, out err);
            }

            // Range-режим работает на линии замера.
            Curve measuredCurveRange = measuredEnt as Curve;
            // Range mode needs a Curve of any kind because it samples along the whole measured
            // object.
            if (measuredCurveRange == null)
            {
                err = "Объект не кривая.";
                return false;
            }

            double minSt, maxSt;
            string rangeErr;
            // m.StepMeters is the sampling step. The returned min and max are already in the axis
            // direction and may fall below 0 or beyond the axis length.
            if (!StationingCalculator.ComputeRange(axis, measuredCurveRange, m.StepMeters, sign, out minSt, out maxSt, out rangeErr))
            {
                err = rangeErr;
                return false;
            }

            string forcedIndexRange = "";
            AxisStorage.AxisInfo rangeInfo;
            if (AxisStorage.TryReadAxisInfo(m.AxisId, tr, out rangeInfo)
                && rangeInfo != null
                && rangeInfo.IsAdditional)
            {
                forcedIndexRange = AxisStorage.NormalizeAxisLetter(rangeInfo.Letter);
            }
            string rangeFmt = StationFormat.FormatRange(minSt, maxSt, forcedIndexRange);

            axisLength = axis.Length;

            // In range mode the warning field always carries the full range label. A "; distance м
            // от end-label" part is appended for each end the range overruns. That distance runs
            // from the axis end vertex to the nearest point of the measured curve, whereas single
            // mode measures from the point.
            string warnRange = rangeFmt;

            if (minSt < 0)
            {
                int n = axis.NumberOfVertices;
                Point3d endV3 = (sign == 1) ? axis.GetPoint3dAt(0) : axis.GetPoint3dAt(n - 1);
                Point3d cp = measuredCurveRange.GetClosestPointTo(endV3, false);
                double dx = endV3.DistanceTo(cp);
                dx = Math.Round(dx, 1);
                string fmt0 = StationFormat.FormatOne(0.0, forcedIndexRange);
                warnRange += "; " + dx.ToString("0.0", CultureInfo.InvariantCulture) + " м от " + fmt0;
            }
            if (maxSt > axisLength)
            {
                int n = axis.NumberOfVertices;
                Point3d endV3 = (sign == 1) ? axis.GetPoint3dAt(n - 1) : axis.GetPoint3dAt(0);
                Point3d cp = measuredCurveRange.GetClosestPointTo(endV3, false);
                double dx = endV3.DistanceTo(cp);
                dx = Math.Round(dx, 1);
                string fmt0 = StationFormat.FormatOne(axisLength, forcedIndexRange);
                warnRange += "; " + dx.ToString("0.0", CultureInfo.InvariantCulture) + " м от " + fmt0;
            }

            // The stored station is the range start clamped into [0, axis length]. A range has no
            // single side, so the side is written empty.
            double writeSt = minSt;
            if (writeSt < 0) writeSt = 0;
            if (writeSt > axisLength) writeSt = axisLength;
            string writeFmt = StationFormat.FormatOne(writeSt, forcedIndexRange);

            BlockReference brRange;
            if (!MeasuredStorage.TryOpenCalloutBlock(m, tr, OpenMode.ForRead, out brRange))
            {
                err = "Выбранный объект не BlockReference.";
                return false;
            }

            return PicketPlugin.SignDataPicketWriter.TryWritePicket(brRange, tr, writeSt, writeFmt, "", warnRange, out err);
        }

        /// <summary>
        /// Writes the callout of an object measured on a secondary axis in terms of its parent
        /// (master) axis, found through the secondary's ParentUid. The callout is marked unassigned
        /// instead if the parent is absent or unresolved, is itself secondary, cannot be opened as
        /// a polyline, or is not registered as an axis. The picket is the master station of the
        /// junction between the two axes, clamped to the master. Side and distance describe point p
        /// relative to the master.
        /// </summary>
        private static bool RecalcSecondaryTopPicket(
            MeasuredRef m,
            Transaction tr,
            Polyline secondaryAxis,
            AxisStorage.AxisInfo infoSecondary,
            Point2d p,
            out string err)
        {
            err = null;

            BlockReference br;
            if (!MeasuredStorage.TryOpenCalloutBlock(m, tr, OpenMode.ForRead, out br))
            {
                err = "Выбранный объект не BlockReference.";
                return false;
            }

            Database db = br.Database;
            ObjectId masterId = ObjectId.Null;
            string parentUid = infoSecondary != null ? AxisStorage.NormalizeAxisUid(infoSecondary.ParentUid) : "";
            if (!string.IsNullOrWhiteSpace(parentUid))
            {
                masterId = AxisStorage.TryGetAxisIdByUid(db, tr, parentUid);
            }

            if (masterId.IsNull)
            {
                return PicketPlugin.SignDataPicketWriter.TryWriteAxisUnassigned(br, tr, true, out err);
            }

            AxisStorage.AxisInfo masterInfo;
            if (!AxisStorage.TryReadAxisInfo(masterId, tr, out masterInfo) || masterInfo == null || masterInfo.IsSecondary)
            {
                return PicketPlugin.SignDataPicketWriter.TryWriteAxisUnassigned(br, tr, true, out err);
            }

            Polyline masterAxis;
            if (!TryOpenAxis(masterId, tr, out masterAxis) || !AxisStorage.IsAxis(masterId, tr))
            {
                return PicketPlugin.SignDataPicketWriter.TryWriteAxisUnassigned(br, tr, true, out err);
            }

            int masterSign;
            if (!AxisStorage.TryGetDirSign(masterId, tr, out masterSign))
            {
                masterSign = 1;
            }

            double masterStation;
            string sideErr;
            // The error from the junction calculation is passed back unchanged.
            if (!Cad.PolylineGeometry.TryComputeStation(masterAxis, secondaryAxis, masterSign, out masterStation, out sideErr))
            {
                err = sideErr;
                return false;
            }

            double masterLength = masterAxis.Length;
            double pkStationValue = masterStation;
            if (pkStationValue < 0) pkStationValue = 0;
            if (pkStationValue > masterLength) pkStationValue = masterLength;

            double st;
            string side;
            string metricsErr;
            // A failure here does not stop the write; the side is simply left empty.
            if (!StationingCalculator.ComputeOne(masterAxis, p, masterSign, out st, out side, out metricsErr))
            {
                side = "";
            }

            // Shortest distance from p to the master without extending its ends, later formatted
            // by the writer.
            Point3d p3 = new Point3d(p.X, p.Y, 0.0);
            Point3d cp = masterAxis.GetClosestPointTo(p3, false);
            double dist = p3.DistanceTo(cp);

            // The letter suffix follows the master axis, not the secondary one.
            string forcedSuffix = masterInfo != null && masterInfo.IsAdditional
                ? AxisStorage.NormalizeAxisLetter(masterInfo.Letter)
                : "";
            string pkDisplay = StationFormat.FormatOne(pkStationValue, forcedSuffix);
            string distDisplay = PicketPlugin.SignDataPicketWriter.FormatAxisDistance(dist);
            // The secondary's handle, name and uid are handed to the writer together with the
            // picket.
            string secondaryHandle = infoSecondary != null ? infoSecondary.HandleString : "";
            string secondaryName = infoSecondary != null ? infoSecondary.Name : "";
            string secondaryUid = infoSecondary != null ? infoSecondary.Uid : "";

            return PicketPlugin.SignDataPicketWriter.TryWriteSecondaryPicket(
                br,
                tr,
                pkStationValue,
                pkDisplay,
                side,
                distDisplay,
                secondaryHandle,
                secondaryName,
                secondaryUid,
                out err);
        }

        /// <summary>
        /// Recalculates every measured object whose axis id is non-null, valid and not erased, and
        /// returns how many writes succeeded. Objects whose data cannot be read are skipped. An
        /// AutoCAD runtime exception on one object is swallowed so the loop continues, while other
        /// exception types reach the caller.
        /// </summary>
        public static int RecalcAll(Database db, Transaction tr)
        {
            int count = 0;

            foreach (ObjectId id in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
            {
                MeasuredRef m;
                if (!MeasuredStorage.TryReadMeasured(id, tr, out m)) continue;
                if (m.AxisId.IsNull || !m.AxisId.IsValid || m.AxisId.IsErased) continue;

                try
                {
                    string err;
                    if (RecalcOne(m, tr, out err))
                        count++;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // игнорируем отдельные ошибки, чтобы не прерывать общий пересчет
                }
            }

            return count;
        }

        /// <summary>
        /// Recalculates the measured objects tied to the family of axisUid, as returned by the
        /// dependency graph's GetSyncAxisInfos, and returns the success count. A null database or
        /// transaction, or a blank uid, falls back to RecalcAll. A uid that matches no axis returns
        /// 0.
        /// </summary>
        public static int RecalcAxisFamily(Database db, Transaction tr, string axisUid)
        {
            string normalizedAxisUid = AxisStorage.NormalizeAxisUid(axisUid);
            if (db == null || tr == null || string.IsNullOrWhiteSpace(normalizedAxisUid))
            {
                return RecalcAll(db, tr);
            }

            List<AxisStorage.AxisInfo> infos = AxisStorage.CollectAxisInfos(db, tr);
            AxisStorage.AxisInfo startInfo = infos.FirstOrDefault(delegate (AxisStorage.AxisInfo x)
            {
                return x != null
                    && string.Equals(
                        AxisStorage.NormalizeAxisUid(x.Uid),
                        normalizedAxisUid,
                        StringComparison.OrdinalIgnoreCase);
            });
            if (startInfo == null) return 0;

            AxisDependencyGraph graph = AxisDependencyGraph.Build(db, tr);
            List<AxisStorage.AxisInfo> family = graph.GetSyncAxisInfos(startInfo);
            HashSet<ObjectId> familyAxisIds = new HashSet<ObjectId>();
            // Uids are compared case-insensitively after normalisation; among duplicate uids in
            // the family the first info is kept.
            Dictionary<string, AxisStorage.AxisInfo> familyByUid = new Dictionary<string, AxisStorage.AxisInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (AxisStorage.AxisInfo info in family)
            {
                if (info == null) continue;
                if (!info.AxisId.IsNull && info.AxisId.IsValid && !info.AxisId.IsErased)
                {
                    familyAxisIds.Add(info.AxisId);
                }

                string uid = AxisStorage.NormalizeAxisUid(info.Uid);
                if (!string.IsNullOrWhiteSpace(uid) && !familyByUid.ContainsKey(uid))
                {
                    familyByUid.Add(uid, info);
                }
            }
            // A family with no usable axis id and no uid leaves every measured object untouched.
            if (familyAxisIds.Count == 0 && familyByUid.Count == 0) return 0;

            int count = 0;
            foreach (ObjectId id in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
            {
                MeasuredRef m;
                if (!MeasuredStorage.TryReadMeasured(id, tr, out m)) continue;

                // A measured object is matched first by its stored axis id. Failing that, it is
                // matched by the axis uid in its callout block's binding data, which reattaches
                // objects whose stored id is outside the family.
                AxisStorage.AxisInfo target = null;
                if (!m.AxisId.IsNull && familyAxisIds.Contains(m.AxisId))
                {
                    target = family.FirstOrDefault(x => x != null && x.AxisId == m.AxisId);
                }
                else
                {
                    BlockReference br;
                    if (MeasuredStorage.TryOpenCalloutBlock(m, tr, OpenMode.ForRead, out br))
                    {
                        string bindingHandle;
                        string bindingName;
                        string bindingUid;
                        string bindingKind;
                        if (PicketPlugin.SignDataPicketWriter.TryReadAxisBinding(br, tr, out bindingHandle, out bindingName, out bindingUid, out bindingKind))
                        {
                            AxisStorage.AxisInfo byUid;
                            if (familyByUid.TryGetValue(AxisStorage.NormalizeAxisUid(bindingUid), out byUid))
                            {
                                target = byUid;
                            }
                        }
                    }
                }

                if (target == null || target.AxisId.IsNull || !target.AxisId.IsValid || target.AxisId.IsErased)
                {
                    continue;
                }

                // When the match came through the callout binding, the measured record is
                // rewritten with the family axis id before recalculation, so later runs match it
                // by id.
                if (m.AxisId != target.AxisId)
                {
                    m.AxisId = target.AxisId;
                    MeasuredStorage.WriteMeasured(m, tr);
                }

                try
                {
                    string err;
                    if (RecalcOne(m, tr, out err))
                    {
                        count++;
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // игнорируем отдельные ошибки, чтобы не прерывать общий пересчет
                }
            }

            return count;
        }

        /// <summary>
        /// Opens an axis as a Polyline for read. A null transaction, a null, invalid or erased id,
        /// a non-polyline object or an AutoCAD runtime exception each give false with axis null.
        /// </summary>
        private static bool TryOpenAxis(ObjectId axisId, Transaction tr, out Polyline axis)
        {
            axis = null;
            if (tr == null || axisId.IsNull || !axisId.IsValid || axisId.IsErased) return false;

            try
            {
                axis = tr.GetObject(axisId, OpenMode.ForRead, false) as Polyline;
                return axis != null && !axis.ObjectId.IsErased;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }
    }
}
