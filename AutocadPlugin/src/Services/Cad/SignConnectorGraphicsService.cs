/*
 * Keeps connector polylines in the drawing in step with a sign layout plan. RefreshInTransaction
 * maps layout element ids to block references and derives the connectors the plan needs: one per
 * row of two or more signs, one per plate to its parent, and one per group-below plate to a point
 * on a row. It then reuses, creates or erases polylines to match. The link between each connector
 * key and its polyline is stored as key/handle text pairs in an Xrecord on the master block, and
 * each polyline carries its own Xrecord with its post group and key. All work runs in the caller's
 * transaction, and newly created connectors are sent to the bottom of the draw order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services.Cad
{
    public static class SignConnectorGraphicsService
    {
        /// <summary>
        /// Layer given to each connector polyline, both when it is created and again on every
        /// geometry rewrite.
        /// </summary>
        private const string ConnectorsLayerName = "Знаки";
        /// <summary>
        /// Extension-dictionary key on the master block for the Xrecord of alternating
        /// connector-key and handle strings.
        /// </summary>
        private const string ConnectorsXrecordKey = "SOLREDOR_SIGN_CONNECTORS";
        /// <summary>
        /// Extension-dictionary key on each connector polyline for its Xrecord holding the post
        /// group id and the connector key.
        /// </summary>
        private const string EdgeXrecordKey = "SOLREDOR_SIGN_CONNECTOR";

        /// <summary>
        /// Rebuilds every connector for one master inside the caller's open transaction, which the
        /// caller must commit. When any argument is null or PostGroupId is blank, it returns at
        /// once and leaves any existing connectors as they are.
        /// </summary>
        public static void RefreshInTransaction(
            Transaction tr,
            Database db,
            BlockReference master,
            SignData masterData,
            IDictionary<int, BlockReference> groupBlocks,
            SignLayoutPlan layoutPlan)
        {
            if (tr == null || db == null || master == null || masterData == null || groupBlocks == null || layoutPlan == null ||
                string.IsNullOrWhiteSpace(masterData.PostGroupId))
            {
                return;
            }

            Dictionary<string, BlockReference> blocksByElementId = BuildBlocksByElementId(master, masterData, groupBlocks);
            Dictionary<string, ConnectorEndpoints> requiredEdges = BuildRequiredEdges(layoutPlan, blocksByElementId);
            Dictionary<string, string> existingEdges = ReadManagedEdges(tr, master);
            Dictionary<string, string> rebuiltEdges = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<ObjectId> createdEdgeIds = new List<ObjectId>();

            foreach (KeyValuePair<string, ConnectorEndpoints> item in requiredEdges)
            {
                // A stored handle that is missing, unparsable or no longer in the database
                // resolves to a null id, so a new polyline is created and its handle replaces the
                // old one under the same key.
                ObjectId edgeId = ResolveObjectId(db, existingEdges.TryGetValue(item.Key, out string handle) ? handle : null);
                // Passing openErased true lets an erased object open instead of throwing, so the
                // IsErased check below can catch it. Because of the "as Polyline" cast, a handle
                // that now points to some other entity type also leads to a new polyline.
                Polyline edge = edgeId.IsNull ? null : tr.GetObject(edgeId, OpenMode.ForWrite, true) as Polyline;
                if (edge == null || edge.IsErased)
                {
                    // New connectors go into the current space, which is not necessarily the space
                    // that holds the master.
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    edge = new Polyline
                    {
                        Layer = ConnectorsLayerName
                    };
                    space.AppendEntity(edge);
                    tr.AddNewlyCreatedDBObject(edge, true);
                    // Only new polylines are collected for MoveEdgesToBottom, so reused connectors
                    // keep their current draw order.
                    createdEdgeIds.Add(edge.ObjectId);
                }

                // Geometry and metadata are rewritten on every refresh, so reused connectors
                // follow blocks that have moved.
                WriteEdgeGeometry(edge, item.Value.Start, item.Value.End);
                WriteEdgeMetadata(tr, edge, masterData.PostGroupId, item.Key);
                edge.RecordGraphicsModified(true);
                // Stores the handle in the same hex text form that ResolveObjectId parses back.
                rebuiltEdges[item.Key] = edge.Handle.ToString();
            }

            // A key that was recorded earlier but is no longer required has its polyline erased.
            // For example, a row that shrinks to one sign loses its "ROW|..." key.
            foreach (KeyValuePair<string, string> item in existingEdges)
            {
                if (rebuiltEdges.ContainsKey(item.Key))
                {
                    continue;
                }

                ObjectId edgeId = ResolveObjectId(db, item.Value);
                if (edgeId.IsNull)
                {
                    continue;
                }

                Entity edge = tr.GetObject(edgeId, OpenMode.ForWrite, true) as Entity;
                if (edge != null && !edge.IsErased)
                {
                    edge.Erase(true);
                }
            }

            // Replaces the master's list with only the rebuilt keys, so connectors erased above
            // drop out of it.
            WriteManagedEdges(tr, master, rebuiltEdges);
            MoveEdgesToBottom(tr, db, createdEdgeIds);
        }

        /// <summary>
        /// Erases every connector listed on the master, then clears the list. An already-erased
        /// master is accepted: its list is still read, but it is not rewritten.
        /// </summary>
        public static void EraseForMasterInTransaction(Transaction tr, Database db, BlockReference master)
        {
            if (tr == null || db == null || master == null)
            {
                return;
            }

            IReadOnlyDictionary<string, string> managed = ReadManagedEdges(tr, master);
            foreach (string handle in managed.Values)
            {
                ObjectId edgeId = ResolveObjectId(db, handle);
                // Handles that are missing, invalid or already erased are skipped, so a stale list
                // does not make GetObject throw.
                if (edgeId.IsNull || !edgeId.IsValid || edgeId.IsErased)
                {
                    continue;
                }

                Entity edge = tr.GetObject(edgeId, OpenMode.ForWrite, false) as Entity;
                if (edge != null && !edge.IsErased)
                {
                    edge.Erase(true);
                }
            }

            if (!master.IsErased)
            {
                WriteManagedEdges(tr, master, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Maps element ids to blocks without regard to case. The master is stored under its
        /// LayoutElementId, and each slave under its ElementId, with the slave's OrderIndex used to
        /// look it up in groupBlocks. Slaves whose block is absent or erased are left out, which
        /// keeps BuildRequiredEdges from producing connectors to them. If two slaves share an
        /// ElementId, the later one wins.
        /// </summary>
        private static Dictionary<string, BlockReference> BuildBlocksByElementId(
            BlockReference master,
            SignData masterData,
            IDictionary<int, BlockReference> groupBlocks)
        {
            Dictionary<string, BlockReference> result = new Dictionary<string, BlockReference>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(masterData.LayoutElementId))
            {
                result[masterData.LayoutElementId] = master;
            }

            foreach (SlaveSpec slave in masterData.Slaves ?? new List<SlaveSpec>())
            {
                if (slave == null || string.IsNullOrWhiteSpace(slave.ElementId))
                {
                    continue;
                }

                if (groupBlocks.TryGetValue(slave.OrderIndex, out BlockReference block) &&
                    block != null &&
                    !block.IsErased)
                {
                    result[slave.ElementId] = block;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns connector endpoints keyed by a text key. These keys are what match connectors
        /// across refreshes, so the key format decides whether a polyline is reused or replaced.
        /// </summary>
        private static Dictionary<string, ConnectorEndpoints> BuildRequiredEdges(
            SignLayoutPlan layoutPlan,
            IReadOnlyDictionary<string, BlockReference> blocksByElementId)
        {
            Dictionary<string, ConnectorEndpoints> result = new Dictionary<string, ConnectorEndpoints>(StringComparer.OrdinalIgnoreCase);
            // Only non-plate, non-reverse items that have a block are grouped. Sorting by Y
            // descending and then X makes the rows come out top first.
            List<List<SignLayoutPlanItem>> rows = GroupByRow(layoutPlan.Items.Values
                .Where(item => item != null &&
                               !item.IsPlate &&
                               !item.IsReverse &&
                               blocksByElementId.ContainsKey(item.ElementId))
                .OrderByDescending(item => item.Y)
                .ThenBy(item => item.X)
                .ToList());
            // When no row has at least two signs, the result is empty, so plate connectors are not
            // produced either in that case.
            if (!rows.Any(row => row.Count > 1))
            {
                return result;
            }

            foreach (List<SignLayoutPlanItem> row in rows)
            {
                if (row.Count < 2)
                {
                    continue;
                }

                // Connects the leftmost sign to the rightmost one; any signs in between lie on the
                // same line and get no connector of their own.
                SignLayoutPlanItem first = row.OrderBy(item => item.X).First();
                SignLayoutPlanItem last = row.OrderBy(item => item.X).Last();
                // For example, a row with A at X=0 and B at X=10 gives "ROW|A|B". Adding or
                // removing a sign changes the key, so the old polyline is erased and a new one is
                // created.
                string edgeKey = "ROW|" + string.Join("|", row.OrderBy(item => item.X).Select(item => item.ElementId));
                result[edgeKey] = new ConnectorEndpoints
                {
                    Start = GetAnchor(blocksByElementId[first.ElementId]),
                    End = GetAnchor(blocksByElementId[last.ElementId])
                };
            }

            // Plates whose placement is anything other than GROUP_BELOW get a connector from the
            // parent's anchor to the plate's anchor. Both blocks must be present.
            foreach (SignLayoutPlanItem plate in layoutPlan.Items.Values.Where(item =>
                         item != null &&
                         item.IsPlate &&
                         !string.IsNullOrWhiteSpace(item.ParentElementId) &&
                         SignLayoutPlacement.Normalize(item.Placement) != "GROUP_BELOW" &&
                         blocksByElementId.ContainsKey(item.ElementId) &&
                         blocksByElementId.ContainsKey(item.ParentElementId)))
            {
                string edgeKey = "PLATE|" + plate.ParentElementId + "|" + plate.ElementId;
                result[edgeKey] = new ConnectorEndpoints
                {
                    Start = GetAnchor(blocksByElementId[plate.ParentElementId]),
                    End = GetAnchor(blocksByElementId[plate.ElementId])
                };
            }

            // Each GROUP_BELOW plate connects to a point on the row line instead of to a single
            // parent.
            foreach (SignLayoutPlanItem groupPlate in layoutPlan.Items.Values.Where(item =>
                         item != null &&
                         item.IsPlate &&
                         SignLayoutPlacement.Normalize(item.Placement) == "GROUP_BELOW" &&
                         blocksByElementId.ContainsKey(item.ElementId)))
            {
                // Because rows are ordered by descending Y, this picks the topmost row that has
                // two or more signs.
                List<SignLayoutPlanItem> anchorRow = rows.FirstOrDefault(row => row.Count > 1);
                if (anchorRow == null)
                {
                    continue;
                }

                List<SignLayoutPlanItem> orderedRow = anchorRow.OrderBy(item => item.X).ToList();
                SignLayoutPlanItem first = orderedRow.First();
                SignLayoutPlanItem last = orderedRow.Last();
                // Places the start point along the row line in proportion to the plate's X. For
                // example, with first X=0, last X=100 and plate X=25, the ratio is 0.25, so the
                // point lies a quarter of the way from the first anchor to the last.
                Point3d groupAnchor = InterpolateAnchor(
                    GetAnchor(blocksByElementId[first.ElementId]),
                    GetAnchor(blocksByElementId[last.ElementId]),
                    first.X,
                    last.X,
                    groupPlate.X);
                string edgeKey = "GROUP_PLATE|" + groupPlate.ElementId;
                result[edgeKey] = new ConnectorEndpoints
                {
                    Start = groupAnchor,
                    End = GetAnchor(blocksByElementId[groupPlate.ElementId])
                };
            }

            return result;
        }

        /// <summary>
        /// Linear interpolation between two points by X position. When the row's X range is within
        /// 1e-6 of zero, the midpoint is used to avoid dividing by zero. The ratio is clamped to
        /// [0,1], so a plate beyond either end anchors at that end.
        /// </summary>
        private static Point3d InterpolateAnchor(Point3d start, Point3d end, double minX, double maxX, double value)
        {
            double range = maxX - minX;
            double ratio = Math.Abs(range) <= 1e-6 ? 0.5 : (value - minX) / range;
            ratio = Math.Max(0.0, Math.Min(1.0, ratio));
            return new Point3d(
                start.X + ((end.X - start.X) * ratio),
                start.Y + ((end.Y - start.Y) * ratio),
                start.Z + ((end.Z - start.Z) * ratio));
        }

        /// <summary>
        /// Puts items into the same row when their Y is within 1e-6 of that row's first item. Each
        /// item is compared against the rows in creation order, and items inside a row keep their
        /// input order.
        /// </summary>
        private static List<List<SignLayoutPlanItem>> GroupByRow(IEnumerable<SignLayoutPlanItem> items)
        {
            List<List<SignLayoutPlanItem>> rows = new List<List<SignLayoutPlanItem>>();
            foreach (SignLayoutPlanItem item in items)
            {
                List<SignLayoutPlanItem> row = rows.FirstOrDefault(candidate => Math.Abs(candidate[0].Y - item.Y) <= 1e-6);
                if (row == null)
                {
                    row = new List<SignLayoutPlanItem>();
                    rows.Add(row);
                }

                row.Add(item);
            }

            return rows;
        }

        /// <summary>
        /// Uses the centre of the block's geometric extents. When the extents cannot be computed
        /// and throw, it falls back to the insertion point.
        /// </summary>
        private static Point3d GetAnchor(BlockReference block)
        {
            try
            {
                Extents3d extents = block.GeometricExtents;
                return new Point3d(
                    (extents.MinPoint.X + extents.MaxPoint.X) * 0.5,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5,
                    (extents.MinPoint.Z + extents.MaxPoint.Z) * 0.5);
            }
            catch
            {
                return block.Position;
            }
        }

        /// <summary>
        /// Forces the polyline to exactly two straight vertices, first trimming extra ones and then
        /// padding with placeholders. Only X and Y of the points are used; Z is dropped, and the
        /// elevation is not set here.
        /// </summary>
        private static void WriteEdgeGeometry(Polyline edge, Point3d start, Point3d end)
        {
            while (edge.NumberOfVertices > 2)
            {
                edge.RemoveVertexAt(edge.NumberOfVertices - 1);
            }

            while (edge.NumberOfVertices < 2)
            {
                edge.AddVertexAt(edge.NumberOfVertices, new Point2d(0, 0), 0, 0, 0);
            }

            edge.SetPointAt(0, new Point2d(start.X, start.Y));
            edge.SetPointAt(1, new Point2d(end.X, end.Y));
            edge.SetBulgeAt(0, 0.0);
            edge.SetBulgeAt(1, 0.0);
            edge.Closed = false;
            edge.Layer = ConnectorsLayerName;
        }

        /// <summary>
        /// Returns the master's key-to-handle map, or an empty map when there is no extension
        /// dictionary or Xrecord. The erased flag is passed on so an erased master can still be
        /// read. Any failure is swallowed, and whatever was collected so far is returned.
        /// </summary>
        private static Dictionary<string, string> ReadManagedEdges(Transaction tr, BlockReference block)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (block == null || block.ExtensionDictionary.IsNull)
            {
                return result;
            }

            try
            {
                DBDictionary extDict = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForRead, block.IsErased);
                if (!extDict.Contains(ConnectorsXrecordKey))
                {
                    return result;
                }

                Xrecord xrec = (Xrecord)tr.GetObject(extDict.GetAt(ConnectorsXrecordKey), OpenMode.ForRead, block.IsErased);
                TypedValue[] values = xrec.Data?.AsArray();
                if (values == null)
                {
                    return result;
                }

                // Values are read in pairs, for example [key1, handle1, key2, handle2]. A trailing
                // unpaired value is ignored, and pairs with a blank key or handle are skipped.
                for (int i = 0; i + 1 < values.Length; i += 2)
                {
                    string keyValue = values[i].Value as string;
                    string handleValue = values[i + 1].Value as string;
                    if (!string.IsNullOrWhiteSpace(keyValue) && !string.IsNullOrWhiteSpace(handleValue))
                    {
                        result[keyValue] = handleValue;
                    }
                }
            }
            catch
            {
                // ignore broken extension dictionary
            }

            return result;
        }

        /// <summary>
        /// Stores the map as alternating key and handle text values, sorted by key so the stored
        /// order is stable. An empty map still writes an empty Xrecord rather than removing it.
        /// Creating an extension dictionary needs the block open for write.
        /// </summary>
        private static void WriteManagedEdges(Transaction tr, BlockReference block, Dictionary<string, string> edgeHandles)
        {
            if (tr == null || block == null)
            {
                return;
            }

            if (block.ExtensionDictionary.IsNull)
            {
                block.CreateExtensionDictionary();
            }

            DBDictionary extDict = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForWrite);
            List<TypedValue> values = new List<TypedValue>();
            foreach (KeyValuePair<string, string> item in edgeHandles.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                values.Add(new TypedValue((int)DxfCode.Text, item.Key));
                values.Add(new TypedValue((int)DxfCode.Text, item.Value));
            }

            Xrecord xrec;
            if (extDict.Contains(ConnectorsXrecordKey))
            {
                xrec = (Xrecord)tr.GetObject(extDict.GetAt(ConnectorsXrecordKey), OpenMode.ForWrite);
            }
            else
            {
                xrec = new Xrecord();
                extDict.SetAt(ConnectorsXrecordKey, xrec);
                tr.AddNewlyCreatedDBObject(xrec, true);
            }

            xrec.Data = new ResultBuffer(values.ToArray());
        }

        /// <summary>
        /// Tags a connector with its post group id and key. A null value is stored as an empty
        /// string, and an existing Xrecord has its data replaced.
        /// </summary>
        private static void WriteEdgeMetadata(Transaction tr, Polyline edge, string postGroupId, string edgeKey)
        {
            if (edge.ExtensionDictionary.IsNull)
            {
                edge.CreateExtensionDictionary();
            }

            DBDictionary extDict = (DBDictionary)tr.GetObject(edge.ExtensionDictionary, OpenMode.ForWrite);
            ResultBuffer values = new ResultBuffer(
                new TypedValue((int)DxfCode.Text, postGroupId ?? string.Empty),
                new TypedValue((int)DxfCode.Text, edgeKey ?? string.Empty));
            if (extDict.Contains(EdgeXrecordKey))
            {
                Xrecord xrec = (Xrecord)tr.GetObject(extDict.GetAt(EdgeXrecordKey), OpenMode.ForWrite);
                xrec.Data = values;
            }
            else
            {
                Xrecord created = new Xrecord
                {
                    Data = values
                };
                extDict.SetAt(EdgeXrecordKey, created);
                tr.AddNewlyCreatedDBObject(created, true);
            }
        }

        /// <summary>
        /// Parses the text as a hexadecimal handle and looks it up without creating anything. A
        /// parse failure or a lookup that throws, such as for an unknown handle, gives
        /// ObjectId.Null.
        /// </summary>
        private static ObjectId ResolveObjectId(Database db, string handleValue)
        {
            if (db == null || string.IsNullOrWhiteSpace(handleValue))
            {
                return ObjectId.Null;
            }

            try
            {
                if (!long.TryParse(handleValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long raw))
                {
                    return ObjectId.Null;
                }

                return db.GetObjectId(false, new Handle(raw), 0);
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Moves the given connectors to the bottom of the current space's draw order. If that
        /// space has no draw order table, nothing is changed, and any exception is swallowed so the
        /// refresh still completes.
        /// </summary>
        private static void MoveEdgesToBottom(Transaction tr, Database db, IEnumerable<ObjectId> edgeIds)
        {
            if (tr == null || db == null || edgeIds == null)
            {
                return;
            }

            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (ObjectId edgeId in edgeIds)
            {
                if (!edgeId.IsNull && edgeId.IsValid && !edgeId.IsErased)
                {
                    ids.Add(edgeId);
                }
            }

            if (ids.Count == 0)
            {
                return;
            }

            try
            {
                BlockTableRecord space = tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead, false) as BlockTableRecord;
                if (space == null || space.DrawOrderTableId.IsNull)
                {
                    return;
                }

                DrawOrderTable drawOrderTable = tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite, false) as DrawOrderTable;
                drawOrderTable?.MoveToBottom(ids);
            }
            catch
            {
                // optional UX improvement only
            }
        }

        /// <summary>
        /// Start and end points of one connector in block coordinates; only X and Y reach the
        /// polyline.
        /// </summary>
        private sealed class ConnectorEndpoints
        {
            public Point3d Start { get; set; }
            public Point3d End { get; set; }
        }
    }
}
