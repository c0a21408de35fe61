/*
 * Places, moves and removes a traffic-direction marker block for master signs that have one post,
 * based on the sign's data and its road axis. Each master is tied to a measured leader polyline,
 * found by scanning the measured entities for one whose callout id equals the master's id. The
 * marker sits at the leader's first vertex. Its rotation comes from the axis tangent at that
 * point, the axis traffic mode and the sign's side and orientation. Leader and marker point at
 * each other through extension-dictionary Xrecords that hold handle text, and the marker also
 * carries XData. The public entry points first make sure both marker block definitions exist, then
 * make their edits in a single transaction and swallow exceptions.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Domain;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StationingPlugin;

namespace AutocadPlugin.Services.Cad
{
    public static class SignTrafficMarkerService
    {
        /// <summary>
        /// Drawing file loaded from the blocks directory when the one-way marker definition is
        /// missing from the database.
        /// </summary>
        private const string OneWayFileName = "Знак односторонний.dwg";
        private const string TwoWayFileName = "Знак двухсторонний.dwg";
        /// <summary>
        /// Block table names under which the two marker definitions are stored; the name is chosen
        /// per marker by whether the sign has a reverse slave.
        /// </summary>
        private const string OneWayBlockName = "SOLREDOR_TRAFFIC_ONE_WAY";
        private const string TwoWayBlockName = "SOLREDOR_TRAFFIC_TWO_WAY";
        /// <summary>
        /// Key of the leader's Xrecord that holds the marker's handle. It is also used as the
        /// registered application name for the marker's XData.
        /// </summary>
        private const string MarkerLinkKey = "SOLREDOR_TRAFFIC_MARKER";
        /// <summary>
        /// Key of the marker's Xrecord that points back to its leader.
        /// </summary>
        private const string MarkerOwnerKey = MarkerLinkKey + "_OWNER";
        private const string MarkerAppName = MarkerLinkKey;
        /// <summary>
        /// Sign scale at which the marker drawing is taken to be drawn at size 1. The project sign
        /// scale is divided by it, so a normalized sign scale of 1.0 gives scale factors of 2.0.
        /// </summary>
        private const double MarkerDesignScale = 0.5;

        /// <summary>
        /// Refreshes the marker of one sign master. Block definitions are ensured before the
        /// transaction opens, because EnsureBlockDefinition starts and commits its own
        /// transactions.
        /// </summary>
        public static void UpdateForSign(Database db, ObjectId masterId)
        {
            if (db == null || masterId.IsNull || !masterId.IsValid || masterId.IsErased)
            {
                return;
            }

            try
            {
                EnsureSignBlocks(db);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    SignData master;
                    // Slave signs and unreadable data end here with nothing changed; only a master
                    // carries the marker.
                    if (!SignDataService.TryRead(tr, masterId, out master) || master == null || !master.IsMaster)
                    {
                        tr.Commit();
                        return;
                    }

                    // May return ObjectId.Null when no measured leader references this master;
                    // UpdateMeasuredCalloutMarker then returns without doing anything.
                    ObjectId calloutId = FindCalloutByOwner(db, tr, masterId);
                    UpdateMeasuredCalloutMarker(tr, db, masterId, calloutId, master);
                    tr.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Computes where an existing marker would go and how it would be rotated, without moving
        /// it. It follows UpdateCalloutMarker's path but does not apply the custom angle offset. It
        /// returns false when the sign is not a single-post master, when it has no leader or
        /// marker, or when the axis or flow cannot be resolved.
        /// </summary>
        internal static bool TryComputeSignPlacement(
            Transaction tr,
            Database db,
            ObjectId leaderId,
            SignData signData,
            out BlockReference existing,
            out Point3d position,
            out double rotation)
        {
            existing = null;
            position = Point3d.Origin;
            rotation = 0.0;
            if (tr == null || db == null || leaderId.IsNull || signData == null || !signData.IsMaster || signData.PostCount != 1)
            {
                return false;
            }

            // The id found here is the measured leader polyline, not the sign; the marker link is
            // stored on that polyline.
            ObjectId calloutId = FindCalloutByOwner(db, tr, leaderId);
            if (calloutId.IsNull)
            {
                return false;
            }

            Polyline leader = tr.GetObject(calloutId, OpenMode.ForRead, false) as Polyline;
            if (leader == null || leader.IsErased || leader.NumberOfVertices < 1)
            {
                return false;
            }

            // FindMarkerBlock opens the marker for write, even though this method only reads its
            // result.
            existing = FindMarkerBlock(tr, leader);
            if (existing == null || existing.IsErased)
            {
                return false;
            }

            ObjectId axisId = SignAxisBindingService.ResolveAxisId(db, tr, signData);
            if (axisId.IsNull || !axisId.IsValid || axisId.IsErased)
            {
                return false;
            }

            Polyline axis = tr.GetObject(axisId, OpenMode.ForRead, false) as Polyline;
            StationingPlugin.AxisStorage.AxisInfo axisInfo;
            if (axis == null
                || axis.IsErased
                || !StationingPlugin.AxisStorage.TryReadAxisInfo(axisId, tr, out axisInfo)
                || axisInfo == null)
            {
                return false;
            }

            // Any slave placed REVERSE makes the marker two-way, and TryGetFlowVector then follows
            // the plain axis tangent.
            bool hasReverseSlave = (signData.Slaves ?? Enumerable.Empty<SlaveSpec>())
                .Any(d => d != null && SignLayoutPlacement.Normalize(d.Placement) == "REVERSE");
            position = leader.GetPoint3dAt(0);
            Vector3d flowVector;
            if (!TryGetFlowVector(axis, axisInfo, position, signData.Side, hasReverseSlave,
                SignTrafficOrientation.Normalize(signData.TrafficOrientation), out flowVector))
            {
                return false;
            }

            // The same angle formula as UpdateCalloutMarker. For example, a flow of (1,0) gives
            // Atan2 = 0 and a rotation of 1.5π (270°), and a flow of (0,1) gives π/2 + 1.5π = 2π.
            rotation = Math.Atan2(flowVector.Y, flowVector.X) + (Math.PI * 1.5);
            return true;
        }

        /// <summary>
        /// Works out which masters are affected by a set of changed objects and refreshes their
        /// markers. It returns how many masters were processed, or 0 on any exception. The first
        /// transaction only reads and classifies ids. The second one edits markers.
        /// </summary>
        public static int RefreshForChangedObjects(Database db, ObjectId[] changedIds)
        {
            if (db == null || changedIds == null || changedIds.Length == 0)
            {
                return 0;
            }

            HashSet<ObjectId> masterIds = new HashSet<ObjectId>();
            // Maps each master id to its measured leader, so the second pass can skip the linear
            // FindCalloutByOwner scan.
            Dictionary<ObjectId, ObjectId> calloutByMaster = new Dictionary<ObjectId, ObjectId>();
            HashSet<ObjectId> changedAxisIds = new HashSet<ObjectId>();
            bool signOrAxisChanged = false;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in changedIds)
                    {
                        if (id.IsNull || !id.IsValid || id.IsErased)
                        {
                            continue;
                        }

                        MeasuredRef measured;
                        // A changed measured leader points at its master through CalloutBlockId.
                        // That id is queued as a master here and checked for IsMaster later.
                        if (StationingPlugin.MeasuredStorage.TryReadMeasured(id, tr, out measured)
                            && measured != null)
                        {
                            if (!measured.CalloutBlockId.IsNull)
                            {
                                masterIds.Add(measured.CalloutBlockId);
                                calloutByMaster[measured.CalloutBlockId] = id;
                            }
                            continue;
                        }

                        // A changed axis can affect every sign bound to it. The affected masters
                        // are found in the full scan below.
                        if (StationingPlugin.AxisStorage.IsAxis(id, tr))
                        {
                            changedAxisIds.Add(id);
                            signOrAxisChanged = true;
                            continue;
                        }

                        BlockReference changedBlock = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                        SignData changedSignData;
                        if (changedBlock != null && SignDataService.TryRead(tr, id, out changedSignData) && changedSignData != null)
                        {
                            // A changed slave sign is not queued itself, but it still sets the
                            // flag so that the leader map is filled.
                            if (changedSignData.IsMaster)
                            {
                                masterIds.Add(id);
                            }
                            signOrAxisChanged = true;
                        }
                    }

                    // The full scan runs only when a sign or axis changed. Entries already taken
                    // from the changed leaders win over scanned ones, because the scan never
                    // overwrites an existing key.
                    if (signOrAxisChanged)
                    {
                        foreach (ObjectId measuredId in StationingPlugin.MeasuredStorage.CollectAllMeasuredEntities(db, tr))
                        {
                            StationingPlugin.MeasuredRef measured;
                            if (StationingPlugin.MeasuredStorage.TryReadMeasured(measuredId, tr, out measured)
                                && measured != null
                                && !measured.CalloutBlockId.IsNull)
                            {
                                if (!calloutByMaster.ContainsKey(measured.CalloutBlockId))
                                {
                                    calloutByMaster[measured.CalloutBlockId] = measuredId;
                                }

                                // Masters are matched to changed axes through the axis id stored
                                // on their measured leader, not through the sign's own binding.
                                if (changedAxisIds.Contains(measured.AxisId))
                                {
                                    masterIds.Add(measured.CalloutBlockId);
                                }
                            }
                        }
                    }
                    tr.Commit();
                }

                if (masterIds.Count == 0)
                {
                    return 0;
                }

                // Definitions are loaded only when some master needs refreshing, and between the
                // two transactions, because EnsureBlockDefinition runs its own.
                EnsureSignBlocks(db);
                int result = 0;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId masterId in masterIds)
                    {
                        SignData signData;
                        if (masterId.IsNull || !masterId.IsValid || masterId.IsErased
                            || !SignDataService.TryRead(tr, masterId, out signData)
                            || signData == null || !signData.IsMaster)
                        {
                            continue;
                        }

                        ObjectId calloutId;
                        // Masters that were changed directly but were not seen in a scan fall back
                        // to searching for their leader.
                        if (!calloutByMaster.TryGetValue(masterId, out calloutId))
                        {
                            calloutId = FindCalloutByOwner(db, tr, masterId);
                        }

                        if (calloutId.IsNull)
                        {
                            continue;
                        }

                        UpdateMeasuredCalloutMarker(tr, db, masterId, calloutId, signData);
                        // Counts each master that was passed to the update, whether its marker
                        // ended up created, moved or removed.
                        result++;
                    }
                    tr.Commit();
                }
                return result;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Removes the markers of all master signs whose bound axis UID is in the given list. UIDs
        /// are normalized and compared case-insensitively, and blanks are dropped. For example, a
        /// list with only blank entries returns 0 without opening a transaction.
        /// </summary>
        public static int RemoveForAxisUids(Database db, string[] axisUids)
        {
            if (db == null || axisUids == null || axisUids.Length == 0)
            {
                return 0;
            }

            HashSet<string> uids = new HashSet<string>(
                axisUids.Select(StationingPlugin.AxisStorage.NormalizeAxisUid).Where(d => !string.IsNullOrWhiteSpace(d)),
                StringComparer.OrdinalIgnoreCase);
            if (uids.Count == 0)
            {
                return 0;
            }

            int result = 0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId measuredId in StationingPlugin.MeasuredStorage.CollectAllMeasuredEntities(db, tr))
                    {
                        StationingPlugin.MeasuredRef measured;
                        SignData signData;
                        // Only measured leaders whose callout is a master sign bound to one of the
                        // UIDs pass this check. Both the sign's UID and the input UIDs go through
                        // NormalizeAxisUid, so they compare in the same form.
                        if (!StationingPlugin.MeasuredStorage.TryReadMeasured(measuredId, tr, out measured)
                            || measured == null
                            || measured.CalloutBlockId.IsNull
                            || !SignDataService.TryRead(tr, measured.CalloutBlockId, out signData)
                            || signData == null
                            || !signData.IsMaster
                            || !uids.Contains(StationingPlugin.AxisStorage.NormalizeAxisUid(signData.AxisUid)))
                        {
                            continue;
                        }

                        // The measured entity itself is the polyline that holds the marker link,
                        // the same one FindCalloutByOwner returns.
                        Polyline leader = tr.GetObject(measuredId, OpenMode.ForWrite, false) as Polyline;
                        if (leader == null || leader.IsErased)
                        {
                            continue;
                        }

                        RemoveMarkerBlock(tr, leader);
                        // Counts each leader that was processed, even one that had no marker.
                        result++;
                    }
                    tr.Commit();
                }
            }
            catch
            {
                // The transaction was not committed, so nothing was removed.
                return 0;
            }

            return result;
        }

        /// <summary>
        /// Makes sure both marker definitions exist. A definition whose drawing file is missing
        /// stays absent, and UpdateCalloutMarker then leaves the leader's marker untouched.
        /// </summary>
        internal static void EnsureSignBlocks(Database db)
        {
            if (db == null)
            {
                return;
            }

            EnsureBlockDefinition(db, OneWayFileName, OneWayBlockName);
            EnsureBlockDefinition(db, TwoWayFileName, TwoWayBlockName);
        }

        /// <summary>
        /// Sets a marker on a callout from an axis UID, with no sign data. It passes an empty side
        /// and the FACE_FLOW orientation, and sets hasReverseSlave to true. So the two-way block is
        /// used and the flow is the bare axis tangent, tagged with the source APP. An unknown UID
        /// resolves to an id that makes UpdateCalloutMarker remove the marker.
        /// </summary>
        internal static void ApplyFaceFlowByUid(
            Transaction tr,
            Database db,
            ObjectId measuredLeaderId,
            ObjectId calloutId,
            string axisUid)
        {
            if (tr == null || db == null || measuredLeaderId.IsNull || calloutId.IsNull)
            {
                return;
            }

            Polyline leader = tr.GetObject(calloutId, OpenMode.ForWrite, false) as Polyline;
            if (leader == null || leader.IsErased)
            {
                return;
            }

            ObjectId axisId = StationingPlugin.AxisStorage.TryGetAxisIdByUid(db, tr, StationingPlugin.AxisStorage.NormalizeAxisUid(axisUid));
            UpdateCalloutMarker(tr, db, leader, measuredLeaderId, axisId, "", "FACE_FLOW", true, "APP", false, 0.0);
        }

        /// <summary>
        /// Erases the marker linked to a callout polyline and blanks the link. Any exception is
        /// swallowed, and the caller's transaction stays in its hands.
        /// </summary>
        internal static void ClearMarkerById(Transaction tr, ObjectId calloutId)
        {
            if (tr == null || calloutId.IsNull || !calloutId.IsValid || calloutId.IsErased)
            {
                return;
            }

            try
            {
                Polyline leader = tr.GetObject(calloutId, OpenMode.ForWrite, false) as Polyline;
                if (leader != null && !leader.IsErased)
                {
                    RemoveMarkerBlock(tr, leader);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a master's sign data into marker inputs. A sign with a post count other than 1
        /// loses its marker, because only single-post signs get one.
        /// </summary>
        private static void UpdateMeasuredCalloutMarker(
            Transaction tr,
            Database db,
            ObjectId measuredLeaderId,
            ObjectId calloutId,
            SignData signData)
        {
            if (calloutId.IsNull || signData == null)
            {
                return;
            }

            // The leader is opened for write because both updating the marker and removing it
            // write the link Xrecord on it.
            Polyline leader = tr.GetObject(calloutId, OpenMode.ForWrite, false) as Polyline;
            if (leader == null || leader.IsErased)
            {
                return;
            }

            if (signData.PostCount != 1)
            {
                RemoveMarkerBlock(tr, leader);
                return;
            }

            ObjectId axisId = SignAxisBindingService.ResolveAxisId(db, tr, signData);
            bool hasReverseSlave = (signData.Slaves ?? Enumerable.Empty<SlaveSpec>())
                .Any(d => d != null && SignLayoutPlacement.Normalize(d.Placement) == "REVERSE");
            UpdateCalloutMarker(
                tr,
                db,
                leader,
                measuredLeaderId,
                axisId,
                signData.Side,
                SignTrafficOrientation.Normalize(signData.TrafficOrientation),
                hasReverseSlave,
                "SIGN",
                signData.HasCustomTrafficMarkerAngle,
                signData.CustomTrafficMarkerAngleOffset);
        }

        /// <summary>
        /// Creates, moves or removes the marker of one leader. An axis that is missing or
        /// unreadable, or a flow that cannot be resolved, removes the marker. A missing block
        /// definition returns with no change at all. On success the marker is placed at the
        /// leader's first vertex, scaled and rotated, and both links are rewritten.
        /// </summary>
        private static void UpdateCalloutMarker(
            Transaction tr,
            Database db,
            Polyline leader,
            ObjectId measuredLeaderId,
            ObjectId axisId,
            string signSide,
            string trafficOrientation,
            bool hasReverseSlave,
            string source,
            bool hasCustomAngle = false,
            double customAngleOffset = 0.0)
        {
            if (leader == null || leader.NumberOfVertices < 1)
            {
                return;
            }

            if (axisId.IsNull || !axisId.IsValid || axisId.IsErased)
            {
                RemoveMarkerBlock(tr, leader);
                return;
            }

            Polyline axis = tr.GetObject(axisId, OpenMode.ForRead, false) as Polyline;
            StationingPlugin.AxisStorage.AxisInfo axisInfo;
            if (axis == null
                || axis.IsErased
                || !StationingPlugin.AxisStorage.TryReadAxisInfo(axisId, tr, out axisInfo)
                || axisInfo == null)
            {
                RemoveMarkerBlock(tr, leader);
                return;
            }

            Point3d markerPoint = leader.GetPoint3dAt(0);
            Vector3d directionVector;
            if (!TryGetFlowVector(axis, axisInfo, markerPoint, signSide, hasReverseSlave,
                    trafficOrientation, out directionVector))
            {
                RemoveMarkerBlock(tr, leader);
                return;
            }

            // Reassigning the definition below lets an existing marker switch between one-way and
            // two-way when slaves change.
            string blockName = hasReverseSlave ? TwoWayBlockName : OneWayBlockName;
            ObjectId defId = FindBlockDefinition(tr, db, blockName);
            if (defId.IsNull)
            {
                return;
            }

            BlockReference marker = FindMarkerBlock(tr, leader);
            if (marker == null)
            {
                // A new marker goes into the same space as the leader, so it shows in that model
                // or layout space.
                BlockTableRecord owner = tr.GetObject(leader.OwnerId, OpenMode.ForWrite, false) as BlockTableRecord;
                if (owner == null)
                {
                    return;
                }
                marker = new BlockReference(markerPoint, defId);
                marker.Layer = "Знаки";
                owner.AppendEntity(marker);
                tr.AddNewlyCreatedDBObject(marker, true);
            }
            else
            {
                if (!marker.IsWriteEnabled) marker.UpgradeOpen();
                marker.BlockTableRecord = defId;
                marker.Position = markerPoint;
                marker.Layer = "Знаки";
            }

            ProjectSettings projectSettings = ProjectSettingsService.Load(db, tr);
            // The sign scale is normalized and then divided by the design scale, so markers resize
            // with the project setting when they are refreshed.
            double markerScale = ProjectSettingsService.NormalizeSignScale(projectSettings.SignScale) / MarkerDesignScale;
            marker.ScaleFactors = new Scale3d(markerScale, markerScale, markerScale);
            // The flow direction's angle plus 1.5π. For example, a flow of (0,-1) gives -π/2 +
            // 1.5π = π.
            double centeredRotation = Math.Atan2(directionVector.Y, directionVector.X) + (Math.PI * 1.5);
            // The stored custom offset is added only when the orientation is USER_DEFINED and the
            // sign has a custom angle. Otherwise any stored offset is ignored.
            marker.Rotation = SignTrafficOrientation.Normalize(trafficOrientation) == "USER_DEFINED"
                              && hasCustomAngle
                ? centeredRotation + customAngleOffset
                : centeredRotation;
            // The links are rewritten on every update, so a marker found again or newly created
            // always points back to its current leader and source.
            AttachMarkerLink(tr, leader, marker.ObjectId);
            AttachMarkerBackLink(tr, marker, leader.ObjectId, measuredLeaderId, source);
            marker.RecordGraphicsModified(true);
        }

        /// <summary>
        /// Chooses the direction the marker points. A reverse slave uses the raw tangent and
        /// returns right away, skipping BACK_FLOW. A ONE_WAY axis uses the tangent, reversed for
        /// TO_START. Any other mode takes the tangent flipped by a negative DirSign, then flips it
        /// again when the marker is on the left. BACK_FLOW reverses the result last.
        /// </summary>
        private static bool TryGetFlowVector(Polyline axis, StationingPlugin.AxisStorage.AxisInfo axisInfo, Point3d markerPoint, string signSide, bool hasReverseSlave, string trafficOrientation, out Vector3d flowVector)
        {
            flowVector = Vector3d.XAxis;
            Vector3d axisTangent;
            if (!TryGetAxisTangent(axis, markerPoint, out axisTangent))
            {
                return false;
            }

            if (hasReverseSlave)
            {
                flowVector = axisTangent;
                return true;
            }

            if (StationingPlugin.AxisStorage.NormalizeTrafficMode(axisInfo.TrafficMode) == "ONE_WAY")
            {
                var mode = StationingPlugin.AxisStorage.NormalizeTrafficDirection(axisInfo.TrafficDirection);
                flowVector = (mode == "TO_START") ? -axisTangent : axisTangent;
            }
            else
            {
                Vector3d axisTangentByBase = (axisInfo.DirSign < 0) ? -axisTangent : axisTangent;
                bool markerLeft;
                // The geometric side of the marker point relative to the axis is preferred. The
                // sign's side text is used only when the point lies on the axis or the geometry
                // call fails.
                if (!TryResolveSideLeft(axis, axisInfo, markerPoint, out markerLeft))
                {
                    markerLeft = IsLeftSideToken(signSide);
                }
                flowVector = markerLeft ? -axisTangentByBase : axisTangentByBase;
            }

            if (SignTrafficOrientation.Normalize(trafficOrientation) == "BACK_FLOW")
            {
                flowVector = -flowVector;
            }

            // Rejects a zero-length result. A normalized tangent has length 1, so this normally
            // passes.
            return flowVector.Length > Tolerance.Global.EqualPoint;
        }

        /// <summary>
        /// Treats L, LEFT or a value starting with the Cyrillic prefix as the left side, after
        /// trimming and upper-casing. Null or any other text counts as right.
        /// </summary>
        private static bool IsLeftSideToken(string signSide)
        {
            var normalized = (signSide ?? "").Trim().ToUpperInvariant();
            return normalized == "L" || normalized == "LEFT" || normalized.StartsWith("ЛЕВ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Decides the side with the 2D cross product of the axis derivative and the offset to the
        /// point. For a derivative of (1,0) and a point one unit above the axis, cross = 1·1 − 0·0
        /// = 1 &gt; 0, which gives left. A negative DirSign flips the sign of the cross product. A
        /// result within tolerance of zero, a point lying on the axis for example, returns false.
        /// </summary>
        private static bool TryResolveSideLeft(
            Polyline axis,
            StationingPlugin.AxisStorage.AxisInfo axisInfo,
            Point3d markerPoint,
            out bool isLeft)
        {
            isLeft = false;
            if (axis == null)
            {
                return false;
            }

            try
            {
                Point3d closestPoint = axis.GetClosestPointTo(markerPoint, false);
                double param = axis.GetParameterAtPoint(closestPoint);
                Vector3d derivative = axis.GetFirstDerivative(param);
                if (derivative.Length <= Tolerance.Global.EqualPoint)
                {
                    return false;
                }

                Vector3d toPoint = markerPoint - closestPoint;
                double cross = derivative.X * toPoint.Y - derivative.Y * toPoint.X;
                if (Math.Abs(cross) <= Tolerance.Global.EqualPoint)
                {
                    return false;
                }

                if (axisInfo != null && axisInfo.DirSign < 0)
                {
                    cross = -cross;
                }

                isLeft = cross > 0.0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the unit tangent at the axis point nearest the marker. If the derivative there is
        /// degenerate or throws, it falls back to the first non-degenerate segment from the start,
        /// which may not be the segment next to the marker. An axis with fewer than 2 vertices
        /// fails.
        /// </summary>
        private static bool TryGetAxisTangent(Polyline axis, Point3d markerPoint, out Vector3d axisTangent)
        {
            axisTangent = Vector3d.XAxis;
            if (axis == null || axis.NumberOfVertices < 2)
            {
                return false;
            }

            try
            {
                Point3d closestPoint = axis.GetClosestPointTo(markerPoint, false);
                double param = axis.GetParameterAtPoint(closestPoint);
                Vector3d derivative = axis.GetFirstDerivative(param);
                if (derivative.Length > Tolerance.Global.EqualPoint)
                {
                    axisTangent = derivative.GetNormal();
                    return true;
                }
            }
            catch
            {
            }

            for (int i = 0; i < axis.NumberOfVertices - 1; i++)
            {
                Vector3d segment = axis.GetPoint3dAt(i + 1) - axis.GetPoint3dAt(i);
                if (segment.Length > Tolerance.Global.EqualPoint)
                {
                    axisTangent = segment.GetNormal();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Linear scan of every measured entity, returning the first whose callout id equals the
        /// given id, or ObjectId.Null when none does.
        /// </summary>
        private static ObjectId FindCalloutByOwner(Database db, Transaction tr, ObjectId markerId)
        {
            foreach (ObjectId leaderId in StationingPlugin.MeasuredStorage.CollectAllMeasuredEntities(db, tr))
            {
                StationingPlugin.MeasuredRef measured;
                if (StationingPlugin.MeasuredStorage.TryReadMeasured(leaderId, tr, out measured)
                    && measured != null
                    && measured.CalloutBlockId == markerId)
                {
                    return leaderId;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// The existence check and the file load use separate transactions, and the file is loaded
        /// only when the name is absent. A missing file is skipped silently.
        /// </summary>
        private static void EnsureBlockDefinition(Database db, string fileName, string blockName)
        {
            bool exists = false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                exists = !FindBlockDefinition(tr, db, blockName).IsNull;
                tr.Commit();
            }

            if (exists)
            {
                return;
            }

            string path = Path.Combine(BlockService.GetBlocksDirectory(), fileName);
            if (File.Exists(path))
            {
                BlockService.EnsureBlockDefinitionFromFileAs(db, path, blockName);
            }
        }

        private static ObjectId FindBlockDefinition(Transaction tr, Database db, string blockName)
        {
            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            if (bt != null && bt.Has(blockName))
            {
                return bt[blockName];
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Follows the leader's link to its marker and opens it for write. It returns null for an
        /// empty, erased or invalid link, or when the object cannot be opened or is not a block
        /// reference.
        /// </summary>
        private static BlockReference FindMarkerBlock(Transaction tr, Polyline leader)
        {
            ObjectId markerId = ReadMarkerLink(tr, leader);
            if (markerId.IsNull || markerId.IsErased || !markerId.IsValid)
            {
                return null;
            }

            try
            {
                return tr.GetObject(markerId, OpenMode.ForWrite, false) as BlockReference;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the first value of the link Xrecord as handle text and resolves it to an id
        /// through TryGetAxisIdFromHandle. A missing dictionary, a missing key, empty data, which
        /// is what RemoveMarkerBlock leaves, or any exception gives ObjectId.Null.
        /// </summary>
        private static ObjectId ReadMarkerLink(Transaction tr, Entity entity)
        {
            if (entity == null || entity.ExtensionDictionary.IsNull)
            {
                return ObjectId.Null;
            }

            try
            {
                DBDictionary extDict = tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead, false) as DBDictionary;
                if (extDict == null || !extDict.Contains(MarkerLinkKey))
                {
                    return ObjectId.Null;
                }
                Xrecord x = tr.GetObject(extDict.GetAt(MarkerLinkKey), OpenMode.ForRead, false) as Xrecord;
                TypedValue[] data = x != null && x.Data != null ? x.Data.AsArray() : null;
                if (data == null || data.Length == 0 || data[0].Value == null)
                {
                    return ObjectId.Null;
                }
                return StationingPlugin.AxisStorage.TryGetAxisIdFromHandle(entity.Database, data[0].Value.ToString());
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Overwrites, or creates, the leader's link Xrecord with the marker handle as a single
        /// text value. If an entry under the key is not an Xrecord, nothing is written.
        /// </summary>
        private static void AttachMarkerLink(Transaction tr, Entity entity, ObjectId markerId)
        {
            if (entity == null || markerId.IsNull)
            {
                return;
            }

            DBDictionary extDict = EnsureExtensionDictionary(tr, entity);
            if (extDict == null)
            {
                return;
            }

            Xrecord x;
            if (extDict.Contains(MarkerLinkKey))
            {
                x = tr.GetObject(extDict.GetAt(MarkerLinkKey), OpenMode.ForWrite, false) as Xrecord;
            }
            else
            {
                x = new Xrecord();
                extDict.SetAt(MarkerLinkKey, x);
                tr.AddNewlyCreatedDBObject(x, true);
            }

            if (x != null)
            {
                x.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, markerId.Handle.ToString()));
            }
        }

        /// <summary>
        /// Stores three text values on the marker: the callout handle, the measured leader handle
        /// (empty when that id is null) and the source tag. XData then repeats the source and the
        /// callout handle.
        /// </summary>
        private static void AttachMarkerBackLink(Transaction tr, BlockReference marker, ObjectId calloutId, ObjectId measuredLeaderId, string source)
        {
            if (marker == null)
            {
                return;
            }

            DBDictionary extDict = EnsureExtensionDictionary(tr, marker);
            if (extDict != null)
            {
                Xrecord x;
                if (extDict.Contains(MarkerOwnerKey))
                {
                    x = tr.GetObject(extDict.GetAt(MarkerOwnerKey), OpenMode.ForWrite, false) as Xrecord;
                }
                else
                {
                    x = new Xrecord();
                    extDict.SetAt(MarkerOwnerKey, x);
                    tr.AddNewlyCreatedDBObject(x, true);
                }

                if (x != null)
                {
                    x.Data = new ResultBuffer(
                        new TypedValue((int)DxfCode.Text, calloutId.Handle.ToString()),
                        new TypedValue((int)DxfCode.Text, measuredLeaderId.IsNull ? "" : measuredLeaderId.Handle.ToString()),
                        new TypedValue((int)DxfCode.Text, source ?? ""));
                }
            }

            // The application name must be in the RegApp table before XData using it can be
            // assigned, so it is registered first.
            EnsureMarkerAppName(tr, marker.Database);
            marker.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, MarkerAppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, source ?? ""),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, calloutId.Handle.ToString()));
        }

        /// <summary>
        /// Creates the extension dictionary when it is missing, which needs the entity open for
        /// write, and returns it opened for write. It returns null when creation did not produce
        /// one.
        /// </summary>
        private static DBDictionary EnsureExtensionDictionary(Transaction tr, Entity entity)
        {
            if (entity == null)
            {
                return null;
            }

            if (entity.ExtensionDictionary.IsNull)
            {
                entity.CreateExtensionDictionary();
            }

            return entity.ExtensionDictionary.IsNull
                ? null
                : tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite, false) as DBDictionary;
        }

        private static void EnsureMarkerAppName(Transaction tr, Database db)
        {
            // The table is opened for read and upgraded only when the name has to be added, so
            // repeated calls do not write.
            RegAppTable rat = tr.GetObject(db.RegAppTableId, OpenMode.ForRead, false) as RegAppTable;
            if (rat == null || rat.Has(MarkerAppName))
            {
                return;
            }

            rat.UpgradeOpen();
            RegAppTableRecord rec = new RegAppTableRecord { Name = MarkerAppName };
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>
        /// Erases the linked marker and then blanks the link's data rather than deleting the key,
        /// so ReadMarkerLink returns ObjectId.Null afterwards. Because EnsureExtensionDictionary is
        /// used, a leader without a dictionary gets an empty one created here.
        /// </summary>
        private static void RemoveMarkerBlock(Transaction tr, Polyline leader)
        {
            if (leader == null)
            {
                return;
            }

            ObjectId markerId = ReadMarkerLink(tr, leader);
            if (!markerId.IsNull && markerId.IsValid && !markerId.IsErased)
            {
                try
                {
                    Entity marker = tr.GetObject(markerId, OpenMode.ForWrite, false) as Entity;
                    if (marker != null && !marker.IsErased)
                    {
                        marker.Erase();
                    }
                }
                catch
                {
                    // The marker stays, so its link is kept to find it again.
                    return;
                }
            }

            DBDictionary extDict = EnsureExtensionDictionary(tr, leader);
            if (extDict == null || !extDict.Contains(MarkerLinkKey))
            {
                return;
            }

            Xrecord x = tr.GetObject(extDict.GetAt(MarkerLinkKey), OpenMode.ForWrite, false) as Xrecord;
            if (x != null)
            {
                // An empty buffer leaves the key in place but makes any later ReadMarkerLink see
                // no data.
                x.Data = new ResultBuffer();
            }
        }
    }
}
