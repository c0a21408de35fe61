/*
 * Links a measured drawing entity to an axis and to the callout block last placed for it, stored
 * as the PK_MEASURED xrecord in the entity's extension dictionary. References are saved as handle
 * strings and turned back into ObjectIds when read. Mode, step and attribute tag fall back to
 * defaults when their labels are missing or their values have the wrong type.
 * CollectAllMeasuredEntities lists the model-space entities carrying such data so callers can read
 * each one with TryReadMeasured.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Cad;

namespace StationingPlugin
{
    /// <summary>
    /// Привязка измеренного объекта к оси.
    /// AxisId — ось, к которой относятся callout-ы.
    /// CalloutBlockId — последний созданный блок для этой пары.
    /// </summary>
    public class MeasuredRef
    {
        /// <summary>
        /// Not stored in the record; TryReadMeasured sets it to the id it was asked to read.
        /// </summary>
        public ObjectId EntityId;
        /// <summary>
        /// ObjectId.Null after reading when the stored handle is empty or no longer resolves.
        /// </summary>
        public ObjectId AxisId;
        public StationingMode Mode;
        public double StepMeters;
        public ObjectId CalloutBlockId;
        public string AttrTag;             // имя атрибута (по умолчанию PK)
    }

    /// <summary>
    /// Запись и чтение привязки измеренного объекта (XRecord PK_MEASURED
    /// в словаре расширения объекта).
    /// </summary>
    public static class MeasuredStorage
    {
        /// <summary>
        /// Does nothing if the entity cannot be opened for write. An unresolvable axis or block is
        /// saved as an empty handle, which reads back as ObjectId.Null, and a null AttrTag is
        /// stored as "PK".
        /// </summary>
        public static void WriteMeasured(MeasuredRef m, Transaction tr)
        {
            if (!TryOpenMeasuredEntity(m, tr, OpenMode.ForWrite, out Entity ent)) return;
            string axisHandle = GetObjectHandle(tr, m.AxisId) ?? "";
            string blockHandle = GetObjectHandle(tr, m.CalloutBlockId) ?? "";
            XRecordHelpers.WriteExtensionRecord(ent, "PK_MEASURED", new[]
            {
                XRecordHelpers.CreateStringValue("AxisHandle"),  XRecordHelpers.CreateStringValue(axisHandle),
                XRecordHelpers.CreateStringValue("Mode"),        XRecordHelpers.CreateIntValue((int)m.Mode),
                XRecordHelpers.CreateStringValue("Step"),        XRecordHelpers.CreateRealValue(m.StepMeters),
                XRecordHelpers.CreateStringValue("BlockHandle"), XRecordHelpers.CreateStringValue(blockHandle ?? ""),
                XRecordHelpers.CreateStringValue("AttrTag"),     XRecordHelpers.CreateStringValue(m.AttrTag ?? "PK"),
            });
        }

        /// <summary>
        /// Defaults are mode 1, step 1.0 and tag "PK". For example, a record with only AxisHandle
        /// "2A3" and Step 20.0 gives mode (StationingMode)1, step 20 and tag "PK".
        /// </summary>
        public static bool TryReadMeasured(ObjectId entId, Transaction tr,
            out MeasuredRef m)
        {
            m = null;
            if (entId.IsNull || !entId.IsValid) return false;

            if (!TryOpenMeasuredEntity(entId, tr, OpenMode.ForRead, out Entity ent))
                return false;

            if (!XRecordHelpers.TryReadExtensionRecord(ent, "PK_MEASURED", out TypedValue[] xr))
                return false;

            string axisHandle = null;
            string blockHandle = null;
            int modeRaw = 1;
            double step = 1.0;
            string tag = "PK";
            for (int i = 0; i < xr.Length - 1; i++)
            {
                if (xr[i].TypeCode != 1) continue;
                string key = xr[i].Value as string;
                if (key == null) continue;
                if (key == "AxisHandle")
                    axisHandle = xr[i + 1].Value as string;
                if (key == "BlockHandle")
                    blockHandle = xr[i + 1].Value as string;
                // Int32 group values come back as int and Real values as double; a value of
                // another type keeps the default.
                if (key == "Mode" && xr[i + 1].Value is int)
                    modeRaw = (int)xr[i + 1].Value;
                if (key == "Step" && xr[i + 1].Value is double)
                    step = (double)xr[i + 1].Value;
                if (key == "AttrTag")
                    tag = xr[i + 1].Value as string ?? "PK";
            }

            ObjectId axisId = XRecordHelpers.ParseHandle(ent.Database, axisHandle);
            ObjectId blockId = XRecordHelpers.ParseHandle(ent.Database, blockHandle);

            m = new MeasuredRef
            {
                EntityId = entId,
                AxisId = axisId,
                Mode = (StationingMode)modeRaw,
                StepMeters = step,
                CalloutBlockId = blockId,
                AttrTag = tag,
            };
            return true;
        }

        public static bool TryOpenMeasuredEntity(MeasuredRef m, Transaction tr,
            OpenMode mode, out Entity ent)
        {
            ent = null;
            if (m == null) return false;
            return TryOpenMeasuredEntity(m.EntityId, tr, mode, out ent);
        }

        /// <summary>
        /// Also false when the stored block id opens as an entity that is not a BlockReference.
        /// </summary>
        public static bool TryOpenCalloutBlock(MeasuredRef m, Transaction tr,
            OpenMode mode, out BlockReference br)
        {
            br = null;
            if (m == null) return false;
            if (!TryOpenMeasuredEntity(m.CalloutBlockId, tr, mode, out Entity ent))
                return false;
            br = ent as BlockReference;
            return br != null;
        }

        /// <summary>
        /// The live model-space entities that carry a PK_MEASURED record, as a list, so callers may
        /// rewrite the records while they walk it.
        /// </summary>
        public static List<ObjectId> CollectAllMeasuredEntities(Database db, Transaction tr)
        {
            var result = new List<ObjectId>();
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                // Erased ids are skipped. Each remaining entity is kept only when
                // MeasuredXRecordReader.HasMeasuredData accepts it.
                if (id.IsErased) continue;
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent != null && MeasuredXRecordReader.HasMeasuredData(ent, tr)) result.Add(id);
            }
            return result;
        }

        // ── helpers ────────────────────────────────────────────────

        private static bool TryOpenMeasuredEntity(ObjectId id, Transaction tr,
            OpenMode mode, out Entity ent)
        {
            // Returns false instead of throwing for a missing transaction, an unusable id, an
            // AutoCAD error, or an object that is not an Entity or is erased.
            ent = null;
            if (tr == null || id.IsNull || !id.IsValid || id.IsErased) return false;
            try
            {
                ent = tr.GetObject(id, mode, openErased: false) as Entity;
                return ent != null && !ent.ObjectId.IsErased;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            { return false; }
        }

        /// <summary>
        /// Wraps GetHandleString so that a null result, an unusable id or an AutoCAD exception all
        /// become an empty string.
        /// </summary>
        private static string GetObjectHandle(Transaction tr, ObjectId id)
        {
            if (tr == null || id.IsNull || !id.IsValid || id.IsErased) return "";
            try
            {
                return XRecordHelpers.GetHandleString(tr, id) ?? "";
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            { return ""; }
        }
    }
}
