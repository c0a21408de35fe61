/*
 * Stores and recovers the placement record that ties a composite sign's block reference to its
 * leader polyline, its axis data and its linked label, picket and picket-note objects. The record
 * is a text Xrecord under a fixed key in each entity's extension dictionary.
 * StoreCompositeEntities and StoreCompositeWithLinks write the same layout to both the block and
 * the leader, so the record can be found from either one. The conversion helpers move data between
 * the layout, axis-context and marker shapes. LoadCompositeRowsForExport scans model space for
 * placed blocks whose rule resolves to the "АПП" marker name and turns each into an export row
 * with a road name and chainage. The remaining helpers import a block definition from a temporary
 * copy of a DWG, make a layer usable, and measure label heights from rotated block bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Export.Vedomost;

namespace AutocadPlugin.Services.Cad
{
    public static partial class CompositeBlockPlacementService
    {
        private const string AppDataKey = "SOLREDOR_APP_DATA";
        /// <summary>
        /// WritePlacement writes version "2" with 16 values. TryReadPlacement accepts "1" or "2",
        /// but reads the three trailing link handles only from version "2" records.
        /// </summary>
        private const string CurrentFormatVersion = "2";
        private const string LegacyFormatVersion = "1";
        private const string AppLabelStateKey = "SOLREDOR_APP_LABEL_STATE";
        private const string CurrentLabelStateVersion = "2";
        private const string LegacyLabelStateVersion = "1";
        private const double HalfUnit = 0.5;
        private const double GeometryTolerance = 1e-06;
        private const string CompositeRulesPath = "Data\\Composite\\rules.composite_blocks.json";
        private const string CompositeBlockKey = "SOLREDOR_COMPOSITE_BLOCK";
        private const string BlockOwnerKind = "BLOCK";
        private const string LeaderOwnerKind = "LEADER";
        private const string LabelKind = "LABEL";
        private const string PicketKind = "PICKET";
        private const string PicketNoteKind = "PICKET_NOTE";
        private const double UnitOffset = 1d;
        private const double UnitScale = 1d;
        private const double DoubleScale = 2d;
        private const string DefaultLayer = "Знаки";

        /// <summary>
        /// Null string arguments become empty strings. A null axis leaves every axis field empty.
        /// The label, picket and picket-note handles are not assigned here.
        /// </summary>
        private static CompositeLayout BuildPlacementData(string publicCode, string blockCode, string blockHandle, string leaderHandle, AxisContext axis)
        {
            return new CompositeLayout
            {
                PublicCode = publicCode ?? "",
                BlockCode = blockCode ?? "",
                BlockHandle = blockHandle ?? "",
                LeaderHandle = leaderHandle ?? "",
                AxisUid = axis != null ? StationingPlugin.AxisStorage.NormalizeAxisUid(axis.AxisUid) : "",
                AxisKind = axis != null ? (axis.AxisKind ?? "") : "",
                AxisName = axis != null ? (axis.AxisName ?? "") : "",
                AxisHandle = axis != null ? (axis.AxisHandle ?? "") : "",
                SideCode = axis != null ? (axis.SideCode ?? "") : "",
                PicketText = axis != null ? (axis.PicketText ?? "") : "",
                PicketNote = axis != null ? (axis.PicketNote ?? "") : "",
                Note = axis != null ? (axis.Note ?? "") : ""
            };
        }

        /// <summary>
        /// Layout values take precedence, and the marker only fills fields that are still blank.
        /// The side comes from the layout when IsValidSide accepts it; otherwise it is derived from
        /// the rule and the block code, which itself falls back to the marker's. A null layout
        /// returns null even when a marker is given.
        /// </summary>
        private static AxisContext ResolveAxisInfo(SignDefinition rule, CompositeMarker marker, CompositeLayout layout)
        {
            if (layout == null)
            {
                return null;
            }

            string blockCode = !string.IsNullOrWhiteSpace(layout.BlockCode) ? layout.BlockCode : (marker != null ? marker.BlockCode : "");
            AxisContext context = new AxisContext
            {
                SideCode = IsValidSide(layout.SideCode) ? layout.SideCode : GetSideCode(rule, blockCode),
                AxisUid = StationingPlugin.AxisStorage.NormalizeAxisUid(layout.AxisUid),
                AxisKind = layout.AxisKind ?? "",
                AxisName = layout.AxisName ?? "",
                AxisHandle = layout.AxisHandle ?? "",
                PicketText = layout.PicketText ?? "",
                PicketNote = layout.PicketNote ?? "",
                Note = layout.Note ?? ""
            };

            if (marker != null)
            {
                if (string.IsNullOrWhiteSpace(context.AxisUid)) context.AxisUid = StationingPlugin.AxisStorage.NormalizeAxisUid(marker.AxisUid);
                if (string.IsNullOrWhiteSpace(context.AxisKind)) context.AxisKind = marker.AxisKind ?? "";
                if (string.IsNullOrWhiteSpace(context.AxisName)) context.AxisName = marker.AxisName ?? "";
                if (string.IsNullOrWhiteSpace(context.AxisHandle)) context.AxisHandle = marker.AxisHandle ?? "";
                if (string.IsNullOrWhiteSpace(context.PicketText)) context.PicketText = marker.PicketText ?? "";
                if (string.IsNullOrWhiteSpace(context.PicketNote)) context.PicketNote = marker.PicketNote ?? "";
                if (string.IsNullOrWhiteSpace(context.Note)) context.Note = marker.Note ?? "";
            }

            if (string.IsNullOrWhiteSpace(context.PicketText))
            {
                // A blank picket after both sources have been tried gets this fixed placeholder
                // text, the same one the export rows use.
                context.PicketText = "ось не задана";
            }
            return context;
        }

        /// <summary>
        /// The explicit owner handle wins unless it is blank, in which case the marker's own
        /// OwnerHandle is used. SideCode is left empty, so ResolveAxisInfo later derives the side
        /// from the rule. Link handles are not carried over.
        /// </summary>
        private static CompositeLayout ToPlacementData(CompositeMarker marker, string blockHandle, string ownerHandle)
        {
            if (marker == null)
            {
                return null;
            }

            return new CompositeLayout
            {
                PublicCode = marker.PublicCode ?? "",
                BlockCode = marker.BlockCode ?? "",
                BlockHandle = blockHandle ?? "",
                LeaderHandle = string.IsNullOrWhiteSpace(ownerHandle) ? (marker.OwnerHandle ?? "") : ownerHandle,
                AxisUid = StationingPlugin.AxisStorage.NormalizeAxisUid(marker.AxisUid),
                AxisKind = marker.AxisKind ?? "",
                AxisName = marker.AxisName ?? "",
                AxisHandle = marker.AxisHandle ?? "",
                SideCode = "",
                PicketText = marker.PicketText ?? "",
                PicketNote = marker.PicketNote ?? "",
                Note = marker.Note ?? ""
            };
        }

        /// <summary>
        /// This is the reverse of ToPlacementData: the side code and the three link handles are not
        /// part of a marker and are dropped.
        /// </summary>
        private static CompositeMarker ToCompositeMarker(CompositeLayout layout, string kind, string ownerHandle)
        {
            if (layout == null)
            {
                return null;
            }

            return new CompositeMarker
            {
                PublicCode = layout.PublicCode ?? "",
                BlockCode = layout.BlockCode ?? "",
                Kind = kind ?? "",
                OwnerHandle = ownerHandle ?? "",
                AxisUid = StationingPlugin.AxisStorage.NormalizeAxisUid(layout.AxisUid),
                AxisKind = layout.AxisKind ?? "",
                AxisName = layout.AxisName ?? "",
                AxisHandle = layout.AxisHandle ?? "",
                Note = layout.Note ?? "",
                PicketText = layout.PicketText ?? "",
                PicketNote = layout.PicketNote ?? ""
            };
        }

        /// <summary>
        /// Each entity gets a marker that points at the other one: the block's marker, with kind
        /// BLOCK, carries the leader handle, and the leader's, with kind LEADER, carries the block
        /// handle. Both also get the same layout record. Either entity may be null; only the
        /// non-null ones are written.
        /// </summary>
        private static void StoreCompositeEntities(Transaction tr, BlockReference block, Polyline leader, string publicCode, string blockCode, AxisContext axis)
        {
            if (tr == null)
            {
                return;
            }

            string blockHandle = block != null ? block.Handle.ToString() : "";
            string leaderHandle = leader != null ? leader.Handle.ToString() : "";
            CompositeLayout layout = BuildPlacementData(publicCode, blockCode, blockHandle, leaderHandle, axis);
            // The label, picket and picket-note handles are taken from the block's record first,
            // then from the leader's, so a re-store keeps them instead of blanking them.
            CompositeLayout existing = FindPlacement(block, leader);
            // FindPlacement must run before the writes below, because after WritePlacement it
            // would read back the new layout with its link handles still unset.
            if (existing != null)
            {
                layout.LabelHandle = existing.LabelHandle ?? "";
                layout.PicketHandle = existing.PicketHandle ?? "";
                layout.PicketNoteHandle = existing.PicketNoteHandle ?? "";
            }

            if (block != null)
            {
                WriteCompositeMarker(tr, block, publicCode, blockCode, BlockOwnerKind, leaderHandle, axis);
                WritePlacement(tr, block, layout);
            }
            if (leader != null)
            {
                WriteCompositeMarker(tr, leader, publicCode, blockCode, LeaderOwnerKind, blockHandle, axis);
                WritePlacement(tr, leader, layout);
            }
        }

        /// <summary>
        /// Objects are opened through the database's top transaction, not a passed one. Any failure
        /// to open the dictionary or record, including the absence of a transaction, gives false.
        /// The out layout can be non-null even when the method returns false.
        /// </summary>
        private static bool TryReadPlacement(Entity entity, out CompositeLayout layout)
        {
            layout = null;
            if (entity == null)
            {
                return false;
            }
            if (entity.ExtensionDictionary.IsNull)
            {
                return false;
            }

            DBDictionary dictionary;
            try
            {
                dictionary = (DBDictionary)entity.Database.TransactionManager.TopTransaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
            }
            catch
            {
                return false;
            }
            if (!dictionary.Contains(AppDataKey))
            {
                return false;
            }

            Xrecord record;
            try
            {
                record = (Xrecord)entity.Database.TransactionManager.TopTransaction.GetObject(dictionary.GetAt(AppDataKey), OpenMode.ForRead);
            }
            catch
            {
                return false;
            }

            TypedValue[] values = record.Data != null ? record.Data.AsArray() : null;
            // Thirteen values is the minimum for a valid record: the version plus twelve fields. A
            // version 1 record has exactly 13, and a version 2 record written by WritePlacement
            // has 16.
            if (values == null || values.Length < 13)
            {
                return false;
            }

            int index = 0;
            string version = GetTypedValueString(values, index++);
            bool isCurrent = string.Equals(version, CurrentFormatVersion, StringComparison.OrdinalIgnoreCase);
            if (!isCurrent && !string.Equals(version, LegacyFormatVersion, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            layout = new CompositeLayout
            {
                PublicCode = GetTypedValueString(values, index++),
                BlockCode = GetTypedValueString(values, index++),
                BlockHandle = GetTypedValueString(values, index++),
                LeaderHandle = GetTypedValueString(values, index++),
                AxisUid = StationingPlugin.AxisStorage.NormalizeAxisUid(GetTypedValueString(values, index++)),
                AxisKind = GetTypedValueString(values, index++),
                AxisName = GetTypedValueString(values, index++),
                AxisHandle = GetTypedValueString(values, index++),
                SideCode = GetTypedValueString(values, index++),
                PicketText = GetTypedValueString(values, index++),
                PicketNote = GetTypedValueString(values, index++),
                Note = GetTypedValueString(values, index++)
            };
            // For a version 2 record the handles sit at indexes 13 to 15. Records that are legacy
            // or short leave the three link handles at their defaults.
            if (isCurrent && values.Length >= index + 3)
            {
                layout.LabelHandle = GetTypedValueString(values, index++);
                layout.PicketHandle = GetTypedValueString(values, index++);
                layout.PicketNoteHandle = GetTypedValueString(values, index++);
            }
            // A record with a blank public code counts as not found, even though every field was
            // parsed.
            return !string.IsNullOrWhiteSpace(layout.PublicCode);
        }

        /// <summary>
        /// All 16 values are written as text in the exact order TryReadPlacement reads them, so the
        /// two methods must change together. An existing Xrecord has its data replaced. A new one
        /// is added to the dictionary and registered with the transaction. Any exception is
        /// discarded, so the caller cannot tell whether the write happened.
        /// </summary>
        private static void WritePlacement(Transaction tr, Entity entity, CompositeLayout layout)
        {
            if (tr == null || entity == null || layout == null)
            {
                return;
            }

            try
            {
                if (entity.ExtensionDictionary.IsNull)
                {
                    // Creating the extension dictionary requires the entity to be open for write.
                    entity.CreateExtensionDictionary();
                }

                DBDictionary dictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
                ResultBuffer data = new ResultBuffer(
                    new TypedValue((int)DxfCode.Text, CurrentFormatVersion),
                    new TypedValue((int)DxfCode.Text, layout.PublicCode ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.BlockCode ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.BlockHandle ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.LeaderHandle ?? ""),
                    new TypedValue((int)DxfCode.Text, StationingPlugin.AxisStorage.NormalizeAxisUid(layout.AxisUid)),
                    new TypedValue((int)DxfCode.Text, layout.AxisKind ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.AxisName ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.AxisHandle ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.SideCode ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.PicketText ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.PicketNote ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.Note ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.LabelHandle ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.PicketHandle ?? ""),
                    new TypedValue((int)DxfCode.Text, layout.PicketNoteHandle ?? ""));

                if (dictionary.Contains(AppDataKey))
                {
                    Xrecord existing = (Xrecord)tr.GetObject(dictionary.GetAt(AppDataKey), OpenMode.ForWrite);
                    existing.Data = data;
                }
                else
                {
                    Xrecord record = new Xrecord { Data = data };
                    dictionary.SetAt(AppDataKey, record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both block and leader are required. The block's stored record is reused so that its
        /// axis, side and note fields survive. Only when no record is readable is a fresh layout
        /// built from the arguments.
        /// </summary>
        private static void StoreCompositeWithLinks(Transaction tr, BlockReference block, Polyline leader, string publicCode, string blockCode, AxisContext axis, ObjectId labelId, ObjectId picketId, ObjectId picketNoteId)
        {
            if (tr == null || block == null || leader == null)
            {
                return;
            }

            CompositeLayout layout;
            if (!TryReadPlacement(block, out layout) || layout == null)
            {
                layout = BuildPlacementData(publicCode, blockCode, block.Handle.ToString(), leader.Handle.ToString(), axis);
            }

            // Stored codes win over the arguments, while both entity handles are always refreshed
            // from the live objects.
            layout.PublicCode = !string.IsNullOrWhiteSpace(layout.PublicCode) ? layout.PublicCode : (publicCode ?? "");
            layout.BlockCode = !string.IsNullOrWhiteSpace(layout.BlockCode) ? layout.BlockCode : (blockCode ?? "");
            layout.BlockHandle = block.Handle.ToString();
            layout.LeaderHandle = leader.Handle.ToString();
            // The three trailing slots hold the handles of the label, picket and picket-note
            // objects. An id that is null, invalid or erased is stored as an empty
            // string.
            layout.LabelHandle = GetHandleText(labelId);
            layout.PicketHandle = GetHandleText(picketId);
            layout.PicketNoteHandle = GetHandleText(picketNoteId);
            WritePlacement(tr, block, layout);
            WritePlacement(tr, leader, layout);
        }

        /// <summary>
        /// Handle.ToString gives the hexadecimal form, which is the form ResolveRoadName parses
        /// back with base 16.
        /// </summary>
        private static string GetHandleText(ObjectId id)
        {
            if (!id.IsNull && id.IsValid && !id.IsErased)
            {
                return id.Handle.ToString();
            }
            return "";
        }

        /// <summary>
        /// The block's record is preferred; the leader's is consulted only when the block has no
        /// readable record.
        /// </summary>
        private static CompositeLayout FindPlacement(BlockReference block, Polyline leader)
        {
            CompositeLayout layout;
            if (block != null && TryReadPlacement(block, out layout) && layout != null)
            {
                return layout;
            }
            if (leader != null && TryReadPlacement(leader, out layout) && layout != null)
            {
                return layout;
            }
            return null;
        }

        /// <summary>
        /// The method opens its own transaction and only reads. An exception stops the scan and
        /// returns the rows gathered up to that point, so a null document or database yields an
        /// empty list.
        /// </summary>
        public static List<SignRowDto> LoadCompositeRowsForExport(Document doc)
        {
            List<SignRowDto> rows = new List<SignRowDto>();
            if (doc == null || doc.Database == null)
            {
                return rows;
            }

            Database database = doc.Database;
            try
            {
                using (Transaction tr = database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
                    foreach (ObjectId id in modelSpace)
                    {
                        if (id.IsNull || !id.IsValid || id.IsErased)
                        {
                            continue;
                        }

                        // Entities that are not block references become null through the cast and
                        // are skipped, as are blocks without a record or a known rule.
                        BlockReference block = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                        CompositeLayout layout;
                        SignDefinition rule;
                        if (block == null || block.IsErased || !TryReadPlacement(block, out layout) || layout == null || !TryGetRule(layout.PublicCode, out rule) || rule == null)
                        {
                            continue;
                        }

                        string code = ResolveMarkerBlockName(rule);
                        // Only rules whose marker block name is "АПП" (case-insensitive) produce
                        // rows; other composite signs are left out.
                        if (!string.Equals(code, "АПП", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Any side other than "L", including a blank one, is exported as Right.
                        string side = IsValidSide(layout.SideCode) ? layout.SideCode : GetSideCode(rule, layout.BlockCode);
                        rows.Add(new SignRowDto
                        {
                            IsMaster = true,
                            IsCompositeApp = true,
                            PostGroupId = "APP|" + block.Handle.ToString(),
                            Code = code,
                            Size = "",
                            ShieldSize = rule.Title ?? "",
                            Side = string.Equals(side, "L", StringComparison.OrdinalIgnoreCase) ? SignSide.Left : SignSide.Right,
                            PostType = "",
                            PostCount = 0,
                            FoundationType = "",
                            OtherSupport = "",
                            PicketText = string.IsNullOrWhiteSpace(layout.PicketText) ? "ось не задана" : layout.PicketText,
                            PicketNote = layout.PicketNote ?? "",
                            Note = layout.Note ?? "",
                            AxisHandle = layout.AxisHandle ?? "",
                            AxisUid = StationingPlugin.AxisStorage.NormalizeAxisUid(layout.AxisUid),
                            AxisKind = layout.AxisKind ?? "",
                            RoadName = ResolveRoadName(database, tr, layout),
                            WithoutSchedule = false,
                            PicketValue = ParseChainageMeters(layout.PicketText)
                        });
                    }
                    tr.Commit();
                }
            }
            catch
            {
            }
            return rows;
        }

        /// <summary>
        /// The axis is looked up by its normalized UID first. If that finds nothing, it falls back
        /// to the stored hex handle; for example "2A3" parses to 675. A bad handle string or a
        /// failed lookup gives an empty road name.
        /// </summary>
        private static string ResolveRoadName(Database database, Transaction tr, CompositeLayout layout)
        {
            if (database == null || tr == null || layout == null)
            {
                return "";
            }

            ObjectId axisId = ObjectId.Null;
            string axisUid = StationingPlugin.AxisStorage.NormalizeAxisUid(layout.AxisUid);
            if (!string.IsNullOrWhiteSpace(axisUid))
            {
                axisId = StationingPlugin.AxisStorage.TryGetAxisIdByUid(database, tr, axisUid);
            }

            if (axisId.IsNull && !string.IsNullOrWhiteSpace(layout.AxisHandle))
            {
                try
                {
                    long handleValue = Convert.ToInt64(layout.AxisHandle, 16);
                    // The false argument asks only for an existing id and does not create one for
                    // an unknown handle.
                    axisId = database.GetObjectId(false, new Handle(handleValue), 0);
                }
                catch
                {
                    axisId = ObjectId.Null;
                }
            }

            StationingPlugin.AxisStorage.AxisInfo axis;
            if (axisId.IsNull || !StationingPlugin.AxisStorage.TryReadAxisInfo(axisId, tr, out axis) || axis == null)
            {
                return "";
            }

            string roadName = (axis.RoadName ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(roadName))
            {
                return roadName;
            }
            // A blank road name is inherited only by secondary axes, and only from their direct
            // parent. The parent's own blank name is returned as is, not looked up further.
            if (!axis.IsSecondary)
            {
                return "";
            }

            string parentUid = StationingPlugin.AxisStorage.NormalizeAxisUid(axis.ParentUid);
            if (string.IsNullOrWhiteSpace(parentUid))
            {
                return "";
            }

            ObjectId parentId = StationingPlugin.AxisStorage.TryGetAxisIdByUid(database, tr, parentUid);
            StationingPlugin.AxisStorage.AxisInfo parent;
            if (!parentId.IsNull && StationingPlugin.AxisStorage.TryReadAxisInfo(parentId, tr, out parent) && parent != null)
            {
                return (parent.RoadName ?? "").Trim();
            }
            return "";
        }

        /// <summary>
        /// The text is upper-cased first, so "пк" also matches. The digits straight after "ПК" up
        /// to the first "+" give hundreds, and the rest after "+" is metres, with a comma accepted
        /// as the decimal mark. For example, "ПК12+34,5" becomes 12 × 100 + 34.5 = 1234.5.
        /// </summary>
        private static double ParseChainageMeters(string picketText)
        {
            string text = (picketText ?? "").Trim().ToUpperInvariant();
            int picketIndex = text.IndexOf("ПК", StringComparison.OrdinalIgnoreCase);
            int plusIndex = text.IndexOf("+", StringComparison.Ordinal);
            // The text needs a "ПК" and a first "+" at least one character after it, so "ПК+5" or
            // a "+" placed before "ПК" gives 0.
            if (picketIndex < 0 || plusIndex <= picketIndex + 2)
            {
                return 0d;
            }

            int hundreds = 0;
            // The digit loop stops at the first non-digit, so a space after "ПК", as in "ПК 12+5",
            // leaves hundreds at 0. A metres part that fails to parse counts as 0.
            for (int pos = picketIndex + 2; pos < plusIndex && char.IsDigit(text[pos]); pos++)
            {
                hundreds = hundreds * 10 + (text[pos] - '0');
            }

            double meters = 0d;
            double.TryParse(text.Substring(plusIndex + 1).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out meters);
            return hundreds * 100d + meters;
        }

        /// <summary>
        /// If the block table already has the name, the method returns true without touching the
        /// file. Otherwise the source DWG is copied to a temporary file and imported under
        /// blockName through BlockService. The check transaction is committed before the import
        /// starts. message is set only on failure.
        /// </summary>
        private static bool TryEnsureBlockDefinition(Database database, string blockName, string sourcePath, out string message)
        {
            message = null;
            if (database == null || string.IsNullOrWhiteSpace(blockName) || string.IsNullOrWhiteSpace(sourcePath))
            {
                message = "РќРµ Р·Р°РґР°РЅ Р±Р»РѕРє РђРџРџ.";
                return false;
            }

            try
            {
                using (Transaction tr = database.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                    if (blockTable.Has(blockName))
                    {
                        tr.Commit();
                        return true;
                    }
                    tr.Commit();
                }

                string tempPath = null;
                try
                {
                    tempPath = CopyBlockDefinitionToTemp(sourcePath, blockName);
                    if (!BlockService.EnsureBlockDefinitionFromFileAs(database, tempPath, blockName))
                    {
                        message = "РќРµ СѓРґР°Р»РѕСЃСЊ Р·Р°РіСЂСѓР·РёС‚СЊ РѕРїСЂРµРґРµР»РµРЅРёРµ Р±Р»РѕРєР° РђРџРџ: " + blockName;
                        return false;
                    }
                }
                finally
                {
                    // The temporary copy is removed whether the import succeeded, failed or threw.
                    DeleteTempFile(tempPath);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                message = "РћС€РёР±РєР° Р·Р°РіСЂСѓР·РєРё Р±Р»РѕРєР° РђРџРџ: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The file name combines the sanitized block name with a GUID in "N" format, 32 hex
        /// digits, so for a block "A/B" it looks like "A_B_&lt;guid&gt;.dwg". CreateNew throws
        /// rather than overwrite an existing file. The source is opened with read, write and delete
        /// sharing, so the copy can still be taken while another process has it open.
        /// </summary>
        private static string CopyBlockDefinitionToTemp(string sourcePath, string blockName)
        {
            string tempFolder = Path.Combine(Path.GetTempPath(), "SolreDorCompositeBlocks");
            Directory.CreateDirectory(tempFolder);
            string tempPath = Path.Combine(tempFolder, SanitizeFileName(blockName) + "_" + Guid.NewGuid().ToString("N") + ".dwg");
            using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (FileStream target = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                source.CopyTo(target);
            }
            return tempPath;
        }

        /// <summary>
        /// Errors while deleting are ignored, so a locked temporary file is simply left behind.
        /// </summary>
        private static void DeleteTempFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static string SanitizeFileName(string name)
        {
            // A blank name becomes "composite". Each invalid file-name character becomes an
            // underscore.
            string result = string.IsNullOrWhiteSpace(name) ? "composite" : name.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalid, '_');
            }
            return result;
        }

        /// <summary>
        /// A missing layer is created with default properties. The layer, new or existing, is then
        /// switched on, thawed and unlocked, so entities placed on it are visible and editable. The
        /// transaction must belong to the given database.
        /// </summary>
        private static void EnsureLayerOn(Transaction tr, Database database, string layerName)
        {
            LayerTable layerTable = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (!layerTable.Has(layerName))
            {
                layerTable.UpgradeOpen();
                LayerTableRecord newLayer = new LayerTableRecord { Name = layerName };
                layerTable.Add(newLayer);
                tr.AddNewlyCreatedDBObject(newLayer, true);
            }

            LayerTableRecord layer = (LayerTableRecord)tr.GetObject(layerTable[layerName], OpenMode.ForWrite);
            if (layer.IsOff)
            {
                layer.IsOff = false;
            }
            if (layer.IsFrozen)
            {
                layer.IsFrozen = false;
            }
            if (layer.IsLocked)
            {
                layer.IsLocked = false;
            }
        }

        /// <summary>
        /// When rotated bounds are available, the label height is the top of the block measured
        /// along its own Y axis from the insertion point, and scaleToUnits is ignored. Otherwise a
        /// base of 20 times the normalized Y scale is passed either through SignLabelService or
        /// through unit scaling.
        /// </summary>
        private static double ResolveLabelHeight(Database database, BlockReference block, bool scaleToUnits)
        {
            HorizontalExtent extent;
            if (TryGetRotatedBounds(block, out extent))
            {
                return extent.MaxY;
            }

            double height = 20d * ProjectSettingsService.NormalizeSignScale(block.ScaleFactors.Y);
            if (!scaleToUnits)
            {
                return SignLabelService.ResolveTextHeight(height);
            }
            return ScaleForUnits(database, height);
        }

        /// <summary>
        /// Values are divided by 1000 only when the drawing units are meters, so 20 becomes 0.02.
        /// Any other unit, or a failure reading Insunits, returns the value unchanged.
        /// </summary>
        private static double ScaleForUnits(Database database, double value)
        {
            try
            {
                if (database != null && database.Insunits == UnitsValue.Meters)
                {
                    return value / 1000d;
                }
            }
            catch
            {
            }
            return value;
        }

        /// <summary>
        /// Returns the unit vector turned 90 degrees counter-clockwise from the angle's direction;
        /// angle 0 gives (0, 1, 0).
        /// </summary>
        private static Vector3d GetPerpendicularDirection(double angle)
        {
            return new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0d).GetNormal();
        }

        /// <summary>
        /// Returns the unit vector along the angle in the XY plane; angle π/2 gives (0, 1, 0).
        /// </summary>
        private static Vector3d GetDirectionVector(double angle)
        {
            return new Vector3d(Math.Cos(angle), Math.Sin(angle), 0d).GetNormal();
        }

        /// <summary>
        /// The four corners of the world-aligned extents box, at its minimum Z, are projected onto
        /// the block's rotated axes, measured from the insertion point. For a rotated block that
        /// box is larger than the block itself, so the result encloses it. For example, an
        /// unrotated block with extents (0,0)-(10,5) at position (2,1) gives X from -2 to 8 and Y
        /// from -1 to 4. Any exception while reading the extents gives false.
        /// </summary>
        private static bool TryGetRotatedBounds(BlockReference block, out HorizontalExtent extent)
        {
            extent = null;
            if (block == null)
            {
                return false;
            }

            try
            {
                Extents3d bounds = block.GeometricExtents;
                Point3d[] corners = new Point3d[]
                {
                    new Point3d(bounds.MinPoint.X, bounds.MinPoint.Y, bounds.MinPoint.Z),
                    new Point3d(bounds.MinPoint.X, bounds.MaxPoint.Y, bounds.MinPoint.Z),
                    new Point3d(bounds.MaxPoint.X, bounds.MinPoint.Y, bounds.MinPoint.Z),
                    new Point3d(bounds.MaxPoint.X, bounds.MaxPoint.Y, bounds.MinPoint.Z)
                };
                Vector3d axisX = GetDirectionVector(block.Rotation);
                Vector3d axisY = GetPerpendicularDirection(block.Rotation);
                double minX = double.MaxValue;
                double maxX = double.MinValue;
                double minY = double.MaxValue;
                double maxY = double.MinValue;
                foreach (Point3d corner in corners)
                {
                    Vector3d offset = corner - block.Position;
                    double alongX = offset.DotProduct(axisX);
                    double alongY = offset.DotProduct(axisY);
                    if (alongX < minX) minX = alongX;
                    if (alongX > maxX) maxX = alongX;
                    if (alongY < minY) minY = alongY;
                    if (alongY > maxY) maxY = alongY;
                }

                extent = new HorizontalExtent { MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY };
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
